using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Tray.Widget;
using TeamTaskEngine = Belvafen.Agent.Core.Tasks.TeamTaskEngine;

namespace Belvafen.Agent.Tray;

/// <summary>The team chat list and the open thread, and the small menus' state.</summary>
public sealed partial class TrayModel : IDisposable
{
    /// <summary>Whether any of the chat's small menus is open.</summary>
    public bool MenuOpen => ChatMenuOpen || QuickOpen || EmojiOpen || RowMenu is not null;

    /// <summary>A reply typed into a card's box goes to the task's chat.</summary>
    public void ReplyOnCard(TaskItem item, string text) => SendTaskChat(item, text);

    // ---- the chat list ------------------------------------------------

    /// <summary>Every row before the filter: the admin, then the conversations, and people matching the search.</summary>
    IReadOnlyList<ChatRowView> AllChatRows
    {
        get
        {
            var now = Now;
            var rows = new List<ChatRowView>();
            var admin = ChatFeed.Latest(Notes.Items);
            rows.Add(new ChatRowView("admin", OwnerNameStart, TeamTaskEngine.Initials(Status?.OwnerName ?? OwnerNameStart), false, true,
                admin is null ? "Message " + OwnerFirst : ChatFeed.Preview(admin, OwnerFirst), admin is null,
                admin is null ? "" : When(admin.CreatedAtUtc, now), ChatFeed.UnreadCount(Notes.Items), _prefs.Marked.Contains("admin"),
                true, _prefs.Muted.Contains("admin"), "", admin?.CreatedAtUtc ?? DateTimeOffset.MinValue, null));
            foreach (var c in Conversations)
            {
                var last = c.Last;
                var person = c.IsGroup ? null : (_chat?.People ?? []).FirstOrDefault(p => p.MemberId == c.WithMemberId);
                var line = last is null ? "No messages yet"
                    : last.Deleted ? "This message was deleted"
                    : (c.IsGroup && !last.ByOwner && last.ByName.Length > 0 ? First(last.ByName) + ": " : "")
                      + (last.TaskId is { } task ? "Task: " + TaskTitle(task) : ChatFiles.PreviewLine(last));
                var at = c.LastAt ?? last?.At ?? DateTimeOffset.MinValue;
                rows.Add(new ChatRowView(c.Key, c.Name, TeamTaskEngine.Initials(c.Name), c.IsGroup, false, line, last is null,
                    at == DateTimeOffset.MinValue ? "" : When(at, now), c.Unread, _prefs.Marked.Contains(c.Key),
                    _prefs.Pins.Contains(c.Key), _prefs.Muted.Contains(c.Key), person?.Status ?? "", at, c.WithMemberId,
                    c.Unread > 0 && LastMentionsMe(c)));
            }
            // A search also finds people there is no chat with yet; tapping one starts it.
            if (ChatQuery.Trim().Length > 0)
                foreach (var p in (_chat?.People ?? []).Where(p => p.MemberId != MeId && p.Name.Length > 0
                             && !Conversations.Any(c => !c.IsGroup && c.WithMemberId == p.MemberId)))
                    rows.Add(new ChatRowView(ChatKeys.Direct(p.MemberId), p.Name, TeamTaskEngine.Initials(p.Name), false, false,
                        p.Role ?? "Start a chat", true, "", 0, false, false, false, p.Status ?? "", DateTimeOffset.MinValue, p.MemberId));
            // The admin first, then the pinned in their pinned order, then the latest activity.
            return [.. rows.OrderByDescending(r => r.IsAdmin)
                .ThenBy(r => r.Pinned ? _prefs.Pins.IndexOf(r.Key) : int.MaxValue)
                .ThenByDescending(r => r.At)];
        }
    }

    static string When(DateTimeOffset at, DateTimeOffset now) =>
        at.ToLocalTime().Date == now.ToLocalTime().Date ? TeamTaskEngine.Clock(at)
            : ChatFeed.DayLabel(at.ToLocalTime().Date, now.ToLocalTime().Date);

    /// <summary>The chat list as shown: the chip's rows, narrowed by the search.</summary>
    public IReadOnlyList<ChatRowView> ChatRows
    {
        get
        {
            var q = ChatQuery.Trim();
            return [.. AllChatRows.Where(r => ChatFilter switch
                {
                    ChatChip.Unread => r.Unread > 0 || r.Marked,
                    ChatChip.Groups => r.IsGroup,
                    _ => true,
                })
                .Where(r => q.Length == 0 || r.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                    || r.Line.Contains(q, StringComparison.CurrentCultureIgnoreCase))];
        }
    }

    public int ChatUnreadRows => AllChatRows.Count(r => r.Unread > 0 || r.Marked);

    public int ChatGroupCount => Conversations.Count(c => c.IsGroup);

    public void TogglePin(string key)
    {
        ConvMenu = null;
        bool pinned = _prefs.Pins.Contains(key);
        // The list shows three pins at most, as the server keeps them.
        if (!pinned && _prefs.Pins.Count >= 3)
        {
            ShowSnack("You can pin 3 chats. Unpin one first.", ("OK", CloseSnack));
            return;
        }
        _prefs = _prefs with { Pins = pinned ? [.. _prefs.Pins.Where(k => k != key)] : [.. _prefs.Pins, key] };
        _prefs.Save();
        SyncPref(key, pinned ? "unpin" : "pin");
        Raise();
    }

