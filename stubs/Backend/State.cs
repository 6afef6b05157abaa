// Stand-in for the Belvafen agent's backend: the in-memory state, seeded from seed.json, and the snake_case shapes the agent reads.
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace Belvafen.Stub.Backend;

sealed class Device
{
    public long Id, Member;
    public string Token = "", Machine = "", Host = "", Ticket = "";
    public bool Removed, UsbRestore;
    public string? Consent;
    public JsonNode? Beat;
    public DateTimeOffset? BeatAt, WaitAt;
    public int Waiting;
    public readonly Channel<Job> Jobs = Channel.CreateUnbounded<Job>();
}

sealed class FileRec
{
    public required JsonObject Info;
    public Device? Owner;
    public long Member;
    public byte[]? Bytes, Thumb;
    public string ChatKey = "", LocalRef = "";
    public string? ChatName;
    public string Id => H.S(Info, "id")!;
    public long Size => H.L(Info, "size") ?? 0;
    public string State => H.S(Info, "state") ?? "ok";
}

sealed class Job
{
    public required string Id, FileId;
    public required long Offset;
    public required Device Dev;
    public readonly TaskCompletionSource<Stream> Body = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public readonly TaskCompletionSource<bool> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

/// <summary>Small JSON helpers: read a field whatever its JSON kind, write a body with a status.</summary>
static class H
{
    static readonly JsonSerializerOptions Out = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static IResult J(JsonNode? n, int code = 200) =>
        Results.Text(n?.ToJsonString(Out) ?? "null", "application/json; charset=utf-8", null, code);
    public static IResult Field(string field, string msg) => J(new JsonObject { [field] = new JsonArray(msg) }, 400);
    public static IResult Detail(int code, string msg) => J(new JsonObject { ["detail"] = msg }, code);
    public static JsonArray Arr(IEnumerable<JsonNode?> xs) => new(xs.ToArray());
    public static string Now() => DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz");
    public static string Token() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(20));

    static JsonValue? V(JsonNode? n, string k) => n is JsonObject o && o.TryGetPropertyValue(k, out var v) ? v as JsonValue : null;
    public static string? S(JsonNode? n, string k) => V(n, k) is { } v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
    public static bool? B(JsonNode? n, string k) => V(n, k)?.GetValueKind() switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null };
    public static long? L(JsonNode? n, string k) => V(n, k) is { } v
        && long.TryParse(v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString(), out var l) ? l : null;
    public static DateTimeOffset? T(JsonNode? n, string k) => DateTimeOffset.TryParse(S(n, k), out var t) ? t : null;
    public static List<JsonObject> Objs(JsonNode? n) => (n as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
}

static class Db
{
    public static readonly object Gate = new();
    public static string Base = "http://127.0.0.1:5080/";
    public static JsonObject Company = new(), Policy = new(), Blocklist = new(), WorkRules = new(), ChatFiles = new();
    public static JsonObject? Zingle, UpdateSeed, Update;
    public static List<JsonObject> Members = [], Messages = [], Tasks = [], Leave = [], Conversations = [];
    public static readonly List<Device> Devices = [];
    public static readonly Dictionary<long, List<JsonObject>> ConvMsgs = [], TaskChat = [];
    public static readonly Dictionary<long, Dictionary<string, JsonObject>> Todos = [];
    public static readonly Dictionary<(long Conv, long Member), JsonObject> Prefs = [];
    public static readonly Dictionary<long, JsonNode?> Pictures = [];
    public static readonly Dictionary<string, byte[]> Blobs = [];
    public static readonly Dictionary<string, FileRec> Files = [];
    public static readonly Dictionary<string, (string File, DateTimeOffset Until)> FetchTickets = [];
    public static readonly Dictionary<string, Job> Jobs = [];
    public static readonly Dictionary<string, List<JsonNode>> Posted = [];
    public static readonly HashSet<string> EventIds = [];
    public static int Beat = 30;
    static long _next = 5000, _device = 1000;
    public static long NextId() => Interlocked.Increment(ref _next);
    public static long NextDevice() => Interlocked.Increment(ref _device);

