using System.Globalization;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Ipc;
using Belvafen.Agent.Core.Messages;

namespace Belvafen.Agent.Tray.Widget;

/// <summary>
/// Maps the owner's dashboard tasks onto the shapes the member Tasks screen already draws: the
/// same status labels, due chips, confirm controls, note thread, steps and activity lines. It
/// also lays the member's own queued answers over the server's tasks until the server reflects
/// them, and decides which queued answers are settled.
/// </summary>
public static partial class OwnerTasks
{
    /// <summary>The server task id as the Tasks frame passes it around: an int, negated so it
    /// cannot collide with the agent's own work; -int.MaxValue for an invalid or out-of-range
    /// id.</summary>
    public static int IdOf(long remoteId)
    {
        // Ids of zero, negative or above int.MaxValue all map to the same sentinel, so such tasks
        // share one frame id. Valid ids run from -1 down to -int.MaxValue, which the sentinel also
        // takes.
        return remoteId is <= 0 or > int.MaxValue ? -int.MaxValue : -(int)remoteId;
    }

    /// <summary>Server status to the Tasks frame's status. “sent” and “seen” both read as new;
    /// only “sent” (not yet opened) sets IsNew.</summary>
    public static (MemberTaskStatus Status, bool IsNew) StatusOf(string? status) => status?.ToLowerInvariant() switch
    {
        "sent" => (MemberTaskStatus.New, true),
        "seen" => (MemberTaskStatus.New, false),
        "accepted" => (MemberTaskStatus.Confirmed, false),
        "progress" => (MemberTaskStatus.Progress, false),
        "help" => (MemberTaskStatus.Help, false),
        "cantdo" => (MemberTaskStatus.Cant, false),
        "review" => (MemberTaskStatus.Review, false),
        "approved" => (MemberTaskStatus.Approved, false),
        "canceled" or "cancelled" => (MemberTaskStatus.Cancelled, false),
        _ => (MemberTaskStatus.New, false),
    };

    /// <summary>The device's task mapped onto the member screen's task card.
    /// <paramref name="ownerFirst"/> names the owner on lines that are not the member's own.</summary>
    public static MemberTask ToMemberTask(DeviceTask d, string ownerFirst, DateTimeOffset now, bool queued = false)
    {
        var (status, isNew) = StatusOf(d.Status);
        var (due, key, date) = DueOf(d.DueAt, now);
        var activity = d.Activity ?? [];
        // Only beats of word-carrying kinds with non-blank notes enter the thread; member beats
        // are labelled "You".
        var notes = activity
            .Where(a => !string.IsNullOrWhiteSpace(a.Note) && CarriesWords(a.Action))
            .Select(a => new TaskNote(IsMember(a.By) ? "You" : ownerFirst, a.Note!.Trim()))
            .ToList();
        // The help note joins the thread as the member's own unless the thread already holds it.
        if (status == MemberTaskStatus.Help && !string.IsNullOrWhiteSpace(d.HelpNote)
            && !notes.Any(n => n.Text == d.HelpNote!.Trim()))
            notes.Add(new TaskNote("You", d.HelpNote.Trim()));
        return new MemberTask
        {
            Id = IdOf(d.Id),
            RemoteId = d.Id,
            Title = d.Title,
            Details = (d.Note ?? "").Trim(),
            Due = due,
            DueKey = key,
            DueAt = d.DueAt,
            DueDate = date,
            High = string.Equals(d.Priority, "high", StringComparison.OrdinalIgnoreCase),
            Confirm = d.Status is "sent" or "seen",
            NeedsOk = true,
            IsNew = isNew,
            Status = status,
            Steps = [.. (d.Steps ?? []).Select(s => new TaskStep(s.Title, s.Done, s.Id))],
            Notes = notes,
            Activity = [.. activity.OrderBy(a => a.At).Select(a => new TaskActivityLine(a.At, Describe(a, ownerFirst)))],
            SentAt = d.CreatedAt ?? d.UpdatedAt ?? now,
            Queued = queued,
            DoneAt = status is MemberTaskStatus.Review or MemberTaskStatus.Approved or MemberTaskStatus.Cancelled
                ? activity.Where(a => IsClosing(a.Action)).Select(a => (DateTimeOffset?)a.At).Max() ?? d.StatusChangedAt ?? d.UpdatedAt
                : null,
        };
    }

