using System.Text.Json;

namespace Belvafen.Agent.Core.Features.RemoteSoftware;

/// <summary>
/// The baseline as a JSON file beside the agent's database.
/// </summary>
/// <remarks>
/// <para><b>A missing file and a damaged one mean the same thing</b>: "nothing captured
/// yet", so the caller seeds a fresh baseline and reports nothing. Reading either as an
/// empty baseline would report every installed program as new.</para>
///
/// <para>Writes that fail (disk full, ACL) are swallowed here.</para>
/// </remarks>
public sealed class FileInstallBaseline : IInstallBaseline
{
    private readonly string _path;
    private readonly Lock _lock = new();

    public FileInstallBaseline(string dataDirectory)
    {
        // Creates the directory up front, so Save does not fail on a directory that does not exist
        // yet.
        Directory.CreateDirectory(dataDirectory);
        _path = Path.Combine(dataDirectory, "remote-software-baseline.json");
    }

    /// <summary>Where the baseline lives — for the install log line.</summary>
    public string FilePath => _path;

    public IReadOnlySet<string>? Load()
    {
        lock (_lock)
        {
            if (!File.Exists(_path))
            {
                // null means "no baseline", which makes the caller seed one instead of reporting
                // everything.
                return null;
            }

            try
            {
                var json = File.ReadAllText(_path);
                var keys = JsonSerializer.Deserialize<string[]>(json);
                return keys is null
                    ? new HashSet<string>()
                    : new HashSet<string>(keys, StringComparer.Ordinal);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
                // Unreadable or corrupt — see the type remark: treat as "not captured",
                // never as an empty baseline that would re-report the whole machine.
                return null;
            }
        }
    }

    public void Save(IReadOnlySet<string> keys)
    {
        lock (_lock)
        {
            try
            {
                // Sorted, so the file diffs sensibly and two runs write byte-identical
                // content when nothing changed.
                var json = JsonSerializer.Serialize(keys.OrderBy(k => k, StringComparer.Ordinal).ToArray());
                // Overwrites the file in place. A crash in the middle of the write leaves a
                // damaged file, which Load reads as "not captured", so the baseline is seeded
                // again.
                File.WriteAllText(_path, json);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Best effort: a later save writes the whole set again.
            }
        }
    }
}
