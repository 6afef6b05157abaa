using System.Text.Json;

using Microsoft.Extensions.Logging;

using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Ipc;
using Belvafen.Agent.Core.Messages;
using Belvafen.Agent.Core.Work;

namespace Belvafen.Agent.Core.Chat;

/// <summary>
/// The PC's team chat copy. The snapshot the UI reads is replaced whole and never half-filled,
/// the backend state is unknown until a read proves otherwise, and every queued item that was
/// tried leaves the queue.
/// </summary>
public sealed class TeamChatSync
{
    public const string LeaveFocus = "leave";

    public static readonly TimeSpan ListEvery = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan FocusEvery = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan FocusFresh = TimeSpan.FromSeconds(12);
    public static readonly TimeSpan OffRecheck = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan PeopleEvery = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan LeaveEvery = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan NoticeKeep = TimeSpan.FromMinutes(10);

    private readonly BackendClient _backend;
    private readonly MessageOutbox _outbox;
    private readonly ILogger _logger;

    /// <summary>Guards the backend copy; the snapshot itself is read without it, but never torn.</summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Version starts at 0 and only grows.
    /// </summary>
    private ChatReply _snapshot = new(Supported: true, Backend: "unknown", null, null, null, null, 0, null, null, null);
    private string _fingerprint = "";

    // Backend truth, kept apart from the published snapshot so a send can patch one row without
    // a background pull putting the old value back. Replaced with new objects under _lock.
    private IReadOnlyList<TeamConversation> _conversations = [];
    private IReadOnlyList<TeamMember> _people = [];
    private readonly Dictionary<string, ChatThread> _threads = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _readUpTo = new(StringComparer.Ordinal);
    private readonly List<long> _gone = [];
    private readonly List<ChatNotice> _notices = [];
    private string _backendState = "unknown";
    private IReadOnlyList<LeaveAsk>? _leave;
    private (string Key, DateTimeOffset Since)? _focus;

    private DateTimeOffset _nextList = DateTimeOffset.MinValue;
    private DateTimeOffset _nextPeople = DateTimeOffset.MinValue;
    private DateTimeOffset _nextThread = DateTimeOffset.MinValue;
    private DateTimeOffset _nextLeave = DateTimeOffset.MinValue;

    private readonly Func<DateTimeOffset> _clock;

