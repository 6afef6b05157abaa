using System.Runtime.CompilerServices;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Ipc;
using Belvafen.Agent.Core.Messages;
using Belvafen.Agent.Core.Work;
using Belvafen.Agent.Tray.Resources;
using Belvafen.Agent.Tray.Widget;

namespace Belvafen.Agent.Tray;

public sealed partial class TrayModel : IDisposable
{
    /// <summary>
    /// The outbox is read first so that PendingInOutbox and _actions reflect queued actions even
    /// when no fetch happens. For example, outbox actions for tasks 4 and 9 make PendingInOutbox
    /// [4, 9].
    /// </summary>
    private async Task RefreshTasksAsync()
    {
        var outbox = SafePendingActions();
        PendingInOutbox = [.. outbox.Where(a => a.TaskId is { }).Select(a => a.TaskId!.Value)];
        foreach (var action in outbox.Where(Undelivered)) _actions.Add(action);

        // With no tasks version, the cache is dropped only when Status exists. A null Status
        // leaves the last cache in place.
        if (Status?.TasksVersion is not { } version)
        {
            if (Status is not null) { _remote = null; _remoteVersion = null; }
            return;
        }

        // The version is unchanged and a cache exists, so nothing is fetched, but queued actions
        // are still retired against the cached tasks.
        if (version == _remoteVersion && _remote is not null)
        {
            RetireActions(outbox);
            return;
        }

        var reply = await AgentPipeClient.GetTasksAsync(TimeSpan.FromSeconds(3));
        // A failed pipe call leaves the old cache and version in place, so the next refresh sees
        // the version still differs and tries again.
        if (reply is null) return;
        _remote = reply;
        _remoteVersion = reply.Version;
        RetireActions(outbox);

        // New-task notices are only raised when the reply reports the backend "on".
        if (reply.Backend == "on") AnnounceTaskChanges(reply.Tasks ?? []);
    }

    private void RetireActions(IReadOnlyList<OutboxReply> outbox)
    {
        // The ids still in the outbox, as an ordinal set, are passed with the remote snapshot to
        // OwnerTasks.Retire, and the result replaces _actions.
        var queued = outbox.Select(a => a.Id).ToHashSet(StringComparer.Ordinal);
        _actions = [.. OwnerTasks.Retire(_actions, queued, _remote)];
    }

    private void AnnounceTaskChanges(IReadOnlyList<DeviceTask> tasks)
    {
        // Notices only appear in the Welcome and App stages; otherwise nothing is diffed or saved.
        if (Stage is not (Stage.Welcome or Stage.App)) return;

        var (notices, seen) = TaskNotices.Diff(_taskSeen.Load(), tasks, OwnerFirst, Now);
        // The new seen state is saved before any notice is shown.
        _taskSeen.Save(seen);

        foreach (var n in notices)
        {
            // A notice whose key is already in local history is not shown a second time.
            if (History.Local.Any(e => e.Key == n.Key)) continue;
            Notify(n.Title, n.Body, n.Go, "Open", n.Key);
        }
    }


    private IReadOnlyList<OutboxReply> SafePendingActions()
    {
        // A failed outbox read yields an empty list, so refreshing carries on as though nothing
        // were queued.
        try { return _outbox.PendingTaskActions(); }
        catch (Exception) { return []; }
    }

    private OutboxReply? Act(MemberTask t, string action,
        string? note = null, long? stepId = null, bool? stepDone = null)
    {
        // A task without a RemoteId cannot be queued and yields null, as does any failure to
        // append.
        if (t.RemoteId is not { } remote) return null;
        try
        {
            var queued = _outbox.AppendTaskAction(remote, action, note, stepId, stepDone);
            _actions.Add(queued);
            // Marked pending at once; the next refresh rebuilds PendingInOutbox from the outbox.
            PendingInOutbox.Add(remote);
            return queued;
        }
        catch (Exception) { return null; }
    }

