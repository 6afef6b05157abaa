/*
 * Defines the JSON message shapes carried over the pipe and a source-generated serializer context
 * registering them. Each incoming request deserializes into one flat Request type whose optional
 * fields let every op carry only the values it uses, while the other registered types are replies
 * and reports. The context applies camelCase naming, so PascalCase reply properties become
 * lowercase-initial keys on the wire.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Features.Web;
using Belvafen.Agent.Core.Work;

namespace Belvafen.Agent.Core.Ipc;

internal sealed class PipeProtocol
{
    public sealed class Request { [JsonConverter(typeof(FlexibleStringConverter))] public string? op { get; set; } [JsonConverter(typeof(FlexibleStringConverter))] public string? x { get; set; } public string? name { get; set; } public string? email { get; set; } public string? version { get; set; } public string? body { get; set; } public string? text { get; set; } public long? id { get; set; } public string? tag { get; set; } public string? title { get; set; } public string? date { get; set; } public string? time { get; set; } public int? minutes { get; set; } public int? spentMinutes { get; set; } public string? status { get; set; } public string? domain { get; set; } public bool? @override { get; set; } public bool? onlyIfPicture { get; set; } public bool? onlyThisMedia { get; set; } public bool? incremental { get; set; } public bool? active { get; set; } public bool? enabled { get; set; } public bool? appsAndWebsites { get; set; } public bool? transfers { get; set; } public bool? transferDetails { get; set; } public bool? remoteAndInstalls { get; set; } public bool? workHours { get; set; } public bool? any { get; set; } public long since { get; set; } }

    /// <summary>
    /// Serialized through PipeJsonContext's camelCase policy, so its keys appear as identified,
    /// name and email.
    /// </summary>
    public sealed class EnrollAck
    {
        public bool Identified { get; set; }
        public string? Name { get; set; }
        public string? Email { get; set; }
    }
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(PipeProtocol.Request)), JsonSerializable(typeof(ForegroundReport)), JsonSerializable(typeof(List<ForegroundReport>)),
 JsonSerializable(typeof(PipeProtocol.EnrollAck))]
[JsonSerializable(typeof(AgentStatus))]
[JsonSerializable(typeof(TasksReply))]
[JsonSerializable(typeof(TodosReply))]
[JsonSerializable(typeof(PictureStatus))]
[JsonSerializable(typeof(PictureChoice))]
[JsonSerializable(typeof(ZingleStatus))]
[JsonSerializable(typeof(ChatReply))]
[JsonSerializable(typeof(ChatFilesReply))]
[JsonSerializable(typeof(FileAsk))]
internal sealed partial class PipeJsonContext : JsonSerializerContext;
