using System.Text.Json;

namespace Belvafen.Agent.Core.Chat;

/// <summary>
///     Een gedeeld bestand zoals het in het databestand van <see cref="SharedFileStore" /> staat.
/// </summary>
/// <param name="Id">Het kenteken.</param>
/// <param name="Name">De bestandsnaam.</param>
/// <param name="Size">In bytes.</param>
/// <param name="ChatKey">De sleutel van het gesprek.</param>
/// <param name="CreatedAt">Wanneer het gedeeld is; na dertig dagen haalt <see cref="SharedFileStore.TakeOld" /> het weg.</param>
/// <param name="Copied">Of er een kopie van het bestand is.</param>
/// <param name="Sha256">De hash van de inhoud.</param>
/// <param name="HashSent">Of de hash al verstuurd is.</param>
/// <param name="State">De stand, <c>ok</c> als alles in orde is.</param>
/// <param name="StateSent">Of de stand al verstuurd is.</param>
/// <param name="StopAsked">Of om stoppen gevraagd is.</param>
/// <param name="UserSid">Wiens aanbod dit is; null als het niet aan een gebruiker hangt.</param>
public sealed record SharedEntry(string Id, string Name, long Size, string? LocalRef, DateTime LastWriteUtc,
    string? ChatKey, DateTimeOffset CreatedAt, bool Copied = false, string? Sha256 = null, bool HashSent = false,
    string State = "ok", bool StateSent = true, bool StopAsked = false, string? UserSid = null)
{
    /// <summary>Nog actief: stand <c>ok</c> en niet om stoppen gevraagd.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Active => State == "ok" && !StopAsked;
}

/// <summary>
///     Bewaart de lijst gedeelde bestanden als JSON-bestand in de gegevensmap;
///     zonder gegevensmap blijft de lijst alleen in het geheugen.
/// </summary>
public sealed class SharedFileStore
{
    private const string FileName = "shared-files.json";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
    private readonly string? _path;
    private readonly Lock _lock = new();
    private List<SharedEntry>? _entries;

    /// <summary>
    /// With a null directory, Save only updates memory and Load starts from an empty list.
    /// </summary>
    public SharedFileStore(string? dataDirectory) => _path = dataDirectory is null ? null : Path.Combine(dataDirectory, FileName);

    /// <summary>Alle bewaarde items.</summary>
    public IReadOnlyList<SharedEntry> All()
    {
        using var _ = _lock.EnterScope();
        // A copy is returned, so callers can iterate without holding the lock while the list
        // changes.
        return Load().ToArray();
    }

    public SharedEntry? Get(string id)
    {
        using var _ = _lock.EnterScope();
        return Load().FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Of er nog een actief item is.</summary>
    public bool AnyActive
    {
        get { using var _ = _lock.EnterScope(); return Load().Any(e => e.Active); }
    }

    /// <summary>Voegt een item toe of vervangt dat met hetzelfde kenteken; het kenteken wordt in kleine letters bewaard.</summary>
    public void Add(SharedEntry entry)
    {
        using var _ = _lock.EnterScope();
        var list = Load();
        list.RemoveAll(e => string.Equals(e.Id, entry.Id, StringComparison.OrdinalIgnoreCase));
        // Removal above is case-insensitive, so the lowercase id replaces any differently cased
        // older entry.
        list.Add(entry with { Id = entry.Id.ToLowerInvariant() });
        Save(list);
    }

    /// <summary>Past het item met <paramref name="id" /> aan via <paramref name="change" />; false als het er niet is.</summary>
    public bool Update(string id, Func<SharedEntry, SharedEntry> change)
    {
        using var _ = _lock.EnterScope();
        var list = Load();
        var i = list.FindIndex(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
        if (i < 0) return false;
        // change runs while the lock is held, so it must not call back into this store.
        list[i] = change(list[i]);
        Save(list);
        return true;
    }

    /// <summary>Verwijdert het item en geeft het terug, of null als het er niet is.</summary>
    public SharedEntry? Remove(string id)
    {
        using var _ = _lock.EnterScope();
        var list = Load();
        var entry = list.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
        if (entry is not null)
        {
            list.Remove(entry);
            Save(list);
        }

        return entry;
    }

    /// <summary>Haalt de items die ouder zijn dan dertig dagen uit de lijst en geeft ze terug.</summary>
    public IReadOnlyList<SharedEntry> TakeOld(DateTimeOffset now)
    {
        using var _ = _lock.EnterScope();
        var list = Load();
        // Strictly more than thirty days: an entry exactly thirty days old stays.
        var old = list.Where(e => now - e.CreatedAt > TimeSpan.FromDays(30)).ToList();
        if (old.Count > 0)
        {
            // old holds the same instances that are in list, so Contains matches by reference to
            // each record.
            list.RemoveAll(old.Contains);
            Save(list);
        }

        return old;
    }

    /// <summary>Leegt de lijst.</summary>
    public void Clear()
    {
        using var _ = _lock.EnterScope();
        // A new empty list is saved even when no file existed yet, so the file ends up empty.
        _entries = [];
        Save(_entries);
    }

    /// <summary>
    ///     De items met stand <c>ok</c> van deze gebruiker of zonder gebruiker, nieuwste
    ///     eerst; een item waarvoor om stoppen gevraagd is krijgt de stand <c>stopped</c>.
    /// </summary>
    public IReadOnlyList<SharedFile> Listing(string userSid) =>
    [
        ..All().Where(e => e.State == "ok" &&
                           (e.UserSid is null || string.Equals(e.UserSid, userSid, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(e => e.CreatedAt)
            .Select(e => new SharedFile(e.Id, e.Name, e.Size, e.ChatKey, e.CreatedAt, e.StopAsked ? "stopped" : e.State))
    ];

    private List<SharedEntry> Load()
    {
        // The file is read until it loads once; later calls use the cached list, so changes made to
        // the file from outside are not seen.
        if (_entries is not null) return _entries;
        _entries = [];
        try
        {
            if (_path is not null && File.Exists(_path))
                _entries = JsonSerializer.Deserialize<List<SharedEntry>>(File.ReadAllText(_path), Json)
                    ?.Where(e => e is not null && ChatFiles.IsValidId(e.Id) && !string.IsNullOrWhiteSpace(e.LocalRef))
                    .ToList() ?? [];
        }
        catch (JsonException) { _entries = []; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _entries = null; return []; }

        return _entries;
    }

    private void Save(List<SharedEntry> entries)
    {
        // Without a loaded list the file could not be read, so it is left untouched. A malformed
        // file loads as an empty list and is replaced.
        if (_entries is null) return;
        // The memory copy is updated first, so it stays current even when writing fails.
        _entries = entries;
        if (_path is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(entries, Json));
            // Writing to a temporary file and then moving it means a crash never leaves a
            // half-written data file.
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* niet opgeslagen; de lijst blijft in het geheugen */ }
    }
}
