using System.Globalization;

namespace Belvafen.Agent.Tray.Widget;

/// <summary>
/// Pure rules for the task board. No servers, no files and no screen: the same
/// calls give the same answers, from anywhere, so every rule can be pinned down
/// by a test. The window only lets the person use them.
/// </summary>
public static class TaskBoard
{
    /// <summary>
    /// How long a finished task stays on screen before it moves to Done. That
    /// pause is what makes a tick feel like something you did.
    /// </summary>
    public static readonly TimeSpan TickHold = TimeSpan.FromSeconds(3);

    public const string DoneStaysDone = "Done tasks stay done: they’re part of your day’s work and the reports.";

    public const string MyTodos = "My to-dos";

    public const string SharedTodoHint = "Just for you and your admin: your admin can see it, and it follows you to a new PC.";

    public const string LocalTodoHint = "Just for you: it stays on this PC, under My to-dos.";

    public const string SharedTodoLine = "Your own to-do · your admin can see this";

    public const string LocalTodoLine = "Your own to-do · kept on this PC only";

    public static bool Finished(MemberTask t) =>
        t.Status is MemberTaskStatus.Approved or MemberTaskStatus.Done or MemberTaskStatus.Cancelled;

    // Done and ticked are not the same thing outside the person’s own list:
    // a task waiting for review is ticked because their admin still has to check it.
    public static bool Ticked(MemberTask t) =>
        Finished(t) || t.Status == MemberTaskStatus.Review;

    /// <summary>
    /// Approved, Done, Cancelled and any other status all fall to the Done lane.
    /// </summary>
    public static TaskLane LaneOf(MemberTask t) => t.Status switch
    {
        MemberTaskStatus.New or MemberTaskStatus.Confirmed => TaskLane.Todo,
        MemberTaskStatus.Progress => TaskLane.Doing,
        MemberTaskStatus.Help or MemberTaskStatus.Review or MemberTaskStatus.Cant => TaskLane.Waiting,
        _ => TaskLane.Done,
    };

    // Confirm first is a guard, not done: the person is still to acknowledge
    // it, so it reads "Confirm" rather than a tick.
    public static bool NeedsConfirm(MemberTask t) => t.Status == MemberTaskStatus.New && t.Confirm;

    // The admin-made states are theirs to change, this person reads them.
    // Asked for OK is settled by their Ok/Redo all the same, so it locks too.
    public static bool Locked(MemberTask t) =>
        NeedsConfirm(t) || t.Status is MemberTaskStatus.Help or MemberTaskStatus.Review or MemberTaskStatus.Cant || Finished(t);

    public static string LaneLabel(MemberTask t, string ownerFirst)
    {
        // Review, Cant and Cancelled get their own words. Every other status takes the name of its
        // lane.
        return t.Status switch
        {
            MemberTaskStatus.Review => "Waiting for " + ownerFirst + "’s OK",
            MemberTaskStatus.Cant => "Can’t do this",
            MemberTaskStatus.Cancelled => "Cancelled",
            _ => LaneOf(t) switch
            {
                TaskLane.Todo => "To do",
                TaskLane.Doing => "Doing",
                TaskLane.Waiting => "Needs help",
                _ => "Done",
            },
        };
    }

    /// <summary>
    /// The due date as the person put it, and the clock they chose when they
    /// gave one. A task due by time carries its deadline in <see cref="MemberTask.DueAt"/>;
    /// a whole-day task carries only the date. Older tasks carry only a date,
    /// and one with no date at all falls back to the day the task was sent.
    /// </summary>
    public static (DateOnly? Day, DateTimeOffset? At) When(MemberTask t)
    {
        if (t.DueAt is { } typed)
        {
            DateTimeOffset at = typed.ToLocalTime();
            // A local clock of exactly midnight, or 23:59 and after, is read as the end of a whole
            // day, so no time is shown. A deadline of 23:59:30 local has no clock, while 23:58
            // keeps one.
            bool wholeDay = at.TimeOfDay == TimeSpan.Zero || at.TimeOfDay >= new TimeSpan(23, 59, 00);
            // The day comes from the local clock, but the deadline returned is the value as
            // stored, with its own offset. Later comparisons with now work on the instant, so the
            // offset does not change them.
            return (DateOnly.FromDateTime(at.DateTime), wholeDay ? null : typed);
        }
        if ((t.DueDate ?? t.DueOn) is { } date)
        {
            return (date, null);
        }
        // With no due date and no send time there is nothing to fall back on, so the task has no
        // date.
        if (t.SentAt == default)
        {
            return (null, null);
        }
        // No date given, but the key says when: an overdue or today key means
        // the day it was sent, tomorrow the day after, and any other has no date.
        DateOnly sent = DateOnly.FromDateTime(t.SentAt.LocalDateTime);
        // The key only stands in for a missing date. Later, or any other key, gives no date rather
        // than guessing one.
        return t.DueKey switch
        {
            DueKey.Overdue or DueKey.Today => (sent, null),
            DueKey.Tomorrow => (sent.AddDays(1), null),
            _ => (null, null),
        };
    }

