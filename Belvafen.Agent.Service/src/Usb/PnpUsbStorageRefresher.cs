using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Belvafen.Agent.Core.Usb;

namespace Belvafen.Agent.Service.Usb;

/// <summary>
/// Restarts the USB storage devices that are connected right now, so a changed
/// USB rule takes effect without the user plugging them out and back in.
/// </summary>
internal sealed partial class PnpUsbStorageRefresher: IUsbStorageRefresher
{
    private static readonly TimeSpan PerDeviceTimeout = TimeSpan.FromSeconds(20);

    private readonly ILogger<PnpUsbStorageRefresher> _logger;

    public PnpUsbStorageRefresher(ILogger<PnpUsbStorageRefresher> logger) => _logger = logger;

    public int RefreshConnectedDrives()
    {
        int refreshed = 0;
        // Each device is restarted one at a time. The count covers only those whose restart
        // succeeded.
        foreach (string pnpDeviceId in ConnectedDeviceIds())
        {
            if (Restart(pnpDeviceId))
                refreshed++;
        }
        return refreshed;
    }

    /// <summary>
    /// The PnP instance IDs of USB storage devices connected right now: USB disks
    /// and portable (WPD) devices such as phones.
    /// </summary>
    private IEnumerable<string> ConnectedDeviceIds()
    {
        // Ids from the first query are kept if the second one fails, so a partial list can still
        // be refreshed.
        List<string> ids = [];
        try
        {
            using (var usbDisks = new ManagementObjectSearcher(
                       "SELECT PNPDeviceID FROM Win32_DiskDrive WHERE InterfaceType='USB'"))
            {
                foreach (ManagementBaseObject disk in usbDisks.Get())
                {
                    using (disk)
                    {
                        // Devices with no PnP ID, or an empty one, are skipped.
                        if (disk["PNPDeviceID"] is string id && id.Length > 0)
                            ids.Add(id);
                    }
                }
            }

            // And portable devices (phones, cameras), which show up through WPD
            // rather than as disks.
            using (var portable = new ManagementObjectSearcher(
                       "SELECT PNPDeviceID FROM Win32_PnPEntity WHERE PNPClass='WPD'"))
            {
                foreach (ManagementBaseObject device in portable.Get())
                {
                    using (device)
                    {
                        if (device["PNPDeviceID"] is string id && id.Length > 0)
                            ids.Add(id);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            // On failure the method returns what it had gathered, possibly nothing, instead of
            // throwing.
            _logger.LogWarning(ex, "Could not list connected USB storage devices; the new USB rule applies when they're reconnected");
        }

        // A device can match both queries. Duplicates are dropped without regard to case, so it is
        // restarted only once.
        return ids.Distinct(StringComparer.OrdinalIgnoreCase);
    }
}
