using System.Text.Json.Serialization;

namespace Belvafen.Agent.Tray.Widget;

/// <summary>The kinds of entry on the day's timeline.</summary>
public enum TimelineKind { In, Break, Out }

/// <summary>
/// A member's work status:
/// Not Started → Working → On Break → Ended → Moved.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<WorkState>))]
public enum WorkState
{
    /// <summary>
    /// Stored by name. Renaming any member makes saved states unreadable.
    /// </summary>
    NotStarted,
    Working,
    OnBreak,
    Ended,
    Moved,
}
