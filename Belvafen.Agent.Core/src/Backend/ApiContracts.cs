using System.Text.Json.Serialization;
using Belvafen.Agent.Core.Features.Web;
using Belvafen.Agent.Core.Policy;

namespace Belvafen.Agent.Core.Backend;

public sealed record EnrollRequest(string HardwareId);

public sealed record EnrollResponse(string Token, string RegistrationCode);

public sealed record HeartbeatRequest(string Version, string OsVersion);

/// <summary>
/// Both parts are nullable, so a check-in reply with no policy or no messages is valid and callers
/// must handle null rather than an empty value.
/// </summary>
public sealed record HeartbeatResponse(AgentPolicy? Policy, AgentMessage[]? Messages);

public sealed record EventUploadRequest(IReadOnlyList<WorkEvent> Events);

/// <summary>
/// Received is the count the server reports, which may differ from the number of events sent.
/// </summary>
public sealed record EventUploadResponse(int Received);

// Threaded Q&A: `id` answers an earlier staff question, `topic` opens a new thread.
public sealed record MemberReplyRequest(long? Id, string? Topic, string Text);

// A human's answer to a device task (free text or a yes/no), with the file they
// picked when a task asks for one.
public sealed record MemberFeedbackRequest(long TaskId, string Text, string? Attachment);

// The person reports a problem with this device, optionally with a screenshot.
// `diag` (PII-scrubbed) rides along when the user supplies it, so support sees it
// without asking the member to find and attach a file by hand.
public sealed record MemberIssueRequest(string Text, string? Attachment, string? Diag);

/// <summary>
/// Only Id is non-nullable, so any other field may be absent in what the server sends.
/// </summary>
public sealed record DeviceTask
{
    public long Id { get; init; }
    public string? Name { get; init; }
    public string? Prompt { get; init; }
    public IReadOnlyList<DeviceTaskStep>? Steps { get; init; }
    /// <summary>Set when the staff member already owns this thread on chat.</summary>
    public string? ChatThreadId { get; init; }
}

/// <summary>
/// Required is nullable, so a step sent without the flag reads as null, not false.
/// </summary>
public sealed record DeviceTaskStep(string Text, bool? Required);

public sealed record TaskActionRequest(long TaskId, string Status);

// ---- To-dos the staff assigned to this device ----------------------------------

public sealed record DeviceTodo
{
    public long Id { get; init; }
    public string? Text { get; init; }
    public bool Done { get; init; }
    /// <summary>
    /// DateOnly carries no time of day, so the due date is a calendar day only.
    /// </summary>
    public DateOnly? DueDate { get; init; }
    public string? Priority { get; init; }
    public IReadOnlyList<DeviceTodoStep>? Steps { get; init; }
}

public sealed record DeviceTodoStep(string Text, bool Done);

public sealed record DeviceTodoList(IReadOnlyList<DeviceTodo> Todos);

/// <summary>
/// A null Id creates a to-do; a set Id saves over the to-do with that Id.
/// </summary>
public sealed record TodoSaveRequest(long? Id, string Text, DateOnly? DueDate, string? Priority, IReadOnlyList<DeviceTodoStep>? Steps);

public sealed record TodoDeleteRequest(long Id);

// Photo is a data: URL, or omitted to remove it.
public sealed record AvatarPictureRequest(string? Picture);

// ---- Measurements --------------------------------------------------------------
public sealed record MetricUploadRequest(MetricRecord[] Records);

public sealed record MetricUploadResponse(int Received);

// ---- Chat ----------------------------------------------------------------------

public sealed record ChatMessageRequest(string Text, string? File);

// `category` is one of the report categories; optional.
public sealed record ChatReportRequest(string MessageId, string? Category);

// Open a private DM with someone else on the org's network.
public sealed record DirectChatRequest(string Peer);

/// <summary>
/// Every preference is nullable, so one request can carry just the fields being changed.
/// </summary>
public sealed record ChatPrefsRequest(
    string? Name,
    bool? Email,
    string? Picture,
    string? Department,
    bool? DoNotDisturb,
    bool? AcceptsGroups,
    bool? AcceptsDm,
    string? Status,
    string? StatusNote);

public sealed record LeaveRequest(string? Reason);

// ---- Uploaded files ------------------------------------------------------------

public sealed record FileRegisterRequest(
    string Name,
    string Kind,
    string Mime,
    string Encoding,
    string Data,
    string? Origin);

/// <summary>
/// Progress is optional and may be left out when only the state changes.
/// </summary>
public sealed record FilePatchRequest(string State, string? StateNote, int? Progress);

// Every shape here goes through this source-generated context, so a new request or response record
// must get its own JsonSerializable line or it cannot be serialized. Property names become
// snake_case, so HardwareId is sent as "hardware_id".
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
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