    /// <summary>The activity beats that close a task, used to stamp when it was done.</summary>
    private static bool IsClosing(string? action) => (action ?? "").ToLowerInvariant() is "done" or "review"
        or "approved" or "approve" or "cancelled" or "cancel";

    /// <summary>The due chip for a due stamp: its label, its group and its local date. A time of
    /// day is shown for today and tomorrow unless the stamp sits at midnight or the last minute
    /// of the day.</summary>
    public static (string Label, DueKey Key, DateOnly? Date) DueOf(DateTimeOffset? dueAt, DateTimeOffset now)
    {
        if (dueAt is not { } at)
            return ("No due date", DueKey.Later, null);
        var local = at.ToLocalTime();
        // Both stamps are compared as local calendar days, so a due earlier today is "Today", not
        // overdue.
        var today = now.ToLocalTime().Date;
        var day = local.Date;
        // Midnight and 23:59 or later count as date-only stamps: a due at 23:59:30 today shows
        // "Today", while one at 14:30 shows "Today, 2:30 PM".
        var time = local.TimeOfDay.TotalMinutes == 0 || local.TimeOfDay >= new TimeSpan(23, 59, 0)
            ? ""
            : ", " + local.ToString("h:mm tt", CultureInfo.CurrentCulture);
        var dueDate = DateOnly.FromDateTime(day);
        if (day < today)
            return (local.ToString("ddd d MMM", CultureInfo.CurrentCulture), DueKey.Overdue, dueDate);
        if (day == today)
            return ("Today" + time, DueKey.Today, dueDate);
        if (day == today.AddDays(1))
            return ("Tomorrow" + time, DueKey.Tomorrow, dueDate);
        return (local.ToString("ddd d MMM", CultureInfo.CurrentCulture), DueKey.Later, dueDate);
    }

    /// <summary>The activity beats whose note text belongs in the task's note thread.</summary>
    private static bool CarriesWords(string? action) => (action ?? "").ToLowerInvariant()
        is "help" or "note" or "done" or "approved" or "reopened" or "approve" or "reopen" or "cancel" or "nudged" or "cancelled" or "nudge";

    /// <summary>One activity beat as a line on the member's screen: member beats read “You” or
    /// the member's first name, the rest name the owner.</summary>
    public static string Describe(DeviceTaskActivity a, string ownerFirst)
    {
        var me = IsMember(a.By);
        var actor = me ? "You" : ownerFirst;
        // The note is shown quoted as the step title, or "a step" when it is blank.
        var step = string.IsNullOrWhiteSpace(a.Note) ? "a step" : "“" + a.Note!.Trim() + "”";
        var action = (a.Action ?? "").ToLowerInvariant();
        return action switch
        {
            "created" or "create" or "sent" => ownerFirst + " sent it",
            "seen" => "You opened it",
            "accept" or "accepted" => "You confirmed it",
            "started" or "progress" or "start" => me ? WhoMember(a, "started it") : ownerFirst + " moved it to in progress",
            "help" => me ? WhoMember(a, "asked for help") : ownerFirst + " asked for help",
            "cantdo" => WhoMember(a, "said they can’t do it").Replace("You said they", "You said you", StringComparison.Ordinal),
            "ticked" or "tick" => (WhoMember(a, "ticked") + " " + step).Replace("  ", " ", StringComparison.Ordinal),
            "untick" or "unticked" => (WhoMember(a, "unticked") + " " + step).Replace("  ", " ", StringComparison.Ordinal),
            "finish" or "finished" => WhoMember(a, "finished their part").Replace("You finished their", "You finished your", StringComparison.Ordinal),
            "took" or "take" => WhoMember(a, "took it"),
            "replied" or "reply" => ownerFirst + " replied",
            "reassign" or "moved" or "reassigned" => ownerFirst + " moved it",
            "due_moved" => ownerFirst + " moved the due date",
            "restore" or "restored" => ownerFirst + " restored it",
            "review" or "done" => "You marked it done",
            "step_done" => me ? WhoMember(a, "") + "ticked " + step : actor + " ticked " + step,
            "step_undone" => actor + " unticked " + step,
            "note" => actor + " added a note",
            "approve" or "approved" => ownerFirst + " approved it",
            "reopen" or "reopened" => ownerFirst + " reopened it",
            "cancel" or "cancelled" => ownerFirst + " cancelled it",
            "nudged" or "nudge" => ownerFirst + " sent a reminder",
            "updated" or "update" or "edited" or "edit" => ownerFirst + " changed it",
            _ => action.Length > 0 ? actor + ": " + action.Replace('_', ' ') : me ? "You updated it" : ownerFirst + " updated it"
        };
    }

