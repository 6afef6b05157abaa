// Stand-in for USB drive arrival (WMI __InstanceCreationEvent on Win32_DiskDrive): each file a try drops into usb/ is one drive plugged in.
using Belvafen.Agent.Core.Usb;

namespace Belvafen.Stub.Windows;

/// <summary>
/// Looks into <c>usb/</c> every second; each file there is one arrival, read and then deleted. Its
/// first line is "DeviceName|DriveLetter|Vendor|Serial" (all but the name may be left out); an
/// empty file arrives under its file name.
/// </summary>
public sealed class StubUsbDeviceWatcher(string folder) : IUsbDeviceWatcher
{
    private readonly string _usb = Path.Combine(folder, "usb");
    private readonly Lock _lock = new();
    private Timer? _timer;

    public event EventHandler<UsbDeviceArrival>? DeviceArrived;

    public void Start()
    {
        Directory.CreateDirectory(_usb);
        _timer = new Timer(_ => Poll(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
    }

    private void Poll()
    {
        lock (_lock)
        {
            foreach (var path in Files())
            {
                string[] fields;
                try
                {
                    fields = (StubFiles.FirstLine(_usb, Path.GetFileName(path)) is { Length: > 0 } line
                        ? line : Path.GetFileName(path)).Split('|');
                    File.Delete(path);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    continue;
                }
                DeviceArrived?.Invoke(this, new UsbDeviceArrival(fields[0].Trim(),
                    StubFiles.Field(fields, 1), StubFiles.Field(fields, 2), StubFiles.Field(fields, 3)));
            }
        }
    }

    private string[] Files()
    {
        try
        {
            return [.. Directory.GetFiles(_usb).Order(StringComparer.Ordinal)];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    public void Dispose() => _timer?.Dispose();
}
