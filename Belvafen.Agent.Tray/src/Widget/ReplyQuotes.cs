namespace Belvafen.Agent.Tray.Widget;

using System.Text.Json;

/// <summary>
/// Reply-to quotes, kept locally: which message a sent bubble replied to. Keyed by the
/// sent message's body+time; entries older than 30 days drop out on the next add.
/// </summary>
public sealed class ReplyQuotes
{
    public sealed record Entry(string Body, DateTimeOffset At, string Who, string Text, string TargetKey);

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _path;
    private List<Entry>? _items;

    public ReplyQuotes(string? directory = null)
        => _path = Path.Combine(directory ?? WidgetPaths.Directory, "chat-quotes.json");

    public IReadOnlyList<Entry> Items => _items ??= Read();

    public void Add(string body, Quote quote, DateTimeOffset at)
    {
        // Pruning uses the new entry's time: with at = day 40, an entry from day 5 (35 days old)
        // is dropped and one from day 15 is kept.
        var items = Items.Where(e => at - e.At < TimeSpan.FromDays(30)).ToList();
        items.Add(new Entry(body.Trim(), at, quote.Who, quote.Text, quote.TargetKey));
        _items = items;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The in-memory list is updated before the write, so a failed save still keeps the
            // quote for this session.
            File.WriteAllText(_path, JsonSerializer.Serialize(items, Json));
        }
        catch { /* quotes are a nicety */ }
    }

    /// <summary>Quote for a sent row; entries come oldest-first, so a body matching
    /// several sends resolves to the most recent one near this bubble's own time.</summary>
    public static Quote? Find(IReadOnlyList<Entry> entries, string body, DateTimeOffset at)
    {
        var text = body.Trim();
        // Duration makes the 15-minute window symmetric, so a server time slightly before the
        // recorded send still matches.
        var hit = entries.LastOrDefault(e => e.Body == text && (at - e.At).Duration() <= TimeSpan.FromMinutes(15));
        return hit is null ? null : new Quote(hit.Who, hit.Text, hit.TargetKey);
    }

    private List<Entry> Read()
    {
        try
        {
            // A missing, unreadable or malformed file yields an empty list rather than an error.
            return !File.Exists(_path) ? [] : JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(_path), Json) ?? [];
        }
        catch { return []; }
    }
}
