using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Belvafen.Agent.Core.Messages;
using Belvafen.Agent.Tray.Widget;

namespace Belvafen.Agent.Tray;

/// <summary>
/// The widget's behaviour. Every tab's question goes through here.
/// </summary>
public sealed partial class TrayModel : IDisposable
{
    // ---- Staff work -----------------------------------------------------

    void OpenWorkSheet(Sheet sheet, string likely)
    {
        Sheet = sheet;
        Reason = likely;
        ReasonNote = "";
        WorkMenuOpen = false;
        Raise();
        OpenRequested?.Invoke();
    }

    /// <summary>The today question currently on screen, if any.</summary>
    public WorkPrompt? Prompt => Sheet switch
    {
        Sheet.Break => WorkPrompt.Break,
        Sheet.Out => WorkPrompt.LogOut,
        _ => null,
    };

    public void PickReason(string reason) { Reason = reason; Raise(); }
    public void SetReasonNote(string note) => ReasonNote = note;

    /// <summary>
    /// Shown until the reason has everything it needs.
    /// </summary>
    public string? ReasonMissing => Prompt?.Missing(Reason, ReasonNote);

    public void ConfirmReason()
    {
        var prompt = Prompt;
        if (prompt is null || prompt.Missing(Reason, ReasonNote) is not null) return;
        // Copied before the sheet closes, because the break lambda runs later inside Transition.
        var reason = Reason; var note = ReasonNote;
        Sheet = Sheet.None;

        if (prompt == WorkPrompt.Break)
        {
            // A break is saved and logged at once and has no undo, unlike the end below.
            Transition((t, now) => t.ToggleBreak(now, reason, note), "break");
            return;
        }

        // An earlier end still waiting on its undo is written down before
        // this one is taken.
        CommitPendingEnd();

        var now = Now;
        // Snapshot the whole timer before ending the day, so the undo can put it back exactly,
        // rollover included.
        var backup = JsonSerializer.Serialize(Timer);
        // Roll over before ending, so an end taken after midnight closes today's record rather
        // than yesterday's.
        Timer.RollOverIfNewDay(now);
        // When the timer refuses to end, nothing is logged or held for undo; the sheet is already
        // closed.
        if (!Timer.End(now, reason, note)) { Raise(); return; }
        var hours = DayLog.HoursMinutes(Timer.LiveWorked(now));
        ShowSnack($"Day ended at {now.ToLocalTime():h:mm tt} · {hours} worked.",
            ("Undo", UndoEndDay));
        // The end is saved only in memory here. It reaches disk when CommitPendingEnd runs, on the
        // next transition or the next end, so undo only needs to restore the snapshot.
        _pendingEnd = (backup, now);
        Raise();
    }

    void UndoEndDay()
    {
        if (_pendingEnd is { } p &&
            JsonSerializer.Deserialize<WorkTimerState>(p.Json) is { } old)
        { Timer = old; _pendingEnd = null; }
        // The day is still open, so there's nothing logged to take back.
        Snack = null;
        Raise();
    }

    /// <summary>Write a day ended here in the day's own file. Safe to call twice.</summary>
    void CommitPendingEnd()
    {
        if (_pendingEnd is not { } end) return;
        // Cleared before saving, so a second call writes nothing, even if saving throws.
        _pendingEnd = null;
        _timerStore.Save(Timer);
        _timerStore.AppendLog("end", Timer, end.At);
        Log = DayLog.Read();
    }

    public void EndBreak()
        => Transition((t, now) => t.ToggleBreak(now, null, null), "resume");

    /// <summary>Every transition settles the old day first: break, end, resume.</summary>
    void Transition(Func<WorkTimerState, DateTimeOffset, bool> action, string logAction)
    {
        // A pending end must be on disk before a break or resume, or the log would show the new
        // action before the end that came first.
        CommitPendingEnd();
        var now = Now;
        Timer.RollOverIfNewDay(now);
        WorkMenuOpen = false;
        // Save and log happen only when the action reports a change, so a refused toggle leaves no
        // log line.
        if (action(Timer, now))
        {
            _timerStore.Save(Timer);
            _timerStore.AppendLog(logAction, Timer, now);
            Log = DayLog.Read();
        }
        Raise();
    }

