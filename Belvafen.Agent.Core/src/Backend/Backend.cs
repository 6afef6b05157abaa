/*
 * Defines the immutable request and response records the agent exchanges with its backend, plus a
 * source-generated System.Text.Json context that serializes them. Each positional record's
 * constructor parameters become its JSON properties. Callers serialize a request through
 * BackendJsonContext and read responses back through the same context. The context only serves
 * types it has been generated for, so a new record added here also needs its own JsonSerializable
 * attribute below.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belvafen.Agent.Core.Features.Web;
using Belvafen.Agent.Core.Native;
using Belvafen.Agent.Core.Policy;
using Belvafen.Agent.Core.Security;

namespace Belvafen.Agent.Core.Backend;

/// <summary>
/// Upn and DisplayName default to empty strings and InstallationId to null, so callers may pass
/// only the first six values. Under the context's snake_case policy, MachineId is written as
/// machine_id and RunAsUser as run_as_user.
/// </summary>
public sealed record EnrollRequest(string MachineId, string Hostname, string RunAsUser, string Os, string Arch, string Version, string Upn = "", string DisplayName = "", string? InstallationId = null);
/// <summary>
/// DeviceId and FeatureMask are nullable, so a response without them still reads into this record
/// with null values.
/// </summary>
public sealed record EnrollResponse(string DeviceToken, Guid? DeviceId, long? FeatureMask, AgentPolicy Policy, string AssignmentRequestStatus);
/// <summary>
/// The agent reports its current policy hash and web-block version here. RemoteApproval and
/// LowVolume default to false and IdleThresholdSeconds to 30 when the caller omits them.
/// </summary>
public sealed record HeartbeatRequest(string Hostname, string RunAsUser, string Version, string CurrentPolicyHash, string CurrentWebBlockVersion, bool RemoteApproval = false, bool LowVolume = false, int IdleThresholdSeconds = 30);
/// <summary>
/// Policy and WebBlock are declared nullable, so readers must handle null even after checking the
/// matching Changed flag.
/// </summary>
public sealed record HeartbeatResponse(AgentPolicy? Policy, WebBlockSet? WebBlock, bool PolicyChanged, bool WebBlockChanged);
public sealed record EventUploadRequest(List<AgentEvent> Events);
public sealed record EventUploadResponse(int Accepted, int Duplicates);
public sealed record MemberReplyRequest(string EventId, string Reply);
public sealed record MemberFeedbackRequest(string Category, string Message);
public sealed record MemberIssueRequest(string Category, string Description);
public sealed record TaskActionRequest(string? Result, string? Reason);
public sealed record ChatMessageRequest(string Text);
/// <summary>
/// ReportedId and MessageId are nullable, so a report can be built without either identifier.
/// </summary>
public sealed record ChatReportRequest(long? ReportedId, string Reason, string Details, long? MessageId);
public sealed record DirectChatRequest(string Handle, string Text);
public sealed record ChatPrefsRequest(bool AgentChatEnabled, bool NotificationsEnabled, int RetentionDays);
public sealed record LeaveRequest(string Client, string Reason);
public sealed record TodoSaveRequest(IReadOnlyList<DeviceTodo> Todos);
public sealed record TodoDeleteRequest(IReadOnlyList<string> ClientIds);
public sealed record AvatarPictureRequest(string ImageBase64, string? MimeType);

// ---- Dosya dağıtımı (tray-download modeli) ----
public sealed record FileRegisterRequest(long PackageId, string Name, string RelPath, string Sha256, long Bytes, bool CreateDir = false);
/// <summary>
/// Offset is a long so byte positions past 2 GB fit. Finalize defaults to the string "none" and
/// ExpectedSha256 to null.
/// </summary>
public sealed record FilePatchRequest(long PackageId, string RelPath, long Offset, string Finalize = "none", string? ExpectedSha256 = null);

/// <summary>
/// Only the first eight parameters are required. Every later one defaults to null or false, so
/// callers name just the extras they fill in.
/// </summary>
public sealed record MetricUploadRequest(
    string MachineId,
    long ActiveMs,
    long IdleMs,
    Dictionary<string, long> ByApp,
    int EventsTotal,
    int EventsQueued,
    DateTimeOffset From,
    DateTimeOffset To,
    long? FeatureMask = null,
    Dictionary<string, long>? ByCategory = null,
    List<AppUsageDailyRecord>? Daily = null,
    Dictionary<string, long>? BreakdownByApp = null,
    int? StoreTotal = null,
    int? StoreQueued = null,
    long? TotalReceivedBytes = null,
    long? TotalSentBytes = null,
    long? TotalPendingBytes = null,
    DateTimeOffset? LastBackendContactAt = null,
    string? LastUploadError = null,
    bool ReloadMetrics = false,
    bool SaveYesterday = false,
    bool ClearHistory = false,
    string? CurrentApp = null,
    string? CurrentCategory = null,
    bool IsIdle = false,
    bool IsPaused = false);
public sealed record MetricUploadResponse(int Accepted, int Duplicates);

// SnakeCaseLower maps CurrentWebBlockVersion to current_web_block_version. AllowReadingFromString
// lets a numeric field such as Accepted read the JSON string "3" as 3. Writing still emits plain
// numbers.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower, NumberHandling = JsonNumberHandling.AllowReadingFromString)]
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
internal sealed partial class BackendJsonContext : JsonSerializerContext
{
}
