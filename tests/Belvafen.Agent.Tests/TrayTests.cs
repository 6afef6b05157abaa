using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Ipc;
using Belvafen.Agent.Core.Messages;
using Belvafen.Agent.Core.Work;
using Belvafen.Agent.Tray.Widget;

namespace Belvafen.Agent.Tests;

/// <summary>The tray's WPF-free files (linked into this project), through the calls TrayModel makes.</summary>
public class TrayTests
{
    static readonly DateTimeOffset Nine = new(DateTime.Today.AddHours(9));

    // ---- Jobs ----------------------------------------------------------

    [Fact]
    public void WorkDayStartBreakAndEndReachTheFilesTheServiceReads()
    {
        var dir = CoreRulesTests.TempDir();
        var store = new WorkTimerStore(dir);
        var timer = store.Load(Nine);
        // As TrayModel.Transition: act, save, then log.
        void Step(Func<DateTimeOffset, bool> act, string action, double hours)
        {
            var at = Nine.AddHours(hours);
            Assert.True(act(at));
            store.Save(timer);
            store.AppendLog(action, timer, at);
        }
        Step(timer.Start, "start", 0);
        Step(at => timer.ToggleBreak(at, "Lunch", null), "break", 3);
        var onBreak = new WorkStatusReader(dir).Read(Nine.AddHours(3.2));
        Assert.Equal(("on_break", "Lunch"), (onBreak.State, onBreak.BreakReason));
        Step(at => timer.ToggleBreak(at, null, null), "resume", 3.5);
        Step(at => timer.End(at, "Leaving early", "dentist"), "end", 6);

        var now = Nine.AddHours(7);
        var s = new WorkStatusReader(dir).Read(now);
        Assert.Equal(("ended", 19800L, 1800L, "Leaving early", "dentist"), (s.State, s.WorkedSeconds, s.BreakSeconds, s.EndReason, s.EndNote));
        var sent = new WorkTransitionLog(new LocalWidgetFolder(dir), CoreRulesTests.TempDir()).Pending(now);
        Assert.Equal(["working", "on_break", "working", "ended"], sent.Select(e => e.State));
        Assert.Equal(("Lunch", "Leaving early"), (sent[1].Reason, sent[3].Reason));
        var strip = DayLog.Today(DayLog.Read(Path.Combine(dir, "work-timing-log.jsonl")), now);
        Assert.Equal("Back from break · Lunch · 30 min", strip[2].Label);
    }

    [Fact]
    public void TaskBoardFiltersByDayStatusAndHeldTicks()
    {
        var now = Nine;
        var today = TaskBoard.Today(now);
        MemberTask T(int id, MemberTaskStatus status, int dueIn, DateTimeOffset? doneAt = null) =>
            new() { Id = id, Title = "t" + id, Status = status, DueDate = today.AddDays(dueIn), DoneAt = doneAt };
        var tasks = new[]
        {
            T(1, MemberTaskStatus.New, 0), T(2, MemberTaskStatus.Progress, 1),
            T(3, MemberTaskStatus.Done, 0, now), T(4, MemberTaskStatus.Done, -1, now.AddDays(-1)),
            T(5, MemberTaskStatus.Done, 0, now), // ticked a moment ago, still held on screen
        };
        var holding = new HashSet<int> { 5 };
        var heldWas = new Dictionary<int, TaskStatusKey> { [5] = TaskStatusKey.Doing };
        int[] Ids(TaskView view, TaskFilter? f = null) =>
            [.. TaskBoard.Sections(tasks, view, now, holding, f).SelectMany(x => x.Items).Select(t => t.Id)];

        Assert.Equal([1, 5], Ids(TaskView.Today));
        Assert.Equal([2], Ids(TaskView.Upcoming));
        Assert.Equal([4], Ids(TaskView.All, new TaskFilter(today.AddDays(-1))));
        Assert.Equal([5, 2], Ids(TaskView.Done, new TaskFilter(null, TaskStatusKey.Doing) { HeldWas = heldWas }));
        Assert.Equal(["Done today", "Earlier"], TaskBoard.Sections(tasks, TaskView.Done, now, holding).Select(x => x.Name));
        Assert.Equal([3, 4], Ids(TaskView.Done));
        Assert.Equal(1, TaskBoard.Count(tasks, TaskView.Done, now, holding));
    }

