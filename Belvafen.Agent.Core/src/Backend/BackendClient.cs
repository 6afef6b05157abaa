using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Events;
using Belvafen.Agent.Core.Features.Web;
using Belvafen.Agent.Core.Policy;
using Belvafen.Agent.Core.Work;
using Belvafen.Agent.Core.Zingles;

namespace Belvafen.Agent.Core.Backend;

public sealed class BackendClient
{
    /// <summary>
    /// The trailing slash is required. Paths are appended to ChatRoot directly, and every backend
    /// route ends in "/".
    /// </summary>
    private const string ChatRoot = "api/devices/chat/";

    private readonly HttpClient _http;

    /// <summary>The largest picture the preview download takes, so a larger file cannot be streamed
    /// into memory just because Content-Length was omitted.</summary>
    public const int MaxPictureDownloadBytes = 512 * 1024;

    /// <summary>The Zingle endpoint, relative to the backend base URL.</summary>
    public const string ZinglePath = "api/auth/zingle/?for=app";

    private const string MyPicturePath = "api/devices/me/picture/";

    /// <summary>The most events one upload may carry.</summary>
    public const int MaxEventsPerUpload = 100;

    /// <summary>The most metrics one upload may carry.</summary>
    public const int MaxMetricsPerUpload = 1000;

    /// <summary>The chat-files endpoint, relative to the backend base URL: the state read (GET) and
    /// the registration of a file (POST).</summary>
    public const string ChatFilesPath = "api/devices/chat/files/";

    /// <summary>The largest chat-files thumbnail the agent will take.</summary>
    public const int MaxThumbBytes = 256 * 1024;

    /// <summary>The leave-request endpoint, relative to the backend base URL.</summary>
    private const string LeavePath = "api/devices/leave/";

    /// <summary>
    /// A conversation's (or message's) id on the wire: a member's id for a direct chat, the firm's id
    /// for the whole-firm chat.
    /// </summary>
    private static string Id(long id) => id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Whether the backend answered that the feature is off for this device: 403, 404 or 405.
    /// </summary>
    private static bool IsOff(HttpResponseMessage r) =>
        r.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed;

    /// <summary>Every conversation this member is in (what the tray chat window lists). Null while
    /// chat is off.</summary>
    public async Task<IReadOnlyList<TeamConversation>?> GetConversationsAsync(
        string deviceToken, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Get, ChatRoot, deviceToken, null, ct);
        // Null means off, which callers use to clear stale state. An empty list means on with
        // nothing in it.
        if (IsOff(response)) return null;
        response.EnsureSuccessStatusCode();

