using System.Text.Json;
using System.Text.Json.Serialization;
using Belvafen.Agent.Core.Features.Web;
using Belvafen.Agent.Core.Policy;

namespace Belvafen.Agent.Core.Backend;

internal sealed class EnrollRequest
{
    public string? MachineName { get; set; }
    /// <summary>
    /// Empty rather than null by default, so the field is always written as a string.
    /// </summary>
    public string AgentVersion { get; set; } = "";
    public int? InstalledBuild { get; set; }
    public string? OsVersion { get; set; }
}

internal sealed class EnrollResponse
{
    /// <summary>
    /// Deserialization leaves these at empty strings when the backend omits them, so an empty value
    /// means the field was absent.
    /// </summary>
    public string ComputerId { get; set; } = "";
    public string AgentToken { get; set; } = "";
    public string? SessionMatchToken { get; set; }
    public string WorkspaceHost { get; set; } = "";
    public string? MachineName { get; set; }
}

internal sealed class HeartbeatRequest
{
    public string Status { get; set; } = "";
    public Dictionary<string, string>? Metadata { get; set; }
    public bool NeedsInsightsSend { get; set; }
    public WorkDay? WorkDay { get; set; }
    public string? AgentVersion { get; set; }
    public int? InstalledBuild { get; set; }
    /// <summary>
    /// Null omits nothing by itself; unless ignore conditions are set elsewhere, a null here is
    /// written as an explicit JSON null.
    /// </summary>
    public long? PresenceSeq { get; set; }
    // Sent on the first contact of each launch, null thereafter — it lets
    // the backend notice a crash the user may never have noticed happening.
    public bool? Resurrect { get; set; }
}

internal sealed class HeartbeatResponse
{
    /// <summary>
    /// Kept as the raw server string; no parsing happens at this layer.
    /// </summary>
    public string ServerTime { get; set; } = "";
    public int AggregationHours { get; set; }
    public int MaxEventsPerBatch { get; set; }
    /// <summary>
    /// Nullable so an absent timestamp stays distinguishable from a real one.
    /// </summary>
    public DateTime? PolicyUpdatedAt { get; set; }
    public bool TodoChanged { get; set; }
    public string? LatestBuildStatus { get; set; }
    public int? LatestBuild { get; set; }
    public string? LatestBuildSha256 { get; set; }
}

internal sealed class EventUploadRequest
{
    /// <summary>
    /// Defaults to an empty list so serializing never emits null batches; an upload carrying only a
    /// WorkDay or receipts still sends an empty array.
    /// </summary>
    public IReadOnlyList<InsightBatch> Batches { get; set; } = [];
    public WorkDay? WorkDay { get; set; }
    /// <summary>
    /// Nullable, unlike the heartbeat flag, so the upload can send the flag as null.
    /// </summary>
    public bool? NeedsInsightsSend { get; set; }
    // Up to CommandedReload.HardCap report_sent ids popped locally since the
    // last successful upload. The backend keeps so/until-commanded rules
    // counting the attribute in the policy until it has seen the receipt.
    public IReadOnlyList<string>? CommandedReports { get; set; }
}

internal sealed class EventUploadResponse
{
    public int Accepted { get; set; }
    public string ServerTime { get; set; } = "";
    public DateTime? PolicyUpdatedAt { get; set; }
    public bool TodoChanged { get; set; }
}

/// <summary>
/// Positional record parameters serialize by their own names, so renaming a parameter changes the
/// wire field.
/// </summary>
internal sealed record ChatMessageRequest(string? kind, string subject, string message, string recipient);

/// <summary>
/// The reader and nonreader id lists are sent as given; total_members is carried separately rather
/// than derived from their counts.
/// </summary>
internal sealed record ChatReportRequest(string? report_id, string day, string reset_at_utc,
    int total_members, IReadOnlyList<string> reader_ids, IReadOnlyList<string> nonreader_ids);

internal sealed class AgentMessage
{
    public int Id { get; set; }
    public string? Kind { get; set; }
    public string? Subject { get; set; }
    public string Message { get; set; } = "";
    public string? SentAt { get; set; }
    public string? FromLabel { get; set; }
    public bool Mine { get; set; }
}

