using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Features.Web;
using Belvafen.Agent.Core.Work;

namespace Belvafen.Agent.Core.Ipc;

/// <summary>
/// IPC DTOs in one place, so the protocol has a regenerable contract.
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
