using Belvafen.Agent.Core.Backend;

namespace Belvafen.Agent.Core.Tasks;

public static partial class TeamTaskEngine
{
    /// <summary>
    /// The sentence said about a task, and what it offers to do about it: what is happening right now for
    /// the person this device is for, and the one next move they can press. No button means it waits on
    /// someone else.
    /// </summary>
    public static Happening Happen(DeviceTask t, TaskContext c)
    {
        var status = StatusOf(t);
        var sub = new List<string>();
        Happening Say(TaskTone tone, string text, string brief = "", TaskButton? button = null) =>
            new(tone, text, brief, sub, button is null ? [] : [button]);

        if (status == "cancelled") return Say(TaskTone.Grey, c.Own ? "Cancelled." : c.BossStart + " cancelled this task.");
        if (status == "approved")
        {
            // A repeating task comes back; the day it does is all there is left to say.
            if (!string.IsNullOrWhiteSpace(t.NextOn)) sub.Add("Comes back " + NextOn(t.NextOn));
            return Say(TaskTone.Ok, c.Own ? "Done." : c.BossStart + " gave the OK.");
        }
        if (status == "review")
            return Say(TaskTone.Ok, (Team(t, c) ? "Everyone is done." : "Done.") + " Waiting for " + c.Boss + "’s OK.",
                "Waiting for " + c.Boss + "’s OK");
        if (Reopened(t, c))
        {
            if (!string.IsNullOrWhiteSpace(t.ReopenNote)) sub.Add(Quote(t.ReopenNote));
            return Say(TaskTone.Red, c.BossStart + " sent it back.", "", new TaskButton("Start again", "start", true));
        }
        if (!c.Own && status is "sent" or "seen")
            return IsAny(t) && Team(t, c)
                ? Say(TaskTone.Neutral, $"New for {c.GroupName ?? "your team"}. The first to start takes it.", "", new TaskButton("Start", "start", true))
                : Say(TaskTone.Neutral, "New from " + c.Boss + ". Start when you’re ready.", "New from " + c.Boss, new TaskButton("Start", "start", true));

        var (tone, text, brief, button) = Work(t, c);
        if (status is "help" or "cantdo")
        {
            var who = Who(t, c, status);
            var note = status == "help" ? t.HelpNote : t.CantdoNote;
            if (!string.IsNullOrWhiteSpace(note)) sub.Add(Quote(note));
            if (who == Me(t, c))
            {
                // Yours: nothing to press until the answer comes.
                sub.Add("The answer lands in the task chat.");
                return Say(TaskTone.Red, status == "help" ? "You asked " + c.Boss + " for help." : "You told " + c.Boss + " you can’t do it.");
            }
            // A teammate's trouble is said first; your own next move still stands under it.
            sub.Add(text);
            return Say(TaskTone.Red, FirstOf(t, who, c) + (status == "help" ? " asked " + c.Boss + " for help." : " can’t do it."), "", button);
        }
        return Say(tone, text, brief, button);
    }

    /// <summary>
    /// Your next move on a task under way: the first step you may tick, else the step you wait for, else
    /// marking it (or your part) done, else who it now waits on.
    /// </summary>
    static (TaskTone Tone, string Text, string Short, TaskButton? Button) Work(DeviceTask t, TaskContext c)
    {
        if (StepRows(t, c).FirstOrDefault(r => r.CanTick) is { } row)
            return (TaskTone.Work, "Your turn: " + Quote(row.Title), "", new TaskButton("Tick step " + (row.Index + 1), "tick:" + row.Index, true));

        var steps = t.Steps ?? [];
        var (_, _, cur) = Steps(t);
        // A step of yours that can't be ticked is locked behind the current one, which is someone else's.
        if (steps.Any(s => !s.Done && IsMine(t, s, c)))
            return (TaskTone.Neutral, $"Waiting for {FirstOf(t, steps[cur].OwnerId, c)} to do step {cur + 1}.", "", null);

        var rows = PeopleRows(t, c);
        var you = rows.FirstOrDefault(p => p.IsMe);
        var team = Team(t, c);
        if (you != null && (!team || you.Word != "Done"))
            return (TaskTone.Work, team ? "Mark your part done when it’s finished." : "Mark it done when it’s finished.", "",
                new TaskButton("Mark done", "finish", true));

        var left = rows.Where(p => !p.IsMe && p.Word != "Done").Select(p => First(p.Name)).ToList();
        var wait = "Waiting for " + (left.Count > 0 ? List(left) : c.Boss + "’s OK");
        return (you != null ? TaskTone.Ok : TaskTone.Neutral, (you != null ? "Your part is done. " : "") + wait + ".", wait, null);
    }
}
