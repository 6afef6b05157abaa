using System.Collections.Generic;
using System.Text.Json.Serialization;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Features.Web;
using Belvafen.Agent.Core.Work;

namespace Belvafen.Agent.Core.Ipc;

/// <summary>
/// JSON source-generation context para a serialização feita pelo Core
/// no IPC (pipe).
///
/// Camel-case global via <c>JsonKnownNamingPolicy.CamelCase</c>.
///
/// Habilita trim/AOT no build de release sem perda de fidelidade no wire.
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
internal sealed partial class PipeJsonContext : JsonSerializerContext
{
}
