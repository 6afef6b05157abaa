using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.Json.Nodes;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Ipc;
using Belvafen.Agent.Core.Messages;

namespace Belvafen.Agent.Core.Tasks;

/// <summary>
/// Keeps the agent's view of the member's <em>device</em> to-dos:
/// drains the durable <see cref="MessageOutbox"/> (writes made while the network was down),
/// pulls the list, and publishes it for the companion to render everywhere.
/// </summary>
public sealed class TodoSync
{
    private const string CacheFile = "todos-cache.json";

    /// <summary>
    /// A backend that keeps no to-dos for the PC isn't asked that often – it may have been
    /// upgraded meanwhile.
    /// </summary>
    public static readonly TimeSpan OffRecheck = TimeSpan.FromMinutes(10);

    private readonly BackendClient _backend;
    private readonly MessageOutbox _outbox;
    private readonly ILogger<TodoSync> _logger;
    private readonly string? _cachePath;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Lock _lock = new();

    /// <summary>
    /// The service starts as "unknown" at version 0. A warm cache load publishes "on", which moves
    /// it to version 1.
    /// </summary>
    private TodosReply _snapshot = new(true, "unknown", null, null, null, 0);
    private string _fingerprint = "";
    private DateTimeOffset _offCheckedAt = DateTimeOffset.MinValue;

    public TodoSync(
        BackendClient backend,
        MessageOutbox outbox,
        ILogger<TodoSync> logger,
        string? dataDirectory = null,
        Func<DateTimeOffset>? clock = null)
    {
        _backend = backend;
        _outbox = outbox;
        _logger = logger;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _cachePath = dataDirectory is null ? null : Path.Combine(dataDirectory, CacheFile);

        // Warm-start: the last synced device to-dos, until the first refresh overrides
        // them (a stale view beats a blank one).
        if (LoadCache() is { } c)
            Publish("on", c.Todos, c.MemberId, c.SyncedAt);
    }

    /// <summary>The last known state (what `cloud todos` answers with).</summary>
    public TodosReply Snapshot => Volatile.Read(ref _snapshot);

    /// <summary>The snapshot version (bumps whenever the device list changes).</summary>
    public int Version => Snapshot.Version;

    public async Task SyncAsync(string deviceToken, CancellationToken ct)
    {
        try
        {
            var now = _clock();

            // Writes first, so the list below already reflects them. An outage keeps
            // them (retried on the next sync); a *disabled* transport means no backend-side to-dos at
            // all – and then any queued ones are dropped (they'd linger forever otherwise).
            if (!await DrainAsync(deviceToken, ct).ConfigureAwait(false))
            {
                TurnOff(now);
                return;
            }

            // Keep no to-dos for the PC (older backend or plan): don't ask on every poll.
            if (Snapshot.Backend == "off" && now - _offCheckedAt < OffRecheck)
                return;

            var list = await _backend.GetTodosAsync(deviceToken, ct).ConfigureAwait(false);
            if (list is null)
            {
                // No list: treated as "off" (a later refresh restores the list).
                TurnOff(now);
                return;
            }

            Publish("on", list.Todos ?? [], list.MemberId, now);
            SaveCache(list, now);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            _logger.LogDebug("To-do sync deferred: {Error}", ex.Message);
        }
        catch (DeviceRejectedException)
        {
            // The monitor restarts us under a fresh token.
        }
    }

    /// <summary>
    /// Factory reset: forget the list (memory, disk cache, pending writes), so a new
    /// pairing starts fresh.
    /// </summary>
    public void Clear()
    {
        // Resetting the off stamp lets the first sync after a reset fetch the list immediately.
        _offCheckedAt = DateTimeOffset.MinValue;
        _outbox.RemoveTodos();
        Publish("unknown", [], null, null);
        DeleteCache();
    }

    /// <summary>
    /// The transport is off (disabled by an older backend or the plan). Its queued writes
    /// are dropped.
    /// </summary>
    private void TurnOff(DateTimeOffset now)
    {
        _offCheckedAt = now;
        // This logs only on the transition into "off", so repeated checks stay quiet.
        if (Snapshot.Backend != "off")
            _logger.LogInformation(
                "This backend keeps no to-dos for the PC (older backend or plan): they stay on the PC");
        _outbox.RemoveTodos();
        Publish("off", [], null, now);
        DeleteCache();
    }

