/*
 * Contracts for spotting installed software and remote-access tools: sources list installed
 * products, listening ports and running processes, a baseline stores a set of keys, and a blocker
 * or terminator acts on processes. RemoteDetection records whether a tool was seen by process or
 * by port, and the constant classes name events and metrics.
 */
namespace Belvafen.Agent.Core.Features.RemoteSoftware;

/// <summary>
/// Save takes the full key set to store as the new baseline; Load gives null when none was captured yet.
/// </summary>
public interface IInstallBaseline
{
    IReadOnlySet<string>? Load();
    void Save(IReadOnlySet<string> keys);
}

public interface IInstalledSoftwareSource
{
    IReadOnlyList<InstalledProduct> GetInstalled();
}

public interface IListeningPortSource
{
    IReadOnlyList<ListeningPort> GetListeningPorts();
}

public interface IProcessSource
{
    IReadOnlyList<RunningProcess> GetProcesses();
}

public interface IProcessTerminator
{
    void Terminate(int pid);
}

public interface IRemoteSoftwareBlocker
{
    bool IsDryRun { get; }
    RemoteBlockResult Block(string toolName, IReadOnlyList<RunningProcess> targets);
}

public enum RemoteDetection
{
    Process = 0,
    Port = 1,
}

public static class RemoteSoftwareEventTypes
{
    public const string SoftwareInstalled = "software.installed";
    public const string RemoteToolDetected = "remote.tool_detected";
    public const string RemoteBlocked = "remote.blocked";
}

public static class RemoteSoftwareMetrics
{
    /// <summary>
    /// Same text as the SoftwareInstalled event type; RemoteBlocked below matches its event
    /// constant the same way.
    /// </summary>
    public const string Installed = "software.installed";
    public const string RemoteTool = "remote.tool";
    public const string RemoteBlocked = "remote.blocked";
}
