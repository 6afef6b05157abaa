using System.Linq;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Ipc;
using Belvafen.Agent.Tray.Widget;
using static Belvafen.Agent.Core.Chat.ChatKeys;
using TeamTaskEngine = Belvafen.Agent.Core.Tasks.TeamTaskEngine;

namespace Belvafen.Agent.Tray;

public sealed partial class TrayModel : IDisposable
{
    /// <summary>The task chat's read model — the open task's widget history line.</summary>
    public IReadOnlyList<TaskChatLine> TaskChat(TaskItem item)
    {
        var lines = new List<TaskChatLine>();
        var me = MeId;
        // Server messages are used only when the cached thread is this task's; otherwise the lines
        // come from the task's activity notes.
        if (!item.Own && _chat is { Thread: { Supported: true } t } && t.Key == item.ChatKey)
        {
            foreach (var m in t.Messages ?? ([]))
            {
                // If the server leaves Mine unset, a message counts as mine when it is by my
                // member id and not by the owner.
                var mine = m.Mine ?? (me != null && m.ByMemberId == me && !m.ByOwner);
                var who = mine ? "You" : m.ByOwner ? OwnerFirstStart : First(m.ByName);
                lines.Add(new(who, mine ? Initials(MyName) : m.ByOwner ? TeamTaskEngine.Initials(Status?.OwnerName ?? m.ByName) : TeamTaskEngine.Initials(m.ByName),
                    mine, m.ByOwner, m.Deleted ? "This message was deleted" : m.Body, m.At, false));
            }
        }
        else foreach (var a in (item.Task.Activity ?? []).Where(a => !string.IsNullOrWhiteSpace(a.Note)
            && (a.Action ?? "").ToLowerInvariant() is "note" or "help" or "cantdo" or "reopen" or "reopened" or "approved" or "reply" or "approve"))
        {
                // A member entry without a member id is counted as mine.
                var mine = string.Equals(a.By, "member", StringComparison.OrdinalIgnoreCase) && (a.MemberId == null || a.MemberId == me);
                // On a task of my own, the "You ..." notes describe my own actions, so they are
                // skipped.
                if (item.Own && (a.Action ?? "") == "note" && a.Note?.StartsWith("You ", StringComparison.Ordinal) == true) continue;
                var who = mine ? "You" : !string.Equals(a.By, "owner", StringComparison.OrdinalIgnoreCase) ? First(a.MemberName) is { Length: > 0 } n ? n : "A teammate" : OwnerFirstStart;
                lines.Add(new(who, mine ? Initials(MyName) : TeamTaskEngine.Initials(who == OwnerFirstStart ? Status?.OwnerName : a.MemberName), mine, !mine && who == OwnerFirstStart, a.Note.Trim(), a.At, false));
        }
        foreach (var p in PendingChat(item.ChatKey))
        {
            // A pending message is hidden once a line of mine with the same text has a time no
            // earlier than two minutes before it was queued, so the server's echo replaces the
            // local copy without showing it twice.
            if (lines.Any(l => l.Mine && l.Text == p.Body && l.At >= p.CreatedAtUtc.AddMinutes(-2))) continue;
            lines.Add(new("You", Initials(MyName), true, false, p.Body, p.CreatedAtUtc, true));
        }
        // Server, activity and pending lines are merged, so the final sort by time restores their
        // order.
        return [.. lines.OrderBy(l => l.At)];
    }

    public void SendTaskChat(TaskItem item, string text)
    {
        var body = (text ?? "").Trim();
        if (body.Length == 0 || item.Own) return;
        // With a chat version the message goes through the outbox; otherwise it is posted as a
        // task note.
        if (Status?.ChatVersion != null) QueueChat("send", item.ChatKey, body);
        else ActRemote(item, "note", body);
        // The overview tab is kept; any other tab switches to chat.
        PanelTab = PanelTab == "overview" ? PanelTab : "chat";
        Raise();
    }

