using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using System.Runtime.CompilerServices;

using Microsoft.Extensions.Options;

using Belvafen.Agent.Core;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Identity;
using Belvafen.Agent.Core.Ipc;
using Belvafen.Agent.Core.Messages;
using Belvafen.Agent.Core.Metrics;
using Belvafen.Agent.Core.Pictures;
using Belvafen.Agent.Core.Policy;
using Belvafen.Agent.Core.Tasks;
using Belvafen.Agent.Core.Work;

namespace Belvafen.Agent.Service;

/// <summary>
/// Keeps this PC enrolled and, while it is, reports the work day to the backend, applies the
/// synced policy and keeps chat, tasks, pictures and file transfers current.
/// </summary>
internal sealed partial class AgentWorker : BackgroundService
{
    // How often we look for an enrollment key to consume while waiting to be enrolled.
    private static readonly TimeSpan WaitForKeyInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(5);
    // How soon a reply typed on the PC reaches the backend (the user is watching the window).
    private static readonly TimeSpan ChatReplyCheckInterval = TimeSpan.FromSeconds(1);
    // How often the heartbeat wait checks for a change on disk, so the work report stays current.
    private static readonly TimeSpan WorkChangeCheckInterval = TimeSpan.FromSeconds(2);
    // How long a single enroll call may take.
    private static readonly TimeSpan EnrollTimeout = TimeSpan.FromSeconds(20);
    // How long a refused credential waits before retrying — it does not heal by itself.
    private static readonly TimeSpan EnrollRetryInterval = TimeSpan.FromSeconds(15);

    private readonly BackendClient backend;
    private readonly IdentityStore identityStore;
    private readonly MemberCredentialSource keySource;
    private readonly PolicySync policy;
    private readonly MessageSync messages;
    private readonly TaskSync tasks;
    private readonly TodoSync todos;
    private readonly PictureSync pictures;
    private readonly TeamChatSync teamChat;
    private readonly ChatFileSync files;
    private readonly MetricsUploadPump metrics;
    private readonly WorkStatusReader work;
    private readonly WorkTransitionLog workLog;
    private readonly ConsentGate consentGate;
    private readonly AgentStateHolder state;
    private readonly RemovalMarker removal;
    private readonly NotificationWriter notifications;
    private readonly IOptions<AgentOptions> options;
    private readonly ILogger<AgentWorker> logger;

    public AgentWorker(
        BackendClient backend,
        IdentityStore identityStore,
        MemberCredentialSource keySource,
        PolicySync policy,
        MessageSync messages,
        TaskSync tasks,
        TodoSync todos,
        PictureSync pictures,
        TeamChatSync teamChat,
        ChatFileSync files,
        MetricsUploadPump metrics,
        WorkStatusReader work,
        WorkTransitionLog workLog,
        ConsentGate consentGate,
        AgentStateHolder state,
        RemovalMarker removal,
        NotificationWriter notifications,
        IOptions<AgentOptions> options,
        ILogger<AgentWorker> logger)
    {
        this.backend = backend;
        this.identityStore = identityStore;
        this.keySource = keySource;
        this.policy = policy;
        this.messages = messages;
        this.tasks = tasks;
        this.todos = todos;
        this.pictures = pictures;
        this.teamChat = teamChat;
        this.files = files;
        this.metrics = metrics;
        this.work = work;
        this.workLog = workLog;
        this.consentGate = consentGate;
        this.state = state;
        this.removal = removal;
        this.notifications = notifications;
        this.options = options;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        LogStarting(AgentInfo.Version, options.Value.BackendBaseUrl);
        // Restore last-known policy so a restart while unreachable keeps enforcing.
        state.SetPolicy(policy.ApplyCached());

        // A PC that was removed keeps the agent running with monitoring stopped. Across a
        // service restart the removal mark stands in for the identity, so we still explain
        // the removal while waiting for the member to enrol this PC again.
        if (identityStore.Load() is null && removal.Load() is { } removed)
        {
            state.SetServerInfo(removed.CompanyName, null, null);
            state.Set(AgentState.Rejected, null, null, RemovedMessage(removed.CompanyName), null, true);
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            var identity = identityStore.Load();
            if (identity is not null)
            {
                // We already have an identity. A lingering member credential (never consumed
                // because an earlier enrollment succeeded) would otherwise sit forever.
                keySource.ConsumeAnyPresent();
            }
            else if (await EnrollAsync(stoppingToken) is { } enrolled)
            {
                identity = enrolled;
            }

            if (identity is null)
            {
                // Wait for the member to type a key rather than spinning on the backend.
                var wanted = state.Current.State == AgentState.NotEnrolled && state.Current.Message is not null
                    ? EnrollRetryInterval
                    : WaitForKeyInterval;
                // After the wait the outer loop reloads the identity and tries enrollment again.
                await WaitForCredentialAsync(wanted, stoppingToken);
                continue;
            }

            await HeartbeatLoopAsync(identity, stoppingToken);
        }
    }

