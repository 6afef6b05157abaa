using System.Globalization;
using System.Text.Json;

namespace Belvafen.Agent.Core.Chat;

/// <summary>
/// One chat notification: its id, the key of the chat it belongs to, the
/// action that raised it, a text and the time it happened.
/// </summary>
public sealed record ChatNotice(
    string Id,
    string Key = "",
    string Action = "",
    string Text = "",
    DateTimeOffset At = default);

/// <summary>
/// Key helpers for <see cref="ChatNotice.Key"/>. A key is
/// <c>conv:&lt;id&gt;</c>, <c>task:&lt;id&gt;</c> or <c>direct:&lt;memberId&gt;</c>.
/// They are transport keys, never shown to a person, so they are always
/// written with the invariant culture.
/// </summary>
public static class ChatKeys
{
    public static string Conversation(long id) =>
        "conv:" + id.ToString(CultureInfo.InvariantCulture);

    public static string Task(long id) =>
        "task:" + id.ToString(CultureInfo.InvariantCulture);

    public static string Direct(long memberId) =>
        "direct:" + memberId.ToString(CultureInfo.InvariantCulture);

    /// <summary>The kind and id parts of a valid key; null for a malformed value.</summary>
    public static (string Kind, long Id)? Parse(string? key)
    {
        // The first colon splits the key, so a key with no colon, or one that starts with a colon,
        // gives a negative or zero index and is rejected. For example, "conv:1:2" fails because
        // the id part "1:2" does not parse.
        var colon = key?.IndexOf(':') ?? -1;
        if (key is null || colon <= 0) return null;
        var kind = key[..colon];
        if (kind != "conv" && kind != "task" && kind != "direct") return null;
        // NumberStyles.None rejects signs, spaces and separators, so "conv:+5" and "conv: 5" are
        // malformed. Ids too large for a long also fail here, and zero is refused, so "conv:0"
        // returns null.
        if (!long.TryParse(key[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var id)
            || id <= 0) return null;
        return (kind, id);
    }
}

/// <summary>
/// Lenient mapping of the Belvafen chat API onto the DTOs: unknown fields are
/// ignored, missing ones default, and items that do not form a valid value are
/// skipped rather than failing a whole page.
/// </summary>
public static class ChatJson
{
    /// <summary>
    /// Parses a conversation list in either shape: a wrapped or bare array, or
    /// the legacy <c>{groups:[...], directs:[...]}</c> halves.
    /// </summary>
    public static IReadOnlyList<TeamConversation> Conversations(string json) =>
        Items(json, "results", "conversations", "chats", "items")
            .Select(Conversation)
            .OfType<TeamConversation>()
            .ToList();

    /// <summary>
    /// Messages in chronological order regardless of response order.
    /// </summary>
    public static IReadOnlyList<TeamMessage> Messages(string json) =>
        Items(json, "results", "messages", "items")
            .Select(Message)
            .OfType<TeamMessage>()
            .OrderBy(m => m.At)
            .ThenBy(m => m.Id)
            .ToList();

    /// <summary>A person list, <c>{people:[...]}</c> or a bare array.</summary>
    public static IReadOnlyList<TeamMember> People(string json) =>
        Items(json, "results", "people", "members", "items")
            .Select(Member)
            .OfType<TeamMember>()
            .ToList();

    /// <summary>
    /// A created or opened conversation, from either the bare object or the
    /// <c>{conversation:{...}}</c> envelope.
    /// </summary>
    public static TeamConversation? ConversationReply(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // When a "conversation" property exists it is always used, even if it is not an
            // object. In that case the result is null and the root is not tried.
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("conversation", out var inner)
                ? Conversation(inner)
                : Conversation(root);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The item list inside a response, whichever wrapper the endpoint uses.</summary>
    private static List<JsonElement> Items(string json, params string[] wrappers)
    {
        try
        {
            // Every element is cloned before it leaves this method, because the document is
            // disposed on return and uncloned elements would no longer be readable.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                // The first wrapper, in the order given, that holds an array wins. A wrapper name
                // holding a non-array is passed over.
                foreach (var name in wrappers)
                {
                    if (root.TryGetProperty(name, out var list) && list.ValueKind == JsonValueKind.Array)
                    { root = list; break; }
                }
                // The legacy conversation list: groups + directs.
                if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("groups", out var groups))
                {
                    var items = groups.ValueKind == JsonValueKind.Array
                        ? groups.EnumerateArray().Select(e => e.Clone()).ToList()
                        : new List<JsonElement>();
                    if (root.TryGetProperty("directs", out var directs) && directs.ValueKind == JsonValueKind.Array)
                        items.AddRange(directs.EnumerateArray().Select(e => e.Clone()));
                    return items;
                }
            }
            // A root that is neither an array nor a recognised wrapper, such as a scalar or an
            // unknown object, gives an empty list rather than an error.
            return root.ValueKind == JsonValueKind.Array
                ? root.EnumerateArray().Select(e => e.Clone()).ToList()
                : new List<JsonElement>();
        }
        catch (JsonException) { return new List<JsonElement>(); }
    }

