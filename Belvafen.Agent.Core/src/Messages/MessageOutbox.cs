using System.Text.Json;
using Belvafen.Agent.Core.Backend;

namespace Belvafen.Agent.Core.Messages;

/// <summary>
/// الصمود على القرص: الردود والأوامر المعلّقة التي لم تصل بعد إلى الخادم. تبقى آمنة عبر
/// الإغلاق وانقطاع الشبكة، وتُزال من الصندوق بعد إرسالها.
/// </summary>
public sealed class MessageOutbox
{
    /// <summary>
    /// The single file that holds all items; Save writes a sibling with ".tmp" added to this name
    /// first.
    /// </summary>
    private const string FileName = "messages-outbox.json";
    /// <summary>
    /// These options are used both to read and to write the file, so both sides agree on its
    /// format.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// Paths are built inside the callbacks given to Use on every call, so this instance never
    /// caches a location.
    /// </summary>
    private readonly IWidgetFolder _folder;

    public MessageOutbox(string? directory = null) : this(new LocalWidgetFolder(directory))
    {
    }

    // يسلسل التحميل والحفظ داخل هذه النسخة.
    private readonly Lock _lock = new();

    public MessageOutbox(IWidgetFolder folder) => _folder = folder;

    /// <summary>
    /// Recomputed on each read, with the same path every other method builds.
    /// </summary>
    public string FilePath => _folder.Use(dir => Path.Combine(dir, FileName), "");

    /// <summary>
    /// Ids use the "N" Guid format: 32 hex digits with no hyphens.
    /// </summary>
    public string Append(string body) => Add(new OutboxReply(
        Guid.NewGuid().ToString("N"),
        body,
        DateTimeOffset.UtcNow,
        Kind: "reply"));

    /// <summary>
    /// The rating is kept within 1 to 10: for example 0 is stored as 1 and 15 as 10.
    /// </summary>
    public string AppendFeedback(int rating, string message) => Add(new OutboxReply(
        Guid.NewGuid().ToString("N"),
        message,
        DateTimeOffset.UtcNow,
        Kind: "feedback",
        Rating: Math.Clamp(rating, 1, 10)));

    public OutboxReply AppendIssue(MemberIssueRequest issue)
    {
        // The issue request is stored as JSON text in Body; ReadIssue turns it back into a
        // request.
        var body = JsonSerializer.Serialize(issue, BackendJsonContext.Default.MemberIssueRequest);
        var item = new OutboxReply(Guid.NewGuid().ToString("N"), body, DateTimeOffset.UtcNow, Kind: "issue");
        lock (_lock)
            return _folder.Use(dir =>
            {
                var path = Path.Combine(dir, FileName);
                var file = Load(path);
                file.Items.Add(item);
                // Returns null instead of the item when the file could not be written, including
                // when Load marked it unreadable.
                return Save(path, file) ? item : null!;
            })!;
    }

    /// <summary>البلاغات المعلّقة (الطلب مسلسلاً في الجسم).</summary>
    public IReadOnlyList<OutboxReply> PendingIssues() => All().Where(i => i.IsIssue).ToList();

