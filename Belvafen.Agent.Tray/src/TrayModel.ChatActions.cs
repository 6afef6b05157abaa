/*
 * Handles the tray's chat-side actions: reporting a chat or message, editing and deleting
 * messages, mentions, conversations that disappear, service notices, leave requests and
 * shared-file state. User actions become entries appended to `_outbox`, either through `QueueChat`
 * or through `AppendLeave`. Most of them then start `RefreshChatAsync` so the next chat reply can
 * reflect them. Until that reply arrives, `PendingChat`, `PendingChanges` and `LeaveRows` read the
 * outbox back so queued work can be shown. The feature switches `ChatEditsOn`, `LeaveOn` and
 * `FilesOn` need both a version in `Status` and a matching field or flag in the last reply, and
 * state changes end with `Raise`.
 */
using Belvafen.Agent.Core;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Ipc;
using Belvafen.Agent.Core.Messages;
using Belvafen.Agent.Tray.Widget;
using System.Linq;
using System.Threading.Tasks;

namespace Belvafen.Agent.Tray;

public sealed partial class TrayModel : System.IDisposable
{
    /// <summary>
    /// Stores `Report` as (key, message, display name). With a message, the name is the first part
    /// of its sender's name. Otherwise it is taken only from a non-group conversation whose key
    /// matches, and groups or unknown keys fall back to "this person". A "conv" key that is not
    /// already open is opened and the reply target cleared.
    /// </summary>
    public void OpenReport(string key, TeamMessage? message = null)
    {
        ConvMenu = null;
        string name = message is null
            ? Conversations.FirstOrDefault(c => c.Key == key) is { IsGroup: false } convo ? First(convo.Name) : ""
            : First(message.ByName);
        Report = (key, message, name.Length > 0 ? name : "this person");
        if (ChatOpen != key && ChatKeys.Parse(key) is ("conv", _))
        {
            ChatOpen = key;
            TeamReplyTo = null;
        }
        Raise();
    }

    public void CloseReport()
    {
        Report = null;
        Raise();
    }

    /// <summary>
    /// `Item2` set means a single message is being reported, otherwise the last 5 messages with
    /// that person go along; `Item3` is the display name chosen in `OpenReport`.
    /// </summary>
    public string ReportHint => Report is { } r
        ? (r.Item2 is not null
              ? OwnerFirstStart + ", your admin, gets this message and your note."
              : OwnerFirstStart + ", your admin, gets your last 5 messages with " + r.Item3 + " and your note.")
          + " Nothing else from your chats. " + r.Item3 + " is told a report was made."
        : "";

    /// <summary>
    /// A "direct" key is swapped for the key of the loaded one-to-one conversation with that
    /// member, when there is one; otherwise the stored key is sent as is. If queueing fails,
    /// `Report` stays set so the user can try again.
    /// </summary>
    public void SendReport(string? note)
    {
        if (Report is not { } r) return;
        string key = ChatKeys.Parse(r.Item1) is ("direct", var member) &&
                     Conversations.FirstOrDefault(c => !c.IsGroup && c.WithMemberId == member) is { } direct
            ? direct.Key
            : r.Item1;
        if (!QueueChat("report", key,
            string.IsNullOrWhiteSpace(note) ? "Reported from the Belvafen app" : note.Trim(), r.Item2?.Id)) return;
        Report = null;
        ShowSnack("Reported to " + OwnerFirst + ". Only " +
            (r.Item2 is not null ? "that message" : "your last 5 messages with " + r.Item3) + " went with it.",
            ("OK", CloseSnack));
    }

    /// <summary>
    /// Returns false without writing when `Status` has no `ChatVersion`, or when the append throws;
    /// callers use the result to decide whether to close their UI.
    /// </summary>
    bool QueueChat(string action, string key, string body, long? messageId = null, long? memberId = null)
    {
        if (Status?.ChatVersion is null)
        {
            ShowSnack("Belvafen isn’t running, so this can’t be sent yet. Try again in a moment.", ("OK", CloseSnack));
            return false;
        }
        // Any outbox write failure is reported to the user and swallowed; the result tells
        // whether the append happened.
        try { _outbox.AppendChat(action, key, body, messageId, memberId); return true; }
        catch (System.Exception) { ShowSnack("That didn’t save. Try again.", ("OK", CloseSnack)); return false; }
    }

