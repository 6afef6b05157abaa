namespace Belvafen.Agent.Core.Features.DataTransfer;

/// <summary>
/// One watchable destination directory, with the stable key the server's traffic screen
/// groups by (<c>"E: (AGENT USB)"</c>, <c>"SERVER\SHARE"</c>). <see cref="MetricCategory"/> is
/// the day-chart/rule category the bytes land in.
/// </summary>
/// <param name="Channel">Whether this is a removable volume or a mapped LAN share.</param>
/// <param name="Root">What to watch (<c>"E:\"</c>, <c>"Z:\"</c>).</param>
/// <param name="Key">Stable label for the destination (device string or server name).</param>
public sealed record TransferTarget(TransferChannel Channel, string Root, string Key)
{
    /// <summary><c>transfer.usb</c> / <c>transfer.lan</c> / <c>transfer.other</c>.</summary>
    public string MetricCategory => Channel switch
    {
        TransferChannel.Usb => "transfer.usb",
        TransferChannel.Lan => "transfer.lan",
        _ => "transfer.other"
    };
}
