// Stand-in for the Belvafen agent's backend: every api/devices/... route the agent's BackendClient calls, on 127.0.0.1, state in memory.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Belvafen.Stub.Backend;
using static Belvafen.Stub.Backend.H;

var builder = WebApplication.CreateBuilder(args);
// The port comes from --urls (its first URL) or Stub:Port, default 5080; the host is always 127.0.0.1.
var port = Uri.TryCreate(builder.Configuration["urls"]?.Split(';')[0], UriKind.Absolute, out var url) ? url.Port : builder.Configuration.GetValue("Stub:Port", 5080);
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
Db.Base = $"http://127.0.0.1:{port}/";
Db.Load(AppContext.BaseDirectory);
var api = app.MapGroup("api/devices");

// The Member ID as MemberIdInput.Normalize reads it: ZM plus 8 letters or digits, any case and separators.
static string? MemberId(string? raw)
{
    var s = new string((raw ?? "").ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
    var code = s.Length >= 10 && s[^10..^8] == "ZM" ? s[^8..] : s.Length == 8 ? s : null;
    return code is null ? null : $"ZM-{code[..4]}-{code[4..]}";
}

// A call without a device token (enrollment, /stub/): the JSON body is read and the state is locked.
static async Task<IResult> Admin(HttpRequest r, Func<JsonObject, IResult> f)
{
    var b = await Body(r) as JsonObject ?? new JsonObject();
    lock (Db.Gate) return f(b);
}

static bool IsDate(string? s) => DateOnly.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

// ---- enrollment, heartbeat, policy, uploads ----

api.MapPost("enroll", (HttpRequest r) => Admin(r, b =>
{
    var (email, id, machine) = (H.S(b, "email")?.Trim() ?? "", MemberId(H.S(b, "member_id")), H.S(b, "machine_id") ?? "");
    if (email.Length == 0) return Field("email", "This field may not be blank.");
    if (id is null) return Field("member_id", "Ensure this field has at least 8 characters.");
    if (machine.Length == 0) return Field("machine_id", "This field may not be blank.");
    if (Db.Members.FirstOrDefault(x => H.S(x, "member_id") == id) is not { } m) return Field("member_id", "No member has this Member ID.");
    if (!string.Equals(H.S(m, "email"), email, StringComparison.OrdinalIgnoreCase)) return Field("email", "This email does not match the Member ID.");
    if (H.B(m, "active") == false) return Detail(400, "This Member ID is no longer active.");
    var member = H.L(m, "id")!.Value;
    var d = Db.Devices.FirstOrDefault(x => x.Member == member && x.Machine == machine && !x.Removed);
    var again = d is not null;
    if (d is null) Db.Devices.Add(d = new Device { Id = Db.NextDevice(), Member = member, Machine = machine });
    (d.Token, d.Host) = (Token(), H.S(b, "hostname") ?? "");
    return J(new JsonObject { ["device_id"] = d.Id, ["device_token"] = d.Token, ["re_enrolled"] = again });
}));

api.MapPost("heartbeat", (HttpContext c) => Dev(c, (d, b) =>
{
    var was = H.S(d.Beat, "work_state");
    (d.Host, d.BeatAt, d.Beat) = (H.S(b, "hostname") ?? H.S(b, "device") ?? d.Host, DateTimeOffset.UtcNow, b.DeepClone());
    d.Consent = H.S(b["consent"], "state") ?? d.Consent;
    foreach (var e in H.Objs(b["work_events"])) Db.Keep("work_events", new JsonObject { ["device_id"] = d.Id, ["event"] = e.DeepClone() });
    if (H.S(b, "work_state") == "working" && was != "working") Db.MoveDay(d);
    var (u, required) = (Db.Update, H.B(Db.Update, "required") == true);
    var r = new JsonObject
    {
        ["device_id"] = d.Id, ["server_time"] = Now(), ["next_heartbeat_seconds"] = Db.Beat, ["policy_version"] = H.L(Db.Policy, "version"),
        ["update_required"] = required, ["download_url"] = required ? H.S(u, "download_url") : null, ["update"] = u?.DeepClone(),
        ["consent_state"] = d.Consent, ["usb_restore"] = d.UsbRestore, ["company_name"] = H.S(Db.Company, "name"),
        ["owner_name"] = H.S(Db.Company, "owner_name"), ["picture"] = Db.Pictures.GetValueOrDefault(d.Member)?.DeepClone(),
        ["web_list_version"] = H.S(Db.Blocklist, "version"), ["work_rules"] = Db.RulesFor(d.Member),
        ["day_moved"] = Db.Today(d.Moved), ["day_carry"] = Db.Today(d.Carry),
    };
    d.UsbRestore = false;
    return J(r);
}));

api.MapGet("policy/current", (HttpContext c) => Dev(c, (d, b) => J(Db.Policy.DeepClone())));
api.MapGet("policy/blocklist", (HttpContext c) => Dev(c, (d, b) => J(Db.Blocklist.DeepClone())));

api.MapPost("events/upload", (HttpContext c) => Dev(c, (d, b) =>
{
    var evs = H.Objs(b["events"]);
    if (evs.Count is < 1 or > 100) return Field("events", "Send 1 to 100 events at a time.");
    var bad = evs.FirstOrDefault(e => !Guid.TryParse(H.S(e, "id"), out _) || !Regex.IsMatch(H.S(e, "type") ?? "", @"^[a-z_]+\.[a-z_]+$")
        || H.T(e, "occurred_at") is null || H.S(e, "severity") is not ("info" or "warning" or "critical")
        || e["data"] is not JsonObject data || data.ToJsonString().Length > 4096);
    if (bad is not null) return Field("events", $"Event {H.S(bad, "id")}: needs a UUID id, an area.action type, occurred_at, severity and a data object ≤ 4096 bytes.");
    var fresh = evs.Where(e => Db.EventIds.Add(H.S(e, "id")!)).ToList();
    foreach (var e in fresh) Db.Keep("events", new JsonObject { ["device_id"] = d.Id, ["event"] = e.DeepClone() });
    return J(new JsonObject { ["accepted"] = fresh.Count, ["duplicates"] = evs.Count - fresh.Count });
}));

api.MapPost("metrics/upload", (HttpContext c) => Dev(c, (d, b) =>
{
    var ms = H.Objs(b["metrics"]);
    if (ms.Count is < 1 or > 1000) return Field("metrics", "Send 1 to 1000 metrics at a time.");
    if (ms.Any(m => H.T(m, "bucket_start") is null || H.S(m, "category") is null || H.S(m, "key") is null))
        return Field("metrics", "Every metric needs bucket_start, category and key.");
    foreach (var m in ms) Db.Keep("metrics", new JsonObject { ["device_id"] = d.Id, ["metric"] = m.DeepClone() });
    return J(new JsonObject { ["accepted"] = ms.Count });
}));

// ---- admin messages, feedback, issues ----

JsonObject MessageOut(JsonObject m, long me)
{
    var o = m.DeepClone().AsObject();
    if (H.L(m, "task_id") is { } tid && Db.Tasks.FirstOrDefault(t => H.L(t, "id") == tid) is { } task) o["task"] = Db.TaskOut(task, me);
    if (H.S(m, "file_id") is { } f && Db.Files.TryGetValue(f, out var file)) o["file"] = Db.FileOut(file, me);
    return o;
}

api.MapGet("messages", (HttpContext c) => Dev(c, (d, b) =>
    J(Arr(Db.Messages.Where(m => H.L(m, "to_member") == d.Member).Select(m => MessageOut(m, d.Member))))));

api.MapPost("messages/read", (HttpContext c) => Dev(c, (d, b) =>
{
    foreach (var m in Db.Messages.Where(m => H.L(m, "to_member") == d.Member && H.S(m, "sender") != "member")) m["read_by_member"] = true;
    return Results.NoContent();
}));

api.MapPost("messages", (HttpContext c) => Dev(c, (d, b) =>
{
    var (body, fileId) = (H.S(b, "body")?.Trim() ?? "", H.S(b, "file_id"));
    if (body.Length == 0 && fileId is null) return Field("body", "This field may not be blank.");
    if (fileId is not null)
    {
        if (!Db.Files.TryGetValue(fileId, out var f) || f.State != "ok") return Field("file_id", "This file is not registered any more.");
        (f.ChatKey, f.ChatName) = ("admin", "Admin");
    }
    var m = new JsonObject
    {
        ["id"] = Db.NextId(), ["to_member"] = d.Member, ["title"] = "Reply from " + Db.Name(d.Member), ["body"] = body, ["severity"] = "info",
        ["created_at"] = Now(), ["sender"] = "member", ["read_by_member"] = true, ["read_by_owner"] = false, ["file_id"] = fileId,
    };
    Db.Messages.Add(m);
    return J(MessageOut(m, d.Member), 201);
}));

api.MapPost("feedback", (HttpContext c) => Dev(c, (d, b) =>
{
    if (H.L(b, "rating") is not (>= 1 and <= 10)) return Field("rating", "Choose between 1 and 5 stars.");
    Db.Keep("feedback", new JsonObject { ["device_id"] = d.Id, ["rating"] = H.L(b, "rating"), ["message"] = H.S(b, "message") ?? "", ["at"] = Now() });
    return J(new JsonObject { ["id"] = Db.NextId() }, 201);
}));

api.MapPost("issues", (HttpContext c) => Dev(c, (d, b) =>
{
    var text = H.S(b, "description")?.Trim() ?? "";
    if (text.Length is 0 or > 2000) return Field("description", "Describe the problem in 1 to 2000 characters.");
    byte[] shot = [];
    try { shot = Convert.FromBase64String(H.S(b, "screenshot_b64") ?? ""); } catch (FormatException) { return Field("screenshot_b64", "The screenshot is not valid base64."); }
    if (shot.Length > 5 * 1024 * 1024) return Field("screenshot_b64", "The screenshot is larger than 5 MB.");
    Db.Keep("issues", new JsonObject
    {
        ["device_id"] = d.Id, ["description"] = text, ["page"] = H.S(b, "page"), ["context"] = b["context"]?.DeepClone(), ["screenshot_bytes"] = shot.Length, ["at"] = Now(),
    });
    return J(new JsonObject { ["id"] = Db.NextId() }, 201);
}));

// ---- tasks and task chat ----

JsonObject? TaskFor(long id, long me) => Db.Tasks.FirstOrDefault(t => H.L(t, "id") == id && Db.Sees(t, me));

api.MapGet("tasks", (HttpContext c) => Dev(c, (d, b) => J(Arr(Db.Tasks.Where(t => Db.Sees(t, d.Member)).Select(t => Db.TaskOut(t, d.Member))))));

api.MapPost("tasks/{id:long}/action", (HttpContext c, long id) => Dev(c, (d, b) =>
    TaskFor(id, d.Member) is { } t ? Db.Act(t, d, b) : Detail(404, "No such task.")));

api.MapGet("tasks/{id:long}/chat", (HttpContext c, long id) => Dev(c, (d, b) =>
    TaskFor(id, d.Member) is null ? Detail(404, "No such task.") : J(Arr(Db.TaskChat[id].Select(m => Db.ChatOut(m, d.Member, 0))))));

api.MapPost("tasks/{id:long}/chat", (HttpContext c, long id) => Dev(c, (d, b) =>
{
    if (TaskFor(id, d.Member) is not { } t) return Detail(404, "No such task.");
    var (line, refusal) = Db.TaskLine(d.Member, b, t);
    return line is null ? refusal! : J(Db.ChatOut(line, d.Member, 0), 201);
}));

api.MapPost("tasks/{id:long}/chat/read", (HttpContext c, long id) => Dev(c, (d, b) =>
    TaskFor(id, d.Member) is null ? Detail(404, "No such task.") : Results.NoContent()));

// ---- todos: last writer (by updated_at) wins; a delete leaves a tombstone so other PCs learn of it ----

api.MapGet("todos", (HttpContext c) => Dev(c, (d, b) =>
    J(new JsonObject { ["member_id"] = d.Member, ["todos"] = Arr(Db.TodosOf(d.Member).Values.Select(t => t.DeepClone())) })));

api.MapPut("todos/{cid}", (HttpContext c, string cid) => Dev(c, (d, b) =>
{
    var (title, status, due, at) = (H.S(b, "title")?.Trim() ?? "", H.S(b, "status"), H.S(b, "due_date"), H.T(b, "updated_at"));
    if (title.Length == 0) return Field("title", "This field may not be blank.");
    if (status is not ("open" or "done")) return Field("status", "Must be open or done.");
    if (due is not null && !IsDate(due)) return Field("due_date", "Date has wrong format. Use YYYY-MM-DD.");
    if (at is null) return Field("updated_at", "Datetime has wrong format.");
    var todos = Db.TodosOf(d.Member);
    if (todos.TryGetValue(cid, out var old) && H.T(old, "updated_at") > at) return J(old.DeepClone());
    todos[cid] = new JsonObject
    {
        ["client_id"] = cid, ["title"] = title, ["due_date"] = due, ["status"] = status, ["created_at"] = H.S(old, "created_at") ?? Now(),
        ["updated_at"] = H.S(b, "updated_at"), ["deleted"] = false,
        ["steps"] = Arr(H.Objs(b["steps"]).Select(s => new JsonObject { ["title"] = H.S(s, "title") ?? "", ["done"] = H.B(s, "done") ?? false })),
    };
    return J(todos[cid].DeepClone());
}));

api.MapDelete("todos/{cid}", (HttpContext c, string cid) => Dev(c, (d, b) =>
{
    var (at, todos) = (H.T(b, "updated_at") ?? DateTimeOffset.Now, Db.TodosOf(d.Member));
    if (todos.TryGetValue(cid, out var old) && H.T(old, "updated_at") > at) return J(old.DeepClone());
    todos[cid] = new JsonObject
    {
        ["client_id"] = cid, ["title"] = H.S(old, "title") ?? "", ["status"] = H.S(old, "status") ?? "open", ["created_at"] = H.S(old, "created_at"),
        ["updated_at"] = at.ToString("o"), ["deleted"] = true,
    };
    return Results.NoContent();
}));

// ---- the member's own picture: an avatar key, or a JPEG photo served back from files/pictures/ ----

api.MapPut("me/picture", async (HttpContext c) =>
{
    byte[]? jpeg = null;
    if (c.Request.HasFormContentType && (await c.Request.ReadFormAsync()).Files["file"] is { } file)
    {
        using var ms = new MemoryStream();
        await file.CopyToAsync(ms);
        jpeg = ms.ToArray();
    }
    else if (c.Request.HasFormContentType) jpeg = [];
    await Dev(c, (d, b) =>
    {
        JsonObject pic;
        if (jpeg is not null)
        {
            if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8 || jpeg[2] != 0xFF)
                return J(new JsonObject { ["code"] = "not_jpeg", ["detail"] = "The picture must be a JPEG photo." }, 400);
            if (jpeg.Length > 153600) return J(new JsonObject { ["code"] = "too_big", ["detail"] = "The photo is larger than 150 KB." }, 400);
            var name = $"{Db.NextId()}.jpg";
            Db.Blobs["pictures/" + name] = jpeg;
            pic = Db.Photo("files/pictures/" + name);
        }
        else if (H.S(b, "kind") == "avatar" && Regex.IsMatch(H.S(b, "key") ?? "", "^[a-z0-9_-]{1,32}$"))
            pic = new JsonObject { ["kind"] = "avatar", ["key"] = H.S(b, "key") };
        else return J(new JsonObject { ["code"] = "bad_avatar", ["detail"] = "That avatar is not in the catalogue." }, 400);
        Db.Pictures[d.Member] = pic;
        return J(new JsonObject { ["picture"] = pic.DeepClone() });
    });
});

