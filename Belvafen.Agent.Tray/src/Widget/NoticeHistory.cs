using System.Text.Json;

namespace Belvafen.Agent.Tray.Widget;

/// <summary>One notice on the Notifications page: the tray's own, or one from the service's file.</summary>
public sealed record NoticeEntry(string Id, string Title, string Body, string Go, string? Key, DateTimeOffset At,
    bool Read, bool FromFile = false);

/// <summary>How many notices are unread, in all and for the chat.</summary>
public sealed record UnreadCounts(int All, int Chat)
{
    public static UnreadCounts Of(IReadOnlyList<NoticeEntry> notices) => new(
        notices.Count(n => !n.Read),
        notices.Count(n => !n.Read && (n.Go == "chat" || n.Go.StartsWith("chat:", StringComparison.Ordinal))));
}

/// <summary>
/// The notices the tray raised itself, kept in <c>notice-history.json</c> so a restart on the same
/// day keeps them.
/// </summary>
public sealed class NoticeHistory
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _path;
    private List<NoticeEntry>? _items;

    public NoticeHistory(string? directory = null)
        => _path = Path.Combine(directory ?? WidgetPaths.Directory, "notice-history.json");

    /// <summary>The tray's own notices, newest first.</summary>
    public IReadOnlyList<NoticeEntry> Local => _items ??= Read();

    public NoticeEntry Add(string title, string body, string go, DateTimeOffset at, string? key, bool read)
    {
        var e = new NoticeEntry(Guid.NewGuid().ToString("N"), title, body, go, key, at, read);
        Save([e, .. Local]);
        return e;
    }

    public void MarkRead(Func<NoticeEntry, bool> which)
    {
        if (Local.Any(e => !e.Read && which(e)))
            Save([.. Local.Select(e => !e.Read && which(e) ? e with { Read = true } : e)]);
    }

    /// <summary>Drops the notices from before that local day.</summary>
    public void DropBefore(DateTime day)
    {
        if (Local.Any(e => e.At.LocalDateTime < day))
            Save([.. Local.Where(e => e.At.LocalDateTime >= day)]);
    }

    /// <summary>
    /// The tray's notices with the file's admin posts and chat: today's, and any still unread,
    /// newest first.
    /// </summary>
    public IReadOnlyList<NoticeEntry> Merge(IEnumerable<NotificationItem> items, string owner)
    {
        var file = items
            .Where(i => i.IsFromAdmin && (!i.Read || i.CreatedAtUtc.LocalDateTime.Date == DateTime.Today))
            .Select(i => i.IsChat
                ? new NoticeEntry("file:" + i.Id, "Message from " + owner, ChatFeed.Preview(i, owner), "chat", null,
                    i.CreatedAtUtc, i.Read, true)
                : new NoticeEntry("file:" + i.Id, i.Title, i.Body ?? "", "open", null, i.CreatedAtUtc, i.Read, true));
        return [.. Local.Concat(file).OrderByDescending(e => e.At)];
    }

    private List<NoticeEntry> Read()
    {
        try
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<List<NoticeEntry>>(File.ReadAllText(_path), Json) ?? []
                : [];
        }
        catch { return []; }
    }

    private void Save(List<NoticeEntry> items)
    {
        // The list in memory changes even when the write fails, so this session keeps the notice.
        _items = items;
        try
        {
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(items, Json));
            File.Move(tmp, _path, overwrite: true);
        }
        catch { /* the history is a nicety */ }
    }
}
