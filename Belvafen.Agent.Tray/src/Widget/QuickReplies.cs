namespace Belvafen.Agent.Tray.Widget;

/// The quick-reply picker’s fixed vocabulary.
public static class QuickReplies
{
    /// The full catalogue, in the shipped order.
    public static readonly IReadOnlyList<string> All =
    [
        "On it",
        "Thanks!",
        "Running 10 min late",
        "Can we talk?",
        "Give me 5 minutes",
        "Done, please check",
        "On a call, back soon",
        "Can you call me?",
    ];

    /// The three a fresh file starts with.
    public static readonly IReadOnlyList<string> Defaults =
        [All[0], All[1], All[2]];

    public const int RowSize = 3;

    /// The starred row as saved, or the defaults while none is saved.
    public static IReadOnlyList<string> Favourites(TraySettings settings) =>
        settings.QuickFavourites ?? Defaults;

    /// The full-row note when a fourth star is tapped.
    public const string RowFull = "The row holds 3. Unstar one first.";

    /// The 16-emoji sheet, verbatim and in this order.
    public static readonly IReadOnlyList<string> Emoji =
    [
        "\U0001F44D", "\U0001F64F", "\U0001F60A", "\U0001F602", "\U0001F389", "✅",
        "\U0001F440", "\U0001F525", "❤\uFE0F", "\U0001F605", "\U0001F91D", "\U0001F4A1",
        "⏰", "\U0001F4DE", "☕", "\U0001F44C",
    ];

    /// Star/unstar within the 3: a fourth star says RowFull and
    /// leaves the row untouched; `note` carries that sentence when asked.
    public static IReadOnlyList<string> Toggle(
        IReadOnlyList<string> favourites, string reply, out string? note)
    {
        note = null;
        // Unstarring always succeeds, even when the row is full, and it keeps the remaining order.
        if (favourites.Contains(reply))
        {
            return [.. favourites.Where(f => f != reply)];
        }

        // The count check runs only for replies not already starred, so a duplicate can never be
        // added.
        if (favourites.Count >= RowSize)
        {
            note = RowFull;
            return favourites; // full row: nothing changes, no error state
        }

        // New stars go at the end of the row.
        return [.. favourites, reply];
    }
}