    /// <summary>The task's row chat summary: messages, unread, latest, "You" when mine — from the task's chat digest or the task chat lines.</summary>
    public (int Count, int Unread, string? LastWho, string? Last, DateTimeOffset? LastAt) TaskChatSummary(TaskItem item)
    {
        if (item.Own) return (0, 0, null, null, null);
        // While this task's chat is open its unread count shows as 0.
        var open = PanelItem?.Key is { } n && n == item.Key && PanelTab == "chat";
        if (item.Task.Chat is { } c)
        {
            // The last author is matched to me by first name only, ignoring case.
            var who = c.Last?.By is { Length: > 0 } by ? string.Equals(First(by), First(MyName), StringComparison.OrdinalIgnoreCase) ? "You" : First(by) : null;
            return (c.Count, open ? 0 : c.Unread, who, c.Last?.Text, c.Last?.At);
        }
        var lines = TaskChat(item);
        var l = lines.LastOrDefault();
        // Without a digest the lines have no unread state, so unread is 0.
        return (lines.Count, 0, l?.Who, l?.Text, l?.At);
    }

    static string First(string? name) =>
        string.IsNullOrWhiteSpace(name) ? "" : name.Trim().Split(' ')[0];

    static string Initials(string? name) => TeamTaskEngine.Initials(name);

    public bool WindowVisible { get; set; }

    /// <summary>The team chat is on: the service speaks a chat version, the chat backend is on, and the entitlements
    /// include team chat — without an entitlement list, any conversation or person on the roster counts.</summary>
    public bool TeamChatOn => Status?.ChatVersion != null && _chat?.Backend == "on"
        && (Status.Entitlements is not { } e ? (_chat.Conversations?.Count ?? 0) > 0 || (_chat.People?.Count ?? 0) > 0
            : e.Contains("team_chat"));

    /// <summary>Team chat is on, yet there are no conversations and the only person on the roster is you.</summary>
    public bool ChatAlone => TeamChatOn && Conversations.Count == 0
        && (_chat?.People ?? []).All(p => p.MemberId == MeId);

    public string? ChatOpen { get; private set; }
    public ChatChip ChatFilter { get; private set; } = ChatChip.All;

    /// <summary>Which conversation's row menu is open (its key).</summary>
    public string? ConvMenu { get; private set; }
    /// <summary>The message a reply targets (null when none).</summary>
    public TeamMessage? TeamReplyTo { get; private set; }
    public (string Key, TeamMessage Msg, string Reason)? Report { get; private set; }

    /// <summary>The conversations the roster shows, in the server's order.</summary>
    public IReadOnlyList<TeamConversation> Conversations => _chat?.Conversations ?? [];

    void StartChatPolling()
    {
        // The guard makes sure the Tick handler is attached only once, because every refresh calls
        // this method.
        if (_chatTimerOn) return; _chatTimerOn = true;
        _chatTimer.Tick += async (_, _) => await RefreshChatAsync();
        _chatTimer.Start();
    }

    /// <summary>The conversation the user is looking at right now (null when none): sent with each read, and it sets the poll cadence.</summary>
    public string? ChatFocus =>
        !WindowVisible || Stage != Stage.App ? null
        : Sheet == Sheet.Leave ? "leave"
        : Tab == Tab.Chat && Push == Push.None && ChatKeys.Parse(ChatOpen) != null && !DetailId.HasValue ? ChatOpen
        : PanelItem is { Own: false } item && PanelTab == "chat" ? item.ChatKey : null;

