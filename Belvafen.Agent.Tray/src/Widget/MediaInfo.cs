namespace Belvafen.Agent.Tray.Widget;

/// Optional media details: thumbnail bytes, pixel size and duration in
/// seconds.
public sealed record MediaInfo(byte[]? Thumb = null, int? Width = null,
    int? Height = null, double? DurationS = null);