    /// <summary>
    /// Sends the (FIFO) pending to-do writes. A disabled transport means "off" (the rest stays
    /// queued, dropped by the caller); a refused write is just dropped (retrying it can't make
    /// it succeed).
    /// </summary>
    private async Task<bool> DrainAsync(string deviceToken, CancellationToken ct)
    {
        var pending = _outbox.PendingTodos();
        if (pending.Count == 0)
            return true;

        var finished = new List<string>();
        try
        {
            foreach (var entry in pending)
            {
                var todo = MessageOutbox.ReadTodo(entry);
                // An entry that no longer reads as a to-do is counted as finished, so it cannot
                // block the queue on every sync.
                if (todo is null)
                {
                    finished.Add(entry.Id);
                    continue;
                }

                var outcome = await _backend.SendTodoAsync(deviceToken, todo, ct).ConfigureAwait(false);
                // Entries already sent stay in finished and are removed by the finally block. The
                // entry that hit Off and everything after it stays queued, and the caller's
                // TurnOff then drops those.
                if (outcome == TodoWriteOutcome.Off)
                    return false;
                finished.Add(entry.Id);
                if (outcome == TodoWriteOutcome.Refused)
                    _logger.LogWarning("The backend refused a to-do; dropping it");
            }

            return true;
        }
        finally
        {
            // Sent + gone permanently: drop, so a crashed agent doesn't resend them forever.
            _outbox.Remove(finished);
            if (finished.Count > 0)
                _logger.LogInformation("Sent {Count} to-do(s)", finished.Count);
        }
    }

    private void Publish(string backend, IReadOnlyList<DeviceTodo> todos, long? memberId, DateTimeOffset? syncedAt)
    {
        // The lock keeps the fingerprint compare and the version increment together, so two
        // concurrent publishes cannot both build on the same prev.Version.
        lock (_lock)
        {
            // Version bumps only on a change (a re-poll with the same list isn't one).
            var fingerprint = $"{backend}|{memberId}|{JsonSerializer.Serialize(todos.ToArray(), BackendJsonContext.Default.DeviceTodoArray)}";
            var prev = Volatile.Read(ref _snapshot);
            var changed = fingerprint != _fingerprint;
            _fingerprint = fingerprint;

            Volatile.Write(ref _snapshot, new TodosReply(
                true,
                backend,
                todos,
                memberId,
                syncedAt,
                changed ? prev.Version + 1 : prev.Version));
        }
    }

    // The cache keeps the list's API wire format: LoadCache reads it back through the DTO.
    private (DateTimeOffset SyncedAt, long? MemberId, DeviceTodo[] Todos)? LoadCache()
    {
        try
        {
            if (_cachePath is null || !File.Exists(_cachePath))
                return null;

            using var doc = JsonDocument.Parse(File.ReadAllText(_cachePath));
            var syncedAt = doc.RootElement.GetProperty("synced_at").GetDateTimeOffset();
            var list = doc.RootElement.GetProperty("list")
                .Deserialize(BackendJsonContext.Default.DeviceTodoList);
            return (syncedAt, list?.MemberId, (list?.Todos ?? []).ToArray());
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException
                                       or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    private void SaveCache(DeviceTodoList list, DateTimeOffset syncedAt)
    {
        if (_cachePath is null)
            return;

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
            // The cache is shaped as {"synced_at": ..., "list": <API DTO>}. LoadCache reads back
            // exactly these two properties.
            var content = "{\"synced_at\": " + JsonSerializer.Serialize(syncedAt)
                          + ", \"list\": " + JsonSerializer.Serialize(list, BackendJsonContext.Default.DeviceTodoList)
                          + "}";
            // Writing to a temp file and then renaming over the target means a crash never leaves
            // a half-written cache for LoadCache to read.
            var tmp = _cachePath + ".tmp";
            File.WriteAllText(tmp, content);
            File.Move(tmp, _cachePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug("Could not keep the to-do list on disk: {Error}", ex.Message);
        }
    }

    private void DeleteCache()
    {
        try
        {
            if (_cachePath is not null && File.Exists(_cachePath))
                File.Delete(_cachePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort: a leftover cache is harmless.
        }
    }
}
