using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belvafen.Agent.Tray.Widget;

/// <summary>
/// The member's work day on this PC, saved as <c>work-timing.json</c> in the shape the service's
/// WorkStatusReader reads. Seconds are counted up to <see cref="LastTransitionAtUtc"/>; the live
/// figures add the running stretch.
/// </summary>
public sealed class WorkTimerState
{
    /// <summary>The local day, yyyy-MM-dd.</summary>
    public string Date { get; set; } = "";
    public WorkState State { get; set; }
    public long WorkedSeconds { get; set; }
    public long BreakSeconds { get; set; }
    public DateTimeOffset? LastTransitionAtUtc { get; set; }
    public string? BreakReason { get; set; }
    public string? BreakNote { get; set; }
    public string? EndReason { get; set; }
    public string? EndNote { get; set; }
    public DateTimeOffset? FirstStartUtc { get; set; }
    /// <summary>Breaks taken before the day was carried here.</summary>
    public int CarriedBreaks { get; set; }
    public DateTimeOffset? CarriedAtUtc { get; set; }
    /// <summary>The PC the day moved to, while it is <see cref="WorkState.Moved"/>.</summary>
    public string? MovedTo { get; set; }

    [JsonIgnore] public bool CanStart => State is WorkState.NotStarted or WorkState.Ended or WorkState.Moved;

    static string DayOf(DateTimeOffset now) => now.ToLocalTime().ToString("yyyy-MM-dd");

    /// <summary>A fresh day when the local date has moved on; true when it reset.</summary>
    public bool RollOverIfNewDay(DateTimeOffset now)
    {
        if (Date == DayOf(now)) return false;
        Date = DayOf(now);
        State = WorkState.NotStarted;
        WorkedSeconds = BreakSeconds = CarriedBreaks = 0;
        LastTransitionAtUtc = FirstStartUtc = CarriedAtUtc = null;
        BreakReason = BreakNote = EndReason = EndNote = MovedTo = null;
        return true;
    }

    public TimeSpan LiveWorked(DateTimeOffset now) => TimeSpan.FromSeconds(WorkedSeconds) + Running(WorkState.Working, now);

    public TimeSpan LiveBreak(DateTimeOffset now) => TimeSpan.FromSeconds(BreakSeconds) + Running(WorkState.OnBreak, now);

    TimeSpan Running(WorkState state, DateTimeOffset now) =>
        State == state && LastTransitionAtUtc is { } at && now > at ? now - at : TimeSpan.Zero;

    /// <summary>Banks the running stretch up to <paramref name="at"/> and marks the change there.</summary>
    void Settle(DateTimeOffset at)
    {
        WorkedSeconds = (long)LiveWorked(at).TotalSeconds;
        BreakSeconds = (long)LiveBreak(at).TotalSeconds;
        LastTransitionAtUtc = at;
    }

    public bool Start(DateTimeOffset now)
    {
        if (!CanStart) return false;
        Settle(now);
        State = WorkState.Working;
        FirstStartUtc ??= now;
        EndReason = EndNote = MovedTo = null;
        return true;
    }

    /// <summary>Working goes on a break with its reason; a break goes back to work.</summary>
    public bool ToggleBreak(DateTimeOffset now, string? reason, string? note)
    {
        if (State is not (WorkState.Working or WorkState.OnBreak)) return false;
        Settle(now);
        bool toBreak = State == WorkState.Working;
        State = toBreak ? WorkState.OnBreak : WorkState.Working;
        BreakReason = toBreak ? reason : null;
        BreakNote = toBreak ? note : null;
        return true;
    }

    public bool End(DateTimeOffset now, string? reason, string? note)
    {
        if (State is not (WorkState.Working or WorkState.OnBreak)) return false;
        Settle(now);
        State = WorkState.Ended;
        BreakReason = BreakNote = null;
        EndReason = reason;
        EndNote = note;
        return true;
    }

    /// <summary>The running day left for <paramref name="host"/> at <paramref name="at"/>; false when nothing changes.</summary>
    public bool MoveAway(string host, DateTimeOffset at, DateTimeOffset now)
    {
        if (State is not (WorkState.Working or WorkState.OnBreak) || LastTransitionAtUtc >= at) return false;
        Settle(at > now ? now : at);
        State = WorkState.Moved;
        MovedTo = host;
        BreakReason = BreakNote = null;
        return true;
    }

    /// <summary>Takes over a day carried here (from another PC or over midnight); false when already taken.</summary>
    public bool CarryOn(DateTimeOffset at, long worked, long breakSeconds, int breaks, DateTimeOffset? firstStart)
    {
        if (CarriedAtUtc == at || LastTransitionAtUtc >= at) return false;
        Date = DayOf(at);
        State = WorkState.Working;
        WorkedSeconds = worked;
        BreakSeconds = breakSeconds;
        CarriedBreaks = breaks;
        CarriedAtUtc = at;
        FirstStartUtc = firstStart ?? at;
        LastTransitionAtUtc = at;
        BreakReason = BreakNote = EndReason = EndNote = MovedTo = null;
        return true;
    }
}

/// <summary>Loads and saves the work day, and appends each change to <c>work-timing-log.jsonl</c>.</summary>
public sealed class WorkTimerStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _directory;

    public WorkTimerStore(string? directory = null) => _directory = directory ?? WidgetPaths.Directory;

    string FilePath => Path.Combine(_directory, Path.GetFileName(WidgetPaths.WorkTiming));
    string LogPath => Path.Combine(_directory, Path.GetFileName(WidgetPaths.WorkTimingLog));

    /// <summary>The saved day, or a fresh one when there is none, it is unreadable, or it is from an earlier day.</summary>
    public WorkTimerState Load(DateTimeOffset now)
    {
        WorkTimerState? state = null;
        try
        {
            if (File.Exists(FilePath)) state = JsonSerializer.Deserialize<WorkTimerState>(File.ReadAllText(FilePath), Json);
        }
        catch { /* a broken file starts a fresh day */ }
        state ??= new WorkTimerState();
        state.RollOverIfNewDay(now);
        return state;
    }

    public void Save(WorkTimerState state)
    {
        try
        {
            Directory.CreateDirectory(_directory);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(state, Json));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch { /* the next save tries again */ }
    }

    public void AppendLog(string action, WorkTimerState state, DateTimeOffset at, string? host = null)
    {
        var entry = new DayLog.Entry(at, action, state.State.ToString(), (long)state.LiveWorked(at).TotalSeconds,
            (long)state.LiveBreak(at).TotalSeconds, state.BreakReason, state.BreakNote, state.EndReason, state.EndNote, host);
        try
        {
            Directory.CreateDirectory(_directory);
            File.AppendAllText(LogPath, JsonSerializer.Serialize(entry) + "\n");
        }
        catch { /* a lost line costs one timeline entry */ }
    }
}
