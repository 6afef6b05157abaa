using System.Diagnostics.CodeAnalysis;

namespace Belvafen.Agent.Core.Features.RemoteSoftware;

/// <summary>
/// Resolves a process name or port to a known remote-access tool.
///
/// Name and port matching are deliberately separate lookups rather than one combined map:
/// a process merely *called* anydesk.exe is far weaker evidence than something *listening*
/// on TeamViewer's port. Customer-specific names come in through
/// Options.ToolExecutables; the built-in list is the generic remote-administration subset.
/// </summary>
public sealed class RemoteToolMatcher
{
    private readonly Dictionary<string, string> _byName;
    private readonly Dictionary<int, string> _byPort;
    private readonly HashSet<string> _blocked;

    private RemoteToolMatcher(
        Dictionary<string, string> byName,
        Dictionary<int, string> byPort,
        HashSet<string> blocked)
    {
        _byName = byName;
        _byPort = byPort;
        _blocked = blocked;
    }

    /// <summary>Every distinct tool this matcher can match, by name and by port.</summary>
    public IReadOnlyCollection<string> KnownTools =>
        _byName.Values.Concat(_byPort.Values).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    public string? MatchProcess(string? processName)
    {
        var key = RemoteToolCatalog.Normalize(processName);
        // An empty key never matches, even if an empty string were somehow a key in the map.
        return key.Length > 0 && _byName.TryGetValue(key, out var tool) ? tool : null;
    }

    public string? MatchPort(int port) =>
        _byPort.TryGetValue(port, out var tool) ? tool : null;

    /// <summary>
    /// True when the tool is on the configured block list — matched against both its
    /// friendly name ("AnyDesk") and its executable basename ("anydesk"), since an admin
    /// naturally types either. Listing an executable such as "teamviewer_service" also
    /// blocks the tool it maps to (TeamViewer).
    /// </summary>
    public bool IsBlocked(string? displayName)
        => _blocked.Contains(RemoteToolCatalog.Normalize(displayName));

    /// <summary>
    /// Order matters. Extras are written after built-ins, so an extra executable with a built-in
    /// name replaces that entry's friendly name with the bare key. The block list is resolved last,
    /// against the merged name map.
    /// </summary>
    internal static RemoteToolMatcher Build(RemoteSoftwareOptions options)
    {
        var byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (options.UseBuiltInToolList)
            foreach (var (exe, tool) in RemoteToolCatalog.BuiltInTools)
                byName[exe] = tool;
        foreach (var extra in options.ToolExecutables)
        {
            var key = RemoteToolCatalog.Normalize(extra);
            // Extras map to themselves, so their tool name is the normalized executable name.
            if (key.Length > 0) byName[key] = key;
        }

        var byPort = new Dictionary<int, string>();
        if (options.UseBuiltInPortList)
            foreach (var (port, tool) in RemoteToolCatalog.BuiltInPorts)
                byPort[port] = tool;
        foreach (var port in options.MonitoredPorts)
        {
            // Built-in ports win. Extra ports never rename an existing entry, and invalid or
            // duplicate ports are skipped silently.
            if (port is > 0 and <= 65535 && !byPort.ContainsKey(port))
                byPort[port] = $"remote service (port {port})";
        }

        var blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in options.BlockedTools)
        {
            var key = RemoteToolCatalog.Normalize(entry);
            if (key.Length == 0) continue;
            blocked.Add(key);
            // An executable entry also blocks its friendly tool name. For example "tv_x64" adds
            // "teamviewer", which matches the TeamViewer display name after normalization.
            if (byName.TryGetValue(key, out var tool))
                blocked.Add(RemoteToolCatalog.Normalize(tool));
        }

        return new RemoteToolMatcher(byName, byPort, blocked);
    }
}