    /// <summary>The number under the ring: how long this stretch has run.</summary>
    public TimeSpan Running => WorkSummary.Hero(Timer, Now);

    /// <summary>What the week and month totals read against.</summary>
    public TimeSpan Worked => Timer.LiveWorked(Now);

    /// <summary>
    /// The last five working days, today last.
    /// </summary>
    public IReadOnlyList<DayHours> Week => DayLog.LastWorkingDays(Log, Now, Worked, 5);

    // ---- Tasks ----------------------------------------------------------

    public MemberTask? Selected
    {
        get
        {
            if (SelTask is not int id) return null;
            return TaskList.FirstOrDefault(t => t.Id == id);
        }
    }

    /// <summary>
    /// "Open in tasks", from a toast or a link. The id always wins over
    /// whatever the last lane visit left behind.
    /// </summary>
    public void OpenTask(int id)
    {
        var target = TaskList.FirstOrDefault(t => t.Id == id);
        if (target is not null)
        {
            // The view and filter are reset only when the task is in the list; an unknown id still
            // opens the card and the tab.
            View = TaskBoard.ViewFor(target, Now);
            Filter = new TaskFilter();
        }
        OpenCard = id;
        ReadTask(id);
        Go(Tab.Tasks);
    }

    public void ToggleCard(int id)
    {
        // Pressing the open card again closes it, but either way the task is marked read.
        OpenCard = OpenCard == id ? null : id;
        ReadTask(id);
        Raise();
    }

    void ReadTask(int id)
    {
        // History entries link to a task by the string "task:" plus its id, so task 7 matches
        // "task:7".
        History.MarkRead(e => e.Go == "task:" + id);
        var t = TaskList.FirstOrDefault(x => x.Id == id);
        // Shared tasks keep their read state on the server side: their notes are marked read and
        // "seen" is sent. Own tasks just drop the new flag locally.
        if (t?.RemoteId is { } remote)
        {
            // The note store is rewritten only when there is an unread note for this task.
            if (Notes.Items.Any(i => i.TaskId == remote && !i.Read))
                Notes = _noteStore.MarkTaskRead(remote);
            if (t.IsNew) Act(t, "seen");
        }
        else if (t is not null && t.IsNew)
            Tasks.Save(t with { IsNew = false });
    }

    public void SetView(TaskView view)
    {
        View = view;
        Pop = TaskPop.None;
        RowMenu = null;
        OpenCard = null;
        Raise();
    }

    public void ToggleDoneToday()
    {
        ShowDoneToday = !ShowDoneToday;
        Raise();
    }

    public TaskPop Pop { get; private set; }

    public void ToggleCalendar()
    {
        RowMenu = null;
        if (Pop == TaskPop.Calendar) Pop = TaskPop.None;
        else
        {
            var day = Filter.Day ?? TaskBoard.Today(Now);
            CalendarMonth = new DateOnly(day.Year, day.Month, 1);
            Pop = TaskPop.Calendar;
        }
        Raise();
    }

    public void ShiftMonth(int months)
    {
        CalendarMonth = CalendarMonth.AddMonths(months);
        Raise();
    }

    public void PickDay(DateOnly? day)
    {
        Filter = Filter with { Day = day };
        View = TaskView.All;
        Pop = TaskPop.None;
        OpenCard = null;
        Raise();
    }

    public void PressDone()
    {
        RowMenu = null;
        // Pressing Done again while its status pop is open closes the pop, but it always lands on
        // the Done view.
        Pop = Pop == TaskPop.Status ? TaskPop.None : TaskPop.Status;
        if (View != TaskView.Done)
        {
            View = TaskView.Done;
            OpenCard = null;
        }
        Raise();
    }

    public void PickStatus(TaskStatusKey? status)
    {
        Filter = Filter with { Status = status };
        View = TaskView.Done;                    // so the pick is visible
        Pop = TaskPop.None;
        OpenCard = null;
        Raise();
    }

    public void ClosePop() { if (Pop != TaskPop.None) { Pop = TaskPop.None; Raise(); } }

