using Belvafen.Agent.Core.Policy;

namespace Belvafen.Agent.Core.Features.RemoteSoftware;

/// <summary>
/// Maps the server-pushed <see cref="RemoteSoftwarePolicy"/> onto the module's options.
///
/// The policy deliberately carries only the things an operator sets — whether the
/// feature is on and (when enforcing) which tools to close — because the poll cadence and
/// the built-in catalogues are agent behavior, not tenant policy. Fields the policy cannot
/// express are taken from the local defaults (appsettings.json), then overridden:
///
///   policy absent              → local defaults used as they are
///   BlockingEnabled = false    → test mode (detect, log what would be blocked, leave it running)
///   ExtraToolExecutables       → server list replaces the local one
///   BlockedTools               → server list replaces the local one
///
/// Replacement rather than union: if the console said "remove TeamViewer from the blocklist"
/// and the agent unioned, the local appsettings value would silently win and the admin's
/// central control would not work. The console is the source of truth for a pushed policy;
/// the local file remains the fallback while no policy has ever been assigned.
/// </summary>
public static class RemoteSoftwarePolicyMap
{
    /// <summary>
    /// With no policy this returns the same defaults instance rather than a copy. With a policy,
    /// the lists are copied, so later edits to defaults do not leak into the result.
    /// </summary>
    public static RemoteSoftwareOptions FromPolicy(RemoteSoftwareOptions defaults, RemoteSoftwarePolicy? block)
    {
        if (block is null) return defaults;

        return new RemoteSoftwareOptions
        {
            Enabled = block.Enabled,
            // Poll cadence and catalogues stay local.
            WatchProcesses = defaults.WatchProcesses,
            WatchInstalls = defaults.WatchInstalls,
            ProcessPollSeconds = defaults.ProcessPollSeconds,
            InstallPollSeconds = defaults.InstallPollSeconds,
            UseBuiltInToolList = defaults.UseBuiltInToolList,
            UseBuiltInPortList = defaults.UseBuiltInPortList,
            ToolExecutables = block.ExtraToolExecutables.ToList(),
            // Ports stay local.
            MonitoredPorts = defaults.MonitoredPorts.ToList(),
            BlockingEnabled = block.BlockingEnabled,
            BlockedTools = block.BlockedTools.ToList(),
            IncludeDetails = defaults.IncludeDetails
        };
    }
}
