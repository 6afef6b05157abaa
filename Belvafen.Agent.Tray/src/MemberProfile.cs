using System.ComponentModel;
using System.IO;
using System.Text.Json;
using Belvafen.Agent.Tray.Widget;

namespace Belvafen.Agent.Tray;

/// <summary>The signed-in member's own identity, as far as this device knows
/// - just the email, so far. Persisted across logouts, exactly like the UI
/// preferences beside it.</summary>
public sealed record MemberProfile(string? Email = null)
{
    /// <summary>
    /// The file sits in the widget directory, which tests can redirect.
    /// </summary>
    private static string FilePath => Path.Combine(WidgetPaths.Directory, "profile.json");

    /// <summary>The email's first part, for the chat dialog header until the
    /// rest of a profile exists to say otherwise.</summary>
    public string DisplayName
        => (Email ?? "").Split('@')[0]
               .Split(['.', '_', '-'], StringSplitOptions.RemoveEmptyEntries) is { Length: > 0 } p
            ? string.Join(' ', p.Select(p => char.ToUpperInvariant(p[0]) + p[1..]))
            : "You";

    /// <summary>
    /// A missing, unreadable or malformed file, or a JSON null, all yield an empty profile.
    /// </summary>
    public static MemberProfile Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<MemberProfile>(File.ReadAllText(FilePath)) ?? new()
                : new MemberProfile();
        }
        catch
        {
            return new MemberProfile();
        }
    }

    public void Save()
    {
        try
        {
            // The directory may not exist yet on first save.
            WidgetPaths.EnsureDirectory();
            // The whole record is written, so new properties are saved too.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch
        {
            // Same as the UI preferences: the profile is cosmetic, next save retries.
        }
    }
}
