using System.Text.Json.Nodes;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Ipc;
using Belvafen.Agent.Core.Messages;

namespace Belvafen.Agent.Tests;

/// <summary>The tray's side of chat: the widget folder's outbox, and the pipe's chat and files answers.</summary>
internal sealed partial class AgentRun
{
    /// <summary>A run whose PC is enrolled as Alex (member 11) and has loaded its chat and files.</summary>
    public static async Task<AgentRun> StartConnectedAsync()
    {
        var run = await StartAsync();
        await run.EnrollAsync("alex.morgan@lanternfinch.example", "ZM-4K7M-2QXP");
        await run.WaitForAsync(s => s is { State: AgentState.Connected, ChatVersion: > 0, FilesVersion: > 0 });
        return run;
    }

    private MessageOutbox? _outbox;

    public MessageOutbox Outbox => _outbox ??= new MessageOutbox(new LocalWidgetFolder(WidgetFolder));

    /// <summary>Queues as the tray does, then waits until the service has taken every item from the outbox.</summary>
    public async Task QueueAsync(Action<MessageOutbox> append)
    {
        append(Outbox);
        await Until(() => Task.FromResult(Outbox.All().All(i => i.Refused)));
        Assert.Empty(Outbox.All().Select(i => i.Error));
    }

    /// <summary>The pipe's chat answer for <paramref name="focus"/>, asked until <paramref name="done"/> holds.</summary>
    public async Task<ChatReply> ChatAsync(string? focus, Func<ChatReply, bool> done)
    {
        ChatReply? reply = null;
        await Until(async () => (reply = PipeProtocol.DeserializeChat((await AskAsync(new(PipeProtocol.RequestTypes.Chat, Focus: focus)))!)) is { } r && done(r));
        return reply!;
    }

    /// <summary>The pipe's files answer: <paramref name="ask"/> once, then plain refreshes until <paramref name="done"/> holds.</summary>
    public async Task<ChatFilesReply> FilesAsync(FileAsk? ask, Func<ChatFilesReply, bool> done)
    {
        ChatFilesReply? reply = null;
        await Until(async () =>
        {
            reply = PipeProtocol.DeserializeFiles((await AskAsync(new(PipeProtocol.RequestTypes.Files, File: ask)))!);
            ask = null;
            return reply is { } r && done(r);
        });
        return reply!;
    }

    /// <summary>A stand-in route's answer, once <paramref name="done"/> holds for it.</summary>
    public async Task<JsonNode> StubUntilAsync(string route, Func<JsonNode, bool> done)
    {
        JsonNode? answer = null;
        await Until(async () => done(answer = (await StubAsync(HttpMethod.Get, route))!));
        return answer!;
    }

    /// <summary>The stand-in's record of the chat file named <paramref name="name"/>, once <paramref name="done"/> holds for it.</summary>
    public async Task<JsonNode> StubFileAsync(string name, Func<JsonNode, bool> done) =>
        (await StubUntilAsync("files", files => files.AsArray().FirstOrDefault(f => f!["file"]!["name"]!.GetValue<string>() == name) is { } f && done(f)))
            .AsArray().First(f => f!["file"]!["name"]!.GetValue<string>() == name)!;

    /// <summary>A colleague's fetch of a relay URL from byte <paramref name="from"/>; null when nothing came within <paramref name="seconds"/>.</summary>
    public async Task<byte[]?> FetchAsync(string url, long from = 0, int seconds = 20)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (from > 0) request.Headers.Range = new(from, null);
        try
        {
            using var response = await _http.SendAsync(request, cts.Token);
            return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync(cts.Token) : null;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }
}
