using System.Text.Json;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Ipc;
using Belvafen.Agent.Core.Messages;
using Belvafen.Agent.Core.Policy;
using Belvafen.Agent.Core.Work;
using Belvafen.Agent.Tray.Widget;

namespace Belvafen.Agent.Tray;

public sealed partial class TrayModel : IDisposable
{
    readonly WorkTimerStore _timerStore = new();
    readonly NotificationStore _noteStore;
    readonly NotificationWatcher _watcher;
    readonly ConsentStore _consent = new();
    MessageOutbox _outbox = new();
    /// <summary>
    /// Fires OnTick once a second; OnTick also counts these ticks to pace saves and reminders.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// RefreshStatusAsync switches this between 1 and 5 seconds after each poll.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    readonly DateTimeOffset _startedAt = DateTimeOffset.Now;
    DateTimeOffset _connectSubmittedAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Counts ticks since the last periodic save and resets at 30.
    /// </summary>
    int _secondsSinceSave;
    readonly Func<Task<string>> _startUpdate;
    string? _messageBeforeSubmit;
    (string Json, DateTimeOffset At)? _pendingEnd;
    /// <summary>
    /// Seeded from SafePendingActions in the constructor and overlaid on remote tasks in TaskList.
    /// </summary>
    List<OutboxReply> _actions = new();
    readonly TaskSeenStore _taskSeen = new();
    readonly Dictionary<string, DateTimeOffset> _handed = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by task id, with when the hold began and the status before it; OnTick drops an entry
    /// once TaskBoard.TickHold has passed since At.
    /// </summary>
    readonly Dictionary<int, (DateTimeOffset At, TaskStatusKey? Was)> _holds = new();
    /// <summary>
    /// Compared with the local date on every tick so a date change raises Changed even when the
    /// timer does not roll over.
    /// </summary>
    DateOnly _today = DateOnly.FromDateTime(DateTime.Now);
    TraySettingsStore _settingsStore = new();
    readonly PicturePick _pick = new();
    TasksReply? _remote;
    int? _remoteVersion;
    TodosReply? _todos;
    int? _todosVersion;
    readonly Func<PictureChoice, Task<PipeProtocol.EnrollAck>> _sendPicture;
    string? _lastNoticeVersion;
    ChatReply? _chat;
    /// <summary>
    /// While true, RefreshStatusAsync pulls chat only when the agent reports a chat version
    /// different from the cached one.
    /// </summary>
    bool _chatTimerOn;
    bool _previewApp;
    ChatFilesReply? _files;
    readonly System.Windows.Threading.DispatcherTimer _chatTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    readonly Dictionary<long, int> _unreadSeen = new();
    ChatPrefs _prefs = ChatPrefs.Load();
    readonly HashSet<long> _goneSeen = new();
    readonly HashSet<string> _noticesShown = new(StringComparer.Ordinal);
    readonly Dictionary<long, string> _leaveSeen = new();
    readonly Dictionary<string, List<AttachDraft>> _attach = new(StringComparer.Ordinal);
    readonly List<OutboxReply> _copying = new();
    readonly HashSet<string> _previewAsked = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> _downloadAsked = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, FileAsk> _downloadTargets = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> _viewWhenDone = new(StringComparer.OrdinalIgnoreCase);
    string _widgetDir = WidgetPaths.Directory;
    string _sharedRoot = SharedCopies.Root;
    IShellMedia _media = new ShellMedia();
    /// <summary>
    /// Default file request goes over the agent pipe with a 3-second timeout; the field is not
    /// readonly, so it can be replaced.
    /// </summary>
    Func<FileAsk, Task<ChatFilesReply>> _filesPipe = (FileAsk ask) => AgentPipeClient.GetFilesAsync(ask, TimeSpan.FromSeconds(3));

