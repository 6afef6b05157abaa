/*
 * Derives short display strings from a name by splitting it on spaces and dropping empty pieces,
 * so a null or blank name gives "".
 */
namespace Belvafen.Agent.Tray.Widget;

public static class Avatars
{
    public static string Initials(string name)
    {
        var parts = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Middle names are skipped: "ada de lovelace" takes the first letters of "ada" and
        // "lovelace", giving "AL".
        return parts.Length switch
        {
            0 => "",
            1 => parts[0][..1].ToUpperInvariant(),
            _ => (parts[0][..1] + parts[^1][..1]).ToUpperInvariant(),
        };
    }

    public static string First(string name)
    {
        var parts = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.FirstOrDefault() ?? "";
    }
}
