using System.Text.Json.Serialization;
using Belvafen.Agent.Core.Chat;

namespace Belvafen.Agent.Core.Ipc;

/// <summary>
/// System.Text.Json source-generated context for every IPC envelope that crosses the pipe.
/// Generation keeps the shapes present after trimmed publishes without relying on reflection.
///
/// <para>This context only maps concrete types to <see cref="JsonSerializerContext"/>
/// slots so callers keep passing typed values instead of <see cref="object"/>.</para>
///
/// <para><b>Tradeoff</b> — adding an IPC envelope type means adding a <c>[JsonSerializable]</c> here;
/// without it serialization through this context fails at runtime.</para>
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(PipeProtocol.Request))]
[JsonSerializable(typeof(Belvafen.Agent.Core.Features.Web.ForegroundReport))]
[JsonSerializable(typeof(List<Belvafen.Agent.Core.Features.Web.ForegroundReport>))]
[JsonSerializable(typeof(PipeProtocol.EnrollAck))]
[JsonSerializable(typeof(AgentStatus))]
[JsonSerializable(typeof(TasksReply))]
[JsonSerializable(typeof(TodosReply))]
[JsonSerializable(typeof(PictureStatus))]
[JsonSerializable(typeof(PictureChoice))]
[JsonSerializable(typeof(ZingleStatus))]
// Chat payloads and file-sharing shapes.
[JsonSerializable(typeof(global::Belvafen.Agent.Core.Chat.ChatReply))]
[JsonSerializable(typeof(ChatFilesReply))]
[JsonSerializable(typeof(FileAsk))]
internal sealed partial class PipeJsonContext : JsonSerializerContext;