api.MapDelete("me/picture", (HttpContext c) => Dev(c, (d, b) => { Db.Pictures[d.Member] = null; return Results.NoContent(); }));

// ---- team chat ----

api.MapGet("chat", (HttpContext c) => Dev(c, (d, b) =>
    J(Arr(Db.Conversations.Where(x => Db.Ids(x).Contains(d.Member)).Select(x => Db.ConvOut(x, d.Member))))));

api.MapGet("chat/people", (HttpContext c) => Dev(c, (d, b) =>
    J(Arr(Db.Members.Where(m => H.B(m, "active") != false && H.L(m, "id") != d.Member).Select(m => Db.PersonOut(H.L(m, "id")!.Value))))));

api.MapGet("chat/{cid:long}/messages", (HttpContext c, long cid) => Dev(c, (d, b) =>
    Db.Conv(cid, d.Member) is null ? Detail(404, "This conversation is gone.") : J(Arr(Db.ConvMsgs[cid].Select(m => Db.ChatOut(m, d.Member, cid))))));

api.MapPost("chat/{cid:long}/messages", (HttpContext c, long cid) => Dev(c, (d, b) =>
{
    if (Db.Conv(cid, d.Member) is not { } conv) return Detail(404, "This conversation is gone.");
    if (H.B(conv, "announce") == true) return Detail(400, "Only admins post in this channel.");
    var (line, refusal) = Db.Line(d.Member, b, Db.ConvMsgs[cid], "conv:" + cid, H.S(Db.ConvOut(conv, d.Member), "name"));
    if (line is null) return refusal!;
    Db.Pref(cid, d.Member)["read_upto"] = H.L(line, "id");
    return J(Db.ChatOut(line, d.Member, cid), 201);
}));

