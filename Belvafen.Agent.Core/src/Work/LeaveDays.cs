using System.Globalization;
using Belvafen.Agent.Core.Backend;

namespace Belvafen.Agent.Core.Work;

public static class LeaveDays
{
    public const string SentToast = "Sent. Your admin will answer here.";
    public const string PastDay = "Pick a day in the last 30 days or later.";
    public const int DaysBack = 30;

    /// <summary>
    /// Any status other than approved or declined, including null or an unknown word, shows as
    /// waiting, so a new backend status never breaks the label.
    /// </summary>
    public static string StatusLabel(string status) => (status ?? "").ToLowerInvariant() switch
    {
        "approved" => "Approved",
        "declined" => "Declined",
        _ => "Waiting",
    };

    public static string? Check(DateOnly? day, DateOnly today)
    {
        if (day is null) return "Pick a day.";
        // The oldest allowed day is today minus DaysBack; with today 31 May that is 1 May, which
        // passes, while 30 April returns PastDay.
        return day.Value < today.AddDays(-DaysBack) ? PastDay : null;
    }

    /// <summary>The wire form: a yyyy-MM-dd local date and whether it is the half day.</summary>
    public static LeaveRequest Request(DateOnly day, bool half, string note) => new(
        day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), half, (note ?? "").Trim());

    public static string Label(LeaveAsk ask, DateOnly today)
    {
        // A date that failed to parse falls back to the raw wire string, so the label never comes
        // out empty for a known date text.
        var day = ask.Day is { } parsed
            ? parsed == today ? "Today"
            : parsed == today.AddDays(1) ? "Tomorrow"
            : parsed == today.AddDays(-1) ? "Yesterday"
            : parsed.ToString("ddd, d MMM", CultureInfo.InvariantCulture)
            : ask.Date;
        return day + " · " + (ask.Half ? "Half day" : "Full day");
    }

    /// <summary>
    /// Upcoming days first, soonest at the top; only when there are none left do the past days show,
    /// newest first. Done days still in the backend must not take over the list.
    /// </summary>
    public static IReadOnlyList<LeaveAsk> Recent(IEnumerable<LeaveAsk> asks, DateOnly today, int max = 5)
    {
        var list = asks.ToList();
        // Undated asks count as upcoming and sort last, since a missing day is treated as
        // DateOnly.MaxValue; they never land in the past list.
        var upcoming = list.Where(a => (a.Day ?? DateOnly.MaxValue) >= today)
            .OrderBy(a => a.Day ?? DateOnly.MaxValue);
        var past = list.Where(a => a.Day is { } d && d < today).OrderByDescending(a => a.Day);
        // Past days fill only the slots left after upcoming ones, so with five or more upcoming no
        // past day is shown.
        return [.. upcoming.Concat(past).Take(max)];
    }

    public static string? TodayNote(WorkRules? rules)
    {
        if (rules is null) return null;
        // Holiday wins over leave, and leave over a non-working day; only the first match is
        // shown.
        if (!string.IsNullOrEmpty(rules.HolidayToday)) return $"Today is a holiday: {rules.HolidayToday}. Enjoy the day.";
        if ((rules.LeaveToday ?? "").ToLowerInvariant() == "full") return "You have the day off today. Enjoy it.";
        if ((rules.LeaveToday ?? "").ToLowerInvariant() == "half") return "You have half the day off today.";
        // Null WorkingToday means unknown and gives no note, so only an explicit false counts.
        if (rules.WorkingToday == false) return "Today isn’t a working day for you.";
        return null;
    }
}
