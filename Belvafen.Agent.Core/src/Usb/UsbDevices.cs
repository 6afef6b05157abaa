using System.Text.RegularExpressions;

namespace Belvafen.Agent.Core.Usb;

/// <summary>
/// One block device showing up on the machine, as the USB monitor sees it.
/// </summary>
/// <param name="DeviceName">The drive's model, e.g. "SanDisk Ultra".</param>
/// <param name="DriveLetter">The volume letter, when the device is a removable drive.</param>
/// <param name="Vendor">Who made it, from the PnP id.</param>
/// <param name="Serial">The drive's serial number, from the PnP id.</param>
public sealed record UsbDeviceArrival(
    string DeviceName,
    string? DriveLetter = null,
    string? Vendor = null,
    string? Serial = null);

/// <summary>
/// Reads the pieces of an <c>Win32_DiskDrive.PnPDeviceID</c>.
/// </summary>
/// <remarks>
/// The manufacturer is the <c>VEN_&lt;name&gt;</c> token of the id; the serial is the last path
/// segment of a <c>USBSTOR\…</c> id such as
/// <c>USBSTOR\DISK&amp;VEN_SANDISK&amp;PROD_ULTRA&amp;REV_1.00\4C530001…</c>. Everything here is
/// best-effort: a drive is reported whatever these give back.
/// </remarks>
public static partial class UsbDeviceNames
{
    /// <summary>Drop the " USB Device" / " USB Disk Device" suffix off a model name; "USB drive" when nothing is left.</summary>
    public static string CleanModel(string model)
    {
        // A null model is treated as empty, so it ends up as "USB drive" rather than throwing.
        var name = (model ?? "").Trim();
        // Each suffix is tried once, in this order; a name ending in both is only cut where the
        // order allows.
        foreach (var tail in new[] { " USB Device", " USB Disk Device" })
        {
            if (name.EndsWith(tail, StringComparison.OrdinalIgnoreCase))
                name = name[..^tail.Length].TrimEnd();
        }
        return name.Length > 0 ? name : "USB drive";
    }

    /// <summary>
    /// The token stops at the next '&amp;' or backslash, so "VEN_SANDISK&amp;PROD_ULTRA" yields
    /// "SANDISK".
    /// </summary>
    [GeneratedRegex(@"VEN_([^&\\]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex VendorPattern();

    /// <summary>The <c>VEN_</c> token of a PnP id, or null when there is none.</summary>
    public static string? VendorFromPnpId(string? pnpDeviceId)
    {
        var match = pnpDeviceId is null ? Match.Empty : VendorPattern().Match(pnpDeviceId);
        if (!match.Success) return null;

        // Underscores in the token are padding, so "VEN_KINGSTON_" becomes "KINGSTON" after the
        // trim; all-underscore tokens give null.
        var vendor = match.Groups[1].Value.Replace('_', ' ').Trim();
        return vendor.Length > 0 ? vendor : null;
    }

    /// <summary>The drive's serial, for a <c>USBSTOR\…</c> id; null for anything else.</summary>
    public static string? SerialFromPnpId(string? pnpDeviceId)
    {
        if (pnpDeviceId is null
            || !pnpDeviceId.StartsWith(@"USBSTOR\", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // With no backslash LastIndexOf gives -1 and the whole id is kept; a trailing backslash
        // leaves an empty segment, hence null.
        var segment = pnpDeviceId[(pnpDeviceId.LastIndexOf('\\') + 1)..];

        // "4C530001061118104858&0": the instance id, then an instance number the OS appends.
        var ampersand = segment.LastIndexOf('&');
        // ampersand > 0 rather than >= 0: a segment starting with '&' keeps the whole segment
        // instead of becoming empty.
        var serial = (ampersand > 0 ? segment[..ampersand] : segment).Trim();
        return serial.Length > 0 ? serial : null;
    }
}
