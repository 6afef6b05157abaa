using System.Net;
using Microsoft.Extensions.Logging;
using Belvafen.Agent.Core.Backend;

namespace Belvafen.Agent.Core.Messages;

/// <summary>
/// Moves conversation between the backend and the device's widget notification file: member
/// feedback and issue reports are handed across, new messages are pulled down, and the backend
/// is told once the member has read them on the device. Runs once per cycle; an unreachable
/// backend only defers the work.
///
/// A message that cannot be handed across yet stays in the <see cref="MessageOutbox"/> and is
/// tried again on the next cycle, so a short backend outage holds the conversation rather than
/// losing it.
/// </summary>
public sealed class MessageSync
{
    private readonly BackendClient _backend;
    private readonly NotificationWriter _writer;
    private readonly MessageOutbox _outbox;
    private readonly ILogger<MessageSync> _log;

    public MessageSync(BackendClient backend, NotificationWriter writer, MessageOutbox outbox, ILogger<MessageSync> logger)
    {
        _backend = backend;
        _writer = writer;
        _outbox = outbox;
        _log = logger;
    }

    /// <summary>True while anything other than a picture is still waiting in the outbox.</summary>
    public bool HasPendingReplies => _outbox.HasPendingOtherThanPicture;

    /// <summary>
    /// Sends before pulling, so a member reply posted this cycle can come back in the same fetch.
    /// Returns at once when no user is attached, leaving the outbox untouched for a later cycle.
    /// </summary>
    public async Task SyncAsync(string deviceToken, CancellationToken ct)
    {
        if (!_writer.HasSignedInUser) return;

        try
        {
            // Order matters: an outage thrown by feedback skips issues and replies too, and all
            // three wait for the next cycle together.
            await DrainFeedbackAsync(deviceToken, ct);
            await DrainIssuesAsync(deviceToken, ct);
            await DrainOutboxAsync(deviceToken, ct);
        }
        catch (Exception e) when (IsDeferred(e, ct))
        {
            _log.LogDebug("Message send deferred: {Error}", e.Message);
        }

        try
        {
            var items = await _backend.GetMessagesAsync(deviceToken, ct);
            var added = _writer.MergeChat(items);
            if (added > 0) _log.LogInformation("Delivered {Count} new message(s) to the widget", added);

            // Only messages the member has not read and did not write themselves; the member's own
            // messages are never asked about.
            var unread = items.Where(m => !m.ReadByMember && !string.Equals(m.Sender, "member", StringComparison.OrdinalIgnoreCase))
                              .Select(m => m.Id).ToList();
            // The backend is told only when every such id is read in the widget file, so one
            // unread or never-shown message holds back the whole mark-read call.
            if (unread.Count > 0 && _writer.AllReadLocally(unread))
                await _backend.MarkMessagesReadAsync(deviceToken, ct);
        }
        catch (Exception e) when (IsDeferred(e, ct))
        {
            _log.LogDebug("Message sync deferred: {Error}", e.Message);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.LogError(e, "Could not write delivered messages to the widget file");
        }
    }

    /// <summary>"Try again next cycle" — the backend is unreachable, not refusing us.</summary>
    private static bool IsDeferred(Exception e, CancellationToken ct) =>
        (e is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested;

    /// <summary>
    /// Refused rather than unreachable: any 4xx other than 401, 408 and 429 is a definitive
    /// answer that retrying cannot fix.
    /// </summary>
    private static bool IsRefused(HttpRequestException e) =>
        e.StatusCode is { } s && (int)s is >= 400 and < 500 &&
            s is not (HttpStatusCode.Unauthorized or HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests);

    private async Task DrainFeedbackAsync(string deviceToken, CancellationToken ct)
    {
        var done = new List<string>();
        try
        {
            foreach (var item in _outbox.PendingFeedback())
            {
                // A missing rating is sent as 5. A false result is a refusal, so the item is
                // dropped rather than retried.
                if (!await _backend.SendFeedbackAsync(deviceToken, item.Rating ?? 5, item.Body, ct))
                    _log.LogWarning("The backend refused the member's feedback; dropping it");
                done.Add(item.Id);
            }
        }
        finally
        {
            // Runs on the exception path as well, so items already handed across are not sent
            // twice when a later one fails.
            _outbox.Remove(done);
            if (done.Count > 0) _log.LogInformation("Sent {Count} feedback item(s) to the Belvafen team", done.Count);
        }
    }

    private async Task DrainIssuesAsync(string deviceToken, CancellationToken ct)
    {
        var done = new List<string>();
        try
        {
            foreach (var item in _outbox.PendingIssues())
            {
                var issue = MessageOutbox.ReadIssue(item);
                // An entry that cannot be read as an issue is removed without sending, so it
                // cannot block the queue on every cycle.
                if (issue is null) { done.Add(item.Id); continue; }
                if (!await _backend.SendIssueAsync(deviceToken, issue, ct))
                    _log.LogWarning("The backend refused the member's issue report; dropping it");
                done.Add(item.Id);
            }
        }
        finally
        {
            _outbox.Remove(done);
            if (done.Count > 0) _log.LogInformation("Sent {Count} issue report(s) to the Belvafen team", done.Count);
        }
    }

    private async Task DrainOutboxAsync(string deviceToken, CancellationToken ct)
    {
        // Only what the outbox reports as sendable; entries marked refused are expected not to
        // come back here.
        var queued = _outbox.Sendable();
        if (queued.Count == 0) return;

        var posted = new List<string>();
        var refused = new List<string>();
        try
        {
            foreach (var reply in queued)
            {
                try
                {
                    // An outage thrown here leaves the loop; the finally still records what was
                    // posted and refused up to that point.
                    await _backend.ReplyAsync(deviceToken, reply.Body, ct);
                    posted.Add(reply.Id);
                }
                catch (HttpRequestException e) when (IsRefused(e))
                {
                    // A definitive answer, not an outage: retrying on every cycle would not
                    // change it, so the reply is marked refused and not sent again.
                    _log.LogWarning("The backend refused a member reply ({Status}); shown as not sent", (int?)e.StatusCode);
                    refused.Add(reply.Id);
                }
            }
        }
        finally
        {
            // Even on the exception path: a reply that was posted must leave the outbox.
            _outbox.Remove(posted);
            _outbox.MarkRefused(refused);
            if (posted.Count > 0) _log.LogInformation("Sent {Count} member reply(ies)", posted.Count);
        }
    }
}