    /// <summary>Who did a member line, as its first word: the member's first name when the
    /// server names another member, otherwise “You” — for this session's own lines and for
    /// lines that carry no member.</summary>
    private static string WhoMember(DeviceTaskActivity a, string what)
    {
        var name = a.MemberName;
        // A line naming this session's own member reads "You", as does a line with no member id or
        // name.
        var named = !string.IsNullOrEmpty(name) && a.MemberId != null && !IsMeLine(a);
        // Only the first word of a member name is used, so "Ann Lee" reads "Ann". With empty what
        // the result ends in a space so callers can append directly.
        return (named ? name!.Split(' ')[0] : "You") + (what.Length > 0 ? " " + what : " ");
    }

    /// <summary>The server's member id of the member this tray session works for; null until
    /// it is known.</summary>
    public static long? MeId { get; set; }

    /// <summary>A line made by this session's own member. An unset <see cref="MeId"/> matches
    /// nothing.</summary>
    private static bool IsMeLine(DeviceTaskActivity a) => MeId is { } me && a.MemberId == me;

    /// <summary>The activity beat the server is expected to record for a queued member
    /// action.</summary>
    public static string ActivityName(OutboxReply a) => a.Action switch
    {
        "accept" => "accepted",
        "start" => "started",
        "tick" => "step_done",
        "untick" => "step_undone",
        "finish" => "finished",
        "note" => a.StepId is null ? "note" : a.StepDone == false ? "step_undone" : "step_done",
        _ => a.Action ?? ""
    };

    private static bool IsMember(string? by) => string.Equals(by, "member", StringComparison.OrdinalIgnoreCase);

    /// <summary>The snapshot with the member's queued answers laid over their tasks
    /// (<see cref="Apply"/>), oldest first so a task's last queued answer wins. The source list
    /// is not touched.</summary>
    public static IReadOnlyList<DeviceTask> Overlay(IReadOnlyList<DeviceTask> tasks, IEnumerable<OutboxReply> actions)
    {
        // Actions without a task id cannot be laid over any task and are skipped.
        var byTask = actions.Where(a => a.TaskId is not null)
            .OrderBy(a => a.CreatedAtUtc).GroupBy(a => a.TaskId!.Value).ToDictionary(g => g.Key, g => g.ToList());
        // With nothing to lay over, the original list is returned rather than a copy.
        if (byTask.Count == 0)
            return tasks;
        // Aggregate feeds each answer the result of the one before, so the order set above decides
        // the final state. Tasks with no queued answers are passed through as the same instances.
        return [.. tasks.Select(t => byTask.TryGetValue(t.Id, out var acts) ? acts.Aggregate(t, Apply) : t)];
    }