    private async Task RefreshTodosAsync()
    {
        if (Tasks.IsSample || Status is null) return;


        if (Status.TodosVersion is not { } version)
        {
            _todos = null;
            _todosVersion = null;
            return;
        }

        if (version != _todosVersion || _todos is null)
        {
            var reply = await AgentPipeClient.GetTodosAsync(TimeSpan.FromSeconds(3));
            if (reply is null) return;
            if (reply.Backend == "on" && _todos?.Backend != "on") _handed.Clear();

            _todos = reply;
            _todosVersion = reply.Version;
            if (reply.Backend == "on")
            {
                var tasks = Tasks.LoadAll();
                var keep = OwnTodos.Unsent(tasks, _handed, reply.MemberId)
                    .Select(t => t.ClientId!).Concat(PendingTodoIds())
                    .ToHashSet(StringComparer.Ordinal);
                var merged = OwnTodos.Merge(tasks, reply.Todos ?? [], reply.MemberId,
                    Now, keep);
                // The store is only rewritten when the merge changed the list.
                if (!merged.SequenceEqual(tasks)) Tasks.ReplaceAll(merged);
            }
        }

        if (_todos.Backend != "on") return;
        foreach (var t in OwnTodos.Unsent(Tasks.LoadAll(), _handed, _todos.MemberId))
            QueueTodo(t);
    }

    private void SaveOwn(MemberTask t)
    {
        // Tasks without a ClientId are saved directly; an own task also has Queued cleared.
        if (t.ClientId is null)
        {
            Tasks.Save(t.Mine ? t with { Queued = false } : t);
            return;
        }
        var seen = Tasks.LoadAll().FirstOrDefault(x => x.Id == t.Id)?.UpdatedAt;
        // The stamp starts from the later of the stored and the passed UpdatedAt. For example,
        // stored 10:05 and passed 10:00 gives 10:05. A comparison with null is false, so a null
        // stored value falls back to t.UpdatedAt, and a null t.UpdatedAt falls back to the stored
        // one.
        var stamped = t with { UpdatedAt = OwnTodos.Stamp(Now, seen > t.UpdatedAt ? seen : t.UpdatedAt ?? seen) };
        stamped.Queued = Offline;
        Tasks.Save(stamped);
        QueueTodo(stamped);
    }

    private IEnumerable<string> PendingTodoIds()
    {
        try
        {
            List<string> ids = [];
            ids.AddRange(_outbox.PendingTodos().Select(i => i.TodoId).OfType<string>());
            return ids;
        }
        catch (Exception) { return []; }
    }

    private void QueueTodo(MemberTask t)
    {
        if (!TodoSharingOn || t.ClientId is null || t.UpdatedAt is not { } seen
            || t.SyncedFor is { } owner && owner != _todos?.MemberId) return;
        try { if (_outbox.ReplaceTodo(OwnTodos.ToWire(t)) is not null) _handed[t.ClientId] = seen; }
        catch (Exception) { }
    }

    // ---- navigation ---------------------------------------------------
    //
    // Tab, push and sheet are three different things. A tab marks where the
    // employee is; a push is a journey that keeps the tab and adds a header
    // and a back arrow; a sheet is a dialogue above the whole app. Keeping
    // the three separate is what gives every screen one correct path back.
    public void Go(Tab tab)
    {
        // Switching tab resets everything above it: push, sheet, detail panel, popover and menus.
        Tab = tab;
        Push = Push.None;
        Sheet = Sheet.None;
        DetailId = null;
        Pop = TaskPop.None;
        WorkMenuOpen = false;
        CloseMenus();
        // Entering Chat clears the open conversation, team reply and report. Without team chat,
        // entering Chat counts as reading it.
        if (tab == Tab.Chat) { ChatOpen = null; TeamReplyTo = null; Report = null; if (!TeamChatOn) ReadChat(); }
        Raise();
    }

    public void Open(Push push)
    {
        // Unlike Go, Open keeps the tab and the detail panel.
        Push = push;
        Sheet = Sheet.None;
        WorkMenuOpen = false;
        CloseMenus();
        if (push == Push.Privacy) { PrivacyTab = "pc"; ConfirmWithdraw = false; }
        Raise();
    }

    public void Back()
    {
        // In team chat with a conversation open and no push, back returns to the conversation list
        // instead of clearing the push.
        if (Push == Push.None && Tab == Tab.Chat && ChatOpen is not null && TeamChatOn)
        { BackToChatList(); return; }
        Push = Push.None;
        Sheet = Sheet.None;
        Raise();
    }

