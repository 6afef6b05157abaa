using System.Text.Json.Serialization;
using Belvafen.Agent.Core.Features.Web;
using Belvafen.Agent.Core.Policy;

namespace Belvafen.Agent.Core.Backend;

/// <summary>One telemetry metric point; pushed in batches to the agent metrics endpoint.</summary>
public sealed record MetricUploadRequest(
	[property: JsonPropertyName("name")] string Name,
	[property: JsonPropertyName("value")] double? Value,
	[property: JsonPropertyName("unit")] string? Unit,
	[property: JsonPropertyName("labels")] IReadOnlyDictionary<string, string>? Labels,
	[property: JsonPropertyName("observed_at")] DateTimeOffset ObservedAt,
	[property: JsonPropertyName("agent_build")] string? AgentBuild);

/// <summary>How many metric points the backend accepted in a batch.</summary>
public sealed record MetricUploadResponse([property: JsonPropertyName("accepted")] int Accepted);

/// <summary>
/// One structured diagnostic event sent to the backend agent-log endpoint:
/// run #N start, readiness probe, policy pull, heartbeat outcome, update check/apply,
/// TLS handshake, support tunnel, etc. Lets remote triage read what the agent is doing
/// without asking the user.
/// </summary>
public sealed record AgentLogUploadRequest(
	[property: JsonPropertyName("level")] string Level,
	[property: JsonPropertyName("category")] string Category,
	[property: JsonPropertyName("message")] string Message,
	[property: JsonPropertyName("detail")] IReadOnlyDictionary<string, string>? Detail,
	[property: JsonPropertyName("observed_at")] DateTimeOffset ObservedAt,
	[property: JsonPropertyName("agent_build")] string? AgentBuild);

/// <summary>
/// One chat message the user typed in the Belvafen Ping send box, to the backend
/// chat endpoint. Scoped by MP by construction: the backend resolves the manager(s)
/// from the requesting device's own MP and writes the conversation row with MP read
/// off the device (never trusting the body), so this message never reaches another MP's
/// thread. <c>AgentMessageId</c> is the Belvafen Ping-side UUID, the idempotency key the
/// backend dedupes retried sends on.
/// </summary>
public sealed record ChatMessageRequest(
	[property: JsonPropertyName("agent_message_id")] string AgentMessageId,
	[property: JsonPropertyName("body")] string Body,
	[property: JsonPropertyName("observed_at")] DateTimeOffset ObservedAt);

/// <summary>
/// A Belvafen Ping report of a reply the user received in a BelvafenChat conversation, to the
/// chat report endpoint, so the moderation team can review it. The notification's own
/// identifiers travel along so the backend can attach the report to the right conversation
/// and message.
/// </summary>
public sealed record ChatReportRequest(
	[property: JsonPropertyName("thread_id")] string ThreadId,
	[property: JsonPropertyName("message_id")] string? MessageId,
	[property: JsonPropertyName("sender_login")] string? SenderLogin,
	[property: JsonPropertyName("sender_display_name")] string? SenderDisplayName,
	[property: JsonPropertyName("body_excerpt")] string? BodyExcerpt,
	[property: JsonPropertyName("reason")] string Reason,
	[property: JsonPropertyName("issue_category")] string? IssueCategory,
	[property: JsonPropertyName("user_comment")] string? UserComment,
	[property: JsonPropertyName("device_name")] string DeviceName,
	[property: JsonPropertyName("agent_version")] string AgentVersion);

/// <summary>
/// One 1:1 message the user typed in the BelvafenChat window to a coworker, to the
/// backend /direct endpoint. The recipient is addressed by their login
/// hash (the endpoint's addressing key), so no plaintext login crosses
/// the wire.
/// </summary>
public sealed record DirectChatRequest(
	[property: JsonPropertyName("recipient_login_hash")] string RecipientLoginHash,
	[property: JsonPropertyName("body")] string Body,
	[property: JsonPropertyName("observed_at")] DateTimeOffset ObservedAt);

/// <summary>
/// The BelvafenChat "Privacy & contacts" choices, mirrored to the backend
/// who-can-DM-me control.
/// </summary>
public sealed record ChatPrefsRequest(
	[property: JsonPropertyName("dm_policy")] string DmPolicy,
	[property: JsonPropertyName("workmate_hash")] string? WorkmateHash);

/// <summary>
/// Leave orchestration: a balance lookup and an apply POST to the
/// /api/v1/agent/leaves endpoints. Dates are wall-clock ("YYYY-MM-DD") in the
/// user's time zone, the same convention as todo due dates.
/// </summary>
public sealed record LeaveRequest(
	[property: JsonPropertyName("action")] string Action,
	[property: JsonPropertyName("starts_on")] string? StartsOn,
	[property: JsonPropertyName("ends_on")] string? EndsOn);

/// <summary>AI-file-permission register body.</summary>
public sealed record FileRegisterRequest(
	[property: JsonPropertyName("path")] string Path,
	[property: JsonPropertyName("folder")] bool Folder);

/// <summary>AI-file-permission patch body.</summary>
public sealed record FilePatchRequest(
	[property: JsonPropertyName("allowed")] bool? Allowed,
	[property: JsonPropertyName("status")] string? Status,
	[property: JsonPropertyName("display_name")] string? DisplayName);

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
