using Belvafen.Agent.Core.Ipc;

namespace Belvafen.Agent.Tray.Widget;

/// <summary>
/// What the circular launcher is showing: a picture (an avatar by key, or the photo)
/// or nothing, which the launcher reads as initials. <see cref="None"/> is "show initials".
/// </summary>
public sealed record PictureView(string? Kind = null, string? Key = null, string? File = null, byte[]? Jpeg = null)
{
    public static readonly PictureView None = new();

    /// <summary>
    /// An avatar counts only while its key is still in the library; an unknown key falls back to
    /// initials.
    /// </summary>
    public bool IsAvatar => Kind == "avatar" && AvatarLibrary.Find(Key) is not null;
    /// <summary>
    /// A photo counts when either the bytes held locally or a server file name is present.
    /// </summary>
    public bool IsPhoto => Kind == "photo" && (Jpeg is not null || !string.IsNullOrEmpty(File));

    /// <summary>Whether there is any picture at all — photo or avatar — rather than plain initials.</summary>
    public bool HasPicture => IsAvatar || IsPhoto;

    /// <summary>
    /// The server status carries no photo bytes, so Jpeg stays null here.
    /// </summary>
    public static PictureView From(PictureStatus? status) => status is null
        ? None
        : new PictureView(status.Kind, status.Key, status.File);

    /// <summary>Tooltip text for the current state: "Butterfly avatar", "Your photo", "Your initials".</summary>
    public string Describe() => IsAvatar ? $"{AvatarLibrary.Find(Key)!.Label} avatar"
        : IsPhoto ? "Your photo"
        : "Your initials";

    /// <summary>A repaint stamp built from the kind, key, file and photo size.</summary>
    public string Stamp => $"{Kind}:{Key}:{File}:{Jpeg?.Length}";
}