    public static DateOnly Today(DateTimeOffset now) => DateOnly.FromDateTime(now.LocalDateTime);

    /// <summary>Days from today, null when the task has no date at all.</summary>
    public static int? DaysFrom(MemberTask t, DateTimeOffset now)
    {
        if (When(t).Day is not { } day)
        {
            return null;
        }
        // A task due Friday, seen on a Wednesday, gives 2. Yesterday gives -1.
        return day.DayNumber - Today(now).DayNumber;
    }

    /// <summary>
    /// The quick filter a task lands under. A task with no date counts as Later.
    /// </summary>
    public static DueKey KeyOf(MemberTask t, DateTimeOffset now) => DaysFrom(t, now) switch
    {
        < 0 => DueKey.Overdue,
        0 => DueKey.Today,
        1 => DueKey.Tomorrow,
        _ => DueKey.Later,
    };

    /// <summary>
    /// Sort key: the soonest deadline first, a timed task before the end of
    /// its whole day, and anything with neither at the bottom.
    /// </summary>
    public static double Rank(MemberTask t, DateTimeOffset now)
    {
        (DateOnly? day, DateTimeOffset? at) = When(t);
        // Both arms measure seconds from local midnight today, so timed and whole-day tasks sort
        // on one scale, and past deadlines go negative.
        DateTime start = Today(now).ToDateTime(TimeOnly.MinValue);
        if (at is not null)
        {
            // A deadline at 14:30 today ranks 52200.
            return (at.Value.LocalDateTime - start).TotalSeconds;
        }
        if (day is null)
        {
            // A task with no date sorts after every dated one, however far off that date is.
            return double.MaxValue;
        }
        // A whole-day task ranks at 23:59:59 of its day, so any timed task on the same day comes
        // first. Whole-day tomorrow is 86400 + 86399 = 172799.
        return (day.Value.ToDateTime(TimeOnly.MinValue) - start).TotalSeconds + 86399;
    }

    /// <summary>Past its due point and still open, whether the clock was chosen or just the day.</summary>
    public static bool IsLate(MemberTask t, DateTimeOffset now)
    {
        // A ticked task, including one waiting for review, is never late.
        if (Ticked(t))
        {
            return false;
        }
        (DateOnly? day, DateTimeOffset? at) = When(t);
        if (at is { } end)
        {
            // A deadline that equals now already counts as late.
            return end <= now;
        }
        // A whole-day task only turns late once its day has passed, never during it.
        return day is { } d && d < Today(now);
    }

    /// <summary>Due within the hour and still open, so it is worth a flag before it lands.</summary>
    public static bool IsSoon(MemberTask t, DateTimeOffset now)
    {
        // Late is checked first, so a task is Soon or Late, never both.
        if (Ticked(t) || IsLate(t, now))
        {
            return false;
        }
        // Only a task with a clock can be Soon. A whole-day task due today is coloured through the
        // today arm of DueToneOf instead.
        return When(t).At is { } at && at - now <= TimeSpan.FromHours(1);
    }

    /// <summary>
    /// The invariant culture keeps the English day and month names whatever the PC's language is.
    /// </summary>
    public static string DayLabel(DateOnly day) => day.ToString("ddd d MMM", CultureInfo.InvariantCulture);

    public static string TimeLabel(DateTimeOffset at) =>
        at.ToLocalTime().ToString("h:mm tt", CultureInfo.InvariantCulture);