    /// <summary>One queued member answer folded into the task as the server would show it:
    /// the status it moves to, the steps it ticks or unticks, the member's own state among the
    /// task's people, and a member activity beat unless the server already has it.</summary>
    public static DeviceTask Apply(DeviceTask t, OutboxReply a)
    {
        var body = string.IsNullOrWhiteSpace(a.Body) ? null : a.Body.Trim();
        var status = t.Status;
        var steps = t.Steps;
        var help = t.HelpNote;
        switch (a.Action)
        {
            case "seen":
                // Seen never moves a task back; it only replaces "sent".
                status = status == "sent" ? "seen" : status;
                break;
            case "accept":
                // Accept only moves a task still waiting to be confirmed; a later status is left
                // as it is.
                status = status is "sent" or "seen" ? "accepted" : status;
                break;
            case "start":
                // Start, help, done and cantdo move the task unless the owner has already approved
                // or cancelled it, which are final here.
                status = status is "approved" or "cancelled" ? status : "progress";
                break;
            case "help":
                status = status is "approved" or "cancelled" ? status : "help";
                help = body ?? help;
                break;
            case "done":
                status = status is "approved" or "cancelled" ? status : "review";
                break;
            case "note" when a.StepId is { } noteStep:
                // A step note with no StepDone flips the step; with a value it sets it.
                steps = [.. (steps ?? []).Select(s => s.Id != noteStep ? s : s with { Done = a.StepDone ?? !s.Done })];
                break;
            case "tick" when a.StepId is { } tickStep:
                steps = [.. (steps ?? []).Select(s => s.Id != tickStep ? s : s with { Done = true, DoneById = MeId ?? s.DoneById, DoneAt = a.CreatedAtUtc })];
                // A first tick on a task not yet started moves it to in progress before the review
                // check.
                status = status is "sent" or "seen" or "accepted" ? "progress" : status;
                // Ticking the last open step sends the task to review; an empty step list never
                // does, since All over no steps would otherwise pass.
                if (steps.Count > 0 && steps.All(s => s.Done) && status is not ("approved" or "cancelled"))
                    status = "review";
                break;
            case "untick" when a.StepId is { } untickStep:
                steps = [.. (steps ?? []).Select(s => s.Id != untickStep ? s : s with { Done = false, DoneById = null, DoneAt = null })];
                status = status == "review" ? "progress" : status;
                break;
            case "cantdo":
                status = status is "approved" or "cancelled" ? status : "cantdo";
                t = t with { CantdoNote = body ?? t.CantdoNote, People = Mark(t.People, "cantdo") };
                break;
            case "finish":
                var people = Mark(t.People, "done");
                t = t with { People = people };
                // With no people list the member's finish closes the task; otherwise every person
                // must be done. Approved and cancelled tasks keep their status.
                if (status is not ("approved" or "cancelled") && (people == null || people.All(p => p.State == "done")))
                    status = "review";
                break;
        }
        // Starting a task meant for any one of several people leaves it to this member alone.
        if (a.Action == "start" && t.People is { Count: > 1 } group
            && string.Equals(t.Mode, "any", StringComparison.OrdinalIgnoreCase)
            && MeId is { } meId && group.Any(p => p.MemberId == meId))
            t = t with { People = [.. group.Where(p => p.MemberId == meId)], Mode = "all" };
        if (a.Action == "start" && t.Me is { Restart: true } me)
            t = t with { Me = me with { Restart = false } };
        // This runs after the any-mode narrowing, so the member's own entry in the shortened list
        // is the one marked.
        if ((a.Action is "start" or "help") && t.People != null)
            t = t with { People = Mark(t.People, a.Action == "help" ? "help" : "progress") };
        var activity = t.Activity ?? [];
        // The beat is added only when the server has not recorded it yet, so the overlay never
        // shows the same answer twice; "seen" never adds a beat.
        if (!ServerHas(t, a) && a.Action != "seen")
            activity = [.. activity, new DeviceTaskActivity(a.CreatedAtUtc, "member", ActivityName(a), NoteOf(t, a), null, null)];
        return t with { Status = status, Steps = steps, HelpNote = help, Activity = activity };
    }

