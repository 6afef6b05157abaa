/*
 * Supplies compile-time System.Text.Json metadata for the backend request, response, policy and
 * task types, so serializers built on it avoid runtime reflection. The source generator fills in
 * this partial class from the attributes, and every root type, including each array or dictionary
 * form, needs its own entry, as DeviceTask and DeviceTask[] show.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belvafen.Agent.Core.Features.Web;
using Belvafen.Agent.Core.Policy;

namespace Belvafen.Agent.Core.Backend;

// Property names are written and matched in lower snake case, so a property LastSeenAt maps to
// "last_seen_at". Numeric properties also accept quoted values when reading, so "42" reads as 42,
// while writing still emits plain numbers.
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
