using System.Globalization;
using Belvafen.Agent.Core.Backend;

namespace Belvafen.Agent.Core.Tasks;

// What the model adds that a plain task doesn't: a task can go to several people (each with their own steps)
// or to anyone who picks it up first. This reads the longer task into plain words — who needs an answer,
// who has the steps, where the shared thread is.
public static partial class TeamTaskEngine
{
    /// <summary>
    /// One level per act; the extra words from an older server read onto the one we already have.
    /// Any other word is passed on as it is, in lower case.
    /// </summary>
    public static string StatusOf(DeviceTask t)
    {
        // A null status is read as "" and so as "sent".
        switch ((t.Status ?? "").ToLowerInvariant())
        {
            case "accepted": return "seen";
            case "canceled": return "cancelled";
            case "": return "sent";
            // Status can't be null here, because null and "" both took the case above.
            default: return t.Status!.ToLowerInvariant();
        }
    }
    /// <summary>Done: approved, or withdrawn — nothing more will happen to it.</summary>
    public static bool IsFinished(DeviceTask t) { var s = StatusOf(t); return s == "approved" || s == "cancelled"; }

    public static bool IsAny(DeviceTask t) => string.Equals(t.Mode, "any", StringComparison.OrdinalIgnoreCase);
    /// <summary>Steps are to be done in order — so only the step you're on can be ticked.</summary>
    public static bool InOrder(DeviceTask t) => t.InOrder == true;
    /// <summary>True when the task has a real "people" list, however short.</summary>
    public static bool IsTeamShape(DeviceTask t) => t.People != null;

    /// <summary>
    /// Every person on the task. An older task — or a build that read it badly — has none, so it reads as
    /// the one person you were given it for. Keeping that here is what keeps the rule for a single-person
    /// task from drifting away from the rule for a shared one.
    /// </summary>
    public static IReadOnlyList<DeviceTaskPerson> People(DeviceTask t, TaskContext c)
    {
        var people = t.People;
        if (people is { Count: > 0 }) return people;
        // Falls back to an id of 0 when nothing names the person, so the list is never empty.
        var me = c.MeId ?? t.Me?.MemberId ?? t.Member ?? 0;
        return [new DeviceTaskPerson(me, "You", t.Me?.State)];
    }

    /// <summary>
    /// The one person this is really about. It is whoever the page asked for, behind or not.
    /// </summary>
    public static long? Me(DeviceTask t, TaskContext c)
    {
        if (c.MeId is { } given) return given;
        if (t.Me?.MemberId is { } asked) return asked;
        // A list of one person is that person; a longer list with nobody named says nothing about who we are.
        var people = t.People;
        if (people is { Count: 1 }) return people[0].MemberId;
        // A list with two or more people and nobody marked as us gives no one. The task's Member
        // is only the answer for the old shape with no list, or with an empty one.
        if (people is { Count: > 1 }) return null;
        return t.Member;
    }

    /// <summary>More than one person asked for it.</summary>
    public static bool Team(DeviceTask t, TaskContext c) => People(t, c).Count > 1;

    /// <summary>
    /// Whether this step is theirs to do. A step with no owner is not claimed by one person, so it is
    /// theirs; otherwise it belongs to whoever it was written down for, and to nobody else.
    /// </summary>
    public static bool IsMine(DeviceTask t, DeviceTaskStep s, TaskContext c)
    {
        if (s.OwnerId is not { } owner) return true;
        if (t.People == null) return true; // the whole task is yours; a lone person owning each step is the old shape

        // With a known "me", ownership is an exact id match. Nobody else can tick the step.
        if (Me(t, c) is { } me) return owner == me;
        // Nobody said which of us. Go by what the server says the device being asked may tick, and say
        // nothing when it said nothing either — a step there is no list of tickers for is one we can't
        // show a Done control on.
        return t.Me?.CanTick?.Contains(s.Id) == true;
    }

