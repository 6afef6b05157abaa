/*
 * Keeps the files shared from this PC in step with the backend, and fetches files others shared
 * when the widget asks. Ask records downloads, previews and stop requests under _lock and
 * republishes the snapshot. SyncSendAsync is the send round: on timers it refreshes the sharing
 * info, registers and posts outbox files with per-item backoff, reports stopped, gone and hashed
 * files, starts background hashing and sweeps old entries. ServeAsync loops on the relay and runs
 * each job as its own task, tracked in _work. Every change ends in PublishLocked, which raises the
 * snapshot's version only when the reply's JSON differs from the last one.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Ipc;
using Belvafen.Agent.Core.Messages;

namespace Belvafen.Agent.Core.Chat;

// The file-sharing half of the agent. A file picked in a chat is registered with the backend, posted
// in its chat and served from this PC through the relay for as long as it stays shared. Files others
// shared are downloaded or previewed here when the widget asks for them.
public sealed partial class ChatFileSync
{
    /// <summary>How often the agent asks about the sharing and its own files.</summary>
    public static readonly TimeSpan InfoEvery = TimeSpan.FromMinutes(5);
    /// <summary>
    /// After a refresh of the sharing info is deferred because the backend was unreachable or timed
    /// out, the next try comes this far out instead of InfoEvery.
    /// </summary>
    public static readonly TimeSpan InfoRetry = TimeSpan.FromMinutes(1);
    /// <summary>
    /// FirstRetry and MaxRetry bound the per-item backoff in BackOff: the wait starts at
    /// FirstRetry, doubles with each failure and stops growing at MaxRetry.
    /// </summary>
    public static readonly TimeSpan FirstRetry = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan MaxRetry = TimeSpan.FromMinutes(5);
    /// <summary>
    /// How often the send round drops old store entries, with their copies, and trims the preview
    /// pictures.
    /// </summary>
    public static readonly TimeSpan SweepEvery = TimeSpan.FromMinutes(30);

    /// <summary>The most preview pictures kept on this device, and how long any is kept at all.</summary>
    public const int MaxPreviews = 150;
    /// <summary>
    /// Compared against each preview file's last write time in SweepPreviews.
    /// </summary>
    public static readonly TimeSpan PreviewKeep = TimeSpan.FromDays(31);

    /// <summary>The most tries in a row a download makes before it gives up.</summary>
    public const int MaxNetworkTries = 5;

    private readonly BackendClient _backend;
    private readonly ChatFileTransfer _transfer;
    private readonly MessageOutbox _outbox;
    private readonly IWidgetFolder _widget;
    private readonly IUserFiles _user;
    private readonly ILogger _logger;
    /// <summary>
    /// The clock and the delay can be passed in so that timing can be driven from outside. They
    /// default to DateTimeOffset.UtcNow and Task.Delay.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// One of the folders under which DeleteCopy may remove a copied file.
    /// </summary>
    private readonly string _sharedRoot;

    /// <summary>
    /// Guards the dictionaries, lists and info fields below. Store and outbox calls are mostly made
    /// outside it.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly SemaphoreSlim _pushGate = new(3);
    private readonly SemaphoreSlim _downloadGate = new(3);   // concurrent downloads
    /// <summary>
    /// Keyed by the lowercased file id. An entry stays after its download ends, so its final state
    /// keeps showing. _starting holds the downloads that were asked for but not yet picked up by
    /// the fetch round.
    /// </summary>
    private readonly Dictionary<string, Download> _downloads = new(StringComparer.Ordinal);
    private readonly List<Download> _starting = new();
    /// <summary>
    /// Preview state per id. The matching asks wait in _previewAsks until the fetch round takes
    /// them.
    /// </summary>
    private readonly Dictionary<string, FileState> _previews = new(StringComparer.Ordinal);
    private readonly List<FileAsk> _previewAsks = new();
    /// <summary>
    /// The token sources of running uploads, per file id. A stop ask and Clear cancel each of them.
    /// </summary>
    private readonly Dictionary<string, List<CancellationTokenSource>> _pushing = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids dropped here. SharedListing hides them from the server's list until Clear empties this
    /// set. Ids are compared ignoring case, as in the rest of the listing code.
    /// </summary>
    private readonly HashSet<string> _forgotten = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Background tasks (hashing and serve jobs) that IdleAsync waits for. ServeOnceAsync prunes
    /// the finished ones.
    /// </summary>
    private readonly List<Task> _work = new();
    /// <summary>
    /// Starts at zero. Wake releases it so that ServeOnceAsync stops idling early.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0);
    /// <summary>
    /// Null until the first refresh, and again whenever the backend reports no file sharing.
    /// SendOneAsync and ServeOnceAsync both do nothing useful while it is null or has no relay.
    /// </summary>
    private ChatFilesInfo _info;
    /// <summary>
    /// Both timers start at MinValue, so the first send round refreshes the info and sweeps at
    /// once.
    /// </summary>
    private DateTimeOffset _nextInfo = DateTimeOffset.MinValue;
    private DateTimeOffset _nextSweep = DateTimeOffset.MinValue;
    // Per outbox item: failures so far and the earliest time of the next try.
    private readonly Dictionary<string, (int Tries, DateTimeOffset Earliest)> _backoff = new(StringComparer.Ordinal);
    // Items whose file the server forgot and that were registered once more already.
    private readonly HashSet<string> _reregistered = new(StringComparer.Ordinal);
    /// <summary>
    /// The relay ticket for serving, reused for as long as FreshAt holds.
    /// </summary>
    private ServeTicket _serve;
    /// <summary>
    /// The last list of shared files the server sent. While it is null, SharedListing shows only
    /// what the store knows.
    /// </summary>
    private IReadOnlyList<SharedFile> _serverShared;
    /// <summary>
    /// The one hashing task. StartHashing starts no new one while this one is still running.
    /// </summary>
    private Task _hashing;
    /// <summary>
    /// Set when a post in the admin chat succeeds. TakeAdminPosted reads it and clears it.
    /// </summary>
    private bool _adminPosted;
    /// <summary>
    /// Time of the last progress publish. One value is shared by all downloads, so together they
    /// publish at most about every 250 ms, apart from percent changes.
    /// </summary>
    private DateTimeOffset _lastProgress;
    private ChatFilesReply _snapshot = new(true, null, null, null, 0, null);
    /// <summary>
    /// The JSON of the last reply that was built. PublishLocked compares against it to decide
    /// whether Version moves.
    /// </summary>
    private string _fingerprint = "";

    public ChatFileSync(
        BackendClient backend,
        ChatFileTransfer transfer,
        MessageOutbox outbox,
        IWidgetFolder widget,
        IUserFiles user,
        ILogger<ChatFileSync> logger,
        string dataDirectory = null,
        Func<DateTimeOffset> clock = null,
        Func<TimeSpan, CancellationToken, Task> delay = null,
        string sharedRoot = null)
    {
        _backend = backend;
        _transfer = transfer;
        _outbox = outbox;
        _widget = widget;
        _user = user;
        _logger = logger;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _delay = delay ?? Task.Delay;
        _sharedRoot = sharedRoot ?? SharedCopies.Root;
        // The data directory goes to the store as given, null included.
        Store = new SharedFileStore(dataDirectory);
    }

    /// <summary>What this device keeps. Files the PC was asked to send sit here too.</summary>
    public SharedFileStore Store { get; }

    /// <summary>
    /// What the widget shows, with a version that goes up whenever any of it changes.
    /// </summary>
    public ChatFilesReply Snapshot => Volatile.Read(ref _snapshot);
    /// <summary>
    /// Read from one snapshot, so the version belongs to the reply that was current at that read.
    /// </summary>
    public int Version => Snapshot.Version;

    /// <summary>
    /// True when the send round has file work to do.
    /// </summary>
    public bool SendDue
    {
        get
        {
            // Due when either timer has run out. Otherwise due when an outbox file is neither
            // refused nor backing off, or when a store entry needs a stop sent, a state report, a
            // hash report, or a hash while no hashing task is running.
            var now = _clock();
            if (now >= _nextInfo || now >= _nextSweep) return true;
            try
            {
                return _outbox.PendingFiles()
                              .Any(i => !i.Refused
                                        && Ready(i.Id, now))
                       || Store.All().Any(e => e.StopAsked || !e.StateSent
                           || (e.Sha256 != null && !e.HashSent)
                           || (e.Active && e.Sha256 == null && _hashing is not { IsCompleted: false }));
            }
            catch (Exception)
            {
                // If the outbox or the store can't be read, no work is reported. The info and
                // sweep timers still bring the round back.
                return false;
            }
        }
    }

    /// <summary>True while something asked to download or to preview, so the fetch round can happen.</summary>
    public bool FetchDue
    {
        // Downloads already running are not counted here. Only asks that have not been picked up
        // yet keep the fetch round due.
        get { lock (_lock) return _starting.Count > 0 || _previewAsks.Count > 0; }
    }

    /// <summary>
    /// Whether a file was posted in the admin chat since the last call, so the chat's next loading is
    /// brought forward.
    /// </summary>
    public bool TakeAdminPosted()
    {
        // Read and cleared in one step under the lock, so each successful admin post is reported
        // to one caller only.
        lock (_lock) { var b = _adminPosted; _adminPosted = false; return b; }
    }

    /// <summary>Handles an ask from the widget: downloads and previews of files in the chat.</summary>
    public ChatFilesReply Ask(FileAsk ask)
    {
        // An ask that is null or has a bad id changes nothing and gets the current snapshot back.
        // The id is lowercased so that any casing maps to the same key.
        if (ask is null || !ChatFiles.IsValidId(ask.Id)) return Snapshot;
        var id = ask.Id.ToLowerInvariant();
        // The ask itself carries the lowercased id, because Set and Progress later look up
        // _downloads by Ask.Id.
        ask = ask with { Id = id };

        lock (_lock)
        {
            switch (ask.Action)
            {
                case "download":
                    // A download needs an absolute local path to save to.
                    if (ValidTarget(ask) && _downloads.GetValueOrDefault(id) is not { State.Busy: true })
                    {
                        // One still running is left as it is; any other is started again.
                        var download = new Download(ask, _clock(), new CancellationTokenSource());
                        // Replacing the entry means the older Download object no longer matches in
                        // Set and Progress. Its late updates are then kept off the snapshot.
                        _downloads[id] = download;
                        _starting.Add(download);
                    }
                    break;
                case "cancel":
                    // Cancelling removes the download from _starting, so one that was not yet
                    // picked up never starts. Its state shows cancelled at once.
                    if (_downloads.GetValueOrDefault(id) is { } running)
                    {
                        running.Cts.Cancel();
                        _starting.Remove(running);
                        running.State = running.State with { State = "cancelled" };
                    }
                    break;
                case "preview":
                    // A preview is asked for once per id while its entry remains. A legacy file
                    // over 5 MiB gets none. Entries leave through Clear, or in the sweep when
                    // their picture file no longer exists.
                    if (!_previews.ContainsKey(id) && !(ask.Legacy && ask.Size > 5L * 1024 * 1024))
                    {
                        _previews[id] = new FileState(id, "working", null, null, 0, 0, null);
                        _previewAsks.Add(ask);
                    }
                    break;
                case "stop":
                    // The server is told on the next send round; uploads of the file stop now.
                    var held = Store.Get(id);
                    if (held is not null)
                    {
                        Store.Update(held.Id, e => e with { StopAsked = true });
                        foreach (var uploading in _pushing.GetValueOrDefault(held.Id) ?? new List<CancellationTokenSource>())
                            uploading.Cancel();
                    }
                    break;
            }
            // Every ask republishes, even one that changed nothing. Version still moves only if
            // the JSON differs.
            PublishLocked();
        }
        return Snapshot;
    }

    // Either a folder to save into or a full target path, never both.
    private static bool ValidTarget(FileAsk ask)
    {
        // Without a Target, the Folder must be a valid path. With a Target, the Target must be
        // valid and the Folder must be null.
        if (ask.Target is null)
            return ValidPath(ask.Folder);
        return ValidPath(ask.Target) && ask.Folder is null;
    }

    /// <summary>Forgets everything about sharing from this PC, for when the user signs out.</summary>
    public void Clear()
    {
        // The downloads are collected under the lock, and their tokens are cancelled after it is
        // released.
        List<Download> running;
        lock (_lock)
        {
            _info = null;
            _serve = null;
            _serverShared = null;
            _forgotten.Clear();
            // With both timers at MinValue, the next send round refreshes and sweeps straight
            // away.
            _nextInfo = _nextSweep = DateTimeOffset.MinValue;
            _backoff.Clear();
            _reregistered.Clear();
            running = _downloads.Values.ToList();
            _downloads.Clear();
            _starting.Clear();
            _previews.Clear();
            _previewAsks.Clear();
            foreach (var pushing in _pushing.Values.SelectMany(p => p))
                pushing.Cancel();
            _adminPosted = false;
        }
        foreach (var d in running) d.Cts.Cancel();

        // The copies go with the list: a file this user shared is not shared from the next one.
        foreach (var e in Store.All().Where(e => e.Copied)) DeleteCopy(e.LocalRef);
        // The copies are deleted before the store is cleared, because their paths come from the
        // store's entries.
        Store.Clear();

        // A file they never sent is not sent later, either.
        try { _outbox.Remove([.. _outbox.PendingFiles().Select(i => i.Id)]); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        // Publish takes the lock itself, so it runs after everything above has been cleared.
        Publish();
    }

    /// <summary>The send round's file work: the Info, what's waiting in the outbox, and what's new.</summary>
    public async Task SyncSendAsync(string deviceToken, CancellationToken ct)
    {
        // Taken once before the refresh, so the retry time is counted from the start of this
        // round.
        var now = _clock();

        try
        {
            if (now >= _nextInfo)
                await RefreshInfoAsync(deviceToken, now, ct);
        }
        catch (Exception e) when (IsDeferred(e, ct))
        {
            // A deferred refresh comes back after InfoRetry instead of InfoEvery. The rest of the
            // round still runs with the old info.
            _nextInfo = now + InfoRetry;
            _logger.LogDebug("File sharing info deferred: {Error}", e.Message);
        }
        // A refused device can't send anything else in this round either.
        catch (DeviceRejectedException) { return; }

        IReadOnlyList<OutboxReply> fileItems;
        // If the outbox can't be read, no file is sent this round, but the stop, gone and hash
        // reports and the sweep still run.
        try { fileItems = _outbox.PendingFiles(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { fileItems = Array.Empty<OutboxReply>(); }

        foreach (var item in fileItems)
        {
            // The clock is read again for each item, because earlier sends may have taken a while.
            if (item.Refused || !Ready(item.Id, _clock())) continue;
            try { await SendOneAsync(deviceToken, item, ct); }
            catch (Exception e) when (IsDeferred(e, ct))
            {
                BackOff(item.Id);
                _logger.LogDebug("Sending a file deferred: {Error}", e.Message);
                // Only this item backs off. The loop stops because the backend is out of reach, so
                // the remaining items wait for the next round.
                break;
            }
            catch (DeviceRejectedException) { return; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A file that couldn't be read waits on the clock like one that couldn't be sent.
                BackOff(item.Id);
                _logger.LogWarning("Could not read a file to send: {Error}", e.Message);
            }
        }

        // Runs even when sends were deferred. Any entry it doesn't finish is tried again next
        // round.
        try { await TellServerAsync(deviceToken, ct); }
        catch (Exception e) when (IsDeferred(e, ct))
        {
            _logger.LogDebug("File news for the server deferred: {Error}", e.Message);
        }
        catch (DeviceRejectedException) { return; }

        // Started after the reports, so a hash finished now is sent in a later round.
        StartHashing();

        if (_clock() >= _nextSweep)
        {
            // The next sweep is scheduled before this one runs.
            _nextSweep = _clock() + SweepEvery;
            foreach (var old in Store.TakeOld(_clock()))
                if (old.Copied) DeleteCopy(old.LocalRef);
            // TakeOld is given the current time, and the copies of the entries it returns are
            // deleted.
            SweepPreviews();
        }
        Publish();
    }

    // Asks the backend whether files can be shared, for a relay ticket and for the files it lists as
    // shared from this device. A recent-enough file the server no longer lists is forgotten here.
    private async Task RefreshInfoAsync(string token, DateTimeOffset now, CancellationToken ct)
    {
        // A null info means the backend offers no file sharing to this device. In that case no
        // ticket and no list are fetched.
        var info = await _backend.GetChatFilesInfoAsync(token, ct);
        ServeTicket serve = null;
        if (info is not null)
        {
            serve = await _backend.GetServeTicketAsync(token, ct);
            // Relay is true only when a serve ticket actually came back.
            info = info with { Relay = serve is not null };
        }

        IReadOnlyList<SharedFile> shared = info is null ? null : await _backend.GetSharedFilesAsync(token, ct);
        // A list of 200 or more files is not used to forget anything. An active entry missing from
        // the list is forgotten only if it is more than an hour old. For example, an entry created
        // 30 minutes ago and not listed is kept.
        if (shared is not null && shared.Count < 200)
        {
            var listed = shared.Select(f => f.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in Store.All().Where(e => e.Active && !listed.Contains(e.Id) && now - e.CreatedAt > TimeSpan.FromHours(1)))
                Forget(entry);
        }

        lock (_lock)
        {
            _serverShared = shared;
            if (info is null && _info is not null)
                _logger.LogInformation("This backend has no file sharing for the PC: the attach button is hidden");
            _info = info;
            // If no new ticket was fetched, the old one is kept while info exists. A null info
            // clears it.
            _serve = serve ?? (info is null ? null : _serve);
            _nextInfo = now + InfoEvery;
            PublishLocked();
        }
        // Wakes a serve loop that may be idling because info or the ticket was missing.
        Wake();
    }

    private bool Ready(string itemId, DateTimeOffset now)
    {
        // An item with no backoff entry is always ready.
        lock (_lock)
            return !_backoff.TryGetValue(itemId, out var b) || now >= b.Earliest;
    }

    private void BackOff(string itemId)
    {
        lock (_lock)
        {
            var tries = _backoff.TryGetValue(itemId, out var b) ? b.Tries + 1 : 1;
            // With FirstRetry at 15 s and MaxRetry at 5 min, the waits after 1, 2, 3, 4 and 5
            // failures are 15, 30, 60, 120 and 240 s. From the 6th failure on they stay at 300 s.
            var wait = TimeSpan.FromSeconds(Math.Min(MaxRetry.TotalSeconds, FirstRetry.TotalSeconds * Math.Pow(2, tries - 1)));
            _backoff[itemId] = (tries, _clock() + wait);
        }
    }

    // Looks at a file as the signed-in user. Ok is false when that couldn't be done at all.
    private (bool Ok, bool Exists, long Size, DateTime LastWriteUtc) Stat(string path) =>
        _user.AsUser<(bool Ok, bool Exists, long Size, DateTime LastWriteUtc)>(() =>
        {
            // A path that isn't local counts as read but missing, so SendOneAsync fails that item
            // for good instead of retrying it. If AsUser can't run at all, its fallback gives Ok
            // false, and the item backs off.
            if (!LocalPath(path)) return (true, false, 0L, default(DateTime));
            try
            {
                var info = new FileInfo(path);
                return info.Exists
                    ? (true, true, info.Length, info.LastWriteTimeUtc)
                    : (true, false, 0L, default(DateTime));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                return (true, false, 0L, default(DateTime));
            }
        }, (false, false, 0L, default(DateTime)));

    /// <summary>
    /// An absolute path on this PC. A path that starts with \\?\ or \\.\ is never taken as one.
    /// </summary>
    private static bool LocalPath(string path) =>
        path != null && path.Length > 3 && Path.IsPathFullyQualified(path)
        && !path.StartsWith(@"\\?\", StringComparison.Ordinal)
        && !path.StartsWith(@"\\.\", StringComparison.Ordinal);

    // One outbox item: its file is registered with the backend first, then posted in its chat. A file
    // the server forgot is registered once more.
    private async Task SendOneAsync(string token, OutboxReply item, CancellationToken ct)
    {
        // FileId is null until the file is registered, and again after a file_id refusal undoes
        // the registration.
        var fileId = item.FileId;
        if (fileId is null)
        {
            var info = _info;
            // Without sharing info or a relay, the item backs off instead of failing, so it goes
            // out once the relay is back.
            if (info is null || !info.Relay) { BackOff(item.Id); return; }

            var stat = Stat(item.FilePath);
            if (!stat.Ok) { BackOff(item.Id); return; }          // can't be read right now: retry on the clock
            // Each Fail below marks the item Refused. Send rounds and SendDue skip it from then
            // on.
            if (!stat.Exists)
            {
                Fail(item, "That file was moved or deleted.", "the file is gone");
                return;
            }
            if (stat.Size == 0)
            {
                Fail(item, "That file is empty.", "empty");
                return;
            }
            if (stat.Size > info.MaxBytes)
            {
                Fail(item, ChatFiles.TooBigText(info.MaxBytes), "too big for the plan");
                return;
            }

            // The file name from the item is preferred over the one taken from the path, and
            // either one goes through SafeName.
            var name = ChatFiles.SafeName(item.FileName ?? Path.GetFileName(item.FilePath));
            var reg = await _backend.RegisterFileAsync(token, new FileRegisterRequest(
                name, stat.Size, item.Mime ?? ChatFiles.MimeOf(name), item.FilePath, null,
                item.ThumbB64, item.Width, item.Height, item.DurationS, item.BatchId), ct);

            if (reg.Outcome == ChatWriteOutcome.Done)
            {
                // Lowercased like the ids in widget asks, so store lookups match.
                fileId = reg.File.Id.ToLowerInvariant();
                var now = _clock();
                Store.Add(new SharedEntry(
                    fileId, name, stat.Size, item.FilePath, stat.LastWriteUtc, item.ChatKey, now,
                    Copied: item.Copied, UserSid: _user.CurrentUser()));
                // Recording the FileId in the outbox means a later round skips registration and
                // only retries the post, even if the post below fails.
                _outbox.Update(item.Id, i => i with { FileId = fileId, UploadedAt = now });
                // The serve loop may be idling because no file was active yet.
                Wake();   // the relay wait can serve it now
            }
            else if (reg.Outcome == ChatWriteOutcome.Off)
            {
                // Clearing the info hides sharing and makes ServeOnceAsync idle.
                SetInfo(null);
                Fail(item, "Your admin has turned off file sharing.", "no file sharing on this backend");
                return;
            }
            else
            {
                // On a 403, the info is kept but marked not Allowed. Other refusals leave the info
                // as it is.
                if (reg.Status == 403) SetInfo(info with { Allowed = false });
                Fail(item, reg.Error ?? "Couldn't send. Try again.", "registration refused");
                return;
            }
        }

        var key = item.ChatKey ?? "";
        var caption = item.Body ?? "";
        // ChatKeys.Parse splits the key into a kind and an id. The plain key "admin" posts to the
        // admin chat, and any other key gets a Refused result, which fails the item below.
        var posted = ChatKeys.Parse(key) switch
        {
            ("conv", var id) => await _backend.PostConversationFileAsync(token, id, caption, fileId, ct),
            ("direct", var userId) => await PostDirectAsync(token, userId, caption, fileId, ct),
            _ => key == "admin"
                ? await _backend.PostAdminFileAsync(token, caption, fileId, ct)
                : new FilePostResult(ChatWriteOutcome.Refused, null, null),
        };

        if (posted.Outcome == ChatWriteOutcome.Done)
        {
            _outbox.Remove([item.Id]);
            // A sent item no longer needs its re-registration mark or its backoff.
            lock (_lock) { _reregistered.Remove(item.Id); _backoff.Remove(item.Id); _adminPosted |= key == "admin"; }
            _logger.LogInformation("Shared a file in {Chat}", key);
            return;
        }

        // The server forgot this file: it is registered once more, then given up on — never on a loop.
        bool first;
        // True only for a refusal on the file_id field, and only the first time for this item. The
        // store entry is then removed and FileId cleared, so the next round registers the file
        // again. A second such refusal fails the item.
        lock (_lock) first = posted is { Outcome: ChatWriteOutcome.Refused, Field: "file_id" } && _reregistered.Add(item.Id);
        if (first)
        {
            Store.Remove(fileId);
            _outbox.Update(item.Id, i => i with { FileId = null, UploadedAt = null });
            return;
        }
        Fail(item, posted.Error ??
            (posted.Outcome == ChatWriteOutcome.Gone ? "This chat was deleted." : "Couldn't send. Try again."),
            $"line refused ({posted.Outcome})");
    }

    // A direct chat is opened first, and the file is posted in its conversation.
    private async Task<FilePostResult> PostDirectAsync(string token, long userId, string caption, string fileId, CancellationToken ct)
    {
        // If the direct chat comes back Done but without a conversation, the outcome is turned
        // into Refused, so the item fails instead of being treated as posted.
        var (outcome, conversation) = await _backend.StartDirectAsync(token, userId, ct);
        if (conversation is null)
            return new FilePostResult(outcome == ChatWriteOutcome.Done ? ChatWriteOutcome.Refused : outcome, null, null);

        return await _backend.PostConversationFileAsync(token, conversation.Id, caption, fileId, ct);
    }

    private void Fail(OutboxReply item, string text, string why)
    {
        _logger.LogWarning("A file for {Chat} wasn't sent: {Why}", item.ChatKey, why);
        // The item stays in the outbox with its error text and the Refused mark. If the outbox
        // can't be written, that is ignored and the item may be tried again.
        try { _outbox.Update(item.Id, i => i with { Refused = true, Error = text }); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private void SetInfo(ChatFilesInfo info)
    {
        lock (_lock)
        {
            _info = info;
            PublishLocked();
        }
    }

    // Tells the backend about files stopped, gone or hashed on this PC.
    private async Task TellServerAsync(string token, CancellationToken ct)
    {
        // One pass over the store. Each entry gets at most one action, in this order: a stop, a
        // gone report, then a hash report.
        foreach (var e in Store.All())
        {
            if (e.StopAsked)
            {
                var outcome = await _backend.StopFileAsync(token, e.Id, ct);
                // These three outcomes forget the entry here. Any other outcome leaves StopAsked
                // set, so the next round asks again.
                if (outcome is ChatWriteOutcome.Done or ChatWriteOutcome.Refused or ChatWriteOutcome.Gone)
                {
                    Forget(e);
                    _logger.LogInformation("Stopped sharing a file");
                }
            }
            else if (!e.StateSent && e.State == "gone")
            {
                // The gone state is sent with a null hash, then the entry is forgotten. The result
                // of the patch is not checked.
                await _backend.PatchFileAsync(token, e.Id, new FilePatchRequest(null, true), ct);
                Forget(e);
            }
            else if (e.State == "ok" && e.Sha256 is { } hash && !e.HashSent)
            {
                await _backend.PatchFileAsync(token, e.Id, new FilePatchRequest(hash, null), ct);
                // HashSent is set only after the patch returns. If the patch throws, the flag
                // stays unset and the next round sends the hash again.
                Store.Update(e.Id, x => x with { HashSent = true });
            }
        }
    }

    private void Forget(SharedEntry e)
    {
        // The id stays in _forgotten, so the server's list hides it even before the next refresh.
        lock (_lock) _forgotten.Add(e.Id);
        Store.Remove(e.Id);
        if (e.Copied) DeleteCopy(e.LocalRef);
    }

    // Hashes one shared file of the signed-in user at a time, in the background.
    private void StartHashing()
    {
        // Only one hash runs at a time. The next round starts the next entry.
        if (_hashing is { IsCompleted: false }) return;

        var me = _user.CurrentUser();
        // Only entries of the signed-in user, or with no user recorded, are hashed. Files of other
        // users are not opened under this account.
        var next = Store.All().FirstOrDefault(e => e.Active && e.Sha256 == null && (e.UserSid == null || e.UserSid == me));
        if (next is null) return;

        _hashing = Task.Run(async () =>
        {
            try
            {
                var hash = await HashAsync(next);
                // HashSent is reset so that TellServerAsync reports the new hash.
                if (hash != null)
                    Store.Update(next.Id, x => x with { Sha256 = hash, HashSent = false });
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
            {
                _logger.LogDebug("Could not hash a shared file: {Error}", e.Message);
            }
        });
        // Added to _work so that IdleAsync also waits for hashing.
        lock (_lock) _work.Add(_hashing);
    }

    internal async Task<string> HashAsync(SharedEntry e)
    {
        // When changed is true, the file is marked gone. A null stream with changed false just
        // means it couldn't be opened now, and it is tried again later.
        var stream = OpenHeld(e, out var changed);
        if (changed)
        {
            MarkGone(e);
            return null;
        }
        if (stream is null) return null;

        await using (stream)
        {
            using var sha = SHA256.Create();
            return Convert.ToHexStringLower(await sha.ComputeHashAsync(stream));
        }
    }

    // Opens a shared file as the signed-in user, only while it is still the file that was shared:
    // changed is true when it was moved, deleted or written to since.
    internal FileStream OpenHeld(SharedEntry e, out bool changed)
    {
        changed = false;
        // An inactive entry, or one belonging to another user, gives null with changed false, so
        // it is neither hashed nor marked gone.
        if (!e.Active || e.UserSid != null && !string.Equals(e.UserSid, _user.CurrentUser(), StringComparison.OrdinalIgnoreCase))
            return null;

        var (ran, stream, gone) = _user.AsUser<(bool, FileStream, bool)>(() =>
        {
            if (!LocalPath(e.LocalRef)) return (true, null, true);
            FileStream opened = null;
            try
            {
                var info = new FileInfo(e.LocalRef);
                // The size and last write time recorded at registration must both still match. Any
                // difference counts as a changed file.
                if (!info.Exists || info.Length != e.Size || info.LastWriteTimeUtc != e.LastWriteUtc)
                    return (true, null, true);
                // The share flags let other programs keep writing, renaming or deleting the file
                // while it is read. For that reason the length is checked again on the open
                // stream.
                opened = new FileStream(e.LocalRef, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete, 81920,
                    FileOptions.SequentialScan | FileOptions.Asynchronous);
                if (opened.Length != e.Size)
                {
                    opened.Dispose();
                    return (true, null, true);
                }
                return (true, opened, false);
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                opened?.Dispose();
                return (true, null, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                opened?.Dispose();
                return (true, null, false);
            }
        }, (false, null, false));

        // Changed is true only if the lambda actually ran and found the file gone. AsUser's
        // fallback gives false.
        changed = ran & gone;
        return stream;
    }

    private void MarkGone(SharedEntry e)
    {
        _logger.LogInformation("A shared file was changed, moved or deleted on this PC: it isn't shared any more");
        // StateSent false makes TellServerAsync report the file as gone and then forget it.
        Store.Update(e.Id, x => x with { State = "gone", StateSent = false });
        Publish();
    }

    private void DeleteCopy(string path)
    {
        // The copy may be removed only under these roots: the shared root, and the widget's
        // shared-files folder when the widget folder can be used.
        var roots = new List<string> { _sharedRoot };
        var widgetRoot = _widget.Use<string>(dir => Path.Combine(dir, "shared-files"), null);
        if (widgetRoot != null) roots.Add(widgetRoot);
        _user.AsUser(() => SharedCopies.DeleteCopy(path, roots), false);
    }

    // Serves files shared from this PC through the relay until stopped.
    public async Task ServeAsync(string deviceToken, CancellationToken ct)
    {
        // Failures carry over from one call to the next, so the backoff in ServeOnceAsync keeps
        // growing.
        var failures = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Only a cancellation from ct ends the loop. Other errors are handled in
                // ServeOnceAsync.
                failures = await ServeOnceAsync(deviceToken, failures, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
        }
    }

    // Waits on the relay for one job and hands it to a task of its own, so the next one can be waited
    // on at once. Returns the number of failures in a row so far.
    internal async Task<int> ServeOnceAsync(string token, int failures, CancellationToken ct)
    {
        var info = _info;
        // With no info, no relay, no active file or no signed-in user, it waits up to 10 s, or
        // until Wake, and resets failures.
        if (info is null || !info.Relay || !Store.AnyActive || _user.CurrentUser() == null)
        {
            await WaitForWorkAsync(TimeSpan.FromSeconds(10), ct);
            return 0;
        }

        try
        {
            var ticket = _serve;
            // A new ticket is fetched only when there is none or it is no longer fresh.
            if (ticket is null || !ticket.FreshAt(_clock()))
            {
                ticket = await _backend.GetServeTicketAsync(token, ct);
                lock (_lock) _serve = ticket;
                if (ticket is null)
                {
                    // With no ticket from the backend, it waits up to a minute, or until Wake.
                    await WaitForWorkAsync(TimeSpan.FromMinutes(1), ct);
                    return 0;
                }
            }

            var job = await _transfer.WaitAsync(ticket.WaitUrl, ct);
            if (job is not null)
            {
                // Not awaited, so the loop goes straight back to waiting on the relay while this
                // job runs.
                var serving = ServeJobAsync(job, ticket, ct);
                lock (_lock)
                {
                    // Finished tasks are pruned here, so _work does not keep growing.
                    _work.RemoveAll(t => t.IsCompleted);
                    _work.Add(serving);
                }
            }
            return 0;
        }
        catch (TicketRejectedException)
        {
            // A rejected ticket is dropped, so the next call fetches a fresh one. There is no
            // delay, and failures stay as they were.
            lock (_lock) _serve = null;
            return failures;
        }
        catch (Exception e) when (IsDeferred(e, ct) || e is DeviceRejectedException)
        {
            _logger.LogDebug("The relay wait failed: {Error}", e.Message);
            // The delay doubles from 5 s and stops at 60 s: 5, 10, 20, 40, then 60 s for 4
            // failures or more.
            await _delay(TimeSpan.FromSeconds(Math.Min(60, 5 * Math.Pow(2, failures))), ct);
            return failures + 1;
        }
    }

    private void Wake()
    {
        // The count never goes above one, so many wakes before a wait end only that one wait.
        if (_wake.CurrentCount == 0) _wake.Release();
    }

    private async Task WaitForWorkAsync(TimeSpan most, CancellationToken ct)
    {
        try
        {
            // A timeout and a wake both simply return, and the caller checks its conditions again.
            await _wake.WaitAsync(most, ct);
        }
        catch (ObjectDisposedException)
        {
            // Once the semaphore is disposed, it falls back to a plain delay of the same length.
            await _delay(most, ct);
        }
    }

    // Returns once no background work is left running.
    internal async Task IdleAsync()
    {
        while (true)
        {
            Task[] running;
            // It loops because new work can be added while it waits.
            lock (_lock) running = _work.Where(t => !t.IsCompleted).ToArray();
            if (running.Length == 0) return;
            // ContinueWith absorbs faults and cancellations, so a failed task doesn't throw out of
            // here.
            await Task.WhenAll(running.Select(t => t.ContinueWith(_ => { }, TaskScheduler.Default)));
        }
    }

    private async Task RunDownloadAsync(string token, Download d, CancellationToken serviceCt)
    {
        // Either a stop of the service or a cancel from the widget ends the download.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(serviceCt, d.Cts.Token);
        var ct = linked.Token;
        var ask = d.Ask;
        string part = null;
        try
        {
            // At most three downloads run at once. Time spent waiting here counts against the
            // deadline in RelayAsync, which starts at AskedAt.
            await _downloadGate.WaitAsync(ct);
            try
            {
                part = ChatFiles.PartPath(ask.Id, ask.Name ?? "file", ask.Folder, ask.Target);
                var state = ask.Legacy
                    ? await LegacyAsync(token, d, part, ct)
                    : await RelayAsync(token, d, part, ct);
                Set(d, state);
            }
            finally
            {
                _downloadGate.Release();
            }
        }
        catch (OperationCanceledException) when (d.Cts.IsCancellationRequested && !serviceCt.IsCancellationRequested)
        {
            if (part != null) DeletePart(part);
            Set(d, d.State with { State = "cancelled" });
        }
        catch (OperationCanceledException) when (serviceCt.IsCancellationRequested)
        {
        }
        catch (OperationCanceledException e)
        {
            _logger.LogWarning("A download from the chat failed: {Error}", e.Message);
            if (part != null) DeletePart(part);
            Set(d, d.State with { State = "failed", Error = "Couldn't download. Try again." });
        }
        catch (DeviceRejectedException)
        {
            Set(d, d.State with { State = "failed", Error = "Couldn't download. Try again." });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or HttpRequestException or InvalidOperationException)
        {
            _logger.LogWarning("A download from the chat failed: {Error}", e.Message);
            Set(d, d.State with { State = "failed", Error = "Couldn't download. Try again." });
        }
    }

    // Fetches a file from the sender's PC through the relay, waiting while the sender is offline and
    // resuming a partial download where it stopped.
    private async Task<FileState> RelayAsync(string token, Download d, string part, CancellationToken ct)
    {
        var ask = d.Ask;
        FileTicket ticket = null;
        var tries = 0;
        // The name shown while the sender is offline.
        var waitingFor = ask.SenderFirst;

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // The whole wait, counted from the ask, is limited by ChatFiles.WaitUpTo.
            if (_clock() - d.AskedAt > ChatFiles.WaitUpTo)
                return d.State with { State = "failed", Error = "Couldn't download. Try again." };

            try
            {
                if (ticket is null || !ticket.FreshAt(_clock()))
                {
                    var got = await _backend.GetFileTicketAsync(token, ask.Id, ct);
                    switch (got.Outcome)
                    {
                        case ChatWriteOutcome.Done:
                            ticket = got.Ticket;
                            break;
                        case ChatWriteOutcome.Gone:
                            DeletePart(part);
                            return d.State with { State = "gone", Error = "Not shared any more." };
                        default:
                            return d.State with { State = "failed", Error = got.Error ?? "Couldn't download. Try again." };
                    }
                }

                // Compared with false, so an unknown online status goes on and tries the fetch.
                if (await _transfer.OnlineAsync(ticket.StatusUrl, ct) == false)
                {
                    await WaitForSenderAsync(d, waitingFor, ct);
                    continue;
                }

                Set(d, d.State with { State = "working", WaitingFor = null });
                var stream = OpenPart(part);
                if (stream is null)
                    return d.State with { State = "failed", Error = "Couldn't download. Try again." };

                RelayFetchResult fetched;
                await using (stream)
                {
                    // The fetch continues from the length of the existing .part file, and that
                    // length is shown as progress first.
                    var before = stream.Length;
                    Progress(d, before);
                    // A size of 0 means the size is unknown, and the fetch has no limit.
                    fetched = await _transfer.FetchAsync(ticket.Url, stream, ask.Size > 0 ? ask.Size : long.MaxValue,
                        n => Progress(d, n), ct);
                    // Any progress resets tries, so MaxNetworkTries counts attempts in a row that
                    // brought no bytes.
                    if (fetched.Length > before) tries = 0;
                }

                switch (fetched.Outcome)
                {
                    case RelayFetchOutcome.Offline:
                        await WaitForSenderAsync(d, waitingFor, ct);
                        continue;
                    case RelayFetchOutcome.TicketStale:
                        ticket = null;
                        if (++tries >= MaxNetworkTries)
                            return d.State with { State = "failed", Error = "Couldn't download. Try again." };
                        continue;
                    case RelayFetchOutcome.Gone:
                        DeletePart(part);
                        return d.State with { State = "gone", Error = "Not shared any more." };
                    case RelayFetchOutcome.Refused:
                        DeletePart(part);
                        return d.State with { State = "failed", Error = "Couldn't download. Try again." };
                    default:
                        // A short file is retried after 5 s times tries: 5, 10, 15 and 20 s. It
                        // fails on the 5th short attempt in a row.
                        if (ask.Size > 0 && fetched.Length < ask.Size)
                        {
                            if (++tries >= MaxNetworkTries)
                                return d.State with { State = "failed", Error = "Couldn't download. Try again." };
                            await _delay(TimeSpan.FromSeconds(5 * tries), ct);
                            continue;
                        }
                        // The hash from the ticket is preferred over the one in the ask.
                        return await FinishAsync(d, part, ticket.Sha256 ?? ask.Sha256, ct);
                }
            }
            catch (Exception e) when (IsDeferred(e, ct))
            {
                _logger.LogDebug("A download was cut: {Error}", e.Message);
                // Network errors share the same count and delays as short fetches.
                if (++tries >= MaxNetworkTries)
                    return d.State with { State = "failed", Error = "Couldn't download. Try again." };
                await _delay(TimeSpan.FromSeconds(5 * tries), ct);
            }
        }
    }

    private async Task WaitForSenderAsync(Download d, string first, CancellationToken ct)
    {
        // A blank sender name shows no name.
        Set(d, d.State with { State = "waiting", WaitingFor = string.IsNullOrWhiteSpace(first) ? null : first });
        await _delay(ChatFiles.RetryEvery, ct);
    }

    // A file kept by the backend itself, downloaded from there.
    private async Task<FileState> LegacyAsync(string token, Download d, string part, CancellationToken ct)
    {
        var stream = OpenPart(part);
        if (stream is null)
            return d.State with { State = "failed", Error = "Couldn't download. Try again." };

        FileFetchResult result;
        await using (stream)
        {
            // A legacy download always starts over: any earlier bytes in the part file are
            // dropped.
            stream.SetLength(0);
            // The false marks this as the file itself, not a preview, with a 26 MiB limit.
            result = await _transfer.DownloadLegacyAsync(token, d.Ask.Id, false, 26L * 1024 * 1024, stream,
                n => Progress(d, n), ct);
        }

        switch (result.Outcome)
        {
            case FileFetchOutcome.Done:
                return await FinishAsync(d, part, null, ct);
            case FileFetchOutcome.Gone:
                DeletePart(part);
                return d.State with { State = "gone", Error = "Not shared any more." };
            default:
                DeletePart(part);
                return d.State with { State = "failed", Error = "Couldn't download. Try again." };
        }
    }

    private FileStream OpenPart(string part) =>
        _user.AsUser<FileStream>(() =>
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(part));
                // OpenOrCreate keeps any bytes already there, which is what lets RelayAsync
                // resume.
                return new FileStream(part, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 81920, FileOptions.Asynchronous);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                _logger.LogWarning("Could not write a download where the member chose: {Error}", e.Message);
                return null;
            }
        }, null);

    private void DeletePart(string part) =>
        _user.AsUser(() =>
        {
            try
            {
                // Only a path ending in .part is deleted, so a target path is never removed here.
                if (part.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                    File.Delete(part);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            return true;
        }, false);

    // Checks the finished download against its hash, if there is one, and moves it into place.
    private async Task<FileState> FinishAsync(Download d, string part, string sha256, CancellationToken ct)
    {
        // When no usable hash is known, the check is skipped and the file is placed as it is.
        var expected = ChatFiles.NormalHash(sha256);
        if (expected != null)
        {
            // If the part file can't be opened as the user, AsUser's fallback of null fails the
            // download.
            var stream = _user.AsUser<FileStream>(() => new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read, 81920,
                FileOptions.SequentialScan | FileOptions.Asynchronous), null);
            if (stream is null)
                return d.State with { State = "failed", Error = "Couldn't download. Try again." };

            string actual;
            await using (stream)
            {
                using var sha = SHA256.Create();
                actual = Convert.ToHexStringLower(await sha.ComputeHashAsync(stream, ct));
            }
            if (actual != expected)
            {
                _logger.LogWarning("A download didn't match its sha256: it was deleted");
                DeletePart(part);
                return d.State with { State = "failed", Error = "Couldn't download. Try again." };
            }
        }

        var path = _user.AsUser<string>(() => Place(part, d.Ask), null);
        if (path is null)
            return d.State with { State = "failed", Error = "Couldn't download. Try again." };

        _logger.LogInformation("Saved a file from the chat where the member chose");
        // Received is set to Total when the size was known, so a finished download shows the full
        // size.
        return d.State with
        {
            State = "done",
            Path = path,
            Received = d.State.Total > 0 ? d.State.Total : d.State.Received,
            WaitingFor = null,
        };
    }

    // Moves a finished download to its target, or to a free name in its folder.
    internal static string Place(string part, FileAsk ask)
    {
        // Up to 20 tries. Without a Target, each try asks FreeName for a name again.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            var target = ask.Target ?? ChatFiles.FreeName(ask.Folder, ask.Name ?? "file", null);
            try
            {
                // An existing file is overwritten only when the member chose an exact Target.
                File.Move(part, target, ask.Target != null);
                ChatFiles.MarkFromInternet(target);
                return target;
            }
            catch (IOException) when (ask.Target == null && File.Exists(target))
            {
                // taken in the meantime: try the next free name
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }
        return null;
    }

    private void Set(Download d, FileState state)
    {
        lock (_lock)
        {
            d.State = state;
            // Only the download currently registered for its id publishes. A replaced one changes
            // only its own object.
            if (ReferenceEquals(_downloads.GetValueOrDefault(d.Ask.Id), d))
                PublishLocked();
        }
    }

    private void Progress(Download d, long received)
    {
        lock (_lock)
        {
            var percent = d.State.Percent;
            d.State = d.State with { Received = received, State = "working", WaitingFor = null };
            var now = _clock();
            // Publishes when the percent changes, or when more than 250 ms have passed since any
            // download last published.
            if ((d.State.Percent != percent || now - _lastProgress > TimeSpan.FromMilliseconds(250))
                && ReferenceEquals(_downloads.GetValueOrDefault(d.Ask.Id), d))
            {
                _lastProgress = now;
                PublishLocked();
            }
        }
    }

    // A preview picture for a file in the chat, kept in the widget's folder.
    private async Task<FileState> PreviewAsync(string token, FileAsk ask, CancellationToken ct)
    {
        // A preview kept earlier for this id, with any extension, is used without fetching again.
        var kept = _widget.Use<string>(dir =>
        {
            var folder = Path.Combine(dir, "chat-previews");
            if (!Directory.Exists(folder)) return null;
            return Directory.EnumerateFiles(folder, ask.Id + ".*").FirstOrDefault();
        }, null);
        if (kept != null)
            return new FileState(ask.Id, "done", kept, null, 0, 0, null);

        byte[] bytes;
        if (ask.Legacy)
        {
            using var buffer = new MemoryStream();
            // The true asks the backend for a preview, limited to 5 MiB and with no progress
            // reports.
            var got = await _transfer.DownloadLegacyAsync(token, ask.Id, true, 5L * 1024 * 1024, buffer, null, ct);
            if (got.Outcome == FileFetchOutcome.Gone)
                return new FileState(ask.Id, "gone", null, null, 0, 0, null);
            bytes = got.Outcome == FileFetchOutcome.Done ? buffer.ToArray() : null;
        }
        else
        {
            bytes = await _backend.GetFileThumbAsync(token, ask.Id, ct);
        }

        // Only a picture that decodes as one is kept.
        var ext = bytes is null ? null : ChatFiles.SniffImage(bytes);
        if (ext is null)
            return new FileState(ask.Id, "failed", null, null, 0, 0, null);

        var path = _widget.Use<string>(dir =>
        {
            var folder = Path.Combine(dir, "chat-previews");
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, ask.Id + ext);
            // The picture is written to a temporary file and then moved over the final name, so it
            // appears there complete.
            var temp = file + ".tmp";
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, file, true);
            return file;
        }, null);

        // Null means the widget folder couldn't be used.
        return path is null
            ? new FileState(ask.Id, "failed", null, null, 0, 0, null)
            : new FileState(ask.Id, "done", path, null, 0, 0, null);
    }

    private void SweepPreviews()
    {
        var now = _clock().UtcDateTime;
        _widget.Use(dir =>
        {
            try
            {
                var folder = Path.Combine(dir, "chat-previews");
                if (!Directory.Exists(folder)) return true;
                // Newest first. Any file past index 150, or older than 31 days, is deleted. For
                // example, with 160 recent files the 10 oldest go.
                var files = new DirectoryInfo(folder).EnumerateFiles().OrderByDescending(f => f.LastWriteTimeUtc).ToList();
                for (var i = 0; i < files.Count; i++)
                {
                    if (i >= MaxPreviews || now - files[i].LastWriteTimeUtc > PreviewKeep)
                        files[i].Delete();
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            return true;
        }, false);

        lock (_lock)
        {
            // Done previews whose file was deleted are removed, so the widget can ask for them
            // again.
            foreach (var id in _previews
                         .Where(p => p.Value.State == "done" && p.Value.Path is { } path && !File.Exists(path))
                         .Select(p => p.Key)
                         .ToList())
                _previews.Remove(id);
        }
    }

    private void Publish()
    {
        lock (_lock) PublishLocked();
    }

    private void PublishLocked()
    {
        // Version is passed as 0 here and set below from the previous snapshot.
        var reply = new ChatFilesReply(
            true,
            _info,
            [.. _downloads.Values.Select(d => d.State).OrderBy(s => s.Id, StringComparer.Ordinal)],
            [.. _previews.Values.OrderBy(s => s.Id, StringComparer.Ordinal)],
            0,
            SharedListing());
        var json = JsonSerializer.Serialize(reply, PipeJsonContext.Default.ChatFilesReply);
        var current = Volatile.Read(ref _snapshot);
        // Version moves only when the JSON differs. An unchanged reply keeps its number.
        var changed = json != _fingerprint;
        _fingerprint = json;
        // Written with Volatile, so readers of Snapshot on other threads see the whole new reply.
        Volatile.Write(ref _snapshot, reply with { Version = changed ? current.Version + 1 : current.Version });
    }

    // The files shared from this PC: the server's list, without what is gone or forgotten here, and
    // what only this PC knows about yet. Newest first.
    private IReadOnlyList<SharedFile> SharedListing()
    {
        // The store's own listing for the signed-in user.
        var local = Store.Listing(_user.CurrentUser());
        var server = _serverShared;
        if (server is null) return local;

        var entries = Store.All();
        var stopping = entries.Where(e => e.StopAsked).Select(e => e.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Entries whose state isn't ok are hidden from the server's list, and so are forgotten
        // ids. Entries being stopped show as stopped.
        var gone = entries.Where(e => e.State != "ok").Select(e => e.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var forgotten = _forgotten;

        var merged = server
            .Where(f => !gone.Contains(f.Id) && !forgotten.Contains(f.Id))
            .Select(f => stopping.Contains(f.Id) ? f with { State = "stopped" } : f)
            .ToList();
        // A local entry is added only when the server's list doesn't already have its id. For
        // example, a file registered after the last refresh appears from the store alone.
        merged.AddRange(local.Where(l => !merged.Any(f => string.Equals(f.Id, l.Id, StringComparison.OrdinalIgnoreCase))));
        return [.. merged.OrderByDescending(f => f.CreatedAt)];
    }

    /// <summary>
    /// A backend that is unreachable or a request that timed out is a wait, not a refusal.
    /// </summary>
    private static bool IsDeferred(Exception e, CancellationToken ct) =>
        (e is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested;

    // An absolute local path with no wildcard or other characters a file name can't hold.
    internal static bool ValidPath(string path) =>
        LocalPath(path) && path.IndexOfAny(['*', '?', '"', '<', '>', '|']) < 0;

    /// <summary>
    /// Its State is replaced only under _lock, by Ask, Set and Progress.
    /// </summary>
    private sealed class Download
    {
        public Download(FileAsk ask, DateTimeOffset askedAt, CancellationTokenSource cts)
        {
            Ask = ask;
            AskedAt = askedAt;
            Cts = cts;
            // A new download shows as working, with the total taken from the ask's size.
            State = new FileState(ask.Id, "working", null, null, 0, ask.Size, null);
        }

        public FileAsk Ask { get; }
        public DateTimeOffset AskedAt { get; }
        public CancellationTokenSource Cts { get; }
        public FileState State { get; set; }
    }
}
