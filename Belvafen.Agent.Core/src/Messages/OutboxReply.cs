/*
 * Defines an immutable reply record whose Kind string tells its kinds apart, plus constants for
 * the known Kind values and other fixed strings. The Is properties derive the kind by exact,
 * case-sensitive comparison of Kind, and most carry JsonIgnore, so System.Text.Json serializes
 * only the stored fields.
 */
using System;
using System.Text.Json.Serialization;

namespace Belvafen.Agent.Core.Messages;

/// <summary>
/// A reply produced by the AI. Kind tells plain replies, feedback (a rating
/// of one of your own replies, carried in Rating), task actions, pictures, todos,
/// issues, chat actions and chat files apart.
/// </summary>
public sealed record OutboxReply(
    string Id,
    string Body,
    DateTimeOffset CreatedAtUtc,
    string Kind = OutboxReply.ReplyKind,
    int? Rating = null,
    long? TaskId = null,
    string? Action = null,
    long? StepId = null,
    bool? StepDone = null,
    bool Refused = false,
    string? TodoId = null,
    string? ChatKey = null,
    long? MessageId = null,
    long? MemberId = null,
    string? FilePath = null,
    string? FileName = null,
    long? FileSize = null,
    string? FileId = null,
    DateTimeOffset? UploadedAt = null,
    string? Error = null,
    string? BatchId = null,
    string? Mime = null,
    string? ThumbB64 = null,
    int? Width = null,
    int? Height = null,
    double? DurationS = null,
    bool Copied = false)
{
    /// <summary>
    /// Kind defaults to ReplyKind, and other values match only by exact string. ChatLeave and
    /// LeaveKey hold the same text, so a comparison cannot tell them apart.
    /// </summary>
    public const string ChatFileKind = "chat_file";
    public const string AdminKey = "admin";
    public const string ReplyKind = "reply";
    public const string FeedbackKind = "feedback";
    public const string TaskActionKind = "task_action";
    public const string PictureKind = "picture";
    public const string TodoKind = "todo";
    public const string IssueKind = "issue";
    public const string ChatKind = "chat";
    public const string ChatSend = "send";
    public const string ChatReport = "report";
    public const string ChatDirect = "direct";
    public const string ChatPin = "pin";
    public const string ChatUnpin = "unpin";
    public const string ChatMute = "mute";
    public const string ChatUnmute = "unmute";
    public const string ChatUnread = "unread";
    public const string ChatRead = "read";
    public const string ChatEdit = "edit";
    public const string ChatDelete = "delete";
    public const string ChatLeave = "leave";
    public const string LeaveKey = "leave";

    /// <summary>
    /// Ordinal comparison means a Kind that differs only in case, such as "Chat_File", matches none
    /// of these checks.
    /// </summary>
    [JsonIgnore]
    public bool IsChatFile => string.Equals(Kind, ChatFileKind, StringComparison.Ordinal);
    [JsonIgnore]
    public bool IsChat => string.Equals(Kind, ChatKind, StringComparison.Ordinal);
    /// <summary>
    /// Without JsonIgnore, System.Text.Json writes IsFeedback as an extra property when
    /// serializing, unlike the other checks.
    /// </summary>
    public bool IsFeedback => string.Equals(Kind, FeedbackKind, StringComparison.Ordinal);
    [JsonIgnore]
    public bool IsIssue => string.Equals(Kind, IssueKind, StringComparison.Ordinal);
    [JsonIgnore]
    public bool IsTaskAction => string.Equals(Kind, TaskActionKind, StringComparison.Ordinal);
    [JsonIgnore]
    public bool IsPicture => string.Equals(Kind, PictureKind, StringComparison.Ordinal);
    [JsonIgnore]
    public bool IsTodo => string.Equals(Kind, TodoKind, StringComparison.Ordinal);
    /// <summary>
    /// A null or empty Kind counts as a plain reply, as does "reply". A record built with Kind =
    /// null therefore lands here rather than matching nothing.
    /// </summary>
    [JsonIgnore]
    public bool IsChatReply => Kind is null or "" || string.Equals(Kind, ReplyKind, StringComparison.Ordinal);
}