    /// <summary>
    /// How many steps are done, out of how many — and which step is up: the first one not done, or -1
    /// when every step is done.
    /// </summary>
    public static (int Total, int Done, int CurrentIndex) Steps(DeviceTask t)
    {
        var steps = t.Steps ?? [];
        var cur = -1;
        for (var i = 0; i < steps.Count; i++)
            if (!steps[i].Done) { cur = i; break; }
        // CurrentIndex is -1 both when every step is done and when there are no steps. Callers
        // check cur >= 0 before indexing.
        return (steps.Count, steps.Count(s => s.Done), cur);
    }

    /// <summary>The first word of a name, or "" when there is no name.</summary>
    static string First(string? name) =>
        string.IsNullOrWhiteSpace(name)
            ? "" : name.Trim().Split(' ')[0];

    /// <summary>
    /// Two letters from the first and last word, or the first two letters of a single-word name; "" when
    /// there is no name.
    /// </summary>
    public static string Initials(string? name)
    {
        var parts = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length switch
        {
            0 => "",
            1 => parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant(),
            _ => (parts[0][..1] + parts[^1][..1]).ToUpperInvariant()
        };
    }

    /// <summary>A name we know, or "".</summary>
    static string NameOf(DeviceTask t, long? id, TaskContext c) =>
        id is { } i ? People(t, c).FirstOrDefault(p => p.MemberId == i)?.Name ?? "" : "";

    /// <summary>First name of whoever it is — "You" when it is the board's owner, not "someone".</summary>
    static string FirstOf(DeviceTask t, long? id, TaskContext c)
    {
        if (id is { } given && given == Me(t, c)) return "You";
        var first = First(NameOf(t, id, c));
        return first.Length > 0 ? first : "a teammate";
    }

    /// <summary>
    /// Names joined the way a person would say them: "A", "A and B", "A, B and C". An empty name is
    /// dropped in here, not by every caller.
    /// </summary>
    public static string List(IEnumerable<string> names)
    {
        var n = names.Where(s => !string.IsNullOrEmpty(s)).ToList();
        // Three names give "A, B and C". Empty names are dropped first, so ["A", "", "B"] gives "A
        // and B".
        return n.Count > 1 ? string.Join(", ", n.Take(n.Count - 1)) + " and " + n[^1] : n.FirstOrDefault() ?? "";
    }

    static string Quote(string? s) => "“" + (s ?? "").Trim() + "”";

    /// <summary>The id in the task that carries a particular note — and if there is none, the person it is about.</summary>
    static long? Who(DeviceTask t, TaskContext c, string state) =>
        t.People?.FirstOrDefault(p => string.Equals(p.State, state, StringComparison.OrdinalIgnoreCase))?.MemberId
        ?? Me(t, c);

    /// <summary>
    /// The task was sent back and is waiting to be picked up again. The server's own flag decides when it
    /// gives one; otherwise a reopen note counts until a member picks the task up after it.
    /// </summary>
    public static bool Reopened(DeviceTask t, TaskContext c)
    {
        // Your own to-do is never shown as sent back, and only a task in progress can be.
        if (c.Own || StatusOf(t) != "progress") return false;

        // The server says which.
        if (t.Me?.Restart is { } restart) return restart;
        if (string.IsNullOrWhiteSpace(t.ReopenNote)) return false;

        // What the note can't say is when it went down, so go on whether a member picked the task up
        // since the last time it was reopened.
        var acts = t.Activity ?? [];
        // The cast to a nullable value makes Max give null on no matches instead of throwing, and
        // the latest reopen is the one that counts.
        var at = acts.Where(a => !Member(a.By) && (a.Action ?? "").ToLowerInvariant() is "reopen" or "reopened")
                     .Select(a => (DateTimeOffset?)a.At).Max();

        // No reopen act by anyone but a member was logged, so the status change time stands in for
        // when it went down. A missing StatusChangedAt becomes MaxValue, which no pickup can
        // reach, so the task then reads as reopened.
        if (at == null) return !acts.Any(a => Member(a.By) && Pickup(a.Action) && a.At >= (t.StatusChangedAt ?? DateTimeOffset.MaxValue));
        // Strictly after: a pickup logged at the very moment of the reopen does not clear it.
        return !acts.Any(a => Member(a.By) && Pickup(a.Action) && a.At > at);
    }

