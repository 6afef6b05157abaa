using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Ipc;
using Belvafen.Agent.Core.Messages;

namespace Belvafen.Agent.Core.Pictures;
/// <summary>
/// The member's team picture, mirrored from the backend and kept on the PC.
///
/// An avatar is sent by its catalogue key (<see cref="MemberPictures"/>), so there is nothing to
/// download. A custom photo is uploaded as JPEG bytes; the server's copy is downloaded once, kept
/// in the data folder, and copied into the widget folder so it can be drawn with no network.
///
/// A change stays queued until the backend answers, which lets the tray report "Saved" straight
/// away. An unreachable backend is retried with a doubling delay; anything the backend refuses is
/// dropped.
/// </summary>
public sealed class PictureSync
{
    /// <summary>The wait after the first failed sync; doubled per failure up to <see cref="MaxRetry"/>.</summary>
    public static readonly TimeSpan FirstRetry = TimeSpan.FromSeconds(15);
    /// <summary>The retry ceiling, whatever the outage.</summary>
    public static readonly TimeSpan MaxRetry = TimeSpan.FromMinutes(5);

    private const string StateFileName = "picture.json";
    private const string CacheFolderName = "pictures";

    /// <summary>
    /// Prefix of every file this class writes into the widget folder, both the server's photo and
    /// the copy of a queued one. Files carrying it that are no longer in use are swept.
    /// </summary>
    public const string WidgetFilePrefix = "member-picture-";

    private readonly BackendClient _backend;
    private readonly MessageOutbox _outbox;
    private readonly IWidgetFolder _widget;
    private readonly ILogger _logger;
    private readonly string? _dataDirectory;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Lock _lock = new();

    private string _backendState = "unknown";
    private MemberPicture? _server;
    private OutboxReply? _pending;
    private string? _widgetFile;
    private string? _pendingFile;
    private bool _needsFiles = true;

    private int _failures;
    private DateTimeOffset _retryAt = DateTimeOffset.MinValue;
    private PictureStatus _status = new("unknown", null, null, null, 0, false);
    private string _fingerprint = "";

    public PictureSync(
        BackendClient backend, MessageOutbox outbox, IWidgetFolder widget,
        ILogger<PictureSync> logger, string? dataDirectory = null, Func<DateTimeOffset>? clock = null)
    {
        _backend = backend;
        _outbox = outbox;
        _widget = widget;
        _logger = logger;
        _dataDirectory = dataDirectory;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);

        // The saved picture state, so the tray shows it - and a tray request compares against
        // it - before the first heartbeat.
        var saved = LoadState();
        if (saved is not null)
        {
            // Any other saved value falls back to "unknown", which lets requests through until a
            // heartbeat settles it.
            _backendState = saved.Backend is "on" or "off" ? saved.Backend : "unknown";
            // Round-tripped through JSON so the saved picture is read by the same
            // MemberPictures.Read as a heartbeat.
            _server = saved.Picture is null
                ? null
                : MemberPictures.Read(JsonSerializer.SerializeToElement(
                    saved.Picture, PictureJsonContext.Default.SavedPicture), out _);
        }

