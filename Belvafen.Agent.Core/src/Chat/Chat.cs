/*
 * Immutable records for team chat: a message, a thread of messages under a string key, and a reply
 * that bundles conversations, people, one thread and further lists.
 */
namespace Belvafen.Agent.Core.Chat;

using Belvafen.Agent.Core.Work;

/// <summary>
/// ByKind defaults to "member", so ByOwner is false unless ByKind is "owner" in any letter case;
/// JsonIgnore leaves ByOwner out of serialized JSON.
/// </summary>
public sealed record TeamMessage(
    long Id,
    string ByKind = "member",
    long? ByMemberId = null,
    string ByName = "",
    string Body = "",
    long? ReplyToId = null,
    string? ReplyToBy = null,
    string? ReplyToBody = null,
    long? TaskId = null,
    bool System = false,
    bool Edited = false,
    bool Deleted = false,
    DateTimeOffset At = default,
    int SeenBy = 0,
    IReadOnlyList<string>? SeenNames = null,
    bool? Mine = null,
    ChatFile? File = null)
{
    // True if the owner wrote the message.
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ByOwner
        => string.Equals(ByKind, "owner", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Supported defaults to true here, and Messages may be null.
/// </summary>
public sealed record ChatThread(
    string Key,
    IReadOnlyList<TeamMessage>? Messages = null,
    bool Supported = true,
    DateTimeOffset? SyncedAt = null);

/// <summary>
/// Every field has a default, so `new ChatReply()` reports Supported false, Backend "unknown" and
/// Version 0, with all lists null.
/// </summary>
public sealed record ChatReply(
    bool Supported = false,
    string Backend = "unknown",
    IReadOnlyList<TeamConversation>? Conversations = null,
    IReadOnlyList<TeamMember>? People = null,
    ChatThread? Thread = null,
    DateTimeOffset? SyncedAt = null,
    int Version = 0,
    IReadOnlyList<long>? Gone = null,
    IReadOnlyList<LeaveAsk>? Leave = null,
    IReadOnlyList<ChatNotice>? Notices = null);
