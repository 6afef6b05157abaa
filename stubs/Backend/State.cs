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
    public string? Consent;
    public bool Removed, UsbRestore;
    public JsonNode? Beat;
    /// <summary>Today's work day, moved from this PC to another of the member's, or carried here from one.</summary>
    public JsonObject? Moved, Carry;
    public DateTimeOffset? BeatAt, WaitAt;
    public int Waiting;
    public readonly Channel<Job> Jobs = Channel.CreateUnbounded<Job>();
}

/// <summary>A chat file: held by its sharing PC (Owner) and relayed, or held here (Bytes) when a /stub/ colleague sent it.</summary>
sealed class FileRec(JsonObject info, long member, Device? owner)
{
    public readonly JsonObject Info = info;
    public readonly long Member = member;
    public readonly Device? Owner = owner;
    public byte[]? Bytes, Thumb;
    public string ChatKey = "";
    public string? ChatName;
    public string Id => H.S(Info, "id")!;
    public long Size => H.L(Info, "size") ?? 0;
    public string State => H.S(Info, "state") ?? "ok";
}

/// <summary>One relayed fetch: the fetcher waits for the push's body, the push waits until the fetcher has copied it.</summary>
sealed class Job(string fileId, long offset, Device dev)
{
    public readonly string Id = H.Token(), FileId = fileId;
    public readonly long Offset = offset;
    public readonly Device Dev = dev;
    public readonly TaskCompletionSource<Stream> Body = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public readonly TaskCompletionSource<bool> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

/// <summary>Small helpers: read a JSON field whatever its kind, answer with a JSON body and a status, authenticate a device.</summary>
static class H
{
    static readonly JsonSerializerOptions Out = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static IResult J(JsonNode? n, int code = 200) => Results.Text(n?.ToJsonString(Out) ?? "null", "application/json; charset=utf-8", null, code);
    public static IResult Field(string field, string msg) => J(new JsonObject { [field] = new JsonArray(msg) }, 400);
    public static IResult Detail(int code, string msg) => J(new JsonObject { ["detail"] = msg }, code);
    public static JsonArray Arr<T>(IEnumerable<T> xs) where T : JsonNode? => new(xs.Cast<JsonNode?>().ToArray());
    public static string Now() => DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz");
    public static string Token() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(20));

    /// <summary>A device call: "Device &lt;token&gt;" must name a live device (else 401); the JSON body is read; the state is locked.</summary>
    public static async Task Dev(HttpContext c, Func<Device, JsonNode, IResult> f) => await (await Run(c, f)).ExecuteAsync(c);

    static async Task<IResult> Run(HttpContext c, Func<Device, JsonNode, IResult> f)
    {
        if (Auth(c) is not { } d) return Detail(401, "This device is not known or was removed.");
        JsonNode? b = null;
        if (c.Request.HasJsonContentType())
            try { b = await JsonNode.ParseAsync(c.Request.Body); } catch (JsonException) { return Detail(400, "The body is not valid JSON."); }
        lock (Db.Gate) return f(d, b ?? new JsonObject());
    }

    public static Device? Auth(HttpContext c)
    {
        var h = c.Request.Headers.Authorization.ToString();
        if (!h.StartsWith("Device ", StringComparison.OrdinalIgnoreCase)) return null;
        lock (Db.Gate) return Db.Devices.FirstOrDefault(x => x.Token == h[7..].Trim() && !x.Removed);
    }