        Publish();
    }

    /// <summary>
    /// What the tray shows and draws, as one atomic value streamed to it in every snapshot, so it
    /// never sees a torn mix of two updates.
    /// </summary>
    public PictureStatus Status => Volatile.Read(ref _status);

    /// <summary>
    /// Whether there is something to do right now: a change to send, or a server picture the widget
    /// does not have yet, once any retry delay has passed.
    /// </summary>
    public bool HasWork { get { lock (_lock) return (_pending is not null || _needsFiles) && _clock() >= _retryAt; } }

    /// <summary>
    /// Reads <c>member.picture</c> from the heartbeat reply. A reply without the key means the
    /// backend has no pictures; one with it gives the member's picture.
    /// </summary>
    public void OnHeartbeat(JsonElement picture)
    {
        var server = MemberPictures.Read(picture, out var present);
        lock (_lock)
        {
            var previous = _backendState;
            if (!present)
            {
                _backendState = "off";
            }
            else
            {
                _backendState = "on";
                // Compared by value, so an identical picture in each heartbeat neither downloads
                // again nor resets the retry delay.
                if (_server != server)
                {
                    _server = server;
                    _needsFiles = true;
                    // A changed server picture clears any delay, so it is fetched on the next pass
                    // even during an outage.
                    _retryAt = DateTimeOffset.MinValue;
                }
            }

            // Logged only on the change to "off", not on every heartbeat.
            if (previous != _backendState && _backendState == "off")
            {
                _logger.LogInformation("This backend has no team pictures: the tray hides Change picture");
            }

            SaveState();
            Publish();
        }
    }

    /// <summary>
    /// Queues what the member chose so it survives a restart and reaches the backend as soon as it
    /// can. Acknowledged the moment it is queued, exactly like a message.
    /// </summary>
    public PipeProtocol.EnrollAck Request(PictureChoice? choice)
    {
        // Status may still be "unknown" before the first heartbeat, and then a request is
        // accepted. Only a backend already known to lack pictures refuses here.
        if (Status.Backend == "off")
        {
            return new PipeProtocol.EnrollAck(false, "Pictures aren't available on your company's Belvafen yet.");
        }

        string? key;
        byte[]? photo = null;
        switch (choice?.Action)
        {
            // An avatar key is checked against the catalogue now. The same check runs again when
            // it is sent.
            case "avatar" when MemberPictures.IsValidKey(choice.Key):
                key = choice.Key;
                break;
            // A photo is queued as the member's own base64; it is decoded and size-checked first,
            // so a corrupt or oversized file is refused here.
            case "photo" when DecodeJpeg(choice.Jpeg) is { } jpeg:
                photo = jpeg;
                // The base64 text is queued, not the decoded bytes. It is decoded again when sent,
                // so a queue file that was altered on disk is caught then.
                key = choice.Jpeg!;
                break;
            case "remove":
                // An empty key means removal. It is not an avatar key.
                key = "";
                break;
            default:
                return new PipeProtocol.EnrollAck(false, "That picture can't be used. Try another one.");
        }

        // A new photo's decoded copy is written now, so the tray can show it before the backend has
        // it. One id therefore names two files: the queued item (the picture to send) and its copy
        // (what the tray shows).
        var queued = _outbox.ReplacePicture(choice.Action, key);
        if (queued is null)
        {
            return new PipeProtocol.EnrollAck(false, "Your picture couldn't be saved on this PC. Try again.");
        }

        // The copy is written outside the lock because it is file I/O. A null copy just means the
        // tray shows initials until the server photo arrives.
        var copy = photo is null ? null : WriteWidgetCopy(PendingFileName(queued.Id), photo);
        lock (_lock)
        {
            _pending = queued;
            _pendingFile = copy;
            _failures = 0;
            _retryAt = DateTimeOffset.MinValue;
            Publish();
        }

        return new PipeProtocol.EnrollAck(true, "saved");
    }

    /// <summary>Runs on every heartbeat: sends queued changes, then keeps a server photo on disk.</summary>
    public async Task SyncAsync(string deviceToken, CancellationToken ct)
    {
        try
        {
            await DrainAsync(deviceToken, ct);
            await EnsureFilesAsync(ct);
            lock (_lock)
            {
                _failures = 0;
            }
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            lock (_lock)
            {
                _failures++;
                // The wait doubles from FirstRetry and stops at MaxRetry: failures 1 to 5 wait 15,
                // 30, 60, 120 and 240 seconds, and the sixth would be 480 but is capped at 300.
                var wait = TimeSpan.FromSeconds(Math.Min(
                    MaxRetry.TotalSeconds, FirstRetry.TotalSeconds * Math.Pow(2, _failures - 1)));
                _retryAt = _clock() + wait;
            }

            _logger.LogDebug("Picture sync deferred: {Error}", ex.Message);
        }
        catch (DeviceRejectedException)
        {
            // The heartbeat loop deals with the rejection itself; the item stays queued.
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Could not keep the member's picture on disk: {Error}", ex.Message);
        }
    }

    /// <summary>
    /// The member signed out or left: none of the picture state stays on this PC, and a later visit
    /// learns its own picture from the next heartbeat.
    /// </summary>
    public void Clear()
    {
        // The outbox is emptied first, so a sync in flight finds no picture left to send.
        _outbox.RemovePictures();
        lock (_lock)
        {
            _backendState = "unknown";
            _server = null;
            _pending = null;
            _pendingFile = null;
            _widgetFile = null;
            _needsFiles = true;
            _failures = 0;
            _retryAt = DateTimeOffset.MinValue;
            DeleteState();
            DeleteCacheExcept(null);
            Publish();
        }

        // This runs outside the lock, like the other widget-folder I/O, so no file call happens
        // while holding _lock.
        CleanWidgetFolder();
    }

    private async Task DrainAsync(string deviceToken, CancellationToken ct)
    {
        var item = _outbox.PendingPicture();

        // A queued photo not yet known here (after a restart, say) gets its decoded copy found or
        // written again. An avatar is sent by key: there is nothing to copy.
        var pendingFile = item is { Action: "photo" } && item.Id != _pending?.Id
            ? PendingCopy(item) : null;
        lock (_lock)
        {
            // The outbox is the source of truth here. This also picks up an item queued before a
            // restart, or one removed outside this class.
            if (item?.Id != _pending?.Id)
            {
                _pending = item;
                _pendingFile = pendingFile;
                Publish();
            }

            // The queued item is published before the retry check, so the tray shows it as pending
            // even while sending waits.
            if (item is null || _clock() < _retryAt)
            {
                return;
            }
        }

        // A photo is sent by its bytes - decoded here, so a corrupt queued file is dropped rather
        // than sent.
        var photo = item.Action == "photo" ? DecodeJpeg(item.Body) : null;
        var result = item.Action switch
        {
            "avatar" when MemberPictures.IsValidKey(item.Body) =>
                await _backend.SetAvatarAsync(deviceToken, item.Body, ct),
            "photo" when photo is not null => await _backend.SetPhotoAsync(deviceToken, photo, ct),
            "remove" => await _backend.RemovePictureAsync(deviceToken, ct),
            _ => null,
        };

        // The item is removed whatever the outcome, so a refused or undecodable change is never
        // sent twice. A network failure throws before reaching here and leaves the item queued.
        _outbox.Remove([item.Id]);
        lock (_lock)
        {
            switch (result?.Outcome)
            {
                case PictureOutcome.Saved:
                    _backendState = "on";
                    // This response is trusted over the last heartbeat, which may have gone out
                    // before the change was made.
                    _server = result.Picture ?? (item.Action switch
                    {
                        "avatar" => new MemberPicture("avatar", item.Body, null, null),
                        "remove" => null,
                        _ => _server,
                    });
                    // Setting _needsFiles makes the next EnsureFilesAsync fetch the new photo and
                    // sweep the old one.
                    _needsFiles = true;
                    // The decoded copy written on request is already a widget file, so the new
                    // photo is shown at once.
                    if (item.Action == "photo" && _pendingFile is not null)
                    {
                        _widgetFile = _pendingFile;
                    }

                    _logger.LogInformation("The member's picture was saved ({Action}, {Bytes} bytes sent)",
                        item.Action, photo?.Length ?? 0);
                    break;
                case PictureOutcome.Unsupported:
                    _backendState = "off";
                    _logger.LogInformation(
                        "This backend has no team pictures (404): the tray hides Change picture");
                    break;
                case PictureOutcome.Refused:
                    _logger.LogWarning("The backend refused the member's picture ({Code}: {Detail}); dropping it",
                        result.Code, result.Detail);
                    break;
                default:
                    _logger.LogWarning("Dropping an unusable picture change ({Action})", item.Action);
                    break;
            }

            _pending = null;
            _pendingFile = null;
            SaveState();
            Publish();
        }
    }

    /// <summary>
    /// Makes sure the current server photo is on disk and the widget folder holds the same file,
    /// and removes what neither is still used for. The cache is keyed by the photo's URL - a new
    /// upload is a different URL and so a fresh download - and a failed download never leaves a
    /// file behind.
    /// </summary>
    private async Task EnsureFilesAsync(CancellationToken ct)
    {
        MemberPicture? server;
        OutboxReply? pending;
        lock (_lock)
        {
            server = _server;
            pending = _pending;
        }

        string? cache = null;
        if (server is { IsPhoto: true } photo && _dataDirectory is not null)
        {
            // Only 16 hex characters, the first 8 bytes of the SHA-256 of the URL, name the file.
            // A new URL gives a new name and so a fresh download.
            cache = Path.Combine(_dataDirectory, CacheFolderName, Hash(photo.Url) + ".jpg");
            if (!File.Exists(cache))
            {
                var bytes = await _backend.DownloadPictureAsync(photo.Url, ct);
                if (bytes is null)
                {
                    _logger.LogInformation("The member's photo is gone or not a JPEG; showing initials");
                    cache = null;
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
                    // Writing to a temporary file and then moving it means File.Exists on the
                    // cache is true only for a complete download.
                    var tmp = cache + ".tmp";
                    await File.WriteAllBytesAsync(tmp, bytes, ct);
                    File.Move(tmp, cache, overwrite: true);
                }
            }
        }

        // This runs even when cache is null, so a removed or avatar picture leaves no photo in the
        // data folder.
        DeleteCacheExcept(cache);

        // The widget is handed the photo from our cache, never the URL, so it needs no network to
        // draw it.
        string? widgetFile = null;
        if (cache is not null)
        {
            // For example "ab12…ef.jpg" becomes "member-picture-ab12…ef.jpg", so the sweep below
            // sees it.
            var fileName = Path.GetFileName(cache).Insert(0, WidgetFilePrefix);
            widgetFile = _widget.Use(dir =>
                File.Exists(Path.Combine(dir, fileName)) ? Path.Combine(dir, fileName) : null!)
                ?? WriteWidgetCopy(fileName, await File.ReadAllBytesAsync(cache, ct));
        }

        var wantedPending = pending is { Action: "photo" } ? PendingCopy(pending) : null;
        // Only file names are compared, because the sweep matches names within the widget folder.
        var keep = new[] { widgetFile, wantedPending }.OfType<string>().Select(f => Path.GetFileName(f)).ToArray();
        CleanWidgetFolder(keep);

        lock (_lock)
        {
            // Only what is still current is taken: a heartbeat or a request may have moved on
            // while the files were written.
            if (_server == server)
            {
                _widgetFile = widgetFile;
                _needsFiles = false;
            }

            // A request queued during the awaits keeps the copy it wrote itself rather than taking
            // this one.
            if (_pending?.Id == pending?.Id)
            {
                _pendingFile = wantedPending;
            }

            Publish();
        }
    }

    /// <summary>Recomputes <see cref="Status"/>, bumping its version whenever anything shown changed.</summary>
    private void Publish()
    {
        lock (_lock)
        {
            string? display = null;
            string? key = null;
            string? file = null;
            var pending = _pending;
            if (pending is not null)
            {
                (display, key, file) = pending.Action switch
                {
                    "avatar" => ((string?)"avatar", pending.Body, (string?)null),
                    "photo" => ("photo", (string?)null, _pendingFile),
                    _ => ((string?)null, (string?)null, (string?)null),
                };
            }
            else if (_server is { IsAvatar: true } avatar)
            {
                key = avatar.Key;
                display = "avatar";
            }
            else if (_server is { IsPhoto: true })
            {
                file = _widgetFile;
                display = "photo";
            }

            // The fingerprint holds every field the tray draws. A field left out of it would
            // change without bumping the version.
            var fingerprint = string.Join('|', _backendState, display, key, file, pending is not null);
            var current = Volatile.Read(ref _status);
            // The version goes up only when the fingerprint changes, so the tray can skip
            // redrawing an unchanged status. Publish runs on every heartbeat even when nothing
            // changed.
            var version = fingerprint != _fingerprint ? current.Version + 1 : current.Version;
            _fingerprint = fingerprint;
            Volatile.Write(ref _status, new PictureStatus(_backendState, display, key, file, version, pending is not null));
        }
    }

    /// <summary>Decodes and validates queued JPEG bytes: null unless they are a JPEG within the size limit.</summary>
    private static byte[]? DecodeJpeg(string? base64)
    {
        // Checking the length before decoding keeps a huge string from being decoded at all.
        // 204800 base64 characters decode to at most 204800 × 3 / 4 = 153600 bytes, which matches
        // the byte limit below.
        if (string.IsNullOrEmpty(base64) || base64.Length > 204800)
        {
            return null;
        }

        try
        {
            var bytes = Convert.FromBase64String(base64);
            // Both the size and the JPEG signature must pass. Otherwise the result is null, and
            // callers treat null as a refusal or a drop.
            return bytes.Length <= 153600 && BackendClient.IsJpeg(bytes)
                ? bytes
                : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static string Hash(string url) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..16];

    /// <summary>
    /// The decoded widget copy of a queued photo, written once and reused on every retry. Null when
    /// the queued photo cannot be decoded or the widget folder will not take it, which leaves the
    /// tray showing initials until the server answers.
    /// </summary>
    private string? PendingCopy(OutboxReply item)
    {
        var bytes = DecodeJpeg(item.Body);
        if (bytes is null)
        {
            return null;
        }

        var name = PendingFileName(item.Id);
        return _widget.Use(dir => File.Exists(Path.Combine(dir, name)) ? Path.Combine(dir, name) : null!)
            ?? WriteWidgetCopy(name, bytes);
    }

    /// <summary>
    /// The copy of a queued photo carries the widget prefix, so the same sweep finds it; the id is
    /// cut to twelve characters to keep the path short.
    /// </summary>
    private static string PendingFileName(string itemId) =>
        WidgetFilePrefix + "p" + itemId[..Math.Min(12, itemId.Length)] + ".jpg";

    /// <summary>
    /// Writes the decoded photo into the widget folder. Null when the folder or the operating
    /// system will not take the file - the member's initials are a complete fallback, and the write
    /// is tried again on the next pass rather than logged at warning level.
    /// </summary>
    private string? WriteWidgetCopy(string name, byte[] bytes) =>
        _widget.Use(dir =>
        {
            try
            {
                Directory.CreateDirectory(dir);
                var wanted = Path.Combine(dir, name);

                var tmp = wanted + ".tmp";
                File.WriteAllBytes(tmp, bytes);
                File.Move(tmp, wanted, overwrite: true);
                return wanted;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogDebug("Could not copy the member's picture to the widget folder: {Error}", ex.Message);
                return null!;
            }
        });

    private void CleanWidgetFolder(string[]? keep = null)
    {
        _widget.Use(dir =>
        {
            try
            {
                if (!Directory.Exists(dir))
                {
                    return true;
                }

                foreach (var stale in Directory.EnumerateFiles(dir, WidgetFilePrefix + "*"))
                {
                    // Names are compared without regard to case, to match the case-insensitive
                    // file names on Windows.
                    if (!(keep ?? []).Contains(Path.GetFileName(stale), StringComparer.OrdinalIgnoreCase))
                    {
                        File.Delete(stale);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Harmless: a stale file is swept on the next pass.
            }

            return true;
        });
    }

    private void DeleteCacheExcept(string? keep)
    {
        if (_dataDirectory is null)
        {
            return;
        }

        try
        {
            var dir = Path.Combine(_dataDirectory, CacheFolderName);
            if (!Directory.Exists(dir))
            {
                return;
            }

            foreach (var file in Directory.EnumerateFiles(dir))
            {
                // A null keep matches no file, so Clear empties the whole cache folder.
                if (!string.Equals(file, keep, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(file);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private string? StatePath => _dataDirectory is null ? null : Path.Combine(_dataDirectory, StateFileName);

    private SavedState? LoadState()
    {
        try
        {
            var path = StatePath;
            return path is not null && File.Exists(path)
                ? JsonSerializer.Deserialize(File.ReadAllText(path), PictureJsonContext.Default.SavedState)
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    private void SaveState()
    {
        var path = StatePath;
        if (path is null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var state = new SavedState(_backendState, _server is null
                ? null
                : new SavedPicture(_server.Kind, _server.Key, _server.Url, _server.UpdatedAt));
            // A temporary file and a move keep a crash mid-write from leaving a half-written state
            // that would fail to load.
            var tmp = path + ".tmp";

            File.WriteAllText(tmp, JsonSerializer.Serialize(state, PictureJsonContext.Default.SavedState));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug("Could not keep the picture state on disk: {Error}", ex.Message);
        }
    }

    private void DeleteState()
    {
        try
        {
            var path = StatePath;
            if (path is not null && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>The member's team picture as the agent learned it, so the tray has it from the first snapshot.</summary>
    internal sealed record SavedState(string Backend, SavedPicture? Picture);

    /// <summary>
    /// Mirrors a <see cref="MemberPicture"/> exactly, kind and key/url and updated-at alike, so a
    /// value serialised (<see cref="SaveState"/>) restores identically (<see cref="LoadState"/>).
    /// </summary>
    internal sealed record SavedPicture(string Kind, string? Key = null, string? Url = null, DateTimeOffset? UpdatedAt = null);
}