    public static string DueLabel(MemberTask t, DateTimeOffset now)
    {
        (DateOnly? day, DateTimeOffset? at) = When(t);
        // With no day there is no label at all, even if the task carries other dates.
        if (day is not { } date)
        {
            return "";
        }
        int offset = date.DayNumber - Today(now).DayNumber;
        // A late task with a clock on today's date reads "Was due 2:00 PM". A late task on an
        // earlier day reads "Overdue · yesterday" or "Overdue · Mon 3 Mar", whether or not it had
        // a clock.
        if (IsLate(t, now))
        {
            // A clock that has passed is part of it, so the word follows the
            // time, and two tasks due an hour apart cannot both read 'now'.
            return at is { } end && offset == 0
                ? "Was due " + TimeLabel(end)
                : "Overdue · " + (offset == -1 ? "yesterday" : DayLabel(date));
        }
        // This arm is reached only for a deadline still ahead, because late tasks have already
        // returned.
        if (offset == 0 && at is { } soon)
        {
            // Minutes are rounded up, and then held to at least 1. So 30 seconds left reads "Due
            // in 1 min", and 59 min 10 s reads "Due in 60 min".
            int minutes = (int)Math.Ceiling((soon - now).TotalMinutes);
            // More than an hour out reads as a time; the countdown earns its
            // space inside the hour.
            return minutes <= 60 && !Ticked(t)
                ? $"Due in {Math.Max(1, minutes)} min"
                : "By " + TimeLabel(soon);
        }
        // A past day can still reach here when the task is ticked, because IsLate is false for
        // ticked tasks. In that case it falls to the plain day label.
        string label = offset switch
        {
            0 => "Today",
            1 => "Tomorrow · " + DayLabel(date),
            _ => DayLabel(date),
        };
        return at is { } on ? label + " · " + TimeLabel(on) : label;
    }

    /// <summary>Overdue gets the late colour, due within the hour or today the warning colour; otherwise ink.</summary>
    public static DueTone DueToneOf(MemberTask t, DateTimeOffset now) =>
        IsLate(t, now) ? DueTone.Late : IsSoon(t, now) || (!Ticked(t) && DaysFrom(t, now) == 0) ? DueTone.Soon : DueTone.Normal;

    // --- Rules -------------------------------------------------------------

    // Start -> Doing. The admin's own Start arrives the same way, so this
    // person's screen shows the real state.
    public static MemberTask Start(MemberTask t) =>
        t with { Status = MemberTaskStatus.Progress, IsNew = false };

    // Closes the task and every step on it; a task that needs an OK goes to
    // review instead of done.
    public static MemberTask MarkDone(MemberTask t, DateTimeOffset? at = null) =>
        t with
        {
            Status = t.NeedsOk ? MemberTaskStatus.Review : MemberTaskStatus.Done,
            Steps = [.. t.Steps.Select(s => s with { Done = true })],
            IsNew = false,
            DoneAt = at ?? t.DoneAt,
        };

    /// <summary>
    /// What this task's tick asks for. One rule, used by the row and by the
    /// space it leaves for a reason, so the two cannot disagree: a cancelled
    /// task asks nothing, a ticked or held one takes a note, and any other is
    /// marked done.
    /// </summary>
    public static TickAction TickActionOf(MemberTask t, IReadOnlySet<int>? holding = null) =>
        t.Status == MemberTaskStatus.Cancelled
            ? TickAction.None
            : Ticked(t) || (holding?.Contains(t.Id) ?? false) ? TickAction.AddNote : TickAction.MarkDone;

    /// <summary>
    /// One step off or on. A step toggled on a task still to do makes it
    /// Doing. The admin's own statuses are theirs, so a step on a locked task
    /// changes nothing here.
    /// </summary>
    public static MemberTask ToggleStep(MemberTask t, int index)
    {
        // An out-of-range index, or a locked task, returns the task unchanged rather than
        // throwing.
        if (index < 0 || index >= t.Steps.Count || Locked(t))
        {
            return t;
        }
        List<TaskStep> steps = t.Steps.Select((s, i) => i == index ? s with { Done = !s.Done } : s).ToList();
        // Only a task still to do moves to Doing. A task already Doing keeps its status when its
        // steps change.
        bool open = t.Status is MemberTaskStatus.New or MemberTaskStatus.Confirmed;
        return t with
        {
            Steps = steps,
            Status = open ? MemberTaskStatus.Progress : t.Status,
            IsNew = false,
        };
    }

    /// <summary>Every step has been ticked, which is what the Done button asks about.</summary>
    public static bool AllStepsDone(MemberTask t) =>
        t.Steps.Count > 0 && t.Steps.All(s => s.Done);

    /// <summary>Needs help: kept open, and the admin is asked what to do.</summary>
    public static MemberTask Ask(MemberTask t, string reason, string note) =>
        t with { Status = MemberTaskStatus.Help, IsNew = false, Notes = [.. t.Notes, new TaskNote("You", Join(reason, note))] };

    /// <summary>Can't do it at all: the admin sees it and thinks it over.</summary>
    public static MemberTask Cant(MemberTask t, string reason, string note) =>
        t with { Status = MemberTaskStatus.Cant, IsNew = false, Notes = [.. t.Notes, new TaskNote("You", "Can’t do this: " + Join(reason, note))] };

