using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Belvafen.Agent.Tray.Widget;

/// <summary>
/// What the tray build keeps from one launch to the next: the preference toggles, the avatar, where the
/// reminders had got to, and where files are saved. Kept in one small file so the remembering stays in one
/// place.
/// </summary>
public sealed record TraySettings
{
    /// <summary>New candidate orders, surfaced as they land rather than only in the history.</summary>
    public bool NotifyOn { get; init; } = true;

    /// <summary>The per-order ten-minute nudge.</summary>
    public bool DueRemind { get; init; } = true;

    /// <summary>One nudge a day that there is work waiting.</summary>
    public bool DayRemind { get; init; } = true;

    public bool Dark { get; init; }

    public bool TextLarge { get; init; }

    /// <summary>Quiet until this instant, so a pause holds across restarts instead of resetting to unpaused.</summary>
    public DateTimeOffset? PausedUntil { get; set; }

    /// <summary>The chosen member avatar, as <c>Emoji:🙂</c> or <c>File:name.png</c>, empty for the default face.</summary>
    public string Avatar { get; init; } = "";

    /// <summary>The local day the summary reminder last fired, so restarting the widget cannot fire it again the same day.</summary>
    public string RemindedDay { get; init; } = "";

    /// <summary>
    /// Which notifications have already been shown as popups. Persisted because every launch re-reads the
    /// whole file, so without it every notification would pop up again on relaunch.
    /// </summary>
    public IReadOnlyList<string> Reminded { get; init; } = Array.Empty<string>();

    /// <summary>The candidate orders the per-order nudge has already fired for.</summary>
    public IReadOnlyList<int> Nudged { get; init; } = Array.Empty<int>();

    /// <summary>The saved regex the Messages dialog filters with. Empty means no filter.</summary>
    public string ChatPattern { get; init; } = "";

    /// <summary>The tray targets pinned for one-tap opening, stored as folder paths.</summary>
    public IReadOnlyList<string>? QuickFavourites { get; init; }

    public string? SaveFolder { get; init; }

    public bool AskWhere { get; init; }

    /// <summary>
    /// The check is strict, so the pause ends at exactly PausedUntil. A null value means the tray
    /// is not paused.
    /// </summary>
    public bool Paused(DateTimeOffset now) => PausedUntil is { } u && now < u;
}

/// <summary>
/// Reads and writes <see cref="TraySettings"/>.
///
/// Every failure path is kept: the widget must keep opening when this file is missing, corrupt, or locked by
/// another instance, and wants its defaults then.
/// </summary>
public sealed class TraySettingsStore
{
    /// <summary>
    /// Indented output keeps the file readable when it is edited by hand. Load uses the same
    /// options, so round-tripping stays symmetric.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _path;

    public TraySettingsStore(string? directory = null) =>
        _path = Path.Combine(directory ?? WidgetPaths.Directory, "tray-settings.json");

    public TraySettings Load()
    {
        try
        {
            // A file containing just "null" deserialises to null and is treated the same as a
            // missing file. Properties absent from the JSON keep their init defaults, so the
            // switches default to on.
            return !File.Exists(_path)
                ? new TraySettings()
                : JsonSerializer.Deserialize<TraySettings>(File.ReadAllText(_path), Json) ?? new TraySettings();
        }
        catch
        {
            // Any malformed file means defaults, not a widget that will not start.
            return new TraySettings();
        }
    }

    public void Save(TraySettings settings)
    {
        try
        {
            // GetDirectoryName cannot return null here, because _path always comes from
            // Path.Combine with a directory.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);

            // Write-then-move, so a second instance reading at the wrong moment gets the old file rather than
            // half a new one.
            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(settings, Json));
            // The overwrite replaces the old file in a single step. If the process dies before
            // this line, only the .tmp file is left behind and the previous settings are still in
            // place.
            File.Move(temp, _path, overwrite: true);
        }
        catch
        {
            // Losing one saved toggle is the worst outcome, and a launch with the defaults is better than the
            // tray build dying on it.
        }
    }
}