    public TrayModel(NotificationStore noteStore, NotificationWatcher watcher, Func<Task<string>> startUpdate,
        Func<PictureChoice, Task<PipeProtocol.EnrollAck>>? sendPicture = null)
    {
        _noteStore = noteStore;
        _watcher = watcher;
        _startUpdate = startUpdate;
        // Without a supplied sender, pictures go over the agent pipe with a 5-second timeout.
        _sendPicture = sendPicture ?? (c => AgentPipeClient.SetPictureAsync(c, TimeSpan.FromSeconds(5)));
        Tasks = new LocalTaskSource(TraySeams.UseSamples);
        Settings = _settingsStore.Load();
        Timer = _timerStore.Load(DateTimeOffset.Now);
        Notes = _noteStore.Load();
        Log = DayLog.Read();
        Profile = MemberProfile.Load();
        // Removes history entries from before today, so a restart on a new day starts clean.
        History.DropBefore(DateTime.Today);
        // Sample tasks are put into history only when no entry with a "task:" link exists, so a
        // restart does not add them a second time; each new sample task becomes one entry linking
        // to "task:" plus its id.
        if (Tasks.IsSample && !History.Local.Any(e => e.Go.StartsWith("task:", StringComparison.Ordinal)))
            foreach (MemberTask t in Tasks.Load().Where(t => t.IsNew))
                History.Add("New task from your admin", t.Title + " · due " + TaskBoard.DueLabel(t, Now).ToLowerInvariant(), "task:" + t.Id,
                    t.SentAt, null, false);
        HighContrastTheme.SetDark(Settings.Dark);
        // A refreshed notification file replaces Notes and repaints at once.
        _watcher.Refreshed += file => { Notes = file; Raise(); };
        Tasks.Changed += Raise;
        _tick.Tick += (_, _) => OnTick();
        _statusTimer.Tick += async (_, _) => await RefreshStatusAsync();
        // Pending outbox actions are read once here; TaskList overlays them on remote tasks.
        _actions = SafePendingActions().ToList();
    }

    /// <summary>
    /// Starts both timers and fires one status refresh without awaiting it, so the first poll does
    /// not wait five seconds.
    /// </summary>
    public void Start()
    {
        _tick.Start();
        _statusTimer.Start();
        _ = RefreshStatusAsync();
    }

    /// Menu tabs.
    public Tab Tab { get; private set; } = Tab.Home;
    public Push Push { get; private set; } = Push.None;
    public Sheet Sheet { get; private set; } = Sheet.None;
    public bool WorkMenuOpen { get; private set; }
    public bool Welcome { get; private set; }
    public bool Reconnecting { get; private set; }
    // sheets
    public bool ConfirmWithdraw { get; private set; }
    public string PrivacyTab { get; private set; } = "pc";
    public string ConnectMessage { get; private set; } = "";
    public string ReasonNote { get; private set; } = "";
    public string TaskReason { get; private set; } = "";
    public bool ConnectError { get; private set; }
    public bool ConnectBusy { get; private set; }
    public ReplyQuotes Quotes { get; } = new(null);
    public string? UpdateRefused { get; private set; }
    public string? Reason { get; private set; }
    public NewTaskForm Form { get; private set; } = new("", "today", null, null, null, null);
    public string Draft { get; set; } = "";
    /// <summary>
    /// TaskList checks ids in this set to flag remote tasks that still have a reply waiting in the
    /// outbox.
    /// </summary>
    HashSet<long> PendingInOutbox { get; set; } = new();
    public TaskView View { get; private set; }
    public bool ShowDoneToday { get; private set; }
    public int? OpenCard { get; private set; }
    public int? OpenLog { get; private set; }
    public int? FocusId { get; private set; }
    public int? SelTask { get; private set; }
    public Quote? ReplyTo { get; private set; }
    public string? PhotoStatus { get; private set; }
    public string? PhotoError { get; private set; }

    public AgentStatus? Status { get; private set; }
    public bool StatusKnown { get; private set; }
    public WorkTimerState Timer { get; private set; }
    public NotificationFile Notes { get; private set; }
    public IReadOnlyList<DayLog.Entry> Log { get; private set; }
    public TraySettings Settings { get; private set; }
    public MemberProfile Profile { get; private set; }
    public NoticeHistory History { get; } = new();
    public DateTimeOffset Now => DateTimeOffset.Now;
    /// <summary>
    /// Uses the live notice version, or the last one seen when the agent returned no status, so
    /// consent does not reset while the agent is unreachable.
    /// </summary>
    public Belvafen.Agent.Core.Work.ConsentState Consent => _consent.State(Status?.NoticeVersion ?? _lastNoticeVersion);
    public Belvafen.Agent.Core.Work.ConsentRecord ConsentRecord => _consent.Load();
    public ITaskSource Tasks { get; private set; }
    public Snack? Snack { get; private set; }
    public string PanelTab { get; private set; } = "overview";
    public string TaskQuery { get; private set; } = "";
    public System.DateOnly CalendarMonth { get; private set; } = new(System.DateTime.Today.Year, System.DateTime.Today.Month, 1);
    public TaskFilter Filter { get; private set; } = new(null, null);
    // chat
    public string ChatQuery { get; private set; } = "";