    public void SetWorkMenu(bool open) { WorkMenuOpen = open; Raise(); }


    // Closes the innermost thing the model has open. Returns whether the
    // model had something of its own open.
    public bool Escape()
    {
        // Each branch closes one thing and returns, innermost first. With a sheet and a detail
        // panel both open, the first Escape closes the sheet and the second closes the detail.
        if (WorkMenuOpen) { SetWorkMenu(false); return true; }
        if (MenuOpen) { CloseMenus(); Raise(); return true; }
        if (Sheet != Sheet.None) { CloseSheet(); return true; }
        if (Report is not null) { CloseReport(); return true; }
        if (DeleteAsk is not null) { CancelDelete(); return true; }
        if (ConvMenu is not null) { ToggleConvMenu(null); return true; }
        // A panel menu or card closes before the detail panel itself does.
        if (DetailId is not null && (PanelMenu || PanelCard is not null))
        { PanelMenu = false; PanelCard = null; Raise(); return true; }
        if (DetailId is not null) { CloseDetail(); return true; }
        if (Pop != TaskPop.None) { ClosePop(); return true; }
        // Chat reply, edit and team-reply states only count on the Chat tab with no push over it.
        if (ReplyTo is not null && Tab == Tab.Chat && Push == Push.None)
        { CancelReply(); return true; }
        if (TeamEditing is not null && Tab == Tab.Chat && Push == Push.None)
        { CancelEdit(); return true; }
        if (TeamReplyTo is not null && Tab == Tab.Chat && Push == Push.None)
        { CancelTeamReply(); return true; }
        if (Push == Push.None && Tab == Tab.Chat && ChatOpen is not null && TeamChatOn)
        { BackToChatList(); return true; }
        if (Push != Push.None) { Back(); return true; }
        return false;
    }

    public bool ChatMenuOpen { get; private set; }
    public bool QuickOpen { get; private set; }
    public bool EmojiOpen { get; private set; }
    public string? QuickNote { get; private set; }
    public int? RowMenu { get; private set; }

    /// <summary>
    /// Does not Raise; callers raise after setting their own state.
    /// </summary>
    private void CloseMenus() { ChatMenuOpen = QuickOpen = EmojiOpen = false; QuickNote = null; RowMenu = null; }

    /// <summary>
    /// The old state is read before everything is closed, so these menus are mutually exclusive:
    /// opening one closes the others, and pressing the same one again closes it.
    /// </summary>
    public void ToggleChatMenu() { var open = !ChatMenuOpen; CloseMenus(); ChatMenuOpen = open; Raise(); }
    public void ToggleQuick() { var open = !QuickOpen; CloseMenus(); QuickOpen = open; Raise(); }
    public void ToggleEmoji() { var open = !EmojiOpen; CloseMenus(); EmojiOpen = open; Raise(); }
    /// <summary>
    /// Raises only when something was actually open.
    /// </summary>
    public void CloseMenu() { if (!MenuOpen) return; CloseMenus(); Raise(); }

    public IReadOnlyList<string> QuickFavourites => QuickReplies.Favourites(Settings);

    public void StarQuick(string reply)
    {
        var list = QuickReplies.Toggle(QuickFavourites, reply, out var warned);
        QuickNote = warned;
        // When Toggle returns a warning, it is shown through QuickNote and the favourites are not
        // saved.
        if (warned is null)
        {
            Settings = Settings with { QuickFavourites = list };
            _settingsStore.Save(Settings);
        }
        Raise();
    }

    public bool SendQuick(string reply)
    {
        CloseMenus();
        // Blank replies are not posted and return false, but the menus still close.
        if (string.IsNullOrWhiteSpace(reply)) { Raise(); return false; }
        var sent = Post(reply);
        Raise();
        return sent;
    }

    public string ChatPattern => ChatPatterns.Of(Settings);

    public void SetChatPattern(string key)
    {
        CloseMenus();
        Settings = Settings with { ChatPattern = key };
        _settingsStore.Save(Settings);
        Raise();
    }