    public void ToggleMute(string key)
    {
        ConvMenu = null;
        bool muted = _prefs.Muted.Contains(key);
        _prefs = _prefs with { Muted = muted ? [.. _prefs.Muted.Where(k => k != key)] : [.. _prefs.Muted, key] };
        _prefs.Save();
        SyncPref(key, muted ? "unmute" : "mute");
        Raise();
    }

    /// <summary>An unread or marked row is read; any other is marked unread by hand.</summary>
    public void ToggleUnread(ChatRowView row)
    {
        ConvMenu = null;
        if (row.Unread > 0 || row.Marked)
        {
            _prefs = _prefs.Unmark(row.Key);
            if (row.IsAdmin) ReadChat();
            else if (row.Unread > 0) SyncPref(row.Key, "read");
        }
        else
        {
            _prefs = _prefs with { Marked = [.. _prefs.Marked, row.Key] };
            _prefs.Save();
            SyncPref(row.Key, "unread");
        }
        Raise();
    }

    // ---- the open thread ----------------------------------------------

    /// <summary>The conversation open on the Chat tab; null for the admin chat or a direct chat not started yet.</summary>
    public TeamConversation? OpenConversation => Conversations.FirstOrDefault(c => c.Key == ChatOpen);

    /// <summary>The open chat's name, and a line under it: the member count, or the person's status.</summary>
    public (string Name, string Detail) ThreadHeader =>
        (ChatName(ChatOpen!), OpenConversation is { IsGroup: true } g ? $"{g.Members?.Count ?? 0} members"
            : (_chat?.People ?? []).FirstOrDefault(p => ChatOpen == ChatKeys.Direct(p.MemberId)
                || p.MemberId == OpenConversation?.WithMemberId)?.Status ?? "");

    /// <summary>Whether the member may post in the open chat, and why not.</summary>
    public (bool Can, string Note) ThreadPosting =>
        ChatOpen is { } key && IsGone(key) ? (false, "This chat was deleted.")
        : OpenConversation is { Announce: true } ? (false, "Only " + OwnerFirst + " posts here.")
        : OpenConversation is { ReadOnly: true } ? (false, "You can’t post in this chat any more.")
        : (true, "");

    /// <summary>The open thread: the server's lines with queued edits and deletes laid over, then what is still sending.</summary>
    public IReadOnlyList<TeamLine> TeamThread
    {
        get
        {
            if (ChatOpen is not { } key) return [];
            var me = MeId;
            var myName = MyMentionName ?? MyName;
            var changes = PendingChanges(key);
            var lines = new List<TeamLine>();
            var messages = _chat?.Thread is { } t && t.Key == key ? t.Messages ?? [] : [];
            foreach (var m in messages)
            {
                var msg = changes.TryGetValue(m.Id, out var change)
                    ? change.Action == "delete" ? m with { Deleted = true } : m with { Body = change.Body, Edited = true }
                    : m;
                var mine = msg.Mine ?? (me != null && msg.ByMemberId == me && !msg.ByOwner);
                var who = mine ? "You" : msg.ByOwner ? OwnerNameStart : msg.ByName;
                lines.Add(new TeamLine(msg, mine, false, who, TeamTaskEngine.Initials(msg.ByOwner ? Status?.OwnerName ?? who : msg.ByName),
                    !mine && !msg.Deleted && Mentions.MentionsMe(msg.File?.Caption ?? msg.Body, myName),
                    ChatEditsOn && ChatEdits.CanChange(msg, mine, Now)));
            }
            var initials = Initials(MyName);
            // A queued message shows until the server's copy of it arrives.
            foreach (var p in PendingChat(key))
            {
                if (lines.Any(l => l.Mine && l.Message.Body == p.Body && l.Message.At >= p.CreatedAtUtc.AddMinutes(-2))) continue;
                lines.Add(new TeamLine(new TeamMessage(0, ByMemberId: me, ByName: MyName, Body: p.Body, At: p.CreatedAtUtc, Mine: true),
                    true, true, "You", initials));
            }
            foreach (var f in PendingFileItems(key))
                lines.Add(new TeamLine(new TeamMessage(0, ByMemberId: me, ByName: MyName, Body: f.Body, At: f.CreatedAtUtc, Mine: true),
                    true, true, "You", initials, Upload: f));
            return [.. lines.OrderBy(l => l.Sending).ThenBy(l => l.Message.At)];
        }
    }

    /// <summary>Sends what was typed in the open thread: saves an edit in progress, else a new message, as a reply when one is set.</summary>
    public bool SendTeam(string text)
    {
        if (TeamEditing is not null) return SaveEdit(text);
        var body = (text ?? "").Trim();
        if (body.Length == 0 || ChatOpen is not { } key || !ThreadPosting.Can) return false;
        // Without a running agent, or when the outbox write fails, QueueChat says so, and the text
        // stays in the box.
        if (!QueueChat("send", key, body, TeamReplyTo?.Id, ChatKeys.Parse(key) is ("direct", var member) ? member : null))
            return false;
        TeamReplyTo = null;
        Raise();
        _ = RefreshChatAsync();
        return true;
    }

    public void StartTeamReply(TeamMessage message)
    {
        TeamReplyTo = message;
        TeamEditing = null;
        DeleteAsk = null;
        Raise();
        FocusRequested?.Invoke("team-composer");
    }

    public void CancelTeamReply() { TeamReplyTo = null; Raise(); }
}
