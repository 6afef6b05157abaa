/*
 * Immutable record for one quick action; equality compares all three values.
 */
namespace Belvafen.Agent.Tray.Widget;

public sealed record QuickAction(string Label, bool Primary, string Aria);