    private async Task WaitForCredentialAsync(TimeSpan delay, CancellationToken ct)
    {
        // The submission count marks where the wait began. A key submitted by the member ends the
        // wait early instead of after the full delay.
        var mark = keySource.Submissions;
        var deadline = DateTimeOffset.UtcNow + delay;

        // This is checked every 500 ms, so a new key is picked up within about half a second.
        while (DateTimeOffset.UtcNow < deadline && keySource.Submissions == mark)
        {
            // Cancellation ends the wait by throwing. ExecuteAsync does not catch it, so shutdown
            // ends the worker.
            await Task.Delay(TimeSpan.FromMilliseconds(500), ct);
        }
    }

    /// <summary>
    /// What every sentence about a removed PC says, so the places that explain it never
    /// drift into telling the member two different things.
    /// </summary>
    private static string RemovedMessage(string? company)
        => $"{(string.IsNullOrWhiteSpace(company) ? "Your company" : company.Trim())} removed this PC from Belvafen. Monitoring has stopped.";

    private async Task HeartbeatLoopAsync(DeviceIdentity identity, CancellationToken ct)
    {
        // Chat and file transfers run alongside, not inside, the heartbeat wait: replies sent
        // from here land within a second instead of whenever the next heartbeat ends.
        using var chatCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The sibling loops start before the first heartbeat and share chatCts. They stop when the
        // heartbeat loop ends, not only on service shutdown.
        var chatLoop = MessageLoopAsync(identity, chatCts.Token);
        var sendLoop = FileLoopAsync(() => files.SendDue, t => files.SyncSendAsync(identity.DeviceToken, t), chatCts.Token);
        var fetchLoop = FileLoopAsync(() => files.FetchDue, t => files.SyncFetchAsync(identity.DeviceToken, t), chatCts.Token);
        var serveLoop = ServeLoopAsync(identity.DeviceToken, chatCts.Token);

        try
        {
            // The heartbeat runs on the outer token. Cancelling chatCts never stops it.
            await BeatAsync(identity, ct);
        }
        finally
        {
            // Always stop the sibling loops, also when the heartbeat loop ends by exception,
            // and await each of them so none is left running against a dead device.
            await chatCts.CancelAsync();
            // Only cancellation is swallowed. Any other exception from a loop surfaces here after
            // the siblings have been cancelled.
            foreach (var loop in new[] { chatLoop, sendLoop, fetchLoop, serveLoop })
            {
                try
                {
                    await loop;
                }
                catch (OperationCanceledException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Syncs messages, tasks, todos and pictures at the configured poll cadence, and sooner when
    /// a reply, picture work or an admin post is pending; team chat syncs whenever it is due.
    /// Chat is independent of the work day — a member who ended or is on break can still chat.
    /// </summary>
    private async Task MessageLoopAsync(DeviceIdentity identity, CancellationToken ct)
    {
        // The poll setting is clamped to 5–300 s, so 0 becomes 5 and 600 becomes 300.
        var interval = TimeSpan.FromSeconds(Math.Clamp(options.Value.MessagePollSeconds, 5, 300));
        // MinValue makes the first round sync immediately.
        var next = DateTimeOffset.MinValue;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // With ||, later checks are evaluated only when the earlier ones are false. So
                // TakeAdminPosted is called only when no sync is already due for another reason.
                if (DateTimeOffset.UtcNow >= next || messages.HasPendingReplies || pictures.HasWork || files.TakeAdminPosted())
                {
                    await messages.SyncAsync(identity.DeviceToken, ct);
                    await tasks.SyncAsync(identity.DeviceToken, ct);
                    await todos.SyncAsync(identity.DeviceToken, ct);
                    await pictures.SyncAsync(identity.DeviceToken, ct);
                    next = DateTimeOffset.UtcNow + interval;
                }
                // Team chat has its own cadence.
                if (teamChat.Due)
                    await teamChat.SyncAsync(identity.DeviceToken, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Storage or network failure: the chat loop must survive it, or chat silently
                // stops. The next round retries; the heartbeat reports any real trouble.
                LogChatLoopFailed(ex.Message);
                // After a failure the next full sync is pushed back a whole interval. A broken
                // store is then not retried every second, though pending work can still trigger a
                // sync sooner.
                next = DateTimeOffset.UtcNow + interval;
            }

            // The delay sits outside the try. Cancellation here ends the loop with
            // OperationCanceledException, which HeartbeatLoopAsync expects.
            await Task.Delay(ChatReplyCheckInterval, ct);
        }
    }

    /// <summary>
    /// Keeps the chat file service running for as long as the heartbeat loop runs; a failed round
    /// is logged and retried after a short pause.
    /// </summary>
    private async Task ServeLoopAsync(string deviceToken, CancellationToken ct)
    {
        // This yields before the first round, so starting the loop never runs ServeAsync inline in
        // the caller.
        await Task.Yield();
        while (!ct.IsCancellationRequested)
        {
            try { await files.ServeAsync(deviceToken, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // One bad round must not end the loop. The heartbeat reports any real trouble.
                LogChatLoopFailed(ex.Message);
                // The pause only follows a failure, so a failing ServeAsync does not spin. A
                // normal return loops straight back.
                await Task.Delay(ChatReplyCheckInterval, ct);
            }
        }
    }

    /// <summary>
    /// Runs a file transfer step whenever it is due, checked every second and independent of
    /// chat polling, so a transfer never waits for a message poll.
    /// </summary>
    private async Task FileLoopAsync(
        Func<bool> due,
        Func<CancellationToken, Task> run,
        CancellationToken ct)
    {
        // Return to the caller before the first round, so starting the loop never runs a
        // transfer inline.
        await Task.Yield();
        while (!ct.IsCancellationRequested)
        {
            try { if (due()) await run(ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                LogChatLoopFailed(ex.Message);
            }

            await Task.Delay(ChatReplyCheckInterval, ct);
        }
    }

    /// <summary>
    /// Waits for the next heartbeat, ending early if the work log or the consent decision changes
    /// meanwhile. The new state is then reported immediately rather than at the next scheduled beat.
    /// The check is a cheap read-and-compare every couple of seconds.
    /// </summary>
    private async Task WaitForNextBeatAsync(TimeSpan interval, CancellationToken ct)
    {
        var deadline = DateTimeOffset.UtcNow + interval;
        var mark = workLog.Fingerprint();
        // A consent decision on this PC ends the wait too, so the backend hears it on the
        // next beat.
        var consentMark = consentGate.Fingerprint();
        while (DateTimeOffset.UtcNow < deadline)
        {
            var step = deadline - DateTimeOffset.UtcNow;
            // Each sleep is the shorter of the time left and the check interval. With 5 s left, it
            // sleeps 2, 2, then 1.
            await Task.Delay(step < WorkChangeCheckInterval ? step : WorkChangeCheckInterval, ct);
            // Either fingerprint changing ends the wait early, so the change goes out on the next
            // heartbeat instead of after the full interval.
            if (workLog.Fingerprint() != mark || consentGate.Fingerprint() != consentMark)
                return;
        }
    }

    private async Task BeatAsync(DeviceIdentity identity, CancellationToken ct)
    {
        // The first interval comes from options unclamped. Only intervals taken from a heartbeat
        // response are clamped.
        var interval = TimeSpan.FromSeconds(options.Value.HeartbeatSeconds);
        var failures = 0;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Work status and pending events use local time, while contact times use UTC.
                var status = work.Read(DateTimeOffset.Now);
                var workEvents = workLog.Pending(DateTimeOffset.Now);
                var consent = consentGate.ForHeartbeat();
                // Consent version and seen-at are sent only when consent is given. The decision
                // itself is sent for any non-null consent, so a refusal still reaches the backend.
                var response = await backend.HeartbeatAsync(identity.DeviceToken, new HeartbeatRequest(
                    Hostname: MachineInfo.Hostname,
                    OsVersion: MachineInfo.OsVersion,
                    AgentVersion: AgentInfo.Version,
                    WorkState: status.State,
                    WorkedSeconds: status.WorkedSeconds,
                    BreakSeconds: status.BreakSeconds,
                    WorkChangedAt: status.ChangedAt,
                    BreakReason: status.BreakReason,
                    BreakNote: status.BreakNote,
                    EndReason: status.EndReason,
                    EndNote: status.EndNote,
                    WorkEvents: workEvents,
                    ConsentVersion: consent is { IsGiven: true } ? consent.Version : null,
                    ConsentAt: consent is { IsGiven: true } ? consent.At : null,
                    Consent: consent is null ? null : new ConsentDecision(consent.State, consent.Version)), ct);

                // Work events are acknowledged only after the backend accepted the heartbeat. If
                // the call throws, the same pending events are sent again on the next beat.
                workLog.Acknowledge(workEvents);
                state.SetServerInfo(response.CompanyName, response.OwnerName, response.ConsentState);
                state.SetWorkDay(response.DayMoved, response.DayCarry);
                state.SetWorkRules(response.WorkRules);
                pictures.OnHeartbeat(response.Picture);
                failures = 0;
                // The server chooses the next interval, clamped to 15 s through one hour. A value
                // of 5 becomes 15, and 7200 becomes 3600.
                interval = TimeSpan.FromSeconds(Math.Clamp(response.NextHeartbeatSeconds, 15, 60 * 60));
                if (response.UpdateRequired)
                {
                    // UpdateRequired is still a successful beat. Policy, metrics and the wait
                    // below continue as usual.
                    state.Set(AgentState.UpdateRequired, deviceId: identity.DeviceId, lastHeartbeatAt: DateTimeOffset.UtcNow, message: "Belvafen needs an update. Your times are saved and you can keep working.", downloadUrl: response.DownloadUrl);
                    LogUpdateRequired(response.DownloadUrl ?? "(none)");
                }
                else
                    state.Set(AgentState.Connected, deviceId: identity.DeviceId, lastHeartbeatAt: DateTimeOffset.UtcNow);

                // Update info is applied on every successful beat, whether or not an update is
                // required.
                state.SetUpdate(response.Update);
                LogHeartbeat(identity.DeviceId, response.PolicyVersion, (int)interval.TotalSeconds);

                // Keep the policy current whether or not the member is working. Fetch after the
                // heartbeat so a policy change landing now applies in this same round.
                if (await policy.SyncAsync(identity.DeviceToken, response.PolicyVersion, ct, response.WebListVersion))
                    state.SetPolicy(policy.Current);

                // A USB restore from the admin: apply it and say so with a notice in the inbox.
                if (response.UsbRestore == true && policy.RestoreUsb())
                    NotifyUsbRestored();

                // Usage counts and the aggregated activity log, after the heartbeat confirmed the
                // device and token; a failure here follows the same retry path.
                await metrics.UploadAsync(identity.DeviceToken, DateTimeOffset.Now, ct);

                await WaitForNextBeatAsync(interval, ct);
            }
            catch (DeviceRejectedException ex)
            {
                // The backend no longer knows this device: it was removed. Keep the agent alive
                // (ExecuteAsync polls the identity) and say so in state and log, so a member
                // opening the tray sees why instead of a generic connection error.
                var removedCompany = state.Current.CompanyName;
                // Policy is cleared first, so enforcement stops before the identity goes. The
                // removal mark is saved right after the delete, so a restart still finds one of
                // the two.
                policy.ClearForRemoval();
                // The removed PC stops monitoring: no policy, no work report, no chat. The identity
                // goes (the token is dead) and the removal mark is saved in its place.
                state.SetPolicy(null);
                identityStore.Delete();
                removal.Save(new RemovalRecord(removedCompany, DateTimeOffset.UtcNow));
                tasks.Clear();
                todos.Clear();
                pictures.Clear();
                teamChat.Clear();
                files.Clear();
                state.Set(AgentState.Rejected, null, null, RemovedMessage(removedCompany), null, true);
                LogDeviceRejected(identity.DeviceId, ex.Message);
                // Leaving the loop returns to ExecuteAsync. There the identity is now null, so the
                // agent waits for a new enrollment key. The finally block in HeartbeatLoopAsync
                // stops the sibling loops.
                break;
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
            {
                failures++;
                // The state says protection stays on. The last applied policy is left untouched on
                // connection failure.
                state.Set(AgentState.Offline, deviceId: identity.DeviceId, message: "Can't reach Belvafen. Protection stays on.");
                // Backoff doubles from the current heartbeat interval and is capped at MaxBackoff.
                // With a 60 s interval, failures 1, 2, 3 and 4 wait 60, 120, 240 and 300 s. The
                // counter resets only after a successful heartbeat.
                var backoff = TimeSpan.FromSeconds(Math.Min(MaxBackoff.TotalSeconds, interval.TotalSeconds * Math.Pow(2, failures - 1)));
                LogHeartbeatFailed(failures, (int)backoff.TotalSeconds, ex.Message);
                await Task.Delay(backoff, ct);
            }
        }
    }

    /// <summary>
    /// Tells the member in the local inbox that USB drives work again. A failed write is
    /// ignored rather than failing the heartbeat.
    /// </summary>
    private void NotifyUsbRestored()
    {
        try
        {
            notifications.AddNotices([
                new AgentMessage(
                    -DateTimeOffset.UtcNow.Ticks,
                    "USB drives work again",
                    "Your admin restored USB on this PC. Your company's usual USB rule applies again.",
                    "info",
                    DateTimeOffset.Now,
                    "owner",
                    false,
                    null,
                    null,
                    false,
                    null)]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    // Log messages via the LoggerMessage source generator: no string interpolation, values land
    // in structured fields.
    [LoggerMessage(Level = LogLevel.Information, Message = "Belvafen agent {Version} starting; backend {BackendBaseUrl}")]
    private partial void LogStarting(string version, string backendBaseUrl);

    [LoggerMessage(Level = LogLevel.Information, Message = "Enrolled as device {DeviceId} (re-enrolled: {ReEnrolled})")]
    private partial void LogEnrolled(long deviceId, bool reEnrolled);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Enrollment key refused: {Reason}")]
    private partial void LogEnrollmentRejected(string reason);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Backend unreachable during enrollment: {Error}")]
    private partial void LogBackendUnreachable(string error);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Heartbeat ok for device {DeviceId}; policy v{PolicyVersion}; next in {Seconds}s")]
    private partial void LogHeartbeat(long deviceId, int policyVersion, int seconds);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Device {DeviceId} rejected by backend ({Reason}); identity cleared")]
    private partial void LogDeviceRejected(long deviceId, string reason);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Update required by backend; work paused until the agent is updated. Download: {DownloadUrl}")]
    private partial void LogUpdateRequired(string downloadUrl);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Heartbeat failed ({Failures} in a row); retrying in {Seconds}s: {Error}")]
    private partial void LogHeartbeatFailed(int failures, int seconds, string error);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Chat sync failed; retrying next round: {Error}")]
    private partial void LogChatLoopFailed(string error);
}
