using System.Text.Json;
using System.Text.Json.Serialization;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Chat;

namespace Belvafen.Agent.Core.Messages;

/// <summary>
/// One item in the widget's notification file; <see cref="CreatedAtUtc"/> is in UTC.
/// </summary>
/// <param name="Sender">Who wrote it, such as "owner" or "member".</param>
/// <param name="Kind">
/// <see cref="NotificationWriter.ChatKind"/> for conversation, <see cref="NotificationWriter.NoticeKind"/>
/// for notices.
/// </param>
/// <param name="TaskId">The task a notice is about, if any.</param>
internal sealed record WidgetNotification(
    string Id,
    DateTimeOffset CreatedAtUtc,
    string Severity,
    string Title,
    string Body,
    bool Read,
    string Sender = "owner",
    string? Kind = null,
    long? TaskId = null,
    bool ReadByOwner = false,
    ChatFile? File = null);

/// <summary>
/// The whole file: a flat list of items, newest first.
/// </summary>
internal sealed class WidgetNotificationFile
{
    public List<WidgetNotification> Items { get; set; } = [];
}

/// <summary>
/// Writes backend messages to the widget folder as <c>notifications.json</c>, the channel
/// between this service and the Belvafen widget.
///
/// Merge-preserving: the widget can mark an item read before the next sync, and overwriting
/// read state from a stale parent list would re-ring the bell. Items are keyed by Id; an
/// existing key keeps the device's own read flag.
/// </summary>
public sealed class NotificationWriter
{
    /// <summary>Conversation messages.</summary>
    public const string ChatKind = "chat";

    /// <summary>Plan and alert notices.</summary>
    public const string NoticeKind = "notice";

    private const int MaxItems = 100;
    private const string FileName = "notifications.json";
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly IWidgetFolder _folder;

    public NotificationWriter(string? directory = null)
        : this(new LocalWidgetFolder(directory)) { }

    public NotificationWriter(IWidgetFolder folder)
    {
        _folder = folder;
    }

    public string FilePath => _folder.Use(dir => Path.Combine(dir, FileName), "");

    /// <summary>True when there is a user to deliver to.</summary>
    public bool HasSignedInUser => _folder.Use(_ => true, false);

    /// <summary>Delivers backend conversation to the widget.</summary>
    public int MergeChat(IReadOnlyList<AgentMessage> messages) => Merge(messages, ChatKind);

    /// <summary>Delivers system notices.</summary>
    public int AddNotices(IReadOnlyList<AgentMessage> notices) => Merge(notices, NoticeKind);

    private int Merge(IReadOnlyList<AgentMessage> messages, string kind)
    {
        if (messages.Count == 0) return 0;
        return _folder.Use(dir => MergeInto(Path.Combine(dir, FileName), messages, kind), 0);
    }

    private static int MergeInto(string path, IReadOnlyList<AgentMessage> messages, string kind)
    {
        if (!TryLoad(path, out var file)) return 0;
        // Ids already in the file; an incoming id found here is never re-added, so the device's
        // Read flag on it is kept.
        var known = new HashSet<string>(file.Items.Select(i => i.Id), StringComparer.Ordinal);
        var seenByOwner = messages.Where(m => m.ReadByOwner)
            .Select(m => m.Id.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .ToHashSet(StringComparer.Ordinal);
        // When the batch holds one id more than once, the last attachment given for it wins.
        var filesById = messages.Where(m => m.File is not null)
            .GroupBy(m => m.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Last().File!, StringComparer.Ordinal);
        var changed = false;

        // What the owner has read, as the backend reports it: take it, but never the other
        // direction — a stale read here must not undo it.
        for (var i = 0; i < file.Items.Count; i++)
        {
            // Owner read state only goes from false to true; a message missing from seenByOwner
            // never clears it.
            if (!file.Items[i].ReadByOwner && seenByOwner.Contains(file.Items[i].Id))
            {
                file.Items[i] = file.Items[i] with { ReadByOwner = true };
                changed = true;
            }
            // A changed attachment replaces the stored one.
            if (filesById.TryGetValue(file.Items[i].Id, out var incoming) && incoming != file.Items[i].File)
            {
                file.Items[i] = file.Items[i] with { File = incoming };
                changed = true;
            }
        }

        var added = 0;
        foreach (var m in messages)
        {
            var id = m.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Also drops a duplicate id within the same batch after its first occurrence.
            if (!known.Add(id)) continue;

            var fromMember = string.Equals(m.Sender, "member", StringComparison.OrdinalIgnoreCase);
            file.Items.Add(new WidgetNotification(
                Id: id,
                CreatedAtUtc: m.CreatedAt,
                Severity: m.Severity,
                Title: m.Title,
                Body: m.Body,
                Read: fromMember,
                Sender: m.Sender,
                Kind: kind,
                TaskId: m.Task is { Id: > 0 } t ? t.Id : null,
                ReadByOwner: m.ReadByOwner,
                File: m.File));
            added++;
        }

        if (added > 0)
        {
            // Trims to the 100 newest by creation time; older items, read or not, leave the file.
            file.Items = file.Items
                .OrderByDescending(i => i.CreatedAtUtc)
                .Take(MaxItems)
                .ToList();
            Save(path, file);
        }
        else if (changed)
        {
            Save(path, file);
        }

        return added;
    }

    /// <summary>
    /// True when every message id is marked read on the device — chat or notice. Lets the agent
    /// tell the backend to mark them read without marking ids the widget never shows, such as an
    /// owner reply.
    /// </summary>
    public bool AllReadLocally(IEnumerable<long> messageIds)
    {
        return _folder.Use(dir =>
        {
            var read = Load(Path.Combine(dir, FileName)).Items
                .Where(i => i.Read)
                .Select(i => i.Id)
                .ToHashSet(StringComparer.Ordinal);
            // Ids are compared as invariant-culture strings, matching how MergeInto stores them.
            // An empty id list returns true.
            return messageIds.All(id => read.Contains(id.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }, false);
    }

    private static WidgetNotificationFile Load(string path)
    {
        TryLoad(path, out var file);
        return file;
    }

    private static bool TryLoad(string path, out WidgetNotificationFile file)
    {
        file = new();
        try
        {
            // A missing or malformed file yields an empty list, so a later save replaces it
            // instead of failing the sync. An unreadable file yields an empty list and false.
            if (File.Exists(path))
                file = JsonSerializer.Deserialize<WidgetNotificationFile>(File.ReadAllText(path), Json) ?? new();
        }
        catch (JsonException) { }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        return true;
    }

    private static void Save(string path, WidgetNotificationFile file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writes to a temporary file, then moves it over the target, so the widget never reads a
        // half-written file.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(file, Json));
        File.Move(tmp, path, overwrite: true);
    }
}