    /// <summary>
    /// Only "send" entries for this chat key are returned, and a read failure yields an empty list
    /// instead of an exception.
    /// </summary>
    System.Collections.Generic.IReadOnlyList<OutboxReply> PendingChat(string key)
    {
        try { return [.. _outbox.PendingChat().Where(i => i.Action == "send" && i.ChatKey == key)]; }
        catch (System.Exception) { return System.Array.Empty<OutboxReply>(); }
    }

    /// <summary>
    /// Sets model state directly from given replies, marking the status as known, and runs no
    /// refresh.
    /// </summary>
    internal void UseForPreview(
        AgentStatus status, TasksReply tasks, ChatReply chat,
        TodosReply? todos = null, TraySettings? settings = null,
        bool inApp = false, ITaskSource? local = null)
    {
        _previewApp = inApp;
        if (local != null) Tasks = local;
        if (settings is not null) Settings = settings;
        Status = status;
        StatusKnown = true;
        _remote = tasks; _remoteVersion = tasks?.Version;
        _chat = chat;
        _todos = todos; _todosVersion = todos?.Version;
    }

    /// <summary>
    /// Null whenever work hours are off, so no break note is computed then.
    /// </summary>
    public string? BreakNote => WorkHoursOn
        ? Belvafen.Agent.Core.Work.BreakLimit.Note(Status?.WorkRules, Timer.LiveBreak(Now))
        : null;

    /// <summary>
    /// Needs a chat version in `Status` and a non-null `Gone` list in the last chat reply.
    /// </summary>
    public bool ChatEditsOn => Status?.ChatVersion is not null && _chat?.Gone is not null;

    public TeamMessage? TeamEditing { get; private set; }

    public TeamMessage? DeleteAsk { get; private set; }

    /// <summary>
    /// Files are refused, and so are messages that `ChatEdits.CanChange` rules out at `Now`.
    /// Entering edit mode clears the reply target and any pending delete so only one composer mode
    /// is active.
    /// </summary>
    public void StartEdit(TeamMessage m)
    {
        if (!ChatEditsOn) return;
        if (m.File is not null)
        {
            ShowSnack("A file can’t be edited. Delete it and send it again.", ("OK", CloseSnack));
            return;
        }
        if (!ChatEdits.CanChange(m, true, Now))
        {
            ShowSnack("You can change a message for 15 minutes after sending it.", ("OK", CloseSnack));
            return;
        }
        TeamEditing = m;
        TeamReplyTo = null;
        DeleteAsk = null;
        Raise();
        FocusRequested?.Invoke("team-composer");
    }

    public void CancelEdit()
    {
        TeamEditing = null;
        Raise();
    }

    /// <summary>
    /// Returns false only when edit mode should continue (nothing being edited, no open chat, or
    /// empty text). Otherwise edit mode ends and it returns true, even when nothing was queued.
    /// </summary>
    public bool SaveEdit(string? text)
    {
        if (TeamEditing is not { } m || ChatOpen is not { } key) return false;
        string next = (text ?? "").Trim();
        if (next.Length == 0)
        {
            ShowSnack("Type something, or delete the message instead.", ("OK", CloseSnack));
            return false;
        }
        TeamEditing = null;
        // Text equal to the original after trimming queues nothing.
        if (next == m.Body.Trim()) { Raise(); return true; }
        // Checked again because time passes while the user types; an edit begun at 14 minutes may
        // be saved after the window closed.
        if (!ChatEdits.CanChange(m, true, Now))
        {
            ShowSnack("You can change a message for 15 minutes after sending it.", ("OK", CloseSnack));
            return true;
        }
        // The result is ignored; a failed write already showed its own snack.
        QueueChat("edit", key, next, m.Id);
        Raise();
        RefreshChatAsync();
        return true;
    }

    public void AskDelete(TeamMessage m)
    {
        if (!ChatEditsOn) return;
        if (!ChatEdits.CanChange(m, true, Now))
        {
            ShowSnack("You can change a message for 15 minutes after sending it.", ("OK", CloseSnack));
            return;
        }
        DeleteAsk = m;
        Raise();
    }

    public void CancelDelete()
    {
        DeleteAsk = null;
        Raise();
    }

