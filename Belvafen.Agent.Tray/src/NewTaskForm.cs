/*
 * Immutable record of new-task form input, where every field has a default.
 */
using Belvafen.Agent.Core;

namespace Belvafen.Agent.Tray;

/// <summary>What the new-task form collects.</summary>
public sealed record NewTaskForm(
    string Title = "", string Due = "today",
    DateOnly? Date = null, IReadOnlyList<string>? Steps = null, int? EditId = null,
    TimeOnly? Time = null)
{
    /// <summary>
    /// Returns an empty list when Steps is null, so callers can iterate without checking.
    /// </summary>
    public IReadOnlyList<string> StepList => Steps ?? [];
}