internal sealed class MemberReplyRequest
{
    public string Message { get; set; } = "";
}

/// <summary>Body for a direct member -> coworker chat message. Sent as
/// (subject, message, recipient) to match the website's first-class "chat"
/// kind; `recipient` is the coworker's user id, and the backend stamps the
/// "->" marker itself on both the message and the recipient label.</summary>
internal sealed record DirectChatRequest(string subject, string message, string recipient);

/// <summary>Body for a PC-side update of the member's chat prefs — the same
/// columns the website chat.php writes. Only the fields being changed are set.</summary>
internal sealed record ChatPrefsRequest(bool? chatopt, int? chatview, int? chathelp);

/// <summary>A member-raised support issue, relayed to the backend's
/// MemberIssue -> feedback bridge. <c>ResultId</c> attaches a result (e.g. a
/// file conversion) so staff get the file itself; omitted when absent.</summary>
internal sealed class MemberIssueRequest
{
    /// <summary>
    /// Defaults to "normal", so a caller that never sets a priority still sends a value.
    /// </summary>
    public string Priority { get; set; } = "normal";
    public string Message { get; set; } = "";
    /// <summary>
    /// Stays null unless the issue carries a result.
    /// </summary>
    public string? ResultId { get; set; }
}

internal sealed class TaskActionRequest
{
    public string Action { get; set; } = "";
    /// <summary>
    /// Status, message and result id are optional extras; only Action always carries a value.
    /// </summary>
    public string? Status { get; set; }
    public string? Message { get; set; }
    public string? ResultId { get; set; }
}

internal sealed class DeviceTask
{
    /// <summary>
    /// A 64-bit id, while AgentMessage ids are 32-bit.
    /// </summary>
    public long Id { get; set; }
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Message { get; set; }
    public string? RequestId { get; set; }
    public string? Status { get; set; }
    public string? ResultMessage { get; set; }
    public string? ResultLinkId { get; set; }
    public string? ResultText { get; set; }
}

// Snake_case naming applies to class properties, so InstalledBuild goes on the wire as
// installed_build; the lowercase record parameters already match and pass through unchanged.
// Numbers are also accepted as JSON strings when read.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    NumberHandling = JsonNumberHandling.AllowReadingFromString)]
[JsonSerializable(typeof(EnrollRequest))]
[JsonSerializable(typeof(EnrollResponse))]
[JsonSerializable(typeof(HeartbeatRequest))]
[JsonSerializable(typeof(HeartbeatResponse))]
[JsonSerializable(typeof(AgentPolicy))]
[JsonSerializable(typeof(WebBlockSet))]
[JsonSerializable(typeof(EventUploadRequest))]
[JsonSerializable(typeof(EventUploadResponse))]
[JsonSerializable(typeof(AgentMessage[]))]
[JsonSerializable(typeof(MemberReplyRequest))]
[JsonSerializable(typeof(MemberFeedbackRequest))]
[JsonSerializable(typeof(MemberIssueRequest))]
[JsonSerializable(typeof(DeviceTask))]
[JsonSerializable(typeof(DeviceTask[]))]
[JsonSerializable(typeof(TaskActionRequest))]
[JsonSerializable(typeof(DeviceTodo))]
[JsonSerializable(typeof(DeviceTodo[]))]
[JsonSerializable(typeof(DeviceTodoList))]
[JsonSerializable(typeof(TodoSaveRequest))]
[JsonSerializable(typeof(TodoDeleteRequest))]
[JsonSerializable(typeof(AvatarPictureRequest))]
[JsonSerializable(typeof(MetricUploadRequest))]
[JsonSerializable(typeof(MetricUploadResponse))]
[JsonSerializable(typeof(Dictionary<string, string[]>))]
[JsonSerializable(typeof(ChatMessageRequest))]
[JsonSerializable(typeof(ChatReportRequest))]
[JsonSerializable(typeof(DirectChatRequest))]
[JsonSerializable(typeof(ChatPrefsRequest))]
[JsonSerializable(typeof(LeaveRequest))]
[JsonSerializable(typeof(FileRegisterRequest))]
[JsonSerializable(typeof(FilePatchRequest))]
internal sealed partial class BackendJsonContext : JsonSerializerContext;
