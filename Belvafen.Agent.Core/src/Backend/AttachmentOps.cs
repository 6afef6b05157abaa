using System.Text.Json.Serialization;
using Belvafen.Agent.Core.Chat;

namespace Belvafen.Agent.Core.Backend;

/// <summary>Result of a file upload.</summary>
public sealed record FilePostResult(ChatWriteOutcome Outcome, string? Field = null, string? Error = null);

/// <summary>Result of a file registration; <see cref="Status"/> carries the HTTP code.</summary>
public sealed record FileRegisterResult(
    ChatWriteOutcome Outcome, ChatFile? File = null, string? Error = null, int Status = 0);

/// <summary>Body of <c>POST /file</c>. Null-valued optionals are
///   omitted rather than emitted as <c>null</c>.</summary>
public sealed record FileRegisterRequest(
    string Name,
    long Size,
    string Mime,
    [property: JsonPropertyName("local_ref")] string LocalRef,
    [property: JsonPropertyName("sha256"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Sha256 = null,
    [property: JsonPropertyName("thumb_b64"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ThumbB64 = null,
    [property: JsonPropertyName("width"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Width = null,
    [property: JsonPropertyName("height"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Height = null,
    [property: JsonPropertyName("duration_s"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? DurationS = null,
    [property: JsonPropertyName("batch_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? BatchId = null);

/// <summary>Body of <c>PATCH /file/{id}</c>. Sets
///   the content hash and/or flags the file as gone.</summary>
public sealed record FilePatchRequest(
    [property: JsonPropertyName("sha256"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Sha256 = null,
    [property: JsonPropertyName("gone"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? Gone = null);

/// <summary>Result of minting a file ticket.</summary>
public sealed record FileTicketResult(ChatWriteOutcome Outcome, FileTicket? Ticket = null, string? Error = null);

/// <summary>Result of a file download.</summary>
public sealed record FileFetchResult(
    FileFetchOutcome Outcome, string? Name = null, string? ContentType = null);
