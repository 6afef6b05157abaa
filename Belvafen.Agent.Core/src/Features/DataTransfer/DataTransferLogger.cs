using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Belvafen.Agent.Core.Events;
using Belvafen.Agent.Core.Metrics;

namespace Belvafen.Agent.Core.Features.DataTransfer;

/// <summary>
/// Turns raw observations (file writes, sent attachments) into what the server wants to see:
/// per-directory byte/file counters (<c>transfer.usb</c>, <c>transfer.lan</c>,
/// <c>transfer.email</c>) for the day chart, and device events carrying each warn threshold.
/// </summary>
/// <remarks>
/// File copies are <em>batched</em>, not counted per event: a folder copy fires dozens of
/// write events inside a second or two, and the traffic screen must show a handful of
/// readable entries, not noise. Writes accumulate under a per-device key and are flushed as ONE
/// event per device per interval, with the total, the file count, and up to
/// <see cref="DataTransferOptions.MaxDetailNames"/> file names.
/// </remarks>
public sealed class DataTransferLogger
{
    private readonly MetricsStore _metrics;
    private readonly EventQueue _events;
    private readonly DataTransferOptions _options;
    private readonly ITransferLimitResponder _limitResponder;
    private readonly ILogger<DataTransferLogger> _logger;
    private readonly Lock _lock = new();
    private readonly Dictionary<string, Pending> _pending = new();

    public DataTransferLogger(MetricsStore metrics, EventQueue events, DataTransferOptions options,
        ITransferLimitResponder limitResponder, ILogger<DataTransferLogger> logger)
    {
        _metrics = metrics;
        _events = events;
        _options = options;
        _limitResponder = limitResponder;
        _logger = logger;
    }

    /// <summary>Accumulate one file write under its device. Cheap; called from the watcher.</summary>
    public void RecordFileWrite(TransferTarget target, FileWriteNotice notice)
    {
        if (string.IsNullOrWhiteSpace(notice.FullPath))
        {
            return;
        }
        // A negative size is clamped to 0 so one bad notice cannot shrink the device total.
        var bytes = Math.Max(0, notice.Bytes);
        // The watcher thread adds here while the flush thread swaps the dictionary out; both go
        // under the same lock.
        lock (_lock)
        {
            if (!_pending.TryGetValue(target.Key, out var pending))
            {
                pending = new Pending(target);
                _pending[target.Key] = pending;
            }
            // Files are keyed by path, so a file written three times counts once, at its last
            // size. Example: 10 then 40 bytes for one path gives 40, not 50.
            pending.Files[notice.FullPath] = bytes; // a re-write of the same path replaces its size
        }
    }

    /// <summary>
    /// Emit one event plus one metric row per device with pending writes, then
    /// clear. Returns how many device copies were flushed.
    /// </summary>
    public int Flush(DateTimeOffset? at = null)
    {
        List<Pending> ready;
        lock (_lock)
        {
            if (_pending.Count == 0)
            {
                return 0;
            }
            // The batch is snapshotted and cleared under the lock so that writes arriving during
            // the slow metric and queue calls start a new batch and are never lost or counted
            // twice.
            ready = _pending.Values.ToList();
            _pending.Clear();
        }

        // One timestamp is shared by every device in this flush, so their metric rows and events
        // line up.
        var when = at ?? DateTimeOffset.Now;
        foreach (var pending in ready)
        {
            var files = pending.Files.Count;
            // A Pending is only created alongside its first file, so this skip only guards the
            // empty case.
            if (files == 0)
            {
                continue;
            }
            long total = 0;
            foreach (var size in pending.Files.Values)
            {
                total += size;
            }

            var target = pending.Target;
            TryAddMetric(target.MetricCategory, target.Key, files, total, when);
            var names = DetailNames(pending.Files.Keys);
            // Any channel other than Usb uses the LAN threshold and the share-copy event.
            var warn = target.Channel == TransferChannel.Usb ? _options.UsbWarnBytes : _options.LanWarnBytes;
            var evt = target.Channel == TransferChannel.Usb
                ? DataTransferEvents.UsbCopy(target, files, total, names, warn, when)
                : DataTransferEvents.ShareCopy(target, files, total, names, warn, when);
            // The metric and the event are written independently, so a failure in one does not
            // stop the other.
            TryEnqueue(evt);

            // Contain (or flag) an over-limit stick only after logging the breach so the audit
            // trail reads copy-then-response in order.
            if (target.Channel == TransferChannel.Usb
                && _options.UsbLockdownOverLimit && _options.UsbWarnBytes > 0 && total > _options.UsbWarnBytes)
            {
                // A failing responder is logged and does not stop the flush for the remaining
                // devices.
                try
                {
                    _limitResponder.OnUsbLimitExceeded(target.Key, total, _options.UsbWarnBytes, when);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "USB over-limit lockdown response failed");
                }
            }
        }
        // This counts devices taken from the batch, including any skipped as empty.
        return ready.Count;
    }

    /// <summary>Record one sent message's attachments (from the Outlook add-in's report).</summary>
    public void RecordEmailAttachments(EmailSendNotice notice, DateTimeOffset? at = null)
    {
        if (notice.AttachmentCount <= 0)
        {
            return; // nothing went out; never write a zero row
        }
        var when = at ?? DateTimeOffset.Now;
        var total = Math.Max(0, notice.TotalBytes);
        TryAddMetric("transfer.email", "Outlook", notice.AttachmentCount, total, when);
        // The subject is dropped unless details are enabled, matching the name-free mode for file
        // copies.
        var subject = _options.IncludeDetails ? notice.Subject : null;
        TryEnqueue(DataTransferEvents.EmailAttachment(notice.AttachmentCount, total, _options.EmailWarnBytes, subject, when));
    }

    /// <summary>Up to the configured number of base file names, or nothing when privacy mode is on.</summary>
    private IReadOnlyList<string> DetailNames(IEnumerable<string> paths)
    {
        if (!_options.IncludeDetails)
        {
            return []; // name-free: only counts and bytes travel
        }
        var names = new List<string>();
        foreach (var path in paths)
        {
            // A negative MaxDetailNames acts as 0, so no names are sent.
            if (names.Count >= Math.Max(0, _options.MaxDetailNames))
            {
                break;
            }
            try
            {
                names.Add(Path.GetFileName(path));
            }
            catch (ArgumentException)
            {
                // Leave one odd path name out of the event instead of failing the whole copy.
            }
        }
        return names;
    }

    private void TryAddMetric(string category, string key, long count, long bytes, DateTimeOffset when)
    {
        try
        {
            _metrics.Add(category, key, count, bytes, 0, when);
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            _logger.LogError(ex, "Could not record a {Category} metric", category);
        }
    }

    private void TryEnqueue(AgentEvent evt)
    {
        try
        {
            var dropped = _events.Enqueue(evt);
            // The queue drops its oldest events when full, so a warning is logged for each loss.
            if (dropped > 0)
            {
                _logger.LogWarning("Event queue full ({Capacity}); dropped {Dropped} oldest event(s)",
                    _events.Capacity, dropped);
            }
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException or ArgumentException or System.Text.Json.JsonException)
        {
            _logger.LogError(ex, "Could not record a data-transfer event");
        }
    }

    private sealed class Pending
    {
        public Pending(TransferTarget target) => Target = target;

        public TransferTarget Target { get; }

        /// <summary>Destination path → bytes; re-writes of one path replace rather than add.</summary>
        public Dictionary<string, long> Files { get; } = new();
    }
}
