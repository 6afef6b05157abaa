using Microsoft.Extensions.Logging;
using Belvafen.Agent.Core.Backend;

namespace Belvafen.Agent.Core.Events;

/// <summary>Everything <see cref="EventUploadPump.UploadPendingAsync"/> reports back.</summary>
public sealed record UploadReport(UploadOutcome Outcome, int Sent, int Dropped);

/// <summary>
/// Drains <c>events.db</c> to the backend.
/// </summary>
/// <remarks>
/// <para>
/// Upload-then-delete, oldest first, a batch at a time. Nothing is removed before the backend has
/// confirmed the batch: a crash between the POST and the DELETE costs a few events a re-send, and the
/// UUID is what absorbs that.
/// </para>
/// <para>
/// A batch is accepted or refused whole. When the backend refuses the batch, the rows are sent again
/// one at a time: among them is the one that is bad, and it is logged as an error and deleted too -
/// otherwise it would sit at the head of the queue and stop everything behind it, forever. A refusal
/// that is about the <i>device</i> is the exception in the other direction: that batch goes nowhere,
/// everything stays put, and the pump tries again from the next round.
/// </para>
/// </remarks>
public sealed class EventUploadPump
{
    private readonly BackendClient _backend;
    private readonly EventQueue _queue;
    private readonly ILogger<EventUploadPump> _logger;

    /// <summary>Enough to keep up with a burst; bounded so one round cannot monopolise the loop.</summary>
    public const int MaxBatchesPerRound = 20;

    public EventUploadPump(BackendClient backend, EventQueue queue, ILogger<EventUploadPump> logger)
    {
        _backend = backend;
        _queue = queue;
        _logger = logger;
    }

    public async Task<UploadReport> UploadPendingAsync(string deviceToken, CancellationToken ct)
    {
        int sent = 0, dropped = 0;
        try
        {
            for (int round = 0; round < MaxBatchesPerRound; round++)
            {
                // Each round reads at most 100 rows, so a round moves at most 20 × 100 = 2000
                // events.
                var batch = _queue.PeekBatch(BackendClient.MaxEventsPerUpload);
                // An empty queue ends the round early, and the report is Done with zero counts.
                if (batch.Count == 0) break;

                try
                {
                    await _backend.UploadEventsAsync(deviceToken, batch, ct);
                    // Delete happens only after the POST returns. If the process dies between the
                    // two, the same ids are re-sent next time.
                    _queue.Delete(batch.Select(e => e.Id));
                    sent += batch.Count;
                }
                catch (EventsRejectedException ex)
                {
                    _logger.LogWarning("Backend refused an event batch ({Error}); retrying one at a time",
                        ex.Message);
                    // One at a time rather than guess which one it refused.
                    var (batchSent, batchDropped) = await UploadOneByOneAsync(deviceToken, batch, ct);
                    sent += batchSent;
                    dropped += batchDropped;
                }
            }
            return new UploadReport(UploadOutcome.Done, sent, dropped);
        }
        catch (DeviceRejectedException)
        {
            // Counts from batches that finished earlier are kept, and the current batch stays
            // queued.
            return new UploadReport(UploadOutcome.DeviceRejected, sent, dropped);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) &&
                                    !ct.IsCancellationRequested)
        {
            _logger.LogDebug("Event upload deferred: {Error}", ex.Message);
            return new UploadReport(UploadOutcome.NetworkError, sent, dropped);
        }
    }

    private async Task<(int Sent, int Dropped)> UploadOneByOneAsync(string deviceToken,
        IReadOnlyList<AgentEvent> batch, CancellationToken ct)
    {
        int sent = 0, dropped = 0;
        foreach (var evt in batch)
        {
            try
            {
                await _backend.UploadEventsAsync(deviceToken, [evt], ct);
                sent++;
            }
            catch (EventsRejectedException ex)
            {
                // This one is the problem; it is logged loudly and removed like any other, so a
                // single bad row cannot hold up the dashboard's picture of everything else.
                _logger.LogError("Dropping event {Id} ({Type}) the backend refused: {Error}",
                    evt.Id, evt.Type, ex.Message);
                dropped++;
            }

            // A device refusal propagates before this line, so that event stays queued for a later round.
            _queue.Delete([evt.Id]);
        }
        return (sent, dropped);
    }
}
