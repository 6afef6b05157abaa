using Microsoft.Extensions.Logging;
using Belvafen.Agent.Core.Metrics;

namespace Belvafen.Agent.Core.Features.Web;

/// <summary>
/// Reads the site a foreground browser shows and adds it to the <c>web.domain</c> totals. Only the
/// host is kept, never the path or query.
/// </summary>
public sealed class BrowserDomainSampler
{
    private readonly IActiveTabSource _tabs;
    private readonly MetricsStore _metrics;
    private readonly ILogger<BrowserDomainSampler> _logger;

    public BrowserDomainSampler(IActiveTabSource tabs, MetricsStore metrics, ILogger<BrowserDomainSampler> logger)
    {
        _tabs = tabs;
        _metrics = metrics;
        _logger = logger;
    }

    /// <summary>
    /// Records the shown domain for <paramref name="seconds"/> and returns it. Null when the address
    /// bar holds no host (search text, a blank tab) or could not be read.
    /// </summary>
    public string? Collect(int seconds, DateTimeOffset? at = null)
    {
        try
        {
            var domain = Blocklist.NormalizeDomain(_tabs.ReadAddressText());
            if (domain is not null)
                _metrics.Add(WebMetrics.WebDomain, domain, 1, 0, seconds, at);
            return domain;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogWarning(e, "Reading the browser's address failed");
            return null;
        }
    }
}
