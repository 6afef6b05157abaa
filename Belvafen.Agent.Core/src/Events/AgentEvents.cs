using System.Text.Json.Nodes;
using Belvafen.Agent.Core.Policy;
using Belvafen.Agent.Core.Usb;

namespace Belvafen.Agent.Core.Events;

/// <summary>
/// Builds the USB events from what the tray and the service already know. The shapes are the
/// contract's (<c>contracts/events.md</c>) - nothing here is free-form. Data is built through
/// <see cref="JsonObject"/>, never by concatenating values, so a weird device name cannot break it.
/// </summary>
public static class AgentEvents
{
    /// <summary>A removable drive showed up. Best-effort: the poll that sees it is not a driver.</summary>
    public static AgentEvent UsbConnected(UsbDeviceArrival device, DateTimeOffset? at = null)
    {
        // The device name is always present because Clip turns a blank name into a fallback and
        // never returns null or empty.
        var data = new JsonObject { ["device_name"] = Clip(device.DeviceName) };
        AddIfPresent(data, "drive_letter", device.DriveLetter);
        AddIfPresent(data, "vendor", device.Vendor);
        AddIfPresent(data, "serial", device.Serial);
        return AgentEvent.Create(EventTypes.UsbConnected, EventSeverity.Info, data, at);
    }

    /// <summary>UsbBlock ejected a drive. A dry run is still an event - it says what <i>would</i> happen.</summary>
    public static AgentEvent UsbBlocked(UsbDeviceArrival device, bool dryRun, DateTimeOffset? at = null)
    {
        var data = new JsonObject { ["device_name"] = Clip(device.DeviceName) };
        // The flag appears only when it is true, so an absent "dry_run" on this event means a real
        // eject.
        if (dryRun) data["dry_run"] = true;
        return AgentEvent.Create(EventTypes.UsbBlocked, EventSeverity.Warning, data, at);
    }

    /// <summary>
    /// Unlike usb.blocked, both policy events always carry "dry_run", false as well as true.
    /// </summary>
    public static AgentEvent UsbPolicyApplied(UsbMode mode, bool dryRun, DateTimeOffset? at = null) =>
        AgentEvent.Create(EventTypes.UsbPolicyApplied, EventSeverity.Info,
            new JsonObject { ["mode"] = mode.ToWire(), ["dry_run"] = dryRun }, at);

    public static AgentEvent UsbRestored(UsbMode mode, bool dryRun, DateTimeOffset? at = null) =>
        AgentEvent.Create(EventTypes.UsbRestored, EventSeverity.Info,
            new JsonObject { ["mode"] = mode.ToWire(), ["dry_run"] = dryRun }, at);

    // An empty optional field is dropped rather than sent as "" - the backend reads "" as a value,
    // and an absent field is how "we don't know" is expressed.
    private static void AddIfPresent(JsonObject data, string name, string? value)
    {
        // Whitespace-only counts as absent, so a serial of "   " is dropped, never clipped to a
        // blank value.
        if (!string.IsNullOrWhiteSpace(value)) data[name] = Clip(value);
    }

    private static string Clip(string? value)
    {
        // A device with no friendly name is still an event worth having.
        var text = string.IsNullOrWhiteSpace(value) ? "USB drive" : value.Trim();
        // Clipping counts UTF-16 chars after trimming: a 250-char name keeps its first 200. This
        // can split a surrogate pair at the boundary.
        return text.Length > AgentEvent.MaxFieldLength ? text[..AgentEvent.MaxFieldLength] : text;
    }
}
