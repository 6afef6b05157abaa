using Microsoft.Extensions.Logging;

namespace Belvafen.Agent.Core.Features.RemoteSoftware;

/// <summary>
/// The remote_software feature: watches for newly registered software and for
/// unauthorized remote-access tools, and (enforcement permitting) closes anything
/// from the blocked-tools list.
///
/// Two independent background loops:
///   install loop  – reads the installed-software inventory every <see cref="RemoteSoftwareOptions.InstallPollSeconds"/>,
///                   emits software.installed for products not seen at startup
///   process loop  – every <see cref="RemoteSoftwareOptions.ProcessPollSeconds"/> walks
///                   the process list and listening ports once, emits remote.tool_detected /
///                   remote.blocked per distinct tool
///
/// The loops are exposed to tests through <see cref="ScanInstallsOnce"/> and
/// <see cref="ScanProcessesOnce"/> so timing-sensitive behavior can be pinned without
/// racing a timer. A failure in one source is logged and does not stop the other:
/// an agent that sees software changes but not remote tools (or the reverse) is still
/// doing useful work.
/// </summary>
public sealed class RemoteSoftwareModule : IFeatureModule
{
    private readonly IInstalledSoftwareSource _installedSource;
    private readonly IProcessSource _processSource;
    private readonly IListeningPortSource _portSource;
    private readonly InstallMonitor _installMonitor;
    private readonly RemoteToolMonitor _toolMonitor;
    private readonly RemoteSoftwareOptions _options;
    private readonly ILogger<RemoteSoftwareModule> _logger;

    /// <summary>
    /// Linked to the host token, so either StopAsync or host shutdown cancels both loops.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _installLoop;
    private Task? _processLoop;

    public RemoteSoftwareModule(
        IInstalledSoftwareSource installedSource,
        IProcessSource processSource,
        IListeningPortSource portSource,
        InstallMonitor installMonitor,
        RemoteToolMonitor toolMonitor,
        RemoteSoftwareOptions options,
        ILogger<RemoteSoftwareModule> logger)
    {
        _installedSource = installedSource;
        _processSource = processSource;
        _portSource = portSource;
        _installMonitor = installMonitor;
        _toolMonitor = toolMonitor;
        _options = options;
        _logger = logger;
    }

    public string Name => "remote_software";

    /// <summary>
    /// Never throws. A disabled feature or a failure while starting leaves the agent running
    /// without this feature, and returns an already completed task.
    /// </summary>
    public Task StartAsync(CancellationToken ct)
    {
        if (!_options.Enabled)
        {
            _logger.LogInformation("remote_software is disabled by config; not watching anything");
            return Task.CompletedTask;
        }

        try
        {
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

            // The loops are started with CancellationToken.None so Task.Run always schedules them;
            // they watch _cts.Token themselves and end through it.
            if (_options.WatchInstalls)
                _installLoop = Task.Run(() => InstallLoopAsync(_cts.Token), CancellationToken.None);
            if (_options.WatchProcesses)
                _processLoop = Task.Run(() => ProcessLoopAsync(_cts.Token), CancellationToken.None);

            _logger.LogInformation("remote_software watching installs and remote-access tools ({Mode})",
                _toolMonitor.IsDryRun ? "detect/test-mode block" : "detect/enforced block");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "remote_software failed to start; continuing without it");
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Safe to call when StartAsync did nothing, because null loop tasks and a null _cts are
    /// skipped. The source is disposed only after both loops have finished, so no loop is left
    /// waiting on a disposed token.
    /// </summary>
    public async Task StopAsync(CancellationToken ct)
    {
        try
        {
            if (_cts is not null)
                await _cts.CancelAsync();
            await WhenAllSafe(_installLoop, _processLoop);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "remote_software did not stop cleanly");
        }
        finally
        {
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>Single install-inventory scan. Exposed for tests; the loop calls it.</summary>
    internal void ScanInstallsOnce(DateTimeOffset? at = null)
    {
        // Catches everything, so one bad inventory read is logged and the loop keeps ticking at
        // the next interval.
        try { _installMonitor.Scan(_installedSource.GetInstalled(), at); }
        catch (Exception ex) { _logger.LogError(ex, "remote_software install scan failed"); }
    }

    /// <summary>Single process/port scan. Exposed for tests; the loop calls it.</summary>
    internal void ScanProcessesOnce(DateTimeOffset? at = null)
    {
        // Processes and ports are read before Scan runs, so a failure in either source skips the
        // whole scan for this tick.
        try { _toolMonitor.Scan(_processSource.GetProcesses(), _portSource.GetListeningPorts(), at); }
        catch (Exception ex) { _logger.LogError(ex, "remote_software process scan failed"); }
    }

    private async Task InstallLoopAsync(CancellationToken ct)
    {
        // Baseline the inventory immediately so software present at startup never looks new.
        ScanInstallsOnce();
        // Floor of 5 seconds; a configured 0 or a negative value becomes 5.
        var interval = TimeSpan.FromSeconds(Math.Max(5, _options.InstallPollSeconds));
        using var timer = new PeriodicTimer(interval);
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
                ScanInstallsOnce();
        }
        catch (OperationCanceledException) { /* normal on shutdown */ }
    }

    private async Task ProcessLoopAsync(CancellationToken ct)
    {
        // Shorter cadence than installs: a remote-access session can appear and disappear
        // within seconds, and process enforcement should close that window quickly.
        var interval = TimeSpan.FromSeconds(Math.Max(1, _options.ProcessPollSeconds));
        using var timer = new PeriodicTimer(interval);
        try
        {
            ScanProcessesOnce();
            while (await timer.WaitForNextTickAsync(ct))
                ScanProcessesOnce();
        }
        catch (OperationCanceledException) { /* normal on shutdown */ }
    }

    private static async Task WhenAllSafe(params Task?[] tasks)
    {
        // Cancellation is expected here. Any other fault from a loop propagates to StopAsync,
        // which logs it.
        try { await Task.WhenAll(tasks.Where(t => t is not null)!); }
        catch (OperationCanceledException) { /* normal on shutdown */ }
    }
}
