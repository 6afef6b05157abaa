using System.Collections.Generic;
using System.Text.Json.Serialization;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Features.Web;
using Belvafen.Agent.Core.Work;

namespace Belvafen.Agent.Core.Ipc;

/// <summary>
/// Source-generated, reflection-free JSON metadata for the agent-helper
/// pipe protocol — so the protocol object graph (requests, <c>AgentStatus</c>,
/// picture, chat and file replies) serializes without runtime reflection
/// and stays trim-safe and AOT-friendly.
/// </summary>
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
// Only PropertyNamingPolicy is set: record members are written under their
// camelCased names, so these property names are the contract.
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal sealed partial class PipeJsonContext : JsonSerializerContext;
