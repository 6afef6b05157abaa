using System.Text.Json;
using Microsoft.Extensions.Logging;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Ipc;
using Belvafen.Agent.Core.Messages;

namespace Belvafen.Agent.Core.Tasks;

/// The tray's copy of the PC's to-do list and the offline-tolerant queue for
/// the PC's own actions. A backend without tasks for the PC gives no list →
/// the list reads "off": own to-dos only.
/// The last fetch is cached on disk (tasks-cache.json, atomic write): until
/// the first successful sync the list is the cache read back marked as of its
/// sync time, so relative times keep their meaning across agent restarts
/// instead of resetting to now.
public sealed class TaskSync
{
    private const string CacheFile = "tasks-cache.json";

    /// "Checked once, nothing there" is remembered, but only this long, so
    /// tasks the backend adds later still surface.
    public static readonly TimeSpan OffRecheck = TimeSpan.FromMinutes(10);

    private readonly BackendClient _backend;
    private readonly MessageOutbox _outbox;
    private readonly ILogger<TaskSync> _logger;
    private readonly string? _cachePath;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Lock _lock = new();

    /// <summary>
    /// Starts as "unknown", with no tasks and version 0, until the cache or a sync publishes.
    /// </summary>
    private TasksReply _snapshot = new(true, "unknown", null, null, 0);
    private string _fingerprint = "";
    private DateTimeOffset _offCheckedAt = DateTimeOffset.MinValue;

    public TaskSync(
        BackendClient backend,
        MessageOutbox outbox,
        ILogger<TaskSync> logger,
        string? dataDirectory = null,
        Func<DateTimeOffset>? clock = null)
    {
        _backend = backend;
        _outbox = outbox;
        _logger = logger;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _cachePath = dataDirectory is null ? null : Path.Combine(dataDirectory, CacheFile);

        // A cached list shows its stored sync time, not now. "Off" is never cached, so it is never
        // restored.
        if (LoadCache() is var (syncedAt, tasks))
        {
            Publish("on", tasks, syncedAt);
        }
    }

    /// The current list, read without taking the lock.
    public TasksReply Snapshot => Volatile.Read(ref _snapshot);

    /// <summary>
    /// Version only rises when backend state or task content changes, so clients can skip redraws
    /// when it is unchanged.
    /// </summary>
    public int Version => Snapshot.Version;

    public bool HasPendingActions => _outbox.PendingTaskActions().Count > 0;

    /// Flushes queued actions first (so list and flush do not race each
    /// other), then fetches. "Off" results are remembered for
    /// <see cref="OffRecheck"/>.
    public async Task SyncAsync(string deviceToken, CancellationToken ct)
    {
        try
        {
            // Drains before fetching, so the fetched list already reflects actions this PC queued
            // offline.
            await DrainAsync(deviceToken, ct);

            var now = _clock();
            // Within OffRecheck of an "off" answer, e.g. 4 minutes after, no fetch happens. At 10
            // minutes or more it asks again.
            if (Snapshot.Backend == "off" && now - _offCheckedAt < OffRecheck)
            {
                return;
            }

            var tasks = await _backend.GetTasksAsync(deviceToken, ct);
            if (tasks is null)
            {
                // Logs only on the change to "off", so repeated rechecks don't repeat the line.
                _offCheckedAt = now;
                if (Snapshot.Backend != "off")
                {
                    _logger.LogInformation(
                        "This backend has no tasks for the PC (older backend or plan): own to-dos only");
                }
                Publish("off", [], now);
                // A stale cache would otherwise bring the old list back as "on" at the next start.
                DeleteCache();
                return;
            }

            Publish("on", tasks, now);
            SaveCache(tasks, now);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            _logger.LogDebug("Task sync deferred: {Error}", ex.Message);
        }
        catch (DeviceRejectedException)
        {
            // The enroll worker restarts enrollment; nothing to do here.
        }
    }

    /// Sign-out / uninstall: the list of the previous device is no one's to
    /// see or edit.
    public void Clear()
    {
        // Resets the recheck timer so a new device's first sync asks the backend straight away.
        _offCheckedAt = DateTimeOffset.MinValue;
        Publish("unknown", [], null);
        DeleteCache();
    }

    // ---- outbox drain ------------------------------------------------