    [Fact]
    public void OwnTodosMergeKeepsQueuedEditsAdoptsNewerAndDropsDeleted()
    {
        var t1 = DateTimeOffset.UtcNow.AddHours(-3);
        var t2 = t1.AddHours(1);
        var t3 = t2.AddHours(1);
        MemberTask Own(int id, string cid, DateTimeOffset updated, DateTimeOffset synced, long member = 11) =>
            new() { Id = id, Mine = true, Title = "local " + cid, ClientId = cid, SyncedFor = member, UpdatedAt = updated, SyncedAt = synced };
        IReadOnlyList<MemberTask> local =
        [
            Own(1, "a", t2, t1),      // edited here, not yet confirmed
            Own(2, "b", t1, t1),      // in sync
            Own(3, "c", t1, t1),      // in sync
            Own(4, "f", t1, t1, 12),  // another member's, nothing unsent
        ];
        DeviceTodo[] remote =
        [
            new("a", "server a", null, [], DeviceTodo.Open, null, t3),
            new("b", "server b", null, [new("step", true)], DeviceTodo.Done, null, t3),
            new("c", "local c", null, [], DeviceTodo.Open, null, t3, Deleted: true),
            new("d", "new d", null, [], DeviceTodo.Open, t1, t3),
            new("e", "gone e", null, [], DeviceTodo.Open, t1, t3, Deleted: true),
        ];
        var handed = new Dictionary<string, DateTimeOffset>();
        var waiting = OwnTodos.Unsent(local, handed, 11).Select(t => t.ClientId!).ToHashSet();
        Assert.Equal(["a"], waiting);

        var merged = OwnTodos.Merge(local, remote, 11, DateTimeOffset.UtcNow, waiting);

        Assert.Equal(["a", "b", "d"], merged.Select(t => t.ClientId));
        Assert.Equal("local a", merged[0].Title);
        Assert.True(merged[0].UpdatedAt > t3);
        Assert.Equal(("server b", MemberTaskStatus.Done, false), (merged[1].Title, merged[1].Status, OwnTodos.Dirty(merged[1])));
        Assert.Equal((5, true), (merged[2].Id, merged[2].Mine));
        var unsent = OwnTodos.Unsent(merged, handed, 11);
        Assert.Equal(["a"], unsent.Select(t => t.ClientId));
        handed["a"] = unsent[0].UpdatedAt!.Value;
        Assert.Empty(OwnTodos.Unsent(merged, handed, 11));
    }

    [Theory]
    [InlineData(null, false, ConsentState.Given, WidgetScreen.None, false)]
    [InlineData(AgentState.Connected, true, ConsentState.Given, WidgetScreen.Connect, true)]
    [InlineData(AgentState.NotEnrolled, false, ConsentState.Pending, WidgetScreen.Connect, false)]
    [InlineData(AgentState.Rejected, false, ConsentState.Given, WidgetScreen.Connect, false)]
    [InlineData(AgentState.Offline, false, ConsentState.Pending, WidgetScreen.Consent, false)]
    [InlineData(AgentState.Connected, false, ConsentState.Declined, WidgetScreen.Main, false)]
    [InlineData(AgentState.UpdateRequired, false, ConsentState.Given, WidgetScreen.Main, false)]
    public void WidgetScreenFollowsTheAgentStatusAndConsent(AgentState? state, bool removed, ConsentState consent,
        WidgetScreen screen, bool shownRemoved)
    {
        var status = state is { } s ? new AgentStatus(s, "1.0", "pc", 1, null, "", Removed: removed) : null;
        Assert.Equal(new WidgetLayout(screen, shownRemoved), WidgetLayout.From(status, consent));
    }

    // ---- Rules the jobs rest on ----------------------------------------

