using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belvafen.Agent.Core.Backend;

/// <summary>The body of a to-do save: the whole to-do, not a fragment.</summary>
/// <remarks>
/// A client that changes part of a to-do loads it, changes it, and saves all of it back in one
/// write.
/// </remarks>
/// <param name="Title">What the list is called.</param>
/// <param name="DueDate">When it is due, without a clock; <c>null</c> is a to-do with no
/// date.</param>
/// <param name="Steps">The rows, in the order the UI shows them.</param>
/// <param name="Status">The whole-list state.</param>
/// <param name="UpdatedAt">When the client made this change.</param>
public sealed record TodoSaveRequest(string Title, DateOnly? DueDate,
    IReadOnlyList<DeviceTodoStep> Steps, string Status, DateTimeOffset UpdatedAt);

/// <summary>
/// The body of a to-do delete: when the client made the change.
/// </summary>
public sealed record TodoDeleteRequest(DateTimeOffset UpdatedAt);

/// <summary>
/// One member's picture: either an <c>avatar</c> picked by <c>Key</c>, or a <c>photo</c>
/// fetched from <c>Url</c>.
/// </summary>
public sealed record MemberPicture(string Kind, string? Key = null, string? Url = null,
    DateTimeOffset? UpdatedAt = null)
{
    /// <summary>
    /// Read compares against these strings exactly, so the case must match what the vault sends.
    /// </summary>
    public const string AvatarKind = "avatar";
    public const string PhotoKind = "photo";

    /// <summary>
    /// Derived checks stay out of the JSON, so only Kind, Key, Url and UpdatedAt are written.
    /// </summary>
    [JsonIgnore]
    public bool IsAvatar => Kind == AvatarKind && !string.IsNullOrEmpty(Key);

    [JsonIgnore]
    public bool IsPhoto => Kind == PhotoKind && !string.IsNullOrEmpty(Url);
}

/// <summary>Checks and reads member pictures.</summary>
public static class MemberPictures
{
    /// <summary>A valid avatar key: one to thirty-two lowercase ASCII letters, digits, <c>-</c>
    /// or <c>_</c>.</summary>
    public static bool IsValidKey(string key) =>
        key is { Length: >= 1 and <= 32 }
        && key.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_');

    /// <summary>Reads a picture the vault sent, refusing one that is not a valid avatar or
    /// photo.</summary>
    public static MemberPicture? Read(JsonElement element, out bool present)
    {
        // Undefined means the property was absent, so present stays true for an explicit null or a
        // wrong-typed value, even though those return null below.
        present = element.ValueKind != JsonValueKind.Undefined;
        if (element.ValueKind != JsonValueKind.Object) return null;

        // A kind that is neither avatar nor photo, or a missing one, falls through every branch
        // and reads as null.
        var kind = Text(element, "kind");
        // An avatar whose key fails IsValidKey is refused outright rather than kept with a bad
        // key, so a returned avatar always satisfies IsAvatar.
        if (kind == MemberPicture.AvatarKind &&
            Text(element, "key") is { } key && IsValidKey(key))
        {
            // Only the key is carried for an avatar; any url or updated_at in the element is
            // dropped.
            return new MemberPicture(kind, Key: key);
        }

        // An empty url is refused here, matching IsPhoto, which also needs a non-empty Url.
        if (kind == MemberPicture.PhotoKind && Text(element, "url") is { Length: > 0 } url)
        {
            // A missing, non-string or unparsable updated_at leaves UpdatedAt null instead of
            // failing the whole picture.
            DateTimeOffset? at = element.TryGetProperty("updated_at", out var v) &&
                                 v.ValueKind == JsonValueKind.String && v.TryGetDateTimeOffset(out var t)
                ? t
                : null;
            return new MemberPicture(kind, Url: url, UpdatedAt: at);
        }
        return null;
    }

    /// <summary>Reads a picture from a reply: from its <c>picture</c> property when there is
    /// one, otherwise from the reply itself.</summary>
    public static MemberPicture? ReadReply(JsonElement root) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty("picture", out var p)
            ? Read(p, out _)
            : Read(root, out _);

    /// <summary>
    /// Returns null for a missing property and for any non-string value, including numbers and JSON
    /// null.
    /// </summary>
    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}

/// <summary>The outcome of putting or deleting a picture: the member's picture as the vault left
/// it, or why not.</summary>
public sealed record PictureResult(PictureOutcome Outcome, MemberPicture? Picture = null,
    string? Code = null, string? Detail = null);

/// <summary>Setting a member's picture to an avatar.</summary>
public sealed record AvatarPictureRequest(string Kind, string Key);

/// <summary>Posting a reply, optionally with an attached file.</summary>
public sealed record MemberReplyRequest(string Body,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? FileId = null);

/// <summary>Sending a chat message. <paramref name="FileId"/> attaches a shared file to the
/// message; <paramref name="ReplyTo"/> names the message it answers.</summary>
public sealed record ChatMessageRequest(string Body,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? ReplyTo = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? FileId = null);
