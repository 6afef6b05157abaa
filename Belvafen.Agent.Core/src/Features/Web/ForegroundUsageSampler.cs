using Microsoft.Extensions.Logging;
using Belvafen.Agent.Core.Metrics;

namespace Belvafen.Agent.Core.Features.Web;

/// <summary>
/// Takes one foreground sample per tick and adds it to the <c>app.foreground</c> totals, the same
/// rows the tray's reports land in.
/// </summary>
public sealed class ForegroundUsageSampler
{
    private readonly IForegroundWindowSource _source;
    private readonly MetricsStore _metrics;
    private readonly ILogger<ForegroundUsageSampler> _logger;

    public ForegroundUsageSampler(IForegroundWindowSource source, MetricsStore metrics, ILogger<ForegroundUsageSampler> logger)
    {
        _source = source;
        _metrics = metrics;
        _logger = logger;
    }

    /// <summary>
    /// Records one sample worth <paramref name="seconds"/> of foreground time. Null when no app has
    /// the foreground or the sample failed; a failure is logged, so the sampling loop goes on.
    /// </summary>
    public ForegroundSample? Collect(int seconds, DateTimeOffset? at = null)
    {
        try
        {
            var sample = _source.Sample();
            if (string.IsNullOrWhiteSpace(sample.ProcessName))
                return null;
            _metrics.Add(WebMetrics.ForegroundApp, sample.ProcessName, 1, 0, seconds, at);
            return sample;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogWarning(e, "Foreground sample failed");
            return null;
        }
    }
}
