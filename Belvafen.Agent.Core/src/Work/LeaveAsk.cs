using System.Globalization;
using System.Text.Json.Serialization;

namespace Belvafen.Agent.Core.Work;

/// <summary>
/// A dated leave request the worker filed in the widget, and the manager's
/// decision. One of these per day (a two-half-day ask is two rows). Never a
/// hard block: the schedule still records the worker's actual hours; this only
/// gives a decided-leave day a label instead of a pile of red minutes.
/// </summary>
public sealed record LeaveAsk(
    long Id,
    string Date = "",
    bool Half = false,
    string Status = "requested",
    string Note = "",
    DateTimeOffset? CreatedAt = null,
    DateTimeOffset? DecidedAt = null)
{
    /// <summary>
    /// Status values as stored; the Status parameter defaults to the requested value.
    /// </summary>
    public const string Requested = "requested";
    public const string Approved = "approved";
    public const string Declined = "declined";

    /// <summary>The day this ask is ABOUT (a work DATE, not an instant).</summary>
    [JsonIgnore]
    public DateOnly? Day => DateOnly.TryParseExact(Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
}