    /// <summary>Was held up; once the admin releases it the task starts again.</summary>
    public static MemberTask CarryOn(MemberTask t) =>
        t with { Status = MemberTaskStatus.Progress };

    /// <summary>
    /// A task that stops for an answer keeps its note: the chat still holds
    /// the full text, this is just the line the person can re-read on the
    /// task until the admin replies.
    /// </summary>
    public static MemberTask AddNote(MemberTask t, string text) =>
        t with { Notes = [.. t.Notes, new TaskNote("You", text.Trim())] };

    /// <summary>The note shape, when the person gave one at all.</summary>
    public static string Join(string reason, string note) =>
        string.Join(". ", new[] { reason?.Trim(), note?.Trim() }.Where(s => !string.IsNullOrEmpty(s)));

    // --- Views --------------------------------------------------------------

    /// <summary>
    /// Every status a task can be read as, in the menu's order. Done today is
    /// the day's view, not a status: a task done yesterday is not done today.
    /// </summary>
    public static IReadOnlyList<TaskStatusKey> MenuStatuses { get; } =
    [
        TaskStatusKey.Todo, TaskStatusKey.Confirmed, TaskStatusKey.Doing,
        TaskStatusKey.Help, TaskStatusKey.Waiting,
        TaskStatusKey.Approved, TaskStatusKey.Done,
    ];

    /// <summary>The statuses that are still in the Tasks view, not the Done one.</summary>
    public static bool IsOpenStatus(TaskStatusKey s) => s <= TaskStatusKey.Help;

    /// <summary>
    /// The key a task is filed under on this person's own list, null for a
    /// cancelled one that stays out of every status's view. A task in progress
    /// and one whose steps are part-ticked are both Doing: ticking steps is
    /// just how this person works, and a part-ticked task is no longer still to do.
    /// </summary>
    public static TaskStatusKey? StatusOf(MemberTask t)
    {
        // The person's own list has no Confirmed or Help key. Those statuses, like New, fall to
        // Doing when any step is ticked, and to To do otherwise.
        if (t.Mine)
        {
            return t.Status switch
            {
                MemberTaskStatus.Approved => TaskStatusKey.Approved,
                MemberTaskStatus.Review => TaskStatusKey.Waiting,
                MemberTaskStatus.Cancelled => null,
                MemberTaskStatus.Done => TaskStatusKey.Done,
                _ => t.Status == MemberTaskStatus.Progress || t.Steps.Any(s => s.Done)
                    ? TaskStatusKey.Doing : TaskStatusKey.Todo,
            };
        }
        // Help and Cant share one key here, so both show under Needs help.
        return t.Status switch
        {
            MemberTaskStatus.New => TaskStatusKey.Todo,
            MemberTaskStatus.Confirmed => TaskStatusKey.Confirmed,
            MemberTaskStatus.Progress => TaskStatusKey.Doing,
            MemberTaskStatus.Help or MemberTaskStatus.Cant => TaskStatusKey.Help,
            MemberTaskStatus.Review => TaskStatusKey.Waiting,
            MemberTaskStatus.Approved => TaskStatusKey.Approved,
            MemberTaskStatus.Done => TaskStatusKey.Done,
            MemberTaskStatus.Cancelled => null,
            _ => TaskStatusKey.Todo,
        };
    }

    /// <summary>What a status is called, the same word the rows and the filter line use.</summary>
    public static string StatusName(TaskStatusKey s) => s switch
    {
        TaskStatusKey.Todo => "To do",
        TaskStatusKey.Confirmed => "Confirmed",
        TaskStatusKey.Doing => "Doing",
        TaskStatusKey.Help => "Needs help",
        TaskStatusKey.Waiting => "Waiting for OK",
        TaskStatusKey.Approved => "Approved",
        _ => "Done",
    };

    /// <summary>The theme brush that colours a status's dot.</summary>
    public static string StatusDot(TaskStatusKey s) => s switch
    {
        TaskStatusKey.Todo => "Z.StTodoText",
        TaskStatusKey.Confirmed => "Z.StConfirmedText",
        TaskStatusKey.Doing => "Z.StDoingText",
        TaskStatusKey.Help => "Z.StHelpText",
        TaskStatusKey.Waiting => "Z.StWaitText",
        TaskStatusKey.Approved => "Z.StApprovedText",
        _ => "Z.Ink",
    };