    /// Whether the plan includes work hours.
    public bool WorkHoursOn => PlanModules.Allows(Status?.Entitlements, "work_time");
    public bool ChatOn => PlanModules.Allows(Status?.Entitlements, "team_chat");
    public bool Offline => Status?.State == AgentState.Offline;
    string _issueScreen = "";
    /// Your admin's name as written on the card. Blank never.
    public string OwnerName => string.IsNullOrWhiteSpace(Status?.OwnerName) ? "your admin" : Status!.OwnerName!.Trim();
    /// The same name at the start of a sentence.
    public string OwnerNameStart => string.IsNullOrWhiteSpace(Status?.OwnerName) ? "Your admin" : Status!.OwnerName!.Trim();
    /// First name only, for buttons that have no room for a title.
    public string OwnerFirst => Avatars.First(Status?.OwnerName) is { Length: > 0 } f ? f : "your admin";
    public string OwnerFirstStart => Avatars.First(Status?.OwnerName) is { Length: > 0 } f ? f : "Your admin";
    /// The company name.
    public string Company => ConsentText.Employer(Status?.CompanyName);
    /// The same name at the start of a sentence.
    public string CompanyStart => ConsentText.Employer(Status?.CompanyName, sentenceStart: true);
    public bool TodoSharingOn => !Tasks.IsSample && Status?.TodosVersion != null && _todos?.Backend != "off";
    /// <summary>
    /// True only after at least one poll has finished and the agent returned no status; before the
    /// first poll it is false.
    /// </summary>
    public bool NotRunning => Status == null && StatusKnown;
    public bool Paused => Settings.Paused(Now);
    public IReadOnlyList<OutboxReply> PendingReplies => _outbox.Pending();
    public IReadOnlyList<MemberTask> TaskList
    {
        get
        {
            IReadOnlyList<MemberTask> local = Tasks.Load();
            // With remote tasks off, the local source is returned as is, including tasks that are
            // not the member's own.
            if (!RemoteOn) return local;
            var yours = OwnerTasks.Overlay(_remote!.Tasks ?? [], _actions).Select(d => OwnerTasks.ToMemberTask(d, OwnerFirstStart, Now, PendingInOutbox.Contains(d.Id)));
            // With remote tasks on, only the member's own local tasks are kept and the remote list
            // supplies the rest, for example 2 own local tasks plus 3 remote ones gives 5.
            return [.. local.Where(t => t.Mine), .. yours];
        }
    }
    /// Tasks started but still inside the hold. The screen paints them held until it passes.
    public IReadOnlySet<int> Holding => _holds.Keys.ToHashSet();
    /// Each held task's status before the press.
    public IReadOnlyDictionary<int, TaskStatusKey> HeldWas => _holds.Where(h => h.Value.Was != null).ToDictionary(h => h.Key, h => h.Value.Was!.Value);
    public TaskFilter ViewFilter => Filter with { HeldWas = HeldWas };
    /// <summary>
    /// Remote tasks count only when the last reply says the feature is supported and its backend is
    /// "on".
    /// </summary>
    public bool RemoteOn => _remote is { Supported: true, Backend: "on" };
    public UpdateView Update => UpdateView.From(Status);
    public Stage Stage
    {
        get
        {
            // The preview flag forces the app screen whatever the agent reports.
            if (_previewApp) return Stage.App;
            WidgetLayout l = WidgetLayout.From(Status, Consent);
            return l.Screen switch
            {
                WidgetScreen.None => Stage.NotRunning,
                WidgetScreen.Connect => l.Removed && !Reconnecting ? Stage.Removed : Stage.Connect,
                WidgetScreen.Consent => Stage.Consent,
                _ => Welcome ? Stage.Welcome : Stage.App,
            };
        }
    }
    public IReadOnlyList<NoticeEntry> NoticeList => History.Merge(Notes.Items, OwnerName);
    public UnreadCounts Unread => UnreadCounts.Of(NoticeList);

    void OnTick()
    {
        DateTimeOffset now = Now;
        // At a new day the timer state is saved, the day log reread and older history dropped
        // before repainting.
        if (Timer.RollOverIfNewDay(now)) { _timerStore.Save(Timer); Log = DayLog.Read(); History.DropBefore(DateTime.Today); Raise(); }
        if (DateOnly.FromDateTime(now.LocalDateTime) != _today) { _today = DateOnly.FromDateTime(now.LocalDateTime); Raise(); }
        if (_holds.Count > 0)
        {
            // Collects ids whose hold began at least TickHold ago; they are removed after the
            // query so the dictionary is not changed while it is enumerated.
            List<int>? released = _holds.Where(h => now - h.Value.At >= TaskBoard.TickHold).Select(h => h.Key).ToList();
            if (released is { Count: > 0 }) { released.ForEach(id => _holds.Remove(id)); Raise(); }
        }
        // Runs about every 30 seconds, counted in ticks rather than wall time.
        if (++_secondsSinceSave >= 30)
        {
            _secondsSinceSave = 0;
            // With a work-day end pending, the periodic timer save is skipped.
            if (_pendingEnd == null) _timerStore.Save(Timer);
            CheckReminders();
        }
        // A snack closes on the first tick after it is more than 9 seconds old.
        if (Snack != null && now - Snack.Born > TimeSpan.FromSeconds(9)) CloseSnack();
        // Ticked fires on every tick, even when nothing above changed.
        Ticked?.Invoke();
    }

