using System.Windows;
using System.Windows.Media;
using System.Text.RegularExpressions;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Messages;

namespace Belvafen.Agent.Tray.Widget;

/// <summary>
/// One line in the chat history: an admin or own message, or a message still on its way.
/// Pending lines are synthesised from the offline outbox — the message box stays usable with no
/// backend, so a reply can be waiting for connectivity while the history is already on screen.
/// </summary>
public sealed class ChatRow
{
    public string Key { get; init; } = "";
    public string Title { get; init; } = "";
    public string Text { get; init; } = "";
    /// <summary>True for the user's own message (the right-hand bubble).</summary>
    public bool IsMine { get; init; }
    /// <summary>Queued offline, not yet sent — shown dimmed with a "Sending…" stamp instead of a time.</summary>
    public bool IsPending { get; init; }
    public DateTimeOffset At { get; init; }
    /// <summary>The subtle severity ribbon: warning and critical only — other severities stay unmarked.</summary>
    public string Severity { get; init; } = "info";
    /// <summary>A day divider ("Today", "Yesterday", a date) rather than a message .</summary>
    public bool IsSeparator { get; init; }
    public string ReplyLabel { get; init; } = "";
    public bool OffersReply { get; init; }

    /// <summary>Shows the reply affordance only when a reply is offered.</summary>
    public Visibility ReplyVisibility => OffersReply ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>A pending line says what it is rather than faking a time.</summary>
    public string Stamp => IsPending ? "Sending…" : At.ToLocalTime().ToString("h:mm tt");

    /// <summary>Plain text for the bubble's automation name: the speaker, the time and the message in one.</summary>
    public string AccessibleText => IsSeparator
        ? Text
        : $"{(IsMine ? "You" : "Admin")}, {Stamp}: {Title} {Text}".Trim();

    /// <summary>The warning/critical ribbon. Admin only — the user's own messages never carry one.</summary>
    public bool IsImportant => !IsMine && (Severity is "warning" or "critical");

    /// <summary>Ribbon label: critical reads "Urgent", warning "Important".</summary>
    public string ImportanceLabel => Severity is "critical" ? "Urgent" : "Important";

    public Visibility TitleVisibility => string.IsNullOrWhiteSpace(Title) ? Visibility.Collapsed : Visibility.Visible;
    public Visibility TextVisibility => string.IsNullOrWhiteSpace(Text) ? Visibility.Collapsed : Visibility.Visible;
    public Visibility ImportanceVisibility => IsImportant ? Visibility.Visible : Visibility.Collapsed;
    public Visibility BubbleVisibility => IsSeparator ? Visibility.Collapsed : Visibility.Visible;
    public Visibility SeparatorVisibility => IsSeparator ? Visibility.Visible : Visibility.Collapsed;

    public HorizontalAlignment RowAlignment => IsMine ? HorizontalAlignment.Right : HorizontalAlignment.Left;

    /// <summary>Mine is warm sand, Admin's is white.</summary>
    public Brush BubbleBrush => IsMine ? MineFill : AdminFill;
    public Brush BubbleBorder => IsImportant ? AccentBrush : (IsMine ? MineLine : AdminLine);

    public double BubbleOpacity => IsPending ? 0.65 : 1.0;

    /// <summary>The ribbon colour — the theme's warning/bad brush, so it moves with the theme.</summary>
    public Brush AccentBrush => IsImportant
        ? (Application.Current?.TryFindResource(Severity == "critical" ? "Belvafen.Bad" : "Belvafen.Warn") as Brush
           ?? Brushes.Orange)
        : Brushes.Transparent;

    private static readonly Brush MineLine = Freeze(Color.FromRgb(0xF3, 0xCF, 0xAE));
    private static readonly Brush AdminLine = Freeze(Color.FromRgb(0xE5, 0xE5, 0xE5));
    private static readonly Brush MineFill = Freeze(Color.FromRgb(0xFD, 0xEB, 0xDC));
    private static readonly Brush AdminFill = Freeze(Color.FromRgb(0xFF, 0xFF, 0xFF));

    private static Brush Freeze(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
}

/// <summary>
/// The chat tab's data model: inbox messages and offline-queued replies shaped into
/// time-ordered rows with day dividers. Pure, so it is unit-tested without any UI, polling or backend.
/// </summary>
public static partial class ChatFeed
{
    /// <summary>
    /// Rows oldest → newest: inbox chat (admin and own) by creation time, then queued replies.
    /// Items that are not chat messages are left out.
    /// </summary>
    public static IReadOnlyList<ChatRow> Build(
        IEnumerable<NotificationItem> items, IEnumerable<OutboxReply> pending, DateTimeOffset? now = null,
        string? owner = null)
    {
        // Ordering happens here, before pending rows are appended, so queued replies always sit
        // after the inbox even when older.
        var rows = items
            .Where(i => i.IsChat)
            .OrderBy(i => i.CreatedAtUtc)
            .Select(i =>
            {
                var (title, text) = Content(i, owner);
                var offerReply = IsBreakNotApproved(i);
                return new ChatRow
                {
                    Key = i.Id,
                    Title = title,
                    Text = text,
                    IsMine = !i.IsFromAdmin,
                    Severity = offerReply ? "info" : (i.Severity ?? "info").ToLowerInvariant(),
                    At = i.CreatedAtUtc,
                    OffersReply = offerReply,
                    ReplyLabel = offerReply ? Resources.Strings.Format(Resources.Strings.ChatMessageOwner, ConsentText.Owner(owner)) : "",
                };
            })
            .ToList();

        // Pending keys get a "pending:" prefix so they cannot collide with inbox ids in the list.
        rows.AddRange(pending
            .OrderBy(p => p.CreatedAtUtc)
            .Select(p => new ChatRow { Key = "pending:" + p.Id, Text = p.Body, IsMine = true, IsPending = true, At = p.CreatedAtUtc }));

        // Day boundaries are taken in local time; the default now is read only when the caller
        // passes none.
        return WithDayDividers(rows, (now ?? DateTimeOffset.Now).ToLocalTime());
    }

