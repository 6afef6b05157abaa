namespace Belvafen.Agent.Core.Features.Web;

/// <summary>
/// Lets one notice per blocked domain through per <see cref="Window"/>, so a site seen on every
/// sample is announced once, not every few seconds.
/// </summary>
public sealed class BlockedSiteThrottle(TimeSpan? window = null, TimeProvider? clock = null)
{
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private readonly Dictionary<string, DateTimeOffset> _last = new(StringComparer.OrdinalIgnoreCase);
    private readonly Lock _lock = new();

    public TimeSpan Window { get; } = window ?? TimeSpan.FromMinutes(30);

    /// <summary>True for the first sighting of a domain, and again once the window since the last notice has passed.</summary>
    public bool ShouldNotify(string domain)
    {
        var now = _clock.GetUtcNow();
        lock (_lock)
        {
            if (_last.TryGetValue(domain, out var last) && now - last < Window)
                return false;
            _last[domain] = now;
            return true;
        }
    }
}