    /// <summary>
    /// True when a task belongs under this view. A task held back while its
    /// tick plays still counts as open, so the tick is seen happening before
    /// the task leaves the list. The day filter narrows All and the status
    /// filter narrows Done.
    /// </summary>
    public static bool InView(MemberTask t, TaskView view, DateTimeOffset now, IReadOnlySet<int>? holding = null, TaskFilter? filter = null)
    {
        // A held task counts as open even though it is ticked.
        bool open = !Ticked(t) || (holding?.Contains(t.Id) ?? false);
        // A picked day matches on the date alone, so done and cancelled tasks on that day are
        // listed too.
        if (view == TaskView.All && filter?.Day is { } day)
        {
            return When(t).Day == day;
        }
        if (view == TaskView.Done)
        {
            // With no status picked, Done lists every ticked task that is not held, not just
            // today's. The count uses DoneToday instead.
            return filter?.Status is { } status ? HasStatus(t, status, open, filter) : !open;
        }
        if (!open)
        {
            return false;
        }
        // The Today view also takes overdue tasks, because any past offset is zero or less.
        return view switch
        {
            TaskView.Today => DaysFrom(t, now) is { } n && n <= 0,
            TaskView.Upcoming => DaysFrom(t, now) is { } n && n >= 1,
            _ => true,
        };
    }

    /// <summary>
    /// True while the task is on that status's own list. A held-back task
    /// keeps the status it had before the tick, so the status names the list
    /// it was on until it moves to Done.
    /// </summary>
    private static bool HasStatus(MemberTask t, TaskStatusKey status, bool open, TaskFilter? filter)
    {
        if (IsOpenStatus(status))
        {
            // An open status list keeps a held task under the key it had before the tick.
            return open && OpenStatus(t, filter) == status;
        }
        // A closed status list takes only tasks that are no longer held.
        return !open && StatusOf(t) == status;
    }

    /// <summary>
    /// Where a task still on screen is filed. A ticked task keeps the list it
    /// left, so it does not jump while the tick plays.
    /// </summary>
    private static TaskStatusKey? OpenStatus(MemberTask t, TaskFilter? filter) =>
        Ticked(t) ? filter?.HeldWas?.TryGetValue(t.Id, out TaskStatusKey was) == true ? was : null : StatusOf(t);

    /// <summary>Counts for the status rows and Done today, without building the section split.</summary>
    public static int Count(IEnumerable<MemberTask> tasks, TaskView view, DateTimeOffset now,
        IReadOnlySet<int>? holding = null, TaskFilter? filter = null) =>
        view != TaskView.Done || filter?.Status is not null
            ? tasks.Count(t => InView(t, view, now, holding, filter))
            : DoneToday(tasks, now, holding).Count;

    /// <summary>
    /// The count for every row the menu shows, in its order: Done today first,
    /// then each status. One place so the window's labels and the tests cannot
    /// drift apart; the statuses use <see cref="InView"/> alone, so the
    /// held-back rule is the one the lists already use.
    /// </summary>
    public static IReadOnlyList<(TaskStatusKey? Status, int Count)> MenuCounts(IEnumerable<MemberTask> tasks,
        DateTimeOffset now, IReadOnlySet<int>? holding = null, IReadOnlyDictionary<int, TaskStatusKey>? heldWas = null)
    {
        // The tasks are read into a list once, because they are counted once for every status.
        List<MemberTask> list = tasks.ToList();
        // The first entry has no status: it is the Done today row.
        List<(TaskStatusKey?, int)> counts = [(null, DoneToday(list, now, holding).Count)];
        counts.AddRange(MenuStatuses.Select(s => ((TaskStatusKey?)s,
            list.Count(t => InView(t, TaskView.Done, now, holding, new TaskFilter(null, s) { HeldWas = heldWas })))));
        return counts;
    }

    /// <summary>The tasks that count as done today, the most recently done first.</summary>
    public static IReadOnlyList<MemberTask> DoneToday(IEnumerable<MemberTask> tasks, DateTimeOffset now,
        IReadOnlySet<int>? holding = null) =>
        new List<MemberTask>(tasks.Where(t => InView(t, TaskView.Done, now, holding)
            && t.DoneAt is { } at && DateOnly.FromDateTime(at.LocalDateTime) == Today(now))
            .OrderByDescending(t => t.DoneAt));

