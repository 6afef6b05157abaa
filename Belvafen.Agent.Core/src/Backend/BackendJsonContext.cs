using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Features.Web;
using Belvafen.Agent.Core.Policy;

namespace Belvafen.Agent.Core.Backend;

// Properties go out as snake_case and numbers may arrive as strings,
// in a source-generated context: reflection-free and AOT-safe.
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    NumberHandling = JsonNumberHandling.AllowReadingFromString)]
// BackendClient
[JsonSerializable(typeof(EnrollRequest))]
[JsonSerializable(typeof(EnrollResponse))]
[JsonSerializable(typeof(HeartbeatRequest))]
[JsonSerializable(typeof(HeartbeatResponse))]
[JsonSerializable(typeof(AgentPolicy))]
[JsonSerializable(typeof(WebBlockSet))]
[JsonSerializable(typeof(EventUploadRequest))]
[JsonSerializable(typeof(EventUploadResponse))]
[JsonSerializable(typeof(AgentMessage[]))]            // Poll response element
[JsonSerializable(typeof(MemberReplyRequest))]
[JsonSerializable(typeof(MemberFeedbackRequest))]
[JsonSerializable(typeof(MemberIssueRequest))]        // review report
[JsonSerializable(typeof(DeviceTask))]                // task center — add / update
[JsonSerializable(typeof(DeviceTask[]))]              // task center — tasks query
[JsonSerializable(typeof(TaskActionRequest))]         // task center — start / complete / note
[JsonSerializable(typeof(DeviceTodo))]               // personal todo list — add / update
[JsonSerializable(typeof(DeviceTodo[]))]             // personal todo list — todos query
[JsonSerializable(typeof(DeviceTodoList))]           // personal todo list — one list (+steps) by id
[JsonSerializable(typeof(TodoSaveRequest))]          // personal todo list — create / update a list
[JsonSerializable(typeof(TodoDeleteRequest))]        // personal todo list — delete a list
[JsonSerializable(typeof(AvatarPictureRequest))]   // reactor avatar portrait
[JsonSerializable(typeof(MetricUploadRequest))]
[JsonSerializable(typeof(MetricUploadResponse))]
[JsonSerializable(typeof(Dictionary<string, string[]>))] // MetricUploadResponse.CategoryAdvice
// ChatClient
[JsonSerializable(typeof(ChatMessageRequest))]
[JsonSerializable(typeof(ChatReportRequest))]
[JsonSerializable(typeof(DirectChatRequest))]
[JsonSerializable(typeof(ChatPrefsRequest))]
// FileMonitor
[JsonSerializable(typeof(LeaveRequest))]
[JsonSerializable(typeof(FileRegisterRequest))]
[JsonSerializable(typeof(FilePatchRequest))]
internal sealed partial class BackendJsonContext : JsonSerializerContext;