IResult OwnLine(Device d, long cid, long mid, Action<JsonObject> change)
{
    var m = Db.Conv(cid, d.Member) is null ? null : Db.ConvMsgs[cid].FirstOrDefault(x => H.L(x, "id") == mid && H.B(x, "deleted") != true);
    if (m is null) return Detail(404, "This message is gone.");
    if (H.S(m["by"], "kind") != "member" || H.L(m["by"], "member_id") != d.Member) return Detail(400, "You can only change your own messages.");
    change(m);
    return J(Db.ChatOut(m, d.Member, cid));
}

api.MapPatch("chat/{cid:long}/messages/{mid:long}", (HttpContext c, long cid, long mid) => Dev(c, (d, b) =>
    H.S(b, "body")?.Trim() is { Length: > 0 } body
        ? OwnLine(d, cid, mid, m => (m["body"], m["edited"], m["edited_at"]) = (body, true, Now()))
        : Field("body", "This field may not be blank.")));

api.MapDelete("chat/{cid:long}/messages/{mid:long}", (HttpContext c, long cid, long mid) => Dev(c, (d, b) =>
    OwnLine(d, cid, mid, m => (m["body"], m["deleted"], m["deleted_at"]) = ("", true, Now()))));

api.MapPost("chat/{cid:long}/read", (HttpContext c, long cid) => Dev(c, (d, b) =>
{
    if (Db.Conv(cid, d.Member) is null) return Detail(404, "This conversation is gone.");
    var p = Db.Pref(cid, d.Member);
    (p["read_upto"], p["unread"]) = (Db.ConvMsgs[cid].Select(m => H.L(m, "id") ?? 0).DefaultIfEmpty(0).Max(), false);
    return Results.NoContent();
}));

