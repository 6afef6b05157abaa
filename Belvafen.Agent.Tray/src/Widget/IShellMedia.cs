namespace Belvafen.Agent.Tray.Widget;

/// <summary>Describes a media file on disk.</summary>
public interface IShellMedia
{
    /// <summary>
    /// Shown files are described through this interface rather than read directly from disk.
    /// </summary>
    MediaInfo Describe(string path);
}
