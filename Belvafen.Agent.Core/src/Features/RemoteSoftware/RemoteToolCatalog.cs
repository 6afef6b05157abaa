using System.Diagnostics.CodeAnalysis;

namespace Belvafen.Agent.Core.Features.RemoteSoftware;

/// <summary>
/// The built-in remote-access tool list. Matching is case-insensitive, because Windows
/// process names are.
///
/// AnyDesk is not treated specially: it is detected like any other tool and blocked only
/// if the operator's BlockedTools says so.
/// </summary>
public static class RemoteToolCatalog
{
    /// <summary>Executable basename (no ".exe", lowercase) to friendly tool name.</summary>
    public static IReadOnlyDictionary<string, string> BuiltInTools { get; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["anydesk"] = "AnyDesk",

            ["teamviewer"] = "TeamViewer",
            ["teamviewer_service"] = "TeamViewer",
            ["tv_w32"] = "TeamViewer",
            ["tv_x64"] = "TeamViewer",

            ["rustdesk"] = "RustDesk",

            ["winvnc"] = "VNC",
            ["winvnc4"] = "VNC",
            ["tvnserver"] = "VNC",
            ["uvnc_service"] = "VNC",
            ["vncserver"] = "VNC",

            ["ultraviewer"] = "UltraViewer",
            ["ultraviewer_desktop"] = "UltraViewer",

            ["aa_v3"] = "Ammyy Admin",

            ["supremo"] = "Supremo",
            ["supremosystem"] = "Supremo",

            ["quickassist"] = "Quick Assist",
            ["msra"] = "Windows Remote Assistance",

            ["g2mcomm"] = "GoToMyPC",
            ["g2mlauncher"] = "GoToMyPC",

            ["logmein"] = "LogMeIn",
            ["lmiguardiansvc"] = "LogMeIn",

            ["screenconnect.clientservice"] = "ScreenConnect",
            ["connectwisecontrol.client"] = "ScreenConnect",

            ["splashtop"] = "Splashtop",
            ["srservice"] = "Splashtop",

            ["dwagent"] = "DWService",
            ["dwservice"] = "DWService",

            ["rutserv"] = "Remote Utilities",
            ["rfusclient"] = "Remote Utilities",

            ["radmin"] = "Radmin",
            ["rserver3"] = "Radmin",

            ["remoting_host"] = "Chrome Remote Desktop",
        };

    /// <summary>Listening port to friendly tool name.</summary>
    public static IReadOnlyDictionary<int, string> BuiltInPorts { get; } =
        new Dictionary<int, string>
        {
            [5938] = "TeamViewer",
            [7070] = "AnyDesk",
            [5900] = "VNC",
            [5901] = "VNC",
            [6129] = "DameWare",
            [3389] = "Remote Desktop (RDP)",
            [21116] = "RustDesk",
        };

    /// <summary>
    /// Strips a ".exe" suffix and any path, then lowercases, so "C:\Tools\AnyDesk.exe",
    /// "AnyDesk.exe" and "anydesk" all compare equal. Process names on Windows are
    /// case-insensitive and never carry a path, but callers should not have to know that.
    /// </summary>
    public static string Normalize(string? exeName)
    {
        // Null and whitespace-only input become "" so callers can test Length instead of null.
        var s = (exeName ?? "").Trim();
        if (s.Length == 0) return "";
        // Both separators are handled, so "C:\Tools\AnyDesk.exe" and "tools/anydesk.exe" both
        // reduce to "anydesk".
        var slash = s.LastIndexOfAny(['\\', '/']);
        if (slash >= 0) s = s[(slash + 1)..];
        // Only a final ".exe" is removed, so "screenconnect.clientservice" keeps its inner dot.
        if (s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) s = s[..^4];
        // The second Trim handles names such as "AnyDesk .exe", which become "anydesk" once the
        // suffix is gone.
        return s.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Builds the effective matcher for one feature evaluation: built-ins (if enabled) with
    /// the options' extra entries merged over the top.
    /// </summary>
    public static RemoteToolMatcher FromOptions(RemoteSoftwareOptions options)
        => RemoteToolMatcher.Build(options);
}