    private async Task DrainAsync(string deviceToken, CancellationToken ct)
    {
        var pending = _outbox.PendingTaskActions();
        if (pending.Count == 0)
        {
            return;
        }

        // Sent action for action, in queue order, so multi-step actions
        // ("step done" → "done") can never overtake each other. The ones
        // already answered are removed from disk when the drain ends, also
        // when it ends in an error; the rest of the queue stays for the
        // next sync.
        var finished = new List<string>();
        try
        {
            // Sequential awaits keep queue order. A throw stops the loop, so later actions wait
            // and never overtake an unsent earlier one.
            foreach (var action in pending)
            {
                if (action.TaskId is not { } taskId || !TaskActions.IsKnown(action.Action))
                {
                    // Never valid to send (an action this version can't
                    // name) — drop instead of retrying forever.
                    finished.Add(action.Id);
                    continue;
                }

                (var outcome, var updated) = await _backend.PostTaskActionAsync(
                    deviceToken, taskId, action.Action, action.Body, action.StepId, action.StepDone, ct);

                // Counted as finished once the backend answers, including Refused, because a
                // refused action would be refused again.
                finished.Add(action.Id);

                if (outcome == TaskActionOutcome.Refused)
                {
                    _logger.LogWarning("The backend refused task action {Action} on task {TaskId}; dropping it", action.Action, taskId);
                }
                else if (updated is not null)
                {
                    // The reply's task replaces only its match in the list. An unknown id adds
                    // nothing, and SyncedAt stays, since this is not a full sync.
                    Replace(updated);
                }
            }
        }
        finally
        {
            _outbox.Remove(finished);
            if (finished.Count > 0)
            {
                _logger.LogInformation("Sent {Count} task action(s)", finished.Count);
            }
        }
    }

    private void Replace(DeviceTask task)
    {
        var current = Snapshot;
        // While the list is "off" or "unknown" there is nothing to patch.
        if (current.Backend != "on")
        {
            return;
        }

        var tasks = (current.Tasks ?? [])
            .Select(t => t.Id == task.Id ? task : t)
            .ToList();
        Publish("on", tasks, current.SyncedAt);
    }

    // ---- snapshot + change detection ----------------------------------

    private void Publish(string backend, IReadOnlyList<DeviceTask> tasks, DateTimeOffset? syncedAt)
    {
        // The lock keeps the fingerprint and version in step between concurrent publishes. Readers
        // use Volatile.Read and don't take it.
        lock (_lock)
        {
            // SyncedAt is deliberately out of the fingerprint: a refresh that
            // brings nothing new does not bump the version.
            var fingerprint = backend + "|" + JsonSerializer.Serialize(tasks.ToArray(), BackendJsonContext.Default.DeviceTaskArray);
            var current = Volatile.Read(ref _snapshot);
            // Example: version 5 with the same content stays 5; any change of backend or tasks
            // gives 6.
            var version = fingerprint != _fingerprint ? current.Version + 1 : current.Version;
            _fingerprint = fingerprint;

            Volatile.Write(ref _snapshot, new TasksReply(true, backend, tasks, syncedAt, version));
        }
    }

    // ---- disk cache ------------------------------------------------------

    private (DateTimeOffset SyncedAt, DeviceTask[] Tasks)? LoadCache()
    {
        try
        {
            if (_cachePath is null || !File.Exists(_cachePath))
            {
                return null;
            }
            using var doc = JsonDocument.Parse(File.ReadAllText(_cachePath));
            var syncedAt = doc.RootElement.GetProperty("synced_at").GetDateTimeOffset();
            var tasks = JsonSerializer.Deserialize(
                doc.RootElement.GetProperty("tasks"),
                BackendJsonContext.Default.DeviceTaskArray) ?? [];
            return (syncedAt, tasks);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    private void SaveCache(DeviceTask[] tasks, DateTimeOffset syncedAt)
    {
        if (_cachePath is null)
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
            var content = "{\"synced_at\": " +
                JsonSerializer.Serialize(syncedAt) +
                ", \"tasks\": " +
                JsonSerializer.Serialize(tasks, BackendJsonContext.Default.DeviceTaskArray) +
                "}";
            // Writes to a temp file and then moves it over the cache, so a crash leaves the old
            // file or the new one, never half of one.
            var tmp = _cachePath + ".tmp";
            File.WriteAllText(tmp, content);
            File.Move(tmp, _cachePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug("Could not keep the task list on disk: {Error}", ex.Message);
        }
    }

    private void DeleteCache()
    {
        try
        {
            if (_cachePath is not null && File.Exists(_cachePath))
            {
                File.Delete(_cachePath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private sealed record CacheFileContent(DateTimeOffset SyncedAt, DeviceTask[] Tasks);
}
