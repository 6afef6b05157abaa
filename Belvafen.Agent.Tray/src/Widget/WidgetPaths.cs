using Belvafen.Agent.Core.Messages;

namespace Belvafen.Agent.Tray.Widget;

/// <summary>The per-user widget folder the tray shares with the service, and its well-known files.</summary>
public static class WidgetPaths
{
    /// <summary>The same folder the service writes into for this account.</summary>
    public static string Directory => LocalWidgetFolder.DefaultDirectory;

    /// <summary>The service's notifications file.</summary>
    public static string Notifications => Path.Combine(Directory, "notifications.json");

    /// <summary>The current work day, read by the service.</summary>
    public static string WorkTiming => Path.Combine(Directory, "work-timing.json");

    /// <summary>Every work-day change, one JSON line each.</summary>
    public static string WorkTimingLog => Path.Combine(Directory, "work-timing-log.jsonl");

    public static void EnsureDirectory() => System.IO.Directory.CreateDirectory(Directory);
}
