namespace Belvafen.Agent.Core.Tasks;

/// <summary>Everything <c>task.{group}.history</c> needs about the running agent.</summary>
public sealed record TaskContext(
    long? MeId, string? Boss, string? BossStart, DateTimeOffset Now, string? GroupName = null, bool Own = false);

/// <summary>One task-summary CTA (a label such as <c>"Call 👤"</c> with an act such as <c>call:…</c>).
/// The UI turns each into a <c>data-act</c> button.</summary>
public sealed record TaskButton(string Label, string Act, bool Primary);

/// <summary>What end users are asked to do once a task has completed, shown in the
/// Happening panel.</summary>
public sealed record Happening(
    TaskTone Tone, string Text, string Short, IReadOnlyList<string> Sub, IReadOnlyList<TaskButton> Buttons);

/// <summary>A Visits-row chained-task pill.</summary>
public sealed record TaskPill(string Label, TaskTone Tone);

/// <summary>A "When / What happened" timeline row (Open day / Visit history).</summary>
public sealed record JourneyStep(string Label, string Time, JourneyState State);

/// <summary>The due-date chip a task contributes to its agent row.</summary>
public sealed record TaskDue(string Chip, string Short, string Kind, bool Late);
