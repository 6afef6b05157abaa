namespace Belvafen.Agent.Tray.Widget;

/// <summary>The picked day (narrows All) and the picked status (narrows Done).</summary>
public sealed record TaskFilter(DateOnly? Day = null, TaskStatusKey? Status = null)
{
    /// <summary>Each held task's status before its tick, so it is filed where it was.</summary>
    public IReadOnlyDictionary<int, TaskStatusKey>? HeldWas { get; init; }
}