api.MapPatch("chat/{cid:long}", (HttpContext c, long cid) => Dev(c, (d, b) =>
{
    if (Db.Conv(cid, d.Member) is not { } conv) return Detail(404, "This conversation is gone.");
    foreach (var k in new[] { "pinned", "muted", "unread" }) if (H.B(b, k) is { } v) Db.Pref(cid, d.Member)[k] = v;
    return J(Db.ConvOut(conv, d.Member));
}));

api.MapPost("chat/direct", (HttpContext c) => Dev(c, (d, b) =>
{
    var other = H.L(b, "member_id") ?? 0;
    if (other == d.Member || Db.Member(other) is not { } m || H.B(m, "active") == false) return Field("member_id", "You can't start a chat with this member.");
    return J(Db.ConvOut(Db.Direct(d.Member, other), d.Member));
}));

api.MapPost("chat/{cid:long}/report", (HttpContext c, long cid) => Dev(c, (d, b) =>
{
    if (Db.Conv(cid, d.Member) is null) return Detail(404, "This conversation is gone.");
    if (H.L(b, "message_id") is { } mid && !Db.ConvMsgs[cid].Any(m => H.L(m, "id") == mid)) return Detail(404, "This message is gone.");
    Db.Keep("reports", new JsonObject { ["device_id"] = d.Id, ["conversation_id"] = cid, ["message_id"] = H.L(b, "message_id"), ["note"] = H.S(b, "note"), ["at"] = Now() });
    return J(new JsonObject { ["id"] = Db.NextId() }, 201);
}));

