/*
 * Builds the list of tasks the tray widget shows and drives the task detail panel. TaskItems
 * merges tasks from the local store with remote device tasks. Owned tasks always come from the
 * local store. Non-owned local samples appear only while remote mode is off; while it is on,
 * remote tasks overlaid with the pending `_actions` are listed instead. Chips, the quick query and
 * TeamTaskEngine buckets and ranks turn this list into sections and one focus item. Panel methods
 * set shared state (PanelTab, PanelCard, PanelMenu) and then call Raise. Actions on non-owned
 * tasks go to the outbox through ActRemote and are kept in `_actions`, so later overlays already
 * include them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Belvafen.Agent.Core;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Ipc;
using Belvafen.Agent.Core.Messages;
using Belvafen.Agent.Core.Tasks;
using Belvafen.Agent.Tray.Widget;

namespace Belvafen.Agent.Tray;

public sealed partial class TrayModel : IDisposable
{
    /// <summary>Every task the widget tabs show, normalised.</summary>
    public IReadOnlyList<TaskItem> TaskItems
    {
        get
        {
            // Copies this model's MeId into OwnerTasks before the loop and the overlay below read
            // from OwnerTasks.
            OwnerTasks.MeId = MeId;
            List<TaskItem> list = [];
            foreach (MemberTask t in Tasks.Load())
            {
                // Owned tasks are listed in both modes; the Local field carries the stored task so
                // owned-task actions can edit it.
                if (t.Mine)
                {
                    DeviceTask d = OwnToDevice(t);
                    list.Add(new TaskItem(t.Id, d, Ctx(d, own: true), t));
                }
                else if (!RemoteOn)
                {
                    // Deleted samples are skipped, but owned tasks are not filtered on DeletedAt
                    // here.
                    if (!t.DeletedAt.HasValue)
                    {
                        DeviceTask d = SampleToDevice(t);
                        list.Add(new TaskItem(t.Id, d, Ctx(d, own: false), t));
                    }
                }
            }
            if (RemoteOn)
            {
                // A null remote list counts as empty. Overlaying `_actions` makes ticks or starts
                // that are still queued show up at once.
                foreach (DeviceTask t in OwnerTasks.Overlay(
                             _remote.Tasks ?? Array.Empty<DeviceTask>(), _actions))
                {
                    // The key comes from OwnerTasks.IdOf, and Local is null, so owned-only paths
                    // such as OwnMenu ignore these items.
                    list.Add(new TaskItem(OwnerTasks.IdOf(t.Id), t, Ctx(t, own: false), null));
                }
            }
            return list;
        }
    }

    /// <summary>
    /// Rebuilds the whole TaskItems list on every call and returns the first item with a matching
    /// key, or null.
    /// </summary>
    public TaskItem? Item(int key) => TaskItems.FirstOrDefault(i => i.Key == key);

    public TaskItem? ItemByRemote(long remoteId) =>
        TaskItems.FirstOrDefault(i => i.RemoteId == remoteId);

    /// <summary>An owned task -> the device wire shape, with its activity lines.</summary>
    public static DeviceTask OwnToDevice(MemberTask t)
    {
        (DateOnly? date, DateTimeOffset? when) w = TaskBoard.When(t);
        // An exact time wins. A date-only due becomes 00:00 on that date at the offset local time
        // has on that date, so a daylight-saving change between now and then is respected.
        DateTimeOffset? due = w.when
            ?? (w.date is { } d ? new DateTimeOffset(d.ToDateTime(TimeOnly.MinValue), TimeZoneInfo.Local.GetUtcOffset(d.ToDateTime(TimeOnly.MinValue))) : null);
        // Owned tasks collapse to three statuses: cancelled, approved once TaskBoard counts them
        // as ticked, otherwise progress.
        string status = t.Status == MemberTaskStatus.Cancelled ? "cancelled"
            : TaskBoard.Ticked(t) ? "approved" : "progress";
        // Steps are numbered from 1 in list order, and each activity line becomes a member note.
        return new DeviceTask(
            Id: t.Id, Title: t.Title, Note: t.Details, DueAt: due,
            Priority: t.High ? "high" : "normal",
            Steps: [.. t.Steps.Select((s, i) => new DeviceTaskStep(i + 1, s.Label, s.Done))],
            Status: status, HelpNote: "",
            CreatedAt: t.SentAt, UpdatedAt: null, StatusChangedAt: null,
            Activity: [.. t.Activity.Select(a => new DeviceTaskActivity(a.At, "member", "note", a.Text, null, null))]);
    }

    /// <summary>A member sample -> the device wire shape with statuses translated.</summary>
    private static DeviceTask SampleToDevice(MemberTask t)
    {
        (DateOnly? date, DateTimeOffset? when) w = TaskBoard.When(t);
        DateTimeOffset? due = w.when
            ?? (w.date is { } d ? new DateTimeOffset(d.ToDateTime(TimeOnly.MinValue), TimeZoneInfo.Local.GetUtcOffset(d.ToDateTime(TimeOnly.MinValue))) : null);
        // New splits on IsNew into sent or seen. Review and Done both show as review, and any
        // status not listed falls to cancelled.
        string status = t.Status switch
        {
            MemberTaskStatus.New => t.IsNew ? "sent" : "seen",
            MemberTaskStatus.Confirmed => "seen",
            MemberTaskStatus.Progress => "progress",
            MemberTaskStatus.Help => "help",
            MemberTaskStatus.Cant => "cantdo",
            MemberTaskStatus.Review or MemberTaskStatus.Done => "review",
            MemberTaskStatus.Approved => "approved",
            _ => "cancelled"
        };
        return new DeviceTask(
            Id: t.Id, Title: t.Title, Note: t.Details, DueAt: due,
            Priority: t.High ? "high" : "normal",
            Steps: [.. t.Steps.Select((s, i) => new DeviceTaskStep(i + 1, s.Label, s.Done))],
            Status: status, HelpNote: "",
            CreatedAt: t.SentAt, UpdatedAt: null, StatusChangedAt: null);
    }

    /// <summary>The widget's current section chip.</summary>
    public TaskChip Chip { get; private set; } = TaskChip.All;

    /// <summary>
    /// Raises even when the chip is unchanged, unlike SetTaskQuery.
    /// </summary>
    public void SetChip(TaskChip chip)
    {
        Chip = chip;
        Raise();
    }

    /// <summary>The quick filter on tasks.</summary>
    public void SetTaskQuery(string q)
    {
        // Skips the notification when the query text is identical.
        if (q == TaskQuery) return;
        TaskQuery = q;
        Raise();
    }

    /// <summary>Whether <paramref name="i"/> belongs on <paramref name="chip"/>.</summary>
    public static bool InChip(TaskItem i, TaskChip chip, DateTimeOffset now)
    {
        // The Done chip holds only Done-bucket tasks, and every other chip excludes them. Today
        // takes day <= 0, so a task two days overdue (day -2) shows on Today, while day 1 shows on
        // Upcoming. All takes every task that is not done.
        TaskBucket b = TeamTaskEngine.Bucket(i.Task, i.Ctx);
        if (chip == TaskChip.Done) return b == TaskBucket.Done;
        if (b == TaskBucket.Done) return false;
        int day = TeamTaskEngine.DayOf(i.Task, now);
        return chip switch
        {
            TaskChip.Today => day <= 0,
            TaskChip.Upcoming => day > 0,
            _ => true
        };
    }

    /// <summary>How many tasks sit on <paramref name="chip"/>.</summary>
    public int ChipCount(TaskChip chip) => TaskItems.Count(i => InChip(i, chip, Now));

    /// <summary>Titled buckets with the quick filter applied; the Done chip is one closed bucket.</summary>
    public IReadOnlyList<(string title, string hint, IReadOnlyList<TaskItem> list)> TaskSections
    {
        get
        {
            // Captures the time once so filtering and ranking agree on the same instant.
            DateTimeOffset now = Now;
            string q = TaskQuery.Trim();
            // An empty trimmed query matches everything; otherwise the title must contain it,
            // ignoring case in the current culture. Key breaks ties in Rank so the order is
            // stable.
            List<TaskItem> sorted = TaskItems
                .Where(i => InChip(i, Chip, now)
                            && (q.Length == 0 || i.Task.Title.Contains(q, StringComparison.CurrentCultureIgnoreCase)))
                .OrderBy(i => TeamTaskEngine.Rank(i.Task, now))
                .ThenBy(i => i.Key)
                .ToList();
            (TaskBucket Bucket, string Title, string Hint)[] order = Chip == TaskChip.Done
                ? [(TaskBucket.Done, "Done", OwnerFirstStart + " gave the OK")]
                : [(TaskBucket.Needs, "Needs you", "Your turn, new, or sent back"),
                   (TaskBucket.Wait, "Waiting", "On a teammate or on " + OwnerFirst)];
            // Sections follow the order array and empty buckets are dropped. An item whose bucket
            // is not in that array appears in no section.
            List<(string title, string hint, IReadOnlyList<TaskItem> list)> secs = [];
            foreach ((TaskBucket bucket, string title, string hint) in order)
            {
                List<TaskItem> part = sorted.Where(i => TeamTaskEngine.Bucket(i.Task, i.Ctx) == bucket).ToList();
                if (part.Count > 0) secs.Add((title, hint, part));
            }
            return secs;
        }
    }

    /// <summary>Open tasks that are between you and the next click — the top of the queue.</summary>
    public IReadOnlyList<TaskItem> NeedsYouTasks
    {
        get
        {
            // Owned tasks are excluded, so only tasks shared with you can head the queue.
            return [.. TaskItems
                .Where(i => !i.Own && TeamTaskEngine.Bucket(i.Task, i.Ctx) == TaskBucket.Needs)
                .OrderBy(i => TeamTaskEngine.Rank(i.Task, Now)).ThenBy(i => i.Key)];
        }
    }

    /// <summary>
    /// The one open task to do next, or null: a step to tick first, then one
    /// to start again, then one in progress, then the top of the queue.
    /// </summary>
    public TaskItem? FocusItem
    {
        get
        {
            // Because NeedsYouTasks drops owned tasks, an owned task is never the focus.
            IReadOnlyList<TaskItem> open = NeedsYouTasks;
            // Priority follows the order of the fallbacks; the text prefixes must match what BindLabel
            // returns, or that tier is silently skipped.
            return open.FirstOrDefault(i => BindLabel(i).StartsWith("Tick", StringComparison.Ordinal))
                   ?? open.FirstOrDefault(i => BindLabel(i).StartsWith("Start again", StringComparison.Ordinal))
                   ?? open.FirstOrDefault(i => TeamTaskEngine.StatusOf(i.Task) == "progress")
                   ?? open.FirstOrDefault();
        }
    }

    /// <summary>The report an open panel is collecting text for.</summary>
    public string? PanelCard { get; private set; }
    /// <summary>
    /// Whether the panel's menu is open; OpenPanel, SetPanelTab, StartPanelCard and OwnMenu all
    /// close it.
    /// </summary>
    public bool PanelMenu { get; private set; }

    /// <summary>The task the open panel is showing, or null when it is closed.</summary>
    public TaskItem? PanelItem => DetailId is { } k ? Item(k) : null;

    /// <summary>
    /// Leaves the current tab alone only when it is Tasks or Chat; otherwise it switches to Tasks
    /// and clears Push. It then resets the card and menu before opening the detail.
    /// </summary>
    public void OpenPanel(int key, string tab = "overview")
    {
        if (Tab is not (Tab.Tasks or Tab.Chat)) { Tab = Tab.Tasks; Push = Push.None; }
        PanelTab = tab;
        PanelCard = null;
        PanelMenu = false;
        OpenDetail(key);
        TaskItem? item = Item(key);
        // Opening a shared task that is still sent counts as reading it, so a seen action is
        // queued.
        if (item is not null && !item.Own && TeamTaskEngine.StatusOf(item.Task) == "sent")
            ActRemote(item, "seen");
        if (tab == "chat") RefreshChatAsync();
    }

    /// <summary>Open a task from a list row on the section its bucket lives on.</summary>
    public void OpenTaskPanel(int key)
    {
        // Picks the chip on which this task's bucket is visible: Done for finished tasks,
        // otherwise All.
        TaskItem? item = Item(key);
        if (item is not null)
            Chip = TeamTaskEngine.Bucket(item.Task, item.Ctx) == TaskBucket.Done
                ? TaskChip.Done : TaskChip.All;
        Go(Tab.Tasks);
        OpenPanel(key);
    }

    public void SetPanelTab(string tab)
    {
        // Changing tab closes the menu; the chat tab also starts a chat refresh.
        PanelTab = tab;
        PanelMenu = false;
        Raise();
        if (tab == "chat") RefreshChatAsync();
    }

    public void TogglePanelMenu()
    {
        // Flips the menu open or closed and notifies.
        PanelMenu = !PanelMenu;
        Raise();
    }

    /// <summary>Start a report on the open task; <c>null</c> closes the card.</summary>
    public void StartPanelCard(string? kind)
    {
        // A non-null kind forces the overview tab, where the card is shown.
        PanelCard = kind;
        PanelMenu = false;
        if (kind is not null) PanelTab = "overview";
        Raise();
    }

    /// <summary>Send the report the card is collecting about the open task.</summary>
    public void SubmitPanelCard(TaskItem item, string text)
    {
        // Blank text becomes "No reason given". A card kind other than help or cantdo sends
        // nothing but still closes.
        string reason = string.IsNullOrWhiteSpace(text) ? "No reason given" : text.Trim();
        if (PanelCard == "help")
        {
            ActRemote(item, "help", note: reason);
            ShowSnack($"Asked {OwnerFirst}. The answer lands in the task chat.",
                ("OK", CloseSnack));
        }
        else if (PanelCard == "cantdo")
        {
            ActRemote(item, "cantdo", note: reason);
            ShowSnack($"Told {OwnerFirst} you can’t do it.", ("OK", CloseSnack));
        }
        PanelCard = null;
        Raise();
    }

    /// <summary>The panel's one action — the verb depends on what you are doing.</summary>
    public void RunTaskAct(TaskItem item, string act)
    {
        // "tick:3" ticks step index 3. NumberStyles.None rejects signs and spaces, so "tick:-1"
        // falls through to the verbs below and matches none.
        if (act.StartsWith("tick:", StringComparison.Ordinal)
            && int.TryParse(act[5..], NumberStyles.None, CultureInfo.InvariantCulture, out int idx))
        {
            TickStep(item, idx);
            return;
        }
        // Owned tasks accept only finish; any other verb returns here without Raise.
        if (item.Own && item.Local is { } own)
        {
            if (act == "finish") DoneTask(own);
            return;
        }
        switch (act)
        {
            case "start":
                // The hand-over message is shown only for a team task with at least one other
                // person. Each name is cut to its first word.
                bool team = TeamTaskEngine.IsAny(item.Task) && TeamTaskEngine.Team(item.Task, item.Ctx);
                List<string> others = TeamTaskEngine.People(item.Task, item.Ctx)
                    .Where(p => p.MemberId != TeamTaskEngine.Me(item.Task, item.Ctx))
                    .Select(p => p.Name.Split(' ')[0]).ToList();
                ActRemote(item, "start");
                if (team && others.Count > 0)
                    ShowSnack("It’s yours. " + TeamTaskEngine.List(others) + " no longer see it.",
                        ("OK", CloseSnack));
                break;
            case "finish":
                // Team tasks report only your part as done; solo tasks name the owner as the next
                // to approve.
                ActRemote(item, "finish");
                ShowSnack(TeamTaskEngine.Team(item.Task, item.Ctx)
                    ? "Your part is done." : $"Done. {OwnerFirstStart} gives the OK next.",
                    ("OK", CloseSnack));
                break;
        }
        Raise();
    }

    /// <summary>One software-steps tick: local optimistic, remote one durable action.</summary>
    public void TickStep(TaskItem item, int index)
    {
        // An index outside the current step rows is ignored.
        IReadOnlyList<StepRow> steps = TeamTaskEngine.StepRows(item.Task, item.Ctx);
        if (index < 0 || index >= steps.Count) return;
        StepRow st = steps[index];
        // A locked step explains why: its Lock text plus a full stop, or whose step it is when
        // Lock is empty.
        if (!st.CanTick)
        {
            ShowSnack(st.Lock.Length > 0 ? st.Lock + "." : TeamTaskEngine.WhoseStep(st),
                ("OK", CloseSnack));
            return;
        }
        if (item.Own && item.Local is { } mine)
        {
            // ToggleStep returns the same instance when nothing changed, which ends the tick.
            // Queued stays set if it already was or if the device is offline now.
            MemberTask next = TaskBoard.ToggleStep(mine, index);
            if (ReferenceEquals(next, mine)) return;
            SaveOwn(next with { Queued = Offline || mine.Queued });
            // Ticking the last step finishes the task through DoneTask instead of only notifying.
            if (TaskBoard.AllStepsDone(next)) DoneTask(next);
            else Raise();
            return;
        }
        // After queuing the tick, this task is overlaid with its own pending actions to see
        // whether the tick moved it to review.
        ActRemote(item, "tick", stepId: st.Id);
        DeviceTask? fresh = OwnerTasks
            .Overlay(new[] { item.Task }, _actions.Where(a => a.TaskId == item.Task.Id)).FirstOrDefault();
        if (fresh is not null && TeamTaskEngine.StatusOf(fresh) == "review")
            ShowSnack("All done. Waiting for " + OwnerFirst + "’s OK.", ("OK", CloseSnack));
        Raise();
    }

    private void ActRemote(TaskItem item, string action, string? note = null, long? stepId = null)
    {
        // Items without a remote id are skipped.
        if (item.RemoteId is not { } id) return;
        (string backendAction, string backendNote, long? backendStepId, bool? stepDone) =
            TaskActions.ForBackend(action, note, stepId, TeamTaskEngine.IsTeamShape(item.Task));
        // The outbox append runs first, so if it throws, neither `_actions` nor PendingInOutbox
        // records the action and the exception is dropped.
        try
        {
            _actions.Add(_outbox.AppendTaskAction(id, backendAction, backendNote, backendStepId, stepDone));
            PendingInOutbox.Add(id);
        }
        catch (Exception) { }
    }

    /// <summary>An own task's card menu action: Tomorrow / Edit / Delete.</summary>
    public void OwnMenu(TaskItem item, string what)
    {
        // The menu closes even when the item has no local task; such items return before Raise.
        PanelMenu = false;
        if (item.Local is not { } t) return;
        // Each known action closes the detail first. An unknown value only notifies.
        switch (what)
        {
            case "tomorrow":
                CloseDetail();
                MoveToTomorrow(t);
                break;
            case "edit":
                CloseDetail();
                OpenNewTask(t);
                break;
            case "delete":
                CloseDetail();
                DeleteOwn(t);
                break;
        }
        Raise();
    }
}
