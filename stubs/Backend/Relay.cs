// Stand-in for the Belvafen agent's backend: chat files, and the relay that moves a file's bytes from the sharing PC to whoever fetches it.
using System.Text.Json.Nodes;
using Microsoft.Net.Http.Headers;
using static Belvafen.Stub.Backend.H;

namespace Belvafen.Stub.Backend;

static class Relay
{
    public static void Map(WebApplication app, RouteGroupBuilder api)
    {
        const string files = "chat/files";
        api.MapGet(files, (HttpContext c) => Dev(c, (d, b) => J(new JsonObject
        {
            ["allowed"] = H.B(Db.ChatFiles, "allowed") ?? true, ["max_bytes"] = H.L(Db.ChatFiles, "max_bytes") ?? 1L << 30, ["keep_days"] = H.L(Db.ChatFiles, "keep_days") ?? 30,
        })));

        api.MapGet(files + "/serve-ticket", (HttpContext c) => Dev(c, (d, b) =>
        {
            if (d.Ticket.Length == 0) d.Ticket = Token();
            return J(new JsonObject
            {
                ["ticket"] = d.Ticket, ["wait_url"] = Db.Base + "relay/wait?t=" + d.Ticket, ["push_base"] = Db.Base + "relay/push",
                ["expires_at"] = DateTimeOffset.Now.AddDays(7).ToString("o"),
            });
        }));

        api.MapGet(files + "/shared", (HttpContext c) => Dev(c, (d, b) => J(Arr(Db.Files.Values.Where(f => f.Owner == d).Select(f => new JsonObject
        {
            ["id"] = f.Id, ["name"] = H.S(f.Info, "name"), ["size"] = f.Size, ["chat_key"] = f.ChatKey, ["created_at"] = H.S(f.Info, "created_at"),
            ["state"] = f.State, ["chat_name"] = f.ChatName,
        })))));

        api.MapPost(files, (HttpContext c) => Dev(c, (d, b) =>
        {
            if (H.B(Db.ChatFiles, "allowed") == false) return Detail(403, "Your admin has turned off file sharing.");
            var (name, size) = (H.S(b, "name")?.Trim() ?? "", H.L(b, "size") ?? 0);
            if (name.Length == 0) return Field("name", "This field may not be blank.");
            if (size <= 0) return Field("size", "The file is empty.");
            if (size > (H.L(Db.ChatFiles, "max_bytes") ?? 1L << 30)) return Field("size", "This file is larger than your plan allows.");
            byte[]? thumb = null;
            try { thumb = H.S(b, "thumb_b64") is { } t ? Convert.FromBase64String(t) : null; } catch (FormatException) { return Field("thumb_b64", "The preview is not valid base64."); }
            var f = Db.AddFile(name, size, H.S(b, "mime"), d.Member, d);
            f.Thumb = thumb;
            foreach (var k in new[] { "sha256", "width", "height", "duration_s", "batch_id" }) if (b[k] is { } v) f.Info[k] = v.DeepClone();
            if (thumb is not null) f.Info["thumb_url"] = Db.Base + $"api/devices/chat/files/{f.Id}/thumb/";
            return J(Db.FileOut(f, d.Member), 201);
        }));

        api.MapPatch(files + "/{id}", (HttpContext c, string id) => Dev(c, (d, b) =>
        {
            if (!Db.Files.TryGetValue(id, out var f) || f.Owner != d) return Detail(404, "No such file.");
            if (H.S(b, "sha256") is { } sha) f.Info["sha256"] = sha;
            if (H.B(b, "gone") == true) f.Info["state"] = "gone";
            return J(Db.FileOut(f, d.Member));
        }));

        api.MapPost(files + "/{id}/stop", (HttpContext c, string id) => Dev(c, (d, b) =>
        {
            if (!Db.Files.TryGetValue(id, out var f) || f.Owner != d) return Detail(404, "No such file.");
            f.Info["state"] = "stopped";
            return J(Db.FileOut(f, d.Member));
        }));

        api.MapPost(files + "/{id}/ticket", (HttpContext c, string id) => Dev(c, (d, b) => !Db.Files.TryGetValue(id, out var f) ? Detail(404, "No such file.")
            : f.State != "ok" ? Detail(410, "The sender stopped sharing this file.") : J(Ticket(f))));

        api.MapGet(files + "/{id}/thumb", (HttpContext c, string id) => Dev(c, (d, b) => Db.Files.GetValueOrDefault(id)?.Thumb is { } t
            ? Results.Bytes(t, t.Length > 3 && t[0] == 0x89 ? "image/png" : "image/jpeg") : Detail(404, "No preview.")));

        // The older direct download with the device token: the same bytes as a relay fetch.
        api.MapGet(files + "/{id}", async (HttpContext c, string id) =>
        {
            if (Auth(c) is null) return Detail(401, "This device is not known or was removed.");
            FileRec? f;
            lock (Db.Gate) f = Db.Files.GetValueOrDefault(id);
            return f is null || f.State != "ok" ? Detail(404, "No such file.") : await Deliver(c, f);
        });

        // The sharing PC's long poll: 204 when idle for 25 s, else the job a fetch made.
        app.MapGet("relay/wait", async (HttpContext c, string? t) =>
        {
            Device? d;
            lock (Db.Gate) d = Db.Devices.FirstOrDefault(x => x.Ticket == t && !x.Removed);
            if (d is null) return Detail(401, "Unknown serve ticket.");
            Interlocked.Increment(ref d.Waiting);
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(c.RequestAborted);
                cts.CancelAfter(TimeSpan.FromSeconds(25));
                while (true)
                    if (await d.Jobs.Reader.ReadAsync(cts.Token) is { Body.Task.IsCompleted: false } job)
                        return J(new JsonObject { ["job"] = job.Id, ["file_id"] = job.FileId, ["offset"] = job.Offset });
            }
            catch (OperationCanceledException) { return Results.NoContent(); }
            finally { Interlocked.Decrement(ref d.Waiting); d.WaitAt = DateTimeOffset.UtcNow; }
        });

