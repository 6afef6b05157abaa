using Belvafen.Agent.Core.Events;
using Belvafen.Agent.Core.Identity;

namespace Belvafen.Agent.Service;

/// <summary>
/// Ships queued activity events to the backend. The hook handlers only ever enqueue,
/// and this is the one place that does the network I/O, from the Service (the user's
/// process needs no connectivity).
/// </summary>
/// <remarks>
/// A round is a no-op without a device token — a PC that has not enrolled has
/// nothing to upload, and re-checking identity each round uploads what accumulated
/// the moment a token appears.
/// <para/>
/// A 401 is the only answer that means "this registration is over" rather than
/// "try again later". The refused token is therefore not sent again; rounds stay
/// no-ops until a different token is stored.
/// </remarks>
internal sealed partial class EventUploader(
    EventUploadPump pump,
    EventQueue queue,
    IdentityStore identityStore,
    ILogger<EventUploader> logger) : BackgroundService
{
    // The cadence is the recovery latency after a failed round. An applied policy
    // wakes the loop early through OnEnqueued, so this only has to be short enough
    // that a transient backend outage clears itself without an operator noticing.
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Starts empty with a ceiling of one, so any number of wake requests between rounds collapse
    /// into a single early round.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);

    /// <summary>
    /// The device token the backend last refused with a 401 (see <see cref="UploadRoundAsync"/>).
    /// Null until a round is refused.
    /// </summary>
    private string? _rejectedToken;

    /// <summary>
    /// Subscribes before the first round, so a policy event enqueued during that round still wakes
    /// the next one instead of waiting out the interval.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        queue.Enqueued += OnEnqueued;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await UploadRoundAsync(stoppingToken);
                // Returns on whichever comes first: a release from OnEnqueued or the interval
                // elapsing; cancellation throws and ends the loop.
                await _wake.WaitAsync(Interval, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            // Unsubscribes on every exit path so the queue does not keep calling into a disposed
            // semaphore.
            queue.Enqueued -= OnEnqueued;
        }
    }

    /// <summary>
    /// Drains the queue if there is something to upload. The token is read fresh every
    /// round rather than remembered from start-up: nothing writes it until the first
    /// enrolment, so the loop must notice it appearing, and a token changing mid-run
    /// must go on the wire without a restart.
    /// </summary>
    private async Task UploadRoundAsync(CancellationToken ct)
    {
        try
        {
            var deviceToken = identityStore.Load()?.DeviceToken;
            // A token equal to the refused one is skipped without a network call; any other
            // non-null token, including a newly stored one, gets a full round.
            if (deviceToken is null || deviceToken == _rejectedToken)
            {
                return;
            }

            var report = await pump.UploadPendingAsync(deviceToken, ct);

            // Quiet rounds log nothing, so an idle PC does not fill the debug log every interval.
            if (report.Sent > 0 || report.Dropped > 0)
            {
                LogUploaded(report.Sent, report.Dropped);
            }

            if (report.Outcome == UploadOutcome.DeviceRejected)
            {
                // Only this token. Re-checking it every round would hammer the
                // backend with a credential it has already said no to; but a
                // different one must get a round, so the condition above keys on
                // the token and not on a flag that nothing else ever clears.
                _rejectedToken = deviceToken;
                LogRejected();
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation is logged and swallowed, so one bad round never
            // ends the loop; the next round retries after the interval.
            LogRoundFailed(ex);
        }
    }

    private void OnEnqueued(object? sender, AgentEvent e)
    {
        // Only an applied policy triggers an early round; every other event waits for the regular
        // cadence.
        if (e.Type != "usb.policy_applied")
        {
            return;
        }

        try
        {
            _wake.Release();
        }
        catch (SemaphoreFullException)
        {
            // A round is already scheduled; one more release would only be dropped.
        }
    }

    public override void Dispose()
    {
        // Runs after the loop has unsubscribed, on the assumption the host has already stopped the
        // service before disposing it.
        _wake.Dispose();
        base.Dispose();
    }

    [LoggerMessage(Level = LogLevel.Debug, Message = "Uploaded {Sent} event(s); dropped {Dropped} refused by the backend")]
    private partial void LogUploaded(int sent, int dropped);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Event upload got 401; pausing uploads until this PC is enrolled again")]
    private partial void LogRejected();

    [LoggerMessage(Level = LogLevel.Error, Message = "Event upload round failed")]
    private partial void LogRoundFailed(Exception e);
}