    public static void Load(string dir)
    {
        var root = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "seed.json")))!.AsObject();
        Resolve(root);
        Company = root["company"]!.AsObject();
        Beat = (int)(H.L(root, "next_heartbeat_seconds") ?? 30);
        Policy = root["policy"]!.AsObject();
        Blocklist = root["blocklist"]!.AsObject();
        WorkRules = root["work_rules"] as JsonObject ?? new();
        ChatFiles = root["chat_files"] as JsonObject ?? new();
        Zingle = root["zingle"] as JsonObject;
        UpdateSeed = root["update"] as JsonObject;
        foreach (var f in new[] { "zingle-still.png", "zingle-animated.gif", "picture.jpg" })
            Blobs[(f.StartsWith("zingle") ? "zingle/" : "pictures/") + f] = File.ReadAllBytes(Path.Combine(dir, "files", f));
        Members = H.Objs(root["members"]);
        foreach (var m in Members)
        {
            var p = m["picture"]?.DeepClone();
            if (H.S(p, "file") is { } file) p = Photo("files/pictures/" + file);
            Pictures[H.L(m, "id")!.Value] = p;
            m.Remove("picture");
        }
        Messages = H.Objs(root["messages"]);
        Leave = H.Objs(root["leave"]);
        Tasks = H.Objs(root["tasks"]);
        foreach (var t in Tasks)
        {
            t["member_name"] = Name(H.L(t, "member") ?? 0);
            foreach (var p in H.Objs(t["people"])) p["name"] = Name(H.L(p, "member_id") ?? 0);
            TaskChat[H.L(t, "id")!.Value] = H.Objs(t["chat_messages"]).Select(m => Said(m, H.L(t, "id"))).ToList();
            t.Remove("chat_messages");
        }
        foreach (var t in H.Objs(root["todos"]))
        {
            var member = H.L(t, "member") ?? 0;
            t.Remove("member");
            TodosOf(member)[H.S(t, "client_id")!] = t;
        }
        Conversations = H.Objs(root["conversations"]);
        foreach (var c in Conversations)
        {
            ConvMsgs[H.L(c, "id")!.Value] = H.Objs(c["messages"]).Select(m => Said(m, null)).ToList();
            c.Remove("messages");
        }
    }

    /// <summary>A seeded line names its author by "from" (a member id, 0 for the owner); it gets the "by" the agent reads.</summary>
    static JsonObject Said(JsonObject m, long? taskId)
    {
        m["by"] = By(H.L(m, "from") ?? 0);
        m.Remove("from");
        if (taskId is not null) m["task_id"] = taskId;
        return m;
    }

    static readonly Regex Rel = new(@"^(now|today)(?:([+-]\d+)([mhd])?)?$");

    /// <summary>Seed times are relative ("now-90m", "today+14") so the seed never goes stale.</summary>
    static void Resolve(JsonNode? n)
    {
        if (n is JsonObject o)
            foreach (var k in o.Select(p => p.Key).ToList()) { if (When(o[k]) is { } v) o[k] = v; else Resolve(o[k]); }
        else if (n is JsonArray a)
            for (var i = 0; i < a.Count; i++) { if (When(a[i]) is { } v) a[i] = v; else Resolve(a[i]); }
    }

    static JsonNode? When(JsonNode? n)
    {
        if (n is not JsonValue v || v.GetValueKind() != JsonValueKind.String) return null;
        var m = Rel.Match(v.GetValue<string>());
        if (!m.Success) return null;
        var k = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
        if (m.Groups[1].Value == "today") return DateTime.Today.AddDays(k).ToString("yyyy-MM-dd");
        var now = DateTimeOffset.Now;
        return (m.Groups[3].Value switch { "m" => now.AddMinutes(k), "h" => now.AddHours(k), _ => now.AddDays(k) })
            .ToString("yyyy-MM-ddTHH:mm:ss.fffzzz");
    }

    public static void Keep(string kind, JsonNode n)
    {
        if (!Posted.TryGetValue(kind, out var list)) Posted[kind] = list = [];
        list.Add(n);
        if (list.Count > 500) list.RemoveRange(0, list.Count - 500);
    }

    public static JsonObject Photo(string path) => new() { ["kind"] = "photo", ["url"] = Base + path, ["updated_at"] = H.Now() };
    public static JsonObject? Member(long id) => Members.FirstOrDefault(m => H.L(m, "id") == id);
    public static string Name(long id) => id == 0 ? H.S(Company, "owner_name") ?? "Owner" : H.S(Member(id), "name") ?? "Member";
    public static JsonObject By(long id) => id == 0
        ? new() { ["kind"] = "owner", ["name"] = Name(0) }
        : new() { ["kind"] = "member", ["member_id"] = id, ["name"] = Name(id) };
    public static Dictionary<string, JsonObject> TodosOf(long member) =>
        Todos.TryGetValue(member, out var t) ? t : Todos[member] = [];

    /// <summary>The member a /stub/ call is about when it names none: the last enrolled device's, else the first seeded one.</summary>
    public static long ActiveMember(JsonNode? b) => H.L(b, "member_id")
        ?? Devices.LastOrDefault(d => !d.Removed)?.Member ?? H.L(Members[0], "id")!.Value;

    public static bool Online(Device d) => !d.Removed && (d.Waiting > 0 || d.WaitAt > DateTimeOffset.UtcNow.AddSeconds(-60));

    public static JsonObject PersonOut(long id)
    {
        var m = Member(id);
        var online = Devices.Any(d => d.Member == id && !d.Removed && d.BeatAt > DateTimeOffset.UtcNow.AddMinutes(-3));
        return new() { ["member_id"] = id, ["name"] = Name(id), ["role"] = H.S(m, "role"), ["status"] = online ? "Online" : H.S(m, "status") };
    }

    // ---- tasks ----

    public static bool Sees(JsonObject t, long me) =>
        H.L(t, "member") == me || H.Objs(t["people"]).Any(p => H.L(p, "member_id") == me);

    public static JsonObject TaskOut(JsonObject t, long me)
    {
        var o = t.DeepClone().AsObject();
        var person = H.Objs(t["people"]).FirstOrDefault(p => H.L(p, "member_id") == me);
        var tick = H.Objs(t["steps"]).Where(s => H.L(s, "owner_id") is null || H.L(s, "owner_id") == me).Select(s => (JsonNode?)H.L(s, "id"));
        o["me"] = new JsonObject { ["member_id"] = me, ["state"] = H.S(person, "state"), ["can_tick"] = H.Arr(tick) };
        return o;
    }

    static readonly Dictionary<string, string?> ActionStatus = new()
    {
        ["seen"] = "seen", ["accept"] = "seen", ["start"] = "progress", ["help"] = "help", ["cantdo"] = "cantdo",
        ["done"] = "review", ["finish"] = "review", ["note"] = null, ["tick"] = null, ["untick"] = null,
    };

    /// <summary>A member's action on a task: status, step and person state move, and the act lands in the activity.</summary>
    public static IResult Act(JsonObject t, Device d, JsonNode b)
    {
        var action = H.S(b, "action") ?? "";
        if (!ActionStatus.TryGetValue(action, out var next)) return H.Field("action", "Unknown action.");
        var status = H.S(t, "status") ?? "sent";
        if (status is "approved" or "cancelled" or "canceled") return H.Detail(400, "This task is closed.");
        if (next == "seen" && status != "sent") return H.J(TaskOut(t, d.Member));
        var note = H.S(b, "note");
        var now = H.Now();
        if (H.L(b, "step_id") is { } sid)
        {
            var step = H.Objs(t["steps"]).FirstOrDefault(s => H.L(s, "id") == sid);
            if (step is null) return H.Field("step_id", "This step is not on the task.");
            var done = action != "untick" && (H.B(b, "step_done") ?? true);
            step["done"] = done;
            step["done_at"] = done ? now : null;
            step["done_by_id"] = done ? d.Member : null;
            if (next is null && status is "sent" or "seen") next = "progress";
        }
        if (action == "help") t["help_note"] = note ?? "";
        if (action == "cantdo") t["cantdo_note"] = note;
        if (next is not null && next != status)
        {
            t["status"] = next;
            t["status_changed_at"] = now;
            t["status_changed_by"] = "member";
        }
        if (H.Objs(t["people"]).FirstOrDefault(p => H.L(p, "member_id") == d.Member) is { } me && next is not null)
        {
            me["state"] = next == "review" ? "done" : next;
            if (next == "seen") me["seen_at"] = now;
            if (next == "review") me["done_at"] = now;
        }
        var act = new JsonObject
        {
            ["at"] = now, ["by"] = "member", ["action"] = action, ["note"] = note,
            ["member_id"] = d.Member, ["member_name"] = Name(d.Member),
        };
        if (t["activity"] is JsonArray acts) acts.Add(act); else t["activity"] = new JsonArray(act);
        t["updated_at"] = now;
        return H.J(TaskOut(t, d.Member));
    }

    // ---- chat ----

    public static List<long> Ids(JsonObject c) => (c["member_ids"] as JsonArray ?? []).Select(x => x is JsonValue v && v.TryGetValue(out long l) ? l : long.Parse(x!.ToJsonString())).ToList();
    public static JsonObject? Conv(long id, long me) => Conversations.FirstOrDefault(c => H.L(c, "id") == id && Ids(c).Contains(me));
    public static JsonObject Pref(long conv, long me) => Prefs.TryGetValue((conv, me), out var p) ? p : Prefs[(conv, me)] = new();
    static bool Mine(JsonObject m, long me) => H.S(m["by"], "kind") == "member" && H.L(m["by"], "member_id") == me;

    public static JsonObject ChatOut(JsonObject m, long me, long conv)
    {
        var o = m.DeepClone().AsObject();
        o["mine"] = Mine(m, me);
        if (conv > 0)
        {
            var id = H.L(m, "id");
            var seen = Ids(Conversations.First(c => H.L(c, "id") == conv))
                .Where(x => x != H.L(m["by"], "member_id") && H.L(Pref(conv, x), "read_upto") >= id);
            o["seen_by"] = H.Arr(seen.Select(x => (JsonNode?)Name(x)));
        }
        if (H.S(m, "file_id") is { } f && Files.TryGetValue(f, out var file)) o["file"] = FileOut(file, me);
        return o;
    }

    public static JsonObject ConvOut(JsonObject c, long me)
    {
        var id = H.L(c, "id")!.Value;
        var ids = Ids(c);
        var msgs = ConvMsgs[id];
        var p = Pref(id, me);
        var upto = H.L(p, "read_upto") ?? 0;
        var unread = msgs.Count(m => H.L(m, "id") > upto && !Mine(m, me) && H.B(m, "deleted") != true);
        if (H.B(p, "unread") == true) unread = Math.Max(unread, 1);
        var direct = H.S(c, "kind") == "direct";
        var other = ids.FirstOrDefault(x => x != me);
        var announce = H.B(c, "announce") == true;
        var o = new JsonObject
        {
            ["id"] = id, ["kind"] = direct ? "direct" : "group", ["name"] = direct ? Name(other) : H.S(c, "name"),
            ["icon"] = H.S(c, "icon"), ["announce"] = announce, ["members"] = H.Arr(ids.Select(x => (JsonNode?)PersonOut(x))),
            ["unread"] = unread, ["muted"] = H.B(p, "muted") ?? false, ["pinned"] = H.B(p, "pinned") ?? false, ["read_only"] = announce,
        };
        if (direct) o["with"] = PersonOut(other);
        if (msgs.LastOrDefault() is { } last)
        {
            o["last_message"] = ChatOut(last, me, id);
            o["last_message_at"] = H.S(last, "at");
        }
        return o;
    }

    public static JsonObject Direct(long a, long b)
    {
        var c = Conversations.FirstOrDefault(x => H.S(x, "kind") == "direct" && Ids(x).Contains(a) && Ids(x).Contains(b));
        if (c is not null) return c;
        c = new JsonObject { ["id"] = NextId(), ["kind"] = "direct", ["member_ids"] = new JsonArray(a, b) };
        Conversations.Add(c);
        ConvMsgs[H.L(c, "id")!.Value] = [];
        return c;
    }

    /// <summary>A line in a conversation or a task thread; null with the refusal when the post is refused.</summary>
    public static (JsonObject? Line, IResult? Refusal) Line(long author, JsonNode b, List<JsonObject> thread, string chatKey, string? chatName)
    {
        var body = H.S(b, "body")?.Trim() ?? "";
        var fileId = H.S(b, "file_id");
        if (body.Length == 0 && fileId is null) return (null, H.Field("body", "Write a message first."));
        var line = new JsonObject { ["id"] = NextId(), ["by"] = By(author), ["body"] = body, ["at"] = H.Now() };
        if (H.L(b, "reply_to") is { } rid)
        {
            var r = thread.FirstOrDefault(m => H.L(m, "id") == rid);
            if (r is null) return (null, H.Field("reply_to", "That message is no longer there."));
            line["reply_to"] = new JsonObject { ["id"] = rid, ["by"] = r["by"]!.DeepClone(), ["body"] = H.S(r, "body") };
        }
        if (fileId is not null)
        {
            if (!Files.TryGetValue(fileId, out var f) || f.State != "ok") return (null, H.Field("file_id", "This file is not registered any more."));
            (f.ChatKey, f.ChatName) = (chatKey, chatName);
            line["file_id"] = fileId;
        }
        thread.Add(line);
        return (line, null);
    }

    // ---- files ----

    public static JsonObject FileOut(FileRec f, long me)
    {
        var o = f.Info.DeepClone().AsObject();
        o["mine"] = f.Member == me;
        o["available"] = f.State == "ok";
        return o;
    }

    public static FileRec AddFile(string name, long size, string? mime, long member, Device? owner)
    {
        mime ??= "application/octet-stream";
        var kind = mime.Split('/')[0] is "image" or "video" or "audio" ? mime.Split('/')[0]
            : mime is "application/pdf" or "text/plain" || mime.Contains("officedocument") ? "document" : "file";
        var id = Guid.NewGuid().ToString();
        var info = new JsonObject
        {
            ["id"] = id, ["name"] = name, ["size"] = size, ["mime"] = mime, ["kind"] = kind, ["risky"] = false, ["expired"] = false,
            ["sender"] = new JsonObject { ["name"] = Name(member), ["first_name"] = Name(member).Split(' ')[0] },
            ["state"] = "ok", ["created_at"] = H.Now(),
        };
        var f = new FileRec { Info = info, Member = member, Owner = owner };
        Files[id] = f;
        return f;
    }

    // ---- heartbeat extras ----

    public static JsonObject RulesFor(long member)
    {
        var r = WorkRules.DeepClone().AsObject();
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        var off = Leave.FirstOrDefault(l => H.L(l, "member") == member && H.S(l, "date") == today && H.S(l, "status") == "approved");
        r["leave_today"] = off is null ? null : H.B(off, "half") == true ? "half" : "full";
        return r;
    }

    public static JsonObject OfferUpdate(JsonNode? b)
    {
        var u = (UpdateSeed ?? new JsonObject()).DeepClone().AsObject();
        if (b is JsonObject o) foreach (var (k, v) in o) u[k] = v?.DeepClone();
        var version = H.S(u, "version") ?? "9.9.0";
        var bytes = System.Text.Encoding.UTF8.GetBytes(
            string.Concat(Enumerable.Repeat($"Belvafen stand-in installer {version}\n", 64)));
        var name = $"BelvafenAgent-{version}.msi";
        Blobs["update/" + name] = bytes;
        u["download_url"] = Base + "files/update/" + name;
        u["sha256"] = Convert.ToHexStringLower(SHA256.HashData(bytes));
        u["size"] = bytes.Length;
        u["required"] = H.B(u, "required") ?? false;
        return Update = u;
    }
}
