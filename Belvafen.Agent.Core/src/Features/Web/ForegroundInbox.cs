namespace Belvafen.Agent.Core.Features.Web;

/// <summary>
/// What the tray's pipe <c>usage</c> requests delivered, held until <see cref="WebFeatureModule"/>
/// drains it into the metrics store.
/// </summary>
public sealed class ForegroundInbox(TimeProvider? clock = null)
{
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private readonly List<ForegroundReport> _reports = [];
    private readonly Lock _lock = new();
    private DateTimeOffset? _lastReport;

    /// <summary>Keeps one <c>usage</c> request's reports; an empty list still counts as the tray reporting at <paramref name="at"/>.</summary>
    public void Add(IReadOnlyList<ForegroundReport> reports, DateTimeOffset at)
    {
        lock (_lock)
        {
            _reports.AddRange(reports);
            if (_lastReport is null || at > _lastReport) _lastReport = at;
        }
    }

    /// <summary>Everything received since the last drain, oldest first; the inbox is left empty.</summary>
    public IReadOnlyList<ForegroundReport> Drain()
    {
        lock (_lock)
        {
            var drained = _reports.ToList();
            _reports.Clear();
            return drained;
        }
    }

    /// <summary>True when the tray reported within <paramref name="window"/> of now.</summary>
    public bool TrayActive(TimeSpan window)
    {
        lock (_lock)
        {
            return _lastReport is { } last && _clock.GetUtcNow() - last <= window;
        }
    }
}
