namespace Belvafen.Agent.Core.Features.RemoteSoftware;

/// <summary>A product registered in the installed-software inventory.</summary>
public sealed record InstalledProduct(string Name, string? Publisher = null, string? Version = null);

/// <summary>A process seen in the process list.</summary>
public sealed record RunningProcess(string Name, int Pid);

/// <summary>A listening port, with the owning process when known.</summary>
public sealed record ListeningPort(int Port, int Pid = 0, string? ProcessName = null);