    /// <summary>Arm the poll, then read the chat from the agent; without chat support a cached reply is dropped.</summary>
    public async Task RefreshChatAsync()
    {
        StartChatPolling();
        // Without a chat version any cached reply is cleared, but only once Status is known, so
        // startup doesn't wipe the chat early.
        if (Status?.ChatVersion == null) { if (Status != null && _chat != null) { _chat = null; Raise(); } return; }

        // inside a thread the poll tightens, outside it relaxes
        var focus = ChatFocus;
        // For example, an open thread polls every 3 seconds and the list every 15; the interval is
        // set before the read, so it applies to the next tick.
        _chatTimer.Interval = TimeSpan.FromSeconds(focus == null ? 15 : 3);

        var reply = await AgentPipeClient.GetChatAsync(focus, TimeSpan.FromSeconds(3));
        // A null reply leaves the last chat in place.
        if (reply == null) return;
        TakeChat(reply);
    }

    /// <summary>Take a chat reply: settle the local preferences against it, resolve a pending direct thread,
    /// announce what's new, and redraw when the reply's version changed.</summary>
    internal void TakeChat(ChatReply reply)
    {
        // A first reply always redraws; after that only a version change does, so a poll that
        // brings no news causes no redraw.
        var changed = reply.Version != _chat?.Version || _chat == null;
        // The previous reply is kept so HandleGone can compare the two and find conversations that
        // have disappeared.
        var lastChat = _chat;
        _chat = reply;
        HandleGone(reply, lastChat);
        if (reply.Backend == "on")
        {
            if ((reply.Conversations?.Count ?? 0) > 0) ReconcilePrefs(reply.Conversations!);
        }

        ResolveDirect();                            // a DM row may arrive after the tap
        AnnounceChat(reply);
        AnnounceLeave(reply);
        ShowNotices(reply);
        if (changed) Raise();
    }

    /// <summary>Settle the user's <see cref="ChatPrefs"/> against the server's rows; pins and mutes still waiting in the outbox are held back.</summary>
    private void ReconcilePrefs(IReadOnlyList<TeamConversation> conversations)
    {
        // Keys whose pin or mute change is still queued are collected so Reconcile keeps the local
        // choice and doesn't flip it back to the server's older state.
        HashSet<string> outSyncPinned = [], outSyncMuted = [];
        try
        {
            foreach (var o in _outbox.PendingChat())
                if (o.ChatKey is string key)
                    if (o.Action is "pin" or "unpin") outSyncPinned.Add(key);
                    else if (o.Action is "mute" or "unmute") outSyncMuted.Add(key);
        }
        catch (Exception) { }

        var reconciled = ChatPrefs.Reconcile(_prefs, conversations, outSyncPinned, outSyncMuted);
        // The prefs are only saved when Reconcile returns a different instance.
        if (reconciled != _prefs) { _prefs = reconciled; _prefs.Save(); }
    }

    /// <summary>Send a preference change for a server conversation through the outbox.</summary>
    void SyncPref(string key, string action)
    {
        // Only server conversations ("conv" keys) sync; direct keys have no server row to update
        // yet.
        if (ChatKeys.Parse(key) is { } parsed && parsed.Item1 == "conv" && Status?.ChatVersion != null)
            QueueChat(action, key, "");
    }

    /// <summary>An open direct thread switches to its conversation's key once the roster carries it.</summary>
    void ResolveDirect()
    {
        if (ChatKeys.Parse(ChatOpen) is not { } parsed || parsed.Item1 != "direct") return;
        var member = parsed.Item2;
        var conv = Conversations.FirstOrDefault(c => !c.IsGroup && c.WithMemberId == member);
        // The open thread moves to the conversation key, so focus and reads target the server row.
        if (conv != null) ChatOpen = conv.Key;
    }