// ---- leave requests ----

api.MapGet("leave", (HttpContext c) => Dev(c, (d, b) => J(Arr(Db.Leave.Where(l => H.L(l, "member") == d.Member).Select(l => l.DeepClone())))));

api.MapPost("leave", (HttpContext c) => Dev(c, (d, b) =>
{
    var date = H.S(b, "date");
    if (!IsDate(date)) return Field("date", "Date has wrong format. Use YYYY-MM-DD.");
    if (string.CompareOrdinal(date, DateTime.Today.AddDays(-30).ToString("yyyy-MM-dd")) < 0) return Field("date", "Pick a day in the last 30 days or later.");
    if (Db.Leave.Any(l => H.L(l, "member") == d.Member && H.S(l, "date") == date && H.S(l, "status") != "declined")) return Field("date", "You already asked for this day.");
    var ask = new JsonObject
    {
        ["id"] = Db.NextId(), ["member"] = d.Member, ["date"] = date, ["half"] = H.B(b, "half") ?? false, ["status"] = "requested",
        ["note"] = H.S(b, "note") ?? "", ["created_at"] = Now(), ["decided_at"] = null,
    };
    Db.Leave.Add(ask);
    return J(ask.DeepClone(), 201);
}));

// ---- Zingle, and the files this server hands out under its own base address ----