    /// <summary>
    /// The tasks grouped into headed sections, and what each head says. Due
    /// dates head the open views; Done today and Earlier head the Done view.
    /// </summary>
    public static IReadOnlyList<TaskSection> Sections(IEnumerable<MemberTask> tasks, TaskView view, DateTimeOffset now,
        IReadOnlySet<int>? holding = null, TaskFilter? filter = null)
    {
        var shown = tasks.Where(t => InView(t, view, now, holding, filter)).ToList();
        // An open status picked under Done gets one section of its own,
        // named for the status.
        if (view == TaskView.Done && filter?.Status is { } pick && IsOpenStatus(pick))
        {
            // An empty pick gives no sections at all, so the empty text is shown instead of a bare
            // head.
            return shown.Count == 0
                ? Array.Empty<TaskSection>()
                : [new TaskSection(StatusName(pick), "", false,
                    shown.OrderBy(t => Rank(t, now)).ThenByDescending(t => t.High).ThenBy(t => t.Id).ToList())];
        }
        if (view == TaskView.Done)
        {
            // Done today first, the rest under Earlier.
            IReadOnlyList<MemberTask> today = DoneToday(shown, now, holding);
            // Tasks done today are split off by equality with the task records themselves. Tasks
            // with no done time sort last here, after the ones that have one.
            var earlier = shown.Except(today).OrderByDescending(t => t.DoneAt).ThenBy(t => t.Id).ToList();
            var made = new List<TaskSection>();
            if (today.Count > 0)
            {
                made.Add(new TaskSection("Done today", "", false, today));
            }
            if (earlier.Count > 0)
            {
                made.Add(new TaskSection("Earlier", "", false, earlier));
            }
            return made;
        }
        return shown.OrderBy(t => Rank(t, now)).ThenByDescending(t => t.High).ThenBy(t => t.Id)
            .GroupBy(t => SectionOf(t, now, filter?.Day is not null))
            .OrderBy(g => g.Key.Order)
            .Select(g => new TaskSection(g.Key.Title, g.Key.Hint, g.Key.Late, g.ToList()))
            .ToList();
    }

    /// <summary>
    /// Which section a task's day falls under: Overdue, Today, Tomorrow, then
    /// each later day on its own, and No date last. With a day picked, a past
    /// day that is not overdue keeps its own name; without one it falls under Today.
    /// </summary>
    private static (int Order, string Title, string Hint, bool Late) SectionOf(MemberTask t, DateTimeOffset now, bool picked)
    {
        if (When(t).Day is not { } date)
        {
            return (int.MaxValue, "No date", "", false);
        }
        int offset = date.DayNumber - Today(now).DayNumber;
        // A past day that is not late can only be a ticked task, such as one held while its tick
        // plays.
        if (offset < 0 && IsLate(t, now))
        {
            return (-1, "Overdue", "", true);
        }
        if (offset < 0 && picked)
        {
            // With a day picked, yesterday gets its own word and older days get their weekday
            // name, ordered by their negative offset.
            return (offset, date == Today(now).AddDays(-1) ? "Yesterday" : date.ToString("dddd", CultureInfo.InvariantCulture), DayLabel(date), false);
        }
        return offset switch
        {
            <= 0 => (0, "Today", DayLabel(Today(now)), false),
            1 => (1, "Tomorrow", DayLabel(date), false),
            _ => (offset, date.ToString("dddd", CultureInfo.InvariantCulture), DayLabel(date), false),
        };
    }

    /// <summary>What an empty list under these filters should say, and its hint.</summary>
    public static (string Title, string Hint) EmptyText(TaskView view, TaskFilter? filter = null) => view switch
    {
        TaskView.All when filter?.Day is not null => ("Nothing due that day", "Pick another day, or clear the date."),
        TaskView.All => ("No open tasks", "Everything is done."),
        TaskView.Done when filter?.Status is not null => ("No tasks with this status", "Pick another status, or clear it."),
        TaskView.Done => ("Nothing done yet", "Ticked tasks show here."),
        TaskView.Today => ("Nothing due today", "Press + to add one, or look at Upcoming."),
        _ => ("Nothing coming up", "Tasks for tomorrow and later show here."),
    };

    /// <summary>The All row's chip: the picked date's short form, else the word.</summary>
    public static string AllLabel(TaskFilter? filter) =>
        filter?.Day is { } day ? day.ToString("d MMM", CultureInfo.InvariantCulture) : "All";

    /// <summary>The Done today row's chip: a status pick, else the word.</summary>
    public static string DoneLabel(TaskFilter? filter) =>
        filter?.Status is { } s ? s == TaskStatusKey.Waiting ? "Waiting" : StatusName(s) : "Done";

    /// <summary>The line above the list that names the filter, null when there is none.</summary>
    public static string? FilterLine(TaskView view, TaskFilter filter) => view switch
    {
        TaskView.All when filter?.Day is { } day => "Due on " + day.ToString("dddd d MMMM", CultureInfo.InvariantCulture),
        TaskView.Done when filter?.Status is { } status => "Status: " + StatusName(status),
        _ => null,
    };