    public static async Task<JsonNode> Body(HttpRequest r)
    {
        try { return await JsonNode.ParseAsync(r.Body) ?? new JsonObject(); } catch (JsonException) { return new JsonObject(); }
    }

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
    public static JsonObject? Zingle, ZingleSeed, UpdateSeed, Update;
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
        (Company, Policy, Blocklist) = (root["company"]!.AsObject(), root["policy"]!.AsObject(), root["blocklist"]!.AsObject());
        (WorkRules, ChatFiles) = (root["work_rules"] as JsonObject ?? new(), root["chat_files"] as JsonObject ?? new());
        (ZingleSeed, UpdateSeed) = (root["zingle"] as JsonObject, root["update"] as JsonObject);
        Zingle = ZingleSeed?.DeepClone().AsObject();
        Beat = (int)(H.L(root, "next_heartbeat_seconds") ?? 30);
        foreach (var f in new[] { "zingle/zingle-still.png", "zingle/zingle-animated.gif", "pictures/picture.jpg" })
            Blobs[f] = File.ReadAllBytes(Path.Combine(dir, "files", Path.GetFileName(f)));
        Members = H.Objs(root["members"]);
        foreach (var m in Members)
        {
            var p = m["picture"]?.DeepClone();
            Pictures[H.L(m, "id")!.Value] = H.S(p, "file") is { } file ? Photo("files/pictures/" + file) : p;
            m.Remove("picture");
        }
        (Messages, Leave, Tasks, Conversations) = (H.Objs(root["messages"]), H.Objs(root["leave"]), H.Objs(root["tasks"]), H.Objs(root["conversations"]));
        foreach (var t in Tasks)
        {
            t["member_name"] = Name(H.L(t, "member") ?? 0);
            foreach (var p in H.Objs(t["people"])) p["name"] = Name(H.L(p, "member_id") ?? 0);
            TaskChat[H.L(t, "id")!.Value] = H.Objs(t["chat_messages"]).Select(m => Said(m, H.L(t, "id"))).ToList();
            t.Remove("chat_messages");
        }
        foreach (var c in Conversations)
        {
            ConvMsgs[H.L(c, "id")!.Value] = H.Objs(c["messages"]).Select(m => Said(m, null)).ToList();
            c.Remove("messages");
        }
        foreach (var t in H.Objs(root["todos"]))
        {
            TodosOf(H.L(t, "member") ?? 0)[H.S(t, "client_id")!] = t;
            t.Remove("member");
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
        if (n is JsonObject o) foreach (var k in o.Select(p => p.Key).ToList()) { if (When(o[k]) is { } v) o[k] = v; else Resolve(o[k]); }
        if (n is JsonArray a) for (var i = 0; i < a.Count; i++) { if (When(a[i]) is { } v) a[i] = v; else Resolve(a[i]); }
    }

    static JsonNode? When(JsonNode? n)
    {
        var m = n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? Rel.Match(v.GetValue<string>()) : null;
        if (m is not { Success: true }) return null;
        var k = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
        if (m.Groups[1].Value == "today") return DateTime.Today.AddDays(k).ToString("yyyy-MM-dd");
        var now = DateTimeOffset.Now;
        return (m.Groups[3].Value switch { "m" => now.AddMinutes(k), "h" => now.AddHours(k), _ => now.AddDays(k) }).ToString("yyyy-MM-ddTHH:mm:ss.fffzzz");
    }

    /// <summary>What the agent uploads and nothing reads back (events, metrics, feedback, ...), kept for /stub/state.</summary>
    public static void Keep(string kind, JsonNode n)
    {
        if (!Posted.TryGetValue(kind, out var list)) Posted[kind] = list = [];
        list.Add(n);
        if (list.Count > 500) list.RemoveAt(0);
    }

    public static JsonObject Photo(string path) => new() { ["kind"] = "photo", ["url"] = Base + path, ["updated_at"] = H.Now() };
    public static JsonObject? Member(long id) => Members.FirstOrDefault(m => H.L(m, "id") == id);
    public static string Name(long id) => id == 0 ? H.S(Company, "owner_name") ?? "Owner" : H.S(Member(id), "name") ?? "Member";
    public static JsonObject By(long id) => id == 0
        ? new() { ["kind"] = "owner", ["name"] = Name(0) } : new() { ["kind"] = "member", ["member_id"] = id, ["name"] = Name(id) };
    public static Dictionary<string, JsonObject> TodosOf(long member) => Todos.TryGetValue(member, out var t) ? t : Todos[member] = [];