    /// <summary>Notify about conversations whose unread count grew since the last poll — not the one in focus,
    /// and not a muted one unless its latest message mentions you.</summary>
    void AnnounceChat(ChatReply reply)
    {
        foreach (var conv in reply.Conversations ?? [])
        {
            // -1 marks a conversation not seen before, so the first poll only records its unread
            // count and announces nothing.
            var seen = _unreadSeen.GetValueOrDefault(conv.Id, -1);
            // The count is stored before any skip below, so a muted or focused conversation
            // doesn't announce its whole backlog later.
            _unreadSeen[conv.Id] = conv.Unread;
            var mentioned = LastMentionsMe(conv);
            // Only growth counts; an unread count that falls or stays the same after a read never
            // notifies.
            if (seen < 0 || conv.Unread <= seen || ChatFocus == conv.Key) continue;
            if (_prefs.Muted.Contains(conv.Key) && !mentioned) continue;
            if (Stage != Stage.App) continue;

            var last = conv.Last;
            var who = last == null ? "" : last.ByOwner ? OwnerFirstStart : First(last.ByName);
            var preview = last == null ? ""
                : last.TaskId.HasValue ? "Task: " + TaskTitle(last.TaskId) : ChatFiles.PreviewLine(last);
            var title = mentioned ? (who.Length > 0 ? who : "Someone") + " mentioned you in " + conv.Name
                : conv.IsGroup ? "New message in " + conv.Name : "New message from " + conv.Name;
            var body = (conv.IsGroup && who.Length > 0 && !mentioned ? who + ": " : "") + preview;
            Notify(title, body, "chat:" + conv.Key, "Open", "chat:" + conv.Key + ":" + last?.Id);
        }
    }

    string TaskTitle(long? remoteId) =>
        remoteId is long id && ItemByRemote(id) is { } item ? item.Task.Title : "a task";

    /// <summary>The Chat tab's badge: conversations unread or marked unread (not the one in focus), plus one for unread notes.</summary>
    public int ChatBadge => !TeamChatOn ? Unread.Chat
        : (ChatFeed.UnreadCount(Notes.Items) > 0 ? 1 : 0)
          + Conversations.Count(c => (c.Unread > 0 || _prefs.Marked.Contains(c.Key)) && ChatFocus != c.Key);

    /// <summary>Open a conversation on the Chat tab: any reply, edit, delete or report in progress is dropped,
    /// its manual unread mark and notices are cleared, and the chat is read again.</summary>
    public void OpenConv(string key)
    {
        // A deleted group is refused before any view state changes.
        if (IsGone(key)) { ShowSnack("This group was deleted.", ("OK", CloseSnack)); return; }
        Tab = Tab.Chat; Push = Push.None; DetailId = null; ChatOpen = key; ConvMenu = null; TeamReplyTo = null;
        TeamEditing = null; DeleteAsk = null; Report = null;
        if (key == "admin") ReadChat();
        // Opening a conversation removes any manual unread mark on it.
        _prefs = _prefs.Unmark(key);     // opening a conversation answers any manual unread mark
        History.MarkRead(e => e.Go == "chat:" + key);
        Raise();
        // An immediate read sends the new focus, which also shortens the poll interval.
        _ = RefreshChatAsync();
    }

    /// <summary>One DM tap: open the thread with this member, under a direct key when the roster doesn't carry a conversation yet.</summary>
    public void OpenDirect(long memberId)
    {
        if (!TeamChatOn) return;
        // When no roster row exists yet, a direct key opens the thread; ResolveDirect replaces it
        // once the row arrives.
        var key = Conversations.FirstOrDefault(c => !c.IsGroup && c.WithMemberId == memberId)?.Key
            ?? Direct(memberId);
        CloseDetail(); Go(Tab.Chat); OpenConv(key);
    }

    /// <summary>Back from a conversation to the Chat list.</summary>
    public void BackToChatList()
    {
        ChatOpen = null; TeamReplyTo = null; TeamEditing = null; DeleteAsk = null; Report = null; ConvMenu = null;
        Raise();
    }

    /// <summary>The Chat list's filter and search.</summary>
    public void SetChatFilter(ChatChip chip) { ChatFilter = chip; Raise(); }
    public void SetChatQuery(string q) { if (q == ChatQuery) return; ChatQuery = q; Raise(); }

    /// <summary>Open a conversation's row menu, or close it when it is already open.</summary>
    public void ToggleConvMenu(string key) { ConvMenu = ConvMenu == key ? null : key; Raise(); }
}
