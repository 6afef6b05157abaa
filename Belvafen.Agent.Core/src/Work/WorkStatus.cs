namespace Belvafen.Agent.Core.Work;

/// <summary>What the worker timing card shows: where they are and the seconds so far today.</summary>
public sealed record WorkStatus(string State, long WorkedSeconds, long BreakSeconds,
    DateTimeOffset? ChangedAt = null, string? BreakReason = null, string? BreakNote = null,
    string? EndReason = null, string? EndNote = null)
{
    /// <summary>
    /// Shared fallback for a missing, unreadable or stale timing file, with zero seconds and no
    /// change time.
    /// </summary>
    public static readonly WorkStatus NotStarted = new("not_started", 0, 0);
}