    /// <summary>
    /// The window is checked again at confirm time. `DeleteAsk` is cleared and a refresh started
    /// whether or not anything was queued.
    /// </summary>
    public void ConfirmDelete()
    {
        if (DeleteAsk is { } m && ChatOpen is { } key)
        {
            if (ChatEdits.CanChange(m, true, Now))
            {
                QueueChat("delete", key, "", m.Id);
                // Deleting the message being edited ends that edit too.
                if (TeamEditing?.Id == m.Id) TeamEditing = null;
            }
            else ShowSnack("You can change a message for 15 minutes after sending it.",
                ("OK", CloseSnack));
        }
        DeleteAsk = null;
        Raise();
        RefreshChatAsync();
    }

    /// <summary>
    /// Maps message id to its pending change for this chat, in outbox order: a later edit
    /// overwrites an earlier one, but once a delete is recorded, later edits for that id are
    /// skipped. Example: edit "a", delete, edit "b" gives ("delete", ""). If reading throws,
    /// whatever was collected so far is returned.
    /// </summary>
    System.Collections.Generic.Dictionary<long, (string Action, string Body)> PendingChanges(string key)
    {
        var map = new System.Collections.Generic.Dictionary<long, (string, string)>();
        try
        {
            // Only edits and deletes change a message; a reply or a report only points at one.
            foreach (var it in _outbox.PendingChat().Where(i => i.MessageId is { } &&
                     i.Action is "edit" or "delete" && i.ChatKey == key))
            {
                if (map.TryGetValue(it.MessageId!.Value, out var have) && have.Item1 == "delete") continue;
                map[it.MessageId!.Value] = (it.Action, it.Body);
            }
        }
        catch (System.Exception) { }
        return map;
    }

    /// <summary>
    /// Looks for my member id in every conversation's member list and takes the first non-empty
    /// name, falling back to `MyName` when none is found or `MeId` is null.
    /// </summary>
    public string? MyMentionName => (MeId is { } me
        ? Conversations.SelectMany(c => c.Members ?? System.Array.Empty<TeamMember>())
            .FirstOrDefault(p => p.MemberId == me && p.Name.Length > 0)?.Name
        : null) ?? MyName;

    /// <summary>
    /// Empty unless the open conversation is a group. Excludes me both by id and by name, ignoring
    /// case. Adds the owner as member id 0 with role "Admin" unless a member already has that
    /// trimmed name.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<TeamMember> MentionPeople
    {
        get
        {
            var convo = OpenConversation;
            if (convo is not { IsGroup: true }) return System.Array.Empty<TeamMember>();
            var me = MeId;
            var mine = MyMentionName;
            var list = (convo.Members ?? System.Array.Empty<TeamMember>()).Where(p =>
                p.MemberId != me && p.Name.Length > 0 &&
                !string.Equals(p.Name, mine, System.StringComparison.OrdinalIgnoreCase)).ToList();
            if (Status?.OwnerName is { Length: > 0 } owner &&
                list.All(p => !string.Equals(p.Name, owner.Trim(), System.StringComparison.OrdinalIgnoreCase)))
                list.Add(new TeamMember(0, owner.Trim(), "Admin", null));
            return list;
        }
    }

    public System.Collections.Generic.IReadOnlyList<string> MentionNames
    {
        get
        {
            var names = new System.Collections.Generic.List<string>();
            names.AddRange(MentionPeople.Select(p => p.Name));
            names.Add(MyMentionName);
            return names;
        }
    }

    /// <summary>
    /// Only a group's last message counts, and only if it is neither deleted nor linked to a task.
    /// `Mine` from the reply is used when present; otherwise authorship is judged by member id and
    /// not being the owner. For a file, its caption is checked.
    /// </summary>
    bool LastMentionsMe(TeamConversation c)
    {
        if (!c.IsGroup || c.Last is not { Deleted: false, TaskId: null } last) return false;
        bool mine = last.Mine ?? (MeId is { } me && last.ByMemberId == me && !last.ByOwner);
        return !mine && Mentions.MentionsMe(last.File is { } file ? file.Caption ?? "" : last.Body, MyMentionName);
    }

