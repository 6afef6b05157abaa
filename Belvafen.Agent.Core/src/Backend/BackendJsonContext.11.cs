/*
 * Declares the compile-time System.Text.Json metadata for the request, response and policy types
 * exchanged with the backend, so they serialize without runtime reflection. The source generator
 * fills in the partial class body, and callers pass this context, or one of its type-info
 * properties, to the serializer. A type that is not registered below, including an array shape of
 * a registered type, has no metadata in this context.
 */
using System.Text.Json.Serialization;
using Belvafen.Agent.Core.Features.Web;
using Belvafen.Agent.Core.Policy;

namespace Belvafen.Agent.Core.Backend;

// Property names are written in lower snake case, so a property named AgentId maps to "agent_id".
// When reading, numeric properties accept a quoted value such as "42" as well as 42.
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    NumberHandling = JsonNumberHandling.AllowReadingFromString)]
[JsonSerializable(typeof(EnrollRequest))]
[JsonSerializable(typeof(EnrollResponse))]
[JsonSerializable(typeof(HeartbeatRequest))]
[JsonSerializable(typeof(HeartbeatResponse))]
[JsonSerializable(typeof(AgentPolicy))]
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
internal sealed partial class BackendJsonContext : JsonSerializerContext;
