namespace Belvafen.Agent.Tray.Widget;

/// <summary>
/// The mascot picture to show: its file (null for the wordmark), whether it moves, its spoken name,
/// and a stamp that is equal only for the same picture.
/// </summary>
public sealed record ZingleChoice(string Stamp, bool Animated, string? File, string Alt)
{
    public static readonly ZingleChoice None = new("none", false, null, "Belvafen");
}