    /// <summary>The member a /stub/ call is about when it names none: the last enrolled device's, else the first seeded one.</summary>
    public static long ActiveMember(JsonNode? b) => H.L(b, "member_id") ?? Devices.LastOrDefault(d => !d.Removed)?.Member ?? H.L(Members[0], "id")!.Value;

    /// <summary>A PC serves files while its relay wait is open or was open within the last minute.</summary>
    public static bool Online(Device d) => !d.Removed && (d.Waiting > 0 || d.WaitAt > DateTimeOffset.UtcNow.AddSeconds(-60));

    public static JsonObject PersonOut(long id)
    {
        var beating = Devices.Any(d => d.Member == id && !d.Removed && d.BeatAt > DateTimeOffset.UtcNow.AddMinutes(-3));
        return new() { ["member_id"] = id, ["name"] = Name(id), ["role"] = H.S(Member(id), "role"), ["status"] = beating ? "Online" : H.S(Member(id), "status") };
    }

    // ---- tasks ----

    public static bool Sees(JsonObject t, long me) => H.L(t, "member") == me || H.Objs(t["people"]).Any(p => H.L(p, "member_id") == me);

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
        var (note, now, people) = (H.S(b, "note"), H.Now(), H.Objs(t["people"]));
        if (H.L(b, "step_id") is { } sid)
        {
            if (H.Objs(t["steps"]).FirstOrDefault(s => H.L(s, "id") == sid) is not { } step) return H.Field("step_id", "This step is not on the task.");
            var done = action != "untick" && (H.B(b, "step_done") ?? true);
            (step["done"], step["done_at"], step["done_by_id"]) = (done, done ? now : null, done ? d.Member : null);
            if (next is null && status is "sent" or "seen") next = "progress";
        }
        if (action == "help") t["help_note"] = note ?? "";
        if (action == "cantdo") t["cantdo_note"] = note;
        if (next == "review" && people.Any(p => H.L(p, "member_id") != d.Member && H.S(p, "state") != "done")) next = "progress";
        if (next is not null && next != status) (t["status"], t["status_changed_at"], t["status_changed_by"]) = (next, now, "member");
        if (people.FirstOrDefault(p => H.L(p, "member_id") == d.Member) is { } me && ActionStatus[action] is { } mine)
        {
            me["state"] = mine == "review" ? "done" : mine;
            if (mine is "seen" or "review") me[mine == "seen" ? "seen_at" : "done_at"] = now;
        }
        var act = new JsonObject { ["at"] = now, ["by"] = "member", ["action"] = action, ["note"] = note, ["member_id"] = d.Member, ["member_name"] = Name(d.Member) };
        if (t["activity"] is JsonArray acts) acts.Add(act); else t["activity"] = new JsonArray(act);
        t["updated_at"] = now;
        return H.J(TaskOut(t, d.Member));
    }

    // ---- chat ----

    public static List<long> Ids(JsonObject c) => (c["member_ids"] as JsonArray ?? []).Select(x => long.Parse(x!.ToJsonString())).ToList();
    public static JsonObject? Conv(long id, long me) => Conversations.FirstOrDefault(c => H.L(c, "id") == id && Ids(c).Contains(me));
    public static JsonObject Pref(long conv, long me) => Prefs.TryGetValue((conv, me), out var p) ? p : Prefs[(conv, me)] = new();
    static bool Mine(JsonObject m, long me) => H.S(m["by"], "kind") == "member" && H.L(m["by"], "member_id") == me;

    public static JsonObject ChatOut(JsonObject m, long me, long conv)
    {
        var o = m.DeepClone().AsObject();
        o["mine"] = Mine(m, me);
        if (Conversations.FirstOrDefault(c => H.L(c, "id") == conv) is { } c)
            o["seen_by"] = H.Arr(Ids(c).Where(x => x != H.L(m["by"], "member_id") && H.L(Pref(conv, x), "read_upto") >= H.L(m, "id")).Select(x => (JsonNode?)Name(x)));
        if (H.S(m, "file_id") is { } f && Files.TryGetValue(f, out var file)) o["file"] = FileOut(file, me);
        return o;
    }

    public static JsonObject ConvOut(JsonObject c, long me)
    {
        var (id, ids) = (H.L(c, "id")!.Value, Ids(c));
        var (msgs, p) = (ConvMsgs[id], Pref(id, me));
        var unread = msgs.Count(m => H.L(m, "id") > (H.L(p, "read_upto") ?? 0) && !Mine(m, me) && H.B(m, "deleted") != true);
        var (direct, other, announce) = (H.S(c, "kind") == "direct", ids.FirstOrDefault(x => x != me), H.B(c, "announce") == true);
        var o = new JsonObject
        {
            ["id"] = id, ["kind"] = direct ? "direct" : "group", ["name"] = direct ? Name(other) : H.S(c, "name"), ["icon"] = H.S(c, "icon"),
            ["announce"] = announce, ["members"] = H.Arr(ids.Select(PersonOut)), ["unread"] = H.B(p, "unread") == true ? Math.Max(unread, 1) : unread,
            ["muted"] = H.B(p, "muted") ?? false, ["pinned"] = H.B(p, "pinned") ?? false, ["read_only"] = announce,
        };
        if (direct) o["with"] = PersonOut(other);
        if (msgs.LastOrDefault() is { } last) (o["last_message"], o["last_message_at"]) = (ChatOut(last, me, id), H.S(last, "at"));
        return o;
    }

    public static JsonObject Direct(long a, long b)
    {
        if (Conversations.FirstOrDefault(x => H.S(x, "kind") == "direct" && Ids(x).Contains(a) && Ids(x).Contains(b)) is { } found) return found;
        var c = new JsonObject { ["id"] = NextId(), ["kind"] = "direct", ["member_ids"] = new JsonArray(a, b) };
        Conversations.Add(c);
        ConvMsgs[H.L(c, "id")!.Value] = [];
        return c;
    }

    /// <summary>A new line in a conversation or a task thread, or the refusal the client reads.</summary>
    public static (JsonObject? Line, IResult? Refusal) Line(long author, JsonNode b, List<JsonObject> thread, string chatKey, string? chatName)
    {
        var (body, fileId) = (H.S(b, "body")?.Trim() ?? "", H.S(b, "file_id"));
        if (body.Length == 0 && fileId is null) return (null, H.Field("body", "Write a message first."));
        var line = new JsonObject { ["id"] = NextId(), ["by"] = By(author), ["body"] = body, ["at"] = H.Now() };
        if (H.L(b, "reply_to") is { } rid)
        {
            if (thread.FirstOrDefault(m => H.L(m, "id") == rid) is not { } r) return (null, H.Field("reply_to", "That message is no longer there."));
            line["reply_to"] = new JsonObject { ["id"] = rid, ["by"] = r["by"]!.DeepClone(), ["body"] = H.S(r, "body") };
        }
        if (fileId is not null)
        {
            if (!Files.TryGetValue(fileId, out var f) || f.State != "ok") return (null, H.Field("file_id", "This file is not registered any more."));
            (f.ChatKey, f.ChatName, line["file_id"]) = (chatKey, chatName, fileId);
        }
        thread.Add(line);
        return (line, null);
    }

    /// <summary>A new line in a task's thread, marked with its task, or the refusal the client reads.</summary>
    public static (JsonObject? Line, IResult? Refusal) TaskLine(long author, JsonNode b, JsonObject task)
    {
        var id = H.L(task, "id")!.Value;
        var (line, refusal) = Line(author, b, TaskChat[id], "task:" + id, H.S(task, "title"));
        if (line is not null) line["task_id"] = id;
        return (line, refusal);
    }

    // ---- files, heartbeat extras ----

    public static JsonObject FileOut(FileRec f, long me)
    {
        var o = f.Info.DeepClone().AsObject();
        (o["mine"], o["available"]) = (f.Member == me, f.State == "ok");
        return o;
    }

    public static FileRec AddFile(string name, long size, string? mime, long member, Device? owner)
    {
        mime ??= "application/octet-stream";
        var top = mime.Split('/')[0];
        var kind = top is "image" or "video" or "audio" ? top : mime is "application/pdf" or "text/plain" || mime.Contains("officedocument") ? "document" : "file";
        var f = new FileRec(new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(), ["name"] = name, ["size"] = size, ["mime"] = mime, ["kind"] = kind, ["risky"] = false, ["expired"] = false,
            ["sender"] = new JsonObject { ["name"] = Name(member), ["first_name"] = Name(member).Split(' ')[0] }, ["state"] = "ok", ["created_at"] = H.Now(),
        }, member, owner);
        return Files[f.Id] = f;
    }

    /// <summary>
    /// A device starts working while another of the member's last reported working or a break today:
    /// the day moves to it, carrying what the other reported (its last heartbeat and its kept work events).
    /// </summary>
    public static void MoveDay(Device d)
    {
        var today = DateTime.Today;
        if (Devices.LastOrDefault(o => o != d && o.Member == d.Member && !o.Removed && o.BeatAt?.LocalDateTime.Date == today
            && H.S(o.Beat, "work_state") is "working" or "on_break") is not { } from) return;
        var events = Posted.GetValueOrDefault("work_events", []).Where(e => H.L(e, "device_id") == from.Id)
            .Select(e => e["event"]).Where(e => H.T(e, "at")?.LocalDateTime.Date == today).ToList();
        var at = H.Now();
        (from.Moved, from.Carry) = (new JsonObject { ["to_hostname"] = d.Host, ["at"] = at }, null);
        (d.Moved, d.Carry) = (null, new JsonObject
        {
            ["at"] = at, ["worked_seconds"] = H.L(from.Beat, "worked_seconds") ?? 0, ["break_seconds"] = H.L(from.Beat, "break_seconds") ?? 0,
            ["breaks"] = events.Count(e => H.S(e, "state") == "on_break"),
            ["first_start"] = events.Where(e => H.S(e, "state") == "working").Select(e => H.S(e, "at")).FirstOrDefault(), ["from_hostname"] = from.Host,
        });
    }

    /// <summary>A moved or carried day, only on the day it happened.</summary>
    public static JsonObject? Today(JsonObject? day) => H.T(day, "at")?.LocalDateTime.Date == DateTime.Today ? day!.DeepClone().AsObject() : null;

    public static JsonObject RulesFor(long member)
    {
        var r = WorkRules.DeepClone().AsObject();
        var off = Leave.FirstOrDefault(l => H.L(l, "member") == member && H.S(l, "date") == DateTime.Today.ToString("yyyy-MM-dd") && H.S(l, "status") == "approved");
        r["leave_today"] = off is null ? null : H.B(off, "half") == true ? "half" : "full";
        return r;
    }

    /// <summary>An update offer over the seeded one; its installer is a few bytes made here, with their size and SHA-256.</summary>
    public static JsonObject OfferUpdate(JsonNode? b)
    {
        var u = (UpdateSeed ?? new JsonObject()).DeepClone().AsObject();
        if (b is JsonObject o) foreach (var (k, v) in o) u[k] = v?.DeepClone();
        var version = H.S(u, "version") ?? "9.9.0";
        var bytes = System.Text.Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat($"Belvafen stand-in installer {version}\n", 64)));
        Blobs[$"update/BelvafenAgent-{version}.msi"] = bytes;
        (u["download_url"], u["sha256"], u["size"]) = (Base + $"files/update/BelvafenAgent-{version}.msi", Convert.ToHexStringLower(SHA256.HashData(bytes)), bytes.Length);
        u["required"] = H.B(u, "required") ?? false;
        return Update = u;
    }
}
