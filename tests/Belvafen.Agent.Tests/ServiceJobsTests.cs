using System.Text.Json.Nodes;
using Belvafen.Agent.Core.Features.Web;
using Belvafen.Agent.Core.Ipc;
using static Belvafen.Agent.Core.Ipc.PipeProtocol;

namespace Belvafen.Agent.Tests;

/// <summary>The service's jobs, run as the README starts it against the stand-in backend.</summary>
public class ServiceJobsTests
{
    private const string Alex = "alex.morgan@lanternfinch.example";

    [Fact]
    public async Task EnrollsThroughThePipeOnlyWithAMembersCredential()
    {
        await using var run = await AgentRun.StartAsync();
        Assert.Equal(AgentState.NotEnrolled, (await run.StatusAsync())!.State);

        Assert.True((await run.EnrollAsync(Alex, "ZM-0000-0000")).Accepted);
        var refused = await run.WaitForAsync(s => s.State == AgentState.Rejected);
        Assert.Contains("Member ID isn't right", refused.Message);
        Assert.False(File.Exists(Path.Combine(run.DataDirectory, "identity.json")));

        Assert.True((await run.EnrollAsync(Alex, "ZM-4K7M-2QXP")).Accepted);
        var connected = await run.WaitForAsync(s => s.State == AgentState.Connected && s.CompanyName != null);
        Assert.Equal(1001, connected.DeviceId);
        Assert.Equal("Lantern & Finch Ltd", connected.CompanyName);
        Assert.True(File.Exists(Path.Combine(run.DataDirectory, "identity.json")));

        // A connected PC takes no other credential.
        Assert.False((await run.EnrollAsync(Alex, "ZM-4K7M-2QXP")).Accepted);
    }

    [Fact]
    public async Task UnreachableBackendKeepsTheCredentialAndSaysSo()
    {
        await using var run = await AgentRun.StartAsync("http://127.0.0.1:9/");
        await run.EnrollAsync(Alex, "ZM-4K7M-2QXP");
        var status = await run.WaitForAsync(s => s.State == AgentState.NotEnrolled && s.Message != null);
        Assert.StartsWith("Can't reach Belvafen", status.Message);
        Assert.True(File.Exists(Path.Combine(run.DataDirectory, "pending-credential.json")));
    }

    [Fact]
    public async Task AnswersEveryPipeRequest()
    {
        await using var run = await AgentRun.StartAsync();
        await run.EnrollAsync(Alex, "ZM-4K7M-2QXP");
        var status = await run.WaitForAsync(s => s is { State: AgentState.Connected, TasksVersion: > 0, TodosVersion: > 0, ChatVersion: > 0 });
        Assert.True(status.Issues);
        Assert.Equal("on", status.Picture!.Backend);

        var tasks = DeserializeTasks((await run.AskAsync(new(RequestTypes.Tasks)))!)!;
        Assert.Contains(tasks.Tasks!, t => t.Id == 201);
        var todos = DeserializeTodos((await run.AskAsync(new(RequestTypes.Todos)))!)!;
        Assert.Equal(11, todos.MemberId);
        var chat = DeserializeChat((await run.AskAsync(new(RequestTypes.Chat, Focus: "conv:101")))!)!;
        Assert.Contains(chat.Conversations!, c => c.Id == 101);
        var files = DeserializeFiles((await run.AskAsync(new(RequestTypes.Files)))!)!;
        Assert.True(files.Info!.Allowed);

        Assert.Equal("saved", Ack(await run.AskAsync(new(RequestTypes.Picture, Picture: new PictureChoice("avatar", "fox")))).Message);
        Assert.True(Ack(await run.AskAsync(new(RequestTypes.Usage, Usage: [new ForegroundReport("chrome", "news.example", 2, 20)]))).Accepted);
        Assert.Equal(NotSupportedMessage, Ack(await run.AskAsync(new("bogus"))).Message);
    }

    [Fact]
    public async Task OfferedUpdateNeverInstallsWithoutItsSignatureCheck()
    {
        await using var run = await AgentRun.StartAsync();
        Assert.False(Ack(await run.AskAsync(new(RequestTypes.Update))).Accepted);
        await run.StubAsync(HttpMethod.Post, "update", new { version = "2.4.1" });
        await run.EnrollAsync(Alex, "ZM-4K7M-2QXP");
        await run.WaitForAsync(s => s.UpdateInstallable);

        Assert.True(Ack(await run.AskAsync(new(RequestTypes.Update))).Accepted);
        var failed = await run.WaitForAsync(s => s.UpdateStage == UpdateStages.Failed);
        Assert.Contains("wasn't installed", failed.UpdateMessage);
        Assert.Empty(Directory.GetFiles(Path.Combine(run.DataDirectory, "update"), "*.msi*"));
    }

    [Fact]
    public async Task HeartbeatReportsTheWorkDayUntilThePcIsRemoved()
    {
        await using var run = await AgentRun.StartAsync();
        await run.EnrollAsync(Alex, "ZM-4K7M-2QXP");
        await run.WaitForAsync(s => s.State == AgentState.Connected);
        Directory.CreateDirectory(run.WidgetFolder);
        File.WriteAllText(Path.Combine(run.WidgetFolder, "work-timing.json"),
            $$"""{"date":"{{DateTime.Now:yyyy-MM-dd}}","state":"Working","workedSeconds":120,"breakSeconds":0}""");

        JsonNode? beat = null;
        for (var i = 0; i < 80 && beat?["work_state"]?.GetValue<string>() != "working"; i++)
        {
            await Task.Delay(500);
            beat = (await run.StubAsync(HttpMethod.Get, "state"))!["devices"]![0]!["last_heartbeat"];
        }
        Assert.Equal(120, beat!["worked_seconds"]!.GetValue<long>());

        await run.StubAsync(HttpMethod.Delete, "devices/1001");
        var removed = await run.WaitForAsync(s => s.State == AgentState.Rejected, seconds: 45);
        Assert.True(removed.Removed);
        Assert.Null(removed.DeviceId);
        Assert.StartsWith("Lantern & Finch Ltd removed this PC", removed.Message);
        Assert.False(File.Exists(Path.Combine(run.DataDirectory, "identity.json")));
        Assert.True(File.Exists(Path.Combine(run.DataDirectory, "removed.json")));
    }

    private static EnrollAck Ack(string? line) => DeserializeAck(line!)!;
}