    static bool Member(string? by) => string.Equals(by, "member", StringComparison.OrdinalIgnoreCase);
    static bool Pickup(string? action) => (action ?? "").ToLowerInvariant() is
        "start" or "started" or "tick" or "done" or "ticked" or "finish" or "step_done" or "finished" or "progress";

    /// <summary>
    /// The day and time a task falls on — <c>Rank</c> turns the same inputs into one number you can sort
    /// on. <c>Time</c> is "" for a day with no time to it, so a card can show "Today" on its own instead of
    /// "Today, 9:00 PM".
    /// </summary>
    public static (int Day, string Time, DateTimeOffset At)? When(DeviceTask t, DateTimeOffset now)
    {
        if (t.DueAt is not { } due) return null;
        var local = due.ToLocalTime();
        // Midnight, or any time from 23:59 on, is read as "the whole day" and carries no time. So
        // 23:59 shows as "Today", not "Today, 11:59 PM".
        var whole = local.TimeOfDay == TimeSpan.Zero || local.TimeOfDay >= new TimeSpan(23, 59, 0);
        // Days are counted on local calendar dates, not elapsed hours. 00:30 tomorrow is day 1
        // even when it is 40 minutes away.
        return (DateOnly.FromDateTime(local.DateTime).DayNumber - DateOnly.FromDateTime(now.ToLocalTime().DateTime).DayNumber,
                whole ? "" : Clock(local), due);
    }

    public static string Clock(DateTimeOffset at) => at.ToLocalTime().ToString("h:mm tt", CultureInfo.InvariantCulture);
    /// <summary>"Sun 31 May" — the day a task falls on once it is more than the next one away.</summary>
    public static string DayLabel(DateTimeOffset at) => at.ToLocalTime().ToString("ddd d MMM", CultureInfo.InvariantCulture);

    /// <summary>
    /// The "when" line on a task, as a sentence and as a short date — and how the task falls: late, due
    /// today, or neither. Every place that shows when a task is due runs through this.
    /// </summary>
    public static TaskDue Due(DeviceTask t, TaskContext c)
    {
        // A task with no due date gets empty lines, no tone and no lateness.
        if (When(t, c.Now) is not var (day, time, at)) return new TaskDue("", "", "", false);
        var date = DayLabel(at);
        var noun = day switch { 0 => "Today", 1 => "Tomorrow", -1 => "Yesterday", _ => date };
        var word = day switch { 0 => "today", 1 => "tomorrow", -1 => "yesterday", _ => date };
        var absolute = day is 0 or 1 ? $"{noun}{(time.Length > 0 ? " " + time : "")}" : $"{date}{(time.Length > 0 ? ", " + time : "")}";
        // Open means an answer or a finish is still to come. A task waiting for review is not
        // late, and neither is your own approved to-do.
        var open = !IsFinished(t) && StatusOf(t) != "review" && (!c.Own || StatusOf(t) != "approved");

        var chip = day is 0 or 1 ? $"Due {word}{(time.Length > 0 ? " " + time : "")}" : $"Due {word}{(time.Length > 0 ? ", " + time : "")}";
        if (open && day < 0)
        {
            // The day is negative here, so -3 reads "3 days late".
            var late = day == -1 ? "1 day late" : $"{-day} days late";
            return new TaskDue(late, late, "over", true);
        }
        if (open && day == 0 && time.Length > 0)
        {
            // Rounded up, so 30 seconds left still reads "in 1 min". Zero or less means the time
            // has passed today.
            var minutes = (int)Math.Ceiling((at - c.Now).TotalMinutes);
            if (minutes <= 0) { var gone = "Was due " + time; return new TaskDue(gone, gone, "over", true); }
            // From an hour on it rounds to whole hours, half to even. 90 min reads "in 2 h" and
            // 150 min also reads "in 2 h".
            chip += " · in " + (minutes >= 60 ? $"{(int)Math.Round(minutes / 60.0)} h" : $"{minutes} min");
        }
        return new TaskDue(chip, absolute, open && day == 0 ? "today" : "", false);
    }

