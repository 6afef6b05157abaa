using System.Text;
using System.Text.Json.Nodes;

namespace Belvafen.Agent.Core.Events;

/// <summary>
/// One timestamped security fact as it leaves the PC (<c>contracts/events.md</c>).
/// </summary>
/// <remarks>
/// This is the wire shape: it goes into events.db one by one and is uploaded to the backend in
/// batches.
///
/// Never put file names, clipboard text or credentials in <see cref="DataJson"/> - the whole point of
/// the log is that it carries nothing sensitive.
/// </remarks>
public sealed record AgentEvent(
    string Id,
    string Type,
    DateTimeOffset OccurredAt,
    string Severity,
    string DataJson)
{
    /// <summary>The backend rejects a larger <c>data_json</c>, so events.db does too.</summary>
    public const int MaxDataBytes = 4096;

    /// <summary>The API's per-field wire limit. Device names and serials come from hardware, so they
    /// are clipped before they ever reach the queue.</summary>
    internal const int MaxFieldLength = 200;

    /// <summary>
    /// Builds an event with a fresh UUID.
    /// The stamp is cut to the millisecond because the backend stores it at SQLite's millisecond
    /// precision ('%Y-%m-%dT%H:%M:%f+00:00'); a stamp keeping the .NET tick's 100 ns would not read
    /// back as it was sent.
    /// </summary>
    public static AgentEvent Create(string type, string severity, JsonObject data,
        DateTimeOffset? occurredAt = null)
    {
        // Truncation keeps the offset, so a local stamp stays local and only its sub-millisecond
        // ticks go.
        var stamp = occurredAt ?? DateTimeOffset.Now;
        // For example, 1,234,567 ticks past a second become 1,230,000, which is 123 ms; the
        // leftover 4,567 ticks are dropped.
        stamp = new DateTimeOffset(stamp.Ticks - stamp.Ticks % TimeSpan.TicksPerMillisecond, stamp.Offset);
        var evt = new AgentEvent(Guid.NewGuid().ToString("D"), type, stamp, severity,
            data.ToJsonString());
        // Checking here means a bad type or an oversized payload throws at the call site, not
        // later when the event reaches the queue.
        evt.Validate();
        return evt;
    }

    /// <summary>Throws if this could never be recorded - the queue is the single enforcement point.</summary>
    public void Validate()
    {
        if (!Guid.TryParse(Id, out _))
            throw new ArgumentException($"Event id must be a UUID (got '{Id}').");

        if (!EventTypes.IsValid(Type))
            throw new ArgumentException($"Event type '{Type}' must look like 'area.action'.");

        if (!EventSeverity.IsValid(Severity))
            throw new ArgumentException(
                $"Event severity '{Severity}' must be {EventSeverity.Info}, {EventSeverity.Warning} or {EventSeverity.Critical}.");

        JsonNode? data;
        // JsonNode.Parse returns null for the literal "null", and the object check below catches
        // that case.
        try { data = JsonNode.Parse(DataJson); }
        catch (System.Text.Json.JsonException ex)
        {
            throw new ArgumentException("Event data is not valid JSON.", ex);
        }
        if (data is not JsonObject)
            throw new ArgumentException("Event data must be a JSON object.");

        // The limit is counted in UTF-8 bytes, not chars, so 2,000 characters of a three-byte
        // script break the 4096 limit even though the length looks small.
        if (Encoding.UTF8.GetByteCount(DataJson) > MaxDataBytes)
            throw new ArgumentException($"Event data is larger than {MaxDataBytes} bytes.");
    }
}
