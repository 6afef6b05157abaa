/*
 * Maps USB modes to wire and display strings, and declares immutable policy records for USB
 * access, web filtering and data-transfer warnings.
 */
namespace Belvafen.Agent.Core.Policy;

public static class UsbModeExtensions
{
    /// <summary>
    /// Any value other than the three named modes throws here, while ToDisplay falls back to
    /// "Unknown" for the same input.
    /// </summary>
    public static string ToWire(this UsbMode mode) => mode switch
    {
        UsbMode.Allow => "allow",
        UsbMode.ReadOnly => "read_only",
        UsbMode.Block => "block",
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown USB mode."),
    };

    public static string ToDisplay(this UsbMode mode) => mode switch
    {
        UsbMode.Allow => "Allowed",
        UsbMode.ReadOnly => "Read-only",
        UsbMode.Block => "Blocked",
        _ => "Unknown",
    };
}

public sealed record UsbPolicy(UsbMode Mode);

public sealed record WebPolicy(bool Enabled, WebMode Mode, IReadOnlyList<string> Categories, IReadOnlyList<string> CustomDomains, IReadOnlyList<string>? AllowDomains = null, string? ListVersion = null);

/// <summary>
/// UsbLockdown defaults to false and WebUploadWarnBytes to null, so callers may omit both.
/// </summary>
public sealed record DataTransferPolicy(
    bool Enabled,
    long UsbWarnBytes,
    long LanWarnBytes,
    long EmailWarnBytes,
    bool IncludeDetails,
    bool UsbLockdown = false,
    long? WebUploadWarnBytes = null);
