using System.Text.Json;
using System.Text.Json.Serialization;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Features.Web;

namespace Belvafen.Agent.Core.Ipc;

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
