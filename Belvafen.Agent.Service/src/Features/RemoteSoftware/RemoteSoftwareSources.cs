using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Belvafen.Agent.Core.Features.RemoteSoftware;

namespace Belvafen.Agent.Service.Features.RemoteSoftware;

/// <summary>The running processes, by name and id.</summary>
internal sealed class ProcessListSource : IProcessSource
{
    public IReadOnlyList<RunningProcess> GetProcesses()
    {
        var processes = new List<RunningProcess>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                processes.Add(new RunningProcess(process.ProcessName, process.Id));
            }
        }
        return processes;
    }
}

/// <summary>
/// The listening TCP ports. .NET does not name the owning process, so each port comes without
/// one and only processes matched by name are ever closed.
/// </summary>
internal sealed class TcpListenerPortSource : IListeningPortSource
{
    public IReadOnlyList<ListeningPort> GetListeningPorts() =>
    [
        .. IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()
            .Select(endpoint => endpoint.Port).Distinct().Select(port => new ListeningPort(port)),
    ];
}

/// <summary>Ends a process by id.</summary>
internal sealed class ProcessTerminator : IProcessTerminator
{
    public void Terminate(int pid)
    {
        using var process = Process.GetProcessById(pid);
        process.Kill();
    }
}

/// <summary>The installed programs on Windows, from the machine's Uninstall keys (64- and 32-bit views).</summary>
[SupportedOSPlatform("windows")]
internal sealed class UninstallRegistrySource : IInstalledSoftwareSource
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    public IReadOnlyList<InstalledProduct> GetInstalled()
    {
        var products = new List<InstalledProduct>();
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var uninstall = root.OpenSubKey(UninstallKey);
            if (uninstall is null) continue;
            foreach (var name in uninstall.GetSubKeyNames())
            {
                using var entry = uninstall.OpenSubKey(name);
                if (entry?.GetValue("DisplayName") is string { Length: > 0 } displayName)
                    products.Add(new InstalledProduct(displayName,
                        entry.GetValue("Publisher") as string, entry.GetValue("DisplayVersion") as string));
            }
        }
        return products;
    }
}