    public static TeamConversation? Conversation(JsonElement e)
    {
        // An item without a readable id is dropped, so one bad entry skips only itself and not the
        // whole page.
        if (e.ValueKind != JsonValueKind.Object || Long(e, "id") is not { } id) return null;

        // Participants: member objects first, else ids only.
        var members = new List<TeamMember>();
        if (e.TryGetProperty("members", out var ms) && ms.ValueKind == JsonValueKind.Array)
        {
            members.AddRange(ms.EnumerateArray().Select(Member).OfType<TeamMember>());
        }
        else if (e.TryGetProperty("member_ids", out var ids) && ids.ValueKind == JsonValueKind.Array)
        {
            // Ids that are not integers, or not integer strings, are skipped, and the member name
            // is left empty.
            members.AddRange(ids.EnumerateArray().Select(x => LongOf(x)).OfType<long>()
                .Select(x => new TeamMember(x, "")));
        }

        // Any kind other than "direct" is stored as "group", but the lowercased raw value still
        // decides the direct-only fallbacks below.
        var kind = (Text(e, "kind") ?? Text(e, "type") ?? "group").ToLowerInvariant();
        // The other party of a direct conversation: a full member object under
        // one of several names, a bare <c>with_member_id</c>/<c>member_id</c>,
        // or - when neither is present - the one member the conversation names.
        TeamMember? with = null;
        foreach (var name in new[] { "with", "other", "member", "peer" })
            if (e.TryGetProperty(name, out var w) && Member(w) is { } wm) { with = wm; break; }
        long? withId = with?.MemberId ?? Long(e, "with_member_id") ?? Long(e, "member_id");
        // The single-member fallback applies only to direct conversations that name exactly one
        // member.
        if (kind == "direct" && withId is null && members.Count == 1) withId = members[0].MemberId;
        // The other party is appended only if no member already has that id, so it is never listed
        // twice.
        if (with is not null && members.All(m => m.MemberId != with.MemberId)) members.Add(with);

        // The wrapper's last line, when it carries one - see LastLine.
        TeamMessage? last = null;
        foreach (var name in new[] { "last_message", "last" })
            if (e.TryGetProperty(name, out var lm) && lm.ValueKind == JsonValueKind.Object)
            { last = Message(lm) ?? LastLine(lm); break; }

        var title = Text(e, "name") ?? Text(e, "title") ?? with?.Name ?? "";
        if (kind == "direct" && title.Length == 0 && with is not null) title = with.Name;
        // Read-only when the server says so, else when the conversation was
        // left; a conversation that forbids posting and is no announcement
        // channel is read-only too.
        bool readOnly = Bool(e, "read_only")
            ?? (Text(e, "left_at") is { Length: > 0 } || (Bool(e, "left") ?? false));
        // This runs after the line above, so can_post false makes the conversation read-only even
        // when read_only is false. A missing can_post never does.
        if ((Bool(e, "can_post") == false && Bool(e, "announce") != true)) readOnly = true;

        return new TeamConversation(
            Id: id,
            Kind: kind == "direct" ? "direct" : "group",
            Name: title,
            Icon: Text(e, "icon"),
            Announce: Bool(e, "announce") == true,
            Members: members,
            WithMemberId: withId,
            Unread: Int(e, "unread") ?? Int(e, "unread_count") ?? 0,
            Last: last,
            LastAt: Time(e, "last_message_at") ?? (last?.At is { } at && at != default ? at : null),
            Muted: Bool(e, "muted") == true,
            Pinned: Bool(e, "pinned") == true,
            ReadOnly: readOnly);
    }

    /// <summary>A wrapper's flat last-line snippet (author fields + <c>text</c> or <c>body</c>).</summary>
    private static TeamMessage? LastLine(JsonElement e)
    {
        if ((Text(e, "text") ?? Text(e, "body")) is not { } text) return null;
        var (sender, memberId, name) = By(e);
        return new TeamMessage(
            Id: 0,
            ByKind: sender,
            ByMemberId: memberId,
            ByName: name,
            Body: text,
            TaskId: Long(e, "task_id"),
            At: Time(e, "at") ?? Time(e, "created_at") ?? default,
            Mine: Bool(e, "mine"),
            File: e.TryGetProperty("file", out var fp) ? ChatFiles.FromJson(fp) : null);
    }

    /// <summary>A message as JSON: ISO-8601 timestamps, <c>edited</c>/<c>deleted</c> flags.</summary>
    public static TeamMessage? Message(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object || Long(e, "id") is not { } id) return null;

        // Author: a tagged object, a bare string plus sibling member/name
        // fields, or flat sender fields.
        var (sender, memberId, name) = By(e);

        long? replyId = null; string? replyName = null, replyText = null;
        if (e.TryGetProperty("reply_to", out var r))
        {
            if (r.ValueKind == JsonValueKind.Object)
            {
                replyId = Long(r, "id");
                var (_, _, rn) = By(r);
                replyName = rn is { Length: > 0 } ? rn : null;
                replyText = Text(r, "body") ?? Text(r, "text");
            }
            else replyId = LongOf(r);
        }