    /// <summary>
    /// One month laid out Monday-first: each cell carries its date, whether it
    /// belongs to the month, and whether a task open or held back falls on it.
    /// </summary>
    public static IReadOnlyList<(DateOnly Day, bool InMonth, bool Due)> CalendarDays(DateOnly month, IEnumerable<MemberTask> tasks, IReadOnlySet<int>? holding = null)
    {
        DateOnly first = new(month.Year, month.Month, 1);
        // This is the number of leading cells from the previous month, counted Monday-first. A
        // month starting on a Sunday gives (0 + 6) % 7 = 6, and one starting on a Monday gives 0.
        int lead = ((int)first.DayOfWeek + 6) % 7;
        // Only open or held tasks mark a day. Tasks with no date drop out through OfType.
        HashSet<DateOnly> due = tasks.Where(t => !Ticked(t) || (holding?.Contains(t.Id) ?? false))
            .Select(t => When(t).Day).OfType<DateOnly>().ToHashSet();
        // 42 cells make six full weeks, which fits any month whatever weekday it starts on.
        return Enumerable.Range(0, 42).Select(i => first.AddDays(i - lead))
            .Select(d => (d, d.Month == first.Month, due.Contains(d))).ToList();
    }

    /// <summary>The right list for one task when its row is shown on its own.</summary>
    public static TaskView ViewFor(MemberTask t, DateTimeOffset now) =>
        InView(t, TaskView.Today, now) ? TaskView.Today : InView(t, TaskView.Upcoming, now) ? TaskView.Upcoming : InView(t, TaskView.All, now) ? TaskView.All : TaskView.Done;

    // --- Rows ----------------------------------------------------------------

    /// <summary>
    /// The due text a row carries: the full label, marked, when the task is
    /// late or due within the hour; otherwise the clock it is due by, and
    /// nothing for a task with no clock.
    /// </summary>
    public static (string Text, bool Late) RowDue(MemberTask t, DateTimeOffset now)
    {
        DateTimeOffset? at = When(t).At;
        // A ticked task, or one with no day, shows no due text.
        if (Ticked(t) || When(t).Day is null)
        {
            return ("", false);
        }
        // Late and soon tasks carry the full label with the mark, so the countdown or the overdue
        // day is visible on the row.
        if (IsLate(t, now) || IsSoon(t, now))
        {
            return (DueLabel(t, now), true);
        }
        if (at is not { } soon)
        {
            return ("", false);
        }
        return ("By " + TimeLabel(soon), false);
    }

    // --- The add/edit form -------------------------------------------------

    /// <summary>The day the form's Due block names, today when the picked label has no date part of its own.</summary>
    public static DateOnly FormDay(string due, DateOnly? date, DateOnly today) => due switch
    {
        "tomorrow" => today.AddDays(1),
        // Later is the coming Friday, a week on when today is Friday.
        "later" => today.AddDays((5 - (int)today.DayOfWeek + 7) % 7 is int ahead && ahead != 0 ? ahead : 7),
        "date" when date is { } d => d,
        _ => today,
    };

    /// <summary>The hint under a picked due day, the same words the chat and a sent task say.</summary>
    public static string DueHint(DateOnly day, TimeOnly? time, DateOnly today)
    {
        int offset = day.DayNumber - today.DayNumber;
        // A day in the past gives a prompt instead of a hint.
        if (offset < 0)
        {
            return "Pick today or a later date.";
        }
        string soon = offset switch { 1 => "tomorrow, ", 0 => "today, ", _ => "" };
        // The picked time is taken as local time on the picked day.
        string clock = time is { } at ? ", by " + TimeLabel(new DateTimeOffset(day.ToDateTime(at, DateTimeKind.Local))) : "";
        return $"Due {soon}{DayLabel(day)}{clock}.";
    }

    /// <summary>
    /// A clock to go with a day: no time of its own, or any half hour from
    /// 9:00 to 20:30.
    /// </summary>
    public static IReadOnlyList<TimeOnly?> ByTimes { get; } =
        new List<TimeOnly?> { null }.Concat(Enumerable.Range(18, 24)
            .Select(h => (TimeOnly?)new TimeOnly(h / 2, h % 2 * 30))).ToList();

