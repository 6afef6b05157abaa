using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Features.Web;

namespace Belvafen.Agent.Core.Ipc;

/// <summary>
/// Source-generated JSON metadata for everything that crosses the named
/// pipe.
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(PipeProtocol.Request))]
[JsonSerializable(typeof(ForegroundReport))]
[JsonSerializable(typeof(List<ForegroundReport>))]
[JsonSerializable(typeof(PipeProtocol.EnrollAck))]
[JsonSerializable(typeof(AgentStatus))]
// Wire-side DTOs for the pipe responses.
[JsonSerializable(typeof(TasksReply))]
[JsonSerializable(typeof(TodosReply))]
[JsonSerializable(typeof(PictureStatus))]
[JsonSerializable(typeof(PictureChoice))]
[JsonSerializable(typeof(ZingleStatus))]
[JsonSerializable(typeof(ChatReply))]
[JsonSerializable(typeof(ChatFilesReply))]
[JsonSerializable(typeof(FileAsk))]
internal sealed partial class PipeJsonContext : JsonSerializerContext;