app.MapGet("api/auth/zingle", () =>
{
    lock (Db.Gate)
    {
        if (Db.Zingle?.DeepClone() is not JsonObject o) return Detail(404, "No Zingle.");
        (o["app"], o["still_url"], o["animated_url"]) = (true, Db.Base + "files/zingle/zingle-still.png", Db.Base + "files/zingle/zingle-animated.gif");
        return J(o);
    }
});

app.MapGet("files/{kind}/{name}", (string kind, string name) =>
{
    byte[]? bytes;
    lock (Db.Gate) bytes = Db.Blobs.GetValueOrDefault(kind + "/" + name);
    var type = Path.GetExtension(name) switch { ".png" => "image/png", ".gif" => "image/gif", ".jpg" => "image/jpeg", _ => "application/octet-stream" };
    return bytes is null ? Detail(404, "Not found.") : Results.Bytes(bytes, type);
});

Relay.Map(app, api);

// ---- /stub/: what an office admin or a colleague would do during a try ----

static void Merge(JsonObject into, JsonObject from)
{
    foreach (var (k, v) in from.ToList()) if (v is JsonObject vo && into[k] is JsonObject io) Merge(io, vo); else into[k] = v?.DeepClone();
}

var stub = app.MapGroup("stub");

stub.MapGet("state", (HttpRequest r) => Admin(r, b => J(new JsonObject
{
    ["base"] = Db.Base, ["policy_version"] = H.L(Db.Policy, "version"), ["blocklist_version"] = H.S(Db.Blocklist, "version"), ["update"] = Db.Update?.DeepClone(),
    ["members"] = Arr(Db.Members.Select(m => m.DeepClone())),
    ["devices"] = Arr(Db.Devices.Select(d => new JsonObject
    {
        ["id"] = d.Id, ["member_id"] = d.Member, ["member_name"] = Db.Name(d.Member), ["hostname"] = d.Host, ["removed"] = d.Removed, ["device_token"] = d.Token,
        ["serving_files"] = Db.Online(d), ["last_heartbeat_at"] = d.BeatAt?.ToString("o"), ["last_heartbeat"] = d.Beat?.DeepClone(),
    })),
    ["posted_counts"] = new JsonObject(Db.Posted.Select(p => KeyValuePair.Create(p.Key, (JsonNode?)p.Value.Count))),
    ["posted_latest"] = new JsonObject(Db.Posted.Select(p => KeyValuePair.Create(p.Key, (JsonNode?)Arr(p.Value.TakeLast(10).Select(x => x.DeepClone()))))),
})));

stub.MapPost("members", (HttpRequest r) => Admin(r, b =>
{
    var (name, email) = (H.S(b, "name")?.Trim() ?? "", H.S(b, "email")?.Trim().ToLowerInvariant() ?? "");
    var id = MemberId(H.S(b, "member_id") ?? string.Concat(Enumerable.Range(0, 8).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[Random.Shared.Next(32)])));
    if (name.Length == 0 || !email.Contains('@') || id is null) return Detail(400, "Give a name, an email and (optionally) a Member ID like ZM-XXXX-XXXX.");
    if (Db.Members.Any(m => H.S(m, "member_id") == id || H.S(m, "email") == email)) return Detail(400, "That email or Member ID is taken.");
    var m = new JsonObject { ["id"] = Db.NextId(), ["name"] = name, ["email"] = email, ["member_id"] = id, ["role"] = H.S(b, "role"), ["active"] = true };
    Db.Members.Add(m);
    foreach (var conv in Db.Conversations.Where(x => H.B(x, "everyone") == true)) conv["member_ids"]!.AsArray().Add(H.L(m, "id"));
    return J(m.DeepClone(), 201);
}));

