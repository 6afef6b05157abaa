using System.Text.Json.Serialization;

namespace Belvafen.Agent.Core.Backend;

/// <summary>
/// One message in the array the server returns. Field names are pinned with JsonPropertyName, so
/// the context-wide snake_case policy is not what decides them.
/// </summary>
public sealed record AgentMessage(
	[property: JsonPropertyName("id")] long Id,
	[property: JsonPropertyName("title")] string Title,
	[property: JsonPropertyName("body")] string Body,
	[property: JsonPropertyName("sent_at")] DateTimeOffset SentAt);

/// <summary>
/// The whole body is a single "body" field. Keep its JSON name stable, because the server reads
/// only that key.
/// </summary>
public sealed record MemberReplyRequest([property: JsonPropertyName("body")] string Body);

/// <summary>
/// Unsolicited member feedback for managers. kind is one of value/idea/lost/other so the
/// owner dashboard can aggregate by category.
/// </summary>
public sealed record MemberFeedbackRequest(
	[property: JsonPropertyName("kind")] string Kind,
	[property: JsonPropertyName("body")] string Body,
	[property: JsonPropertyName("email")] string? Email);

/// <summary>
/// A member reporting something wrong with the software itself at <c>POST /api/v1/agent/issue</c>.
/// This is the founders-and-staff request channel: it lands straight on the personal
/// /owner Issues queue as a new request-category case (vs /api/v1/agent/feedback, which is
/// the managers' organisation feedback).
/// </summary>
public sealed record MemberIssueRequest(
	[property: JsonPropertyName("body")] string Body,
	[property: JsonPropertyName("email")] string? Email);
