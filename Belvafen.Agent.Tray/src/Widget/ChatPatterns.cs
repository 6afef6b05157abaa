namespace Belvafen.Agent.Tray.Widget;

/// The chat wallpaper tokens this client owns. This registry only
/// validates a stored token and reads it back.
public static class ChatPatterns
{
    public const string Default = "calm";

    /// Token, label, description, in grid order.
    public static readonly IReadOnlyList<(string Token, string Label, string Description)> All =
    [
        (Default, "Calm", "Soft waves and leaves"),
        ("focus", "Focus", "Targets and ticks"),
        ("geek", "Geek", "Brackets and code"),
        ("money", "Money", "Rupees and coins"),
        ("plain", "Plain", "No pattern"),
    ];

    /// Known tokens pass through; anything else renders with Default.
    public static string Of(TraySettings settings) => All
        .Any(p => p.Token == settings.ChatPattern) ? settings.ChatPattern : Default;
}