stub.MapPost("messages", (HttpRequest r) => Admin(r, b =>
{
    if (H.S(b, "body") is not { Length: > 0 } body) return Field("body", "This field may not be blank.");
    var m = new JsonObject
    {
        ["id"] = Db.NextId(), ["to_member"] = Db.ActiveMember(b), ["title"] = H.S(b, "title") ?? "Message from your admin", ["body"] = body,
        ["severity"] = H.S(b, "severity") ?? "info", ["created_at"] = Now(), ["sender"] = "owner", ["read_by_member"] = false, ["read_by_owner"] = true,
        ["kind"] = H.S(b, "kind"), ["task_id"] = H.L(b, "task_id"),
    };
    Db.Messages.Add(m);
    return J(m.DeepClone(), 201);
}));

stub.MapPost("tasks", (HttpRequest r) => Admin(r, b =>
{
    if (H.S(b, "title") is not { Length: > 0 } title) return Field("title", "This field may not be blank.");
    var (member, now) = (Db.ActiveMember(b), Now());
    var steps = (b["steps"] as JsonArray ?? []).Select((s, i) => new JsonObject
        { ["id"] = i + 1, ["title"] = s is JsonObject o ? H.S(o, "title") : s?.ToString(), ["done"] = false, ["owner_id"] = H.L(s, "owner_id") });
    var t = new JsonObject
    {
        ["id"] = Db.NextId(), ["member"] = member, ["member_name"] = Db.Name(member), ["title"] = title, ["note"] = H.S(b, "note") ?? "",
        ["due_at"] = H.S(b, "due_at"), ["priority"] = H.S(b, "priority") ?? "normal", ["steps"] = Arr(steps), ["status"] = "sent", ["help_note"] = "",
        ["created_at"] = now, ["updated_at"] = now, ["status_changed_at"] = now, ["status_changed_by"] = "owner",
        ["activity"] = new JsonArray(new JsonObject { ["at"] = now, ["by"] = "owner", ["action"] = "sent" }),
    };
    Db.Tasks.Add(t);
    Db.TaskChat[H.L(t, "id")!.Value] = [];
    return J(Db.TaskOut(t, member), 201);
}));

stub.MapPost("tasks/{id:long}/status", (HttpRequest r, long id) => Admin(r, b =>
{
    var (status, now) = (H.S(b, "status") ?? "approved", Now());
    if (status is not ("approved" or "cancelled" or "progress" or "sent")) return Field("status", "Use approved, cancelled, progress (reopen) or sent.");
    if (Db.Tasks.FirstOrDefault(t => H.L(t, "id") == id) is not { } t) return Detail(404, "No such task.");
    (t["status"], t["status_changed_at"], t["status_changed_by"], t["updated_at"]) = (status, now, "owner", now);
    if (status == "progress") t["reopen_note"] = H.S(b, "note") ?? "Please have another look.";
    var act = new JsonObject { ["at"] = now, ["by"] = "owner", ["action"] = status == "progress" ? "reopen" : status, ["note"] = H.S(b, "note") };
    if (t["activity"] is JsonArray acts) acts.Add(act); else t["activity"] = new JsonArray(act);
    return J(Db.TaskOut(t, H.L(t, "member") ?? 0));
}));

stub.MapPost("chat", (HttpRequest r) => Admin(r, b =>
{
    var from = H.L(b, "from_member_id") ?? 0;
    var task = H.L(b, "task_id") is { } tid ? Db.Tasks.FirstOrDefault(t => H.L(t, "id") == tid) : null;
    if (H.L(b, "task_id") is not null && task is null) return Detail(404, "No such task.");
    var conv = task is not null ? null : H.L(b, "conversation_id") is { } cid ? Db.Conversations.FirstOrDefault(x => H.L(x, "id") == cid)
        : from > 0 ? Db.Direct(from, H.L(b, "to_member_id") ?? Db.ActiveMember(null)) : null;
    if (conv is null && task is null) return Detail(400, "Name a conversation_id, a task_id, or a from_member_id for a direct chat.");
    if (H.S(b, "file_name") is { } fileName)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(H.S(b, "file_text") ?? "Hello from the stand-in backend.\n");
        var f = Db.AddFile(fileName, bytes.Length, "text/plain", from, null);
        (f.Bytes, b["file_id"]) = (bytes, f.Id);
    }
    var id = H.L(conv, "id") ?? 0;
    var (line, refusal) = task is not null ? Db.TaskLine(from, b, task) : Db.Line(from, b, Db.ConvMsgs[id], "conv:" + id, H.S(conv, "name"));
    return line is null ? refusal! : J(line.DeepClone(), 201);
}));