        return ChatJson.Conversations(await response.Content.ReadAsStringAsync(ct));
    }

    /// <summary>Everyone this member can start a new chat with. Null while chat is off.</summary>
    public async Task<IReadOnlyList<TeamMember>?> GetChatPeopleAsync(
        string deviceToken, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Get, "api/devices/chat/people/", deviceToken, null, ct);
        if (IsOff(response)) return null;
        response.EnsureSuccessStatusCode();

        return ChatJson.People(await response.Content.ReadAsStringAsync(ct));
    }

    /// <summary>One conversation's whole back-and-forth, oldest first. Null while chat is off — or
    /// when the conversation is gone.</summary>
    public async Task<IReadOnlyList<TeamMessage>> GetConversationMessagesAsync(
        string deviceToken, long conversationId, CancellationToken ct) =>
        (await FetchConversationAsync(deviceToken, conversationId, ct)).Messages;

    /// <summary>One conversation's messages, oldest first, plus whether it is gone (404). The
    /// messages are null when the conversation is gone or chat is off.</summary>
    public async Task<(IReadOnlyList<TeamMessage> Messages, bool Gone)> FetchConversationAsync(
        string deviceToken, long conversationId, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Get, ChatRoot + Id(conversationId) + "/messages/", deviceToken, null, ct);
        // The 404 check must come before IsOff, because IsOff also matches 404. Swapping the two
        // would report a vanished conversation as chat being off, and Gone would never be true.
        if (response.StatusCode == HttpStatusCode.NotFound) return (null!, true);
        if (IsOff(response)) return (null!, false);
        response.EnsureSuccessStatusCode();

        return (ChatJson.Messages(await response.Content.ReadAsStringAsync(ct)), false);
    }

    /// <summary>Edit one of this member's own messages; on success the reply's own line comes back.
    /// <see cref="ChatWriteOutcome.Gone"/> means the message or the conversation has closed.</summary>
    public Task<ChatWriteResult> EditConversationMessageAsync(
        string deviceToken, long conversationId, long messageId, string body, CancellationToken ct) =>
        WriteLineAsync(
            HttpMethod.Patch, deviceToken, conversationId, messageId,
            JsonBody(new ChatMessageRequest(body.Trim()), BackendJsonContext.Default.ChatMessageRequest),
            ct);

    /// <summary>Delete one of this member's own messages, returning the reply's line.</summary>
    public Task<ChatWriteResult> DeleteConversationMessageAsync(
        string deviceToken, long conversationId, long messageId, CancellationToken ct) =>
        WriteLineAsync(HttpMethod.Delete, deviceToken, conversationId, messageId, null, ct);

    /// <summary>
    /// The shared round trip behind the two single-message verbs: a <see cref="ChatWriteOutcome.Done"/>
    /// reply's own line is parsed off, a refusal's sentence read off the standard error body.
    /// </summary>
    private async Task<ChatWriteResult> WriteLineAsync(
        HttpMethod method, string deviceToken, long conversationId, long messageId,
        HttpContent? body, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            method, $"{ChatRoot}{Id(conversationId)}/messages/{Id(messageId)}/",
            deviceToken, body, ct);
        var outcome = ConversationOutcome(response);
        if (outcome != ChatWriteOutcome.Done)
        {
            return new ChatWriteResult(
                outcome,
                outcome == ChatWriteOutcome.Refused ? await RefusalTextAsync(response, ct) : null);
        }
        string reply = await response.Content.ReadAsStringAsync(ct);
        // The reply's line parses the same as a list of one — but only when an object actually comes back.
        TeamMessage? line = reply.TrimStart().StartsWith('{')
            ? ChatJson.Messages("[" + reply + "]").FirstOrDefault()
            : null;
        return new ChatWriteResult(outcome, null, line);
    }

    /// <summary>A refusal's own standard error sentence — null if the body is not one (so the
    /// caller's sentence stands instead).</summary>
    private static async Task<string?> RefusalTextAsync(
        HttpResponseMessage response, CancellationToken ct)
    {
        string text = (await ReadFirstErrorAsync(response, ct)).Message;
        // ReadFirstErrorAsync falls back to a sentence starting "The backend refused" when the
        // body gives none. Matching that prefix turns the fallback into null, so the caller's own
        // sentence is used instead of a bare status code.
        return text.StartsWith("The backend refused", StringComparison.Ordinal) ? null : text;
    }

    /// <summary>
    /// Send a message into a conversation (<paramref name="conversationId"/> is a member's id for
    /// a direct chat, the firm's id for the whole-firm chat).
    /// </summary>
    public async Task<ChatWriteOutcome> PostConversationMessageAsync(
        string deviceToken, long conversationId, string body, long? replyTo, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Post, ChatRoot + Id(conversationId) + "/messages/", deviceToken,
            JsonBody(new ChatMessageRequest(body.Trim(), ReplyTo: replyTo),
                     BackendJsonContext.Default.ChatMessageRequest), ct);
        return ConversationOutcome(response);
    }

    /// <summary>
    /// Mark a conversation as read. A 404 is <c>Gone</c>: the conversation closed before the mark
    /// arrived.
    /// </summary>
    public async Task<ChatWriteOutcome> MarkConversationReadAsync(
        string deviceToken, long conversationId, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Post, ChatRoot + Id(conversationId) + "/read/", deviceToken, null, ct);
        // This check comes before IsOff for the same reason: IsOff includes 404. Without it, a
        // closed conversation would look like chat being off.
        if (response.StatusCode == HttpStatusCode.NotFound) return ChatWriteOutcome.Gone;
        // EnsureSuccessStatusCode runs only for codes outside 400–499 that are not "off". So 2xx
        // passes, and 5xx and other non-success codes throw. Every 4xx, including 429, is
        // swallowed and reported as Done.
        if (!IsOff(response) && response.StatusCode is < HttpStatusCode.BadRequest or >= HttpStatusCode.InternalServerError)
        {
            response.EnsureSuccessStatusCode();
        }
        return ChatWriteOutcome.Done;
    }

    /// <summary>Save a conversation's preferences, returning only the outcome.</summary>
    public async Task<ChatWriteOutcome> SetConversationPrefsAsync(
        string deviceToken, long conversationId, ChatPrefsRequest prefs, CancellationToken ct) =>
        (await UpdateConversationPrefsAsync(deviceToken, conversationId, prefs, ct)).Outcome;

    /// <summary>
    /// Save a conversation's preferences; a refusal carries the backend's standard error sentence.
    /// </summary>
    public async Task<ChatWriteResult> UpdateConversationPrefsAsync(
        string deviceToken, long conversationId, ChatPrefsRequest prefs, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Patch, ChatRoot + Id(conversationId) + "/", deviceToken,
            JsonBody(prefs, BackendJsonContext.Default.ChatPrefsRequest), ct);
        ChatWriteOutcome outcome = ConversationOutcome(response);
        // The backend's sentence is read only for Refused. Off, Gone and Done carry no text.
        return new ChatWriteResult(
            outcome,
            outcome == ChatWriteOutcome.Refused ? await RefusalTextAsync(response, ct) : null);
    }

    /// <summary>
    /// Start — or re-enter — a direct conversation with a member. The conversation comes back only
    /// when the backend accepted.
    /// </summary>
    public async Task<(ChatWriteOutcome Outcome, TeamConversation? Conversation)> StartDirectAsync(
        string deviceToken, long memberId, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Post, "api/devices/chat/direct/", deviceToken,
            JsonBody(new DirectChatRequest(memberId), BackendJsonContext.Default.DirectChatRequest), ct);
        // This uses Outcome, not ConversationOutcome, so a 404 here reads as Off (chat off), never
        // Gone.
        ChatWriteOutcome outcome = Outcome(response);
        return outcome == ChatWriteOutcome.Done
            ? (outcome, ChatJson.ConversationReply(await response.Content.ReadAsStringAsync(ct)))
            : (outcome, null);
    }

    /// <summary>
    /// Report the open conversation (or the named line in it) to admins. A 404 is <c>Gone</c>: the
    /// conversation or the line has closed meanwhile.
    /// </summary>
    public async Task<ChatWriteOutcome> ReportChatAsync(
        string deviceToken, long conversationId, long? messageId, string note, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Post, ChatRoot + Id(conversationId) + "/report/", deviceToken,
            JsonBody(new ChatReportRequest(note.Trim(), messageId),
                     BackendJsonContext.Default.ChatReportRequest), ct);
        return ConversationOutcome(response);
    }

    /// <summary>Everything said on one task (<c>GET api/devices/tasks/{id}/chat/</c>). Null
    /// while chat is off.</summary>
    public async Task<IReadOnlyList<TeamMessage>?> GetTaskChatAsync(
        string deviceToken, long taskId, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Get, $"api/devices/tasks/{Id(taskId)}/chat/", deviceToken, null, ct);
        if (IsOff(response)) return null;
        response.EnsureSuccessStatusCode();

        return ChatJson.Messages(await response.Content.ReadAsStringAsync(ct));
    }

    /// <summary>Say something on a task (<c>api/devices/tasks/{id}/chat/</c>) — <c>Off</c> while
    /// chat is off.</summary>
    public async Task<ChatWriteOutcome> PostTaskChatAsync(
        string deviceToken, long taskId, string body, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Post, $"api/devices/tasks/{Id(taskId)}/chat/", deviceToken,
            JsonBody(new ChatMessageRequest(body.Trim()), BackendJsonContext.Default.ChatMessageRequest), ct);
        return Outcome(response);
    }

    /// <summary>Tell the backend the task's chat has been read (best-effort).</summary>
    public async Task MarkTaskChatReadAsync(string deviceToken, long taskId, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Post, $"api/devices/tasks/{Id(taskId)}/chat/read/", deviceToken, null, ct);
        // This is the same best-effort filter as marking a conversation read. Only non-4xx
        // failures throw; 403/404/405 and every other 4xx, including 429, end quietly.
        if (!IsOff(response) && response.StatusCode is < HttpStatusCode.BadRequest or >= HttpStatusCode.InternalServerError)
        {
            response.EnsureSuccessStatusCode();
        }
    }

    /// <summary>
    /// The outcome of a write that targets a conversation or a single line of one: a 404 means the
    /// conversation or the message has closed (<c>Gone</c>); anything else is read as <see cref="Outcome"/>.
    /// </summary>
    private static ChatWriteOutcome ConversationOutcome(HttpResponseMessage response) =>
        response.StatusCode == HttpStatusCode.NotFound ? ChatWriteOutcome.Gone : Outcome(response);

    /// <summary>
    /// Classify a raw device-route write: 403 / 404 / 405 mean "chat is off"; any other 4xx but 429
    /// is a refusal; everything else must be a success or it throws.
    /// </summary>
    private static ChatWriteOutcome Outcome(HttpResponseMessage response)
    {
        // IsOff runs before the 4xx test, so 403/404/405 become Off rather than Refused.
        if (IsOff(response)) return ChatWriteOutcome.Off;
        int code = (int)response.StatusCode;
        // 429 is left out of the refusal range so that it reaches EnsureSuccessStatusCode and
        // throws. A throttled write is then retried, not dropped as refused.
        if (code is >= 400 and < 500 and not 429) return ChatWriteOutcome.Refused;
        response.EnsureSuccessStatusCode();
        return ChatWriteOutcome.Done;
    }

    /// <param name="http">
    /// Must have <see cref="HttpClient.BaseAddress"/> set — paths like "api/devices/enroll/" are resolved
    /// against it (they are deliberately not rooted at "/" so a base URL with a path prefix keeps working).
    /// </param>
    public BackendClient(HttpClient http)
    {
        _http = http;
        // The address is checked before any request can be built, so no device token is ever sent
        // to a non-https, non-loopback base.
        EnsureSafeBaseAddress(http.BaseAddress);
        // The user agent is added only when the caller has not already set one, so a shared or
        // preconfigured HttpClient keeps its own.
        if (_http.DefaultRequestHeaders.UserAgent.Count == 0)
        {
            _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("BelvafenAgent", AgentInfo.Version));
        }
    }

    /// <summary>
    /// The backend base URL receives the device token, so it must be an absolute https address.
    /// Plain http survives only for a loopback address, the shape of a development deployment.
    /// </summary>
    internal static void EnsureSafeBaseAddress(Uri? baseAddress)
    {
        // This catches both a null BaseAddress and a relative one. Relative request paths need an
        // absolute base to resolve against.
        if (baseAddress is not { IsAbsoluteUri: true })
        {
            throw new InvalidOperationException("Agent:BackendBaseUrl must be an absolute URL.");
        }
        // IsLoopback covers localhost and loopback IP addresses only. Any other host must use
        // https.
        if (baseAddress.Scheme != Uri.UriSchemeHttps && !baseAddress.IsLoopback)
        {
            throw new InvalidOperationException(
                $"Agent:BackendBaseUrl must use https (got {baseAddress}). " +
                "Plain http is only allowed for localhost.");
        }
    }

    /// <summary>
    /// Redeem a control panel enrollment code for a device token.
    /// Throws <see cref="EnrollmentRejectedException"/> (carrying the backend's standard error
    /// sentence) when the backend refuses the code or the email; retrying such an attempt will not help.
    /// </summary>
    public async Task<EnrollResponse> EnrollAsync(EnrollRequest request, CancellationToken ct)
    {
        using HttpResponseMessage response = await _http.PostAsync(
            "api/devices/enroll/",
            JsonBody(request, BackendJsonContext.Default.EnrollRequest), ct);

        if (response.StatusCode == HttpStatusCode.BadRequest)
        {
            var (field, message) = await ReadFirstErrorAsync(response, ct);
            // Only these fields mean the code or email was refused, where retrying will not help.
            // A 400 on any other field is thrown as a plain HttpRequestException instead.
            if (field is "email" or "member_id" or "non_field_errors" or "detail")
            {
                throw new EnrollmentRejectedException(message, field);
            }

            // The field name is included so an unexpected validation failure can be diagnosed from
            // the message alone.
            throw new HttpRequestException($"Enrollment request rejected ({field}: {message}).");
        }

        response.EnsureSuccessStatusCode();
        return await ReadAsync(response, BackendJsonContext.Default.EnrollResponse, ct);
    }

    /// <summary>Backend → device messages (policy updates, acknowledgement requests, urgent notices).</summary>
    public async Task<AgentMessage[]> GetMessagesAsync(string deviceToken, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Get, "api/devices/messages/", deviceToken, null, ct);
        response.EnsureSuccessStatusCode();

        return await ReadAsync(response, BackendJsonContext.Default.AgentMessageArray, ct) ?? [];
    }

    /// <summary>Send a member's text reply to the backend queue (admins see it in the control panel).</summary>
    public async Task ReplyAsync(string deviceToken, string body, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Post, "api/devices/messages/", deviceToken,
            JsonBody(new MemberReplyRequest(body), BackendJsonContext.Default.MemberReplyRequest), ct);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Send a member's rating of the agent: 1–5 stars, optional message. Returns false when the
    /// backend refuses the submission (any 4xx but 429).
    /// </summary>
    public async Task<bool> SendFeedbackAsync(string deviceToken, int rating, string message, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Post, "api/devices/feedback/", deviceToken,
            JsonBody(new MemberFeedbackRequest(rating, message), BackendJsonContext.Default.MemberFeedbackRequest), ct);
        int code = (int)response.StatusCode;
        if (code is >= 400 and < 500 and not 429)
        {
            return false; // Refused — retrying will not help
        }
        response.EnsureSuccessStatusCode(); // Server or transport error → retryable
        return true;
    }

    /// <summary>
    /// Send a member's "System & app issues" report. True when the backend accepted it, false when
    /// it refused (any 4xx but 429).
    /// </summary>
    public async Task<bool> SendIssueAsync(
        string deviceToken, MemberIssueRequest issue, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Post, "api/devices/issues/", deviceToken,
            JsonBody(issue, BackendJsonContext.Default.MemberIssueRequest), ct);
        int code = (int)response.StatusCode;
        if (code is >= 400 and < 500 and not 429)
        {
            return false;
        }
        response.EnsureSuccessStatusCode();
        return true;
    }

    /// <summary>
    /// The device's tasks. Returns <c>null</c> (not an empty array) when the backend switched the
    /// feature off for this device (HTTP 403, 404 or 405), so the caller can clear a stale task list.
    /// </summary>
    public async Task<DeviceTask[]?> GetTasksAsync(string deviceToken, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Get, "api/devices/tasks/", deviceToken, null, ct);
        if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound
            or HttpStatusCode.MethodNotAllowed)
        {
            return null;
        }
        response.EnsureSuccessStatusCode();

        var payload = await ReadAsync(response, BackendJsonContext.Default.DeviceTaskArray, ct);
        // Entries that deserialised as null, or with the default Id 0, are dropped so they cannot
        // reach the task list.
        return payload.Where(t => t is not null && t.Id != 0).ToArray();
    }

    /// <summary>
    /// Send a member's action on a task and return the task as the backend now holds it.
    /// The outcome is <c>Refused</c> when the backend rejects the write (any 4xx but 429); other
    /// transport/server errors throw and are retried.
    /// <para>
    /// <paramref name="stepId"/>/<paramref name="stepDone"/> identify a step ticked on a multi-step
    /// task; <paramref name="stepDone"/> is only sent along with a step. Leave both null when acting
    /// on the task.
    /// </para>
    /// </summary>
    public async Task<(TaskActionOutcome Outcome, DeviceTask? Task)> PostTaskActionAsync(
        string deviceToken, long taskId, string action, string? note = null, long? stepId = null,
        bool? stepDone = null, CancellationToken ct = default)
    {
        // A blank note is sent as null rather than whitespace. StepDone is dropped whenever there
        // is no step, so it cannot travel alone.
        var request = new TaskActionRequest(action, string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
            StepId: stepId, StepDone: stepId is null ? null : stepDone);
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Post, $"api/devices/tasks/{taskId.ToString(CultureInfo.InvariantCulture)}/action/",
            deviceToken, JsonBody(request, BackendJsonContext.Default.TaskActionRequest), ct);
        int code = (int)response.StatusCode;
        if (code is >= 400 and < 500 and not 429)
        {
            return (TaskActionOutcome.Refused, null);
        }
        response.EnsureSuccessStatusCode();

        try
        {
            // This reads the task directly, not through ReadAsync. A literal "null" body therefore
            // becomes (Done, null) instead of throwing, and the write still counts as applied.
            return (TaskActionOutcome.Done,
                await response.Content.ReadFromJsonAsync(BackendJsonContext.Default.DeviceTask, ct));
        }
        catch (JsonException)
        {
            return (TaskActionOutcome.Done, null); // nothing usable came back
        }
    }

    /// <summary>
    /// The device's own to-do list, every item's latest state. Null when the feature is off
    /// (HTTP 403, 404 or 405).
    /// </summary>
    public async Task<DeviceTodoList?> GetTodosAsync(string deviceToken, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Get, "api/devices/todos/", deviceToken, null, ct);
        if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound
            or HttpStatusCode.MethodNotAllowed)
        {
            return null;
        }
        response.EnsureSuccessStatusCode();

        DeviceTodoList payload = await ReadAsync(
            response, BackendJsonContext.Default.DeviceTodoList, ct);
        // Same defence as tasks: an item that fails to match the wire is dropped, never
        // allowed to discard every item in the response.
        return payload with { Todos = [..
            (payload.Todos ?? []).Where(t => t is not null && t.ClientId.Length > 0)] };
    }

    /// <summary>
    /// Send one to-do upsert or deletion by its <c>ClientId</c> — PUT the item whole or DELETE it.
    /// The outcome is <c>Off</c> when the device's feature is off (403/404/405), <c>Refused</c> for any
    /// other 4xx but 429; other transport/server errors throw and are retried.
    /// </summary>
    public async Task<TodoWriteOutcome> SendTodoAsync(
        string deviceToken, DeviceTodo todo, CancellationToken ct = default)
    {
        // ClientId is escaped so characters like "/" or "?" stay inside a single path segment and
        // cannot reshape the route.
        string path = "api/devices/todos/" + Uri.EscapeDataString(todo.ClientId) + "/";
        using HttpResponseMessage response = todo.Deleted
            ? await SendAsDeviceAsync(HttpMethod.Delete, path, deviceToken,
                JsonBody(new TodoDeleteRequest(todo.UpdatedAt),
                    BackendJsonContext.Default.TodoDeleteRequest), ct)
            : await SendAsDeviceAsync(HttpMethod.Put, path, deviceToken,
                JsonBody(new TodoSaveRequest(
                        todo.Title, todo.DueDate, todo.Steps ?? [], todo.Status, todo.UpdatedAt),
                    BackendJsonContext.Default.TodoSaveRequest), ct);
        // The "off" check must precede the generic 4xx test, or 403/404/405 would read as Refused.
        if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound
            or HttpStatusCode.MethodNotAllowed)
        {
            return TodoWriteOutcome.Off;
        }
        int code = (int)response.StatusCode;
        if (code is >= 400 and < 500 and not 429)
        {
            return TodoWriteOutcome.Refused; // the item stays as it was
        }
        response.EnsureSuccessStatusCode(); // Server/transport error → retryable
        return TodoWriteOutcome.Done;
    }

    // ---- self-service picture: the member's own avatar and profile photo ---------------

    /// <summary>Adopt an avatar from the backend's catalogue as the member's picture.</summary>
    public async Task<PictureResult> SetAvatarAsync(
        string deviceToken, string key, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Put, MyPicturePath, deviceToken,
            JsonBody(new AvatarPictureRequest("avatar", key),
                BackendJsonContext.Default.AvatarPictureRequest), ct);
        return await ReadPictureResultAsync(response, ct);
    }

    /// <summary>
    /// Upload a fresh profile photo (the already-shrunk JPEG) as the member's own picture, sent as
    /// multipart form data in a field named <c>file</c>.
    /// </summary>
    public async Task<PictureResult> SetPhotoAsync(
        string deviceToken, byte[] jpeg, CancellationToken ct)
    {
        var content = new ByteArrayContent(jpeg);
        content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");

        using var form = new MultipartFormDataContent();
        form.Add(content, "file", "picture.jpg");
        // The form is buffered in memory before sending, so its length is known up front.
        await form.LoadIntoBufferAsync(ct);

        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Put, MyPicturePath, deviceToken, form, ct);
        return await ReadPictureResultAsync(response, ct);
    }

    /// <summary>Remove the member's own picture.</summary>
    public async Task<PictureResult> RemovePictureAsync(string deviceToken, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Delete, MyPicturePath, deviceToken, null, ct);
        return await ReadPictureResultAsync(response, ct);
    }

    /// <summary>
    /// Download a member picture (an avatar or profile photo) for the HUD's preview.
    /// <para>
    /// Deliberately NOT <see cref="DownloadAsync"/>: a picture may name another host, where the
    /// device token must not follow — so nothing is sent but a plain GET.
    /// </para>
    /// Returns the bytes only when they sniff as a JPEG — the preview's one decoder — and null
    /// when the picture is no longer served or too large.
    /// </summary>
    public async Task<byte[]?> DownloadPictureAsync(string url, CancellationToken ct)
    {
        byte[]? bytes = await DownloadSmallAsync(url, MaxPictureDownloadBytes, ct);
        // The size and liveness checks happen in DownloadSmallAsync. The signature check here
        // drops anything the preview cannot decode.
        return bytes is not null && IsJpeg(bytes) ? bytes : null;
    }

    /// <summary>
    /// A small GET without the device token (see <see cref="DownloadPictureAsync"/>), refusing a
    /// body larger than <paramref name="maxBytes"/>. Null when the resource is no longer served
    /// (403 / 404 / 410) or too large.
    /// </summary>
    private async Task<byte[]?> DownloadSmallAsync(string url, int maxBytes, CancellationToken ct)
    {
        // A plain GET with no Authorization header: the URL may point at another host, and the
        // device token must not travel there.
        using var message = new HttpRequestMessage(HttpMethod.Get, ToDownloadUri(url));
        using HttpResponseMessage response = await _http.SendAsync(
            message, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound
            or HttpStatusCode.Gone)
        {
            return null;
        }
        response.EnsureSuccessStatusCode();

        // Don't trust the response to be as small as announced: the bound is checked on the
        // stream as well, since Content-Length may be absent.
        long? announced = response.Content.Headers.ContentLength;
        // A missing Content-Length is null, the comparison is false, and the stream check below
        // becomes the only bound.
        if (announced > maxBytes) return null;

        await using Stream body = await response.Content.ReadAsStreamAsync(ct);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int read;
        while ((read = await body.ReadAsync(chunk, ct)) > 0)
        {
            // The bound is checked before each write. With maxBytes 524288 and 16384-byte chunks,
            // a 32nd full chunk is still accepted (exactly 524288 bytes). A single further byte
            // returns null.
            if (buffer.Length + read > maxBytes) return null;
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    // ---- Zingles: design backgrounds and employer logos ------------------------------------

    /// <summary>
    /// The live set of Zingles, or <c>null</c> when there is none (the backend's 404/410), so the
    /// caller can clear stale ones. Throws on any other failure — the cache only changes on an
    /// answer it can read.
    /// </summary>
    public async Task<Zingle?> GetZingleAsync(CancellationToken ct)
    {
        using HttpResponseMessage response = await _http.GetAsync(ZinglePath, ct);
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
        {
            return null;
        }
        response.EnsureSuccessStatusCode();

        string json = await response.Content.ReadAsStringAsync(ct);
        try
        {
            return ZingleJson.Parse(json);
        }
        catch (JsonException ex)
        {
            throw new HttpRequestException("The backend returned an unexpected Zingle: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// One Zingle file, refused above 2 MiB. A dead URL or unknown bytes come back null.
    /// </summary>
    public async Task<(byte[] Bytes, string Extension)?> DownloadZingleFileAsync(
        string url, CancellationToken ct)
    {
        // The 2 MiB limit (2097152 bytes) is passed as DownloadSmallAsync's bound, so it holds
        // even without a Content-Length.
        byte[]? bytes = await DownloadSmallAsync(url, ZingleFiles.MaxBytes, ct);
        // ZingleFiles.Sniff both validates the bytes and names the extension. Anything it does not
        // recognise is treated like a dead URL.
        if (bytes is null || ZingleFiles.Sniff(bytes) is not { } extension)
        {
            return null;
        }
        return (bytes, extension);
    }

    /// <summary>A JPEG by its own signature (&gt; 3 bytes) — the preview's only decoder.</summary>
    public static bool IsJpeg(ReadOnlySpan<byte> bytes) =>
        bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;

    /// <summary>Classify the picture endpoints' answers: <c>404</c>/<c>405</c> an older backend
    /// without the endpoint, any other 4xx but 429 a refusal with the backend's code and sentence,
    /// <c>204</c> or an empty/unreadable body a saved picture without details, otherwise the
    /// saved picture read from the reply.</summary>
    private static async Task<PictureResult> ReadPictureResultAsync(
        HttpResponseMessage response, CancellationToken ct)
    {
        int code = (int)response.StatusCode;
        // 404/405 are taken before the generic 4xx branch, so an older backend without the
        // endpoint reads as Unsupported rather than Refused.
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed)
        {
            return new PictureResult(PictureOutcome.Unsupported, null, null, null);
        }
        if (code is >= 400 and < 500 and not 429)
        {
            var (refusalCode, message) = await ReadRefusalAsync(response, ct);
            return new PictureResult(PictureOutcome.Refused, null, refusalCode, message);
        }
        response.EnsureSuccessStatusCode();

        // A 204 carries no body, so there are no picture details to read.
        if (response.StatusCode == HttpStatusCode.NoContent)
        {
            return new PictureResult(PictureOutcome.Saved, null, null, null);
        }

        // A 200 without a readable body is still a saved picture.
        try
        {
            string text = await response.Content.ReadAsStringAsync(ct);
            if (string.IsNullOrWhiteSpace(text))
            {
                return new PictureResult(PictureOutcome.Saved, null, null, null);
            }
            using JsonDocument document = JsonDocument.Parse(text);
            // A reply that is JSON but not the expected shape is left to MemberPictures.ReadReply.
            // Only unparseable text is caught below.
            return new PictureResult(
                PictureOutcome.Saved, MemberPictures.ReadReply(document.RootElement), null, null);
        }
        catch (JsonException)
        {
            return new PictureResult(PictureOutcome.Saved, null, null, null);
        }
    }

    /// <summary>
    /// A picture refusal's <c>code</c> (if any) and first sentence: the <c>detail</c> entry first,
    /// then the first field that carries one, else a generic sentence naming the status code.
    /// </summary>
    private static async Task<(string? Code, string Message)> ReadRefusalAsync(
        HttpResponseMessage response, CancellationToken ct)
    {
        string body = await response.Content.ReadAsStringAsync(ct);
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                // "code" is taken only when it is a string. Any other type leaves it null.
                string? code = document.RootElement.TryGetProperty("code", out var codeEl)
                    && codeEl.ValueKind == JsonValueKind.String ? codeEl.GetString() : null;
                if (document.RootElement.TryGetProperty("detail", out var detail)
                    && FirstMessage(detail) is { } line)
                {
                    return (code, line);
                }
                foreach (JsonProperty property in document.RootElement.EnumerateObject())
                {
                    if (FirstMessage(property.Value) is { } message)
                    {
                        return (code, message);
                    }
                }
                // This is an object body with no string anywhere in it. The code, if present, is
                // still kept alongside the generic sentence.
                return (code, $"The backend refused the picture ({(int)response.StatusCode}).");
            }
        }
        catch (JsonException)
        {
        }
        return (null, $"The backend refused the picture ({(int)response.StatusCode}).");
    }

    /// <summary>Tell the backend every message this device holds has been read.</summary>
    public async Task MarkMessagesReadAsync(string deviceToken, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Post, "api/devices/messages/read/", deviceToken, null, ct);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>Upload counted metrics (1–1 000 at a time).</summary>
    public async Task<MetricUploadResponse> UploadMetricsAsync(
        string deviceToken, IReadOnlyList<MetricUpload> metrics, CancellationToken ct)
    {
        // A call with zero items or more than 1000 is rejected locally, without a request.
        if (metrics.Count is < 1 or > MaxMetricsPerUpload)
        {
            throw new ArgumentOutOfRangeException(nameof(metrics), metrics.Count,
                $"Upload 1..{MaxMetricsPerUpload} metrics at a time.");
        }

        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Post, "api/devices/metrics/upload/", deviceToken,
            JsonBody(new MetricUploadRequest([.. metrics]), BackendJsonContext.Default.MetricUploadRequest), ct);
        response.EnsureSuccessStatusCode();

        return await ReadAsync(response, BackendJsonContext.Default.MetricUploadResponse, ct);
    }

    /// <summary>Send one heartbeat; the response says whether the device is revoked.</summary>
    public async Task<HeartbeatResponse> HeartbeatAsync(string deviceToken, HeartbeatRequest request, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Post, "api/devices/heartbeat/", deviceToken,
            JsonBody(request, BackendJsonContext.Default.HeartbeatRequest), ct);
        response.EnsureSuccessStatusCode();

        return await ReadAsync(response, BackendJsonContext.Default.HeartbeatResponse, ct);
    }

    /// <summary>Fetch the device's effective policy.</summary>
    /// <exception cref="HttpRequestException">The backend answered with a malformed policy.</exception>
    public async Task<AgentPolicy> GetPolicyAsync(string deviceToken, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Get, "api/devices/policy/current/", deviceToken, null, ct);
        response.EnsureSuccessStatusCode();

        AgentPolicy policy = await ReadAsync(response, BackendJsonContext.Default.AgentPolicy, ct);
        // A body that parses but fails IsWellFormed throws, so the caller keeps its previous
        // policy.
        if (!policy.IsWellFormed)
        {
            // Keep the previous policy rather than act on half an answer: a malformed response was
            // not the policy at all, and defaulting it would silently de-manage the device.
            throw new HttpRequestException("The backend returned a malformed policy.");
        }

        return policy;
    }

    /// <summary>The effective web-blocking list from the control panel (<c>GET api/devices/policy/blocklist/</c>).</summary>
    public async Task<WebBlockSet> GetWebBlockSetAsync(string deviceToken, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Get, "api/devices/policy/blocklist/", deviceToken, null, ct);
        response.EnsureSuccessStatusCode();

        return await ReadAsync(response, BackendJsonContext.Default.WebBlockSet, ct);
    }

    /// <summary>
    /// Upload a small batch of events. A 400 comes back as one <see cref="EventsRejectedException"/>
    /// carrying the offending field and the backend's standard error sentence.
    /// </summary>
    public async Task<EventUploadResponse> UploadEventsAsync(
        string deviceToken, IReadOnlyList<AgentEvent> events, CancellationToken ct)
    {
        // Between 1 and 100 events per call. An empty batch throws rather than sending a no-op
        // request.
        if (events.Count is < 1 or > MaxEventsPerUpload)
        {
            throw new ArgumentOutOfRangeException(nameof(events), events.Count,
                $"Upload 1..{MaxEventsPerUpload} events at a time.");
        }

        // Each event's DataJson is parsed here, so malformed stored JSON throws JsonException
        // before anything is sent.
        var request = new EventUploadRequest([.. events.Select(ToUpload)]);
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Post, "api/devices/events/upload/", deviceToken,
            JsonBody(request, BackendJsonContext.Default.EventUploadRequest), ct);

        if (response.StatusCode == HttpStatusCode.BadRequest)
        {
            var (field, message) = await ReadFirstErrorAsync(response, ct);
            // With no field name, for example a bare list body or the fallback, only the sentence
            // is shown.
            throw new EventsRejectedException(string.IsNullOrEmpty(field) ? message : field + ": " + message);
        }
        response.EnsureSuccessStatusCode();

        return await ReadAsync(response, BackendJsonContext.Default.EventUploadResponse, ct);
    }

    /// <summary>
    /// Only the wire fields travel — the local queue's own columns are never uploaded. The payload's
    /// <see cref="JsonElement"/> is cloned rather than borrowed, since the document is disposed here.
    /// </summary>
    private static EventUpload ToUpload(AgentEvent e)
    {
        using JsonDocument document = JsonDocument.Parse(e.DataJson);
        // Clone copies the element out of the document, so it stays valid after the using block
        // disposes the document.
        return new EventUpload(e.Id, e.Type, e.OccurredAt, e.Severity, document.RootElement.Clone());
    }

    // ---- downloads & release feed -----------------------------------------------------------------

    /// <summary>Stream a file to <paramref name="destination"/> — an absolute release URL or a backend-relative path.
    /// The device token is only attached to a relative path.</summary>
    public async Task DownloadAsync(
        string urlOrPath, string deviceToken, Stream destination, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(HttpMethod.Get, ToDownloadUri(urlOrPath));
        // Only a relative URI, one resolved against BaseAddress, gets the device token. An
        // absolute release URL may name another host, so it is sent with no Authorization header.
        if (!message.RequestUri!.IsAbsoluteUri)
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Device", deviceToken);
        }

        using HttpResponseMessage response = await _http.SendAsync(
            message, HttpCompletionOption.ResponseHeadersRead, ct);

        // A 401 becomes DeviceRejectedException only for the relative, token-carrying request. A
        // 401 from a foreign host says nothing about the device token, so it falls through to
        // EnsureSuccessStatusCode.
        if (response.StatusCode == HttpStatusCode.Unauthorized && message.RequestUri.IsAbsoluteUri == false)
        {
            throw new DeviceRejectedException(
                (await ReadFirstErrorAsync(response, ct)).Message);
        }

        response.EnsureSuccessStatusCode();

        await using Stream body = await response.Content.ReadAsStreamAsync(ct);
        await body.CopyToAsync(destination, ct);
    }

    /// <summary>
    /// A download address: a path starting with "/" becomes a relative URI resolved against the
    /// backend; anything else must be an absolute https URL (or a loopback development address).
    /// </summary>
    internal static Uri ToDownloadUri(string urlOrPath)
    {
        if (urlOrPath.StartsWith('/'))
        {
            return new Uri(urlOrPath.TrimStart('/'), UriKind.Relative);
        }
        // Any string without a leading "/" must parse as an absolute URI, or the Uri constructor
        // throws UriFormatException.
        var absolute = new Uri(urlOrPath, UriKind.Absolute);
        // Loopback is allowed over plain http to match EnsureSafeBaseAddress's development
        // exception. Every other absolute address must be https.
        if (absolute.Scheme != Uri.UriSchemeHttps && !absolute.IsLoopback)
        {
            throw new InvalidOperationException("Release downloads must use https.");
        }
        return absolute;
    }

    /// <remarks>
    /// Every device-authenticated request goes through here so a 401 is recognised once:
    /// the backend rejects a bad or revoked device token that way, which must surface as
    /// <see cref="DeviceRejectedException"/> rather than be retried with a token that can never
    /// succeed. Any other response is returned for the caller to dispose.
    /// </remarks>
    private async Task<HttpResponseMessage> SendAsDeviceAsync(
        HttpMethod method, string path, string deviceToken, HttpContent? body, CancellationToken ct)
    {
        // Disposing the message also disposes its Content. The body handed in is consumed by this
        // call and must not be reused by the caller.
        using var message = new HttpRequestMessage(method, path) { Content = body };
        // Every device route carries the token in the "Device" scheme. The 401 handling below
        // relies on that being the only auth in play.
        message.Headers.Authorization = new AuthenticationHeaderValue("Device", deviceToken);

        // The default completion option buffers the whole response before returning. That is why
        // callers can read the content after this method's request message is gone.
        HttpResponseMessage response = await _http.SendAsync(message, ct);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            // The 401 response is disposed here, after its error body is read. The caller never
            // sees it, so it cannot be leaked.
            using (response)
            {
                throw new DeviceRejectedException(
                    (await ReadFirstErrorAsync(response, ct)).Message);
            }
        }

        return response;
    }

    private static ByteArrayContent JsonBody<T>(T value, JsonTypeInfo<T> type)
    {
        var content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(value, type));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        return content;
    }

    private static async Task<T> ReadAsync<T>(
        HttpResponseMessage response, JsonTypeInfo<T> type, CancellationToken ct)
    {
        try
        {
            // A body of literal JSON "null" deserialises to null and is turned into an exception,
            // so callers of ReadAsync never get a null result.
            return await response.Content.ReadFromJsonAsync(type, ct)
                   ?? throw new HttpRequestException("The backend returned an empty response.");
        }
        catch (JsonException ex)
        {
            // The JsonException is rewrapped as HttpRequestException so callers handle a malformed
            // body the same way as a failed request.
            throw new HttpRequestException($"The backend returned an unexpected response: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Django DRF-style error bodies are a JSON object keyed by field; this returns the first field/message pair.
    /// Falls back to the raw status code when the body has another shape.
    /// </summary>
    private static async Task<(string Field, string Message)> ReadFirstErrorAsync(
        HttpResponseMessage response, CancellationToken ct)
    {
        // This fallback sentence's opening words, "The backend refused", are the marker that
        // RefusalTextAsync, RefusalSentenceAsync and FilePostAsync test to tell a generic text
        // from a sentence the backend actually sent. If these words change, those checks stop
        // recognising the fallback and show it to the member as if the backend had written it.
        string fallback = $"The backend refused the request ({(int)response.StatusCode}).";

        try
        {
            using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                // Fields are scanned in document order, and the first one holding any string wins.
                // For {"email":["bad"],"x":["y"]} that is ("email", "bad").
                foreach (JsonProperty property in document.RootElement.EnumerateObject())
                {
                    if (FirstMessage(property.Value) is { } message)
                    {
                        return (property.Name, message);
                    }
                }
            }
            else if (FirstMessage(document.RootElement) is { } message)
            {
                return ("", message);
            }
        }
        catch (JsonException)
        {
            // Not JSON at all (a proxy's HTML error page, say) — the status line is all there is.
        }

        return ("", fallback);
    }

    /// <summary>First string in a (possibly nested) DRF error value such as {"email": ["..."]} or a bare list.</summary>
    private static string? FirstMessage(JsonElement element, int depth = 0)
    {
        // Each array or object level adds one to depth. Nesting deeper than 8 levels yields null
        // instead of recursing further.
        if (depth > 8)
        {
            return null; // A pathological body must not be able to recurse the parser (stack-overflow guard).
        }
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                return element.GetString();
            case JsonValueKind.Array:
                foreach (JsonElement child in element.EnumerateArray())
                {
                    if (FirstMessage(child, depth + 1) is { } message)
                    {
                        return message;
                    }
                }
                return null;
            case JsonValueKind.Object:
                foreach (JsonProperty property in element.EnumerateObject())
                {
                    if (FirstMessage(property.Value, depth + 1) is { } message)
                    {
                        return message;
                    }
                }
                return null;
            default:
                return null;
        }
    }

    // ---- Chat Files ---------------

    /// <summary>The current chat-files state — <c>GET api/devices/chat/files/</c>. Null when chat is
    /// off for this device or the backend refused.</summary>
    public async Task<ChatFilesInfo?> GetChatFilesInfoAsync(string deviceToken, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Get, ChatFilesPath, deviceToken, null, ct);
        if (IsOff(response)) return null;
        int code = (int)response.StatusCode;
        // 403/404/405 are already null through IsOff. Every other 4xx except 429 is also null, and
        // 429 and 5xx throw.
        if (code is >= 400 and < 500 and not 429) return null;
        response.EnsureSuccessStatusCode();

        return ChatFiles.InfoFromJson(await response.Content.ReadAsStringAsync(ct));
    }

    /// <summary>The serving credentials for this device — <c>GET
    /// api/devices/chat/files/serve-ticket/</c>. Null when the backend refused.</summary>
    public async Task<ServeTicket?> GetServeTicketAsync(string deviceToken, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Get, ChatFilesPath + "serve-ticket/", deviceToken, null, ct);
        int code = (int)response.StatusCode;
        if (code is >= 400 and < 500 and not 429) return null;
        response.EnsureSuccessStatusCode();

        // The current UTC time is passed as the moment the ticket was received, from which its
        // expiry is measured.
        return ChatFiles.ServeTicketFromJson(await response.Content.ReadAsStringAsync(ct), DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Register one file. <see cref="ChatWriteOutcome.Off"/> when the route is missing (404/405),
    /// <see cref="ChatWriteOutcome.Refused"/> with the backend's sentence for any other 4xx but 429;
    /// other errors throw. The status code always travels with the result.
    /// </summary>
    public async Task<FileRegisterResult> RegisterFileAsync(
        string deviceToken, FileRegisterRequest file, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Post, ChatFilesPath, deviceToken,
            JsonBody(file, BackendJsonContext.Default.FileRegisterRequest), ct);
        int statusCode = (int)response.StatusCode;
        // Only 404/405 count as a missing route here. A 403 is not Off on this route; it falls
        // into the refusal branch below.
        if (IsMissingRoute(response)) return new(ChatWriteOutcome.Off, null, null, statusCode);

        if (statusCode is >= 400 and < 500 and not 429)
        {
            return new(ChatWriteOutcome.Refused, null, await RefusalSentenceAsync(response, ct), statusCode);
        }

        response.EnsureSuccessStatusCode();
        ChatFile? registered = ChatFiles.FromJson(await response.Content.ReadAsStringAsync(ct));
        // A success whose reply lacks a valid file id is treated as a failed request, not as Done.
        if (registered is null || !ChatFiles.IsValidId(registered.Id))
        {
            throw new HttpRequestException("The backend returned an unexpected registration reply.");
        }

        return new(ChatWriteOutcome.Done, registered, null, statusCode);
    }

    /// <summary>Change one file's state — <c>PATCH api/devices/chat/files/{id}/</c>. An invalid id
    /// is refused without a request; an unknown or already removed file (404/410) counts as done.</summary>
    public async Task<ChatWriteOutcome> PatchFileAsync(
        string deviceToken, string fileId, FilePatchRequest patch, CancellationToken ct)
    {
        // An id that fails validation is refused before any request, so it can never be spliced
        // into the path.
        if (!ChatFiles.IsValidId(fileId)) return ChatWriteOutcome.Refused;
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Patch, ChatFilesPath + fileId + "/", deviceToken,
            JsonBody(patch, BackendJsonContext.Default.FilePatchRequest), ct);
        return FileWriteOutcome(response);
    }

    /// <summary>Stop one file — <c>POST api/devices/chat/files/{id}/stop/</c>. An invalid id is
    /// refused without a request; an unknown or already stopped file (404/410) counts as done.</summary>
    public async Task<ChatWriteOutcome> StopFileAsync(
        string deviceToken, string fileId, CancellationToken ct)
    {
        if (!ChatFiles.IsValidId(fileId)) return ChatWriteOutcome.Refused;
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Post, ChatFilesPath + fileId + "/stop/", deviceToken, null, ct);
        return FileWriteOutcome(response);
    }

    private static ChatWriteOutcome FileWriteOutcome(HttpResponseMessage response)
    {
        // 404/410 are settled as Done before any other check. Both mean the file no longer exists,
        // which is what stopping or patching it wanted anyway.
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
        {
            return ChatWriteOutcome.Done; // already gone — either way settled
        }
        int code = (int)response.StatusCode;
        // 405 is checked after 404/410 but before the generic 4xx test. Otherwise a missing route
        // would read as a refusal.
        if (response.StatusCode == HttpStatusCode.MethodNotAllowed)
        {
            return ChatWriteOutcome.Off; // the route is missing
        }
        if (code is >= 400 and < 500 and not 429)
        {
            return ChatWriteOutcome.Refused;
        }
        response.EnsureSuccessStatusCode();
        return ChatWriteOutcome.Done;
    }

    /// <summary>Ask for one file's ticket — <c>POST api/devices/chat/files/{id}/ticket/</c>.
    /// Done with its ticket; Gone for an invalid id or a 404/410; Off for a 405; Refused on any
    /// other 4xx but 429.</summary>
    public async Task<FileTicketResult> GetFileTicketAsync(
        string deviceToken, string fileId, CancellationToken ct)
    {
        // An invalid id is reported as Gone without a request, the same as a file the backend no
        // longer knows.
        if (!ChatFiles.IsValidId(fileId)) return new FileTicketResult(ChatWriteOutcome.Gone, null, null);
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Post, ChatFilesPath + fileId + "/ticket/", deviceToken, null, ct);
        // Unlike FileWriteOutcome, a 404/410 here is Gone, because a ticket cannot be issued for a
        // file that no longer exists. The body's sentence is still passed on.
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
        {
            return new FileTicketResult(
                ChatWriteOutcome.Gone, null,
                await RefusalSentenceAsync(response, ct));
        }
        if (response.StatusCode == HttpStatusCode.MethodNotAllowed)
        {
            return new FileTicketResult(ChatWriteOutcome.Off, null, null);
        }
        int code = (int)response.StatusCode;
        if (code is >= 400 and < 500 and not 429)
        {
            return new FileTicketResult(
                ChatWriteOutcome.Refused, null,
                await RefusalSentenceAsync(response, ct));
        }
        response.EnsureSuccessStatusCode();
        FileTicket? ticket = ChatFiles.TicketFromJson(
            await response.Content.ReadAsStringAsync(ct), DateTimeOffset.UtcNow);
        // A 2xx with an unreadable ticket throws rather than returning Done without a ticket.
        if (ticket is null)
        {
            throw new HttpRequestException("The backend returned an unexpected ticket.");
        }
        return new FileTicketResult(ChatWriteOutcome.Done, ticket, null);
    }

    /// <summary>The shared files — <c>GET api/devices/chat/files/shared/</c>. Null when the backend
    /// refused.</summary>
    public async Task<IReadOnlyList<SharedFile>?> GetSharedFilesAsync(
        string deviceToken, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Get, "api/devices/chat/files/shared/", deviceToken, null, ct);
        int code = (int)response.StatusCode;
        if (code is >= 400 and < 500 and not 429) return null;
        response.EnsureSuccessStatusCode();

        return ChatFiles.SharedFromJson(await response.Content.ReadAsStringAsync(ct));
    }

    /// <summary>One file's thumbnail bytes — <c>GET api/devices/chat/files/{id}/thumb/</c>. Null
    /// for an invalid id, a refusal, an empty body or one larger than <see cref="MaxThumbBytes"/>.</summary>
    public async Task<byte[]?> GetFileThumbAsync(
        string deviceToken, string fileId, CancellationToken ct)
    {
        if (!ChatFiles.IsValidId(fileId)) return null;
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Get, ChatFilesPath + fileId + "/thumb/", deviceToken, null, ct);
        int code = (int)response.StatusCode;
        if (code is >= 400 and < 500 and not 429) return null;
        response.EnsureSuccessStatusCode();
        // Content-Length may be absent, in which case this pattern does not match. The length
        // check after the read then applies.
        if (response.Content.Headers.ContentLength is > MaxThumbBytes) return null;

        byte[] bytes = await response.Content.ReadAsByteArrayAsync(ct);
        // Both an empty body and one over MaxThumbBytes (262144 bytes) come back as null, so
        // callers never get a zero-length image.
        return bytes.Length is > 0 and <= MaxThumbBytes ? bytes : null;
    }

    /// <summary>Post a conversation message carrying one file — the same device write as
    /// <see cref="PostConversationMessageAsync"/> plus <paramref name="fileId"/>.</summary>
    public async Task<FilePostResult> PostConversationFileAsync(
        string deviceToken, long conversationId, string caption, string fileId, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Post, ChatRoot + Id(conversationId) + "/messages/", deviceToken,
            JsonBody(new ChatMessageRequest(caption.Trim(), null, fileId),
                     BackendJsonContext.Default.ChatMessageRequest), ct);
        // The outcome is computed before FilePostAsync reads the body, because FilePostAsync needs
        // it to decide whether to read at all.
        return await FilePostAsync(response, ConversationOutcome(response), ct);
    }

    /// <summary>Send one file to administrators (<c>POST api/devices/messages/</c>).</summary>
    public async Task<FilePostResult> PostAdminFileAsync(
        string deviceToken, string caption, string fileId, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Post, "api/devices/messages/", deviceToken,
            JsonBody(new MemberReplyRequest(caption.Trim(), fileId),
                     BackendJsonContext.Default.MemberReplyRequest), ct);
        return await FilePostAsync(response, Outcome(response), ct);
    }

    /// <summary>
    /// Reads a refused or gone file-carrying write's error body: the first field's name and its
    /// sentence, the latter only when the backend actually gave one. A missing route carries neither.
    /// </summary>
    private static async Task<FilePostResult> FilePostAsync(
        HttpResponseMessage response, ChatWriteOutcome outcome, CancellationToken ct)
    {
        // Only Refused and Gone carry an error body worth reading. A 404/405 that came back as
        // Gone or Off has no meaningful body, so it returns with neither code nor sentence.
        if (outcome is not (ChatWriteOutcome.Refused or ChatWriteOutcome.Gone)
            || IsMissingRoute(response))
        {
            return new(outcome, null, null);
        }

        // The "code" returned is the first error field's name. An empty name, from a non-object
        // body or the fallback, becomes null.
        var (field, message) = await ReadFirstErrorAsync(response, ct);
        return new(
            outcome,
            field.Length > 0 ? field : null,
            message.StartsWith("The backend refused", StringComparison.Ordinal) ? null : message);
    }

    /// <summary>The standard error body's one speaking sentence, or null when the body carries none
    /// (a bare status with a generic text) — the caller then keeps its own sentence.</summary>
    internal static async Task<string?> RefusalSentenceAsync(
        HttpResponseMessage response, CancellationToken ct)
    {
        string message = (await ReadFirstErrorAsync(response, ct)).Message;
        // This uses the same prefix test as RefusalTextAsync. A body that carries no sentence
        // yields null, never the generic "refused (NNN)" text.
        return message.StartsWith("The backend refused", StringComparison.Ordinal) ? null : message;
    }

    /// <summary>Whether the backend answered as if the route did not exist: 404 or 405.</summary>
    internal static bool IsMissingRoute(HttpResponseMessage r) =>
        r.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed;

    // ---- Leave requests ----------------------------------------------

    /// <summary>The device's own leave requests — <c>GET api/devices/leave/</c>. Null while the
    /// feature's off.</summary>
    public async Task<IReadOnlyList<LeaveAsk>?> GetLeaveAsync(
        string deviceToken, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Get, LeavePath, deviceToken, null, ct);
        if (IsOff(response)) return null;
        response.EnsureSuccessStatusCode();
        // The same off/null rule as the other feature reads: 403/404/405 give null, and anything
        // else non-2xx throws.
        return Belvafen.Agent.Core.Work.LeaveJson.Asks(await response.Content.ReadAsStringAsync(ct));
    }

    /// <summary>Ask for leave — <c>POST api/devices/leave/</c>. <see cref="ChatWriteOutcome.Off"/>
    /// while the feature's off, <see cref="ChatWriteOutcome.Refused"/> with the standard error
    /// sentence the member reads.</summary>
    public async Task<ChatWriteResult> AskForLeaveAsync(
        string deviceToken, LeaveRequest request, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsDeviceAsync(
            HttpMethod.Post, LeavePath, deviceToken,
            JsonBody(request, BackendJsonContext.Default.LeaveRequest), ct);
        // This uses Outcome, so 404 here is Off, not Gone. There is no single conversation that
        // could have closed.
        ChatWriteOutcome outcome = Outcome(response);
        return new ChatWriteResult(
            outcome,
            outcome == ChatWriteOutcome.Refused ? await RefusalTextAsync(response, ct) : null);
    }
}
