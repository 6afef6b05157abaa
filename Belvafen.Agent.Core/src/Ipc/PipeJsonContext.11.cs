using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Features.Screen;
using Belvafen.Agent.Core.Features.Web;
using Belvafen.Agent.Core.Slack;
using Belvafen.Agent.Core.Work;

namespace Belvafen.Agent.Core.Ipc;

/// <summary>
/// Source-generated JSON metadata for the messages exchanged over the IPC pipe, with camelCase
/// property names.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(PipeProtocol.Request))]
[JsonSerializable(typeof(ForegroundReport))]
[JsonSerializable(typeof(List<ForegroundReport>))]
[JsonSerializable(typeof(PipeProtocol.EnrollAck))]
[JsonSerializable(typeof(AgentStatus))]
[JsonSerializable(typeof(TasksReply))]
[JsonSerializable(typeof(TodosReply))]
[JsonSerializable(typeof(PictureStatus))]
[JsonSerializable(typeof(PictureChoice))]
[JsonSerializable(typeof(ZingleStatus))]
[JsonSerializable(typeof(ChatReply))]
[JsonSerializable(typeof(ChatFilesReply))]
[JsonSerializable(typeof(FileAsk))]
internal sealed partial class PipeJsonContext : JsonSerializerContext;
