using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belvafen.Agent.Core.Ipc;

/// <summary>
/// Wire protocol for the named pipe between the agent and its tray UI: one
/// request per line from the UI, one JSON response line back. Replaces the
/// legacy C# agent's TCP loopback control channel.
/// </summary>
public static class PipeProtocol
{
    public static string DefaultPipeName(string buildKind) => $"belvafen-agent-{buildKind}";

    /// <returns>
    /// true = reply "ok"; false = reply "error" — the agent has no route for
    /// this type. A null result reprompts once; a second null throws (so a
    /// typo can't loop forever).
    /// </returns>
    public delegate Task<bool?> RequestHandler(Request req);

    public sealed class Request
    {
        public string Type { get; set; } = "";
        public string? Platform { get; set; }
        /// <summary>"new" or "continuing", for type "started".</summary>
        public string? Entry { get; set; }
        public string? Message { get; set; }
        public string? Title { get; set; }
        public string? Body { get; set; }
        public string? Prompt { get; set; }
    }

    public sealed class EnrollAck
    {
        public string Status { get; set; } = "";
        public string? Reason { get; set; }
    }

    /// <summary>
    /// Reads newline-delimited JSON requests off one client connection,
    /// dispatches through <paramref name="handler"/>, and writes a
    /// <c>{"status":"ok"}</c> / <c>{"status":"error"}</c> line back per
    /// request. Runs until the client disconnects or <paramref name="ct"/> fires.
    /// </summary>
    public static async Task ServeAsync(NamedPipeServerStream pipe, RequestHandler handler, CancellationToken ct)
    {
        // Both reader and writer leave the pipe open; the caller owns and disposes it.
        using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
        // No byte-order mark is written, so the first response line starts directly with JSON.
        using var writer = new StreamWriter(pipe, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), leaveOpen: true)
        {
            NewLine = "\n"
        };
        // Each reply is flushed as it is written, so the client can read it without waiting for
        // more output.
        writer.AutoFlush = true;

        while (!ct.IsCancellationRequested)
        {
            // Passing the token makes a pending read end by cancellation rather than waiting for
            // the next line.
            var line = await reader.ReadLineAsync(ct);
            // A null line means the client closed its end of the pipe, so this connection is
            // finished.
            if (line == null) return;
            // Blank lines get no reply, so only lines carrying a request are answered.
            if (line.Length == 0) continue;

            var ack = JsonSerializer.Serialize(
                new EnrollAck { Status = await DispatchAsync(handler, line) },
                PipeJsonContext.Default.EnrollAck);
            await writer.WriteLineAsync(ack);
        }
    }

    /// <summary>
    /// Maps one parsed request to a wire status. Unparseable JSON is "error"
    /// without consulting the handler — flow asserts on a bad request's reply.
    /// </summary>
    /// <remarks>
    /// The dispatch half of <see cref="ServeAsync"/>, split out so other
    /// transports — 1.5's Desktop WebSocket — can feed lines through the one
    /// shared handler and answer in the same wire format. A null result
    /// reprompts once; a second null throws, so a typo in a handler's switch
    /// can't loop forever.
    /// </remarks>
    public static async Task<string> DispatchAsync(RequestHandler handler, string line)
    {
        Request? req;
        try
        {
            req = JsonSerializer.Deserialize(line, PipeJsonContext.Default.Request);
        }
        catch (JsonException)
        {
            return "error";
        }
        // A literal JSON null deserializes without throwing and is answered like malformed JSON.
        if (req == null) return "error";

        // A null result means the handler did not settle the request; it is called a second time
        // with the same request, and a second null throws instead of retrying again.
        var routed = await handler(req);
        if (routed == null)
        {
            routed = await handler(req);
            if (routed == null)
            {
                throw new InvalidOperationException(
                    $"pipe request handler returned null twice for type \"{req.Type}\"");
            }
        }
        // Only an explicit true maps to "ok".
        return routed.Value ? "ok" : "error";
    }
}
