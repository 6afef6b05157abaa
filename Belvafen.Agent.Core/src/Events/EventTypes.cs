using System.Text.RegularExpressions;

namespace Belvafen.Agent.Core.Events;

/// <summary>
/// The names events go out under. The catalogue lives in <c>contracts/events.md</c> and grows one
/// name at a time as each feature lands - nothing speculative belongs in this class.
/// </summary>
public static partial class EventTypes
{
    /// <summary>A removable drive was attached.</summary>
    public const string UsbConnected = "usb.connected";

    /// <summary>A removable drive was ejected because <c>UsbBlock</c> is on.</summary>
    public const string UsbBlocked = "usb.blocked";

    /// <summary>The USB mode just changed under the tray control.</summary>
    public const string UsbPolicyApplied = "usb.policy_applied";

    /// <summary>The operator put USB storage back the way it was when the agent started.</summary>
    public const string UsbRestored = "usb.restored";

    /// <summary>
    /// Null is refused before the regex runs. The pattern needs at least one dot and only lowercase
    /// letters or underscores in each part, so "usb.connected" passes while "usb", "USB.connected"
    /// and "usb..connected" do not.
    /// </summary>
    public static bool IsValid(string? type) => type is not null && Pattern().IsMatch(type);

    // ASCII-only classes: the contract fixes the exact alphabet, and `\w` would let non-ASCII letters
    // in here.
    [GeneratedRegex(@"^[a-z_]+(\.[a-z_]+)+$", RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();
}

/// <summary>How loudly the backend takes an event.</summary>
public static class EventSeverity
{
    /// <summary>
    /// These strings travel on the wire as they stand, so renaming one changes what the backend
    /// receives.
    /// </summary>
    public const string Info = "info";
    public const string Warning = "warning";
    public const string Critical = "critical";

    /// <summary>
    /// The match is exact and case-sensitive: "Info" and null are both refused.
    /// </summary>
    public static bool IsValid(string? severity) => severity is Info or Warning or Critical;
}