    /// <summary>
    /// Each gone conversation id is handled once, tracked by `_goneSeen`. Saved prefs are rewritten
    /// only when `Forget` returned a new object. When the gone chat is open, every chat mode is
    /// cleared; the group or chat wording comes from the previous reply and defaults to group when
    /// the id is not found there.
    /// </summary>
    void HandleGone(ChatReply reply, ChatReply? before)
    {
        foreach (var id in reply.Gone ?? System.Array.Empty<long>())
        {
            if (!_goneSeen.Add(id)) continue;
            string key = ChatKeys.Conversation(id);
            var forgot = _prefs.Forget(key);
            if (!ReferenceEquals(forgot, _prefs))
            {
                _prefs = forgot;
                _prefs.Save();
            }
            _unreadSeen.Remove(id);
            History.MarkRead(e => e.Go == "chat:" + key);
            if (ChatOpen != key) continue;
            bool group = before?.Conversations?.FirstOrDefault(c => c.Id == id)?.IsGroup ?? true;
            ChatOpen = null;
            TeamReplyTo = null;
            TeamEditing = null;
            DeleteAsk = null;
            Report = null;
            ShowSnack(group ? "This group was deleted." : "This chat was deleted.",
                ("OK", CloseSnack));
        }
    }

    public bool IsGone(string key)
        => ChatKeys.Parse(key) is ("conv", var id) && _goneSeen.Contains(id);

    /// <summary>
    /// Each notice id is shown at most once; a notice with empty text is marked seen but not shown.
    /// </summary>
    void ShowNotices(ChatReply reply)
    {
        foreach (var n in reply.Notices ?? System.Array.Empty<ChatNotice>())
        {
            if (!_noticesShown.Add(n.Id) || n.Text.Length == 0) continue;
            ShowSnack(n.Text, ("OK", CloseSnack));
        }
    }

    public bool LeaveOn => Status?.ChatVersion is not null && _chat?.Leave is not null;

    public string? TodayNote => Belvafen.Agent.Core.Work.LeaveDays.TodayNote(Status?.WorkRules);

    /// <summary>
    /// Pending "leave" outbox entries come first as "Sending…" rows, one per date, with no cap.
    /// Server asks for those dates are hidden, and `Recent` fills up to 5 rows in total: 2 pending
    /// rows ask it for 3, while 7 pending rows ask for 0 through `Math.Max`.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<LeaveRow> LeaveRows
    {
        get
        {
            var today = System.DateOnly.FromDateTime(Now.LocalDateTime);
            var rows = new System.Collections.Generic.List<LeaveRow>();
            var sending = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            try
            {
                foreach (var it in _outbox.PendingChat().Where(i => i.Action == "leave"))
                {
                    var a = MessageOutbox.ReadLeave(it);
                    if (a is null || !sending.Add(a.Date)) continue;
                    rows.Add(new LeaveRow(
                        Belvafen.Agent.Core.Work.LeaveDays.Label(
                            new Belvafen.Agent.Core.Work.LeaveAsk(0, a.Date, a.Half, "requested", "", null, null),
                            today),
                        "Sending…", a.Note, Sending: true));
                }
            }
            catch (System.Exception) { }
            foreach (var a in Belvafen.Agent.Core.Work.LeaveDays.Recent(
                (_chat?.Leave ?? System.Array.Empty<Belvafen.Agent.Core.Work.LeaveAsk>())
                    .Where(x => !sending.Contains(x.Date)), today, System.Math.Max(0, 5 - rows.Count)))
                rows.Add(new LeaveRow(
                    Belvafen.Agent.Core.Work.LeaveDays.Label(a, today),
                    Belvafen.Agent.Core.Work.LeaveDays.StatusLabel(a.Status),
                    a.Note, false));
            return rows;
        }
    }

    public void OpenLeave()
    {
        if (!LeaveOn) return;
        OpenSheet(global::Belvafen.Agent.Tray.Sheet.Leave);
        RefreshChatAsync();
    }

    /// <summary>
    /// Returns an error text to show, or null on success, which closes the sheet. `LeaveDays.Check`
    /// must return null before `day!.Value` is read.
    /// </summary>
    public string? AskLeave(System.DateOnly? day, bool half, string? note)
    {
        if (!LeaveOn) return "Belvafen isn’t running, so this can’t be sent yet. Try again in a moment.";
        string? why = Belvafen.Agent.Core.Work.LeaveDays.Check(day,
            System.DateOnly.FromDateTime(Now.LocalDateTime));
        if (why is not null) return why;
        try { _outbox.AppendLeave(Belvafen.Agent.Core.Work.LeaveDays.Request(day!.Value, half, note)); }
        catch (System.Exception) { return "That didn’t save. Try again."; }
        Sheet = global::Belvafen.Agent.Tray.Sheet.None;
        ShowSnack("Sent. Your admin will answer here.", ("OK", CloseSnack));
        RefreshChatAsync();
        return null;
    }

