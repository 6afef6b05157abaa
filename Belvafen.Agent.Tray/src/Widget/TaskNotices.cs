using System.Globalization;
using Belvafen.Agent.Core.Backend;

namespace Belvafen.Agent.Tray.Widget;

/// <summary>Balloon notices for tasks from the owner: a new task, and each later owner action (approve, reopen,
/// cancel, nudge, note, change). The member's own actions are never announced back to them.
/// A task is marked seen the moment it is first observed, so history never floods the balloons.</summary>
public static class TaskNotices {
    /// <summary>A balloon's own data.</summary>
    public sealed record Notice(string Title, string Body, string Go, string Key, DateTimeOffset At);

    /// <summary>Compares the tasks against the marks already seen and returns the notices to show with the new marks.
    /// A task's mark is its newest action by someone other than the member, or its creation time when it has none.</summary>
    public static (IReadOnlyList<Notice> Notices, Dictionary<long, DateTimeOffset> Marks) Diff(
        IReadOnlyDictionary<long, DateTimeOffset>? marks,
        IReadOnlyList<DeviceTask> tasks,
        string ownerFirst,
        DateTimeOffset now)
    {
        var notices = new List<Notice>();
        var next = new Dictionary<long, DateTimeOffset>();
        foreach (var t in tasks)
        {
            // Actions marked "member" are the staff member's own and never become a mark or a
            // notice; the order is by time, so the mark is the latest owner action whatever order
            // the feed sends.
            var act = (t.Activity ?? []).Where(a => !string.Equals(a.By, "member", StringComparison.OrdinalIgnoreCase))
                .OrderBy(a => a.At)
                .LastOrDefault();
            // With no owner action and no creation time, the mark falls back to now, so a later
            // action only announces if it comes after this pass.
            var at = act?.At ?? t.CreatedAt ?? now;
            next[t.Id] = at;

            var go = "task:" + OwnerTasks.IdOf(t.Id).ToString(CultureInfo.InvariantCulture);
            var due = OwnerTasks.DueOf(t.DueAt, now).Label;
            // A null marks map means a first run: only tasks still in "sent" are announced then,
            // so a fresh install does not replay history. Once any baseline exists, every unseen
            // task that is not approved or cancelled is announced.
            if (marks is null || !marks.TryGetValue(t.Id, out var seen))
            {
                // first observation — announce a fresh task exactly once; never flood on history
                if (t.Status is not ("approved" or "cancelled") && (marks is not null || t.Status == "sent"))
                    notices.Add(new Notice($"New task from {ownerFirst}", $"{t.Title} · due {Lower(due)}", go,
                        $"task-new:{t.Id}", t.CreatedAt ?? now));
            }
            else if (act is not null && act.At > seen && IsAnnounced(act.Action))
            {
                // The key carries the action's UTC ticks, so each distinct owner action gets its
                // own notice key, while the same action seen again keeps the same key.
                notices.Add(new Notice(OwnerLine(act.Action, ownerFirst), t.Title, go,
                    $"task-owner:{t.Id}:{act.At.UtcTicks}", act.At));
            }
        }

        // Marks for tasks absent from this list are kept, so a task that drops out and comes back
        // is not announced as new.
        if (marks is not null)
            foreach (var (id, at) in marks)
                next.TryAdd(id, at);
        return (notices, next);
    }

    /// <summary>
    /// Only the exact "No due date" phrase is shortened to fit after "due"; every other phrase
    /// passes through unchanged.
    /// </summary>
    private static string Lower(string due) => due == "No due date" ? "no date" : due;

    /// <summary>Only a genuine owner response is announced — not the creation confirmation (the staff member's
    /// own send).</summary>
    private static bool IsAnnounced(string? action) => (action ?? "").ToLowerInvariant() switch
    {
        "created" or "create" or "sent" => false,
        _ => true
    };

    /// <summary>The feed's wording by backend action word.</summary>
    public static string OwnerLine(string? action, string ownerFirst) => Capital((action ?? "").ToLowerInvariant() switch
    {
        "approve" or "approved" => $"{ownerFirst} approved your task",
        "reopened" or "reopen" => $"{ownerFirst} reopened a task",
        "cancel" or "cancelled" => $"{ownerFirst} cancelled a task",
        "nudged" or "nudge" => $"Reminder from {ownerFirst}",
        "note" => $"{ownerFirst} added a note",
        "updated" or "edited" or "update" or "edit" => $"{ownerFirst} changed a task",
        _ => $"{ownerFirst} updated a task",
    });

    /// <summary>
    /// Only the first character is upper-cased, so an owner name that starts in lower case still
    /// opens the title cleanly.
    /// </summary>
    private static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}

/// <summary>Which tasks this machine has already announced, persisted beside the other caches — a quiet
/// restart does not replay old notices, and the first observation does not flood the balloons. <c>Load</c>
/// returns null with no readable file, which is the first-run rule; any readable file is a baseline.</summary>
public sealed class TaskSeenStore
{
    private readonly string _path;

    public TaskSeenStore(string? directory = null) => _path = Path.Combine(directory ?? WidgetPaths.Directory, "task-seen.json");

    public Dictionary<long, DateTimeOffset>? Load()
    {
        // A missing, unreadable or malformed file all read as null, which the diff treats as a
        // first run rather than an error.
        try { return File.Exists(_path) ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<long, DateTimeOffset>>(File.ReadAllText(_path)) : null; }
        catch { return null; }
    }

    public void Save(Dictionary<long, DateTimeOffset> marks)
    {
        try
        {
            // The write goes to a temporary file and is then moved over the real one, so a crash
            // part-way through never leaves a half-written baseline. Failures are swallowed, and
            // the next pass simply recomputes the marks.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(marks));
            File.Move(tmp, _path, true);
        }
        catch { }
    }
}