    /// <summary>
    /// The full-screen view of one task: title, status, owner, dates, notes,
    /// and steps ticked off as you go.
    /// </summary>
    public int? DetailId { get; private set; }

    public MemberTask? Detail
    {
        get
        {
            if (DetailId is not int id) return null;
            return TaskList.FirstOrDefault(t => t.Id == id);
        }
    }

    public void OpenDetail(int id)
    {
        DetailId = id;
        Pop = TaskPop.None;
        CloseMenus();
        ReadTask(id);
        Raise();
    }

    public void CloseDetail()
    {
        if (DetailId is not null) { DetailId = null; Raise(); }
    }

    /// <summary>A page-level action that should land on the task's page.</summary>
    public void FromDetail(Action run)
    {
        // The detail closes before the action runs, so anything it opens shows on the task page
        // and not behind the detail.
        DetailId = null;
        run();
        Raise();
    }

    public void AskInChat(MemberTask t)
    {
        // Without chat, asking falls back to the ask sheet.
        if (!ChatOn) { AskAbout(t); return; }
        ReplyTo = new Quote("them", "Task: " + t.Title, "task:" + t.Id);
        Go(Tab.Chat);
        FocusRequested?.Invoke("composer");
    }

    // ---- The local edits -------------------------------------------------
    /// <summary>Opens the can't-do sheet for a task. Mirrors <see cref="AskAbout"/>.</summary>
    public void CantFor(MemberTask t)
    {
        SelTask = t.Id;
        TaskReason = "";
        Snack = null;
        Sheet = Sheet.Cant;
        Raise();
    }

    /// <summary>
    /// Puts a task off until tomorrow. Ticked work and someone else's stay
    /// put, and the snack offers an undo.
    /// </summary>
    public void MoveToTomorrow(MemberTask t)
    {
        // A task someone else owns, or one already ticked, is never moved.
        if (!t.Mine || TaskBoard.Ticked(t)) return;
        var before = t;
        // A task moved while offline is queued; one that was already queued stays queued.
        SaveOwn(MovedToTomorrow(t, Now) with { Queued = Offline || t.Queued });
        ShowSnack($"Moved to tomorrow: {t.Title}", ("Undo", () =>
        {
            // Undo reads the task fresh from the store, because it may have changed since the
            // move.
            var current = Tasks.LoadAll().FirstOrDefault(x => x.Id == before.Id);
            if (UndoMove(before, current) is { } restored) SaveOwn(restored);
            Snack = null;
            Raise();
        }));
    }

    /// <summary>
    /// The task as the undo should leave it, or null when there's nothing
    /// left to put back: the task is gone, deleted or ticked since.
    /// </summary>
    public static MemberTask? UndoMove(MemberTask before, MemberTask? current) =>
        current is { DeletedAt: null } c && !TaskBoard.Ticked(c)
            ? c with
            {
                Due = before.Due,
                DueKey = before.DueKey,
                DueDate = before.DueDate,
                DueOn = before.DueOn,
                DueAt = before.DueAt,
            }
            : null;

    /// <summary>
    /// The same task one day later: tomorrow's word and DueKey, DueDate clear,
    /// DueOn a day on, DueAt the same wall-clock time moved across too.
    /// </summary>
    public static MemberTask MovedToTomorrow(MemberTask t, DateTimeOffset now)
    {
        var tomorrow = TaskBoard.Today(now).AddDays(1);
        // The due time keeps its local wall-clock time on tomorrow's date. For example, due 09:30
        // today becomes 09:30 tomorrow local time, even across a daylight-saving change.
        var at = TaskBoard.When(t).At is { } due
            ? (DateTimeOffset?)new DateTimeOffset(
                tomorrow.ToDateTime(TimeOnly.FromDateTime(due.LocalDateTime), DateTimeKind.Local))
            : null;
        return t with
        {
            Due = "Tomorrow",
            DueKey = DueKey.Tomorrow,
            DueDate = null,
            DueOn = tomorrow,
            DueAt = at,
        };
    }

