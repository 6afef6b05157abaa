using System.Text.Json;
using Belvafen.Agent.Core.Backend;

namespace Belvafen.Agent.Tray.Widget;

/// <summary>One library avatar: its key, its label, the background colour behind it and its drawable paths.</summary>
public sealed record LibraryAvatar(string Key, string Label, string Bg, IReadOnlyList<(string D, string Fill)> Paths);

/// <summary>
/// The built-in picture library, shipped inside the tray as a JSON resource (<c>avatars.json</c>).
/// The tray renders those paths in the set's own <c>viewBox</c>.
/// </summary>
public static class AvatarLibrary
{
    /// <summary>
    /// The manifest name is the default namespace plus the file name; renaming or moving the JSON
    /// file changes it and ReadJson then throws.
    /// </summary>
    public const string ResourceName = "Belvafen.Agent.Tray.avatars.json";

    /// <summary>
    /// Lazy parses the resource once, on first use, and is thread-safe by default; a parse failure
    /// is rethrown on every later access.
    /// </summary>
    private static readonly Lazy<(int Version, double ViewSize, IReadOnlyList<LibraryAvatar> Avatars)> Loaded =
        new(() => Parse(ReadJson()));

    /// <summary>The set's version, as stated in the file.</summary>
    public static int Version => Loaded.Value.Version;

    /// <summary>Square side of the source artwork (the <c>viewBox</c> width, 48 when absent); the tray scales from it.</summary>
    public static double ViewSize => Loaded.Value.ViewSize;

    public static IReadOnlyList<LibraryAvatar> All => Loaded.Value.Avatars;

    /// <summary>
    /// A null key never matches; otherwise the first avatar with an exactly equal key wins, so
    /// duplicate keys in the file shadow later entries.
    /// </summary>
    public static LibraryAvatar? Find(string? key) => key is null ? null : All.FirstOrDefault(a => a.Key == key);

    public static string ReadJson()
    {
        using var stream = typeof(AvatarLibrary).Assembly.GetManifestResourceStream(ResourceName)
                           ?? throw new InvalidOperationException("The avatar library (" + ResourceName + ") is missing from the tray.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>Parse <c>avatars.json</c>. Pure, for tests: version, view size and the usable avatars (valid key, non-empty drawable paths).</summary>
    public static (int Version, double ViewSize, IReadOnlyList<LibraryAvatar> Avatars) Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // A missing or non-integer version reads as 0 rather than failing the load.
        var version = root.TryGetProperty("version", out var v) && v.TryGetInt32(out var n) ? n : 0;

        var viewSize = 48d;
        if (root.TryGetProperty("viewBox", out var viewBox))
        {
            // Only the third viewBox number, the width, is used; "0 0 64 64" gives 64, while a
            // malformed box or a non-positive width keeps 48.
            var parts = viewBox.GetString()?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts?.Length == 4 && double.TryParse(parts[2], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var side) && side > 0)
                viewSize = side;
        }

        var avatars = new List<LibraryAvatar>();
        // GetProperty throws when "avatars" is absent, so a file without the array fails the whole
        // load.
        foreach (var element in root.GetProperty("avatars").EnumerateArray())
        {
            var key = element.TryGetProperty("key", out var k) ? k.GetString() : null;
            // Entries with an invalid key or no paths are skipped rather than failing the set.
            if (!MemberPictures.IsValidKey(key) || !element.TryGetProperty("paths", out var pathsElement)) continue;

            var paths = new List<(string, string)>();
            foreach (var path in pathsElement.EnumerateArray())
            {
                // Each path is a [d, fill] pair; short pairs, an empty d or an empty fill drop
                // only that path.
                if (path.GetArrayLength() < 2) continue;
                var d = path[0].GetString();
                if (d is not { Length: > 0 }) continue;
                var color = path[1].GetString();
                if (color is { Length: > 0 }) paths.Add((d, color));
            }
            // An avatar left with no drawable path is dropped, so All holds only avatars that can
            // be drawn.
            if (paths.Count == 0) continue;

            avatars.Add(new LibraryAvatar(
                key!,
                element.TryGetProperty("label", out var label) ? label.GetString() ?? key! : key!,
                element.TryGetProperty("bg", out var bg) ? bg.GetString() ?? "#F4ECFB" : "#F4ECFB",
                paths));
        }

        return (version, viewSize, avatars);
    }
}
