/*
 * Both ends of the agent's pipe share these definitions: a caller builds a Request whose type
 * string selects which optional fields matter, and Serialize turns it into one line. The agent
 * reads that line with ReadRequestAsync and answers with an EnrollAck or a typed reply, serialized
 * through the matching overload. The client parses the reply with the matching Deserialize method.
 * Every conversion goes through PipeJsonContext, so a type sent over the pipe needs type info
 * there.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Features.Web;

namespace Belvafen.Agent.Core.Ipc;

/// <summary>
/// Wire format of the agent's named pipe: one JSON request line, answered by one JSON reply line.
/// </summary>
public static class PipeProtocol
{
    /// <summary>
    /// AgentPipeClient connects to this name, so both ends must compute the same value.
    /// </summary>
    public static string PipeName { get; } = AgentInstance.Suffixed("Belvafen.Agent", ".");

    /// <summary>Longest request line the agent reads.</summary>
    public const int MaxRequestChars = 262_144;

    public sealed record Request([property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("email")] string? Email = null,
        [property: JsonPropertyName("member_id")] string? MemberId = null,
        [property: JsonPropertyName("usage")] IReadOnlyList<ForegroundReport>? Usage = null,
        [property: JsonPropertyName("picture")] PictureChoice? Picture = null,
        [property: JsonPropertyName("focus")] string? Focus = null,
        [property: JsonPropertyName("file")] FileAsk? File = null);

    /// <summary>
    /// AgentPipeClient.SendAsync expects this shape as the reply to enroll, update, usage and
    /// picture requests.
    /// </summary>
    public sealed record EnrollAck([property: JsonPropertyName("accepted")] bool Accepted,
        [property: JsonPropertyName("message")] string? Message);

    /// <summary>
    /// These strings are the literal "type" values on the wire, so renaming one breaks an agent and
    /// client that disagree on it.
    /// </summary>
    public static class RequestTypes
    {
        public const string Status = "status";
        public const string Enroll = "enroll";
        public const string Update = "update";
        public const string Usage = "usage";
        public const string Tasks = "tasks";
        public const string Todos = "todos";
        public const string Picture = "picture";
        public const string Chat = "chat";
        public const string Files = "files";
    }

    public const string NotSupportedMessage = "not supported";
    /// <summary>
    /// One shared instance serves as the reply with Accepted false; record positional properties
    /// are init-only, so sharing it cannot leak changes.
    /// </summary>
    public static readonly EnrollAck NotSupported = new(false, NotSupportedMessage);

    /// <summary>True for the states in which the agent takes a sign-up.</summary>
    public static bool AcceptsEnrollment(AgentState state) =>
        state is AgentState.NotEnrolled or AgentState.Rejected;

    internal static string Serialize(Request request) =>
        JsonSerializer.Serialize(request, PipeJsonContext.Default.Request);

    internal static Request? DeserializeRequest(string line) =>
        JsonSerializer.Deserialize(line, PipeJsonContext.Default.Request);

    public static string Serialize(AgentStatus status) =>
        JsonSerializer.Serialize(status, PipeJsonContext.Default.AgentStatus);

    /// <summary>
    /// Malformed JSON throws JsonException rather than returning null, and AgentPipeClient catches
    /// it.
    /// </summary>
    public static AgentStatus? DeserializeStatus(string line) =>
        JsonSerializer.Deserialize(line, PipeJsonContext.Default.AgentStatus);

    public static string Serialize(EnrollAck ack) =>
        JsonSerializer.Serialize(ack, PipeJsonContext.Default.EnrollAck);

    public static EnrollAck? DeserializeAck(string line) =>
        JsonSerializer.Deserialize(line, PipeJsonContext.Default.EnrollAck);

    public static string Serialize(TasksReply reply) =>
        JsonSerializer.Serialize(reply, PipeJsonContext.Default.TasksReply);

    public static TasksReply? DeserializeTasks(string line) =>
        JsonSerializer.Deserialize(line, PipeJsonContext.Default.TasksReply);

    public static string Serialize(TodosReply reply) =>
        JsonSerializer.Serialize(reply, PipeJsonContext.Default.TodosReply);

    public static TodosReply? DeserializeTodos(string line) =>
        JsonSerializer.Deserialize(line, PipeJsonContext.Default.TodosReply);

    public static string Serialize(ChatReply reply) =>
        JsonSerializer.Serialize(reply, PipeJsonContext.Default.ChatReply);

    public static ChatReply? DeserializeChat(string line) =>
        JsonSerializer.Deserialize(line, PipeJsonContext.Default.ChatReply);

    public static string Serialize(ChatFilesReply reply) =>
        JsonSerializer.Serialize(reply, PipeJsonContext.Default.ChatFilesReply);

    public static ChatFilesReply? DeserializeFiles(string line) =>
        JsonSerializer.Deserialize(line, PipeJsonContext.Default.ChatFilesReply);

    /// <summary>
    /// Reads one request, or <c>null</c> when the line is not a valid one: blank, oversized, or not
    /// JSON.
    /// </summary>
    public static async Task<Request?> ReadRequestAsync(StreamReader reader, CancellationToken ct)
    {
        // At end of stream ReadLineAsync returns null, which IsNullOrWhiteSpace also rejects, so a
        // closed connection gives the same null as a blank line.
        var line = await reader.ReadLineAsync(ct);
        if (string.IsNullOrWhiteSpace(line) || line.Length > MaxRequestChars)
        {
            return null;
        }

        try
        {
            // A line holding just the JSON literal null also comes back as null here.
            return DeserializeRequest(line);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