    OutboxReply? Change(MemberTask t, Func<MemberTask, MemberTask> fn,
        string? action = null, string? note = null)
    {
        OutboxReply? reply = null;
        // Shared tasks change only through an action sent to the server, and fn is ignored for
        // them. Without an action nothing is sent.
        if (t.RemoteId is not null)
        {
            if (action is not null) reply = Act(t, action, note);
        }
        else SaveOwn(fn(t) with { IsNew = false, Queued = Offline || t.Queued });
        History.MarkRead(e => e.Go == "task:" + t.Id);
        Sheet = Sheet.None;
        TaskReason = "";
        return reply;
    }

    /// <summary>The small end of the row does that task's own thing.</summary>
    public void QuickRun(MemberTask t)
    {
        if (TaskBoard.Quick(t) is not { } q) return;
        if (q.Primary) { DoneTask(t); return; }
        // A shared task waiting on confirmation is confirmed first; otherwise the quick button
        // starts it.
        if (t.RemoteId is not null && TaskBoard.NeedsConfirm(t)) ConfirmTask(t);
        else StartTask(t);
    }

    public void ConfirmTask(MemberTask t)
    {
        Change(t, x => x with { Status = MemberTaskStatus.Confirmed }, "accept");
        // Built here so "Start now" starts the confirmed copy and does not ask for confirmation
        // again.
        var confirmed = t with { Status = MemberTaskStatus.Confirmed, Confirm = false };
        ShowSnack($"Confirmed: {t.Title}",
            ("Start now", () => StartTask(confirmed)),
            ("OK", CloseSnack));
    }

    public void StartTask(MemberTask t)
    {
        Change(t, TaskBoard.Start, "start");
        FocusId = t.Id;
        Snack = null;
        Raise();
    }

    public void DoneTask(MemberTask t)
    {
        // A task held since its last tick, or already ticked, is left alone, so double clicks do
        // not send "done" twice.
        if (_holds.ContainsKey(t.Id) || TaskBoard.Ticked(t)) return;
        if (t.RemoteId is not null) Change(t, x => TaskBoard.MarkDone(x, Now), "done");
        else Change(t, x => TaskBoard.MarkDone(x, Now));
        // The hold records when the task was ticked and its status before that.
        _holds[t.Id] = (Now, TaskBoard.StatusOf(t));
        if (FocusId == t.Id) FocusId = null;
        var id = t.Id;
        var message = t.NeedsOk
            ? $"Sent to {OwnerFirst} to check: {t.Title}" : $"Done: {t.Title}";
        ShowSnack(message, ("Add a note", () => OpenNote(id)));
    }

    /// <summary>The tick asks before it completes; see <see cref="TaskBoard.TickActionOf"/>.</summary>
    public void ToggleTick(MemberTask t)
    {
        switch (TaskBoard.TickActionOf(t, Holding))
        {
            case TickAction.MarkDone:
                DoneTask(t); break;
            case TickAction.AddNote:
                OpenNote(t.Id); break;
        }
    }

    public void ToggleStep(MemberTask t, int index)
    {
        var next = TaskBoard.ToggleStep(t, index);
        // ToggleStep returns the same instance when nothing changed, such as an index it does not
        // accept.
        if (ReferenceEquals(next, t)) return;
        var updated = next with { Queued = Offline || t.Queued };
        if (t.RemoteId is not null)
        {
            // Steps are checklist_items and belong to the creator. Someone
            // working a shared task leaves a note instead.
            if (t.Status is MemberTaskStatus.New or MemberTaskStatus.Confirmed)
                Act(t, "start");
            // Only steps with a server id can be reported; the note carries the step and its new
            // ticked state.
            if (t.Steps[index].Id is { } stepId)
                Act(t, "note", null, stepId, !t.Steps[index].Done);
        }
        else SaveOwn(updated);
        // A step ticked is work done: the task is open now whatever it was.
        if (t.Status is MemberTaskStatus.New or MemberTaskStatus.Confirmed)
            FocusId = t.Id;
        // Offers to finish only when ticking filled the list and the task is neither finished nor
        // already in review.
        if (TaskBoard.AllStepsDone(updated) && !TaskBoard.Finished(updated)
            && updated.Status != MemberTaskStatus.Review)
        {
            ShowSnack($"All steps ticked. Mark “{t.Title}” done?",
                ("Mark done", () => DoneTask(updated)),
                ("Not yet", CloseSnack));
        }
        else Raise();
    }