    [Fact]
    public void WorkDayRestartsAfterAnEndAndMovesOrCarriesOnce()
    {
        var dir = CoreRulesTests.TempDir();
        var timer = new WorkTimerStore(dir).Load(Nine);
        Assert.False(timer.ToggleBreak(Nine, "Lunch", null));
        Assert.True(timer.Start(Nine));
        Assert.True(timer.End(Nine.AddHours(1), null, null));
        Assert.False(timer.End(Nine.AddHours(2), null, null));
        Assert.True(timer.Start(Nine.AddHours(2)));
        Assert.Equal(TimeSpan.FromHours(2), timer.LiveWorked(Nine.AddHours(3)));

        Assert.True(timer.MoveAway("pc-2", Nine.AddHours(3), Nine.AddHours(4)));
        Assert.Equal((WorkState.Moved, 7200L, true), (timer.State, timer.WorkedSeconds, timer.CanStart));
        Assert.False(timer.MoveAway("pc-2", Nine.AddHours(3), Nine.AddHours(4)));
        Assert.True(timer.CarryOn(Nine.AddHours(5), 10800, 600, 1, Nine));
        Assert.False(timer.CarryOn(Nine.AddHours(5), 10800, 600, 1, Nine));
        Assert.Equal(TimeSpan.FromHours(4), timer.LiveWorked(Nine.AddHours(6)));

        // A file left from an earlier day loads as a fresh day.
        new WorkTimerStore(dir).Save(timer);
        Assert.Equal(WorkState.NotStarted, new WorkTimerStore(dir).Load(Nine.AddDays(1)).State);
    }

    [Theory]
    [InlineData(12, false, null, "", "Lunch", "Pick a reason.")]
    [InlineData(12, true, "Other", " ", "Short break", "Add a few words.")]
    [InlineData(16, false, "Other", "errand", "Short break", null)]
    public void BreakPromptGuessesLunchAndAsksWhatIsMissing(int hour, bool hadLunch, string? reason, string note,
        string likely, string? missing)
    {
        Assert.Equal(likely, WorkPrompt.Break.Likely(new DateTimeOffset(DateTime.Today.AddHours(hour)), hadLunch));
        Assert.Equal(missing, WorkPrompt.Break.Missing(reason, note));
    }

    [Fact]
    public void ConsentNoticeNamesTheEmployerAndOnlyWhatTheScopeSees()
    {
        var none = ConsentText.Build(new MonitoringScope(false, false, false, false, false), " ", "", chatOn: true);
        Assert.StartsWith("Your employer uses Belvafen", none.Intro);
        Assert.Equal(["Nothing about how you use this PC"], none.Sees);
        Assert.EndsWith("You can still chat with your admin.", none.DeclineBody);

        var all = ConsentText.Build(MonitoringScope.Everything, "Lanternfinch", "Ana", chatOn: true);
        Assert.Equal(6, all.Sees.Count);
        Assert.EndsWith("Your work-day times won’t reach Ana.", all.DeclineBody);
        Assert.DoesNotContain("chat", all.DeclineBody);
    }

    [Fact]
    public void ConsentStandsForItsScopeUntilTheScopeWidensAndADeclineStandsForAll()
    {
        var store = new ConsentStore(CoreRulesTests.TempDir());
        var narrow = ConsentNotice.VersionFor(new MonitoringScope(true, true, false, false, false));
        var appsOnly = ConsentNotice.VersionFor(new MonitoringScope(true, false, false, false, false));
        var full = ConsentNotice.VersionFor(MonitoringScope.Everything);
        Assert.Equal(ConsentState.Pending, store.State(narrow));
        store.Accept(narrow, Nine);
        Assert.Equal((ConsentState.Given, ConsentState.Given, ConsentState.Pending),
            (store.State(narrow), store.State(appsOnly), store.State(full)));
        store.Decline(full, Nine);
        Assert.Equal((ConsentState.Declined, ConsentState.Declined), (store.State(appsOnly), store.State(full)));
        store.Clear();
        Assert.Equal(ConsentState.Pending, store.State(appsOnly));
    }

