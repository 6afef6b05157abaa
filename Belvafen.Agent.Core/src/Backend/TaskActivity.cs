namespace Belvafen.Agent.Core.Backend;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// One entry in a task's activity trail. It records when an action happened,
/// who did it, what the action was, an optional note, and optionally the family
/// member involved.
/// </summary>
public sealed record DeviceTaskActivity(
    DateTimeOffset At,
    string By = "",
    string Action = "",
    string Note = null,
    long? MemberId = null,
    string MemberName = null);

/// <summary>
/// One built-in to-do action, and the way the device writes it against the
/// backend. The note and the step fields stay off the wire when there is
/// nothing to send; the action itself is always sent.
/// </summary>
public sealed record TaskActionRequest(
    string Action,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string Note = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    long? StepId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? StepDone = null);

/// <summary>
/// The built-in to-do actions, shared constants so every client speaks the same
/// language to the backend.
/// </summary>
public static class TaskActions
{
    public const string Seen   = "seen";
    public const string Accept = "accept";
    public const string Start  = "start";
    public const string Help   = "help";
    public const string Done   = "done";
    public const string Note   = "note";
    public const string Tick   = "tick";
    public const string Untick = "untick";
    /// <summary>
    /// The backend never receives "cantdo" when team tasks are off; ForBackend turns it into a help
    /// event whose note starts "Can’t do it:".
    /// </summary>
    public const string Cantdo = "cantdo";
    public const string Finish = "finish";

    /// <summary>True for the actions the client understands — unknown actions
    /// are ignored rather than misfired.</summary>
    public static bool IsKnown(string action) => action is Seen or Accept or Start or Help
        or Done or Note or Tick or Untick or Cantdo or Finish;

    /// <summary>
    /// The wire event for a task action. With <paramref name="teamTasks"/> the
    /// action passes through unchanged. Otherwise ticking or unticking a step
    /// becomes a note carrying the step state, finishing becomes done, and
    /// "can't do" becomes a help event with the reason as its note.
    /// </summary>
    public static (string Action, string Note, long? StepId, bool? StepDone) ForBackend(
        string action, string note, long? stepId, bool teamTasks)
    {
        // The teamTasks flag is checked before the switch; with it set, tick, untick, finish and
        // cantdo reach the backend under their own names.
        if (teamTasks)
        {
            // Team tasks send the action, note and step id unchanged but never a step state, so
            // StepDone is always null here.
            return (action, note, stepId, null);
        }

        // Unknown actions are not rejected here; they fall to the default case and pass through.
        switch (action)
        {
            // Without team tasks a tick becomes a note event with no note text; the step id and
            // StepDone true carry the change.
            case Tick: return (Note, null, stepId, true);
            case Untick: return (Note, null, stepId, false);
            // Finish drops the step id, so a finished task is sent as a plain done event with its
            // note.
            case Finish: return (Done, note, null, null);
            // Can't do it = a help event with the reason as its note.
            case Cantdo: return (Help, "Can’t do it: " + (string.IsNullOrWhiteSpace(note) ? "no reason given" : note.Trim()), null, null);
            // Any other action keeps its step id, and a step id present marks the step done
            // (StepDone true); with no step id StepDone stays null and is left off the wire.
            default: return (action, note, stepId, stepId.HasValue ? true : null);
        }
    }
}

/// <summary>
/// One device todo. <c>ClientId</c> is the device's own stable identity for it,
/// so the same todo can be reconciled across devices without duplicates.
/// </summary>
public sealed record DeviceTodo(
    string ClientId = "",
    string Title = "",
    DateOnly? DueDate = null,
    IReadOnlyList<DeviceTodoStep> Steps = null,
    string Status = DeviceTodo.Open,
    DateTimeOffset? CreatedAt = null,
    DateTimeOffset UpdatedAt = default,
    bool Deleted = false)
{
    /// <summary>The "open" todo status, as the backend spells it.</summary>
    public const string Open = "open";
    /// <summary>The "done" todo status, as the backend spells it.</summary>
    public const string Done = "done";
}

/// <summary>One checklist step of a <see cref="DeviceTodo"/>.</summary>
public sealed record DeviceTodoStep(string Title = "", bool Done = false);

/// <summary>
/// The result of asking the backend for a family's todos: the member the list
/// belongs to, if any, and the todos themselves.
/// </summary>
public sealed record DeviceTodoList(
    long? MemberId = null,
    IReadOnlyList<DeviceTodo> Todos = null);
