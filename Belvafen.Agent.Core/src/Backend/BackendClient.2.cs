/*
 * Wraps the device backend's /api/agent HTTP protocol for the agent and defines the snake_case
 * request and response records it exchanges. One HttpClient per instance carries the base address,
 * a 30-second timeout and the optional device id and token headers. Each public call builds a
 * request record and passes it to a shared GET, POST or multipart helper. The helpers look up
 * source-generated JSON metadata in BackendJsonContext by runtime type, throw on error statuses
 * and deserialize the body. The exceptions are 404 on GET, which yields null, and any failed
 * multipart upload, which also yields null.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Belvafen.Agent.Core.Features.Web;
using Belvafen.Agent.Core.Policy;

namespace Belvafen.Agent.Core.Backend;

/// <summary>
/// /api/agent/* 协议（固件 v2 §4.2 / §5.2 / §6.2）。
/// 鉴权：X-Device-Id + X-Device-Token。
/// </summary>
public sealed class BackendClient
{
    /// <summary>
    /// Holds the only connection state; the auth headers are set once in the constructor, so using
    /// the id and token returned by enrollment needs a new BackendClient.
    /// </summary>
    private readonly HttpClient _http;

    public BackendClient(string baseUrl, string? deviceId = null, string? token = null)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(30)
        };
        // Headers are added only when a value is supplied, so an instance built with no id or
        // token sends neither header. TryAddWithoutValidation skips header-format checks on the
        // value.
        if (deviceId is not null) _http.DefaultRequestHeaders.TryAddWithoutValidation("X-Device-Id", deviceId);
        if (token is not null) _http.DefaultRequestHeaders.TryAddWithoutValidation("X-Device-Token", token);
    }

    /// <summary>
    /// Flattens EnrollResponse for callers; DeviceToken is exposed as Token.
    /// </summary>
    public record EnrollResult(string DeviceId, string Token, AgentPolicy Policy);

    /// <summary>
    /// Enrolls with a default-constructed EnrollHello.
    /// </summary>
    public Task<EnrollResult> EnrollAsync(string enrollToken, CancellationToken ct = default)
        => EnrollAsync(enrollToken, new EnrollHello(), ct);

    /// <summary>hello 中的机身序列号等字段做 best-effort（旧后端忽略未知字段）。</summary>
    public async Task<EnrollResult> EnrollAsync(string enrollToken, EnrollHello hello, CancellationToken ct = default)
    {
        // Stays at its default value when collection throws, and enrollment proceeds with that
        // value as the attestation.
        var fp = default(DeviceAttestationFingerprint);
        // Every exception from fingerprint collection is swallowed, so attestation problems can
        // never block enrollment.
        try
        {
            fp = DeviceFingerprintCollector.Collect(hello);
        }
        catch
        {
            // 指纹失败不影响激活
        }

        // Errors from the enroll POST itself are not caught, so a non-success status surfaces as
        // HttpRequestException.
        var res = await PostUnauthAsync<EnrollResponse>("api/agent/enroll",
            new EnrollRequest(enrollToken, hello.DeviceId, hello.HostName, hello.OsVersion, hello.AgentVersion, fp), ct);
        return new EnrollResult(res.DeviceId, res.DeviceToken, res.Policy);
    }

    /// <summary>
    /// Sends the hash of the policy the agent currently holds. The caller gets back the server's
    /// policy, which may be null, and the policy_unchanged flag.
    /// </summary>
    public async Task<(AgentPolicy? Policy, bool Unchanged)> HeartbeatAsync(string policyHash, Belvafen.Agent.Core.Features.ExtensionStatus? extensions = null, CancellationToken ct = default)
    {
        // A missing policy_unchanged field deserializes as false, because it is a non-nullable
        // bool constructor parameter.
        var res = await PostAsync<HeartbeatResponse>("api/agent/heartbeat", new HeartbeatRequest(policyHash, extensions), ct);
        return (res.Policy, res.PolicyUnchanged);
    }
    /// <summary>网站规则同步（标准响应，不加密）。</summary>
    public Task<WebBlockSet?> WebblocksAsync(CancellationToken ct = default)
        => GetAsync<WebBlockSet?>("api/agent/webblocks", ct);

    /// <summary>
    /// The EventUploadResponse is parsed and dropped; callers only observe success or the exception
    /// raised for an error status.
    /// </summary>
    public Task UploadEventsAsync(IReadOnlyList<EventUploadItem> events, CancellationToken ct = default)
        => PostAsync<EventUploadResponse>("api/agent/events", new EventUploadRequest(events), ct);

    // ===== v2.2 指标 + 设备信息 =====
    /// <summary>上报设备运行指标 + 软硬件摘要。批量轮询由编排器每轮触发；失败交上层降级（瞬时指标视为晚到）。</summary>
    public Task<MetricUploadResponse?> UploadMetricsAsync(MetricUploadRequest request, CancellationToken ct = default)
        => PostAsync<MetricUploadResponse?>("api/agent/metrics", request, ct);


    // ===== v2.3 会员沟通（app mailboxId = agentId@deviceNo）=====
    public Task<AgentMessage[]?> MailboxAsync(CancellationToken ct = default)
        => GetAsync<AgentMessage[]?>("api/agent/mailbox", ct);

    /// <summary>
    /// Result of a multipart upload; it is filled from the JSON body of a successful response.
    /// </summary>
    public sealed record AttachmentRef(long Id, string? FileName, string MimeType, long Bytes, string DownloadURL);

    /// <summary>
    /// Uploads under the form field "file"; the image variant differs only in path and field name
    /// "image".
    /// </summary>
    public Task<AttachmentRef?> UploadChatFileAsync(Stream content, string fileName,
        CancellationToken ct = default)
        => PostMultipartAsync("api/agent/chat/files", content, fileName, "file", ct);

    public Task<AttachmentRef?> UploadChatImageAsync(Stream content, string fileName,
        CancellationToken ct = default)
        => PostMultipartAsync("api/agent/chat/images", content, fileName, "image", ct);

    /// <summary>
    /// Unlike the JSON helpers, any non-success status, 404 included, returns null instead of
    /// throwing; transport failures and timeouts still throw.
    /// </summary>
    public async Task<AttachmentRef?> PostMultipartAsync(string path, Stream content, string fileName,
        string fieldName, CancellationToken ct = default)
    {
        using var form = new MultipartFormDataContent();
        // Disposing the StreamContent also disposes the caller's stream, so content cannot be
        // reused after this call returns.
        using var stream = new StreamContent(content);
        // The part carries fieldName as the form name and fileName as the filename in its
        // Content-Disposition header.
        form.Add(stream, fieldName, fileName);
        // The relative path resolves against the HttpClient's BaseAddress, and the default id and
        // token headers are added on send.
        using var req = new HttpRequestMessage(HttpMethod.Post, path) { Content = form };
        using var res = await _http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode) return null;
        // AttachmentRef is not listed in BackendJsonContext by name; the cast relies on
        // GetTypeInfo returning metadata for it.
        return await res.Content.ReadFromJsonAsync((JsonTypeInfo<AttachmentRef>)BackendJsonContext.Default.GetTypeInfo(typeof(AttachmentRef))!, ct);
    }

    /// <summary>
    /// Like the other JsonElement posts below, the response body is read and discarded; only the
    /// status check matters to the caller.
    /// </summary>
    public Task ReplyAsync(long messageId, string body, string? contentType = null, CancellationToken ct = default)
        => PostAsync<JsonElement>($"api/agent/messages/{messageId}/reply", new MemberReplyRequest(body, contentType), ct);

    public Task FeedbackAsync(long messageId, string body, CancellationToken ct = default)
        => PostAsync<JsonElement>($"api/agent/messages/{messageId}/feedback", new MemberFeedbackRequest(body), ct);

    /// <summary>
    /// Always sends non-null pinned and muted values; pin_order is left at its null default.
    /// </summary>
    public Task UpdateChatPrefsAsync(string peerAgentMailboxId, bool pinned, bool muted, CancellationToken ct = default)
        => PostAsync<JsonElement>("api/agent/chat/prefs",
            new ChatPrefsRequest(peerAgentMailboxId, pinned, muted), ct);

    public Task LeaveGroupAsync(string peerAgentMailboxId, CancellationToken ct = default)
        => PostAsync<JsonElement>("api/agent/chat/leave",
            new LeaveRequest(peerAgentMailboxId), ct);

    public Task ReactAsync(long messageId, string emoji, CancellationToken ct = default)
        => PostAsync<JsonElement>($"api/agent/messages/{messageId}/react", new MemberReactRequest(emoji), ct);

    /// <summary>
    /// Emoji is nullable and is sent as JSON null when not given.
    /// </summary>
    public Task UpdateFeedbackReactionAsync(long id, string? emoji, CancellationToken ct = default)
        => PostAsync<JsonElement>($"api/agent/feedback/{id}/reaction", new FeedbackReactionRequest(emoji), ct);

    public Task<FeedbackComment?> CommentFeedbackAsync(long id, string body, CancellationToken ct = default)
        => PostAsync<FeedbackComment?>($"api/agent/feedback/{id}/comments", new FeedbackCommentRequest(body), ct);

    /// <summary>
    /// Id is nullable, so a successful report may come back without an id.
    /// </summary>
    public record IssueResult(long? Id, string Status);
    /// <summary>
    /// The ! only silences the nullable mismatch between Task&lt;IssueResult?&gt; and
    /// Task&lt;IssueResult&gt;. A JSON "null" body still yields a null result, and only title and
    /// body are set, so the other MemberIssueRequest fields go out at their defaults.
    /// </summary>
    public Task<IssueResult> ReportIssueAsync(string title, string body, CancellationToken ct = default)
        => PostAsync<IssueResult>("api/agent/issues", new MemberIssueRequest(title, body), ct)!;

    public Task PostChatMessageAsync(string toAgentMailboxId, string body, string? contentType = null, CancellationToken ct = default)
        => PostAsync<JsonElement>("api/agent/chat/messages",
            new ChatMessageRequest(toAgentMailboxId, body, contentType), ct);

    /// <summary>
    /// peerDeviceId is placed in DirectChatRequest's first field, which is serialized as
    /// "target_script_code".
    /// </summary>
    public Task PostDirectMessageAsync(string peerDeviceId, string body, string? contentType = null, CancellationToken ct = default)
        => PostAsync<JsonElement>("api/agent/chat/direct",
            new DirectChatRequest(peerDeviceId, body, contentType), ct);

    /// <summary>创建服务器文件记录并返回上传令牌与预签名分片 URL（固件 v2.3.0）。</summary>
    public Task<FileRecord?> CreateFileRecordAsync(FileRegisterRequest request, CancellationToken ct = default)
        => PostAsync<FileRecord?>("api/agent/files", request, ct);

    /// <summary>
    /// Registers the file with context "issue"; chunk size is given in MiB.
    /// </summary>
    public Task<FileRecord?> CreateIssueFileAsync(string fileName, string mimeType, int chunkSizeMiB,
        string? contentType = null, CancellationToken ct = default)
        => CreateFileRecordAsync(new FileRegisterRequest(fileName, mimeType, chunkSizeMiB, "issue", contentType), ct);

    /// <summary>补报大小 / sha256 并置 complete（未完成分片的记录自动丢弃）。</summary>
    public Task PatchFileRecordAsync(long id, FilePatchRequest patch, CancellationToken ct = default)
        => PostAsync<JsonElement?>($"api/agent/files/{id}/patch", patch, ct);
    // ===== v3.0 建议回声 / 反馈共制表情 / 问题围观评论（固件 v3.0.0）=====

    public sealed record IssueDetail(Issue Issue, IReadOnlyList<IssueComment> Comments);

    /// <summary>问题详情（含围观评论），本机所提 issues 详情视图。</summary>
    public Task<IssueDetail?> IssueDetailAsync(long id, CancellationToken ct = default)
        => GetAsync<IssueDetail?>($"api/agent/issues/{id}", ct);

    /// <summary>
    /// Server's confirmation of the issue id and its resulting brief-anonymous setting.
    /// </summary>
    public sealed record IssueBriefResult(long Id, bool BriefAnonymous);

    /// <summary>作者调整问题的简报公开方式（固件 v3.2.0）：匿名/署名。</summary>
    public Task<IssueBriefResult?> IssueBriefVisibilityAsync(long id, bool anonymous,
        CancellationToken ct = default)
        => PostAsync<IssueBriefResult?>($"api/agent/issues/{id}/brief-visibility",
            new IssueBriefVisibilityRequest(anonymous), ct);

    /// <summary>围观评论（例行问题评论或简报栏评论）。</summary>
    public Task<IssueComment?> IssueCommentAsync(long id, string body, CancellationToken ct = default)
        => PostAsync<IssueComment?>($"api/agent/issues/{id}/comments",
            new IssueCommentRequest(body), ct);

    /// <summary>
    /// Each list holds the actors for one fixed reaction kind.
    /// </summary>
    public record FeedbackReactionActors(IReadOnlyList<string> Hand, IReadOnlyList<string> Plus1,
        IReadOnlyList<string> Bully);

    /// <summary>反馈共制表情的谁做的（固定词条；前端点开看）。</summary>
    public Task<FeedbackReactionActors?> FeedbackReactionActorsAsync(long id,
        CancellationToken ct = default)
        => GetAsync<FeedbackReactionActors?>($"api/agent/feedback/{id}/reaction-actors", ct);

    /// <summary>
    /// Server's confirmation of the issue id and its resulting echo setting.
    /// </summary>
    public sealed record SuggestionEchoResult(long Id, bool SuggestionEchoOn);

    /// <summary>本机会员作者调整某条他人所提问题是否建议回声（合议制不回声）。</summary>
    public Task<SuggestionEchoResult?> IssueSuggestionVisibilityAsync(long id, bool on,
        CancellationToken ct = default)
        => PostAsync<SuggestionEchoResult?>($"api/agent/issues/{id}/suggestion-echo", new SuggestionVisibilityRequest(on), ct);

    // ===== 任务平台 =====
    /// <summary>轮询分派给本机的任务（登录聊天前 5 秒 / 弹窗 1 分钟）。</summary>
    public Task<DeviceTask[]?> DeviceTasksAsync(CancellationToken ct = default)
        => GetAsync<DeviceTask[]?>("api/agent/tasks", ct);

    /// <summary>提交任务回执；result 后端原样转给 AI，请保持简洁完整（需提交结果/服务端标注要求）。</summary>
    public Task<JsonElement?> TaskResultAsync(long taskId, string status, string? result, string? summary,
        CancellationToken ct = default)
        => PostAsync<JsonElement?>($"api/agent/tasks/{taskId}/result", new TaskActionRequest(status, result, summary), ct);

    /// <summary>标记任务进行中（不代表结束）。</summary>
    public Task<JsonElement?> TaskStatusAsync(long taskId, string status, string? summary = null,
        CancellationToken ct = default)
        => PostAsync<JsonElement?>($"api/agent/tasks/{taskId}/status", new TaskActionRequest(status, null, summary), ct);

    /// <summary>
    /// GET through the shared helper, so a 404 yields null rather than an empty array.
    /// </summary>
    public Task<DeviceTodo[]?> TodosAsync(CancellationToken ct = default)
        => GetAsync<DeviceTodo[]?>("api/agent/todos", ct);

    /// <summary>我的清单（固件 v3.2.5）：批次 + 条目 + 我的共享分目录。</summary>
    public Task<DeviceTodoList?> TodoListAsync(CancellationToken ct = default)
        => GetAsync<DeviceTodoList?>("api/agent/todos/list", ct);

    /// <summary>创建/编辑待办；响应返回该待办，用于回填服务端 ID（固件 v1.8.2）。</summary>
    public Task<DeviceTodo?> TodoSaveAsync(long? id, string text, DateTimeOffset? date, string status,
        string? category, string? completedAt = null, bool parentshare = false,
        bool targetLocked = false, CancellationToken ct = default)
        => PostAsync($"api/agent/todos/save", new TodoSaveRequest(id, text, date, status, category,
                completedAt, parentshare, targetLocked), BackendJsonContext.Default.DeviceTodo, ct);

    /// <summary>
    /// Deleting sends the id with the optional date and the parentshare flag in one body; the
    /// response content is ignored.
    /// </summary>
    public Task TodoDeleteAsync(long id, DateTimeOffset? date, bool parentshare = false,
        CancellationToken ct = default)
        => PostAsync<JsonElement?>($"api/agent/todos/delete", new TodoDeleteRequest(id, date,
            parentshare), ct);

    public Task DevicePictureSaveAsync(string channel, string image, CancellationToken ct = default)
        => PostAsync<JsonElement?>("api/agent/device-picture/save", new AvatarPictureRequest(channel, image), ct);

    /// <summary>
    /// typeof(T) for a nullable reference type argument such as AgentMessage[]? is plain
    /// AgentMessage[], so the annotation does not affect the metadata lookup.
    /// </summary>
    Task<T?> GetAsync<T>(string path, CancellationToken ct)
    {
        return GetAsync(path, (JsonTypeInfo<T>)BackendJsonContext.Default.GetTypeInfo(typeof(T))!, ct);
    }

    /// <summary>
    /// Resolves response metadata from T; the request body's metadata is resolved separately from
    /// its runtime type.
    /// </summary>
    Task<T?> PostAsync<T>(string path, object body, CancellationToken ct)
    {
        return PostAsync(path, body, (JsonTypeInfo<T>)BackendJsonContext.Default.GetTypeInfo(typeof(T))!, ct);
    }

    /// <summary>
    /// Sends through the same HttpClient as PostAsync, so any id and token headers set in the
    /// constructor still go along; the difference is the non-nullable return.
    /// </summary>
    async Task<T> PostUnauthAsync<T>(string path, object body, CancellationToken ct)
        => await PostUnauthAsync(path, body, (JsonTypeInfo<T>)BackendJsonContext.Default.GetTypeInfo(typeof(T))!, ct);

    /// <summary>
    /// Result is default (null for reference types) on 404 and the deserialized body on success;
    /// any other error status throws.
    /// </summary>
    async Task<T?> GetAsync<T>(string path, JsonTypeInfo<T> typeInfo, CancellationToken ct)
    {
        using var res = await _http.GetAsync(path, ct);
        // Only 404 is treated as "nothing there"; checking it before EnsureSuccessStatusCode is
        // what stops it from throwing.
        if (res.StatusCode == HttpStatusCode.NotFound) return default;
        res.EnsureSuccessStatusCode();
        // A body containing JSON null also yields null here.
        return await res.Content.ReadFromJsonAsync(typeInfo, ct);
    }

    /// <summary>
    /// Has no 404 case, unlike GetAsync: every non-success status throws HttpRequestException.
    /// </summary>
    async Task<T?> PostAsync<T>(string path, object body, JsonTypeInfo<T?> typeInfo, CancellationToken ct)
    {
        // Metadata comes from body.GetType(), not from the declared object type, so each request
        // record must be known to BackendJsonContext or serialization cannot proceed.
        using var res = await _http.PostAsync(path, JsonContent.Create(body, BackendJsonContext.Default.GetTypeInfo(body.GetType())!), ct);
        res.EnsureSuccessStatusCode();
        return await res.Content.ReadFromJsonAsync(typeInfo, ct);
    }

    async Task<T> PostUnauthAsync<T>(string path, object body, JsonTypeInfo<T> typeInfo, CancellationToken ct)
    {
        using var res = await _http.PostAsync(path, JsonContent.Create(body, BackendJsonContext.Default.GetTypeInfo(body.GetType())!), ct);
        res.EnsureSuccessStatusCode();
        // The ! asserts non-null for callers but does not check it; a JSON null body passes
        // through as null.
        return (await res.Content.ReadFromJsonAsync(typeInfo, ct))!;
    }
}

// ---------- 协议 DTO ----------

public record EnrollRequest(
    [property: JsonPropertyName("enroll_token")] string EnrollToken,
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("host_name")] string HostName,
    [property: JsonPropertyName("os_version")] string OsVersion,
    [property: JsonPropertyName("agent_version")] string AgentVersion,
    [property: JsonPropertyName("attestation")] DeviceAttestationFingerprint? Attestation = null);

/// <summary>
/// policy is non-nullable here, unlike HeartbeatResponse, where the server may omit it.
/// </summary>
public record EnrollResponse(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("device_token")] string DeviceToken,
    [property: JsonPropertyName("policy")] AgentPolicy Policy);

/// <summary>
/// extensions is optional; when the heartbeat passes none it is sent as JSON null because the
/// options keep null values.
/// </summary>
public record HeartbeatRequest(
    [property: JsonPropertyName("policy_hash")] string PolicyHash,
    [property: JsonPropertyName("extensions")] Belvafen.Agent.Core.Features.ExtensionStatus? Extensions = null);

/// <summary>
/// server_time is parsed but not surfaced by HeartbeatAsync.
/// </summary>
public record HeartbeatResponse(
    [property: JsonPropertyName("server_time")] DateTimeOffset? ServerTime,
    [property: JsonPropertyName("policy")] AgentPolicy? Policy,
    [property: JsonPropertyName("policy_unchanged")] bool PolicyUnchanged);

/// <summary>
/// Optional fields fall back to their parameter defaults when absent from the JSON, e.g.
/// content_type becomes ChatContentTypes.Text. An explicit JSON null stays null.
/// </summary>
public record AgentMessage(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("body")] string? Body,
    [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("author_type")] string? AuthorType,
    [property: JsonPropertyName("author_name")] string? AuthorName,
    [property: JsonPropertyName("author_avatar_system")] bool? AuthorAvatarSystem,
    [property: JsonPropertyName("author_avatar_image")] string? AuthorAvatarImage,
    [property: JsonPropertyName("content_type")] string? ContentType = ChatContentTypes.Text,
    [property: JsonPropertyName("attachment")] ChatAttachment? Attachment = null,
    [property: JsonPropertyName("edited_at")] DateTimeOffset? EditedAt = null,
    [property: JsonPropertyName("reaction")] string? Reaction = null,
    [property: JsonPropertyName("reactions")] IReadOnlyList<ChatReactionSummary>? Reactions = null,
    [property: JsonPropertyName("status")] string? Status = null,
    [property: JsonPropertyName("reply_to")] ChatQuote? ReplyTo = null,
    [property: JsonPropertyName("reference")] ChatQuote? Reference = null);
/// <summary>
/// content_type defaults to text when a caller does not supply one; ReplyAsync forwards its own
/// argument, which may be null.
/// </summary>
public record MemberReplyRequest(
    [property: JsonPropertyName("body")] string? Body,
    [property: JsonPropertyName("content_type")] string? ContentType = ChatContentTypes.Text);

public record MemberFeedbackRequest([property: JsonPropertyName("body")] string Body);
/// <summary>
/// Every optional field is always serialized, so a plain title-and-body report still sends
/// suggestion_echo_on true and brief_anonymous false.
/// </summary>
public record MemberIssueRequest(
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("body")] string Body,
    // v3.2.0 简报直出：agent 一次提交；后端直接生成公开简报（本人可见可撤回）
    [property: JsonPropertyName("public_title")] string? PublicTitle = null,
    [property: JsonPropertyName("public_summary")] string? PublicSummary = null,
    [property: JsonPropertyName("public_content")] string? PublicContent = null,
    [property: JsonPropertyName("suggestion_echo_on")] bool SuggestionEchoOn = true,
    [property: JsonPropertyName("brief_anonymous")] bool BriefAnonymous = false,
    // v3.2.5 配套附件：同批上传后从附件表带 ids 调用；服务端校验归属/状态并校正时长
    [property: JsonPropertyName("attachment_ids")] IReadOnlyList<long>? AttachmentIds = null);

/// <summary>
/// The recipient mailbox id is nullable at the DTO level, though PostChatMessageAsync always passes
/// a string.
/// </summary>
public record ChatMessageRequest(
    [property: JsonPropertyName("to_agent_mailbox_id")] string? ToAgentMailboxId,
    [property: JsonPropertyName("body")] string? Body,
    [property: JsonPropertyName("content_type")] string? ContentType = ChatContentTypes.Text);

/// <summary>
/// Report request pairing a message id with an optional reason.
/// </summary>
public record ChatReportRequest(
    [property: JsonPropertyName("message_id")] long MessageId,
    [property: JsonPropertyName("reason")] string? Reason);

/// <summary>
/// The first field's JSON name is target_script_code regardless of the C# property name.
/// </summary>
public record DirectChatRequest(
    [property: JsonPropertyName("target_script_code")] string? TargetScriptCode,
    [property: JsonPropertyName("body")] string? Body,
    [property: JsonPropertyName("content_type")] string? ContentType = ChatContentTypes.Text);

/// <summary>
/// Pinned and Muted are nullable here, but UpdateChatPrefsAsync always fills both.
/// </summary>
public record ChatPrefsRequest(
    [property: JsonPropertyName("peer_agent_mailbox_id")] string PeerAgentMailboxId,
    [property: JsonPropertyName("pinned")] bool? Pinned,
    [property: JsonPropertyName("muted")] bool? Muted,
    [property: JsonPropertyName("pin_order")] long? PinOrder = null);
/// <summary>
/// Identifies the conversation to leave by the peer's mailbox id.
/// </summary>
public record LeaveRequest([property: JsonPropertyName("peer_agent_mailbox_id")] string PeerAgentMailboxId);
public record MemberReactRequest([property: JsonPropertyName("emoji")] string Emoji);
/// <summary>
/// A null emoji is serialized as JSON null.
/// </summary>
public record FeedbackReactionRequest([property: JsonPropertyName("emoji")] string? Emoji);
public record FeedbackCommentRequest([property: JsonPropertyName("body")] string Body);

/// <summary>
/// Sent to register an upload. Context tags what the file belongs to, and ContentType is separate
/// from MimeType.
/// </summary>
public record FileRegisterRequest(
    [property: JsonPropertyName("file_name")] string FileName,
    [property: JsonPropertyName("mime_type")] string MimeType,
    [property: JsonPropertyName("chunk_size_mib")] int ChunkSizeMiB,
    [property: JsonPropertyName("context")] string Context,
    [property: JsonPropertyName("content_type")] string? ContentType = null);

/// <summary>
/// Each field is optional; unset ones are still written as JSON null.
/// </summary>
public record FilePatchRequest(
    [property: JsonPropertyName("size")] long? Size = null,
    [property: JsonPropertyName("file_hash")] string? FileHash = null,
    [property: JsonPropertyName("complete")] bool? Complete = null);
