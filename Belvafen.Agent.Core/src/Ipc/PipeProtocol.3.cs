using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Features.Web;

namespace Belvafen.Agent.Core.Ipc;

/// <summary>Bidirectional JSON message envelopes.</summary>
public static class PipeProtocol
{
    /// <summary><c>agentend</c>'s reply to an <c>enroll</c>: whether the peer was
    /// accepted.</summary>
    /// <param name="Accepted">True when the peer was accepted.</param>
    /// <param name="Message">Human-readable detail (reason when rejected).</param>
    public sealed record EnrollAck(bool Accepted, string Message);

    /// <summary>Requests sent over the IPC pipe.</summary>
    /// <param name="Op">The operation to perform.</param>
    /// <param name="Fixed">Browser-hosted Belvafen windows reported by the caller.</param>
    /// <param name="Picture">The picture the operation refers to.</param>
    /// <param name="Ask">The chat file envelope.</param>
    public sealed record Request(
        string Op,
        string? Exe,
        string? Detail,
        IReadOnlyList<ForegroundReport>? Fixed,
        PictureChoice? Picture,
        string? Title,
        FileAsk? Ask);
}

// ---------------------------------------------------------------------- JSON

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
internal sealed partial class PipeJsonContext : JsonSerializerContext
{
}
