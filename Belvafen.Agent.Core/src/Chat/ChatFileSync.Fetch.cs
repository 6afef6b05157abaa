using Microsoft.Extensions.Logging;
using Belvafen.Agent.Core.Backend;

namespace Belvafen.Agent.Core.Chat;

// The fetch round and the serving of one relay job.
public sealed partial class ChatFileSync
{
    /// <summary>
    /// The fetch round: starts the downloads asked for, each as background work of its own, then
    /// makes the previews asked for, one after the other.
    /// </summary>
    public async Task SyncFetchAsync(string deviceToken, CancellationToken ct)
    {
        List<Download> starting;
        List<FileAsk> previews;
        lock (_lock)
        {
            starting = [.. _starting];
            _starting.Clear();
            previews = [.. _previewAsks];
            _previewAsks.Clear();
        }

        var started = starting.Select(d => RunDownloadAsync(deviceToken, d, ct)).ToList();
        lock (_lock)
        {
            _work.RemoveAll(t => t.IsCompleted);
            _work.AddRange(started);
        }

        foreach (var ask in previews)
        {
            FileState state;
            try { state = await PreviewAsync(deviceToken, ask, ct); }
            catch (Exception e) when (IsDeferred(e, ct)
                                      || e is DeviceRejectedException or IOException or UnauthorizedAccessException)
            {
                _logger.LogDebug("A preview from the chat failed: {Error}", e.Message);
                state = new FileState(ask.Id, "failed", null, null, 0, 0, null);
            }
            lock (_lock)
            {
                // A preview dropped meanwhile, as by a sign-out, is not put back.
                if (!_previews.ContainsKey(ask.Id)) continue;
                _previews[ask.Id] = state;
                PublishLocked();
            }
        }
    }

    // Pushes one shared file to the relay from the offset the job asks for. A stop of the file
    // cancels the push; a file changed since it was shared is marked gone and not sent.
    internal async Task ServeJobAsync(RelayJob job, ServeTicket ticket, CancellationToken ct)
    {
        var entry = Store.Get(job.FileId);
        if (entry is null) return;
        var stream = OpenHeld(entry, out var changed);
        if (changed) MarkGone(entry);
        if (stream is null) return;

        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        lock (_lock)
        {
            if (!_pushing.TryGetValue(entry.Id, out var list)) _pushing[entry.Id] = list = [];
            list.Add(stop);
            // A stop asked for since the file was opened is honoured at once.
            if (Store.Get(entry.Id) is not { Active: true }) stop.Cancel();
        }
        try
        {
            await using (stream)
            {
                await _pushGate.WaitAsync(stop.Token);
                try
                {
                    var offset = Math.Clamp(job.Offset, 0, entry.Size);
                    stream.Seek(offset, SeekOrigin.Begin);
                    var outcome = await _transfer.PushAsync(ticket.PushUrl(job.Job), stream, entry.Size - offset, stop.Token);
                    _logger.LogDebug("Served a shared file through the relay: {Outcome}", outcome);
                }
                finally
                {
                    _pushGate.Release();
                }
            }
        }
        catch (Exception e) when (e is OperationCanceledException or HttpRequestException or IOException
                                      or UnauthorizedAccessException or InvalidOperationException)
        {
            _logger.LogDebug("Serving a shared file stopped: {Error}", e.Message);
        }
        finally
        {
            lock (_lock)
                if (_pushing.TryGetValue(entry.Id, out var list) && list.Remove(stop) && list.Count == 0)
                    _pushing.Remove(entry.Id);
        }
    }
}
