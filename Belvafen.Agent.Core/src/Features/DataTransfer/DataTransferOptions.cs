using Belvafen.Agent.Core.Policy;

namespace Belvafen.Agent.Core.Features.DataTransfer;

/// <summary>
/// <c>data_transfer</c> feature knobs bound from <c>Agent:Features:data_transfer</c>. Thresholds
/// are per flushed copy or per attachment, picked per directory kind by <see cref="DataTransferLogger"/>.
/// </summary>
public sealed class DataTransferOptions
{
    public const string Section = "Agent:Features:data_transfer";

    /// <summary>
    /// When false, StartAsync watches nothing and starts no loops.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Pending copies per device are flushed as one event at most this often (seconds).</summary>
    public int FlushSeconds { get; set; } = 5;

    /// <summary>How often removable drives and LAN shares are enumerated and reconciled (seconds).</summary>
    public int DrivePollSeconds { get; set; } = 10;

    /// <summary>How often the Outlook add-in's attachment reports are collected (seconds).</summary>
    public int EmailPollSeconds { get; set; } = 30;

    /// <summary>USB copy warn threshold in bytes (50 MiB).</summary>
    public long UsbWarnBytes { get; set; } = 50L * 1024 * 1024;

    /// <summary>LAN/server copy warn threshold in bytes (50 MiB).</summary>
    public long LanWarnBytes { get; set; } = 50L * 1024 * 1024;

    /// <summary>Single-email attachments warn threshold in bytes (20 MiB).</summary>
    public long EmailWarnBytes { get; set; } = 20L * 1024 * 1024;

    /// <summary>Include file base names (and email subjects) in events; when off only counts and bytes travel.</summary>
    public bool IncludeDetails { get; set; }

    /// <summary>Up to this many base file names ride along one flushed event.</summary>
    public int MaxDetailNames { get; set; } = 20;

    /// <summary>
    /// When a flushed USB copy exceeds <see cref="UsbWarnBytes"/>, hand it to the limit responder.
    /// The breach event and metrics are recorded regardless. Off by default.
    /// </summary>
    public bool UsbLockdownOverLimit { get; set; }
}
