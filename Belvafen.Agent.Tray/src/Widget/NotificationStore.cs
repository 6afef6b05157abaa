using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belvafen.Agent.Tray.Widget;

/// <summary>
/// Reads and writes the widget's notifications file. Each item carries a
/// read flag marking what the user has actually looked at.
///
/// Callers do read-modify-write themselves.
/// </summary>
public sealed class NotificationStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _path;

    public NotificationStore(string? path = null)
    {
        _path = path ?? WidgetPaths.Notifications;
    }

    /// <summary>Returns an empty file when none exists or it cannot be read.</summary>
    public NotificationFile Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return new NotificationFile();
            }
            var file = JsonSerializer.Deserialize<NotificationFile>(File.ReadAllText(_path), Json);
            if (file == null)
            {
                return new NotificationFile();
            }
            // Drop malformed entries; newest first.
            file.Items.RemoveAll(i => i == null || string.IsNullOrWhiteSpace(i.Id));
            // Sorted newest first here, so every caller that reloads sees that order.
            file.Items.Sort((a, b) => b.CreatedAtUtc.CompareTo(a.CreatedAtUtc));
            return file;
        }
        catch
        {
            // Any read or parse failure yields an empty file, so a Save after a failed Load
            // overwrites the stored items with nothing.
            return new NotificationFile();
        }
    }

    public void Save(NotificationFile file)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(file, Json));
            // Written to a sibling temp file, then moved over the target, so a failed write leaves
            // the previous file in place.
            File.Move(tmp, _path, overwrite: true);
        }
        catch
        {
            // Notifications are non-essential; swallow.
        }
    }

    public NotificationFile MarkRead(Func<NotificationItem, bool> which)
    {
        var file = Load();
        var changed = false;
        for (var i = 0; i < file.Items.Count; i++)
        {
            // Items already read are skipped, so the predicate sees only unread items and a file
            // with nothing new to mark is not rewritten.
            if (!file.Items[i].Read && which(file.Items[i]))
            {
                // Items are replaced with a copy rather than changed in place.
                file.Items[i] = file.Items[i] with { Read = true };
                changed = true;
            }
        }
        if (changed) Save(file);
        return file;
    }

    public NotificationFile MarkChatRead() => MarkRead(i => i.IsChat);

    public NotificationFile MarkTaskRead(long taskId) =>
        MarkRead(i => i.TaskId == taskId);

    public NotificationFile MarkNoticesRead() =>
        MarkRead(i => !i.IsChat);

    /// <summary>Drop the non-chat notices outright. Chat transcript stays.</summary>
    public NotificationFile ClearNotices()
    {
        var file = Load();
        // Saves only when something was removed, so clearing with no notices leaves the file
        // untouched.
        if (file.Items.RemoveAll(i => !i.IsChat) > 0)
        {
            Save(file);
        }
        return file;
    }
}
