using System.Runtime.InteropServices;

namespace Belvafen.Agent.Core.Messages;

/// <summary>
/// Where the per-user widget files live.
/// </summary>
public interface IWidgetFolder
{
    /// <summary>
    /// Runs <paramref name="op"/> against the folder for the attached user, if there is one;
    /// otherwise returns <paramref name="whenNobody"/> (default when left out).
    /// </summary>
    T Use<T>(Func<string, T> op, T whenNobody = default!);
}

/// <summary>An explicitly given folder — for a run outside a service, and for tests.</summary>
public sealed class LocalWidgetFolder : IWidgetFolder
{
    /// <param name="directory">Override for tests and for running outside a service.</param>
    public LocalWidgetFolder(string? directory = null)
    {
        // Without an override, always the current account's local application data folder, whoever
        // runs the service.
        Directory = directory ?? DefaultDirectory;
    }

    public string Directory { get; }

    /// <summary>
    /// Always runs op, since this folder always has a user; whenNobody is never returned.
    /// </summary>
    public T Use<T>(Func<string, T> op, T whenNobody = default!) => op(Directory);

    /// <summary>Base name of the per-user folder.</summary>
    public static string WidgetFolderName { get; } = AgentInstance.Suffixed("Belvafen", "-");

    public static string DefaultDirectory { get; } =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            WidgetFolderName);
}

/// <summary>
/// The shell's idea of a user folder.
/// </summary>
public static class KnownFolders
{
    private static readonly Guid DownloadsId = new("374DE290-123F-4565-9164-39C4925E467B");

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(ref Guid folderId, uint flags, nint token, out nint path);

    /// <summary>
    /// The Downloads folder for the account behind <paramref name="token"/>, as the shell reports
    /// it; null when the shell cannot tell.
    /// </summary>
    public static string? Downloads(nint token)
    {
        var id = DownloadsId;
        // flags 0 asks for the default path; token picks the account whose folder is reported.
        var hr = SHGetKnownFolderPath(ref id, 0, token, out var path);
        try
        {
            return hr == 0 ? Marshal.PtrToStringUni(path) : null;
        }
        finally
        {
            // Freed even on failure; FreeCoTaskMem ignores a zero pointer, so this is fine when no
            // path came back.
            Marshal.FreeCoTaskMem(path);
        }
    }
}
