using System;
using Belvafen.Agent.Tray.Resources;
namespace Belvafen.Agent.Tray.Widget;

/// <summary>One thing that happened today, with its local time.</summary>
public sealed record TimelineEvent(DateTimeOffset At, string Label, TimelineKind Kind)
{
    /// <summary>
    /// Hour and minute in local time, with no date, because every entry belongs to today.
    /// </summary>
    public string Time => At.ToLocalTime().ToString("h:mm tt");
}

/// <summary>One day's working time.</summary>
public sealed record DayHours(string Day, double Hours, bool IsToday);
