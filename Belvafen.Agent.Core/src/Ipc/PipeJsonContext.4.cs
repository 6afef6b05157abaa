using System.Collections.Concurrent;

using Belvafen.Agent.Core.Backend;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

using System.Net.Http;
using System.Net.Http.Json;
using Belvafen.Agent.Core.Features.Web;

namespace Belvafen.Agent.Core.Ipc;

/// <summary>
/// Source-generated JSON metadata for the pipe's request + reply records.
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
[JsonSerializable(typeof(Belvafen.Agent.Core.Chat.ChatReply))]
[JsonSerializable(typeof(Belvafen.Agent.Core.Chat.ChatFilesReply))]
[JsonSerializable(typeof(Belvafen.Agent.Core.Chat.FileAsk))]
internal sealed partial class PipeJsonContext : JsonSerializerContext;
