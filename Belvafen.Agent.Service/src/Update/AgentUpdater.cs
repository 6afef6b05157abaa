using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Belvafen.Agent.Core;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Identity;
using Belvafen.Agent.Core.Ipc;
using Belvafen.Agent.Core.Update;
using Belvafen.Agent.Service.Session;

namespace Belvafen.Agent.Service.Update;

/// <summary>
/// The service's one updater: when the member approves the offered update it downloads and checks
/// the installer (<see cref="UpdateDownloader"/>), installs it with msiexec, and reports each stage
/// through <see cref="AgentStateHolder.SetUpdateStage"/>.
/// </summary>
internal sealed partial class AgentUpdater(
    AgentStateHolder state,
    UpdateDownloader downloader,
    IdentityStore identities,
    IOptions<AgentOptions> options,
    ILogger<AgentUpdater> logger)
{
    private int _running;

    /// <summary>update/ in the data directory: the installer cache, install.log and the relaunch mark.</summary>
    public string Folder => Path.Combine(Environment.ExpandEnvironmentVariables(options.Value.DataDirectory), "update");

    /// <summary>Set when an approved update is installing; the next start relaunches the tray.</summary>
    public string RelaunchMark => Path.Combine(Folder, "relaunch-tray");

    /// <summary>Starts the offered update in the background; the tray follows it in the status.</summary>
    public PipeProtocol.EnrollAck Start()
    {
        if (state.Offer is not { } offer)
            return new(false, "There's no update to install right now.");
        if (identities.Load() is not { } identity)
            return new(false, "This PC isn't connected to Belvafen yet.");
        if (Interlocked.Exchange(ref _running, 1) == 1)
            return new(true, "The update is already on its way.");
        _ = Task.Run(() => RunAsync(offer, identity.DeviceToken));
        return new(true, null);
    }

    internal async Task RunAsync(AgentUpdate offer, string deviceToken)
    {
        try
        {
            state.SetUpdateStage(UpdateStages.Downloading);
            string installer;
            try
            {
                installer = await downloader.DownloadAsync(offer, deviceToken, Folder, CancellationToken.None);
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                // No Windows trust verifier on this machine: the signature can't be checked, so the
                // installer never runs.
                throw new UpdateException("This update's signature can't be checked on this PC, so it wasn't installed.", ex.Message);
            }

            state.SetUpdateStage(UpdateStages.Installing);
            File.WriteAllText(RelaunchMark, offer.Version);
            var code = await InstallAsync(installer);
            // 3010: installed, a restart of Windows finishes it.
            if (code is not (0 or 3010))
                throw new UpdateException("The update couldn't be installed. Please try again later.", "msiexec exit code " + code);
            state.SetUpdateStage(UpdateStages.Ready);
            LogInstalled(offer.Version);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            TryDelete(RelaunchMark);
            state.SetUpdateStage(UpdateStages.Failed, ex is UpdateException ? ex.Message : "The update couldn't be installed. Please try again later.");
            LogFailed(ex.Message, (ex as UpdateException)?.Detail);
        }
        finally
        {
            Volatile.Write(ref _running, 0);
        }
    }

    /// <summary>Runs msiexec quietly over the installed agent, logging to update/install.log.</summary>
    private async Task<int> InstallAsync(string installer)
    {
        using var process = Process.Start(new ProcessStartInfo("msiexec.exe")
        {
            ArgumentList = { "/i", installer, "/qn", "/norestart", "/l*v", Path.Combine(Folder, "install.log") },
            UseShellExecute = false,
            CreateNoWindow = true,
        }) ?? throw new UpdateException("The update couldn't be installed. Please try again later.", "msiexec did not start");
        await process.WaitForExitAsync();
        return process.ExitCode;
    }

    internal static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Update {Version} installed")]
    private partial void LogInstalled(string version);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Update failed: {Reason} ({Detail})")]
    private partial void LogFailed(string reason, string? detail);
}

/// <summary>
/// After an update the member approved, the new service starts the tray again in the member's
/// session, since the installer closed it.
/// </summary>
internal sealed partial class PostUpdateRelauncher(AgentUpdater updater, ILogger<PostUpdateRelauncher> logger) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(updater.RelaunchMark)) return Task.CompletedTask;
        AgentUpdater.TryDelete(updater.RelaunchMark);
        var tray = Path.Combine(AppContext.BaseDirectory, "Belvafen.Agent.Tray.exe");
        var started = false;
        try
        {
            if (File.Exists(tray))
            {
                if (SignedInUser.ServiceIsSystem)
                    started = SignedInUser.Run(user => OperatingSystem.IsWindows() && SignedInUser.Start(user, tray), false);
                else
                    using (Process.Start(new ProcessStartInfo(tray) { UseShellExecute = false }))
                        started = true;
            }
        }
        catch (Win32Exception)
        {
        }
        LogRelaunched(started);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    [LoggerMessage(Level = LogLevel.Information, Message = "Tray relaunched after the update: {Started}")]
    private partial void LogRelaunched(bool started);
}
