using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging.Abstractions;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Messages;

namespace Belvafen.Agent.Tests;

/// <summary>Team chat, leave and chat files as the service runs them: the tray's outbox in, the pipe and the stand-in out.</summary>
public class ChatTests
{
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, 4];

    [Fact]
    public async Task ThreadShowsColleaguesLinesMarksThemReadAndTakesSendEditDeleteReport()
    {
        await using var run = await AgentRun.StartConnectedAsync();
        var list = await run.ChatAsync(null, c => c.Backend == "on");
        Assert.Equal(2, Conv(list, 101).Unread);

        // Opening the thread loads it and marks it read on the backend: Alex is among those who saw Priya's line.
        var opened = await run.ChatAsync("conv:101", c => Line(c, 501)?.SeenNames?.Contains("Alex Morgan") == true);
        Assert.Equal(0, Conv(opened, 101).Unread);
        await run.StubAsync(HttpMethod.Post, "chat", new { conversation_id = 101, from_member_id = 12, body = "Tea anyone?" });
        await run.ChatAsync("conv:101", c => Line(c, "Tea anyone?") is { ByMemberId: 12, SeenNames: { } seen } && seen.Contains("Alex Morgan"));

        await run.QueueAsync(o => o.AppendChat("send", "conv:101", "Yes please", messageId: 501));
        var sent = Line(await run.ChatAsync("conv:101", c => Line(c, "Yes please") is not null), "Yes please")!;
        Assert.True(sent.Mine);
        Assert.Equal(501L, sent.ReplyToId);
        await run.QueueAsync(o => o.AppendChat("edit", "conv:101", "Yes please, no sugar", sent.Id));
        await run.ChatAsync("conv:101", c => Line(c, sent.Id) is { Edited: true, Body: "Yes please, no sugar" });
        await run.QueueAsync(o => o.AppendChat("delete", "conv:101", null, sent.Id));
        await run.ChatAsync("conv:101", c => Line(c, sent.Id) is { Deleted: true });

        await run.QueueAsync(o => o.AppendChat("report", "conv:101", "Not kind", 502));
        var report = (await run.StubAsync(HttpMethod.Get, "state"))!["posted_latest"]!["reports"]!.AsArray().Single()!;
        Assert.Equal((101L, 502L, "Not kind"),
            (report["conversation_id"]!.GetValue<long>(), report["message_id"]!.GetValue<long>(), report["note"]!.GetValue<string>()));
    }

    [Fact]
    public async Task ListTakesPeoplePinsMutesReadUnreadAndStartsADirectChat()
    {
        await using var run = await AgentRun.StartConnectedAsync();
        var list = await run.ChatAsync(null, c => c.Backend == "on" && c.People is { Count: > 0 });
        Assert.Equal(new long[] { 12, 13 }, list.People!.Select(p => p.MemberId).Order());

        await run.QueueAsync(o => o.AppendChat("pin", "conv:101"));
        await run.QueueAsync(o => o.AppendChat("mute", "conv:102"));
        await run.QueueAsync(o => o.AppendChat("read", "conv:101"));
        await run.ChatAsync(null, c => Conv(c, 101) is { Pinned: true, Unread: 0 } && Conv(c, 102).Muted);
        await run.QueueAsync(o => o.AppendChat("unread", "conv:101"));
        await run.ChatAsync(null, c => Conv(c, 101).Unread == 1);

        // The first line to Sam starts the direct chat; the list then comes from the backend again.
        await run.QueueAsync(o => o.AppendChat("send", "direct:13", "Hi Sam", memberId: 13));
        list = await run.ChatAsync(null, c => c.Conversations!.Any(x => x.WithMemberId == 13));
        var direct = list.Conversations!.Single(x => x.WithMemberId == 13);
        Assert.Equal(("direct", "Sam Okafor", "Hi Sam"), (direct.Kind, direct.Name, direct.Last?.Body));
        Assert.True(Conv(list, 101).Pinned && Conv(list, 102).Muted);
    }

    [Fact]
    public async Task TaskChatAndLeaveRequestsGoBothWays()
    {
        await using var run = await AgentRun.StartConnectedAsync();
        await run.ChatAsync("task:201", c => c.Thread is { Key: "task:201", Messages: { } m } && m.Any(x => x.Id == 601 && x.ByOwner));
        await run.QueueAsync(o => o.AppendChat("send", "task:201", "Prices are in"));
        await run.ChatAsync("task:201", c => Line(c, "Prices are in") is { Mine: true, TaskId: 201 });

        await run.ChatAsync("leave", c => c.Leave?.Count == 2);
        var day = DateTime.Today.AddDays(20).ToString("yyyy-MM-dd");
        await run.QueueAsync(o => o.AppendLeave(new LeaveRequest(day, true, "Moving house")));
        var asked = (await run.ChatAsync("leave", c => c.Leave!.Any(l => l.Date == day))).Leave!.Single(l => l.Date == day);
        Assert.Equal((true, "requested", "Moving house"), (asked.Half, asked.Status, asked.Note));

        // The admin decides; the tray leaves the leave screen and opens it again, which reloads it.
        await run.StubAsync(HttpMethod.Post, $"leave/{asked.Id}", new { status = "declined" });
        await run.ChatAsync(null, _ => true);
        var decided = (await run.ChatAsync("leave", c => c.Leave!.Single(l => l.Id == asked.Id).Status == "declined")).Leave!;
        Assert.NotNull(decided.Single(l => l.Id == asked.Id).DecidedAt);
    }

    [Fact]
    public async Task SharedFilesAreRegisteredPostedHashedPreviewedServedMarkedGoneAndStopped()
    {
        await using var run = await AgentRun.StartConnectedAsync();
        var folder = Directory.CreateDirectory(Path.Combine(run.Root, "docs")).FullName;
        var (plan, budget, bytes) = (Path.Combine(folder, "plan.txt"), Path.Combine(folder, "budget.csv"), RandomNumberGenerator.GetBytes(300_000));
        File.WriteAllBytes(plan, bytes);
        File.WriteAllText(budget, "rent,1200\n");
        await run.QueueAsync(o => o.AppendChatFiles([
            new OutboxReply("", "The plan", DateTimeOffset.UtcNow, ChatKey: "conv:101", FilePath: plan, FileName: "plan.txt", FileSize: bytes.Length, ThumbB64: Convert.ToBase64String(Png)),
            new OutboxReply("", "", DateTimeOffset.UtcNow, ChatKey: OutboxReply.AdminKey, FilePath: budget, FileName: "budget.csv", FileSize: 10),
        ]));

        var planRecord = await run.StubFileAsync("plan.txt", f => f["file"]!["sha256"] is not null);
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(bytes)), planRecord["file"]!["sha256"]!.GetValue<string>());
        Assert.Equal(("conv:101", 1001L), (planRecord["chat_key"]!.GetValue<string>(), planRecord["owner_device"]!.GetValue<long>()));
        var budgetRecord = await run.StubFileAsync("budget.csv", f => f["chat_key"]!.GetValue<string>() == "admin");
        var planId = planRecord["file"]!["id"]!.GetValue<string>();
        var shared = (await run.FilesAsync(null, f => f.Shared is { Count: 2 })).Shared!;
        Assert.Equal("conv:101", shared.Single(s => s.Id == planId).ChatKey);

        var preview = (await run.FilesAsync(new FileAsk(FileAsk.Preview, planId), f => f.Previews!.Any(p => !p.Busy))).Previews!.Single();
        Assert.Equal(FileState.Done, preview.State);
        Assert.Equal(Png, File.ReadAllBytes(preview.Path!));
        Assert.StartsWith(run.WidgetFolder, preview.Path);

        // A colleague's fetch: the relay asks this PC, which pushes the file.
        await run.StubUntilAsync("state", s => s["devices"]![0]!["serving_files"]!.GetValue<bool>());
        var url = planRecord["ticket"]!["url"]!.GetValue<string>();
        Assert.Equal(bytes, await run.FetchAsync(url));
        Assert.Equal(bytes[250_000..], await run.FetchAsync(url, from: 250_000));

        // A file changed since it was shared is not served, and the backend is told it is gone.
        File.AppendAllText(budget, "food,300\n");
        Assert.Null(await run.FetchAsync(budgetRecord["ticket"]!["url"]!.GetValue<string>(), seconds: 4));
        await run.StubFileAsync("budget.csv", f => f["file"]!["state"]!.GetValue<string>() == "gone");

        await run.FilesAsync(new FileAsk(FileAsk.Stop, planId), f => f.Shared!.Count == 0);
        await run.StubFileAsync("plan.txt", f => f["file"]!["state"]!.GetValue<string>() == "stopped");
    }

    [Fact]
    public async Task ColleaguesFileDownloadsToAFreeNameInTheChosenFolder()
    {
        await using var run = await AgentRun.StartConnectedAsync();
        const string text = "Minutes of Monday's meeting\n";
        await run.StubAsync(HttpMethod.Post, "chat", new { conversation_id = 101, from_member_id = 12, body = "Notes", file_name = "notes.txt", file_text = text });
        var file = Line(await run.ChatAsync("conv:101", c => Line(c, "Notes")?.File is not null), "Notes")!.File!;
        Assert.Equal(("notes.txt", "Priya"), (file.Name, file.SenderFirst));
        Assert.False(file.Mine);

        var folder = Directory.CreateDirectory(Path.Combine(run.Root, "Downloads")).FullName;
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "my own notes");
        var ask = new FileAsk(FileAsk.Download, file.Id, file.Name, file.Size, Folder: folder, SenderFirst: file.SenderFirst);
        var done = (await run.FilesAsync(ask, f => f.Downloads!.Any(d => d.Id == file.Id && !d.Busy))).Downloads!.Single();
        Assert.Equal((FileState.Done, Path.Combine(folder, "notes (1).txt")), (done.State, done.Path));
        Assert.Equal(text, File.ReadAllText(done.Path!));
        Assert.Equal("my own notes", File.ReadAllText(Path.Combine(folder, "notes.txt")));
        Assert.Empty(Directory.GetFiles(folder, "*.part"));

        // A download that doesn't match the sha256 it was announced with is thrown away.
        var other = Directory.CreateDirectory(Path.Combine(run.Root, "Other")).FullName;
        var bad = (await run.FilesAsync(ask with { Folder = other, Sha256 = new string('0', 64) }, f => !f.Downloads!.Single().Busy)).Downloads!.Single();
        Assert.Equal(FileState.Failed, bad.State);
        Assert.Empty(Directory.GetFiles(other));
    }

    // ---- the rules the jobs rest on ----

    private static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
    private const string Guid1 = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";

    [Theory]
    [InlineData("""{"id":"f1","name":"a.pdf","size":"12","sender":{"name":"Priya Shah","first_name":"Priya"}}""", "f1 12 document Priya")]
    [InlineData("""{"id":7,"name":"b.png","size":3,"kind":"file","sender":"Sam Okafor"}""", "7 3 file Sam Okafor")]
    [InlineData("""{"name":"a.pdf"}""", null)]
    [InlineData("""[{"id":"f1"}]""", null)]
    [InlineData("not json", null)]
    public void FileObjectsAreReadLeniently(string json, string? expected) =>
        Assert.Equal(expected, ChatFiles.FromJson(json) is { } f ? $"{f.Id} {f.Size} {f.Kind} {f.SenderFirst ?? f.SenderName}" : null);

    [Theory]
    [InlineData("""{"allowed":true,"max_bytes":5000,"keep_days":7}""", "True 5000 7")]
    [InlineData("""{"files":{"allowed":true,"max_bytes":"5000"}}""", "True 5000 30")]
    [InlineData("""{"allowed":true,"max_bytes":0,"keep_days":99999}""", "True 1073741824 3650")]
    [InlineData("""{}""", "False 1073741824 30")]
    [InlineData("""[]""", null)]
    public void SharingInfoIsReadBareOrWrapped(string json, string? expected) =>
        Assert.Equal(expected, ChatFiles.InfoFromJson(json) is { } i ? $"{i.Allowed} {i.MaxBytes} {i.KeepDays}" : null);

    [Theory]
    [InlineData("""{"ticket":"t1","wait_url":"https://relay.example/wait","push_base":"https://relay.example/push/?x=1","expires_at":"2026-03-08T12:00:00Z"}""", "2026-03-08 12:00:00Z")]
    [InlineData("""{"ticket":"t1","wait_url":"http://127.0.0.1:5080/wait","push_base":"https://relay.example/push","expires_in":3600}""", "2026-03-01 13:00:00Z")]
    [InlineData("""{"ticket":"t1","wait_url":"https://relay.example/wait","push_base":"https://relay.example/push","expires_at":"2026-03-01T11:59:00Z"}""", null)]
    [InlineData("""{"ticket":"t1","wait_url":"https://relay.example/wait","push_base":"https://relay.example/push"}""", null)]
    [InlineData("""{"ticket":"t1","wait_url":"http://relay.example/wait","push_base":"https://relay.example/push","expires_in":3600}""", null)]
    [InlineData("""{"ticket":"","wait_url":"https://relay.example/wait","push_base":"https://relay.example/push","expires_in":3600}""", null)]
    public void ServeTicketNeedsRelayUrlsAndAnExpiryStillAhead(string json, string? expires)
    {
        var ticket = ChatFiles.ServeTicketFromJson(json, Now);
        Assert.Equal(expires, ticket?.ExpiresAt.ToString("u"));
        if (ticket is not null) Assert.Equal("https://relay.example/push/j%2F1?t=t1", ticket.PushUrl("j/1").AbsoluteUri);
    }

    [Theory]
    [InlineData("""{"url":"https://r.example/f","inline_url":"https://r.example/i","status_url":"https://r.example/s","expires_at":"2026-03-01T12:30:00Z"}""", "https://r.example/f https://r.example/i https://r.example/s")]
    [InlineData("""{"url":"http://127.0.0.1:5080/f","inline_url":"http://r.example/i","expires_in":60}""", "http://127.0.0.1:5080/f http://127.0.0.1:5080/f -")]
    [InlineData("""{"url":"http://r.example/f","expires_in":60}""", null)]
    [InlineData("""{"url":"https://r.example/f","expires_at":"2026-03-01T12:00:00Z"}""", null)]
    public void FileTicketNeedsARelayUrlAndAnExpiryStillAhead(string json, string? expected) =>
        Assert.Equal(expected, ChatFiles.TicketFromJson(json, Now) is { } t ? $"{t.Url} {t.InlineUrl} {t.StatusUrl?.ToString() ?? "-"}" : null);

    [Theory]
    [InlineData($$"""[{"id":"{{Guid1}}","name":"a.pdf","chat_key":"conv:1"},{"id":"../etc","name":"x"}]""", Guid1)]
    [InlineData($$"""{"results":[{"id":"3F2504E0-4F89-11D3-9A0C-0305E82C3301"}]}""", Guid1)]
    [InlineData("""{"items":[]}""", "")]
    [InlineData("""{"detail":"Not found."}""", null)]
    public void SharedListSkipsBadIdsAndTakesAnyWrapper(string json, string? ids) =>
        Assert.Equal(ids, ChatFiles.SharedFromJson(json) is { } list ? string.Join(",", list.Select(f => f.Id)) : null);

    [Theory]
    [InlineData("""{"job":"j1","file_id":"3F2504E0-4F89-11D3-9A0C-0305E82C3301","offset":10}""", $"j1 {Guid1} 10")]
    [InlineData($$"""{"job":42,"file_id":"{{Guid1}}","offset":-5}""", $"42 {Guid1} 0")]
    [InlineData("""{"job":"j1","file_id":"../../secret"}""", null)]
    [InlineData($$"""{"file_id":"{{Guid1}}"}""", null)]
    [InlineData("null", null)]
    public void RelayJobNeedsAJobAndAValidFileId(string json, string? expected) =>
        Assert.Equal(expected, ChatFiles.JobFromJson(json) is { } j ? $"{j.Job} {j.FileId} {j.Offset}" : null);

    [Theory]
    [InlineData("https://relay.example/x", true)]
    [InlineData("http://127.0.0.1:5080/x", true)]
    [InlineData("http://relay.example/x", false)]
    [InlineData("ftp://127.0.0.1/x", false)]
    [InlineData("relay/x", false)]
    public void RelayUrlsAreHttpsOrLoopbackOnly(string url, bool ok) =>
        Assert.Equal(ok, ChatFiles.RelayUri(url) is not null);

    [Theory]
    [InlineData("reports/2026/q1.pdf", "q1.pdf")]
    [InlineData(@"..\..\Windows\evil.exe", "evil.exe")]
    [InlineData("a<b>:c|d?.txt", "a_b__c_d_.txt")]
    [InlineData("notes. . ", "notes")]
    [InlineData("Com1.txt", "_Com1.txt")]
    [InlineData("..", "file")]
    public void SafeNameIsOneHarmlessWindowsName(string name, string expected) =>
        Assert.Equal(expected, ChatFiles.SafeName(name));

    [Fact]
    public void SafeNameKeepsTheExtensionOfALongName() =>
        Assert.Equal(new string('a', 146) + ".pdf", ChatFiles.SafeName(new string('a', 300) + ".pdf"));

    [Theory]
    [InlineData("", "a.pdf", "a.pdf")]
    [InlineData("a.pdf", "a.pdf", "a (1).pdf")]
    [InlineData("a.pdf,a (1).pdf", "sub/a.pdf", "a (2).pdf")]
    public void FreeNameCountsUpPastTakenNames(string taken, string name, string expected)
    {
        var folder = CoreRulesTests.TempDir();
        foreach (var t in taken.Split(',', StringSplitOptions.RemoveEmptyEntries)) File.WriteAllText(Path.Combine(folder, t), "");
        Assert.Equal(Path.Combine(folder, expected), ChatFiles.FreeName(folder, name, null));
    }

    [Theory]
    [InlineData("Install.MSI", true)]
    [InlineData("backup.zip", true)]
    [InlineData("trick.exe. ", true)]
    [InlineData("report.pdf", false)]
    public void RunnableFilesAndArchivesAreRisky(string name, bool risky) =>
        Assert.Equal(risky, ChatFiles.IsRisky(name));

    [Theory]
    [InlineData(" 9F86D081884C7D659A2FEAA0C55AD015A3BF4F1B2B0B822CD15D6C15B0F00A08 ", "9f86d081884c7d659a2feaa0c55ad015a3bf4f1b2b0b822cd15d6c15b0f00a08")]
    [InlineData("9f86d081884c7d659a2feaa0c55ad015a3bf4f1b2b0b822cd15d6c15b0f00a0", null)]
    [InlineData("zz86d081884c7d659a2feaa0c55ad015a3bf4f1b2b0b822cd15d6c15b0f00a08", null)]
    public void HashIsSixtyFourLowerHexDigits(string hash, string? expected) =>
        Assert.Equal(expected, ChatFiles.NormalHash(hash));

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public async Task AnExistingPartContinuesWhereItStopped(bool relayResumes, bool toTarget)
    {
        var folder = CoreRulesTests.TempDir();
        var part = toTarget
            ? ChatFiles.PartPath(Guid1, "ignored.pdf", null, Path.Combine(folder, "Q1 report.pdf"))
            : ChatFiles.PartPath(Guid1, "Q1 report.pdf", folder, null);
        Assert.Equal(Path.Combine(folder, $"Q1 report.pdf.{Guid1}.part"), part);

        var whole = "0123456789"u8.ToArray();
        File.WriteAllBytes(part, whole[..4]);
        long? from = null;
        using var http = new HttpClient(new Answer(request =>
        {
            from = request.Headers.Range?.Ranges.Single().From;
            if (!relayResumes) return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(whole) };
            var rest = new ByteArrayContent(whole[4..]);
            rest.Headers.ContentRange = new ContentRangeHeaderValue(4, 9, 10);
            return new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = rest };
        })) { BaseAddress = new Uri("http://127.0.0.1/") };

        RelayFetchResult result;
        await using (var stream = new FileStream(part, FileMode.OpenOrCreate, FileAccess.ReadWrite))
            result = await new ChatFileTransfer(http).FetchAsync(new Uri("http://127.0.0.1/relay/fetch/t"), stream, 10, null, CancellationToken.None);
        Assert.Equal((RelayFetchOutcome.Done, 10L, 4L), (result.Outcome, result.Length, from));
        Assert.Equal(whole, File.ReadAllBytes(part));
    }

    [Fact]
    public async Task BackendDownloadThatTimesOutFailsAndCanBeAskedAgain()
    {
        var folder = CoreRulesTests.TempDir();
        using var http = new HttpClient(new Answer(_ => throw new TaskCanceledException())) { BaseAddress = new Uri("http://127.0.0.1/") };
        var sync = new ChatFileSync(new BackendClient(http), new ChatFileTransfer(http), new MessageOutbox(folder),
            new LocalWidgetFolder(folder), new LocalUserFiles(), NullLogger<ChatFileSync>.Instance, folder);
        var ask = new FileAsk(FileAsk.Download, Guid1, "a.txt", 3, folder, Legacy: true);
        sync.Ask(ask);
        await sync.SyncFetchAsync("token", CancellationToken.None);
        await sync.IdleAsync();
        Assert.Equal(FileState.Failed, sync.Snapshot.Downloads!.Single().State);
        Assert.Empty(Directory.GetFiles(folder, "*.part"));
        Assert.True(sync.Ask(ask).Downloads!.Single().Busy);
    }

    private static TeamConversation Conv(ChatReply reply, long id) => reply.Conversations!.Single(c => c.Id == id);
    private static TeamMessage? Line(ChatReply reply, long id) => reply.Thread?.Messages?.FirstOrDefault(m => m.Id == id);
    private static TeamMessage? Line(ChatReply reply, string body) => reply.Thread?.Messages?.FirstOrDefault(m => m.Body == body);

    private sealed class Answer(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => Task.FromResult(answer(request));
    }
}
