using System.Text.Json.Serialization;
using Belvafen.Agent.Core.Chat;

namespace Belvafen.Agent.Core.Ipc;

/// Generatorowy kontekst serializacji (AOT/trim-safe).
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(PipeProtocol.Request))]
[JsonSerializable(typeof(Features.Web.ForegroundReport))]
[JsonSerializable(typeof(List<Features.Web.ForegroundReport>))]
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
[JsonSerializable(typeof(Backend.WorkDayCarry))]
[JsonSerializable(typeof(Backend.WorkDayMoved))]
[JsonSerializable(typeof(Backend.WorkRules))]
internal sealed partial class PipeJsonContext : JsonSerializerContext;
