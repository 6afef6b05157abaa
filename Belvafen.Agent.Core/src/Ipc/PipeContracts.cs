using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Features.Web;

namespace Belvafen.Agent.Core.Ipc;

/// <summary>
/// The agent's localhost named pipe is its accountless sibling: no baked-in secret, just a random
/// port + a per-user token file the pipe identity ACLs. The UI echoes the token in its first
/// request, so the tray must be running before the UI authenticates (the UI never racy-starts the
/// tray). JSON source generation — no runtime JSON emit, the §12.2 ceiling.
/// </summary>
public static class PipeProtocol
{
    /// <summary>
    /// Name of the per-user file that holds the pipe token; the UI reads it and echoes the token in
    /// each request's Token field, so it must exist before the UI can authenticate.
    /// </summary>
    public const string TokenFileName = "pipe_token";

    /// <summary>A request off the UI pipe: the token plus the requested action and its payload.</summary>
    public sealed record Request(string Token, string Action, JsonElement Payload)
    {
        /// <summary>The action's payload, or null if this particular action doesn't need one.</summary>
        public T? PayloadAs<T>(JsonSerializerOptions opts) where T : class =>
            Payload.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : Payload.Deserialize<T>(opts);
    }

    /// <summary>The reply to an <c>enroll</c> — the volunteer-era pipe-level enrollment.</summary>
    public sealed record EnrollAck(bool Ok, string? Error = null);
}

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
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal sealed partial class PipeJsonContext : JsonSerializerContext;
