using Microsoft.Extensions.Logging;
using Belvafen.Agent.Core.Events;
using Belvafen.Agent.Core.Messages;
using Belvafen.Agent.Core.Metrics;

namespace Belvafen.Agent.Core.Features.RemoteSoftware;

/// <summary>
/// Turns an installed-programs scan into "new since the last one" rows: the
/// <c>software.installed</c> metric and the corresponding event, both announcing
/// <i>software that was not there before</i> — never a census of what is on the machine.
/// </summary>
public sealed class InstallMonitor
{
    private readonly MetricsStore _metrics;
    private readonly EventQueue _events;
    private readonly IInstallBaseline _baseline;
    private readonly IMemberNotifier _memberNotifier;
    private readonly RemoteSoftwareOptions _options;
    private readonly ILogger<InstallMonitor> _logger;
    private readonly Lock _lock = new();

    public InstallMonitor(
        MetricsStore metrics,
        EventQueue events,
        IInstallBaseline baseline,
        IMemberNotifier memberNotifier,
        RemoteSoftwareOptions options,
        ILogger<InstallMonitor> logger)
    {
        _metrics = metrics;
        _events = events;
        _baseline = baseline;
        _memberNotifier = memberNotifier;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Compare a scan against the baseline and record the difference.
    /// </summary>
    /// <returns>How many new installs were recorded (0 also on the first ever scan,
    /// which only seeds the baseline).</returns>
    public int Scan(IReadOnlyList<InstalledProduct> installed, DateTimeOffset? at = null)
    {
        // Case-insensitive identity per program+version.
        var current = new Dictionary<string, InstalledProduct>(StringComparer.Ordinal);
        foreach (var product in installed)
        {
            if (string.IsNullOrWhiteSpace(product.Name))
            {
                // Nameless entries are never keyed, so they never enter the baseline and are never
                // reported.
                continue;
            }

            var key = IdentityKey(product);
            // Name and version are trimmed and lower-cased before they become the key. Two entries
            // that match after that count once; the later one is ignored.
            current.TryAdd(key, product); // first wins
        }

        // Load, compare and save run as one step, so two scans running together cannot both report
        // the same install.
        lock (_lock)
        {
            var existing = _baseline.Load();
            if (existing is null)
            {
                // First observation: record the machine's current software as the
                // baseline and report nothing, so enrolment (or a file loss) does not
                // fabricate a wave of installs.
                _baseline.Save(new HashSet<string>(current.Keys, StringComparer.Ordinal));
                _logger.LogInformation(
                    "remote_software: seeded install baseline with {Count} product(s); only software installed from now on will be reported",
                    current.Count);
                return 0;
            }

            // Every install in one scan gets the same timestamp.
            var moment = at ?? DateTimeOffset.Now;
            var recorded = 0;
            foreach (var (key, product) in current)
            {
                if (existing.Contains(key))
                {
                    continue;
                }

                TryAddMetric("software.installed", product.Name, moment);
                // Without IncludeDetails the version still counts in the identity key, but it is
                // left out of the event.
                var version = _options.IncludeDetails ? product.Version : null;
                TryEnqueue(RemoteSoftwareEvents.SoftwareInstalled(
                    product.Name, product.Publisher, version, moment));
                // Each new product notifies the member separately. Ten new programs give ten
                // notices.
                TryNotifyMember(product.Name, moment);
                recorded++;
            }

            if (recorded > 0)
            {
                // Grow the baseline by what we reported, so the same install is not
                // reported again on the next scan.
                var updated = new HashSet<string>(existing, StringComparer.Ordinal);
                // Keys are only added, never taken away. A program that is removed and installed
                // again at the same version is not reported again.
                updated.UnionWith(current.Keys);
                _baseline.Save(updated);
            }

            return recorded;
        }
    }

    /// <summary>
    /// Example: " Foo App " with version "1.2 " becomes "foo app|1.2". A missing version becomes
    /// "foo app|".
    /// </summary>
    private static string IdentityKey(InstalledProduct product)
        => product.Name.Trim().ToLowerInvariant() + "|" + (product.Version ?? "").Trim().ToLowerInvariant();

    private void TryNotifyMember(string productName, DateTimeOffset when)
    {
        try
        {
            _memberNotifier.Notify(
                "New software detected",
                productName + " was installed on this PC. Your company keeps a record of software installs.",
                "info",
                when);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Could not notify the member about a new install");
        }
    }

    private void TryAddMetric(string category, string key, DateTimeOffset when)
    {
        try
        {
            _metrics.Add(category, key, 1, 0, 0, when);
        }
        catch (Exception e) when (e is Microsoft.Data.Sqlite.SqliteException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            _logger.LogError(e, "Could not record a {Category} metric", category);
        }
    }

    private void TryEnqueue(AgentEvent evt)
    {
        try
        {
            var dropped = _events.Enqueue(evt);
            if (dropped > 0)
            {
                _logger.LogWarning("Event queue full ({Capacity}); dropped {Dropped} oldest event(s)",
                    _events.Capacity, dropped);
            }
        }
        catch (Exception e) when (e is Microsoft.Data.Sqlite.SqliteException or IOException or
            UnauthorizedAccessException or ArgumentException or System.Text.Json.JsonException)
        {
            _logger.LogError(e, "Could not record a software.installed event");
        }
    }
}
