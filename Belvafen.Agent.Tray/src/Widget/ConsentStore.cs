namespace Belvafen.Agent.Tray.Widget;

using System.Text.Json;
using Belvafen.Agent.Core.Work;

/// <summary>
/// Durable local store for the employee's observation/chat consent decision, keyed by
/// notice version. Reads go through the shared <see cref="ConsentReader"/>.
/// </summary>
public sealed class ConsentStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _directory;

    public ConsentStore(string? directory = null) => _directory = directory ?? WidgetPaths.Directory;

    private string FilePath => Path.Combine(_directory, "consent.json");

    public ConsentRecord Load() => new ConsentReader(_directory).Read();

    public ConsentState State(string noticeVersion) => ConsentNotice.StateOf(Load(), noticeVersion);

    /// <summary>Employee accepted the observation notice for a version.</summary>
    public void Accept(string version, DateTimeOffset now)
        => Write(new ConsentFile(version, now, "given", now));

    /// <summary>Employee declined; the decision is stored durably.</summary>
    public void Decline(string version, DateTimeOffset now)
        => Write(new ConsentFile(version, null, "declined", now));

    /// <summary>Drops the local record.</summary>
    public void Clear()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
    }

    private void Write(ConsentFile file)
    {
        try
        {
            Directory.CreateDirectory(_directory);
            // Writing to a temp file and then moving it over the target means readers never see a
            // half-written consent file.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(file, Json));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch { }
    }

    private sealed record ConsentFile(string Version, DateTimeOffset? AcceptedAt, string State, DateTimeOffset DecidedAt);
}