    /// <summary>When a task falls on — so a list built on the phone can still ask "is it on today?" the way the server's own filter does.</summary>
    public static int DayOf(DeviceTask t, DateTimeOffset now) => When(t, now) is var (day, _, _) ? day : 0;

    public static TaskPill Pill(DeviceTask t, TaskContext c)
    {
        var s = StatusOf(t);
        if (c.Own)
            return s == "approved"
                ? new TaskPill("Done", TaskTone.Ok)
                : new TaskPill("To-do", TaskTone.Grey);
        // Reopened takes the word over "In progress" — the task is in your hands again and the row says so.
        if (Reopened(t, c)) return new TaskPill("Reopened", TaskTone.Red);
        return s switch
        {
            "sent" or "seen" => new TaskPill("New", TaskTone.Needs),
            "review" => new TaskPill("Waiting for OK", TaskTone.Ok),
            "help" => new TaskPill("Asked for help", TaskTone.Red),
            "progress" => new TaskPill("In progress", TaskTone.Work),
            "cantdo" => new TaskPill("Can’t do it", TaskTone.Red),
            "approved" => new TaskPill("Approved", TaskTone.Ok),
            "cancelled" => new TaskPill("Cancelled", TaskTone.Grey),
            _ => new TaskPill("New", TaskTone.Needs)
        };
    }

    /// <summary>
    /// One person on a task, with the word and tone their row shows.
    /// Words and tones here are the whole of it: the screen has to be able to say this without
    /// any more thought.
    /// </summary>
    public static PersonRow Person(DeviceTask t, DeviceTaskPerson p, TaskContext c)
    {
        var steps = t.Steps ?? [];
        var me = Me(t, c);
        var you = (me is { } m && m == p.MemberId) || t.People == null;
        var mine = steps.Where(s => t.People == null || s.OwnerId == p.MemberId).ToList();
        var done = mine.Count(s => s.Done);
        var status = StatusOf(t);
        var (total, _, cur) = Steps(t);
        var state = (p.State ?? "").ToLowerInvariant();

        // The first arm that matches wins, so the order here is the order of precedence. Approved
        // and cancelled beat everything, and trouble beats done. In the guards, && binds tighter
        // than ||, so the person's own state can raise help, can't-do or done on its own.
        var (word, tone) = status switch
        {
            "approved" => ("Approved", TaskTone.Ok),
            "cancelled" => ("Cancelled", TaskTone.Grey),
            // They are the issue when the task's help or can't-do is theirs, or their own row says so.
            _ when status == "help" && Who(t, c, "help") == p.MemberId || state == "help" => ("Needs help", TaskTone.Red),
            _ when status == "cantdo" && Who(t, c, "cantdo") == p.MemberId || state == "cantdo" => ("Can’t do it", TaskTone.Red),
            // Asked for the OK is their last act — the head already says who to wait on, whoever that is.
            "review" => ("Done", TaskTone.Ok),
            _ when mine.Count > 0 && done == mine.Count || state == "done" => ("Done", TaskTone.Ok),
            _ when status == "sent" || state == "sent" => ("Not seen", TaskTone.Neutral),
            _ when InOrder(t) && cur >= 0 && (steps[cur].OwnerId == p.MemberId || FirstOpen(steps, p.MemberId) > cur)
                => steps[cur].OwnerId == p.MemberId
                    ? ("Their turn", TaskTone.Work)
                    : ("Waits for " + (steps[cur].OwnerId is { } owner ? FirstOf(t, owner, c) : "step " + (cur + 1)), TaskTone.Neutral),
            _ when done > 0 || status == "progress" || state == "progress" => ("On it", TaskTone.Work),
            _ => ("Seen", TaskTone.Neutral),
        };
        // The same state is worded for the reader: their turn becomes yours, and not seen becomes
        // new.
        if (you) word = word switch { "Their turn" => "Your turn", "Not seen" => "New", _ => word };

        // In the old shape with no people list, the row has no initials and no step counts. Each
        // step there is the one person's, so a tally would only repeat the task total.
        return new PersonRow(p.MemberId, you ? "You" : p.Name, Initials(you && t.People == null ? "" : p.Name),
            you, word, tone, t.People == null ? 0 : done, t.People == null ? 0 : mine.Count);
    }