        // The PC's push of the bytes for a job; it ends when the fetcher has them all (200) or went away (410).
        app.MapPut("relay/push/{job}", async (HttpContext c, string job, string? t) =>
        {
            Job? j;
            lock (Db.Gate) j = Db.Jobs.GetValueOrDefault(job);
            if (j is not null && j.Dev.Ticket != t) return Detail(403, "This serve ticket is not for this job.");
            if (j is null || !j.Body.TrySetResult(c.Request.Body)) return Detail(410, "Nobody is waiting for this file any more.");
            return await j.Done.Task ? Results.Ok() : Detail(410, "The receiver went away.");
        });

        app.MapGet("relay/status/{tok}", (string tok) =>
        {
            lock (Db.Gate)
                return Db.FetchTickets.TryGetValue(tok, out var ft) && Db.Files.TryGetValue(ft.File, out var f)
                    ? J(new JsonObject { ["online"] = f.Bytes is not null || f.Owner is { } o && Db.Online(o) }) : Detail(403, "Unknown ticket.");
        });

        app.MapGet("relay/fetch/{tok}", async (HttpContext c, string tok) =>
        {
            FileRec? f;
            lock (Db.Gate)
            {
                if (!Db.FetchTickets.TryGetValue(tok, out var ft) || ft.Until < DateTimeOffset.UtcNow) return Detail(403, "This link has expired.");
                f = Db.Files.GetValueOrDefault(ft.File);
            }
            return f is null || f.State != "ok" ? Detail(410, "The sender stopped sharing this file.") : await Deliver(c, f);
        });
    }

    /// <summary>A fetch ticket for one file, good for 30 minutes (call under the state lock).</summary>
    public static JsonObject Ticket(FileRec f)
    {
        var tok = Token();
        Db.FetchTickets[tok] = (f.Id, DateTimeOffset.UtcNow.AddMinutes(30));
        return new JsonObject
        {
            ["url"] = Db.Base + "relay/fetch/" + tok, ["inline_url"] = Db.Base + "relay/fetch/" + tok + "?inline=1",
            ["status_url"] = Db.Base + "relay/status/" + tok, ["expires_at"] = DateTimeOffset.Now.AddMinutes(30).ToString("o"), ["sha256"] = H.S(f.Info, "sha256"),
        };
    }

    /// <summary>A file's bytes from the Range offset: server-held bytes directly; else a job for the sharing PC's wait, whose push is streamed through.</summary>
    static async Task<IResult> Deliver(HttpContext c, FileRec f)
    {
        var disposition = new ContentDispositionHeaderValue(c.Request.Query.ContainsKey("inline") ? "inline" : "attachment");
        disposition.SetHttpFileName(H.S(f.Info, "name") ?? "file");
        c.Response.Headers.ContentDisposition = disposition.ToString();
        var mime = H.S(f.Info, "mime") ?? "application/octet-stream";
        if (f.Bytes is { } bytes) return Results.Bytes(bytes, mime, enableRangeProcessing: true);

        var offset = c.Request.GetTypedHeaders().Range?.Ranges.FirstOrDefault()?.From ?? 0;
        if (offset >= f.Size) return Results.StatusCode(416);
        if (f.Owner is not { } owner || !Db.Online(owner)) return Detail(503, "The sender's PC is offline.");
        var job = new Job(f.Id, offset, owner);
        lock (Db.Gate) Db.Jobs[job.Id] = job;
        try
        {
            owner.Jobs.Writer.TryWrite(job);
            Stream body;
            try { body = await job.Body.Task.WaitAsync(TimeSpan.FromSeconds(60), c.RequestAborted); }
            catch (Exception) when (job.Body.TrySetCanceled()) { return Detail(503, "The sender's PC did not answer."); }
            catch (Exception) { body = await job.Body.Task; }
            (c.Response.StatusCode, c.Response.ContentType, c.Response.ContentLength) = (offset > 0 ? 206 : 200, mime, f.Size - offset);
            if (offset > 0) c.Response.Headers.ContentRange = $"bytes {offset}-{f.Size - 1}/{f.Size}";
            await body.CopyToAsync(c.Response.Body, c.RequestAborted);
            await c.Response.CompleteAsync();
            job.Done.TrySetResult(true);
        }
        catch (Exception) { c.Abort(); }
        finally
        {
            job.Done.TrySetResult(false);
            lock (Db.Gate) Db.Jobs.Remove(job.Id);
        }
        return Results.Empty;
    }
}
