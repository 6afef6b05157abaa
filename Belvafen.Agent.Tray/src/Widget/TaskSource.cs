using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belvafen.Agent.Tray.Widget;

/// <summary>
/// Development seams. The sample switch is an environment variable only.
/// An unrecognised value falls back to the default instead of guessing.
/// </summary>
public static class TraySeams
{
    public const string SamplesVariable = "BELVAFEN_TRAY_SAMPLES";

    /// The tray defaults samples off.
    public static bool UseSamples { get; } = Environment.GetEnvironmentVariable(SamplesVariable) switch
    {
        "1" or "true" => true,
        "0" or "false" => false,
        _ => false,
    };
}

/// <summary>
/// The local task provider: a `tasks.json` in the widget directory, written
/// with a tmp+rename pattern. Local only by design: nothing in this file
/// touches the network.
/// </summary>
public sealed class LocalTaskSource : ITaskSource
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string _path;
    private List<MemberTask> _tasks;
    private bool _unreadable; // an existing file could not be read, so it is not overwritten

    public LocalTaskSource(bool samples, string? directory = null, Func<DateTimeOffset>? clock = null)
    {
        IsSample = samples;
        // Sample mode uses its own file, so demo data never overwrites real tasks.
        _path = Path.Combine(directory ?? WidgetPaths.Directory, samples ? "tasks-sample.json" : "tasks.json");
        // An existing file wins over the samples, so demo edits survive a restart; without samples
        // a missing file starts empty.
        _tasks = Read() ?? (samples ? SampleTasks.Make((clock ?? (() => DateTimeOffset.Now))()) : []);
        if (samples)
        {
            Write(); // a demo never starts with a missing or stale file
        }
    }

    public bool IsSample { get; }

    public event Action? Changed;

    /// <summary>
    /// Soft-deleted rows stay in the list and file so LoadAll can still return them; only Load
    /// hides them.
    /// </summary>
    public IReadOnlyList<MemberTask> Load() =>
        [.. _tasks.Where(t => t.DeletedAt is null)];

    /// Tombstones and all (soft-deleted rows included).
    public IReadOnlyList<MemberTask> LoadAll() => [.. _tasks];

    public void ReplaceAll(IEnumerable<MemberTask> tasks)
    {
        // The new list is copied, so later changes to the caller's collection do not reach the
        // stored tasks.
        _tasks = tasks.ToList();
        Write();
    }

    public void Save(MemberTask task)
    {
        var index = _tasks.FindIndex(t => t.Id == task.Id);
        if (index >= 0)
        {
            _tasks[index] = task;
        }
        else
        {
            _tasks.Add(task);
        }

        Write();
    }

    public void Remove(int id)
    {
        // Remove is a hard delete, unlike the DeletedAt tombstone, and it writes only when
        // something was actually removed.
        if (_tasks.RemoveAll(t => t.Id == id) > 0)
        {
            Write();
        }
    }

    /// Puts a task back at its old position (the undo path).
    public void Insert(int index, MemberTask task)
    {
        // Removing first keeps Ids unique; the index is then clamped against the shortened list,
        // so any out-of-range value lands at either end.
        _tasks.RemoveAll(t => t.Id == task.Id);
        _tasks.Insert(Math.Clamp(index, 0, _tasks.Count), task);
        Write();
    }

    /// <summary>
    /// Ids are computed as max + 1 over all rows, tombstones included, so a soft-deleted Id is not
    /// handed out again.
    /// </summary>
    public int NextId() => _tasks.Count == 0 ? 1 : _tasks.Max(t => t.Id) + 1;

    /// Rereads the file; a mid-write or bad file keeps what is on screen.
    public void Reload()
    {
        var next = Read();
        if (next is not null)
        {
            // Changed fires only on a successful read; a missing or unparsable file leaves both
            // the list and listeners untouched.
            _tasks = next;
            _unreadable = false;
            Changed?.Invoke();
        }
    }

    private List<MemberTask>? Read()
    {
        try
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<List<MemberTask>>(File.ReadAllText(_path), Json)
                : null;
        }
        catch (JsonException)
        {
            return null; // a bad file: keep what is on screen, and the next save replaces it
        }
        catch
        {
            _unreadable = true;
            return null; // unreadable file: keep what is on screen
        }
    }

    private void Write()
    {
        if (_unreadable)
        {
            return; // an existing file that could not be read is left as it is until a Reload succeeds
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_tasks, Json));
            // Writing to .tmp and then moving over the target means readers see either the old
            // file or the whole new one, never half of it.
            File.Move(temp, _path, true);
        }
        catch
        {
            // The next save tries again; the widget still answers.
        }
    }
}

/// The three shipped sample tasks, relative to `now` so the states stay
/// truthful on any date.
public static class SampleTasks
{
    public static List<MemberTask> Make(DateTimeOffset now)
    {
        var today = now.Date;
        // 4 PM today carries now's offset, so the sample due time is in local time.
        var sixteen = new DateTimeOffset(today.AddHours(16), now.Offset);
        // The expression is days until Friday within 0..6; on a Friday it is 0, which is bumped to
        // 7 so the due date is always in the future.
        var friday = (((int)DayOfWeek.Friday - (int)today.DayOfWeek) + 7) % 7;
        var nextFriday = today.AddDays(friday == 0 ? 7 : friday);
        return
        [
            // An in-progress task with steps (1 of 4 done).
            new MemberTask
            {
                Id = 1,
                Title = "Write the sprint summary for Brightway",
                Details = "Use this sprint’s ticket notes. Keep it to one page.",
                Due = nextFriday.ToString("ddd d MMM"),
                DueKey = DueKey.Later,
                DueDate = DateOnly.FromDateTime(nextFriday),
                Status = MemberTaskStatus.Progress,
                NeedsOk = true,
                SentAt = now.AddDays(-1),
                Steps =
                [
                    new TaskStep("Collect ticket notes", true),
                    new TaskStep("Draft summary", false),
                    new TaskStep("Share with Arjun", false),
                    new TaskStep("Send to client", false),
                ],
            },
            // A new urgent task that has not been seen yet.
            new MemberTask
            {
                Id = 2,
                Title = "Book the meeting room for the Monday demo",
                Details = "The big room, 10 to 11 AM, with the screen.",
                Due = "Today, 4:00 PM",
                DueKey = DueKey.Today,
                DueAt = sixteen,
                High = true,
                Status = MemberTaskStatus.New,
                IsNew = true,
                SentAt = now.AddMinutes(-20),
            },
            // A question awaiting a Yes/No.
            new MemberTask
            {
                Id = 3,
                Title = "Confirm the Austin trip dates with Karan",
                Due = "Tomorrow",
                DueKey = DueKey.Tomorrow,
                DueOn = DateOnly.FromDateTime(today.AddDays(1)),
                Status = MemberTaskStatus.New,
                Confirm = true,
                SentAt = now.AddDays(-1).AddMinutes(-2),
            },
        ];
    }
}
