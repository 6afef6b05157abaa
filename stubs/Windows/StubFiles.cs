// Stand-in helper for the Windows surfaces below: reads the files a try writes into the stub folder (Agent:Stubs:Folder).
namespace Belvafen.Stub.Windows;

/// <summary>Reads the stub folder's files; a missing or unreadable file reads as empty.</summary>
internal static class StubFiles
{
    /// <summary>The first non-blank line of <paramref name="name"/> under <paramref name="folder"/>, trimmed, or "".</summary>
    public static string FirstLine(string folder, string name) => Lines(folder, name).FirstOrDefault() ?? "";

    /// <summary>The non-blank lines of the file, trimmed.</summary>
    public static IReadOnlyList<string> Lines(string folder, string name)
    {
        try
        {
            var path = Path.Combine(folder, name);
            return File.Exists(path)
                ? [.. File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0)]
                : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>A '|'-separated field, null when absent or blank.</summary>
    public static string? Field(string[] fields, int index) =>
        index < fields.Length && fields[index].Trim() is { Length: > 0 } value ? value : null;
}