        int readBy = 0; List<string>? readNames = null;
        if (e.TryGetProperty("seen_by", out var rb))
        {
            if (rb.ValueKind == JsonValueKind.Array)
            {
                // The count covers every entry, including entries with no readable name, so SeenBy
                // can exceed the number of SeenNames.
                readBy = rb.GetArrayLength();
                readNames = rb.EnumerateArray().Select(x =>
                    x.ValueKind == JsonValueKind.String ? x.GetString()
                    : x.ValueKind == JsonValueKind.Object ? Text(x, "name") : null)
                    .OfType<string>().ToList();
            }
            else readBy = (int)Math.Clamp(LongOf(rb) ?? 0, 0, 10_000);
        }
        long? taskId = Long(e, "task_id");
        // A top-level task_id takes precedence over a nested task object.
        if (taskId is null && e.TryGetProperty("task", out var task) && task.ValueKind == JsonValueKind.Object)
            taskId = Long(task, "id");
        return new TeamMessage(
            Id: id,
            ByKind: sender,
            ByMemberId: memberId,
            ByName: name,
            Body: Text(e, "body") ?? Text(e, "text") ?? "",
            ReplyToId: replyId,
            ReplyToBy: replyName,
            ReplyToBody: replyText,
            TaskId: taskId,
            System: Bool(e, "system") ?? false,
            Edited: Bool(e, "edited") ?? Text(e, "edited_at") is { Length: > 0 },
            Deleted: Bool(e, "deleted") ?? Text(e, "deleted_at") is { Length: > 0 },
            At: Time(e, "at") ?? Time(e, "created_at") ?? default,
            SeenBy: readBy,
            SeenNames: readNames,
            Mine: Bool(e, "mine") ?? Bool(e, "is_mine"),
            File: e.TryGetProperty("file", out var fp) ? ChatFiles.FromJson(fp) : null);
    }

    /// <summary>Author fields of either vocabulary: a tagged object, a bare string with sibling fields, or flat sender fields.</summary>
    private static (string? Sender, long? MemberId, string Name) By(JsonElement e)
    {
        if (e.TryGetProperty("by", out var by))
        {
            if (by.ValueKind == JsonValueKind.Object)
            {
                // The tag is only lowercased, not checked, so any kind value is passed through.
                var kind = (Text(by, "kind") ?? "member").ToLowerInvariant();
                return (kind, Long(by, "member_id") ?? Long(by, "id"), Text(by, "name") ?? "");
            }
            if (by.ValueKind == JsonValueKind.String)
            {
                var s = by.GetString() ?? "";
                // A bare string other than "owner" or "member" is taken to be the author's display
                // name, and the sender counts as a member.
                if (s != "owner" && s != "member")
                    return ("member", Long(e, "member_id"), s); // legacy bare display name
                return (s, Long(e, "member_id"), Text(e, "sender_name") ?? "");
            }
        }
        // Any sender value other than "owner", in any case, maps to "member".
        var sender = (Text(e, "sender") ?? "member").ToLowerInvariant() == "owner" ? "owner" : "member";
        return (sender,
                Long(e, "sender_member_id") ?? Long(e, "member_id"),
                Text(e, "sender_name") ?? Text(e, "name") ?? "");
    }

    /// <summary>A person row; the status falls back to "Online" when only an online flag is set.</summary>
    public static TeamMember? Member(JsonElement e)
    {
        // member_id takes precedence over id. A row with neither is skipped.
        if (e.ValueKind != JsonValueKind.Object
            || (Long(e, "member_id") ?? Long(e, "id")) is not { } id) return null;
        // An online flag of false, or no flag at all, leaves the status null. Only true yields
        // "Online".
        var status = Text(e, "status") ?? (Bool(e, "online") is { } on ? (on ? "Online" : null) : null);
        return new TeamMember(id, Text(e, "name") ?? Text(e, "full_name") ?? "", Text(e, "role"), status);
    }

    internal static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    internal static long? Long(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) ? LongOf(v) : null;

    /// <summary>
    /// Fractional or out-of-range numbers give null. Numeric strings may carry a sign and
    /// surrounding spaces, for example " -7" gives -7.
    /// </summary>
    private static long? LongOf(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.Number when v.TryGetInt64(out var x) => x,
        JsonValueKind.String when long.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var x) => x,
        _ => null,
    };

    /// <summary>
    /// Counts are clamped to 0..1 000 000, so a negative unread value reads as 0.
    /// </summary>
    private static int? Int(JsonElement e, string name) =>
        Long(e, name) is { } v ? (int)Math.Clamp(v, 0, 1_000_000) : null;

    /// <summary>
    /// Only JSON true and false count. Strings like "true" and numbers read as absent.
    /// </summary>
    internal static bool? Bool(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) ? v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        } : null;

    /// <summary>
    /// Only string timestamps are read. Numeric epoch values and unparseable strings give null.
    /// </summary>
    internal static DateTimeOffset? Time(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
        && v.TryGetDateTimeOffset(out var d) ? d : null;
}
