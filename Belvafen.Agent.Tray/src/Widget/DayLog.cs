using System.IO;
using System.Text.Json;

namespace Belvafen.Agent.Tray.Widget;

/// <summary>
/// Today’s story, as the member reads it. This folds the member’s own append-only history into starts,
/// breaks, ends, moves and a carried-on line, and reads the hours of the last few days from it.
/// </summary>
public static class DayLog
{
    /// <summary>
    /// Case-insensitive names let lines written with camelCase keys bind to the record's PascalCase
    /// parameters.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>One line of the log. Records are immutable; take a copy with a with-expression.</summary>
    public sealed record Entry(
        DateTimeOffset At,
        string Action,
        string State,
        long WorkedSeconds,
        long BreakSeconds,
        string? BreakReason = null,
        string? BreakNote = null,
        string? EndReason = null,
        string? EndNote = null,
        string? Host = null);

    /// <summary>Every entry on disk, oldest first. A corrupt line is skipped, not fatal.</summary>
    public static IReadOnlyList<Entry> Read(string? path = null)
    {
        string file = path ?? WidgetPaths.WorkTimingLog;
        var entries = new List<Entry>();
        try
        {
            if (!File.Exists(file))
            {
                return entries;
            }

            // ReadLines streams the file, so a long history is never held as one string; each line
            // is one JSON entry.
            foreach (string raw in File.ReadLines(file))
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }

                try
                {
                    // A line that parses to JSON null yields null rather than throwing, so it is
                    // dropped by the check below.
                    Entry? entry = JsonSerializer.Deserialize<Entry>(raw, Json);
                    if (entry is not null)
                    {
                        entries.Add(entry);
                    }
                }
                catch (JsonException)
                {
                    // A torn line must not cost the member the rest of their history.
                }
            }
        }
        catch
        {
            // A locked or unreadable file means there is no history to show, not that the app should fall over.
        }

        return entries;
    }

    /// <summary>Today’s lines as the member reads them: starts, breaks, ends, and a carried-on midnight.</summary>
    public static IReadOnlyList<TimelineEvent> Today(IEnumerable<Entry> log, DateTimeOffset now)
    {
        // Days are cut at local midnight, not UTC, so the strip matches the member's own clock.
        DateTime day = now.ToLocalTime().Date;
        var strip = new List<TimelineEvent>();
        bool started = false;
        string? breakReason = null;
        DateTimeOffset? breakStart = null;

        // Sorting by time makes the start/break/resume pairing hold even if lines were appended
        // out of order.
        foreach (Entry e in log.Where(e => e.At.ToLocalTime().Date == day).OrderBy(e => e.At))
        {
            switch (e.Action)
            {
                case "start":
                    strip.Add(new TimelineEvent(
                        e.At,
                        started ? "Started again" : "Started day",
                        TimelineKind.In));
                    started = true;
                    break;
                case "break":
                    breakReason = e.BreakReason;
                    breakStart = e.At;
                    strip.Add(new TimelineEvent(e.At, "Break · " + (breakReason ?? "Break"), TimelineKind.Break));
                    break;
                case "resume":
                    // A resume with no break seen today, such as a break taken before midnight,
                    // shows 0 min; otherwise a break rounds to at least 1 min, so 20 seconds reads
                    // "1 min".
                    int mins = breakStart is { } b ? Math.Max(1, (int)Math.Round((e.At - b).TotalMinutes)) : 0;
                    strip.Add(new TimelineEvent(e.At, $"Back from break · {breakReason ?? "Break"} · {mins} min", TimelineKind.In));
                    // Cleared so a later resume without its own break does not reuse this one's
                    // reason or start.
                    breakReason = null;
                    breakStart = null;
                    break;
                case "end":
                    // An empty end reason is treated like a missing one, giving plain "Ended day".
                    strip.Add(new TimelineEvent(e.At, "Ended day" + (e.EndReason is { Length: > 0 } r ? " · " + r : ""), TimelineKind.Out));
                    break;
                case "moved":
                    // The other machine has the running day now; this one does not.
                    strip.Add(new TimelineEvent(e.At, "Moved to " + (e.Host ?? "another PC"), TimelineKind.Out));
                    break;
                case "carried":
                    // A midnight that was closed and carried over, with the hours worked so far.
                    string took = HoursMinutes(TimeSpan.FromSeconds(e.WorkedSeconds));
                    strip.Add(new TimelineEvent(
                        e.At,
                        e.Host is { Length: > 0 } from
                            ? $"Carried on from {from} · {took} so far"
                            : "Carried on · " + took + " so far",
                        TimelineKind.In));
                    break;
                default:
                    // Actions this screen doesn’t draw are skipped.
                    break;
            }
        }

        return strip;
    }

    /// <summary>
    /// How many breaks the member has taken today: the breaks the timer carried over, plus today’s
    /// breaks that are not older than the carry.
    /// </summary>
    public static int BreaksToday(IEnumerable<TimelineEvent> today, WorkTimerState timer)
    {
        // Breaks before the carry are already counted in CarriedBreaks; skipping them avoids
        // counting twice. With no carry, every break today counts.
        return timer.CarriedBreaks
            + today.Count(e => e.Kind == TimelineKind.Break
                && !(timer.CarriedAtUtc is { } carried && e.At < carried));
    }

    /// <summary>
    /// The start it counts from: the timer’s own first start when it has one, else the first start in
    /// today’s history.
    /// </summary>
    public static DateTimeOffset? FirstStart(IEnumerable<TimelineEvent> today, WorkTimerState timer)
    {
        return timer.FirstStartUtc
            ?? today.FirstOrDefault(e => e.Kind == TimelineKind.In)?.At;
    }

    /// <summary>
    /// Last working days plus today, newest last: each earlier day’s hours as read from the member’s own
    /// log, counting only days with time on them.
    /// </summary>
    public static IReadOnlyList<DayHours> LastWorkingDays(
        IEnumerable<Entry> log,
        DateTimeOffset now,
        TimeSpan today,
        int days = 5)
    {
        DateTime todayDate = now.ToLocalTime().Date;

        // WorkedSeconds is a running total, so the largest value on a day is that day's hours. For
        // example, entries of 3600 and 26760 seconds give 7.43 h.
        var past = log
            .GroupBy(e => e.At.ToLocalTime().Date)
            .Where(g => g.Key < todayDate)
            .Select(g => (g.Key, Max: g.Max(e => e.WorkedSeconds)))
            .Where(d => d.Max > 0)
            .OrderByDescending(d => d.Key)
            .Take(days - 1)
            .OrderBy(d => d.Key)
            .Select(d => new DayHours(d.Key.ToString("ddd"), d.Max / 3600d, false))
            .ToList();

        past.Add(new DayHours("Today", today.TotalHours, IsToday: true));
        return past;
    }

    /// <summary>"7 h 26 min", or "58 min" when there are no hours yet.</summary>
    public static string HoursMinutes(TimeSpan t)
    {
        // Whole hours come from TotalHours, so a span over a day still shows, for example "26 h 5
        // min", not "2 h 5 min".
        int hours = (int)t.TotalHours;
        return hours > 0 ? $"{hours} h {t.Minutes} min" : $"{(int)t.TotalMinutes} min";
    }

    /// <summary>"7:26" — hours and minutes on their own, for places without room for a suffix.</summary>
    public static string Hm(TimeSpan t) => $"{(int)t.TotalHours}:{t.Minutes:D2}";

    /// <summary>"8:46" → ("8", "46"), so the colon can be set apart from the digits.</summary>
    public static (string Hours, string Minutes) SplitHm(string hm)
    {
        int colon = hm.IndexOf(':');
        // With no colon the whole string is the hours and the minutes are empty.
        return colon >= 0 ? (hm[..colon], hm[(colon + 1)..]) : (hm, "");
    }
}
