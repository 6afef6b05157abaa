using System.Collections.Generic;
using System.Text.Json.Serialization;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Distill;
using Belvafen.Agent.Core.Features.App;
using Belvafen.Agent.Core.Features.Web;
using Belvafen.Agent.Core.Native;

namespace Belvafen.Agent.Core.Ipc;

// Source-generated JSON metadata for IPC payloads.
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
// Chat replies/answers ride back over the same pipe as generated-context types.
[JsonSerializable(typeof(Belvafen.Agent.Core.Chat.ChatReply))]
[JsonSerializable(typeof(Belvafen.Agent.Core.Chat.ChatFilesReply))]
[JsonSerializable(typeof(Belvafen.Agent.Core.Chat.FileAsk))]
internal sealed partial class PipeJsonContext : JsonSerializerContext;
