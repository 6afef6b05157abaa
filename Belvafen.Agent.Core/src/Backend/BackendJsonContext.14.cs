/*
 * Declares a System.Text.Json source-generated serializer context covering the request and
 * response types exchanged with the backend, so their serialization metadata is built at compile
 * time rather than through runtime reflection. The generator fills in this partial class with a
 * static Default instance and one JsonTypeInfo property per listed type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using Belvafen.Agent.Core.Features.Web;

namespace Belvafen.Agent.Core.Backend
{
    // Snake-case naming maps a property such as DeviceId to "device_id". AllowReadingFromString
    // lets reads accept a quoted number like "42", while writes still emit plain numbers. Arrays
    // and the dictionary are listed separately so they can be serialized at the top level.
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower, NumberHandling = JsonNumberHandling.AllowReadingFromString)]
    [JsonSerializable(typeof(EnrollRequest))]
    [JsonSerializable(typeof(EnrollResponse))]
    [JsonSerializable(typeof(HeartbeatRequest))]
    [JsonSerializable(typeof(HeartbeatResponse))]
    [JsonSerializable(typeof(Belvafen.Agent.Core.Policy.AgentPolicy))]
    [JsonSerializable(typeof(WebBlockSet))]
    [JsonSerializable(typeof(EventUploadRequest))]
    [JsonSerializable(typeof(EventUploadResponse))]
    [JsonSerializable(typeof(AgentMessage[]))]
    [JsonSerializable(typeof(MemberReplyRequest))]
    [JsonSerializable(typeof(MemberFeedbackRequest))]
    [JsonSerializable(typeof(MemberIssueRequest))]
    [JsonSerializable(typeof(DeviceTask))]
    [JsonSerializable(typeof(DeviceTask[]))]
    [JsonSerializable(typeof(TaskActionRequest))]
    [JsonSerializable(typeof(DeviceTodo))]
    [JsonSerializable(typeof(DeviceTodo[]))]
    [JsonSerializable(typeof(DeviceTodoList))]
    [JsonSerializable(typeof(TodoSaveRequest))]
    [JsonSerializable(typeof(TodoDeleteRequest))]
    [JsonSerializable(typeof(AvatarPictureRequest))]
    [JsonSerializable(typeof(MetricUploadRequest))]
    [JsonSerializable(typeof(MetricUploadResponse))]
    [JsonSerializable(typeof(Dictionary<string, string[]>))]
    [JsonSerializable(typeof(ChatMessageRequest))]
    [JsonSerializable(typeof(ChatReportRequest))]
    [JsonSerializable(typeof(DirectChatRequest))]
    [JsonSerializable(typeof(ChatPrefsRequest))]
    [JsonSerializable(typeof(LeaveRequest))]
    [JsonSerializable(typeof(FileRegisterRequest))]
    [JsonSerializable(typeof(FilePatchRequest))]
    internal sealed partial class BackendJsonContext : JsonSerializerContext
    {
    }
}
