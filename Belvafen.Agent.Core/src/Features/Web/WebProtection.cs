using Microsoft.Extensions.Logging;
using Belvafen.Agent.Core.Events;

namespace Belvafen.Agent.Core.Features.Web;

/// <summary>
/// Applies the device's managed blocklist through an <see cref="IWebBlocker"/> and turns
/// applied lists and blocked attempts into events.
/// </summary>
public sealed class WebProtection
{
    private readonly IWebBlocker _blocker;
    private readonly EventQueue _events;
    private readonly ILogger<WebProtection> _logger;
    /// <summary>
    /// Written and read through Volatile, because Apply runs on startup while Applied may be read
    /// from other threads.
    /// </summary>
    private Blocklist? _applied;

    public WebProtection(IWebBlocker blocker, EventQueue events, ILogger<WebProtection> logger)
    {
        _blocker = blocker;
        _events = events;
        _logger = logger;
    }

    public bool IsDryRun => _blocker.IsDryRun;

    /// <summary>
    /// What is managed right now, or <c>null</c> if nothing has been applied yet.
    /// </summary>
    public Blocklist? Applied => Volatile.Read(ref _applied);

    /// <summary>
    /// Remembers the list only once the blocker has taken it. Returns false when the OS
    /// rejected it.
    /// </summary>
    public bool Apply(Blocklist list, bool report)
    {
        try
        {
            _blocker.Apply(list);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or InvalidOperationException)
        {
            _logger.LogError(e, "Could not apply the website blocklist");
            // The previous list stays recorded as applied, since the blocker did not take the new
            // one.
            return false;
        }

        // Recorded only after the blocker accepted the list, so Applied never names a list the OS
        // refused.
        Volatile.Write(ref _applied, list);

        if (report)
        {
            // The build is deferred so any exception thrown while creating the event is caught
            // inside TryEnqueue as well.
            TryEnqueue(() => WebEvents.BlocklistApplied(list, _blocker.IsDryRun));
        }

        return true;
    }

    /// <summary>
    /// Report one blocked attempt.
    /// </summary>
    public void OnBlockedAttempt(string domain, string? category = null)
    {
        _logger.LogInformation("Blocked website attempt: {Domain} ({Mode})",
            domain, _blocker.IsDryRun ? "test mode" : "blocked");

        TryEnqueue(() => WebEvents.BlockedAttempt(domain, category, _blocker.IsDryRun));
    }

    private void TryEnqueue(Func<AgentEvent> build)
    {
        try
        {
            // A full queue drops the oldest events and keeps this one. The return value is how
            // many were dropped.
            var dropped = _events.Enqueue(build());
            if (dropped > 0)
            {
                _logger.LogWarning("Event queue full ({Capacity}); dropped the {Dropped} oldest event(s)",
                    _events.Capacity, dropped);
            }
        }
        catch (Exception e) when (
            e is Microsoft.Data.Sqlite.SqliteException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            _logger.LogError(e, "Could not record a web event");
        }
    }
}
