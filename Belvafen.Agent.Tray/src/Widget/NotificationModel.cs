using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;

namespace Belvafen.Agent.Tray.Widget;

/// <summary>
/// One row in the chat-style notification viewer: what the post is and how it sits in the conversation.
/// The member's own replies go right on an orange bubble, everything else goes left on a neutral one, like
/// texting in any app.
///
/// This is the <i>viewer</i> row: it carries the Windows brushes the XAML binds to and the "You · Just
/// now" stamp it shows, because those are display. <see cref="NotificationItem" /> is the <i>file</i>: the
/// wire format, which stays free of anything a particular renderer imports.
/// </summary>
public sealed class NotificationRow
{
    /// <summary>The line above the body, when there is one.</summary>
    public string Title { get; init; } = "";

    /// <summary>The body, word for word as the admin wrote it.</summary>
    public string Body { get; init; } = "";

    /// <summary>When it arrived, already relative because nobody reads the UTC ticks on the file.</summary>
    public string When { get; init; } = "";

    /// <summary>
    /// Who it is from, as the bubble labels itself: <c>Admin</c> for a chat, or <c>Belvafen</c> for the agent's
    /// own line. Carried rather than derived, so the viewer does not have to know how it was decided.
    /// </summary>
    public string FromLabel { get; init; } = "Admin";

    /// <summary>The colour for the little dot ahead of the title, from how urgent it is.</summary>
    public Brush ToneBrush { get; init; } = Brushes.Gray;

    /// <summary>
    /// Frozen brushes are shared by every row and can be read from any thread; both fills are built
    /// once here and never change afterwards.
    /// </summary>
    static readonly Brush MineFill = Freeze(Color.FromRgb(0xFD, 0xEB, 0xDC));
    static readonly Brush AdminFill = Freeze(Color.FromRgb(0xF5, 0xF5, 0xF5));

    static Brush Freeze(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    /// <summary>
    /// A null Body becomes "" so that the visibility and narration checks see blank text. The
    /// timestamp is worked out only once, at this point, so an open viewer keeps showing "Just now"
    /// until the row is built again.
    /// </summary>
    public static NotificationRow From(NotificationItem item) => new()
    {
        Title = item.Title,
        Body = item.Body ?? "",
        When = Relative(item.CreatedAtUtc),
        ToneBrush = Tone(item),
        IsMine = string.Equals(item.Sender, "member", StringComparison.OrdinalIgnoreCase),
        FromLabel = item.IsChat ? "Admin" : "Belvafen",
    };

    /// <summary>
    /// The bubble's whole narration for the accessibility tree: the title, what it says, and how long ago,
    /// in that order, skipping whatever is blank.
    /// </summary>
    public string AccessibleText => string.Join(". ", new[] { Title, Body, When }.Where(t => !string.IsNullOrWhiteSpace(t)));

    public Visibility BodyVisibility => string.IsNullOrWhiteSpace(Body) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility TitleVisibility => string.IsNullOrWhiteSpace(Title) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>Whose bubble it is.</summary>
    public bool IsMine { get; init; }

    public HorizontalAlignment RowAlignment => IsMine ? HorizontalAlignment.Right : HorizontalAlignment.Left;

    public Brush BubbleBrush => IsMine ? MineFill : AdminFill;

    /// <summary>The line above the timestamp: the sender by name, then when.</summary>
    public string Stamp => (IsMine ? "You" : FromLabel) + " · " + When;

    /// <summary>
    /// How urgent a post is, as a colour, looked up by named brush key. An unread post keeps its own tone so
    /// it reads as something waiting; once it is read it falls back to the muted colour.
    /// </summary>
    static Brush Tone(NotificationItem item)
    {
        // Reading an item outranks its severity, so a critical post that has been read still gets
        // the muted colour. A null Severity, or any word that is not listed, falls through to
        // orange.
        var key = item.Read
            ? "Belvafen.Muted"
            : item.Severity?.ToLowerInvariant() switch
            {
                "critical" => "Belvafen.Bad",
                "warning" => "Belvafen.Warn",
                _ => "Belvafen.Orange",
            };

        // Falling back to a plain grey keeps a missing key at worst grey rather than an invisible dot.
        return Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray;
    }

    /// <summary>
    /// How long ago a post arrived: "Just now", minutes, hours, and past a day the local date and time.
    /// </summary>
    public static string Relative(DateTimeOffset at)
    {
        // Both sides are compared in UTC, so the offset the item was stored with makes no
        // difference to the gap.
        var gap = DateTimeOffset.UtcNow - at.ToUniversalTime();
        // A timestamp in the future, for example from clock skew, is clamped to zero and shows as
        // "Just now" rather than as a negative count.
        if (gap < TimeSpan.Zero) gap = TimeSpan.Zero;
        if (gap.TotalSeconds < 60) return "Just now";
        // The value is truncated and not rounded, so a gap of 59.9 minutes reads "59 min ago" and
        // a gap of 90 seconds reads "1 min ago".
        if (gap.TotalMinutes < 60) return $"{(int)gap.TotalMinutes} min ago";
        // A gap of 23.9 hours still shows "23 h ago". Once it reaches 24 hours the text switches
        // to a date.
        if (gap.TotalHours < 24) return $"{(int)gap.TotalHours} h ago";

        // Older than a day nobody needs "30 h ago": say when it landed at all.
        return at.ToLocalTime().ToString("d MMM, h:mm tt");
    }
}

/// <summary>
/// What the widget records of one notification, in the shape the wire format carries: a post, or a chat
/// reply to one.
/// </summary>
public sealed record NotificationItem(
    string Id,
    DateTimeOffset CreatedAtUtc,
    string Severity,
    string Title,
    string? Body = null,
    bool Read = false,
    string Sender = "owner",
    string? Kind = null,
    long? TaskId = null,
    bool ReadByOwner = false,
    Belvafen.Agent.Core.Chat.ChatFile? File = null)
{
    /// <summary>
    /// The comparison ignores case, so "Chat" and "CHAT" on the file also count as a chat.
    /// </summary>
    public const string ChatKind = "chat";

    /// <summary>
    /// Whether this is a chat: named by <see cref="Kind" /> when the row carries one, otherwise any item
    /// whose id is a positive number.
    /// </summary>
    [JsonIgnore]
    public bool IsChat => Kind != null ? string.Equals(Kind, ChatKind, StringComparison.OrdinalIgnoreCase)
                                       : long.TryParse(Id, out var n) && n > 0;

    /// <summary>
    /// Whether the post came from the admin, read off <see cref="Sender" />: everything that is not the
    /// member's own counts as the admin's.
    /// </summary>
    [JsonIgnore]
    public bool IsFromAdmin => !string.Equals(Sender, "member", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// The file the agent drops next to it and the widget reads, in the wire shape.
/// </summary>
public sealed record NotificationFile(List<NotificationItem> Items)
{
    /// <summary>
    /// System.Text.Json needs this parameterless constructor, and it also means a new file starts
    /// with an empty list instead of null.
    /// </summary>
    public NotificationFile() : this(new List<NotificationItem>()) { }
}
