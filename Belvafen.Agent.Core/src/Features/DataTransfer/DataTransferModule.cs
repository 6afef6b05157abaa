using Microsoft.Extensions.Logging;
using Belvafen.Agent.Core.Policy;

namespace Belvafen.Agent.Core.Features.DataTransfer;

/// <summary>
/// The <c>data_transfer</c> feature: watches every external volume and LAN share for completed
/// file writes, reports attachments sent by the Outlook add-in, and batches both into per-device
/// day metrics and threshold events. Started/stopped by the feature host alongside other modules.
/// </summary>
public sealed class DataTransferModule : IFeatureModule
{
    private readonly IDriveEnumerator _drives;
    private readonly IFolderWatcherFactory _watcherFactory;
    private readonly IOutlookAttachmentWatcher _outlook;
    private readonly DataTransferLogger _logger;
    private readonly IEmailLimitPublisher _emailLimit;
    private readonly DataTransferOptions _options;
    private readonly ILogger<DataTransferModule> _log;
    /// <summary>
    /// Keys are TransferTarget.Key, so a drive that comes back with the same letter and label
    /// reuses its slot.
    /// </summary>
    private readonly Dictionary<string, IFolderWatcher> _watchers = new();
    private readonly Lock _watchersLock = new();
    private CancellationTokenSource? _cts;
    private Task? _driveLoop;
    private Task? _flushLoop;

    public DataTransferModule(IDriveEnumerator drives, IFolderWatcherFactory watcherFactory,
        IOutlookAttachmentWatcher outlook, DataTransferLogger logger, IEmailLimitPublisher emailLimit,
        DataTransferOptions options, ILogger<DataTransferModule> log)
    {
        _drives = drives;
        _watcherFactory = watcherFactory;
        _outlook = outlook;
        _logger = logger;
        _emailLimit = emailLimit;
        _options = options;
        _log = log;
    }

    public string Name => "data_transfer";

    /// <summary>Keys of the destinations currently being watched.</summary>
    internal IReadOnlyList<string> ActiveWatcherKeys
    {
        get
        {
            lock (_watchersLock)
            {
                return [.. _watchers.Keys];
            }
        }
    }

    public Task StartAsync(CancellationToken ct)
    {
        if (!_options.Enabled)
        {
            _log.LogInformation("data_transfer is disabled by config; not watching anything");
            return Task.CompletedTask;
        }

        try
        {
            // The linked source lets StopAsync cancel the loops even when the host token is never
            // cancelled.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            SyncDrives();
            StartOutlook();
            // A failure to publish the email limit is only a warning, so drive and Outlook
            // watching still start.
            try
            {
                _emailLimit.Publish(_options.EmailWarnBytes);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Could not publish the email limit for the Outlook add-in");
            }
            _driveLoop = Task.Run(() => DriveLoopAsync(_cts.Token));
            _flushLoop = Task.Run(() => FlushLoopAsync(_cts.Token));
            _log.LogInformation("data_transfer watching for USB/LAN copies and Outlook attachments");
        }
        catch (Exception ex)
        {
            // Start errors are swallowed so the other feature modules can still run.
            _log.LogError(ex, "data_transfer failed to start; continuing without transfer visibility");
        }
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken ct)
    {
        try
        {
            if (_cts is not null)
            {
                await _cts.CancelAsync();
            }
            // The loops must finish before the watchers are disposed and the final flush runs, so
            // no tick races the shutdown.
            await WhenAllSafe(_driveLoop, _flushLoop);

            lock (_watchersLock)
            {
                foreach (var watcher in _watchers.Values)
                {
                    SafeDispose(watcher);
                }
                _watchers.Clear();
            }
            SafeDispose(_outlook);
            // The flush runs after watchers and Outlook are disposed, so no new write can arrive
            // after it and be lost.
            FlushNow(); // last chance to persist pending copies before the process stops
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "data_transfer did not stop cleanly");
        }
        finally
        {
            // The source is disposed even if stopping fails, and nulled so a second stop does
            // nothing.
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>Reconcile watchers with the current drive set: start new keys, stop vanished ones.</summary>
    internal void SyncDrives()
    {
        IReadOnlyList<TransferTarget> targets;
        try
        {
            targets = _drives.GetTargets();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Could not enumerate drives for data_transfer");
            return;
        }

        var wanted = new HashSet<string>();
        foreach (var target in targets)
        {
            wanted.Add(target.Key);
            bool already;
            // The lock is held only for the lookup; the watcher is built outside it because
            // creating it may be slow or raise events.
            lock (_watchersLock)
            {
                already = _watchers.ContainsKey(target.Key);
            }
            if (!already)
            {
                StartWatcher(target);
            }
        }

        // Detach gone volumes under the lock, then dispose outside it: a final event callback
        // must not contend for (or deadlock against) the lock we hold while disposing.
        List<KeyValuePair<string, IFolderWatcher>> gone;
        lock (_watchersLock)
        {
            gone = _watchers.Where(kv => !wanted.Contains(kv.Key)).ToList();
            foreach (var (key, _) in gone)
            {
                _watchers.Remove(key);
            }
        }
        foreach (var (key, watcher) in gone)
        {
            _log.LogInformation("Stopped watching {Key} (drive removed)", key);
            SafeDispose(watcher);
        }
    }

    /// <summary>Flush accumulated copies now; exposed for the scheduled tick and tests.</summary>
    internal void FlushNow()
    {
        try
        {
            _logger.Flush();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "data_transfer flush failed");
        }
    }

