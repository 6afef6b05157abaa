namespace Belvafen.Agent.Core.Features.RemoteSoftware;

/// <summary>Resolved configuration for the remote_software feature.</summary>
public sealed class RemoteSoftwareOptions
{
    /// <summary>
    /// Configuration path these options bind from.
    /// </summary>
    public const string Section = "Agent:Features:remote_software";

    public bool IncludeDetails { get; set; }

    /// <summary>
    /// Master switch. A server-pushed policy replaces this value; while no policy has been
    /// assigned, the local setting applies.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Enumerate processes and listening ports looking for remote-access tools.</summary>
    public bool WatchProcesses { get; set; } = true;

    /// <summary>Diff the installed-software inventory for newly registered products.</summary>
    public bool WatchInstalls { get; set; } = true;

    /// <summary>Process-poll cadence in seconds (at least 1).</summary>
    public int ProcessPollSeconds { get; set; } = 15;

    /// <summary>
    /// Install-scan cadence in seconds (at least 5). Software changes are rare, so this
    /// does not need to be tight.
    /// </summary>
    public int InstallPollSeconds { get; set; } = 300;

    /// <summary>
    /// Whether the feature detects the built-in known-tool list. Admins can turn it off and
    /// supply only ToolExecutables for a narrower, customer-specific list.
    /// </summary>
    public bool UseBuiltInToolList { get; set; } = true;

    /// <summary>Whether the feature scans the built-in monitored ports.</summary>
    public bool UseBuiltInPortList { get; set; } = true;

    /// <summary>
    /// Extra tool executables to detect, by bare name without ".exe" (e.g. "zohoassist",
    /// "ninjarmm"). Additive — an admin adds to the built-in coverage rather than having
    /// to restate it. Matching is case-insensitive (Windows process names are).
    /// </summary>
    public List<string> ToolExecutables { get; set; } = new();

    /// <summary>
    /// Extra listening ports to detect. Additive to the built-in port list. Port detection
    /// is the stronger signal — a process merely *named* like a tool can be anything, but
    /// something *listening* on a known remote-access port is doing remote access.
    /// </summary>
    public List<int> MonitoredPorts { get; set; } = new();

    /// <summary>
    /// The enforcement switch. When false, detection runs in **test mode**:
    /// remote.blocked still fires and says what *would* have been terminated, and the
    /// process is left running. Silently terminating a tool like AnyDesk can break a
    /// support session the customer expects to keep working.
    /// </summary>
    public bool BlockingEnabled { get; set; } = true;

    /// <summary>
    /// Which detected tools get blocked (terminated). Empty means "nothing" — allow the
    /// team's own AnyDesk while blocking everything else, or vice versa, is expressed
    /// entirely by editing this list. Entries match the tool's friendly name
    /// ("AnyDesk", "TeamViewer", "VNC") or its bare executable name ("anydesk"),
    /// case-insensitively.
    /// </summary>
    public List<string> BlockedTools { get; set; } = new();
}
