using System.Net.Http;
using Microsoft.Extensions.Logging;
using Belvafen.Agent.Core.Backend;

namespace Belvafen.Agent.Core.Metrics;

/// <summary>
/// Uploads local metrics in batches and deletes the sent buckets.
/// </summary>
public sealed class MetricsUploadPump
{
    private readonly BackendClient _backend;
    private readonly MetricsStore _store;
    private readonly ILogger<MetricsUploadPump> _logger;

    /// <summary>
    /// Initializes the upload pump.
    /// </summary>
    public MetricsUploadPump(
        BackendClient backend,
        MetricsStore store,
        ILogger<MetricsUploadPump> logger)
    {
        _backend = backend;
        _store = store;
        _logger = logger;
    }

    /// <summary>
    /// Reads the snapshot, uploads it in batches of 1000 rows, and deletes up to the hour
    /// before <paramref name="now"/>, keeping the current bucket accumulating.
    /// </summary>
    public async Task UploadAsync(string deviceToken, DateTimeOffset now, CancellationToken ct)
    {
        IReadOnlyList<MetricRow> rows;
        try
        {
            // Only IOException is treated as a temporary gap; other store errors propagate to the
            // caller.
            rows = _store.Snapshot();
        }
        catch (IOException ex)
        {
            _logger.LogDebug("Metrics snapshot unavailable: {Error}", ex.Message);
            return;
        }

        if (rows.Count == 0)
        {
            return;
        }

        try
        {
            // Batches go out in order, and deletion happens only after all of them succeed. A
            // failure partway through keeps every row, so earlier batches are sent again on the
            // next run.
            for (var offset = 0; offset < rows.Count; offset += BackendClient.MaxMetricsPerUpload)
            {
                var batch = rows.Skip(offset)
                    .Take(BackendClient.MaxMetricsPerUpload)
                    .Select(r => new MetricUpload(
                        r.BucketStart,
                        r.Category,
                        r.Key,
                        r.Count,
                        r.Bytes,
                        r.Seconds))
                    .ToList();

                await _backend.UploadMetricsAsync(deviceToken, batch, ct);
            }

            // Keep the current bucket accumulating; everything before it is static.
            _store.DeleteThrough(MetricsStore.HourBucket(now).AddHours(-1));
            _logger.LogDebug("Uploaded {Count} metric row(s)", rows.Count);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            && !ct.IsCancellationRequested)
        {
            _logger.LogDebug("Metrics upload deferred: {Error}", ex.Message);
        }
    }
}
