namespace Belvafen.Agent.Tray.Widget;

/// <summary>
/// A nudge to show: a key so it is said only once, its text, and the button with where it goes.
/// </summary>
public sealed record Reminder(string Key, string Title, string Body, string Action, string Go);

/// <summary>
/// Nudges for things a member is actually doing: the day not yet started, a break left running, a day
/// running late, a task about to be due. Work-day reminders follow the work-hours consent; task
/// reminders follow their own setting.
/// </summary>
public static class Reminders
{
    /// <summary>
    /// What is true and not yet said. Work-day reminders are said once a day per key. A task reminder is
    /// said once ever, kept in <see cref="TraySettings.Nudged"/>, not by the day.
    /// </summary>
    public static IReadOnlyList<Reminder> Due(
        TraySettings settings,
        bool consentAgreed,
        bool workHoursOn,
        WorkTimerState timer,
        IEnumerable<MemberTask> tasks,
        DateTimeOffset now,
        TimeSpan trayRunning)
    {
        var due = new List<Reminder>();
        DateTimeOffset local = now.ToLocalTime();
        // Today's keys apply only when RemindedDay is today's local date; on a new day nothing
        // counts as said.
        IReadOnlyList<string> said = settings.RemindedDay == local.ToString("yyyy-MM-dd")
            ? settings.Reminded
            : [];

        if (settings.DayRemind && consentAgreed && workHoursOn)
        {
            // The tray has been up a few minutes, so this is not the act of starting the tray in the
            // morning. In the 08:00 to 17:00 window only.
            if (timer.State is WorkState.NotStarted
                && trayRunning >= TimeSpan.FromMinutes(10)
                && local.Hour is >= 8 and < 17
                && !said.Contains("start"))
            {
                due.Add(new Reminder("start", $"It’s {local:h:mm}. Press Start day when you begin.",
                    "You can turn work-day reminders off in Settings.", "Start day", "startday"));
            }

            // A break is measured from when it was taken; each break is nudged about once.
            if (timer is { State: WorkState.OnBreak, LastTransitionAtUtc: { } since }
                && now - since >= TimeSpan.FromMinutes(45))
            {
                // The key holds the break's start in Unix seconds, so each new break gets its own
                // key and can be nudged once.
                string key = "brk" + since.ToUnixTimeSeconds();
                if (!said.Contains(key))
                {
                    due.Add(new Reminder(key, "Still on your break?",
                        $"{timer.BreakReason ?? "Break"} · {(int)Math.Round((now - since).TotalMinutes)} min so far",
                        "End break", "endbreak"));
                }
            }

            // Still working after 7 PM.
            if (timer.State == WorkState.Working && local.Hour >= 19 && !said.Contains("late"))
            {
                due.Add(new Reminder("late", "Still working?", "It’s after 7 PM. Press End day when you finish.",
                    "End day", "endday"));
            }
        }

        if (settings.DueRemind)
        {
            foreach (MemberTask task in tasks)
            {
                // Tasks with no due time, finished tasks and tasks in review never nudge.
                if (task.DueAt is not { } dueAt || TaskBoard.Finished(task) || task.Status == MemberTaskStatus.Review)
                {
                    continue;
                }

                // Only tasks due within the next 30 minutes; an overdue task is not nudged.
                if (dueAt > now && dueAt - now <= TimeSpan.FromMinutes(30) && !settings.Nudged.Contains(task.Id))
                {
                    // Minutes round up, so 29.2 minutes left reads "Due in 30 min", never "Due in
                    // 0 min".
                    due.Add(new Reminder("due" + task.Id, $"Due in {(int)Math.Ceiling((dueAt - now).TotalMinutes)} min",
                        task.Title, "Open", "task:" + task.Id));
                }
            }
        }

        return due;
    }

    /// <summary>
    /// What was said, so it is not said again. Work-day reminders are kept by key for today; a task is
    /// kept by id in <see cref="TraySettings.Nudged"/>.
    /// </summary>
    public static TraySettings Remember(TraySettings settings, IEnumerable<Reminder> shown, DateTimeOffset now)
    {
        string day = now.ToLocalTime().ToString("yyyy-MM-dd");
        // Starting from empty on a new day drops yesterday's keys, so the list never grows past
        // one day.
        List<string> said = settings.RemindedDay == day ? [.. settings.Reminded] : [];
        var nudged = settings.Nudged.ToList();

        foreach (Reminder r in shown)
        {
            // "due" keys carry the task id and go to Nudged for good; every other key is kept only
            // for today.
            if (r.Key.StartsWith("due", StringComparison.Ordinal) && int.TryParse(r.Key[3..], out int id))
            {
                nudged.Add(id);
            }
            else
            {
                said.Add(r.Key);
            }
        }

        // Settings is a record, so this returns a changed copy; the caller must save it for the
        // memory to last.
        return settings with { RemindedDay = day, Reminded = said, Nudged = nudged };
    }
}
