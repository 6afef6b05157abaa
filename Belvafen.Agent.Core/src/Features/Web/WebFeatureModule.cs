using System.Threading;
using Microsoft.Extensions.Logging;

namespace Belvafen.Agent.Core.Features.Web;

/// <summary>
/// The web-protection feature: applies and removes the managed blocklist, watches for
/// blocked attempts, and optionally samples which app and which website have the
/// foreground. Websites are only read for the apps <see cref="BrowserApps"/> names.
/// </summary>
public sealed class WebFeatureModule : IFeatureModule
{
    /// <summary>
    /// How long after the tray's last report the agent keeps deferring to it before
    /// sampling by itself again, so a hung tray does not leave the coverage dark.
    /// </summary>
    internal static readonly TimeSpan TrayWindow = TimeSpan.FromMinutes(2);

    private readonly WebProtection _protection;
    private readonly ForegroundUsageSampler _sampler;
    private readonly BrowserDomainSampler _domains;
    private readonly IBlockedAttemptSource _attempts;
    private readonly Blocklist _blocklist;
    private readonly WebFeatureOptions _options;
    private readonly ILogger<WebFeatureModule> _logger;
    private readonly IWebBlockNotices _notices;
    private readonly BlockedSiteThrottle _throttle;
    private readonly ForegroundInbox? _inbox;
    private readonly Metrics.MetricsStore? _metrics;

    private CancellationTokenSource? _cts;
    private Task? _loop;

    /// <param name="notices">
    /// What to show the member when a site is blocked. Optional so the feature keeps
    /// working headless; without it no notices are shown.
    /// </param>
    public WebFeatureModule(
        WebProtection protection,
        ForegroundUsageSampler sampler,
        BrowserDomainSampler domains,
        IBlockedAttemptSource attempts,
        Blocklist blocklist,
        WebFeatureOptions options,
        ILogger<WebFeatureModule> logger,
        IWebBlockNotices? notices = null,
        BlockedSiteThrottle? throttle = null,
        ForegroundInbox? inbox = null,
        Metrics.MetricsStore? metrics = null)
    {
        _protection = protection;
        _sampler = sampler;
        _domains = domains;
        _attempts = attempts;
        _blocklist = blocklist;
        _options = options;
        _logger = logger;
        _inbox = inbox;
        _metrics = metrics;
        // Without notices or a throttle, null-object defaults stand in, so every later call can
        // use both fields without a null check.
        _notices = notices ?? new NullWebBlockNotices();
        _throttle = throttle ?? new BlockedSiteThrottle();
    }

    public string Name => "web";

