using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belvafen.Agent.Core.Identity;

/// <summary>What the backend gave this PC at enrollment: its id and the token it signs requests with.</summary>
public sealed record DeviceIdentity(long DeviceId, string DeviceToken);

/// <summary>Why this PC has no identity any more: the company that removed it, and when.</summary>
public sealed record RemovalRecord(string? CompanyName, DateTimeOffset At);

/// <summary>The device identity, kept as identity.json in the data directory.</summary>
public sealed class IdentityStore(string dataDirectory)
{
    private readonly JsonFile<DeviceIdentity> _file = new(Path.Combine(dataDirectory, "identity.json"), IdentityJsonContext.Default.DeviceIdentity);

    /// <returns>The saved identity, or null if none is saved or the file is unreadable.</returns>
    public DeviceIdentity? Load() => _file.Load() is { DeviceId: > 0, DeviceToken.Length: > 0 } identity ? identity : null;

    public void Save(DeviceIdentity identity) => _file.Save(identity);

    public void Delete() => _file.Delete();
}

/// <summary>The mark a removed PC keeps (removed.json); it is read only while there is no identity.</summary>
public sealed class RemovalMarker(string dataDirectory)
{
    private readonly JsonFile<RemovalRecord> _file = new(Path.Combine(dataDirectory, "removed.json"), IdentityJsonContext.Default.RemovalRecord);

    public RemovalRecord? Load() => _file.Load();

    public void Save(RemovalRecord record) => _file.Save(record);
}

/// <summary>One small JSON file, replaced whole through a temporary file so a crash never leaves half of it.</summary>
internal sealed class JsonFile<T>(string path, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type) where T : class
{
    public T? Load()
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize(File.ReadAllBytes(path), type) : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Save(T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(value, type));
        File.Move(tmp, path, overwrite: true);
    }

    public void Delete()
    {
        if (File.Exists(path)) File.Delete(path);
    }
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
[JsonSerializable(typeof(DeviceIdentity))]
[JsonSerializable(typeof(RemovalRecord))]
internal sealed partial class IdentityJsonContext : JsonSerializerContext;
