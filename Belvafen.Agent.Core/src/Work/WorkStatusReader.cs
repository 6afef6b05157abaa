/*
 * Reads the timing file from the widget folder and turns it into a WorkStatus for display. It
 * falls back to NotStarted when the file is missing, unreadable or malformed, or holds another
 * day. Read hands the folder path to ReadFrom through IWidgetFolder.Use, with NotStarted as that
 * call's fallback value. The file's state names are mapped to the lowercase snake-case states that
 * WorkStatus carries.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Belvafen.Agent.Core.Messages;

namespace Belvafen.Agent.Core.Work;

/// <summary>
/// The sync app owns the timing file and the desk app only shows it — running two watchers
/// against one file would mean duelling work sections.
/// </summary>
public sealed class WorkStatusReader
{
    /// <summary>
    /// Property names match case-insensitively, so camelCase and PascalCase keys both bind to
    /// TimingDto.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };
    private const string FileName = "work-timing.json";
    private readonly IWidgetFolder _folder;

    public WorkStatusReader(string? directory = null)
        : this(new LocalWidgetFolder(directory)) { }

    public WorkStatusReader(IWidgetFolder folder) => _folder = folder;

    public WorkStatus Read(DateTimeOffset now) =>
        _folder.Use(dir => ReadFrom(Path.Combine(dir, FileName), now), WorkStatus.NotStarted);

    static WorkStatus ReadFrom(string path, DateTimeOffset now)
    {
        try
        {
            if (!File.Exists(path)) return WorkStatus.NotStarted;
            var d = JsonSerializer.Deserialize<TimingDto>(File.ReadAllText(path), Json);
            if (d is null) return WorkStatus.NotStarted;
            // A file whose Date is not today's local date reads as not started, so yesterday's
            // totals are never shown as today's.
            if (!string.Equals(d.Date, now.ToLocalTime().ToString("yyyy-MM-dd"), StringComparison.Ordinal))
                return WorkStatus.NotStarted;
            // Any state name not listed here, including an empty one, is treated as not started.
            var state = d.State switch
            {
                "Working" => "working",
                "OnBreak" => "on_break",
                "Ended" => "ended",
                _ => "not_started",
            };
            // Negative counters clamp to zero. Break reason and note are kept only while on break,
            // and end reason and note only once ended, so fields left over from an earlier state
            // are dropped.
            return new WorkStatus(state, Math.Max(0, d.WorkedSeconds), Math.Max(0, d.BreakSeconds),
                d.LastTransitionAtUtc, state == "on_break" ? d.BreakReason : null, state == "on_break" ? d.BreakNote : null,
                state == "ended" ? d.EndReason : null, state == "ended" ? d.EndNote : null);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return WorkStatus.NotStarted;
        }
    }

    sealed class TimingDto
    {
        public string Date { get; set; } = "";
        public string State { get; set; } = "";
        public long WorkedSeconds { get; set; }
        public long BreakSeconds { get; set; }
        public DateTimeOffset? LastTransitionAtUtc { get; set; }
        public string? BreakReason { get; set; }
        public string? BreakNote { get; set; }
        public string? EndReason { get; set; }
        public string? EndNote { get; set; }
    }
}