    static int FirstOpen(IReadOnlyList<DeviceTaskStep> st, long member)
    {
        for (var i = 0; i < st.Count; i++)
            if (st[i].OwnerId == member && !st[i].Done) return i;
        return -1;
    }

    /// <summary>One row per person — in list order, which is the order they joined the task in.</summary>
    public static IReadOnlyList<PersonRow> PeopleRows(DeviceTask t, TaskContext c) =>
        People(t, c).Select(p => Person(t, p, c)).ToList();

    /// <summary>
    /// The Sent → Seen → Working → Done → OK line with the times on it; the Working node turns red when
    /// someone asked for help or can't do it.
    /// </summary>
    public static IReadOnlyList<JourneyStep> Journey(DeviceTask t, TaskContext c)
    {
        var status = StatusOf(t);
        var people = People(t, c);
        var team = people.Count > 1;
        var acts = t.Activity ?? [];
        var idx = status switch
        {
            "sent" => 0,
            "seen" => 1,
            "help" or "progress" or "cantdo" => 2,
            "review" => 3,
            "approved" => 4,
            _ => (t.Steps ?? []).Any(s => s.Done) ? 2 : 1
        };

        // Whether everyone it was sent to has got it themselves — which is the "Seen" step being about
        // them, not about having been sent it.
        var seenCount = status == "sent" ? 0 : CountSeen();
        // If nobody on the list shows any sign of having it, everyone is counted. A list that
        // carries no per-person reads then doesn't read as 0 seen.
        int CountSeen() => t.People is { Count: > 0 } p && p.Any(x => x.SeenAt != null || x.State != null && x.State != "sent")
            ? p.Count(x => x.SeenAt != null || x.State != null && x.State != "sent") : people.Count;
        // This counts the people whose row says Done, and it fills the "Done n/m" node. Review and
        // approved count everyone.
        var doneCount = status is "approved" or "review" ? people.Count : people.Count(p => Person(t, p, c).Word == "Done");

        DateTimeOffset? At(params string[] names) =>
            acts.Where(a => names.Contains((a.Action ?? "").ToLowerInvariant())).Select(a => (DateTimeOffset?)a.At).Min();
        DateTimeOffset? Last(params string[] names) =>
            acts.Where(a => names.Contains((a.Action ?? "").ToLowerInvariant())).Select(a => (DateTimeOffset?)a.At).Max();

        var times = new DateTimeOffset?[]
        {
            t.CreatedAt ?? At("created", "create", "sent"),
            t.People?.Select(p => p.SeenAt).Where(x => x != null).Min() ?? At("seen"),
            At("start", "started", "progress", "step_done", "tick", "ticked"),
            Last("done", "review", "finish", "finished") ?? t.People?.Select(p => p.DoneAt).Where(x => x != null).Max(),
            Last("approve", "approved"),
        };

        // The team counts appear only when more than one person is on the task.
        var nodes = new[] { "Sent", team ? $"Seen {seenCount}/{people.Count}" : "Seen", "Working",
            team ? $"Done {doneCount}/{people.Count}" : "Done", "OK" };
        return nodes.Select((l, i) =>
        {
            var state = i < idx ? JourneyState.Ok : i == idx ? JourneyState.Now : JourneyState.Next;
            // Approved lights every node, including the "OK" node that idx would mark as the
            // current one.
            if (status == "approved") state = JourneyState.Ok;
            // "help" or "cantdo" are tested together against status. Only the Working node turns
            // red.
            if (i == 2 && status is "help" or "cantdo") state = JourneyState.Red;
            // Times show only up to the current node, so a later time never appears ahead of the
            // task.
            var time = i <= idx && times[i] is { } at ? Clock(at) : "";
            return new JourneyStep(l, time, state);
        }).ToList();
    }

