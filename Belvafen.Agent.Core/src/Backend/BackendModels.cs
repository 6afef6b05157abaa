/*
 * Immutable records that carry a heartbeat reply and its optional work-day data; HeartbeatResponse
 * nests WorkRules, WorkDayMoved and WorkDayCarry.
 */
namespace Belvafen.Agent.Core.Backend;

/// <summary>
/// Only the first four values are required; the rest default to false, null or, for Picture, a
/// default JsonElement whose ValueKind is Undefined.
/// </summary>
public sealed record HeartbeatResponse(long DeviceId, DateTimeOffset ServerTime, int NextHeartbeatSeconds, int PolicyVersion, bool UpdateRequired = false, string? DownloadUrl = null, AgentUpdate? Update = null,
    string? ConsentState = null, bool? UsbRestore = null,
    string? CompanyName = null, string? OwnerName = null,
    System.Text.Json.JsonElement Picture = default,
    WorkDayMoved? DayMoved = null,
    WorkDayCarry? DayCarry = null,
    string? WebListVersion = null,
    WorkRules? WorkRules = null);

public sealed record WorkRules(string? Days = null, string? Start = null, string? End = null, int BreakAllowedMin = 0, bool TellMemberOver = true, int LateGraceMin = 0, bool? WorkingToday = null, string? HolidayToday = null, string? LeaveToday = null);

public sealed record WorkDayMoved(string ToHostname, DateTimeOffset At);

/// <summary>
/// Counters default to zero and FirstStart and FromHostname to null.
/// </summary>
public sealed record WorkDayCarry(DateTimeOffset At, long WorkedSeconds = 0, long BreakSeconds = 0, int Breaks = 0, DateTimeOffset? FirstStart = null, string? FromHostname = null);
