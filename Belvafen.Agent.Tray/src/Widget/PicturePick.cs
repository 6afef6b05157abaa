using Belvafen.Agent.Core.Ipc;

namespace Belvafen.Agent.Tray.Widget;

/// <summary>
/// The launcher's optimistic picture: a pick shows immediately as the chosen avatar instead of flashing
/// through "your initials" while the server saves. Absent any pick, the server's view is shown
/// unchanged. It stays until the server reports a version other than the one the pick was made against;
/// when there was no earlier picture (version null), any reported version confirms it.
/// </summary>
public sealed class PicturePick
{
    private PictureView? _picked;
    private int? _versionAtPick;

    public bool Waiting => _picked is not null;

    /// <summary>What the launcher shows: the pending pick, else the server's view.</summary>
    public PictureView Current(PictureStatus? status) => _picked ?? PictureView.From(status);

    /// <summary>
    /// The version is captured before the save so that Observe can tell when the server has moved
    /// on.
    /// </summary>
    public void Pick(PictureView view, PictureStatus? status)
    {
        _picked = view;
        _versionAtPick = status?.Version;
    }

    /// <summary>The save failed or was interrupted — fall back to the server's view.</summary>
    public void Drop() => _picked = null;

    /// <summary>Confirm once the pick arrives. Safe to call on every refresh and before any pick.</summary>
    public void Observe(PictureStatus? status)
    {
        // A null status is ignored so a failed refresh does not clear the pick; with
        // _versionAtPick null, any non-null version differs and confirms.
        if (_picked is not null && status is not null && status.Version != _versionAtPick)
            _picked = null;
    }
}
