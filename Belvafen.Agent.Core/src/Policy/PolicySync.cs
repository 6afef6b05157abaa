using Microsoft.Extensions.Logging;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Features;
using Belvafen.Agent.Core.Features.Web;
using Belvafen.Agent.Core.Usb;

namespace Belvafen.Agent.Core.Policy;

/// <summary>
/// Keeps the current <see cref="AgentPolicy"/> in sync with the backend and applies the
/// USB rule on every change. Used by both the service (startup, check-in, WebSocket
/// hint) and the desktop companion (when the desktop runs without the service).
/// </summary>
public sealed class PolicySync
{
    private readonly BackendClient _backend;
    private readonly PolicyStore _store;
    private readonly UsbProtection _usb;
    private readonly ILogger<PolicySync> _logger;
    private readonly IFeaturePolicyApply? _features;
    private readonly WebBlockSetStore? _blockSets;
    private AgentPolicy? _current;

    // The desktop restarts whenever it sees the service (every 30 s when the task
    // already runs). Re-applying the USB rule on every connection re-creates the
    // setup event visit after visit and stacks up identical records in the dashboard.
    // So a sync that changes nothing stays silent at the USB level; a failed apply
    // (the pipe to the service was down) stays pending and is retried on the next pass.
    private volatile bool _applyPending;

    public PolicySync(
        BackendClient backend,
        PolicyStore store,
        UsbProtection usb,
        ILogger<PolicySync> logger,
        IFeaturePolicyApply? features = null,
        WebBlockSetStore? blockSets = null)
    {
        _backend = backend;
        _store = store;
        _usb = usb;
        _logger = logger;
        _features = features;
        _blockSets = blockSets;
    }

    /// <summary>The policy currently in force, or null before the first one is loaded.</summary>
    public AgentPolicy? Current => Volatile.Read(ref _current);

    /// <summary>
    /// Applies the cached policy (offline start-up). Returns what was applied.
    /// </summary>
    public AgentPolicy? ApplyCached()
    {
        // The blocked-sites store loads before features are applied so the web feature starts from
        // the cached list.
        _blockSets?.Load();
        var cached = _store.Load();
        if (cached is null)
        {
            _logger.LogInformation("No cached policy yet; USB settings stay as they are until the first sync.");
            return null;
        }

        Volatile.Write(ref _current, cached);
        // Start-up applies without notify; a failed apply is remembered so the next SyncAsync with
        // an unchanged version retries it.
        _applyPending = !_usb.Apply(cached.Usb.Mode, false);
        ApplyToFeatures(cached, CancellationToken.None);
        _logger.LogInformation("Applied cached policy v{Version} (USB {Mode})", cached.Version, cached.Usb.Mode.ToWire());
        return cached;
    }

    private void ApplyToFeatures(AgentPolicy policy, CancellationToken ct)
    {
        if (_features is null)
        {
            return;
        }

        try
        {
            // Blocks on the async apply; every failure except cancellation is logged and swallowed
            // so one broken feature never stops the sync.
            _features.ApplyAsync(policy, ct).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Applying feature policy v{Version} failed", policy.Version);
        }
    }

    /// <summary>
    /// Drops every company rule when this PC is removed from the organization:
    /// USB left free, the feature rules undone, and the cached policy and blocked-sites
    /// store deleted.
    /// </summary>
    public void ClearForRemoval()
    {
        // Clearing Current first means a concurrent RestoreUsb falls back to Allow rather than the
        // old policy's mode.
        Volatile.Write(ref _current, null);
        _applyPending = false;
        _usb.Apply(UsbMode.Allow, false);
        ApplyToFeatures(AgentPolicy.Released, CancellationToken.None);
        try
        {
            _store.Delete();
            _blockSets?.Delete();
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "Could not delete the cached policy after this PC was removed");
        }

