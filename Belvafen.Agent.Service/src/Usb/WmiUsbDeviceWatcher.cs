using System.Management;
using Belvafen.Agent.Core.Usb;

namespace Belvafen.Agent.Service.Usb;

/// <summary>
/// Tells the service when a USB storage device is plugged in, through a WMI
/// creation event on <c>Win32_DiskDrive</c>.
/// </summary>
internal sealed partial class WmiUsbDeviceWatcher: IUsbDeviceWatcher
{
    /// <summary>
    /// How often <c>__InstanceCreationEvent</c> is evaluated. WMI polls the class
    /// instances at this interval, so this is both the extra lag after a disk
    /// arrives and a constant (small) cost.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private readonly ILogger<WmiUsbDeviceWatcher> _logger;

    public WmiUsbDeviceWatcher(ILogger<WmiUsbDeviceWatcher> logger) => _logger = logger;

    public event EventHandler<UsbDeviceArrival>? DeviceArrived;

    private ManagementEventWatcher? _watcher;

    public void Start()
    {
        // Only new disks on the USB bus.
        var query = new WqlEventQuery(
            "__InstanceCreationEvent",
            PollInterval,
            "TargetInstance ISA 'Win32_DiskDrive' AND TargetInstance.InterfaceType = 'USB'");

        // The event query polls every 2 s (PollInterval), and matches only Win32_DiskDrive
        // instances on the USB interface.
        _watcher = new ManagementEventWatcher(new ManagementScope(@"root\cimv2"), query);
        // The handler is attached before Start so the first event cannot arrive unhandled.
        _watcher.EventArrived += OnEventArrived;
        _watcher.Start();
    }

    private void OnEventArrived(object sender, EventArrivedEventArgs e)
    {
        try
        {
            // Disposing the TargetInstance releases its COM object before the next event arrives.
            using var disk = (ManagementBaseObject)e.NewEvent["TargetInstance"];

            string? pnpDeviceId = disk["PNPDeviceID"] as string;

            // The drive letter comes from the partition, which usually mounts a blink
            // after the disk instance exists.
            string? driveLetter = TryFindDriveLetter(disk["DeviceID"] as string);

            // Prefer the disk's own serial; fall back to the one in the PnP ID.
            string? serial = (disk["SerialNumber"] as string)?.Trim();

            // A missing PnP ID is passed through as null to the name helpers, and the arrival is
            // still raised.
            var device = new UsbDeviceArrival(
                UsbDeviceNames.CleanModel(disk["Model"] as string),
                driveLetter,
                UsbDeviceNames.VendorFromPnpId(pnpDeviceId),
                string.IsNullOrEmpty(serial)
                    ? UsbDeviceNames.SerialFromPnpId(pnpDeviceId)
                    : serial);

            // A handler that throws is caught below, so one subscriber's failure is logged as an
            // unreadable arrival.
            DeviceArrived?.Invoke(this, device);
        }
        catch (Exception ex)
        {
            // A malformed or unreadable instance must not break the watcher for the next one.
            LogArrivalFailed(ex);
        }
    }

    /// <summary>
    /// Finds a disk's drive letter through its partitions and their logical disks.
    /// The partition may not be mounted yet, so it tries three times, a second apart.
    /// </summary>
    private string? TryFindDriveLetter(string? diskDeviceId)
    {
        if (string.IsNullOrEmpty(diskDeviceId))
            return null;

        // DeviceID contains backslashes, which WQL string literals escape as "\\".
        string escaped = diskDeviceId.Replace(@"\", @"\\", StringComparison.Ordinal);

        // There are three attempts a second apart. A disk with no partitions or no letter yields
        // null after about 3 s.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                using var partitions = new ManagementObjectSearcher(
                    "ASSOCIATORS OF {Win32_DiskDrive.DeviceID='" + escaped + "'} " +
                    "WHERE AssocClass = Win32_DiskDriveToDiskPartition");
                foreach (ManagementObject partition in partitions.Get().Cast<ManagementObject>())
                {
                    using (partition)
                    {
                        string logicalDisks =
                            $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} " +
                            "WHERE AssocClass = Win32_LogicalDiskToPartition";

                        using var logical = new ManagementObjectSearcher(logicalDisks);
                        foreach (ManagementObject disk in logical.Get().Cast<ManagementObject>())
                        {
                            using (disk)
                            {
                                // The first lettered volume found wins. Later partitions on the
                                // same disk are ignored.
                                if (disk["DeviceID"] is string letter && letter.Length > 0)
                                    return letter;   // "E:"
                            }
                        }
                    }
                }
            }
            catch (ManagementException ex)
            {
                // A WMI error gives up at once instead of retrying, since it is unlikely to be a
                // timing problem.
                LogDriveLetterLookupFailed(ex.Message);
                return null;
            }

            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(1));
        }

        return null;
    }

    public void Dispose()
    {
        // Dispose is safe to call twice, and also safe before Start.
        if (_watcher is null)
            return;

        try
        {
            _watcher.EventArrived -= OnEventArrived;
            _watcher.Stop();
        }
        catch (ManagementException) { }

        _watcher.Dispose();
        _watcher = null;
    }

    [LoggerMessage(Level = LogLevel.Error, Message = "Could not read a USB arrival from WMI")]
    private partial void LogArrivalFailed(Exception e);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Drive-letter lookup failed: {Error}")]
    private partial void LogDriveLetterLookupFailed(string error);
}