    public void CarryOn(MemberTask t)
    {
        Change(t, TaskBoard.CarryOn, "start");
        FocusId = t.Id;
        Raise();
    }

    public void AskAbout(MemberTask t)
    {
        SelTask = t.Id;
        TaskReason = "";
        Snack = null;
        Sheet = Sheet.Ask;
        Raise();
    }

    public void PickTaskReason(string reason)
    {
        // Picking the same reason again clears it.
        TaskReason = TaskReason == reason ? "" : reason;
        Raise();
    }

    public void ToCant()
    {
        TaskReason = "";
        Sheet = Sheet.Cant;
        Raise();
    }

    public void BackToAsk()
    {
        TaskReason = "";
        Sheet = Sheet.Ask;
        Raise();
    }

    public void SendAsk(string note)
    {
        var t = Selected;
        if (t is null) return;
        var text = TaskBoard.Join(TaskReason, note);
        // Copied so the lambda uses the reason as it was when sent, since Change clears
        // TaskReason.
        var reason = TaskReason;
        Change(t, x => TaskBoard.Ask(x, reason, note), "help", text);
        // Own tasks have no server thread, so the owner hears about them through the chat outbox.
        if (t.RemoteId is null) SendTaskMessage("About “" + t.Title + "”: " + text);
        Raise();
    }

    public void SendCant(string note)
    {
        var t = Selected;
        if (t is null) return;
        var text = TaskBoard.Join(TaskReason, note);
        var reason = TaskReason;
        Change(t, x => TaskBoard.Cant(x, reason, note), "help", "Can’t do this: " + text);
        if (FocusId == t.Id) FocusId = null;
        if (t.RemoteId is null) SendTaskMessage("I can’t do “" + t.Title + "”: " + text);
        ShowSnack($"Sent to {OwnerFirst}. They’ll reply in Chat.",
            ("OK", CloseSnack));
    }

    void SendTaskMessage(string text)
    {
        // Sample tasks never write to the outbox.
        if (!Tasks.IsSample) TryAppendOutbox(text);
    }

    public void OpenNote(int id)
    {
        SelTask = id;
        Snack = null;
        Sheet = Sheet.Note;
        Raise();
    }

    public void SaveNote(string text)
    {
        var t = Selected;
        if (t is null || string.IsNullOrWhiteSpace(text)) return;
        // Shared notes are sent trimmed; own notes keep the text as typed.
        if (t.RemoteId is not null) Act(t, "note", text.Trim());
        else Tasks.Save(TaskBoard.AddNote(t, text));
        Sheet = Sheet.None;
        ShowSnack($"Note saved on “{t.Title}”.", ("OK", CloseSnack));
    }

    public void OpenNewTask(MemberTask? edit = null)
    {
        // Start from what the task already has, including its date, so you
        // can rename a task without surprising yourself with a new deadline.
        var keepDate = edit is null ? null : TaskBoard.When(edit).Item1;
        if (edit is null)
            Form = new NewTaskForm("", View == TaskView.Upcoming ? "tomorrow" : "today");
        else
            Form = new NewTaskForm(
                edit.Title,
                edit.DueDate is not null
                    ? "date"
                    : TaskBoard.KeyOf(edit, Now) switch
                    {
                        DueKey.Today => "today",
                        DueKey.Tomorrow => "tomorrow",
                        _ => keepDate is not null ? "date" : "later",
                    },
                edit.DueDate ?? keepDate,
                [.. edit.Steps.Select(s => s.Label)],
                edit.Id,
                TaskBoard.When(edit).At is { } due
                    ? TimeOnly.FromDateTime(due.LocalDateTime) : null);
        Snack = null;
        Sheet = Sheet.NewTask;
        Raise();
    }

    /// <summary>Typing into the new-task form, without repainting under it.</summary>
    public void SetFormQuiet(NewTaskForm form) => Form = form;

    /// <summary>Clicking something on the form, which must show.</summary>
    public void SetForm(NewTaskForm form)
    {
        Form = form;
        Raise();
    }
}