    /// <summary>The status chip on a task someone else sent, null for one you own.</summary>
    public static (string Text, string Brush)? StatusChip(MemberTask t, string ownerFirst) =>
        t.Mine ? null : t.Status switch
        {
            MemberTaskStatus.Confirmed => ("Confirmed", "Confirmed"),
            MemberTaskStatus.Progress => ("Doing", "Doing"),
            MemberTaskStatus.Help => ("Needs help", "Help"),
            MemberTaskStatus.Cant => ("Can’t do this", "Help"),
            MemberTaskStatus.Review => ("Waiting for " + ownerFirst + "’s OK", "Wait"),
            MemberTaskStatus.Approved => ("Approved", "Approved"),
            MemberTaskStatus.Done => ("Done", "Approved"),
            MemberTaskStatus.Cancelled => ("Cancelled", "Cancelled"),
            _ => ("To do", "Todo"),
        };

    /// <summary>The line under a person's own task.</summary>
    public static string OwnLine(MemberTask t, bool sharingOn) =>
        t.ClientId is null || (!sharingOn && t.SyncedAt is null) ? LocalTodoLine : SharedTodoLine;

    /// <summary>The hint in the add/edit form for the kind of task it will be.</summary>
    public static string FormHint(MemberTask? editing, bool sharingOn) =>
        editing is not null
            ? sharingOn && editing.ClientId is null
                ? "Save a change and your admin can see it, and it follows you to a new PC."
                : "Change the name, date or steps."
            : sharingOn ? SharedTodoHint : LocalTodoHint;

    /// <summary>True when a task still holds a change that has not reached the server.</summary>
    public static bool WaitsToSend(MemberTask t) => t.Queued && (!t.Mine || t.ClientId is not null);

    // --- My Tasks ---------------------------------------------------------

    /// <summary>
    /// One task to work on now, and whether it is already being done. The
    /// focused task stays on top while it is left Doing; otherwise the
    /// soonest-due task being done, else the soonest still to do, comes up.
    /// </summary>
    public static (MemberTask Task, bool Doing) Focus(IEnumerable<MemberTask> tasks, int? focusId, DateTimeOffset now)
    {
        List<MemberTask> open = tasks.ToList();
        List<MemberTask> doing = open.Where(t => t.Status == MemberTaskStatus.Progress)
            .OrderBy(t => Rank(t, now)).ToList();
        // The focused task stays on top only while it is still Doing. Otherwise the soonest-ranked
        // Doing task takes its place.
        if ((doing.FirstOrDefault(t => t.Id == focusId) ?? doing.FirstOrDefault()) is { } held)
        {
            return (held, true);
        }
        // This gives null when nothing is Doing or still to do, despite the non-null return type.
        return (open.Where(t => LaneOf(t) == TaskLane.Todo).OrderBy(t => Rank(t, now)).FirstOrDefault()!, false);
    }

    /// <summary>The one-click action on a task whose row shows no buttons.</summary>
    public static QuickAction? Quick(MemberTask t)
    {
        // The person's own tasks and finished ones get no one-click action.
        if (t.Mine || Finished(t))
        {
            return null;
        }
        return LaneOf(t) switch
        {
            // A task without a remote id is started as it is confirmed.
            TaskLane.Todo => NeedsConfirm(t)
                ? new QuickAction("Confirm", false, (t.RemoteId is null ? "Confirm and start: " : "Confirm: ") + t.Title)
                : new QuickAction("Start", false, "Start: " + t.Title),
            TaskLane.Doing => new QuickAction("Mark done", true, "Mark done: " + t.Title),
            _ => null,
        };
    }

    /// <summary>One sentence under the title, what the status means to the person.</summary>
    public static string Line(MemberTask t, string ownerFirst)
    {
        // Statuses not named here have no line, unless a confirm is still owed.
        string line = t.Status switch
        {
            MemberTaskStatus.Review => ownerFirst + " checks it before it closes.",
            MemberTaskStatus.Help => t.RemoteId is null
                ? "You asked " + ownerFirst + ". The answer arrives in Chat."
                : "You asked " + ownerFirst + " for help. They see it on this task.",
            MemberTaskStatus.Cant => "You told " + ownerFirst + " you can’t do this. They’ll reply in Chat.",
            MemberTaskStatus.Approved => "Approved by " + ownerFirst + ".",
            MemberTaskStatus.Cancelled => ownerFirst + " cancelled this task.",
            MemberTaskStatus.Done => ownerFirst + " can see it’s done.",
            _ => NeedsConfirm(t) ? ownerFirst + " asked you to confirm before you start." : "",
        };
        return Capital(line);
    }

    /// <summary>
    /// The name is passed in as given and can start a sentence, so only the first letter is raised.
    /// </summary>
    private static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
