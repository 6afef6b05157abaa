namespace Belvafen.Agent.Tray.Widget;

/// <summary>The short message at the bottom of the window, its buttons, and when it appeared.</summary>
public sealed record Snack(string Text, IReadOnlyList<(string Text, Action Act)> Actions, DateTimeOffset Born);
