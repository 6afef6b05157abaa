using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belvafen.Agent.Core.Chat;

/// <summary>One sent file / photo / video as the agent reads it - from a chat message,
/// from another gateway message a reply points at, or from the input a channel delivered
/// with this turn. Built from the dashboard wire shape: camelCase like the rest of the
/// chat DTO (<see cref="ChatMessage"/>), and <c>batchId</c> rides along because a dropped
/// file stays DRAFT until the chat command binds its batch to the real conversation.
/// Most fields are optional: a message stored before a file came with a message carries no file.</summary>
[JsonConverter(typeof(ChatFileConverter))]
public sealed record ChatFile(
    string Id,
    string Name = "",
    long Size = 0,
    string? Mime = null,
    string Kind = ChatFile.FileKind,
    string? Caption = null,
    bool Risky = false,
    DateTimeOffset? ExpiresAt = null,
    bool Expired = false,
    string? Url = null,
    string? BatchId = null,
    int? Width = null,
    int? Height = null,
    double? DurationS = null,
    string? ThumbUrl = null,
    // Who sent it (the dashboard fills these on upload, same as the gateway relay).
    // Names only, never install ids: a reply hinting at WHO sent it ("ask the sender
    // for the file") resolves against these.
    string? SenderName = null,
    string? SenderFirst = null,
    bool? Mine = null,
    // A file can outlive its links and exist only as its row (the storage is gone).
    // Nothing is downloadable then, and the agent must not promise it is.
    bool? Available = null,
    // ok | gone | stopped | old - same taxonomy the dashboard uses to phrase why a
    // download is gone. Null for a wire object that omits it.
    string? State = null,
    DateTimeOffset? CreatedAt = null,
    // Fingerprint of this file's current content.
    string? Sha256 = null)
{
    /// <summary>
    /// Kind is compared to these ignoring case, so "Image" and "IMAGE" also count as an image.
    /// </summary>
    public const string ImageKind = "image";
    public const string VideoKind = "video";
    public const string AudioKind = "audio";
    public const string DocumentKind = "document";
    public const string FileKind = "file";

    /// <summary>An ordinary stored file (or one sent outright) - still downloadable.</summary>
    public const string StateOk = "ok";
    /// <summary>Withdrawn on purpose.</summary>
    public const string StateStopped = "stopped";
    /// <summary>Once delivered, but no longer exists.</summary>
    public const string StateGone = "gone";
    /// <summary>A message that points at what WAS at send time, which a later change
    /// no longer is.</summary>
    public const string StateOld = "old";

    /// <summary>A still picture. Video is media too, but it is NOT an image: it must
    /// never be loaded as one or be called a photo.</summary>
    [JsonIgnore]
    public bool IsImage => string.Equals(Kind, ImageKind, StringComparison.OrdinalIgnoreCase);

    /// <summary>A video clip. Media, but not an image - see <see cref="IsImage"/>.</summary>
    [JsonIgnore]
    public bool IsVideo => string.Equals(Kind, VideoKind, StringComparison.OrdinalIgnoreCase);

    /// <summary>Stills or video clips.</summary>
    [JsonIgnore]
    public bool IsMedia => IsImage || IsVideo;

    // A send of an executable/installer/archive is ALWAYS risky. The dashboard computes
    // Risky on its own, but older clients and resent messages do not always carry it -
    // the name is enough to know, explicit flag or not.
    [JsonIgnore]
    public bool IsRisky => Risky || ChatFiles.IsRisky(Name);

    /// <summary>True when this object is a bare URL link - the shape a relay download came
    /// back in before availability and state existed: no state, no availability, but a
    /// link. An expired link is rejected by <see cref="AvailableAt"/>.</summary>
    [JsonIgnore]
    public bool IsLegacy => State == null && Available == null && Url != null;

    /// <summary>Whether the file can actually be downloaded as of <paramref name="now"/>.
    /// Honours the explicit availability and state the dashboard reports; for the legacy
    /// shape (neither) falls back to "a link exists and has not expired".</summary>
    public bool AvailableAt(DateTimeOffset now)
    {
        // Once either Available or State is present, both must agree: Available false blocks it,
        // and a non-null State must be "ok" (any case). A null half does not block, so Available
        // true with State null counts as downloadable. Url and ExpiresAt are ignored on this path.
        if (Available != null || State != null) return Available != false && (State == null || string.Equals(State, StateOk, StringComparison.OrdinalIgnoreCase));
        // Legacy shape only: an Expired flag or a missing Url rules it out. A null ExpiresAt means
        // the link never lapses, and an ExpiresAt equal to now already counts as lapsed.
        return !Expired && Url != null && (ExpiresAt is not { } exp || exp > now);
    }

    /// <summary>The sender's first name for a chat reply. Prefers
    /// <see cref="SenderFirst"/>; missing or blank falls back to the first word of
    /// <see cref="SenderName"/>, then of the fallback.</summary>
    public string FirstName(string? fallback = null)
    {
        // Returned whole after trimming, not split, so a first name made of two words is kept as
        // is.
        if (!string.IsNullOrWhiteSpace(SenderFirst)) return SenderFirst.Trim();
        var name = !string.IsNullOrWhiteSpace(SenderName) ? SenderName : fallback;
        // Splits on a single space only, so "Ada Lovelace" gives "Ada", but a tab or other
        // separator stays inside the first word. Trim runs first, so leading spaces never give an
        // empty first word.
        if (!string.IsNullOrWhiteSpace(name)) return name.Trim().Split(' ')[0];
        // Used only when SenderFirst, SenderName and the fallback are all null or whitespace, so
        // the reply still has a phrase to address.
        return "the sender";
    }
}

/// <summary>The dashboard's <c>files</c> object on GET /api/chat: whether chat file sharing
/// is on at all, the deployment-wide per-file ceiling, and how long a shared file stays
/// reachable.</summary>
public sealed record ChatFilesInfo(
    bool Allowed = false,
    long MaxBytes = 1073741824L,
    int KeepDays = 30,
    bool Relay = false)
{
    /// <summary>Sharing is on AND the gateway relay is configured.</summary>
    [JsonIgnore]
    public bool CanSend => Allowed && Relay;
}