    private static List<ChatRow> WithDayDividers(List<ChatRow> rows, DateTimeOffset now)
    {
        // The spare capacity of four only presizes the list; more dividers simply grow it.
        var sequenced = new List<ChatRow>(rows.Count + 4);
        DateTime? current = null;
        foreach (var row in rows)
        {
            var day = row.At.ToLocalTime().Date;
            // A divider is emitted only on a change of local day, so an empty input yields no rows
            // and no dividers.
            if (current != day)
            {
                current = day;
                sequenced.Add(new ChatRow
                {
                    Key = "day:" + day.ToString("yyyy-MM-dd"),
                    IsSeparator = true,
                    Text = DayLabel(day, now.Date),
                    At = row.At,
                });
            }
            sequenced.Add(row);
        }
        return sequenced;
    }

    /// <summary>
    /// With today 12 Mar 2025, 11 Mar reads "Yesterday", 2 Jan reads "Thu, 2 Jan" and a 2024 date
    /// reads "2 Jan 2024"; a future day falls through to the date formats.
    /// </summary>
    public static string DayLabel(DateTime day, DateTime today) => day == today ? "Today"
        : day == today.AddDays(-1) ? "Yesterday"
        : day.Year == today.Year ? day.ToString("ddd, d MMM")
        : day.ToString("d MMM yyyy");

    /// <summary>
    /// Title and body from a stored message. A declined break request ("Your … at … wasn't approved")
    /// is reworded into a title and a note that names who declined it.
    /// </summary>
    public static (string Title, string Text) Content(NotificationItem item, string? owner = null)
    {
        var title = (item.Title ?? "").Trim();
        var text = (item.Body ?? "").Trim();
        if (item.IsFromAdmin)
        {
            // "Your Smoke break at 2:35 PM wasn't approved" → the break's name and the time the asker picked.
            var break_ = BreakNotApproved().Match(title);
            // Only admin titles are reworded, so a user's own message with this wording stays as
            // written.
            if (break_ is { Success: true })
            {
                var what = break_.Groups["what"].Value;
                var when = break_.Groups["when"].Value;
                var decliner = ConsentText.Owner(owner, sentenceStart: true);
                // Without a body the note still names who declined it, using the no-note string.
                return (Resources.Strings.Format(Resources.Strings.ChatBreakTitle, what, when),
                    text.Length > 0 ? Resources.Strings.Format(Resources.Strings.ChatBreakNote, decliner, text) : Resources.Strings.Format(Resources.Strings.ChatBreakNoNote, decliner));
            }
        }
        // A title with no body is shown as the body, so the bubble has no empty text line.
        if (text.Length == 0) return ("", title);
        // The trailing ellipsis is trimmed so a truncated title still matches the start of its
        // full body, e.g. "Server down…" against "Server down since noon".
        return item.IsFromAdmin && title.Length > 0 && !text.StartsWith(title.TrimEnd('…'), StringComparison.Ordinal)
            ? (title, text)   // an admin note read with its hook line
            : ("", text);     // an own message, or one whose body already starts with its title
    }

    /// <summary>A declined break request or its reminder from Admin — the rows that offer a reply.</summary>
    public static bool IsBreakNotApproved(NotificationItem item)
    {
        var title = (item.Title ?? "").Trim();
        // Reminders match the AboutYour pattern only, so they offer a reply but keep their own
        // wording in Content.
        return item.IsFromAdmin && (BreakNotApproved().IsMatch(title) || AboutYour().IsMatch(title));
    }

    // A declined break request — "Your Smoke break at 2:35 PM wasn't approved." — and its reminder —
    // "About your Smoke Break at 2:35pm".
    [GeneratedRegex("^Your (?<what>.+) at (?<when>.+) wasn['’]t approved\\.?$", RegexOptions.CultureInvariant)]
    private static partial Regex BreakNotApproved();

    /// <summary>
    /// The reminder time must look like a clock time with AM or PM, so a looser "at" phrase in a
    /// title offers no reply.
    /// </summary>
    [GeneratedRegex("^About your (?<what>.+) at (?<when>\\d{1,2}:\\d{2}\\s?[AP]M)$", RegexOptions.CultureInvariant)]
    private static partial Regex AboutYour();

    /// <summary>One-line preview: a file by its name, otherwise the message's title and text with whitespace collapsed.</summary>
    public static string Preview(NotificationItem item, string? owner = null)
    {
        // A message with a named file previews as the file alone, ignoring its title and text.
        if (item.File is { Name: { Length: > 0 } name }) return ChatFiles.Preview(name);
        var (title, text) = Content(item, owner);
        var line = title.Length > 0 ? title + " — " + text : text;
        // Splitting on null separators splits on any whitespace, so line breaks and runs of spaces
        // collapse to single spaces.
        return string.Join(' ', line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Unread admin chat messages that are not tied to a task.</summary>
    public static int UnreadCount(IEnumerable<NotificationItem> items) =>
        items.Count(i => i.IsChat && i.IsFromAdmin && !i.Read && !i.TaskId.HasValue);

    /// <summary>Latest chat message either way.</summary>
    public static NotificationItem? Latest(IEnumerable<NotificationItem> items) =>
        items.Where(i => i.IsChat).MaxBy(i => i.CreatedAtUtc);
}
