namespace Belvafen.Agent.Tray;

/// <summary>
/// One line of the team-leave dialog's group checklist — the label, its current status, any
/// outcome note a finished leave left behind, and whether this row's leave is still in
/// flight. Immutable so the orchestrator pushing a new row into the UI can't be raced by a
/// later mutation.
/// </summary>
public sealed record LeaveRow(string Label, string Status, string Note, bool Sending);
