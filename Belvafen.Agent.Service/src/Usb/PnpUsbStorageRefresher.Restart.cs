using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Belvafen.Agent.Service.Usb;

internal sealed partial class PnpUsbStorageRefresher
{
    /// <summary>
    /// Restarts one device with pnputil, so its driver stack reloads under the new rule. False
    /// when the restart fails or takes longer than <see cref="PerDeviceTimeout"/>.
    /// </summary>
    private bool Restart(string pnpDeviceId)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("pnputil.exe")
            {
                ArgumentList = { "/restart-device", pnpDeviceId },
                CreateNoWindow = true,
                UseShellExecute = false,
            });
            if (process is null) return false;
            if (!process.WaitForExit(PerDeviceTimeout))
            {
                process.Kill();
                LogRestartTimedOut(pnpDeviceId);
                return false;
            }
            if (process.ExitCode != 0) LogRestartFailed(pnpDeviceId, process.ExitCode.ToString());
            return process.ExitCode == 0;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            LogRestartFailed(pnpDeviceId, ex.Message);
            return false;
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "USB device {DeviceId} did not restart in time; the new USB rule applies when it's reconnected")]
    private partial void LogRestartTimedOut(string deviceId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "USB device {DeviceId} could not be restarted ({Error}); the new USB rule applies when it's reconnected")]
    private partial void LogRestartFailed(string deviceId, string error);
}
