using System.Text.Json.Serialization;
using Belvafen.Agent.Core.Chat;

namespace Belvafen.Agent.Core.Backend;

// JSON-serialised request/response shapes for the backend.

public sealed record ChatReportRequest(
    string Note,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    long? MessageId = null);

/// <summary>
/// Each flag is nullable so a request can change one preference alone; a null flag is left out of
/// the JSON rather than sent as false.
/// </summary>
public sealed record ChatPrefsRequest(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? Pinned = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? Muted = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? Unread = null);

// Find-or-create the 1:1 chat with another member by id.
public sealed record DirectChatRequest(long MemberId);

/// <summary>
/// Error and Line are both optional and default to null, so a result may carry neither.
/// </summary>
public sealed record ChatWriteResult(
    ChatWriteOutcome Outcome,
    string? Error = null,
    TeamMessage? Line = null);

/// <summary>
/// Date is sent as a plain string; Half marks a half-day request.
/// </summary>
public sealed record LeaveRequest(
    string Date,
    bool Half,
    string Note);

// Member feedback: a rating plus an optional message.
public sealed record MemberFeedbackRequest(
    int Rating,
    string Message);

// A member problem report. Page names the window the member reported from;
// Context carries the app/OS/screen details.
//
// ScreenshotB64 is an optional screenshot as a base64 string, sent under the
// JSON key "screenshot_b64". It is null on a text-only report, and null is
// omitted from the body (WhenWritingNull).
public sealed record MemberIssueRequest(
    string Description,
    string Page,
    MemberIssueContext Context,
    [property: JsonPropertyName("screenshot_b64"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ScreenshotB64 = null)
{
    public const string WindowPage = "Belvafen window";
    /// <summary>
    /// Upper bound on Description length in characters.
    /// </summary>
    public const int MaxDescriptionLength = 2000;

    /// <summary>The 5 MB screenshot hard limit.</summary>
    public const int MaxScreenshotBytes = 5 * 1024 * 1024;
}

public sealed record MemberIssueContext(
    string AppVersion,
    string Os,
    string Screen);

/// <summary>
/// Accepted and Duplicates count uploaded events separately, so a re-sent batch shows up in
/// Duplicates.
/// </summary>
public sealed record EventUploadResponse(
    int Accepted,
    int Duplicates);
