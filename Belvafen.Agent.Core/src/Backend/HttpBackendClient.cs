/*
 * Shapes a device heartbeat: host and agent identity, work state, worked and break seconds,
 * optional reasons and notes, timestamped work events and consent details, plus an exception for
 * rejected events.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Belvafen.Agent.Core.Backend;

public sealed class EventsRejectedException : Exception
{
    public EventsRejectedException(string message) : base(message) { }
}

public sealed record WorkEvent(
    DateTimeOffset At,
    string State,
    string? Reason = null,
    string? Note = null);

/// <summary>
/// Of the optional members only Consent carries JsonIgnore, so it alone is dropped from serialized
/// JSON when null.
/// </summary>
public sealed record HeartbeatRequest(
    string Hostname,
    string OsVersion,
    string AgentVersion,
    string WorkState,
    long WorkedSeconds,
    long BreakSeconds,
    DateTimeOffset? WorkChangedAt = null,
    string? BreakReason = null,
    string? BreakNote = null,
    string? EndReason = null,
    string? EndNote = null,
    IReadOnlyList<WorkEvent>? WorkEvents = null,
    string? ConsentVersion = null,
    DateTimeOffset? ConsentAt = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ConsentDecision? Consent = null);

public sealed record ConsentDecision(string State, string Version);
