using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Extensions.Logging;

namespace Belvafen.Agent.Core.Usb;

/// <summary>
/// Picks the <see cref="IUsbEnforcer"/> for this process: the real registry + storage enforcer when
/// it can work, the logging one when it can't, and it says which it picked.
/// </summary>
public static class UsbEnforcerSelector
{
    /// <summary>
    /// The enforcer to use.
    /// </summary>
    /// <param name="runningAsSystem">Whether this process runs as LocalSystem — the only account
    ///     that writes under HKLM here.</param>
    /// <param name="dryRunConfigured">The <c>Agent:Enforcement:DryRun</c> opt-out.</param>
    /// <param name="createRegistryEnforcer">Builds the real one; resolved lazily, so the Windows-only
    ///     registry writer is never constructed on the logging path.</param>
    /// <param name="loggers">For telling the operator — on the service's own log — which mode is on.</param>
    public static IUsbEnforcer Select(
        bool runningAsSystem,
        bool dryRunConfigured,
        Func<IUsbEnforcer> createRegistryEnforcer,
        ILoggerFactory loggers)
    {
        var logger = loggers.CreateLogger(typeof(UsbEnforcerSelector));

        // The configured opt-out wins even when running as LocalSystem.
        if (dryRunConfigured)
        {
            logger.LogWarning("Agent:Enforcement:DryRun is on: USB rules will be logged, not applied.");
            return new DryRunUsbEnforcer(loggers.CreateLogger<DryRunUsbEnforcer>());
        }
        // Any other account falls back to logging instead of failing on HKLM writes.
        if (!runningAsSystem)
        {
            logger.LogWarning("Not running as LocalSystem: USB rules will be logged, not applied (test mode).");
            return new DryRunUsbEnforcer(loggers.CreateLogger<DryRunUsbEnforcer>());
        }

        // Only called here, so the registry writer is built just on the enforcing path.
        return createRegistryEnforcer();
    }

    /// <summary>Whether the current process token is LocalSystem.</summary>
    [SupportedOSPlatform("windows")]
    public static bool IsRunningAsSystem()
    {
        // The token handle is disposed right after the check.
        using var identity = WindowsIdentity.GetCurrent();
        return identity.IsSystem;
    }
}