    // ---- card actions -------------------------------------------------
    public void ToggleRowMenu(int id)
    {
        // Pressing the same row closes its menu, and pressing another row moves the menu there;
        // any task popover is closed either way.
        var reopen = RowMenu != id;
        CloseMenus();
        Pop = TaskPop.None;
        RowMenu = reopen ? id : null;
        Raise();
    }

    /// <summary>
    /// The row menu is cleared before the action runs, and the view redraws after it.
    /// </summary>
    public void FromRowMenu(Action run) { RowMenu = null; run(); Raise(); }

    // ---- notifications -----------------------------------------------
    public void Route(string go)
    {
        // Each day-control route lands on Home and only acts when the timer allows it; otherwise
        // it just shows Home.
        switch (go)
        {
            case "chat":
                Go(Tab.Chat);
                if (TeamChatOn) OpenConv("admin");   // owner DM moved in with it
                break;
            case "startday":
                Go(Tab.Home);
                if (Timer.CanStart) StartDay();
                break;
            case "endbreak":
                Go(Tab.Home);
                if (Timer.State == WorkState.OnBreak) EndBreak();
                break;
            case "endday":
                Go(Tab.Home);
                if (Timer.State == WorkState.Working) AskOut();
                break;
            case "notifications":
                Go(Tab.Me);
                Open(Push.Notifications);
                break;
            default:
                // "task:12" opens task panel 12; "task:x" fails to parse and falls through to
                // Home. "chat:abc" opens conversation "abc". "open" only shows the window, and any
                // other unknown key goes Home.
                if (go.StartsWith("task:", StringComparison.Ordinal)
                    && int.TryParse(go[5..], out var taskId)) { OpenTaskPanel(taskId); break; }
                if (go.StartsWith("chat:", StringComparison.Ordinal))
                { Go(Tab.Chat); OpenConv(go[5..]); break; }
                if (go != "open") Go(Tab.Home);
                break;
        }

        // Raised after every route, including unknown ones.
        OpenRequested?.Invoke();
    }

    public void OpenNotice(NoticeEntry entry)
    {
        MarkRead(entry);
        Route(entry.Go);
    }

    private void MarkRead(NoticeEntry entry)
    {
        // History entries are marked one by one; notes from the store are marked in bulk, either
        // all chat or all other notices.
        if (!entry.FromFile)
        {
            History.MarkRead(e => e.Id == entry.Id);
            return;
        }

        if (entry.Go == "chat") Notes = _noteStore.MarkChatRead();
        else Notes = _noteStore.MarkNoticesRead();
    }

    /// <summary>Opening the Notifications screen is reading it: every notice
    /// in it stops counting, as does anything the hub is carrying.</summary>
    public void MarkAllRead()
    {
        History.MarkRead(_ => true);
        // This result is not kept; Notes is taken from the notices call that follows.
        _noteStore.MarkChatRead();
        Notes = _noteStore.MarkNoticesRead();
        Raise();
    }

    public void ReadChat()
    {
        // The note store is only written when an unread admin chat note exists.
        if (Notes.Items.Any(i => i.IsChat && i.IsFromAdmin && !i.Read))
            Notes = _noteStore.MarkChatRead();
        History.MarkRead(e => e.Go == "chat");
    }

    public void OnShown()
    {
        // Chat only counts as read when it is visible with no push, and either team chat is off or
        // the admin conversation is the one open.
        if (Tab == Tab.Chat && Push == Push.None && (!TeamChatOn || ChatOpen == "admin")) ReadChat();
        Raise();
    }

    public void OnHidden()
    {
        // Hiding drops the sheet and work menu, commits any pending end and persists the timer; it
        // does not Raise.
        Sheet = Sheet.None;
        WorkMenuOpen = false;
        CommitPendingEnd();
        _timerStore.Save(Timer);
    }