    public TeamChatSync(
        BackendClient backend,
        MessageOutbox outbox,
        ILogger<TeamChatSync> logger,
        Func<DateTimeOffset>? clock = null)
    {
        _backend = backend;
        _outbox = outbox;
        _logger = logger;
        // The clock can be supplied from outside; every schedule and notice age is measured
        // against it.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The snapshot is swapped whole with Volatile, so readers need no lock and always see one
    /// complete reply.
    /// </summary>
    public ChatReply Snapshot => Volatile.Read(ref _snapshot);
    public int Version => Snapshot.Version;

    /// <summary>The conversation the overlay has open, polled fast while a client watches it.</summary>
    public ChatReply Focus(string? key)
    {
        lock (_lock)
        {
            if (key == LeaveFocus)
            {
                // Switching INTO the screen refetches at once: the calendar should be current the
                // instant it is opened, not on the next scheduled pull.
                if (_focus?.Key != LeaveFocus) _nextLeave = DateTimeOffset.MinValue;
                // Every Focus call renews Since. A client has to call again within twelve seconds
                // to keep fast polling.
                _focus = (LeaveFocus, _clock());
            }
            else if (ChatKeys.Parse(key) is null)
                _focus = null;
            else
            {
                // Switching to ANOTHER conversation must fetch it at once: otherwise the client
                // waits out the old throttle and shows the last conversation until a pull lands.
                if (_focus?.Key != key) _nextThread = DateTimeOffset.MinValue;
                _focus = (key, _clock());
            }
            PublishLocked();
        }
        return Snapshot;
    }

    /// <summary>
    /// True when the client might have something to do, so the heartbeat is allowed to knock.
    /// A send waiting in the queue counts too - otherwise a message could sit until the next list
    /// poll.
    /// </summary>
    public bool Due
    {
        get
        {
            var now = _clock();
            return HasQueued
                || now >= _nextList || now >= _nextLeave
                || (FocusKey(now) is not null && now >= _nextThread);
        }
    }

    private bool HasQueued
    {
        get
        {
            // A queue that cannot be read counts as empty, so Due never throws.
            try { return _outbox.PendingChat().Count > 0; }
            catch (Exception) { return false; }
        }
    }

    /// <summary>The key a pull should hit right now: null when no client is focused, or it went stale.</summary>
    private string? FocusKey(DateTimeOffset now)
        => _focus is { } f && f.Key != LeaveFocus && now - f.Since <= FocusFresh ? f.Key : null;

    /// <summary>Push what is queued; then read. Safe to call often.</summary>
    public async Task SyncAsync(string deviceToken, CancellationToken ct)
    {
        // A backend the request could not reach is never the same as one that refused: a
        // transport failure in one step is logged and the next step still runs. Only a rejected
        // DEVICE while sending ends the heartbeat outright.
        var drained = new Drained(false, false);
        try
        {
            // Drain per-item rather than per-request: only the items that were tried are
            // removed, the rest wait for the next heartbeat that can get through.
            drained = await DrainAsync(deviceToken, ct);
        }
        catch (Exception e) when (IsDeferred(e, ct))
        {
            _logger.LogDebug("Team chat send deferred: {Error}", e.Message);
        }
        catch (DeviceRejectedException) { return; }

        var now = _clock();
        try
        {
            // A batch that posted anything forces a list pull now, so the client sees its own
            // change without waiting up to fifteen seconds.
            if (now >= _nextList || drained.Chat) await PullListAsync(deviceToken, now, ct);
            var taskFocused = FocusKey(now)?.StartsWith("task:", StringComparison.Ordinal) == true;
            // Task chats are still pulled while team chat is "off", because they do not depend on
            // the conversation list. FocusKey turns null once the last Focus call is more than
            // twelve seconds old, which stops the fast polling.
            if (FocusKey(now) is { } focus && (now >= _nextThread || drained.Chat)
                && (taskFocused || _backendState != "off"))
            {
                await PullThreadAsync(deviceToken, focus, ct);
                _nextThread = _clock() + FocusEvery;
            }
        }
        catch (Exception e) when (IsDeferred(e, ct))
        {
            _logger.LogDebug("Team chat sync deferred: {Error}", e.Message);
        }
        catch (DeviceRejectedException) { }

        // Independent of the two above on purpose: a backend with team chat off may still
        // serve day-off asks.
        try
        {
            if (now >= _nextLeave || drained.Leave) await PullLeaveAsync(deviceToken, now, ct);
        }
        catch (Exception e) when (IsDeferred(e, ct))
        {
            _logger.LogDebug("Day-off asks sync deferred: {Error}", e.Message);
            // A failed day-off read waits a full interval before retrying, instead of knocking on
            // every heartbeat.
            _nextLeave = now + LeaveEvery;
        }
        catch (DeviceRejectedException) { }

        Publish();
    }

    /// <summary>The device left the team: nothing of it stays.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            _conversations = [];
            _people = [];
            _threads.Clear();
            _readUpTo.Clear();
            _gone.Clear();
            _notices.Clear();
            _leave = null;
            _backendState = "unknown";
            _nextList = _nextPeople = _nextThread = _nextLeave = DateTimeOffset.MinValue;
            _focus = null;
            PublishLocked();
        }
    }

    private async Task PullListAsync(string token, DateTimeOffset now, CancellationToken ct)
    {
        var conversations = await _backend.GetConversationsAsync(token, ct);
        if (conversations is null)
        {
            if (_backendState != "off")
                _logger.LogInformation("This backend has no team chat for the PC (older backend or plan): the admin chat only");
            lock (_lock)
            {
                _backendState = "off";
                _conversations = [];
                _people = [];
            }
            // A backend without team chat is asked again only every ten minutes.
            _nextList = now + OffRecheck;
            return;
        }

        // People are refetched on every return to "on", not only on their five-minute schedule.
        if (now >= _nextPeople || _backendState != "on")
        {
            var people = await _backend.GetChatPeopleAsync(token, ct);
            lock (_lock) _people = people ?? [];
            _nextPeople = now + PeopleEvery;
        }

        IReadOnlyList<long> deletedIds;
        lock (_lock)
        {
            // A conversation that was in the last live list and is missing from this one was
            // deleted on the server.
            deletedIds = _backendState == "on" && conversations.Count > 0
                ? _conversations.Select(c => c.Id)
                    .Where(id => conversations.All(c => c.Id != id)).ToList()
                : [];
            _backendState = "on";
            _conversations = conversations
                .Select(c => _readUpTo.ContainsKey(c.Key) && FocusKey(now) == c.Key
                    ? c with { Unread = 0 }
                    : c)
                .ToList();
        }
        foreach (var id in deletedIds) Drop(id);

        _nextList = now + ListEvery;
    }

    private async Task PullThreadAsync(string token, string key, CancellationToken ct)
    {
        var (kind, id) = ChatKeys.Parse(key)!.Value;
        // No thread detail exists for a direct conversation: it is stored empty until someone
        // sends the first message.
        if (kind == "direct")
        {
            // A direct key has nothing to fetch, so it is stored as loaded with no messages.
            Remember(new ChatThread(key, [], true, _clock()));
            return;
        }

        IReadOnlyList<TeamMessage>? messages;
        if (kind == "task")
        {
            messages = await _backend.GetTaskChatAsync(token, id, ct);
        }
        else
        {
            var (found, gone) = await _backend.FetchConversationAsync(token, id, ct);
            if (gone) { Drop(id); return; }
            messages = found;
        }

        Remember(new ChatThread(key, messages ?? [], messages is not null, _clock()));
        if (messages is null) return;

        // This is the highest id among messages not sent by this device, or 0 when there are none.
        // For example, ids 5 (own), 7 and 9 give 9.
        var newest = messages.Where(m => !m.Mine.GetValueOrDefault()).Select(m => m.Id).DefaultIfEmpty(0).Max();
        var read = _readUpTo.GetValueOrDefault(key);
        // A conversation the backend still counts as unread is marked read again, so an unread
        // badge settles on the next pull even when the earlier mark-read answer was lost.
        var catchUp = kind == "conv"
            && _conversations.FirstOrDefault(c => c.Id == id) is { Unread: > 0 };
        // The first visit to a key always marks it read, because the key is absent from _readUpTo
        // until a mark-read succeeds.
        if (newest > read || catchUp || !_readUpTo.ContainsKey(key))
        {
            try
            {
                if (kind == "task") await _backend.MarkTaskChatReadAsync(token, id, ct);
                else if (await _backend.MarkConversationReadAsync(token, id, ct) == ChatWriteOutcome.Gone)
                { Drop(id); return; }
                lock (_lock)
                {
                    // The read position is recorded only after the backend accepted the mark. A
                    // deferred mark is therefore tried again on the next pull.
                    _readUpTo[key] = newest;
                    _conversations = _conversations.Select(c =>
                        c.Id == id && kind == "conv" ? c with { Unread = 0 } : c).ToList();
                }
            }
            catch (Exception e) when (IsDeferred(e, ct))
            {
                _logger.LogDebug("Marking a chat read deferred: {Error}", e.Message);
            }
        }
    }

    /// <summary>The team's day-off asks; when the backend has none to give, checked again less often.</summary>
    private async Task PullLeaveAsync(string token, DateTimeOffset now, CancellationToken ct)
    {
        var leave = await _backend.GetLeaveAsync(token, ct);
        lock (_lock) _leave = leave;
        _nextLeave = now + (leave is null ? OffRecheck : LeaveEvery);
    }

    /// <summary>
    /// A conversation the backend reports gone (deleted there). Forgotten everywhere along with
    /// its queued work, and kept in _gone so clients holding their own copy can drop it too.
    /// </summary>
    private void Drop(long id)
    {
        var key = ChatKeys.Conversation(id);
        lock (_lock)
        {
            _conversations = _conversations.Where(c => c.Id != id).ToList();
            _threads.Remove(key);
            _readUpTo.Remove(key);
            if (!_gone.Contains(id))
            {
                _gone.Add(id);
                // Only the twenty most recent deleted ids are reported; the oldest falls off.
                if (_gone.Count > 20) _gone.RemoveAt(0);
            }
        }
        try { _outbox.RemoveChat(key); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        _logger.LogInformation("Chat {Id} was deleted on the server: dropped here", id);
    }

    private void Remember(ChatThread thread)
    {
        lock (_lock)
        {
            _threads[thread.Key] = thread;
            // At most twelve threads are kept. The oldest by SyncedAt go first, and the focused
            // one is never evicted. For example, fourteen threads lose their two oldest
            // non-focused entries.
            if (_threads.Count <= 12) return;
            foreach (var k in _threads.Values.Where(t => t.Key != _focus?.Key)
                         .OrderBy(t => t.SyncedAt).Take(_threads.Count - 12).ToList())
                _threads.Remove(k.Key);
        }
    }

    /// <summary>Attempt everything queued once; every item tried leaves the queue, whatever the answer.</summary>
    private async Task<Drained> DrainAsync(string token, CancellationToken ct)
    {
        var items = _outbox.PendingChat();
        if (items.Count == 0) return new Drained(false, false);

        var attempted = new List<string>();
        var deleted = new HashSet<string>(StringComparer.Ordinal);
        var leaveAsked = false;
        try
        {
            foreach (var item in items)
            {
                // Once a conversation is found deleted, its later items in this batch are not
                // posted. They still count as attempted, so they leave the queue too.
                if (item.ChatKey is not null && deleted.Contains(item.ChatKey))
                {
                    attempted.Add(item.Id);
                    continue;
                }
                var result = await PostAsync(token, item, ct);
                attempted.Add(item.Id);
                // Only a day-off ask, which shares the "leave" action name with the focus key,
                // sets this. That makes the day-off list refetch straight after the ask instead of
                // waiting out its five-minute schedule.
                leaveAsked |= item.Action == LeaveFocus;

                // A 410 on an edit, a delete or a report may mean only the message is gone, not
                // the conversation: when the conversation is still in the backend's list, the
                // answer is treated as a refusal of this item alone.
                if (result.Outcome == ChatWriteOutcome.Gone && item.Action is "edit" or "delete" or "report"
                    && ChatKeys.Parse(item.ChatKey) is ("conv", var checkId))
                {
                    // This is an extra list read to tell a gone message from a gone conversation.
                    // If that read returns null, or the conversation is absent, the item stays
                    // Gone and the conversation is dropped below.
                    if ((await _backend.GetConversationsAsync(token, ct))?
                            .Any(c => c.Id == checkId) == true)
                    {
                        result = result with { Outcome = ChatWriteOutcome.Refused };
                    }
                }
                switch (result.Outcome)
                {
                    case ChatWriteOutcome.Gone when ChatKeys.Parse(item.ChatKey) is ("conv", var dropId):
                    {
                        // A deleted conversation: recording the key skips the rest of this batch's
                        // items for that chat.
                        deleted.Add(item.ChatKey!);
                        Drop(dropId);
                        break;
                    }
                    case ChatWriteOutcome.Gone:
                    case ChatWriteOutcome.Refused:
                    case ChatWriteOutcome.Off:
                        // The backend weighed the item and said no: it is dropped, with a notice
                        // where one applies.
                        _logger.LogWarning("The backend refused a team chat {Action}; dropping it", item.Action);
                        var notice = NoticeText(item, result);
                        if (notice is not null)
                            AddNotice(new ChatNotice(item.Id, item.ChatKey ?? "", item.Action ?? "", notice,
                                _clock()));
                        break;

                    case ChatWriteOutcome.Done:
                        Applied(item, result);
                        break;
                }
            }
        }
        finally
        {
            // This runs even when a post throws. Items already tried leave the queue, and items
            // never reached stay for the next heartbeat.
            _outbox.Remove(attempted);
        }
        return new Drained(attempted.Count > 0, leaveAsked);
    }

    private void AddNotice(ChatNotice notice)
    {
        lock (_lock)
        {
            // Notices older than ten minutes expire here and again on every publish. At most ten
            // are kept, with the oldest removed first.
            _notices.RemoveAll(n => n.At < notice.At - NoticeKeep);
            _notices.Add(notice);
            if (_notices.Count > 10) _notices.RemoveAt(0);
        }
    }

    /// <summary>
    /// What went on the server also goes on here, at once, instead of waiting for the next pull.
    /// </summary>
    private void Applied(OutboxReply item, ChatWriteResult result)
    {
        if (ChatKeys.Parse(item.ChatKey) is not ("conv", var id)) return;
        lock (_lock)
        {
            switch (item.Action)
            {
                case "edit" or "delete" when item.MessageId is { } messageId
                    && _threads.TryGetValue(item.ChatKey!, out var thread):
                    // The backend's own line patches the row when it sent one back; otherwise the
                    // local change is applied.
                    var messages = (thread.Messages ?? []).Select(m => m.Id == messageId
                            ? (result.Line is { } line && line.Id == messageId
                                // The server's line keeps the local side when it does not say
                                // whose it is.
                                ? line with { Mine = line.Mine ?? m.Mine }
                                : item.Action == "delete"
                                    ? m with { Deleted = true, Body = "" }
                                    : m with { Body = item.Body, Edited = true })
                            : m)
                        .ToList();
                    _threads[item.ChatKey!] = thread with { Messages = messages };
                    break;

                case "pin" or "unpin" or "mute" or "unmute":
                    var patch = item.Action switch
                    {
                        "pin" => (Func<TeamConversation, TeamConversation>)(c => c with { Pinned = true }),
                        "unpin" => c => c with { Pinned = false },
                        "mute" => c => c with { Muted = true },
                        _ => c => c with { Muted = false },
                    };
                    // A mute or pin must not wait out the pull throttle to take effect here.
                    _conversations = _conversations.Select(c => c.Id == id ? patch(c) : c).ToList();
                    break;
            }
        }
    }

    /// <summary>One item to its endpoint.</summary>
    private async Task<ChatWriteResult> PostAsync(string token, OutboxReply item, CancellationToken ct)
    {
        if (item.Action == LeaveFocus)
        {
            if (MessageOutbox.ReadLeave(item) is { } request)
                return await _backend.AskForLeaveAsync(token, request, ct);
            return new(ChatWriteOutcome.Refused);
        }

        long targetId;
        string kind;
        if (ChatKeys.Parse(item.ChatKey) is (var k, var id))
        {
            (kind, targetId) = (k, id);
        }
        else if (item.Action == "direct" && item.MemberId is { } member)
        {
            // A direct chat with a member who has no conversation key yet: the conversation is
            // found or started.
            return new ChatWriteResult((await StartDirectAsync(token, member, ct)).Outcome);
        }
        else return new(ChatWriteOutcome.Refused);

        switch (item.Action)
        {
            case "send":
                // An empty body breaks out of the switch and ends as Refused.
                if (item.Body.Length <= 0) break;
                if (kind == "task")
                {
                    // The task chat first; the task's note is used only when the backend has no
                    // chat route for it.
                    var taskChat = await _backend.PostTaskChatAsync(token, targetId, item.Body, ct);
                    if (taskChat != ChatWriteOutcome.Off)
                        return new(taskChat);
                    var noted = await _backend.PostTaskActionAsync(token, targetId, "note", item.Body,
                        null, null, ct);
                    return new(noted.Item1 == TaskActionOutcome.Done ? ChatWriteOutcome.Done
                        : ChatWriteOutcome.Refused);
                }
                if (kind == "direct")
                {
                    // The first send to a new contact is what creates the conversation.
                    var (startOutcome, started) = await StartDirectAsync(token, targetId, ct);
                    // A start reported Done but with no conversation cannot be posted to, so it is
                    // treated as refused.
                    if (started is null) return new(startOutcome == ChatWriteOutcome.Done
                        ? ChatWriteOutcome.Refused : startOutcome);
                    targetId = started.Id;
                }
                return new(await _backend.PostConversationMessageAsync(token, targetId, item.Body, item.MessageId, ct));

            case "edit" when kind == "conv" && item.MessageId is { } editId && item.Body.Length > 0:
                return await _backend.EditConversationMessageAsync(token, targetId, editId, item.Body, ct);

            case "delete" when kind == "conv" && item.MessageId is { } deleteId:
                return await _backend.DeleteConversationMessageAsync(token, targetId, deleteId, ct);

            case "report" when kind == "conv":
                return new(await _backend.ReportChatAsync(token, targetId, item.MessageId,
                    string.IsNullOrWhiteSpace(item.Body) ? "Reported from the Belvafen app" : item.Body, ct));

            case "direct":
                // An existing conversation with the member is reused, so a replay does not start
                // a second one.
                return new((await StartDirectAsync(token, kind == "direct" ? targetId : item.MemberId ?? targetId, ct)).Outcome);

            case "mute" or "unread" or "unmute" or "pin" or "unpin" when kind == "conv":
                return await _backend.UpdateConversationPrefsAsync(token, targetId, item.Action switch
                {
                    "pin" => new ChatPrefsRequest(true, null, null),
                    "unpin" => new ChatPrefsRequest(false, null, null),
                    "mute" => new ChatPrefsRequest(null, true, null),
                    "unmute" => new ChatPrefsRequest(null, false, null),
                    _ => new ChatPrefsRequest(null, null, true),
                }, ct);

            case "read" when kind == "conv":
                return new(await _backend.MarkConversationReadAsync(token, targetId, ct));
        }
        return new(ChatWriteOutcome.Refused);
    }

    /// <summary>The direct conversation with a member: the one already known, or one the backend starts.</summary>
    private async Task<(ChatWriteOutcome Outcome, TeamConversation? Started)> StartDirectAsync(
        string token, long memberId, CancellationToken ct)
    {
        var existing = _conversations.FirstOrDefault(c => !c.IsGroup && c.WithMemberId == memberId);
        if (existing is not null) return (ChatWriteOutcome.Done, existing);
        var (outcome, started) = await _backend.StartDirectAsync(token, memberId, ct);
        if (started is not null)
        {
            lock (_lock)
            {
                // Stored at once, so a follow-up send does not wait for the next list pull to
                // find the conversation.
                var stored = started.WithMemberId is null
                    ? started with { WithMemberId = memberId, Kind = "direct" }
                    : started;
                // Any existing row with the same id is replaced rather than duplicated.
                _conversations = _conversations.Where(c => c.Id != stored.Id).Append(stored).ToList();
            }
        }
        return (outcome, started);
    }

    /// <summary>What, if anything, to tell the owner about a refused item.</summary>
    private static string? NoticeText(OutboxReply item, ChatWriteResult result) => item.Action switch
    {
        LeaveFocus when result.Outcome == ChatWriteOutcome.Off => "Asking for a day off isn’t on for your team yet.",
        "edit" => result.Error ?? "That change didn’t go through.",
        "delete" => result.Error ?? "That message couldn’t be deleted.",
        LeaveFocus => result.Error ?? "Your ask didn’t go through. Try again.",
        "pin" => result.Error,
        _ => null,
    };

    private void Publish()
    {
        lock (_lock) PublishLocked();
    }

    private void PublishLocked()
    {
        var now = _clock();
        _notices.RemoveAll(n => n.At < now - NoticeKeep);
        var focus = FocusKey(now);
        var thread = focus is not null && _threads.TryGetValue(focus, out var t) ? t : null;
        var candidate = new ChatReply(
            Supported: true,
            Backend: _backendState,
            Conversations: _conversations,
            People: _people,
            Thread: thread,
            SyncedAt: now,
            Version: 0,
            Gone: _gone.ToArray(),
            Leave: _leave,
            Notices: _notices.ToArray());

        // Timestamps are blanked before fingerprinting, because they change on every publish.
        // Without this, the clock alone would bump the version each time.
        var comparable = candidate with
        {
            SyncedAt = null,
            Thread = thread is null ? null : thread with { SyncedAt = null },
        };
        var fingerprint = JsonSerializer.Serialize(comparable, PipeJsonContext.Default.ChatReply);
        var previous = Volatile.Read(ref _snapshot);
        // The fingerprint is kept whether or not it changed, so the next publish compares against
        // this one.
        var changed = fingerprint != _fingerprint;
        _fingerprint = fingerprint;
        // The version moves only when the fingerprint differs from the last one, so a client
        // polling an unchanged copy sees the same number. For example, version 4 stays 4 across
        // any number of pulls that change nothing, and becomes 5 on the first real change.
        Volatile.Write(ref _snapshot, candidate with { Version = changed ? previous.Version + 1 : previous.Version });
    }

    /// <summary>
    /// A transport failure is never the same as a definite refusal: timeouts and dead links are
    /// deferred, and the team copy stays exactly as it was until a read succeeds. Cancellation is
    /// the one exception - shutdown wants to stop cleanly, not defer.
    /// </summary>
    private static bool IsDeferred(Exception e, CancellationToken ct)
        => e is (HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested;

    private readonly record struct Drained(bool Chat, bool Leave);
}