    /// <summary>The people list with this session's member set to <paramref name="state"/>;
    /// unchanged while the member is unknown.</summary>
    private static IReadOnlyList<DeviceTaskPerson>? Mark(IReadOnlyList<DeviceTaskPerson>? people, string state)
    {
        if (people == null || MeId is not { } me)
            return people;
        return [.. people.Select(p => p.MemberId != me ? p : p with { State = state })];
    }

    /// <summary>The words a queued action's beat carries: the step's title for a step action,
    /// otherwise the trimmed reply text.</summary>
    private static string? NoteOf(DeviceTask t, OutboxReply a) => a.StepId is { } sid
        ? (t.Steps ?? []).FirstOrDefault(x => x.Id == sid)?.Title ?? Trimmed(a.Body)
        : Trimmed(a.Body);

    private static string? Trimmed(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>How far before a queued answer's own stamp the server's beat may sit and still
    /// count as the same answer, to ride out clock skew.</summary>
    private static readonly TimeSpan Skew = TimeSpan.FromMinutes(2);

    /// <summary>How long after it was queued an unconfirmed answer is kept once the snapshot
    /// carries a sync time.</summary>
    public static readonly TimeSpan GiveUpAfter = TimeSpan.FromMinutes(3);

    /// <summary>The same answer already sits among the server's beats: a member beat with the
    /// expected action name, the same words and a stamp inside the skew window.</summary>
    public static bool ServerHas(DeviceTask t, OutboxReply a)
    {
        var name = ActivityName(a);
        // A missing note compares as empty on both sides, so a beat without words matches a queued
        // action without words.
        var note = NoteOf(t, a) ?? "";
        // The window is one-sided: a server beat up to two minutes before the queued stamp still
        // matches, and any later beat matches. A queued answer queued at 10:05 matches a member
        // beat stamped 10:03:30 but not one at 10:02:59.
        return (t.Activity ?? []).Any(x => IsMember(x.By) && x.Action == name && (x.Note ?? "") == note
            && x.At >= a.CreatedAtUtc - Skew);
    }

    /// <summary>The snapshot already shows the answer: its beat is there, or a "seen" moved the task on.</summary>
    public static bool Reflected(DeviceTask t, OutboxReply a) =>
        ServerHas(t, a) || a.Action == "seen" && t.Status != "sent";

    /// <summary>The queued actions still owed after this snapshot. One whose send is still
    /// waiting is always kept. Otherwise an action is kept only while its task is in the
    /// snapshot, the snapshot does not reflect it yet, and it is no older than
    /// <see cref="GiveUpAfter"/> at the snapshot's sync time. Without a snapshot nothing is
    /// dropped.</summary>
    public static IReadOnlyList<OutboxReply> Retire(IReadOnlyList<OutboxReply> actions, IReadOnlySet<string> waiting, TasksReply? snapshot)
    {
        var tasks = snapshot?.Tasks;
        if (tasks == null)
            return actions;
        // Duplicate ids in the snapshot would make ToDictionary throw; grouping keeps the first
        // task of each id.
        var byId = tasks.GroupBy(t => t.Id).ToDictionary(g => g.Key, g => g.First());
        // An action still being sent is kept regardless of the snapshot. Otherwise it is dropped
        // once its task leaves the snapshot, once the snapshot reflects it, or once it is more
        // than GiveUpAfter older than the sync time; with no SyncedAt the age test passes, so only
        // reflection or a vanished task retires it.
        return [.. actions.Where(a => waiting.Contains(a.Id)
            || a.TaskId is { } id && byId.TryGetValue(id, out var t) && !Reflected(t, a)
                && (snapshot!.SyncedAt is not { } stamp || stamp - a.CreatedAtUtc <= GiveUpAfter))];
    }
}