    public async Task ConnectAsync(string emailText, string memberIdText, Action<string> tidyMemberId)
    {
        var (email, digits, error) = MemberIdInput.Validate(emailText, memberIdText);
        // A validation error is shown and stops the attempt before any pipe call.
        if (error is not null) { SetConnectMessage(error, error: true); return; }

        tidyMemberId(digits);

        // Remember what Status said when we pressed it, so the first few
        // answers do not masquerade as a verdict on this attempt.
        _messageBeforeSubmit = Status?.Message;
        _connectSubmittedAt = DateTimeOffset.UtcNow;

        // Busy comes first so the window leaves this handler at once; the pipe
        // wait then carries the wait.
        ConnectBusy = true;
        SetConnectMessage(Strings.Connecting, error: false);

        // The pipe call waits up to five seconds.
        var reply = await AgentPipeClient.SubmitEnrollmentAsync(
            email, digits, TimeSpan.FromSeconds(5));

        // reply == null is "the pipe is not up".
        if (reply is null || !reply.Accepted)
        {
            ConnectBusy = false;
            // Busy is cleared on a refusal so the form can be used again; the profile is left
            // unchanged.
            SetConnectMessage(reply?.Message ?? Strings.ConnectNotRunning, error: true);
            return;
        }

        // The email is stored only after the agent accepts the enrolment.
        Profile = Profile with { Email = email };
        Profile.Save();
        Reconnecting = false;

        await RefreshStatusAsync();
    }

    public void ClearConnectError()
    {
        // The message is kept while busy, and nothing is done when it is already empty.
        if (ConnectBusy || ConnectMessage.Length == 0) return;
        SetConnectMessage("", error: false);
    }

    private void SetConnectMessage(string text, bool error)
    {
        ConnectMessage = text;
        ConnectError = error;
        Raise();
    }

    private void UpdateConnectMessage()
    {
        if (Status is not { } status) return;

        // The time since submit decides which message shows. After Reconnect, _connectSubmittedAt
        // is MinValue, so since is huge and every short time window fails.
        var since = DateTimeOffset.UtcNow - _connectSubmittedAt;

        switch (status.State)
        {
            case AgentState.Enrolling:
                // Busy, so the next tick keeps reading.
                ConnectBusy = true;
                // After 25 seconds of enrolling, the text switches to the still-trying message.
                ConnectMessage = since > TimeSpan.FromSeconds(25)
                    ? Strings.ConnectStillTrying : Strings.Connecting;
                ConnectError = false;
                break;

            case AgentState.Rejected:
                ConnectBusy = false;
                // A rejection within 3 seconds that carries the same message as before the submit
                // is treated as stale, and Connecting is still shown.
                if (since < TimeSpan.FromSeconds(3)
                    && status.Message == _messageBeforeSubmit)
                {
                    ConnectMessage = Strings.Connecting;
                    ConnectError = false;
                }
                else if (status.Removed && _connectSubmittedAt == DateTimeOffset.MinValue)
                {
                    // This PC was removed in the office and nothing typed since.
                    // Say nothing rather than a failure nobody caused.
                    ConnectMessage = "";
                    ConnectError = false;
                }
                else
                {
                    ConnectMessage = status.Message ?? Strings.ConnectRefusedFallback;
                    ConnectError = true;
                }
                break;

            case AgentState.Connected:
                ConnectBusy = false;
                break;

            case AgentState.NotEnrolled:
                // Running but not signed in: the expected idle state, not an error.
                ConnectBusy = false;
                // An error appears only after a real submit and at least 1 second; otherwise
                // Connecting shows for up to 6 seconds. After that the message is left as it was.
                if (status.Message is { } message
                    && since >= TimeSpan.FromSeconds(1)
                    && _connectSubmittedAt != DateTimeOffset.MinValue)
                {
                    ConnectMessage = message;
                    ConnectError = true;
                }
                else if (since < TimeSpan.FromSeconds(6))
                {
                    ConnectMessage = Strings.Connecting;
                    ConnectError = false;
                }
                break;

            default:
                ConnectBusy = false;
                break;
        }
    }

    // ---- the first-run agreement --------------------------------------
    public void Reconnect()
    {
        Reconnecting = true;
        // MinValue marks "nothing submitted since", which the Rejected branch of
        // UpdateConnectMessage checks.
        _connectSubmittedAt = DateTimeOffset.MinValue;
        ConnectMessage = "";
        Raise();
    }

