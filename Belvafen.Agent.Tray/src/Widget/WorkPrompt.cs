namespace Belvafen.Agent.Tray.Widget;

/// <summary>The question asked when a break is taken or the day ends, and what it still needs.</summary>
public sealed class WorkPrompt
{
    public static readonly WorkPrompt Break = new("Short break");
    public static readonly WorkPrompt LogOut = new("Done for the day");

    private readonly string _usual;

    private WorkPrompt(string usual) => _usual = usual;

    /// <summary>The reason picked in advance: lunch around midday until it was taken, else the usual one.</summary>
    public string Likely(DateTimeOffset now, bool hadLunch)
    {
        int hour = now.ToLocalTime().Hour;
        if (this == Break) return !hadLunch && hour is >= 11 and < 15 ? "Lunch" : _usual;
        return hour < 15 ? "Leaving early" : _usual;
    }

    /// <summary>What is still missing before the reason can be sent, or null when nothing is.</summary>
    public string? Missing(string? reason, string note) =>
        string.IsNullOrWhiteSpace(reason) ? "Pick a reason."
        : reason == "Other" && string.IsNullOrWhiteSpace(note) ? "Add a few words."
        : null;
}

/// <summary>The figures the day's summary shows.</summary>
public static class WorkSummary
{
    /// <summary>How long the current stretch has run: the work or break in progress, else the day's total.</summary>
    public static TimeSpan Hero(WorkTimerState timer, DateTimeOffset now) =>
        timer.State is WorkState.Working or WorkState.OnBreak && timer.LastTransitionAtUtc is { } at && now > at
            ? now - at
            : timer.LiveWorked(now);
}