    private void StartWatcher(TransferTarget target)
    {
        IFolderWatcher watcher;
        try
        {
            watcher = _watcherFactory.Create(target);
            // The handler is attached before Start so the first write after starting is not
            // missed.
            watcher.FileWritten += OnFileWritten;
            watcher.Start();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not watch {Key} for copies; skipping it", target.Key);
            return; // never hold a half-built watcher in the table
        }
        lock (_watchersLock)
        {
            _watchers[target.Key] = watcher;
        }
        _log.LogInformation("Watching {Key} for copies", target.Key);
    }

    private void StartOutlook()
    {
        try
        {
            _outlook.AttachmentsSent += OnAttachmentsSent;
            _outlook.Start();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Outlook attachment watch unavailable; email transfers won't be reported");
        }
    }

    private void OnFileWritten(object? sender, FileWriteNotice notice)
    {
        // Notices are filed under the sending watcher's own Target, so each watcher needs no
        // closure.
        if (sender is IFolderWatcher watcher)
        {
            _logger.RecordFileWrite(watcher.Target, notice);
        }
    }

    private void OnAttachmentsSent(object? sender, EmailSendNotice notice) => _logger.RecordEmailAttachments(notice);

    private async Task DriveLoopAsync(CancellationToken ct)
    {
        // Values below 1 are raised to 1 second, because PeriodicTimer needs a positive period.
        var period = TimeSpan.FromSeconds(Math.Max(1, _options.DrivePollSeconds));
        using var timer = new PeriodicTimer(period);
        try
        {
            // The first sync runs in StartAsync, so the loop only waits for the later ticks.
            while (await timer.WaitForNextTickAsync(ct))
            {
                SyncDrives();
            }
        }
        catch (OperationCanceledException)
        {
            // Periodic drive enumeration stopped cleanly.
        }
    }

    private async Task FlushLoopAsync(CancellationToken ct)
    {
        var period = TimeSpan.FromSeconds(Math.Max(1, _options.FlushSeconds));
        using var timer = new PeriodicTimer(period);
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                FlushNow();
            }
        }
        catch (OperationCanceledException)
        {
            // Periodic copy flush stopped cleanly.
        }
    }

    private static async Task WhenAllSafe(params Task?[] tasks)
    {
        try
        {
            // Loops that never started are left null and are filtered out here.
            await Task.WhenAll(tasks.Where(t => t is not null)!);
        }
        catch (OperationCanceledException)
        {
            // Interval timers stopped as expected during agent shutdown.
        }
    }

    private void SafeDispose(IDisposable disposable)
    {
        try
        {
            disposable.Dispose();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Disposing a data_transfer watcher failed");
        }
    }
}