    // What the employee is actually being asked about.
    public MonitoringScope NoticeScope
        => Consent == ConsentState.Pending
           || string.Equals(Status?.ServerConsentState, "declined", StringComparison.OrdinalIgnoreCase)
            ? MonitoringScope.Everything
            : Status?.Monitoring ?? MonitoringScope.Everything;

    /// <summary>
    /// Built from NoticeScope, so a pending or declined consent always shows the full Everything
    /// notice.
    /// </summary>
    public ConsentNoticeView Notice
        => ConsentText.Build(NoticeScope, Status?.CompanyName, Status?.OwnerName, ChatOn);

    /// <summary>The notice is a standing contract, not a one-time form: agreeing
    /// to less than the company asks for is normal and stops nothing.</summary>
    public void Agree()
    {
        // first is only true at the Consent stage. Welcome is set then and stays set if it already
        // was.
        var first = Stage == Stage.Consent;
        // The version follows NoticeScope, so accepting while consent is pending records the
        // Everything version.
        _consent.Accept(ConsentNotice.VersionFor(NoticeScope), Now);
        ConfirmWithdraw = false;
        Welcome = first || Welcome;
        AnsweredConsent();
    }

    public void Decline()
    {
        // Falls back to a fixed version string when Status carries none.
        _consent.Decline(Status?.NoticeVersion ?? "2026-10-22.atdrw", Now);
        // The app stays usable either way, and the Privacy screen is
        // where it can be changed, so the decline lands there rather than
        // stranding the employee on a Start day button that would be refused.
        Welcome = true;
        AnsweredConsent();
    }

    public void AgreeNow()
    {
        // Unlike Agree, Welcome and ConfirmWithdraw are left untouched.
        _consent.Accept(ConsentNotice.VersionFor(NoticeScope), Now);
        AnsweredConsent();
    }

    // ---- Privacy - this PC --------------------------------------------
    public void AskWithdraw(bool confirm) { ConfirmWithdraw = confirm; Raise(); }

    public void Withdraw()
    {
        // Records a decline like Decline does, but leaves Welcome as it is and does not mark the
        // consent notice read.
        _consent.Decline(Status?.NoticeVersion ?? "2026-10-22.atdrw", Now);
        ConfirmWithdraw = false;
        Raise();
    }

    public void ConsentNotNow()
    {
        // Uses the key "consent", which AnsweredConsent later marks read.
        Notify("Belvafen has a question for you",
            "Please read what Belvafen records on this PC, then choose I agree or I don’t agree.",
            "open", "Open Belvafen", "consent");
    }

    /// <summary>Answering either way is the app reading that notice.</summary>
    private void AnsweredConsent()
    {
        History.MarkRead(e => e.Key == "consent");
        Raise();
    }

    public void StartApp()
    {
        Welcome = false;
        Go(Tab.Home);
    }

    public void SetPrivacyTab(string tab) { PrivacyTab = tab; Raise(); }

    // ---- timeline / Monitoring summary --------------------------------
    public bool HadLunch => DayLog.Today(Log, Now).Any(e => e.Label.Contains("Lunch", StringComparison.Ordinal));
    /// <summary>
    /// Recomputed from Log on every access, as are the values derived from it below.
    /// </summary>
    public IReadOnlyList<TimelineEvent> Timeline => DayLog.Today(Log, Now);
    public DateTimeOffset? DayStarted => DayLog.FirstStart(Timeline, Timer);
    public int BreaksToday => DayLog.BreaksToday(Timeline, Timer);
    /// <summary>
    /// Counts the tasks that TaskBoard does not report as finished.
    /// </summary>
    public int OpenTasks => TaskList.Count(t => !TaskBoard.Finished(t));

    // ---- Home: day controls -------------------------------------------
    public void StartDay()
    {
        // Any pending end is committed before the start transition, so it is recorded first.
        CommitPendingEnd();
        Transition((t, now) => t.Start(now), "start");
    }

    public void AskBreak()
    {
        // The break sheet opens with a likely choice picked from the current time and whether
        // lunch has been logged today.
        OpenWorkSheet(Sheet.Break, WorkPrompt.Break.Likely(Now, HadLunch));
    }

    public void AskOut()
    {
        OpenWorkSheet(Sheet.Out, WorkPrompt.LogOut.Likely(Now, HadLunch));
    }
}
