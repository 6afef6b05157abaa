using Belvafen.Agent.Core.Usb;

namespace Belvafen.Agent.Service.Usb;

/// <summary>
/// Starts the USB-arrival watcher and keeps it running for the service's lifetime.
/// </summary>
internal sealed partial class UsbWatcherService: BackgroundService
{
    private readonly IUsbDeviceWatcher _watcher;
    private readonly UsbProtection _usb;
    private readonly ILogger<UsbWatcherService> _logger;

    public UsbWatcherService(IUsbDeviceWatcher watcher, UsbProtection usb, ILogger<UsbWatcherService> logger)
    {
        _watcher = watcher;
        _usb = usb;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The handler is attached before Start so that no arrival is missed between Start and
        // subscription.
        _watcher.DeviceArrived += OnArrived;
        try
        {
            _watcher.Start();
            LogStarted();
        }
        catch (Exception e)
        {
            LogStartFailed(e);
            // Returning ends this service but leaves the host running, so the rest of the agent
            // continues without USB reporting.
            return;
        }

        try
        {
            // Block until the host stops the service (which disposes the watcher).
            await Task.Delay(Timeout.Infinite, stoppingToken);
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Detaching here prevents arrivals during shutdown from reaching UsbProtection after
            // the host has stopped.
            _watcher.DeviceArrived -= OnArrived;
        }
    }

    /// <summary>
    /// WMI invokes this on its own delivery thread: an exception escaping here is
    /// unhandled and would take the whole service down over one unreadable device.
    /// </summary>
    private void OnArrived(object? sender, UsbDeviceArrival device)
    {
        try
        {
            _usb.OnDeviceArrived(device);
        }
        catch (Exception e)
        {
            LogArrivalFailed(e);
        }
    }

    public override void Dispose()
    {
        // The watcher is disposed here because it is the only thing that stops WMI delivery.
        // Stopping the delay does not.
        _watcher.Dispose();
        base.Dispose();
    }

    #region Logging

    [LoggerMessage(Level = LogLevel.Information, Message = "Watching for USB storage devices")]
    private partial void LogStarted();

    [LoggerMessage(Level = LogLevel.Error, Message = "USB watcher could not start; USB activity won't be reported")]
    private partial void LogStartFailed(Exception e);

    [LoggerMessage(Level = LogLevel.Error, Message = "Handling a USB arrival failed")]
    private partial void LogArrivalFailed(Exception e);

    #endregion
}