        _logger.LogInformation("This PC was removed: company rules cleared (USB allowed, features off, cache deleted)");
    }

    /// <summary>
    /// The stick as the company policy wants it, however the owner had it last.
    /// True when Windows ends up the way policy says.
    /// </summary>
    public bool RestoreUsb()
    {
        // Before any policy is loaded, restoring means leaving USB allowed.
        var mode = Current?.Usb.Mode ?? UsbMode.Allow;
        var ok = _usb.Restore(mode);
        _logger.LogInformation("USB restore requested by the owner: back to {Mode} ({Result})", mode.ToWire(), ok ? "done" : "failed");
        return ok;
    }

    /// <summary>
    /// Checks with the backend; applies a newer policy when there is one and the whole
    /// rule set when a blocked-sites store has one the cached copy lacks. Returns true
    /// when the policy was refreshed.
    /// </summary>
    public async Task<bool> SyncAsync(
        string deviceToken,
        int serverVersion,
        CancellationToken ct,
        string? webListVersion = null)
    {
        var current = Current;
        // Only a broadcast list version combined with a cached policy whose Web section has no
        // ListVersion forces a full fetch below, even when the policy version number is unchanged.
        var newList = webListVersion is not null && current?.Web is { ListVersion: null };
        // The early path never contacts the policy endpoint; an unchanged version with no pending
        // apply costs only a block-set version check.
        if (current is not null && current.Version == serverVersion && !newList)
        {
            if (_applyPending)
            {
                // Resend USB rule: an earlier apply failed, so it is retried here.
                _applyPending = !_usb.Apply(current.Usb.Mode, report: true);
            }

            // A policy broadcast can carry the new version of a blocked-sites store
            // together with the old version number; the store is still fetched.
            if (await RefreshBlockSetAsync(deviceToken, webListVersion ?? current.Web?.ListVersion, ct))
            {
                // The cached policy is re-applied because a new blocked-sites store changes what
                // the web feature enforces, even with the same policy version.
                ApplyToFeatures(current, ct);
                return true;
            }

            return false;
        }

        AgentPolicy fetched;
        try
        {
            fetched = await _backend.GetPolicyAsync(deviceToken, ct);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            _logger.LogWarning("Could not fetch policy v{Version}; keeping v{Current}: {Error}", serverVersion, current?.Version ?? 0, ex.Message);
            return false;
        }

        try
        {
            // A failed save is logged but does not stop the apply: the fetched policy still takes
            // effect in memory and only the offline copy is stale.
            _store.Save(fetched);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "Could not cache policy v{Version}", fetched.Version);
        }

        // The current policy is published before the USB and feature applies, so readers of
        // Current see the new version even if those applies fail.
        Volatile.Write(ref _current, fetched);
        // Unlike start-up, the live sync applies with notify so the user sees the change; a false
        // result leaves the apply pending for the next pass.
        _applyPending = !_usb.Apply(fetched.Usb.Mode, report: true);
        // The block set is refreshed before features are applied so the web feature sees the new
        // store in the same pass; its result is ignored because the policy itself already changed.
        await RefreshBlockSetAsync(deviceToken, fetched.Web?.ListVersion, ct);
        ApplyToFeatures(fetched, ct);
        _logger.LogInformation("Policy v{Version} received (USB {Mode})", fetched.Version, fetched.Usb.Mode.ToWire());
        return true;
    }

    /// <summary>
    /// Downloads the blocked-sites store when its version differs from the cached one.
    /// False keeps the cached copy.
    /// </summary>
    private async Task<bool> RefreshBlockSetAsync(string deviceToken, string? wanted, CancellationToken ct)
    {
        // An empty or missing wanted version, or one equal to the cached store's, means nothing to
        // download.
        if (_blockSets is null || string.IsNullOrEmpty(wanted) || _blockSets.Current?.Version == wanted)
        {
            return false;
        }

        WebBlockSet fetched;
        try
        {
            fetched = await _backend.GetWebBlockSetAsync(deviceToken, ct);
        }
        catch (Exception ex) when ((ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            // The backend is unreachable or sent something unreadable: the cached
            // store stays, and the next policy hint comes back here.
            _logger.LogWarning("Could not fetch the blocked sites {Version}; keeping {Current}: {Error}", wanted, _blockSets.Current?.Version ?? "none", ex.Message);
            return false;
        }

        // A malformed store is dropped without saving, so the cached copy stays in force and false
        // is returned.
        if (!fetched.IsWellFormed)
        {
            return false;
        }

        try
        {
            // As with the policy, a save failure is only logged; true is still returned so the
            // caller re-applies features.
            _blockSets.Save(fetched);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "Could not cache the blocked sites {Version}", fetched.Version);
        }

        _logger.LogInformation("Blocked sites {Version} received", fetched.Version);
        return true;
    }
}