    /// <summary>
    /// Every ask's status is recorded on each reply. A notice fires only when an ask seen as
    /// "requested" now reads approved or declined while `Stage` is App. Asks first seen already
    /// decided produce no notice, and changes recorded outside App are not announced later.
    /// </summary>
    void AnnounceLeave(ChatReply reply)
    {
        var asks = reply.Leave;
        if (asks is null) return;
        var today = System.DateOnly.FromDateTime(Now.LocalDateTime);
        foreach (var a in asks)
        {
            string? before = _leaveSeen.GetValueOrDefault(a.Id);
            _leaveSeen[a.Id] = a.Status;
            if (before != "requested" || a.Status is not ("approved" or "declined") ||
                Stage != Belvafen.Agent.Tray.Stage.App) continue;
            string when = Belvafen.Agent.Core.Work.LeaveDays.Label(a, today);
            Notify(
                a.Status == "approved" ? OwnerFirstStart + " approved your day off"
                                       : OwnerFirstStart + " couldn’t give you that day off",
                when, "home", "Open", "leave:" + a.Id + ":" + a.Status);
        }
    }

    public System.Func<string, string, string>? SaveAsPicker { get; set; }

    public event System.Action<string, string>? ViewerRequested;

    /// <summary>
    /// Unlike `FilesSupported`, this also needs `Info.CanSend`.
    /// </summary>
    public bool FilesOn => Status?.FilesVersion is { } && _files is { Supported: true, Info.CanSend: true };

    public bool FilesSupported => Status?.FilesVersion is { } && _files is { Supported: true };

    /// <summary>
    /// Falls back to 1 GiB (1,073,741,824 bytes) when no positive limit is reported.
    /// </summary>
    public long FileMaxBytes => _files?.Info?.MaxBytes is { } m && m > 0 ? m : 1024L * 1024 * 1024;

    /// <summary>
    /// Busy while any local copy runs, any download is busy, or any preview is "working".
    /// </summary>
    public bool FilesBusy =>
        _copying.Count > 0 ||
        (_files?.Downloads ?? System.Array.Empty<Belvafen.Agent.Core.Chat.FileState>()).Any(s => s.Busy) ||
        (_files?.Previews ?? System.Array.Empty<Belvafen.Agent.Core.Chat.FileState>()).Any(s => s.State == "working");

    public System.Collections.Generic.IReadOnlyList<Belvafen.Agent.Core.Chat.SharedFile> SharedFiles =>
        _files?.Shared ?? System.Array.Empty<Belvafen.Agent.Core.Chat.SharedFile>();

    /// <summary>
    /// Joins the files version, `FilesOn`, the copy count and each attachment key's path:described
    /// pairs into one string.
    /// </summary>
    public string FilesSignature =>
        _files?.Version + "|" + FilesOn + "|" + _copying.Count + "|" +
        string.Join(",", _attach.Select(a => a.Key + "=" +
            string.Join(";", a.Value.Select(d => d.Path + ":" + d.Described))));

    /// <summary>
    /// Without a files version, the cached files are dropped, but only once `Status` itself is
    /// known. Otherwise a refresh runs when nothing is cached, the version moved, or work is still
    /// busy, so busy states keep being polled.
    /// </summary>
    async Task RefreshFilesIfMovedAsync()
    {
        if (Status?.FilesVersion is not { } fv)
        { if (_files is not null && Status is not null) _files = null; return; }
        if (_files is null || fv != _files.Version || FilesBusy)
            await RefreshFilesAsync();
    }

    /// <summary>
    /// `ConfigureAwait(true)` resumes on the captured context before `TakeFiles`, and a null result
    /// leaves the current files state untouched.
    /// </summary>
    internal async System.Threading.Tasks.Task RefreshFilesAsync(Belvafen.Agent.Core.Chat.FileAsk? ask = null)
    {
        if (Status?.FilesVersion is not { } fv) return;
        var r = await _filesPipe(ask).ConfigureAwait(true);
        if (r is not null) TakeFiles(r);
    }
}
