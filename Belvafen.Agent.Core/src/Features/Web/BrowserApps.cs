namespace Belvafen.Agent.Core.Features.Web;

/// <summary>The apps whose foreground site is read: the common desktop browsers, by process name.</summary>
public static class BrowserApps
{
    private static readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome", "msedge", "firefox", "opera", "opera_gx", "brave", "vivaldi", "iexplore", "chromium", "arc", "yandex", "waterfox", "librewolf",
    };

    /// <summary>Compares the bare process name, so "Chrome", "chrome.exe" and "C:\...\chrome.exe" all count.</summary>
    public static bool IsBrowser(string? processName)
    {
        var name = Path.GetFileName((processName ?? "").Trim().Replace('\\', '/'));
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        return Names.Contains(name);
    }
}
