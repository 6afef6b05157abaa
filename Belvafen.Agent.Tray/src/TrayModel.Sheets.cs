/*
 * Handles the tray's user actions: it saves and deletes own to-dos from the draft form, builds the
 * "needs you" list and the chat thread, sends replies and issue reports through the outbox,
 * changes the profile picture, and works out which member this PC belongs to. Many actions change
 * shared view state such as Sheet, OpenCard, Snack and the photo fields, then call Raise() so the
 * views update. ShowSnack and CloseSnack commit any pending end-of-day before they replace or
 * clear the snack, and Dispose commits it too. Picture changes are shown through _pick before the
 * agent answers, and _pick drops the picked view again if the change isn't accepted.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using Belvafen.Agent.Core;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Ipc;
using Belvafen.Agent.Core.Messages;
using Belvafen.Agent.Core.Tasks;
using Belvafen.Agent.Tray.Widget;

namespace Belvafen.Agent.Tray;

public sealed partial class TrayModel : IDisposable
{
    /// <summary>True when the draft form matched what's saved and nothing was written.</summary>
    public bool SaveForm() {
        var t = Form;
        var today = DateOnly.FromDateTime(Now.LocalDateTime);
        // Returns false and changes nothing if the title is blank, or if "date" mode has no date
        // or a date before today.
        if (string.IsNullOrWhiteSpace(t.Title) || (t.Due == "date" && (t.Date is not { } day || day < today))) return false;

        // Maps the due mode to a label, a key, an explicit date and the local day that a time of
        // day attaches to. For example, "tomorrow" gives the label "Tomorrow", no DueDate and
        // DueOn of today plus one. "later" uses one computed day for the label and both dates. Any
        // mode not matched here falls back to today.
        var (due, key, dateDue, localDate) = t.Due switch {
            "tomorrow" => ("Tomorrow", DueKey.Tomorrow, (DateOnly?)null, today.AddDays(1)),
            "later" => (NextFriday(today).ToString("ddd d MMM"), DueKey.Later, NextFriday(today), NextFriday(today)),
            "date" => DateDue(t.Date!.Value, today),
            _ => ("Today", DueKey.Today, (DateOnly?)null, today),
        };
        var title = t.Title.Trim();
        // The form's time is joined to localDate as local time, so "tomorrow" with 09:00 gives
        // 09:00 tomorrow at this PC's offset. With no time, DueAt stays null.
        DateTimeOffset? dueAt = t.Time is { } tm ? new DateTimeOffset(localDate.ToDateTime(tm, DateTimeKind.Local)) : null;

        // An edit applies only while that id is still in TaskList. If it isn't, control falls
        // through and a new task is created with a fresh id.
        if (t.EditId is { } editId && TaskList.FirstOrDefault(x => x.Id == editId) is { } old) {
            var edited = old with {
                Title = title, Due = due, DueKey = key, DueDate = dateDue, DueOn = localDate,
                Queued = Offline || old.Queued,
                DueAt = dueAt,
            };
            // Steps are rebuilt from the form's labels, and each keeps the Done state of an old
            // step with the same label. A renamed step starts undone, and duplicate labels all
            // take the first match's state.
            edited.Steps = [.. t.StepList.Select(l => new TaskStep(l, old.Steps.FirstOrDefault(s => s.Label == l)?.Done ?? false))];
            // For a task that already has a ClientId, nothing is saved unless OwnTodos.Changed
            // reports a change or DueAt differs.
            if (old.ClientId == null || OwnTodos.Changed(old, edited) || old.DueAt != edited.DueAt)
                SaveOwn(OwnTodos.AfterEdit(old, edited, TodoSharingOn, _todos?.MemberId));
            OpenCard = editId;
            Sheet = Sheet.None;
            ShowSnack($"Saved: {title}", [("OK", CloseSnack)]);
            return true;
        }

        var id = Tasks.NextId();
        var task = new MemberTask {
            Id = id, Title = title, Due = due, DueKey = key, DueDate = dateDue, DueOn = localDate,
            DueAt = dueAt,
            Mine = true, Status = MemberTaskStatus.New, SentAt = Now,
        };
        task.Steps = [.. t.StepList.Select(l => new TaskStep(l, false))];
        SaveOwn(TodoSharingOn ? OwnTodos.Share(task, _todos?.MemberId) : task);
        // Switches the board view when the new task would not show under the current view and
        // filter, so the card opened below can be seen.
        if (!TaskBoard.InView(task, View, Now, null, Filter)) View = TaskBoard.ViewFor(task, Now);
        OpenCard = id;
        Sheet = Sheet.None;
        ShowSnack($"Added: {title}", [("OK", CloseSnack)]);
        return true;
    }

    /// <summary>
    /// The "later" date comes from TaskBoard.FormDay, so SaveForm's label and dates come from this
    /// single call.
    /// </summary>
    private static DateOnly NextFriday(DateOnly today) => TaskBoard.FormDay("later", null, today);
    /// <summary>
    /// Label and key come from OwnTodos.DueOf, measured against today. The chosen date serves as
    /// both DueDate and DueOn.
    /// </summary>
    private static (string, DueKey, DateOnly?, DateOnly) DateDue(DateOnly date, DateOnly today) {
        var (due, key) = OwnTodos.DueOf(date, today);
        return (due, key, date, date);
    }

    /// <summary>Own tasks only. A shared one is saved with a tombstone; any other is removed
    /// from the local list. Undo restores it.</summary>
    public void DeleteOwn(MemberTask t) {
        OpenCard = null;
        // A task with a ClientId is kept and saved with a DeletedAt tombstone. Its undo saves the
        // same record with DeletedAt cleared.
        if (t.ClientId != null) {
            SaveOwn(t with { DeletedAt = Now });
            ShowSnack($"Deleted: {t.Title}", [("Undo", () => { SaveOwn(t with { DeletedAt = null }); Snack = null; Raise(); })]);
            return;
        }
        // The task's position is taken before removal, so undo can put it back at the same index.
        var at = Tasks.Load().ToList().FindIndex(x => x.Id == t.Id);
        Tasks.Remove(t.Id);
        ShowSnack($"Deleted: {t.Title}", [("Undo", () => { Tasks.Insert(at, t); Snack = null; Raise(); })]);
    }

    /// <summary>One place where the user's attention is needed — active tasks, plus own
    /// drafting and voice capture that still need their decision. Finished and team-authored
    /// work stay in Tasks and never duplicate here.</summary>
    public IReadOnlyList<(string Kind, string Who, string What, Action Act)> NeedsYou {
        get {
            var items = new List<(string, string, string, Action)>();
            // Skips the item already shown as the focus item, so it isn't listed twice.
            foreach (var item in NeedsYouTasks.Where(i => i.Key != FocusItem?.Key)) {
                var key = item.Key;
                var doing = TeamTaskEngine.CardLine(item.Task, item.Ctx);
                var due = TeamTaskEngine.Due(item.Task, item.Ctx).Short;
                // The short due text is added after " · " only if it is non-empty and not already
                // in the card line. For example, a card line "Waiting on you" with due "Fri"
                // becomes "Waiting on you · Fri".
                items.Add(("task", item.Task.Title, doing + (due.Length > 0 && !doing.Contains(due, StringComparison.Ordinal) ? " · " + due : ""),
                    () => OpenTaskPanel(key)));
            }
            // The preview is the newest admin chat note that isn't tied to a task, or empty if
            // there is none. Its action opens the Chat tab, and also the "admin" conversation when
            // team chat is on.
            var unread = ChatFeed.UnreadCount(Notes.Items);
            if (unread > 0) items.Add(("chat", $"{unread} new message{(unread == 1 ? "" : "s")} from {OwnerFirst}",
                Notes.Items.Where(i => i.IsChat && i.IsFromAdmin && i.TaskId is null).MaxBy(i => i.CreatedAtUtc) is { } n ? ChatFeed.Preview(n, OwnerFirst) : "", () => {
                    Go(Tab.Chat);
                    if (TeamChatOn) OpenConv("admin");
                }));
            if (TeamChatOn)
                foreach (var c in Conversations.Where(c => c.Unread > 0).OrderByDescending(c => c.LastAt)) {
                    var key = c.Key;
                    // The sender's first name is OwnerFirstStart for the owner and the first word
                    // of ByName for anyone else. It is empty when the conversation has no last
                    // message.
                    var sender = c.Last is { } m2 ? m2.ByOwner ? OwnerFirstStart : m2.ByName.Split(' ')[0] : "";
                    // Uses mention wording only when the last message mentions this member and a
                    // sender is known. Otherwise it shows a count, with "in" for groups and "from"
                    // for direct chats. Group previews are prefixed with the sender, and
                    // task-linked messages show the task's title.
                    items.Add(("chat",
                        c.Unread > 0 && LastMentionsMe(c) && sender.Length > 0
                            ? $"{sender} mentioned you in {c.Name}"
                            : $"{c.Unread} new message{(c.Unread == 1 ? "" : "s")} {(c.IsGroup ? "in " : "from ")}{c.Name}",
                        c.Last is { } m3 ? (c.IsGroup && sender.Length > 0 ? sender + ": " : "") +
                            (m3.TaskId is { } lt ? "Task: " + TaskTitle(lt) : ChatFiles.PreviewLine(m3)) : "", () => OpenConv(key)));
                }
            // Keeps the first five items in the order they were added: tasks, then admin chat,
            // then conversations with the latest activity first.
            return items.Take(5).ToList();
        }
    }

    /// <summary>Team chat thread for Widget XAML.</summary>
    public IReadOnlyList<ThreadRow> Thread => Widget.ChatThread.Build(Notes.Items, PendingReplies, TaskList, Quotes.Items, OwnerFirstStart, Now, Offline, PendingFileItems("admin"));

    // ── Interactions ───────────────────────────────────────────────────────

    public void StartReply(ThreadRow row) {
        // Marks the quote "me" or "them". Post later turns "me" into "You" and anything else into
        // OwnerNameStart when it stores the quote.
        ReplyTo = new(row.Mine ? "me" : "them", row.Snippet, row.Key); Raise(); FocusRequested?.Invoke("composer");
    }

    public void CancelReply() { ReplyTo = null; Raise(); }

    public void RetryReply(ThreadRow row) { _outbox.Retry(OutboxId(row)); Raise(); }

    public void DeleteReply(ThreadRow row) { if (row.Upload is { } u) RemoveFile(u); else { _outbox.TryRemove(OutboxId(row)); Raise(); } }

    /// <summary>
    /// Pending rows have keys of the form "pending:&lt;id&gt;", so cutting the prefix gives the
    /// outbox id.
    /// </summary>
    private static string OutboxId(ThreadRow row) => row.Key["pending:".Length..];

    /// <summary>
    /// Picking the open id again closes it, and any other id switches to that one.
    /// </summary>
    public void ToggleLog(int id) { OpenLog = OpenLog == id ? null : id; Raise(); }
    public string? SendError { get; private set; }

    /// <summary>Appends to the durable outbox and drops any draft/quote intent when accepted.</summary>
    public bool Send(string raw) {
        if (string.IsNullOrWhiteSpace(raw)) return false;
        // The draft is cleared only when Post succeeds. On failure the draft stays and SendError
        // holds the message.
        var ok = Post(raw, clearDraft: true);
        Raise();
        return ok;
    }

    private bool Post(string raw, bool clearDraft = false) {
        var text = (raw ?? "").Trim();
        if (text.Length == 0) return false;
        // Any exception from the outbox counts as a failure. ReplyTo and the draft stay as they
        // are, so the user can send again.
        if (!TryAppendOutbox(text)) {
            SendError = "Couldn’t send right now. Please try again.";
            return false;
        }
        // The quote is recorded only after the outbox has accepted the text, keyed by that text
        // and the current UTC time.
        if (ReplyTo is { } q) Quotes.Add(text, q with { Who = q.Who == "me" ? "You" : OwnerNameStart }, DateTimeOffset.UtcNow);
        ReplyTo = null;
        if (clearDraft) Draft = "";
        SendError = null;
        return true;
    }

    private bool TryAppendOutbox(string text) {
        try { _outbox.Append(text); return true; }
        catch (Exception) { return false; }
    }

    public void SaveSettings(TraySettings settings) {
        Settings = settings;
        // The settings are saved before the theme is switched, then the views are raised.
        _settingsStore.Save(settings);
        HighContrastTheme.SetDark(settings.Dark);
        Raise();
    }

    public void TogglePause() {
        // Copies the settings, then clears PausedUntil if paused, or otherwise sets it to one hour
        // from now.
        var s = Settings with { }; s.PausedUntil = Paused ? null : Now.AddHours(1);
        SaveSettings(s);
    }

    // ── Sheets and issue reports ──
    public void OpenSheet(Sheet sheet) { Sheet = sheet; CloseMenus(); Snack = null; PhotoError = null; PhotoStatus = null; PhotoDraft = null; WorkMenuOpen = false; Raise(); }
    public void CloseSheet() { Sheet = Sheet.None; Raise(); }

    public Func<byte[]?>? CaptureWindow { get; set; }
    public byte[]? IssueShot { get; private set; }

    public bool IssuesOn => Status?.Issues ?? false;   // off if the agent can't accept reports

    public void OpenIssue() {
        // The screen description and the window capture are taken before OpenSheet changes and
        // raises the view state.
        _issueScreen = IssueReport.Screen(Tab, Push);
        IssueShot = CaptureWindow?.Invoke();
        OpenSheet(Sheet.Issue);
    }

    /// <summary>
    /// Returns null on success, or else a message for the user. It checks in order: the
    /// description, whether reports can be sent (agent not running or not supporting reports), then
    /// whether the report was saved.
    /// </summary>
    public string? SendIssue(string description, byte[]? screenshot) {
        if (string.IsNullOrWhiteSpace(description)) return "Tell us what went wrong.";
        if (!IssuesOn) return Status is null
            ? "Belvafen isn’t running right now, so this can’t be sent. Try again in a moment."
            : "This version of Belvafen can’t send reports yet. Update Belvafen, then try again.";
        // A null result and an exception both give the same message, and IssueShot is kept so the
        // user can try again.
        try { if (_outbox.AppendIssue(IssueReport.Build(description, _issueScreen, screenshot)) is null) return "Your report couldn’t be saved on this PC. Try again."; }
        catch (Exception) { return "Your report couldn’t be saved on this PC. Try again."; }
        IssueShot = null;                  // one-shot: the screenshot isn't retained once queued
        return null;
    }

    // ── Picture ───────────────────────────────────────────────────────────
    public PictureView MyPicture => _pick.Current(Status?.Picture);

    public bool PictureOn => Status?.Picture is { CanChange: true };

    /// <summary>Compressed and awaiting "Use this" — the admin never sees it before confirmation.</summary>
    public CompressedPhoto? PhotoDraft { get; private set; }

    public bool PictureBusy { get; private set; }

    public Task PickAvatarAsync(string key) => SendPictureAsync(new("avatar", key), new("avatar", key, null));
    public Task RemovePictureAsync() => SendPictureAsync(new("remove"), PictureView.None);

    /// <summary>Compresses the chosen photo into a draft. Nothing leaves this PC from here.</summary>
    public void PreparePhoto(string file) {
        PhotoStatus = null;
        // A PhotoRejectedException's message is shown as it is. IO and access errors get a general
        // message, and any other exception propagates.
        try { PhotoDraft = PictureCompress.FromFile(file); PhotoError = null; }
        catch (PhotoRejectedException e) { PhotoDraft = null; PhotoError = e.Message; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { PhotoDraft = null; PhotoError = "That photo couldn’t be opened. Try another one."; }
        Raise();
    }

    public void DiscardPhoto() { PhotoDraft = null; Raise(); }

    /// <summary>The member chose the prepared photo in front of them.</summary>
    public Task UsePhotoAsync() {
        if (PhotoDraft is not { } photo) return Task.CompletedTask;
        // The draft is cleared before sending, so a second call finds nothing and returns at once.
        // The agent gets the JPEG as Base64, while the local view keeps the raw bytes.
        PhotoDraft = null;
        return SendPictureAsync(new("photo", Jpeg: Convert.ToBase64String(photo.Jpeg)),
            new("photo", Jpeg: photo.Jpeg));
    }

    async Task SendPictureAsync(PictureChoice choice, PictureView view) {
        if (!PictureOn) { PhotoError = "Pictures aren’t available on your company’s Belvafen yet."; Raise(); return; }
        // The view is picked before the send is answered, and _pick.Drop undoes it below if the
        // change isn't accepted.
        _pick.Pick(view, Status?.Picture);
        PhotoError = null; PhotoStatus = null; PictureBusy = true; Raise();
        var ack = await _sendPicture(choice);
        PictureBusy = false;
        if (ack is not { Accepted: true }) {
            _pick.Drop();
            // A null ack means the agent couldn't be reached, and "not supported" gets its own
            // wording. Any other refusal shows the agent's own message.
            PhotoError = ack is null ? "Belvafen isn’t running, so your picture didn’t change. Try again in a moment."
                : ack.Message == "not supported" ? "This version of Belvafen can’t change pictures yet."
                : ack.Message;
            Raise(); return;
        }
        // An accepted change while offline is only stored on this PC, and the status text says so.
        PhotoStatus = Offline ? "Saved on this PC · sends when you’re back online"
            : choice.Action == "remove" ? "Picture removed · your initials show again"
            : "Saved · your admin sees it on your team card";
        // After an accepted change, the status is refreshed.
        await RefreshStatusAsync();
    }

    /// <summary>Starts the update; a refusal is reported rather than retried.</summary>
    public async Task StartUpdateAsync() {
        // The refusal result is kept for display and the call is not retried.
        UpdateRefused = await _startUpdate();
        await RefreshStatusAsync();
    }

    public static void OpenLink(string? url) {
        // Any failure, including a null url, is caught and ignored.
        try { Process.Start(new ProcessStartInfo(url!) { UseShellExecute = true }); } catch (Exception) { }
    }

    public void ShowSnack(string text, params IReadOnlyList<(string Text, Action Act)> actions) {
        // A pending end-of-day is committed before the snack is replaced, which ends its chance of
        // being undone.
        CommitIfSnackIsEndDay();
        Snack = new(text, actions, Now);
        Raise();
    }

    public void CloseSnack() { CommitIfSnackIsEndDay(); Snack = null; Raise(); }

    private void CommitIfSnackIsEndDay() {
        if (_pendingEnd is not null) CommitPendingEnd();
    }

    public void Dispose() {
        // The timers stop before the pending end is committed and the timer state is saved.
        _tick.Stop(); _statusTimer.Stop();
        CommitPendingEnd();
        _timerStore.Save(Timer);
    }

    // ── Identity ────────────────────────────────────────────────────────────

    /// <summary>Server's own answer first; falling back to the owner rows only covers an
    /// agent that has not been updated yet.</summary>
    public long? MeId =>
        _todos?.MemberId is { } id ? id :
        _remote?.Tasks?.Select(t => t.Me?.MemberId).FirstOrDefault(x => x != null) is { } taskMeId ? taskMeId
        : MeFromTasks();

    /// <summary>Fallback: the one member who appears on every task that lists people is
    /// taken to be this member.</summary>
    private long? MeFromTasks() {
        // Null here means no task with people has been seen yet, which is different from an empty
        // intersection.
        HashSet<long>? candidates = null;
        foreach (var t in _remote?.Tasks ?? []) {
            if (t.People is not { Count: > 0 } ps) continue;
            var here = ps.Select(p => p.MemberId).ToHashSet();
            // Each task narrows the set. For example, people {3,7} then {7,9} leave {7}, so the
            // result is 7. Zero or several candidates left give null.
            candidates = candidates is null ? here : candidates.Intersect(here).ToHashSet();
        }
        return candidates is { Count: 1 } ? candidates.First() : null;
    }

    /// <summary>
    /// Uses the first non-empty name listed for MeId among the tasks' people, and falls back to the
    /// profile's display name.
    /// </summary>
    public string MyName => (MeId is { } id
        && _remote?.Tasks?.SelectMany(t => t.People ?? []).FirstOrDefault(p => p.MemberId == id && p.Name.Length > 0) is { Name: var n }) ? n : Profile.DisplayName;

    /// <summary>Task context for the engine; a group task takes its group's name from the
    /// pulled conversation list.</summary>
    TaskContext Ctx(DeviceTask? t = null, bool own = false) => new(MeId, OwnerFirst, OwnerFirstStart, Now,
        t?.GroupId is { } gid ? _chat?.Conversations?.FirstOrDefault(c => c.Id == gid)?.Name : null, own);
}
