using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belvafen.Agent.Core.Features.Web;

/// <summary>
/// A per-tenant website block set: a version plus, per category, the domains ({@link Sites}) blocked under it.
/// </summary>
public sealed record WebBlockSet(
    string Version,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Sites)
{
    /// <summary>The operator-entered "custom" category's well-known key in <see cref="Sites"/>.</summary>
    public const string CustomKey = "custom";

    /// <summary>True when the set has a version and a category map.</summary>
    [JsonIgnore]
    public bool IsWellFormed => !string.IsNullOrEmpty(Version) && Sites != null;
}

/// <summary>
/// The persisted form of the last delivered website block set — <c>{DataDirectory}\web-block-set.json</c>.
/// Restoring it on start means blocking survives a service restart. A missing, unreadable, or malformed
/// file loads nothing.
/// </summary>
public sealed class WebBlockSetStore
{
    /// <summary>
    /// Read and written only through Volatile so a reader on another thread sees a whole set or
    /// null, never a torn reference.
    /// </summary>
    private WebBlockSet? _current;
    public WebBlockSetStore(string dataDirectory) => FilePath = System.IO.Path.Combine(dataDirectory, "web-block-set.json");

    public string FilePath { get; }

    public WebBlockSet? Current => System.Threading.Volatile.Read(ref _current);

    public WebBlockSet? Load()
    {
        WebBlockSet? set = null;
        if (System.IO.File.Exists(FilePath))
            try
            {
                var loaded = System.Text.Json.JsonSerializer.Deserialize(
                    System.IO.File.ReadAllBytes(FilePath), WebBlockSetJsonContext.Default.WebBlockSet);
                // A file that parses but lacks a version or category map is discarded like a
                // corrupt one.
                set = loaded is { IsWellFormed: true } ? loaded : null;
            }
            catch (Exception e) when (e is System.Text.Json.JsonException or System.IO.IOException or UnauthorizedAccessException)
            {
                // A corrupt/unreadable cache is treated as absent.
                set = null;
            }
        // Current is replaced on every load, so a failed load clears any set held before.
        System.Threading.Volatile.Write(ref _current, set);
        return set;
    }

    public void Save(WebBlockSet set)
    {
        // Checked before Current or the file changes, so a rejected set leaves both untouched.
        if (!set.IsWellFormed)
            throw new ArgumentException("Refusing to cache a malformed block set.", nameof(set));
        // Current is updated before the disk write, so it holds the new set even if the write then
        // throws.
        System.Threading.Volatile.Write(ref _current, set);
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
        // Atomic-ish write.
        var tmp = FilePath + ".tmp";
        System.IO.File.WriteAllBytes(tmp, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
            set, WebBlockSetJsonContext.Default.WebBlockSet));
        // The file is replaced by a move of a fully written temp file, so a crash mid-write leaves
        // the old cache or none, not half a file.
        System.IO.File.Move(tmp, FilePath, overwrite: true);
    }

    public void Delete()
    {
        // Cleared before the file goes, so a failed delete still stops the in-memory set being
        // used.
        System.Threading.Volatile.Write(ref _current, null);
        if (System.IO.File.Exists(FilePath)) System.IO.File.Delete(FilePath);
    }
}

/// <summary>
/// Source-generated JSON metadata for <see cref="WebBlockSet"/> — serialization without runtime reflection.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
[JsonSerializable(typeof(WebBlockSet))]
internal sealed partial class WebBlockSetJsonContext : JsonSerializerContext;
