using System.IO;
using System.IO.Pipes;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Features.Web;
using System.Text;
using System.Text.Json;

namespace Belvafen.Agent.Core.Ipc;

/// <summary>
/// Client side of the agent's pipe protocol. Every method returns null when the agent is not running,
/// not reachable, too slow, or answers with something that cannot be read.
/// </summary>
public static class AgentPipeClient
{
    /// <summary>Null when the agent is not running or its reply cannot be read.</summary>
    public static async Task<AgentStatus?> GetStatusAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        var line = await ExchangeAsync(new PipeProtocol.Request(PipeProtocol.RequestTypes.Status), timeout, ct);
        try
        {
            // A null line means the exchange already failed, so no parse is tried.
            return line is null ? null : PipeProtocol.DeserializeStatus(line);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Asks the agent to check for a newer agent now.</summary>
    public static Task<PipeProtocol.EnrollAck?> RequestUpdateAsync(TimeSpan timeout, CancellationToken ct = default) =>
        SendAsync(new PipeProtocol.Request(PipeProtocol.RequestTypes.Update), timeout, ct);

    /// <summary>Hands the agent the foreground usage reports collected by the caller.</summary>
    public static Task<PipeProtocol.EnrollAck?> ReportUsageAsync(
        IReadOnlyList<ForegroundReport> usage, TimeSpan timeout, CancellationToken ct = default) =>
        SendAsync(new PipeProtocol.Request(PipeProtocol.RequestTypes.Usage, Usage: usage), timeout, ct);

    /// <summary>
    /// The current user's logged tasks, null when the agent is not running, does not know the request, or
    /// answers <c>supported=false</c>.
    /// </summary>
    public static async Task<TasksReply?> GetTasksAsync(TimeSpan timeout, CancellationToken ct = default) =>
        ParseTasks(await ExchangeAsync(new PipeProtocol.Request(PipeProtocol.RequestTypes.Tasks), timeout, ct));

    internal static TasksReply? ParseTasks(string? line)
    {
        try
        {
            var reply = line is null ? null : PipeProtocol.DeserializeTasks(line);
            // A reply that parses but says supported=false is treated the same as no agent, so
            // callers see only null for either case.
            return reply is { Supported: true } ? reply : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The current user's to-dos, null when the agent is not running, does not know the request, or
    /// answers <c>supported=false</c>.
    /// </summary>
    public static async Task<TodosReply?> GetTodosAsync(TimeSpan timeout, CancellationToken ct = default) =>
        ParseTodos(await ExchangeAsync(new PipeProtocol.Request(PipeProtocol.RequestTypes.Todos), timeout, ct));

    internal static TodosReply? ParseTodos(string? line)
    {
        try
        {
            var reply = line is null ? null : PipeProtocol.DeserializeTodos(line);
            // Same rule as ParseTasks: an unsupported reply is folded into null.
            return reply is { Supported: true } ? reply : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The user's recent conversations, optionally narrowed by <paramref name="focus"/>. Null when the agent
    /// is not running, does not know the request, or answers <c>supported=false</c>.
    /// </summary>
    public static async Task<ChatReply?> GetChatAsync(string? focus, TimeSpan timeout, CancellationToken ct = default) =>
        ParseChat(await ExchangeAsync(new PipeProtocol.Request(PipeProtocol.RequestTypes.Chat, Focus: focus), timeout, ct));

    internal static ChatReply? ParseChat(string? line)
    {
        try
        {
            var reply = line is null ? null : PipeProtocol.DeserializeChat(line);
            // Same rule as ParseTasks: an unsupported reply is folded into null.
            return reply is { Supported: true } ? reply : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The files the user worked with, as asked by <paramref name="ask"/>. Null when the agent is not
    /// running, does not know the request, or answers <c>supported=false</c>.
    /// </summary>
    public static async Task<ChatFilesReply?> GetFilesAsync(FileAsk ask, TimeSpan timeout, CancellationToken ct = default) =>
        ParseFiles(await ExchangeAsync(new PipeProtocol.Request(PipeProtocol.RequestTypes.Files, File: ask), timeout, ct));

    internal static ChatFilesReply? ParseFiles(string? line)
    {
        try
        {
            var reply = line is null ? null : PipeProtocol.DeserializeFiles(line);
            // Same rule as ParseTasks: an unsupported reply is folded into null.
            return reply is { Supported: true } ? reply : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Null when the agent is absent or its reply cannot be read; otherwise the agent's
    /// acknowledgement.
    /// </summary>
    public static Task<PipeProtocol.EnrollAck?> SetPictureAsync(PictureChoice choice, TimeSpan timeout,
        CancellationToken ct = default) =>
        SendAsync(new PipeProtocol.Request(PipeProtocol.RequestTypes.Picture, Picture: choice), timeout, ct);

    /// <summary>
    /// Email and member id are passed by position into the record's second and third parameters, so
    /// their order in Request must not change.
    /// </summary>
    public static Task<PipeProtocol.EnrollAck?> SubmitEnrollmentAsync(string email, string memberId,
        TimeSpan timeout, CancellationToken ct = default) =>
        SendAsync(new PipeProtocol.Request(PipeProtocol.RequestTypes.Enroll, email, memberId), timeout, ct);

    /// <summary>
    /// Shared path for every request answered with an EnrollAck; an unreadable reply becomes null
    /// rather than an exception.
    /// </summary>
    private static async Task<PipeProtocol.EnrollAck?> SendAsync(PipeProtocol.Request request, TimeSpan timeout,
        CancellationToken ct)
    {
        var line = await ExchangeAsync(request, timeout, ct);
        try
        {
            return line is null ? null : PipeProtocol.DeserializeAck(line);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Uses the fixed agent pipe name; the overload below takes the name as a parameter.
    /// </summary>
    private static Task<string?> ExchangeAsync(PipeProtocol.Request request, TimeSpan timeout, CancellationToken ct) =>
        ExchangeAsync(PipeProtocol.PipeName, request, timeout, ct);

    /// <summary>One request, one reply, on the agent's pipe.</summary>
    internal static async Task<string?> ExchangeAsync(string pipeName, PipeProtocol.Request request,
        TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            // The linked source combines the caller's token with the timeout, so the one token
            // ends connect, write and read together. Any of these then ends in
            // OperationCanceledException, which is caught below.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);

            // PipeOptions.Asynchronous is needed for the connect and I/O calls to honour
            // cancellation and not block a thread.
            await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(cts.Token);
            // The server is checked right after connecting and before any request is written, so
            // nothing is sent to a peer that fails the check.
            if (!PipePeers.IsTrustedService(pipe, AppContext.BaseDirectory))
            {
                return null;
            }

            using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
            // UTF8Encoding(false) writes no byte-order mark, since a BOM at the start of the line
            // would come before the JSON text the agent reads. AutoFlush pushes the line out at
            // once, so the read below does not wait on data still sitting in the writer's buffer.
            await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
            await writer.WriteLineAsync(PipeProtocol.Serialize(request).AsMemory(), cts.Token);
            // Only the first reply line is read; null is returned if the agent closes the pipe
            // without answering.
            return await reader.ReadLineAsync(cts.Token);
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or TimeoutException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
