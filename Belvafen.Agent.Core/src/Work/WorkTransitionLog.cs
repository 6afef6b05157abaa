using System.Globalization;
using System.Text.Json;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Messages;

namespace Belvafen.Agent.Core.Work;

/// <summary>
/// Every work state change, as it happens, for folding into the worker’s work sections.
///
/// The timing file only ever holds the *current* state, so a change that landed between two
/// heartbeats — a quick phone break, a restart — would otherwise vanish and leave the section
/// missing or wrong. The sync app appends here on every transition; the heartbeat ships whatever
/// came after the last delivered point.
/// </summary>
public sealed class WorkTransitionLog
{
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    const string FileName = "work-timing-log.jsonl";
    const string CursorFile = "work-log-sent.txt";
    /// <summary>
    /// Caps how many changes one heartbeat carries; beyond that the newest are kept.
    /// </summary>
    const int MaxPerHeartbeat = 200;

    readonly IWidgetFolder _folder;
    readonly string _dataDirectory;

    public WorkTransitionLog(IWidgetFolder folder, string dataDirectory)
    {
        _folder = folder;
        _dataDirectory = dataDirectory;
    }

    string CursorPath => Path.Combine(_dataDirectory, CursorFile);

    /// <summary>Changes after the last delivered point; with none delivered yet, those since the
    /// start of today.</summary>
    public IReadOnlyList<WorkEvent> Pending(DateTimeOffset now)
    {
        // The local midnight uses the current local offset, so on a day the clock shifts the start
        // of the day can be off by that shift.
        var after = ReadCursor() ?? new DateTimeOffset(now.ToLocalTime().Date, now.ToLocalTime().Offset);
        return _folder.Use<IReadOnlyList<WorkEvent>>(
            dir => ReadAfter(Path.Combine(dir, FileName), after), Array.Empty<WorkEvent>());
    }

    /// <summary>Call only after the backend accepted the heartbeat.</summary>
    public void Acknowledge(IReadOnlyList<WorkEvent> sent)
    {
        if (sent.Count == 0) return;
        // The cursor moves to the newest sent time, so any line at or before it is never sent
        // again.
        var at = sent.Max(e => e.At);
        try
        {
            Directory.CreateDirectory(_dataDirectory);
            File.WriteAllText(CursorPath, at.ToString("o", CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The log file's length. A new line always outgrows a stale cursor, so this moves
    /// every time there is something to ship — the one thing the timing file's own write time
    /// can’t say, since a regenerated file carries a new stamp with nothing in it.</summary>
    public long Fingerprint() => _folder.Use(dir =>
    {
        var fi = new FileInfo(Path.Combine(dir, FileName));
        // A missing log reports 0 and an unusable folder reports -1, so the two stay apart from an
        // empty log.
        return fi.Exists ? fi.Length : 0L;
    }, -1L);

    DateTimeOffset? ReadCursor()
    {
        try
        {
            // Stored in round-trip "o" form by Acknowledge; an unreadable or garbled cursor falls
            // back to the start of today.
            return File.Exists(CursorPath)
                && DateTimeOffset.TryParse(File.ReadAllText(CursorPath).Trim(), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var at) ? at : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    static IReadOnlyList<WorkEvent> ReadAfter(string path, DateTimeOffset after)
    {
        if (!File.Exists(path)) return Array.Empty<WorkEvent>();
        string[] lines;
        try
        {
            // Share the delete-and-replace writer so the file can still be replaced while read.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            using var reader = new StreamReader(stream);
            lines = reader.ReadToEnd()
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Array.Empty<WorkEvent>(); }

        var events = new List<WorkEvent>();
        foreach (var line in lines)
        {
            LogLine? l;
            try { l = JsonSerializer.Deserialize<LogLine>(line, Json); }
            catch (JsonException) { continue; }
            // The comparison is strict, so a change stamped exactly at the cursor is treated as
            // already delivered.
            if (l is null || l.At <= after) continue;
            var e = ToWire(l);
            if (e is not null) events.Add(e);
        }
        // TakeLast keeps the newest changes when over the cap; older ones past the cursor are
        // skipped for good once the newest is acknowledged.
        return events.OrderBy(e => e.At).TakeLast(MaxPerHeartbeat).ToList();
    }

    /// <summary>
    /// Carried lines restate a state rather than record a change, so they are never shipped.
    /// </summary>
    static WorkEvent? ToWire(LogLine l) => l.Action == "carried" ? null : l.State switch
    {
        "Working" => new WorkEvent(l.At, "working", null, null),
        "OnBreak" => new WorkEvent(l.At, "on_break", l.BreakReason, l.BreakNote),
        "Ended" => new WorkEvent(l.At, "ended", l.EndReason, l.EndNote),
        _ => null,
    };

    sealed class LogLine
    {
        public DateTimeOffset At { get; set; }
        public string Action { get; set; } = "";
        public string State { get; set; } = "";
        public string? BreakReason { get; set; }
        public string? BreakNote { get; set; }
        public string? EndReason { get; set; }
        public string? EndNote { get; set; }
    }
}