    public Task StartAsync(CancellationToken ct)
    {
        // Removal runs before the Enabled check, so a disabled feature still clears rules an
        // earlier start left in place. report: false keeps this cleanup from being queued as an
        // applied-list event.
        if (!_options.Enabled || !_options.BlockingEnabled)
        {
            // Disabled in config, or blocking switched off: make sure the rules are gone.
            _protection.Apply(Blocklist.Empty, report: false);
        }

        if (!_options.Enabled)
        {
            _logger.LogInformation("Web feature disabled by config");
            return Task.CompletedTask;
        }

        try
        {
            // Two independent halves, so one can be off while the other keeps watching.
            if (_options.BlockingEnabled)
            {
                // The list is applied before the attempt source starts, so attempts are only
                // watched once the rules exist. If Apply fails it logs and returns false, and
                // watching still goes ahead.
                _protection.Apply(_blocklist, report: true);
                // Subscribed before Start, so no attempt raised right after the source starts is
                // missed.
                _attempts.Attempted += OnAttempted;
                _attempts.Start();
                // An empty list blocks nothing, so there is nothing in force to tell the member
                // about.
                if (!_blocklist.IsEmpty)
                {
                    _notices.BlocklistInForce(_blocklist);
                }
            }

            if (_options.CollectForegroundUsage)
            {
                _cts = new CancellationTokenSource();
                // The token is read from the field inside the lambda. The field is only cleared in
                // StopAsync, after the loop has been awaited.
                _loop = Task.Run(() => SampleLoopAsync(_cts.Token));
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Anything started before the throw keeps running, and StopAsync still detaches and
            // disposes the attempt source.
            _logger.LogError(e, "Web feature failed to start cleanly; continuing with whatever started");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Detaches from the attempt source before waiting on anything, stops the sample
    /// loop, and disposes the attempt source last.
    /// </summary>
    public async Task StopAsync(CancellationToken ct)
    {
        try
        {
            _attempts.Attempted -= OnAttempted;
        }
        catch (Exception e)
        {
            // Not being able to detach must not take the shutdown path down, which would
            // then skip the cancel and the dispose below.
            _logger.LogError(e, "Error detaching the blocked-attempt source");
        }

        if (_cts is not null)
        {
            // Cancels the timer wait, so the loop ends at its next await instead of after a full
            // interval.
            await _cts.CancelAsync();
        }

        if (_loop is not null)
        {
            try
            {
                // Waits only as long as the shutdown token allows. If that token fires first, the
                // loop may still be running when _cts is disposed below.
                await _loop.WaitAsync(ct);
            }
            catch (Exception e) when (e is OperationCanceledException or TimeoutException)
            {
                // Shutting down.
            }
        }

        _cts?.Dispose();
        _cts = null;

        // Disposed last, after the unsubscribe above.
        try
        {
            // This runs whether or not Start ever ran, for example when blocking was off or the
            // feature was disabled.
            _attempts.Dispose();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error disposing the blocked-attempt source");
        }
    }

    private void OnAttempted(object? sender, BlockedAttempt e)
    {
        try
        {
            _protection.OnBlockedAttempt(e.Domain, e.Category);
        }
        catch (Exception ex)
        {
            // A failure here must not escape into the attempt source that raised it.
            _logger.LogError(ex, "Handling a blocked attempt failed");
        }
    }

    /// <summary>
    /// Show that a sampled site is on the list, if this agent is also the one blocking
    /// it. A no-op when blocking is off, since then nothing was stopped. Rides the
    /// throttle, so repeated sightings of one site give one notice.
    /// </summary>
    internal void NoticeIfBlocked(string? domain)
    {
        // Also returns when only sampling runs with blocking off. Sampled sites are then recorded
        // but never announced.
        if (!_options.BlockingEnabled || domain is null)
        {
            return;
        }

        var rule = _blocklist.Find(domain);
        if (rule is null)
        {
            return;
        }

        // Keyed by the rule's domain, not the sampled one, so several hostnames matched by one
        // rule share a single notice.
        if (_throttle.ShouldNotify(rule.Domain))
        {
            _notices.SiteBlocked(rule.Domain, rule.Category);
        }
    }

    private async Task SampleLoopAsync(CancellationToken ct)
    {
        // Clamped here as well as in the option's doc. Zero or a negative value would make the
        // PeriodicTimer constructor throw.
        var seconds = Math.Max(1, _options.SampleIntervalSeconds);
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(seconds));

        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                // Before anything else, so what the tray recorded is in the event queue
                // before this tick adds its own.
                RecordTrayReports();

                // A second source would double-count whichever app has the screen, so
                // defer to the tray while it has reported recently; once it stops, the
                // agent takes over sampling again.
                if (_inbox?.TrayActive(TrayWindow) == true)
                {
                    continue;
                }

                // The sampler is given the interval, so each sample can carry that many seconds of
                // foreground time.
                var sample = _sampler.Collect(seconds);
                if (sample is not null
                    && _options.CollectWebDomains
                    && BrowserApps.IsBrowser(sample.ProcessName))
                {
                    // Domains are read only while a browser has the foreground, and only when
                    // domain collection is on.
                    NoticeIfBlocked(_domains.Collect(seconds));
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Shutting down.
        }
    }

    /// <summary>
    /// Move everything the tray reported into the metrics store, so the tray needs no
    /// database handle of its own.
    /// </summary>
    internal void RecordTrayReports(DateTimeOffset? at = null)
    {
        // Both are optional. Without either one, reports stay in the inbox and are not drained.
        if (_inbox is null || _metrics is null)
        {
            return;
        }

        foreach (var report in _inbox.Drain())
        {
            try
            {
                if (_options.CollectForegroundUsage)
                {
                    // The fourth argument is always 0 here; only the samples count and the seconds
                    // carry usage.
                    _metrics.Add("app.foreground", report.App, report.Samples, 0, report.Seconds, at);
                }

                if (_options.CollectWebDomains
                    && report.Domain is { Length: > 0 } domain
                    && BrowserApps.IsBrowser(report.App))
                {
                    _metrics.Add("web.domain", domain, report.Samples, 0, report.Seconds, at);

                    NoticeIfBlocked(domain);
                }
            }
            catch (Exception e) when (
                e is Microsoft.Data.Sqlite.SqliteException or IOException or ArgumentException or InvalidOperationException)
            {
                // Only this report is lost, and the loop moves on to the next. Drained reports are
                // not put back after a failure.
                _logger.LogError(e, "Could not record the tray's foreground usage");
            }
        }
    }
}
