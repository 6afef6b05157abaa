// Stand-in for the Windows drive list (removable and network drives): each folder under drives/usb/ is a USB drive, each under drives/lan/ a network share.
using Belvafen.Agent.Core.Features.DataTransfer;

namespace Belvafen.Stub.Windows;

/// <summary>
/// Each folder under <c>drives/usb/&lt;label&gt;/</c> is a USB drive and each under
/// <c>drives/lan/&lt;share&gt;/</c> a network share, named by its folder.
/// </summary>
public sealed class StubDriveEnumerator(string folder) : IDriveEnumerator
{
    public IReadOnlyList<TransferTarget> GetTargets() =>
    [
        .. Folders("usb").Select(d => new TransferTarget(TransferChannel.Usb, d.FullName, TransferKeys.RemovableKey(d.FullName, d.Name))),
        .. Folders("lan").Select(d => new TransferTarget(TransferChannel.Lan, d.FullName, TransferKeys.NetworkKey(d.FullName, null, d.Name))),
    ];

    private DirectoryInfo[] Folders(string kind)
    {
        var dir = new DirectoryInfo(Path.Combine(folder, "drives", kind));
        return dir.Exists ? dir.GetDirectories() : [];
    }
}
