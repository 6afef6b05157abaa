using Microsoft.Extensions.Logging;

namespace Belvafen.Agent.Core.Features.RemoteSoftware;

/// <summary>
/// Selects the remote-software <i>blocker</i> by the agent's privilege level and dry-run
/// configuration: <b>this governs terminating a running process, not removing software
/// from the machine.</b>
///
/// <para>A real blocker is only built when the agent is running as SYSTEM and dry-run is
/// off; otherwise the dry-run blocker logs what would have been terminated.</para>
/// </summary>
public static class RemoteSoftwareBlockerSelector
{
    public static IRemoteSoftwareBlocker Select(
        bool runningAsSystem,
        bool dryRunConfigured,
        Func<IRemoteSoftwareBlocker> createRealBlocker,
        ILoggerFactory loggers)
    {
        var fallbackLogger = loggers.CreateLogger(typeof(RemoteSoftwareBlockerSelector));

        // Dry run is checked first, so it wins even when the agent runs as SYSTEM.
        if (dryRunConfigured)
        {
            fallbackLogger.LogWarning(
                "Agent:Enforcement:DryRun is on: remote-tool blocking will be logged, not applied.");
            return new DryRunRemoteSoftwareBlocker(loggers.CreateLogger<DryRunRemoteSoftwareBlocker>());
        }

        if (!runningAsSystem)
        {
            fallbackLogger.LogWarning(
                "Not running as LocalSystem: remote-tool blocking will be logged, not applied (test mode).");
            return new DryRunRemoteSoftwareBlocker(loggers.CreateLogger<DryRunRemoteSoftwareBlocker>());
        }

        // The factory is only called on this path, so a real blocker, and whatever it depends on,
        // is never built in test mode.
        return createRealBlocker();
    }
}