    [Theory]
    [InlineData(true, true, 15, 9, true)]
    [InlineData(false, true, 15, 9, false)]
    [InlineData(true, false, 15, 9, false)]
    [InlineData(true, true, 5, 9, false)]
    [InlineData(true, true, 15, 17, false)]
    public void StartDayReminderNeedsConsentWorkHoursAndTheWorkingWindow(bool consent, bool workHours, int trayMinutes,
        int hour, bool due)
    {
        var now = new DateTimeOffset(DateTime.Today.AddHours(hour));
        var keys = Reminders.Due(new TraySettings(), consent, workHours, new WorkTimerState(), [], now,
            TimeSpan.FromMinutes(trayMinutes)).Select(r => r.Key);
        Assert.Equal(due, keys.Contains("start"));
    }

    [Fact]
    public void RemindersAreSaidOnceTheDayOnesAgainTomorrow()
    {
        var now = Nine.AddHours(1);
        var timer = new WorkTimerState { State = WorkState.OnBreak, LastTransitionAtUtc = now.AddMinutes(-50), BreakReason = "Lunch" };
        var task = new MemberTask { Id = 7, Title = "Call", DueAt = now.AddMinutes(20) };
        var done = task with { Id = 8, Status = MemberTaskStatus.Done };
        var first = Reminders.Due(new TraySettings(), true, true, timer, [task, done], now, TimeSpan.Zero);
        Assert.Equal(["brk" + now.AddMinutes(-50).ToUnixTimeSeconds(), "due7"], first.Select(r => r.Key));
        Assert.Equal(("Due in 20 min", "Lunch · 50 min so far"), (first[1].Title, first[0].Body));

        var settings = Reminders.Remember(new TraySettings(), first, now);
        Assert.Empty(Reminders.Due(settings, true, true, timer, [task], now.AddMinutes(5), TimeSpan.Zero));
        var tomorrow = now.AddDays(1);
        var later = Reminders.Due(settings, true, true, timer, [task with { DueAt = tomorrow.AddMinutes(20) }], tomorrow, TimeSpan.Zero);
        Assert.Equal(["brk" + now.AddMinutes(-50).ToUnixTimeSeconds()], later.Select(r => r.Key));
    }

    [Theory]
    [InlineData(AgentState.Connected, null, null, true, false, null, false)]
    [InlineData(AgentState.UpdateRequired, null, null, true, true, "Update now", true)]
    [InlineData(AgentState.Connected, "2.0", UpdateStages.Downloading, true, true, "Downloading the update…", false)]
    [InlineData(AgentState.Connected, "2.0", UpdateStages.Failed, true, true, "Try again", true)]
    [InlineData(AgentState.Connected, "2.0", null, false, true, "Update now", false)]
    public void UpdateCardFollowsTheUpdateStage(AgentState state, string? version, string? stage, bool installable,
        bool show, string? button, bool enabled)
    {
        var view = UpdateView.From(new AgentStatus(state, "1.0", "pc", 1, null, "", UpdateVersion: version, UpdateStage: stage,
            UpdateInstallable: installable, DownloadUrl: "http://x/setup.exe"));
        Assert.Equal(show, view.Show);
        if (!show) return;
        Assert.Equal((button, enabled, stage == UpdateStages.Failed), (view.Button, view.ButtonEnabled, view.ProgressIsError));
        Assert.Equal(!installable || stage == UpdateStages.Failed, view.ShowManual);
    }

    [Fact]
    public void PickedPictureShowsUntilTheServerMovesOn()
    {
        var pick = new PicturePick();
        var before = new PictureStatus("on", null, null, null, 3, false);
        Assert.Equal("Your initials", pick.Current(before).Describe());
        pick.Pick(new PictureView("avatar", "fox"), before);
        pick.Observe(before);
        pick.Observe(null);
        Assert.Equal("Fox avatar", pick.Current(before).Describe());
        pick.Observe(new PictureStatus("on", "avatar", "nope", null, 4, false));
        Assert.False(pick.Waiting);
        Assert.Equal("Your initials", pick.Current(new PictureStatus("on", "avatar", "nope", null, 4, false)).Describe());
    }
}