    void CheckReminders()
    {
        // Reminders are checked only on the app screen, never during connect, consent or welcome.
        if (Stage != Stage.App) return;
        IReadOnlyList<Reminder> due = Reminders.Due(Settings, Consent == ConsentState.Given, WorkHoursOn, Timer, TaskList, Now, Now - _startedAt);
        if (due.Count == 0) return;
        // Persist BEFORE showing — a crash in between must not repeat the toast on restart.
        SaveSettings(Reminders.Remember(Settings, due, Now));
        foreach (Reminder r in due) Notify(r.Title, r.Body, r.Go, r.Action);
    }

    /// <summary>
    /// Every notice goes into history; the toast event fires only when notifications are on and
    /// work is not paused. The history entry is returned either way.
    /// </summary>
    public NoticeEntry Notify(string title, string body, string go, string action = "Open", string? key = null)
    {
        NoticeEntry e = History.Add(title, body, go, Now, key, false);
        if (Settings.NotifyOn && !Paused) Toast?.Invoke(e, action);
        Raise(); return e;
    }
    /// Whether a toast would actually pop: on in settings, no work pause.
    public bool ToastsAllowed => Settings.NotifyOn && !Paused;

    public event Action? Changed;
    public event Action? Ticked;
    public event Action<NoticeEntry, string>? Toast;
    public event Action? OpenRequested;
    public event Action<string>? FocusRequested;
    public void Raise() => Changed?.Invoke();

    public async Task RefreshStatusAsync()
    {
        // Status is null when the agent does not answer within 3 seconds, which NotRunning reports
        // once StatusKnown is set.
        Status = await AgentPipeClient.GetStatusAsync(TimeSpan.FromSeconds(3));
        StatusKnown = true;
        _pick.Observe(Status?.Picture);
        // Keeps the last notice version the agent sent, so Consent still has one when a later poll
        // returns no status.
        if (Status?.NoticeVersion is { } nv) _lastNoticeVersion = nv;
        // A device the agent reports as removed loses its stored consent.
        if (Status?.Removed ?? false) _consent.Clear();
        // Poll faster while a download is under way, or the caption lags a visibly-growing bar.
        _statusTimer.Interval = TimeSpan.FromSeconds(Update.Busy || FilesBusy ? 1 : 5);
        // Clears a refused-update message once the update banner is no longer shown.
        if (!Update.Show) UpdateRefused = null;
        UpdateConnectMessage();
        ApplyWorkDay();
        await RefreshTasksAsync();
        await RefreshTodosAsync();
        // While the chat timer runs, chat is pulled here only when its version has moved.
        if (!_chatTimerOn || (Status?.ChatVersion is { } cv && cv != _chat?.Version))
            await RefreshChatAsync();
        await RefreshFilesIfMovedAsync();
        Raise();
    }

    /// Follow a work day that was moved to or carried over from another PC.
    void ApplyWorkDay()
    {
        if (Status?.DayMoved is { } moved)
        {
            // Still on this PC? Close the old claim first or its end would land on top of the new one.
            CommitPendingEnd();
            if (Timer.MoveAway(moved.ToHostname, moved.At, Now))
            {
                // Break and out sheets are closed after a move because this PC no longer holds the
                // day.
                if (Sheet is Sheet.Break or Sheet.Out) Sheet = Sheet.None;
                WorkMenuOpen = false;
                SaveWorkDay("moved", moved.At, moved.ToHostname);
            }
            return;
        }
        // A carried-over day is saved only when CarryOn reports that it applied it.
        if (Status?.DayCarry is { } carry &&
            Timer.CarryOn(carry.At, carry.WorkedSeconds, carry.BreakSeconds, carry.Breaks, carry.FirstStart))
            SaveWorkDay("carried", carry.At, carry.FromHostname);
    }

    void SaveWorkDay(string action, DateTimeOffset at, string host)
    {
        _timerStore.Save(Timer);
        _timerStore.AppendLog(action, Timer, at, host);
        Log = DayLog.Read();
    }
}