    /// <summary>"Wed 27 May" — a date the way the task page writes one.</summary>
    static string NextOn(string nextOn) =>
        DateOnly.TryParse(nextOn, CultureInfo.InvariantCulture, out var d)
            ? d.ToString("ddd d MMM", CultureInfo.InvariantCulture) : nextOn;

    /// <summary>
    /// Where a task falls on a list: done, waiting on someone else, or needing an act.
    /// </summary>
    public static TaskBucket Bucket(DeviceTask t, TaskContext c)
    {
        if (IsFinished(t)) return TaskBucket.Done;
        // Someone else's task with nothing to press is waiting on others. Your own unfinished
        // to-do always needs you.
        if (!c.Own && Happen(t, c).Buttons.Count == 0) return TaskBucket.Wait;
        return TaskBucket.Needs;
    }

    /// <summary>The line a task shows on the list — its one most useful fact, rather than every step.</summary>
    public static string CardLine(DeviceTask t, TaskContext c)
    {
        var status = StatusOf(t);
        // An "anyone" task is only shown as open for taking while nobody has started it and more
        // than one person could take it.
        if (IsAny(t) && status is "sent" or "seen" && Team(t, c))
            return $"New for {c.GroupName ?? "your team"} · the first to start takes it";
        if (!c.Own && status is "sent" or "seen") return "New from " + c.Boss;
        if (Reopened(t, c)) return "Sent back: " + Quote(t.ReopenNote);
        if (c.Own && status != "approved")
        {
            var (total, done, _) = Steps(t);
            return total > 0 ? $"{done} of {total} steps done" : "Your own to-do";
        }
        var h = Happen(t, c);
        return h.Short.Length > 0 ? h.Short : h.Text;
    }

    /// <summary>The one button a card offers, if any — the same decision <see cref="Happen"/> makes for a screen.</summary>
    public static TaskButton? Primary(DeviceTask t, TaskContext c) => Happen(t, c).Buttons.FirstOrDefault();

