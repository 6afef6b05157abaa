/*
 * USB contracts: a registry DWORD reader and writer, a device-arrival watcher, an enforcer that
 * applies a UsbMode, and a drive refresher.
 */
using Belvafen.Agent.Core.Policy;

namespace Belvafen.Agent.Core.Usb;

public interface IRegistryWriter
{
    int? ReadDword(string keyPath, string valueName);
    void SetDword(string keyPath, string valueName, int value);
    void DeleteValue(string keyPath, string valueName);
}

public interface IUsbDeviceWatcher : IDisposable
{
    event EventHandler<UsbDeviceArrival> DeviceArrived;
    void Start();
}

public interface IUsbEnforcer
{
    bool IsDryRun { get; }
    void Apply(UsbMode mode);
}

public interface IUsbStorageRefresher
{
    int RefreshConnectedDrives();
}