    public static MemberIssueRequest? ReadIssue(OutboxReply item)
    {
        try
        {
            // Gives null for malformed JSON, for a literal "null" body, and for a missing or empty
            // Description.
            return JsonSerializer.Deserialize(item.Body, BackendJsonContext.Default.MemberIssueRequest) is { Description.Length: > 0 } r ? r : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public OutboxReply AppendTaskAction(long taskId, string action, string? note = null, long? stepId = null, bool? stepDone = null)
    {
        // A null note is stored as an empty body, and surrounding whitespace is trimmed.
        var item = new OutboxReply(Guid.NewGuid().ToString("N"),
            (note ?? "").Trim(),
            DateTimeOffset.UtcNow,
            Kind: "task_action",
            TaskId: taskId,
            Action: action,
            StepId: stepId,
            StepDone: stepId is null ? null : stepDone);
        Add(item);
        return item;
    }

    /// <summary>
    /// أمر محادثة معلّق يُحفظ محلياً ريثما يُرسل إلى الخادم.
    /// </summary>
    public OutboxReply AppendChat(string action, string chatKey, string? body = null, long? messageId = null, long? memberId = null)
    {
        // A null body becomes an empty string, and surrounding whitespace is trimmed.
        var item = new OutboxReply(Guid.NewGuid().ToString("N"),
            (body ?? "").Trim(),
            DateTimeOffset.UtcNow,
            Kind: "chat",
            ChatKey: chatKey,
            Action: action,
            MemberId: memberId,
            MessageId: messageId);
        Add(item);
        return item;
    }

    /// <summary>أوامر الشات المعلقة.</summary>
    public IReadOnlyList<OutboxReply> PendingChat() => All().Where(i => i.IsChat).ToList();

    /// <summary>طلب إجازة: أمر chat "leave" يحمل الطلب مسلسلاً في جسمه.</summary>
    public OutboxReply AppendLeave(LeaveRequest request) =>
        AppendChat("leave", "leave",
            JsonSerializer.Serialize(request, BackendJsonContext.Default.LeaveRequest));

    public static LeaveRequest? ReadLeave(OutboxReply item)
    {
        try
        {
            // Gives null for malformed JSON, for a null result, and for a missing or empty Date.
            return JsonSerializer.Deserialize(item.Body, BackendJsonContext.Default.LeaveRequest) is { Date.Length: > 0 } r ? r : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>عند حذف محادثة: تصفية أوامرها المحلية المعلقة.</summary>
    public void RemoveChat(string chatKey) => Remove(All().Where(i => i.IsChat && i.ChatKey == chatKey).Select(i => i.Id));

    /// <summary>صورة شخصية معلّقة (رفع أو مسح): بند واحد يحلّ محل سابقه.</summary>
    public OutboxReply ReplacePicture(string action, string body)
    {
        var item = new OutboxReply(Guid.NewGuid().ToString("N"), body, DateTimeOffset.UtcNow, Kind: "picture", Action: action);
        lock (_lock)
            return _folder.Use(dir =>
            {
                var path = Path.Combine(dir, FileName);
                var file = Load(path);
                // Any earlier picture item is removed before the new one is added, so after a
                // successful save at most one remains.
                file.Items.RemoveAll(i => i.IsPicture);
                file.Items.Add(item);
                return Save(path, file) ? item : null!;
            })!;
    }

    /// <summary>
    /// All is sorted by creation time, so the last match is the newest picture item.
    /// </summary>
    public OutboxReply? PendingPicture() => All().LastOrDefault(i => i.IsPicture);

    /// <summary>
    /// Ids are read under one lock and removed under another; items added in between are not
    /// touched because removal matches ids.
    /// </summary>
    public void RemovePictures() => Remove(All().Where(i => i.IsPicture).Select(i => i.Id));

    /// <summary>هل في الصندوق بنود معلّقة غير الصورة وملفات المحادثة والمرفوض؟</summary>
    public bool HasPendingOtherThanPicture => All().Any(i => !i.IsPicture && !i.IsChatFile && !i.Refused);

    /// <summary>ملفات محادثة معلّقة تُضاف بمعرّفات جديدة وبترتيبها الأصلي.</summary>
    public IReadOnlyList<OutboxReply> AppendChatFiles(IReadOnlyList<OutboxReply> files)
    {
        var now = DateTimeOffset.UtcNow;
        // Each copy gets a fresh id and a time one tick apart: the third file gets now plus 2
        // ticks. Because All sorts by this time, the input order is kept, and a refused flag on a
        // copy is cleared.
        var items = files.Select((f, i) => f with
        {
            Id = Guid.NewGuid().ToString("N"),
            Kind = "chat_file",
            CreatedAtUtc = now.AddTicks(i),
            Refused = false
        }).ToList();
        lock (_lock)
            return _folder.Use(dir =>
            {
                var path = Path.Combine(dir, FileName);
                var file = Load(path);
                file.Items.AddRange(items);
                return Save(path, file) ? items : null!;
            })!;
    }

    public IReadOnlyList<OutboxReply> PendingFiles() => All().Where(i => i.IsChatFile).ToList();

    /// <summary>يحدّث بنداً واحداً داخل الصندوق تحت نفس القفل.</summary>
    public bool Update(string id, Func<OutboxReply, OutboxReply> change)
    {
        lock (_lock)
            return _folder.Use(dir =>
            {
                var path = Path.Combine(dir, FileName);
                var file = Load(path);
                // Returns false when no item has this id, and does not write the file.
                var index = file.Items.FindIndex(i => i.Id == id);
                if (index < 0)
                    return false;
                // The callback receives the stored item, and its result replaces it in the same
                // position.
                file.Items[index] = change(file.Items[index]);
                return Save(path, file);
            });
    }

    public IReadOnlyList<OutboxReply> PendingTaskActions() => All().Where(i => i.IsTaskAction).ToList();

    public OutboxReply ReplaceTodo(DeviceTodo todo)
    {
        var body = JsonSerializer.Serialize(todo, BackendJsonContext.Default.DeviceTodo);
        var item = new OutboxReply(Guid.NewGuid().ToString("N"), body, DateTimeOffset.UtcNow,
            Kind: "todo", TodoId: todo.ClientId);
        lock (_lock)
            return _folder.Use(dir =>
            {
                var path = Path.Combine(dir, FileName);
                var file = Load(path);
                file.Items.RemoveAll(i => i.IsTodo && i.TodoId == todo.ClientId);
                file.Items.Add(item);
                return Save(path, file) ? item : null!;
            })!;
    }

    public IReadOnlyList<OutboxReply> PendingTodos() => All().Where(i => i.IsTodo).ToList();

    public static DeviceTodo? ReadTodo(OutboxReply item)
    {
        try
        {
            // Gives null for malformed JSON, for a null result, and for a missing or empty
            // ClientId.
            return JsonSerializer.Deserialize(item.Body, BackendJsonContext.Default.DeviceTodo) is { ClientId.Length: > 0 } t ? t : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void RemoveTodos() => Remove(All().Where(i => i.IsTodo).Select(i => i.Id));

    /// <summary>إزالة بند واحد بمعرّفه.</summary>
    public bool TryRemove(string id)
    {
        lock (_lock)
            return _folder.Use(dir =>
            {
                var path = Path.Combine(dir, FileName);
                var file = Load(path);
                // Returns false without writing when no item has this id.
                if (file.Items.RemoveAll(i => i.Id == id) == 0)
                    return false;
                Save(path, file);
                return true;
            });
    }

    /// <summary>
    /// Shared by Append, AppendFeedback, AppendTaskAction and AppendChat; the Save result is not
    /// passed on, and the id is returned either way.
    /// </summary>
    private string Add(OutboxReply reply)
    {
        lock (_lock)
            _folder.Use(dir =>
            {
                var path = Path.Combine(dir, FileName);
                var file = Load(path);
                file.Items.Add(reply);
                Save(path, file);
                return true;
            });
        return reply.Id;
    }

    /// <summary>
    /// Only items whose IsChatReply is true are counted; other kinds have their own Pending
    /// methods.
    /// </summary>
    public IReadOnlyList<OutboxReply> Pending() => All().Where(i => i.IsChatReply).ToList();

    /// <summary>الردود المعلّقة الصالحة للإرسال (المرفوض لا يُرسل).</summary>
    public IReadOnlyList<OutboxReply> Sendable() => Pending().Where(i => !i.Refused).ToList();

    /// <summary>تعليم ردود بأنها مرفوضة فلا تُرسل.</summary>
    public void MarkRefused(IEnumerable<string> ids) => SetRefused(ids, true);

    /// <summary>إعادة رد مرفوض إلى الإرسال.</summary>
    public void Retry(string id) => SetRefused(new[] { id }, false);

    private void SetRefused(IEnumerable<string> ids, bool refused)
    {
        // An empty id list returns before the lock, so the file is not read or written.
        var set = new HashSet<string>(ids, StringComparer.Ordinal);
        if (set.Count == 0)
            return;
        lock (_lock)
            _folder.Use(dir =>
            {
                var path = Path.Combine(dir, FileName);
                var file = Load(path);
                // Items whose ids are not in the set pass through unchanged, and ids that match no
                // item are ignored.
                file.Items = file.Items
                    .Select(i => set.Contains(i.Id) ? i with { Refused = refused } : i)
                    .ToList();
                Save(path, file);
                return true;
            });
    }

    /// <summary>التقييمات المعلّقة.</summary>
    public IReadOnlyList<OutboxReply> PendingFeedback() => All().Where(i => i.IsFeedback).ToList();

    public IReadOnlyList<OutboxReply> All()
    {
        lock (_lock)
            return _folder.Use(dir =>
            {
                var items = new List<OutboxReply>();
                // OrderBy is stable, so items with equal creation times keep the order they have
                // in the file.
                items.AddRange(Load(Path.Combine(dir, FileName)).Items.OrderBy(i => i.CreatedAtUtc));
                return (IReadOnlyList<OutboxReply>)items;
            }, Array.Empty<OutboxReply>());
    }

    public void Remove(IEnumerable<string> ids)
    {
        // Duplicate ids collapse in the set; an empty list returns before the file is read.
        var set = new HashSet<string>(ids, StringComparer.Ordinal);
        if (set.Count == 0)
            return;
        lock (_lock)
            _folder.Use(dir =>
            {
                var path = Path.Combine(dir, FileName);
                var file = Load(path);
                // The file is written only if at least one item matched.
                if (file.Items.RemoveAll(i => set.Contains(i.Id)) > 0)
                    Save(path, file);
                return true;
            });
    }

    /// <summary>
    /// A missing or malformed file loads as an empty outbox. The next save then writes only what
    /// that call holds. An unreadable file loads as an empty outbox that is never saved over it.
    /// </summary>
    private static OutboxFile Load(string path)
    {
        try
        {
            // A file holding the JSON literal null fails the pattern and loads as an empty
            // writable outbox.
            if (File.Exists(path) && JsonSerializer.Deserialize<OutboxFile>(File.ReadAllText(path), Json) is { } f)
            {
                // Null entries and entries with a blank Id are dropped, because every other method
                // finds items by Id.
                f.Items.RemoveAll(i => i is null || string.IsNullOrWhiteSpace(i.Id));
                return f;
            }
        }
        catch (JsonException)
        {
            // يُعاد التكوين في الحفظ التالي.
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An I/O or access error returns a flagged file, so Save refuses to overwrite content
            // it could not read.
            return new OutboxFile { Unreadable = true };
        }
        return new OutboxFile();
    }

    private static bool Save(string path, OutboxFile file)
    {
        // A file that could not be read is never overwritten, so a passing read error cannot erase
        // pending items.
        if (file.Unreadable) return false;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The text goes to a temporary file first and is then moved over the target with
            // overwrite on. An interrupted write then leaves the previous file in place.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(file, Json));
            File.Move(tmp, path, true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // فشل الحفظ يُبلَّغ به المستدعي.
            return false;
        }
    }

    private sealed class OutboxFile
    {
        public List<OutboxReply> Items { get; set; } = new();

        /// <summary>
        /// The flag exists only in memory and is never written to disk.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool Unreadable { get; init; }
    }
}