    /// <summary>
    /// The task broken into checkable steps, in the order it is to be done — with the card's own colour
    /// for it, the line it shows, and who it is allocated to.
    /// </summary>
    public static IReadOnlyList<StepRow> StepRows(DeviceTask t, TaskContext c)
    {
        var steps = t.Steps ?? [];
        var (total, done, cur) = Steps(t);
        var status = StatusOf(t);
        var team = Team(t, c);
        var finished = IsFinished(t);
        var me = Me(t, c);

        return steps.Select((s, i) =>
        {
            // Only the first undone step is current, and only while work is going on or help was
            // asked.
            var current = !s.Done && i == cur && status is "progress" or "help";
            // Steps done in any order on a team task have no single "now" step.
            var waiting = current && !finished && (InOrder(t) || !team);
            // In order, every undone step after the current one is locked until it comes up.
            var locked = InOrder(t) && !s.Done && cur >= 0 && i > cur;
            var showTick = IsMine(t, s, c) && !s.Done && !locked;
            // The tick may show and still be off: before the task is started, or once it is
            // finished.
            var canTick = showTick && status is not ("sent" or "seen") && !finished;
            var byYou = s.OwnerId is { } ow && (ow == me || t.People == null);

            // The reason shows only on undone steps. Locked comes first, then a step owned by
            // someone else; a mine or unowned step gives none.
            var why = s.Done ? "" : locked ? "This step waits for step " + (cur + 1) : IsMine(t, s, c) ? "" : s.OwnerId is { } o ? "Only " + FirstOf(t, o, c) + " can tick this step" : "";
            var signed = s.DoneById ?? s.OwnerId;
            // The signer is whoever ticked the step, falling back to its owner. With neither, a
            // team task says "Done" and a lone one says "You".
            var sub = !s.Done ? "" : signed is { } st && st == me ? "You" : signed is { } sw ? FirstOf(t, sw, c) : team ? "Done" : "You";
            if (s.Done && s.DoneAt is { } d2) sub += " · " + Clock(d2);

            // Old-shape tasks are all "You". Unowned steps on a list are "Anyone". Otherwise it is
            // the owner's full name, or "" when the owner isn't on the list.
            var claim = !s.OwnerId.HasValue || t.People == null ? t.People == null ? "You" : "Anyone" : byYou ? "You" : NameOf(t, s.OwnerId, c);

            return new StepRow(i, s.Id, s.Title, s.Done,
                s.Done ? "done" : waiting ? "now" : locked ? "blocked" : "todo",
                canTick, why, claim, !s.OwnerId.HasValue || t.People == null ? "" : Initials(NameOf(t, s.OwnerId, c)),
                s.OwnerId, byYou, sub);
        }).ToList();
    }

    /// <summary>"Steps · 2 of 5 done" — the heading the phone writes over a step list.</summary>
    public static string StepsHead(DeviceTask t)
    {
        var (total, done, _) = Steps(t);
        return total > 0 ? $"Steps · {done} of {total} done" + (InOrder(t) ? " · in order" : "") : "Steps";
    }

    /// <summary>"People · 3" — the heading the phone writes over a people list.</summary>
    public static string PeopleHead(DeviceTask t, TaskContext c) =>
        "People · " + People(t, c).Count + (IsAny(t) && Team(t, c) ? " · the first to start takes it" : "");

    /// <summary>Who does a step — and "This step is yours." when that is who is asking.</summary>
    public static string WhoseStep(StepRow s) =>
        s.OwnerIsMe ? "This step is yours." : s.OwnerId is { } o ? s.OwnerName + " does this step." : "Anyone on the task can do this step.";

    /// <summary>Who sent it, and when — and which chat it belongs to.</summary>
    public static string Meta(DeviceTask t, TaskContext c)
    {
        // Only the time sent is dated. A chat is named only when both a group name and the task's
        // group are there.
        var when = t.CreatedAt is { } at ? Sent(at, c.Now) : "";
        return "From " + c.Boss + (when.Length > 0 ? " · Sent " + when : "")
            + (c.GroupName is { Length: > 0 } g && t.GroupId != null ? " · in the " + g + " chat" : "");
    }

    /// <summary>"today, 9:12 PM" — the day in words when it is today or yesterday, then the time.</summary>
    public static string Sent(DateTimeOffset at, DateTimeOffset now)
    {
        // A day before yesterday, or a day ahead, falls back to the date label, as in "Sun 31 May,
        // 9:12 PM".
        var d = DateOnly.FromDateTime(at.ToLocalTime().DateTime).DayNumber - DateOnly.FromDateTime(now.ToLocalTime().DateTime).DayNumber;
        return (d == -1 ? "yesterday" : d == 0 ? "today" : DayLabel(at)) + ", " + Clock(at);
    }

    /// <summary>
    /// A number to sort tasks by: due day first, then the time on that day. A day with no time sorts
    /// after the timed ones on it, and a task with no due date sorts as today with no time.
    /// </summary>
    public static double Rank(DeviceTask t, DateTimeOffset now) =>
        When(t, now) is var (day, time, at)
            ? day * 1441.0 + (time.Length > 0 ? at.ToLocalTime().TimeOfDay.TotalMinutes : 1440.0)
            : 1440.0;
}