stub.MapPost("leave/{id:long}", (HttpRequest r, long id) => Admin(r, b =>
{
    var status = H.S(b, "status") ?? "approved";
    if (status is not ("approved" or "declined")) return Field("status", "Use approved or declined.");
    if (Db.Leave.FirstOrDefault(l => H.L(l, "id") == id) is not { } l) return Detail(404, "No such leave request.");
    (l["status"], l["decided_at"]) = (status, Now());
    return J(l.DeepClone());
}));

stub.MapPost("policy", (HttpRequest r) => Admin(r, b =>
{
    var p = Db.Policy.DeepClone().AsObject();
    Merge(p, b);
    if (H.S(p["usb"], "mode") is not ("allow" or "read_only" or "block")) return Field("usb", "usb.mode must be allow, read_only or block.");
    if (p["web"] is JsonObject w && H.S(w, "mode") is not ("monitor" or "block")) return Field("web", "web.mode must be monitor or block.");
    p["version"] = (H.L(Db.Policy, "version") ?? 0) + 1;
    return J((Db.Policy = p).DeepClone());
}));

stub.MapPost("blocklist", (HttpRequest r) => Admin(r, b =>
{
    if (b["sites"] is not JsonObject sites) return Field("sites", "Send {\"sites\": {\"category\": [\"domain\", ...]}}.");
    Db.Blocklist = new JsonObject { ["version"] = "bl-" + Db.NextId(), ["sites"] = sites.DeepClone() };
    if (Db.Policy["web"] is JsonObject w) w["list_version"] = H.S(Db.Blocklist, "version");
    Db.Policy["version"] = (H.L(Db.Policy, "version") ?? 0) + 1;
    return J(Db.Blocklist.DeepClone());
}));

// A new zingle over the seeded one (its fields and files), or none today.
stub.MapPost("zingle", (HttpRequest r) => Admin(r, b =>
{
    var z = (Db.ZingleSeed ?? new JsonObject()).DeepClone().AsObject();
    Merge(z, b);
    (z["id"], z["updated_at"]) = (H.L(b, "id") ?? Db.NextId(), H.S(b, "updated_at") ?? Now());
    return J((Db.Zingle = z).DeepClone(), 201);
}));
stub.MapDelete("zingle", (HttpRequest r) => Admin(r, b => { Db.Zingle = null; return Results.NoContent(); }));

stub.MapPost("update", (HttpRequest r) => Admin(r, b => J(Db.OfferUpdate(b).DeepClone())));
stub.MapDelete("update", (HttpRequest r) => Admin(r, b => { Db.Update = null; return Results.NoContent(); }));

stub.MapPost("devices/{id:long}/usb-restore", (HttpRequest r, long id) => Admin(r, b =>
    Db.Devices.FirstOrDefault(d => d.Id == id) is { } d ? J(new JsonObject { ["usb_restore"] = d.UsbRestore = true }) : Detail(404, "No such device.")));

stub.MapDelete("devices/{id:long}", (HttpRequest r, long id) => Admin(r, b =>
    Db.Devices.FirstOrDefault(d => d.Id == id) is { } d ? J(new JsonObject { ["removed"] = d.Removed = true }) : Detail(404, "No such device.")));

stub.MapGet("files", (HttpRequest r) => Admin(r, b => J(Arr(Db.Files.Values.Select(f => new JsonObject
{
    ["file"] = Db.FileOut(f, 0), ["owner_device"] = f.Owner?.Id, ["chat_key"] = f.ChatKey, ["ticket"] = f.State == "ok" ? Relay.Ticket(f) : null,
})))));

app.Run();
