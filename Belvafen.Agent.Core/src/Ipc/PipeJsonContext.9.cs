using System.Collections.Generic;
using System.Text.Json.Serialization;
using Belvafen.Agent.Core.Features.Web;

namespace Belvafen.Agent.Core.Ipc;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(PipeProtocol.Request))]
[JsonSerializable(typeof(ForegroundReport))]
[JsonSerializable(typeof(List<Belvafen.Agent.Core.Features.Web.ForegroundReport>))]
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
sealed partial class PipeJsonContext : JsonSerializerContext;
