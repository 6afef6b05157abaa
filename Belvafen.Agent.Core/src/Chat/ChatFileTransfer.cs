using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Belvafen.Agent.Core.Backend;

namespace Belvafen.Agent.Core.Chat;

// The agent's half of a relayed file: talk to the relay with the serve ticket and
// stream bytes from the local disk. Every relay URL is checked before it is used, so
// the relay host cannot be turned anywhere else.
public sealed class ChatFileTransfer
{
    // How long one wait for a job may take, and how long a silent body counts as a stall.
    public static readonly TimeSpan WaitDeadline = TimeSpan.FromSeconds(45);
    public static readonly TimeSpan StallAfter = TimeSpan.FromSeconds(90);

    /// <summary>
    /// 80 KiB matches the Stream.CopyTo default and stays below the 85,000-byte large object heap
    /// threshold.
    /// </summary>
    private const int Chunk = 80 * 1024;

    private readonly HttpClient _http;

    public ChatFileTransfer(HttpClient http)
    {
        _http = http;
        // The base address is checked before anything else is set up, so a client that fails the
        // check is never used.
        BackendClient.EnsureSafeBaseAddress(http.BaseAddress);
        // Only add a User-Agent when the client passed in carries none.
        if (_http.DefaultRequestHeaders.UserAgent.Count == 0)
            _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("BelvafenAgent", AgentInfo.Version));
    }

    // null means the wait gave in empty, which is the idle case, not a failure.
    public async Task<RelayJob?> WaitAsync(Uri waitUrl, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // If this deadline fires, it surfaces as an OperationCanceledException from SendAsync or
        // from the read.
        deadline.CancelAfter(WaitDeadline);

        using var request = new HttpRequestMessage(HttpMethod.Get, Checked(waitUrl));
        using var response = await _http.SendAsync(request, deadline.Token);
        // A 204 is checked first because an empty wait is the normal idle result.
        if (response.StatusCode == HttpStatusCode.NoContent)
            return null;
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new TicketRejectedException();
        response.EnsureSuccessStatusCode();
        return ChatFiles.JobFromJson(await response.Content.ReadAsStringAsync(deadline.Token));
    }

    // A disconnect is only known from inside the send: it surfaces as an exception (or
    // as a 410/499 for relays that answer instead). Both are the same thing to us.
    public async Task<PushOutcome> PushAsync(
        Uri pushUrl, Stream source, long length, CancellationToken ct)
    {
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var request = new HttpRequestMessage(HttpMethod.Put, Checked(pushUrl))
        {
            Content = new StallingStreamContent(source, length, stall, StallAfter),
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        request.Content.Headers.ContentLength = length;

        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stall.Token);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException
                                  && !ct.IsCancellationRequested)
        {
            return PushOutcome.ReceiverGone;
        }

        using (response)
        {
            if ((int)response.StatusCode is 410 or 499)
                return PushOutcome.ReceiverGone;
            // Any other client error except 429 is a refusal.
            if ((int)response.StatusCode is >= 400 and < 500 and not 429)
                return PushOutcome.Refused;
            // Only 5xx and 429 get this far. They throw HttpRequestException, so they are treated
            // as retryable rather than as an answer.
            response.EnsureSuccessStatusCode();   // 5xx is the network's problem, not a verdict
            return PushOutcome.Done;
        }
    }

    // What the backend thinks about whether this agent is online: null whenever it
    // cannot say (no URL, the route is unknown, or the call itself failed), never a guess.
    public async Task<bool?> OnlineAsync(Uri statusUrl, CancellationToken ct)
    {
        if (statusUrl is null)
            return null;
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(TimeSpan.FromSeconds(15));
            using var response = await _http.GetAsync(Checked(statusUrl), deadline.Token);
            if (!response.IsSuccessStatusCode)
                return null;
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(deadline.Token));
            // A missing or non-boolean "online" value gives null rather than a guess.
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("online", out var online)
                ? online.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => null,
                }
                : null;
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException
                                  && !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    // Resumes after the bytes already on `destination` and reports what really went
    // through.
    public async Task<RelayFetchResult> FetchAsync(
        Uri url, Stream destination, long maxBytes, Action<long>? progress, CancellationToken ct)
    {
        // Anything already fetched stays; ask only for the rest.
        var offset = destination.Length;

        using var request = new HttpRequestMessage(HttpMethod.Get, Checked(url));
        if (offset > 0)
            request.Headers.Range = new RangeHeaderValue(offset, null);

        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        var code = (int)response.StatusCode;
        switch (response.StatusCode)
        {
            // Nobody is there to serve the file right now.
            case HttpStatusCode.ServiceUnavailable:
                return new RelayFetchResult(
                    RelayFetchOutcome.Offline,
                    offset,
                    await DetailAsync(response, ct));
            // The relay no longer has that copy, or the ticket is spent; the body says which.
            case HttpStatusCode.NotFound:
            case HttpStatusCode.Gone:
                return new RelayFetchResult(
                    RelayFetchOutcome.Gone,
                    offset,
                    await DetailAsync(response, ct));
            // The relay no longer accepts this ticket; the caller may get a fresh one.
            case HttpStatusCode.Unauthorized:
            case HttpStatusCode.Forbidden:
                return new RelayFetchResult(RelayFetchOutcome.TicketStale, offset, null);
            case HttpStatusCode.RequestedRangeNotSatisfiable:
                // A 416 here means our offset is already at or past the end of the file, so what
                // is on disk counts as complete.
                return new RelayFetchResult(RelayFetchOutcome.Done, offset, null);
        }
        if (code is >= 400 and < 500 and not 429)
            return new RelayFetchResult(RelayFetchOutcome.Refused, offset, await DetailAsync(response, ct));
        // Any 429 or 5xx throws here, and the bytes already on disk stay as they are.
        response.EnsureSuccessStatusCode();   // 5xx: let retry decide
        // A plain 200 carries the whole file from byte 0. If we asked for a resume, the existing
        // bytes are therefore cut away.
        var start = response.StatusCode == HttpStatusCode.PartialContent
            ? response.Content.Headers.ContentRange?.From ?? 0
            : 0;
        if (start != offset)
        {
            // The relay resumed at a different byte than we asked for. Starting past what
            // we have would leave a gap, so that is refused.
            if (start > offset)
                return new RelayFetchResult(RelayFetchOutcome.Refused, offset, null);
            // The relay restarted earlier than our offset, for example at 0 when we held 500
            // bytes. Cutting the file back to start lets the body overwrite that range instead of
            // appending after stale bytes.
            destination.SetLength(start);          // the body replaces those bytes
        }
        destination.Seek(start, SeekOrigin.Begin);

        var received = start;
        await using var body = await response.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[Chunk];
        // One linked source for the whole body, not one per chunk.
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        for (; ; )
        {
            // Calling CancelAfter again on the same source restarts its timer, so StallAfter
            // limits each silent read rather than the whole download. One linked source can
            // therefore serve every chunk of the body.
            stall.CancelAfter(StallAfter);
            int read;
            try
            {
                read = await body.ReadAsync(buffer, stall.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // A stall is turned into a network error so the caller does not mistake it for its
                // own cancellation.
                throw new HttpRequestException("The download stalled.");
            }
            if (read == 0)
                break;
            received += read;
            // Never write a byte past the size limit, whatever the headers claimed.
            if (received > maxBytes)
                return new RelayFetchResult(RelayFetchOutcome.Refused, received, null);
            await destination.WriteAsync(buffer.AsMemory(0, read), ct);
            progress?.Invoke(received);
        }
        await destination.FlushAsync(ct);
        return new RelayFetchResult(RelayFetchOutcome.Done, received, null);
    }

    // Fallback: download a file straight from the backend with the device token,
    // streaming the body into destination without buffering it.
    public async Task<FileFetchResult> DownloadLegacyAsync(
        string deviceToken, string fileId, bool inline, long maxBytes, Stream destination,
        Action<long>? progress, CancellationToken ct)
    {
        // A malformed id is reported as Gone without contacting the backend.
        if (!ChatFiles.IsValidId(fileId))
            return new FileFetchResult(FileFetchOutcome.Gone, null, null);

        // Escaping keeps the id inside a single path segment. The relative path resolves against
        // the BaseAddress that the constructor checked.
        var path = $"api/devices/chat/files/{Uri.EscapeDataString(fileId)}/{(inline ? "?inline=1" : "")}";
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Device", deviceToken);

        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new DeviceRejectedException("The backend no longer knows this device.");
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
            return new FileFetchResult(FileFetchOutcome.Gone, null, null);
        if ((int)response.StatusCode is >= 400 and < 500 and not 429)
            return new FileFetchResult(FileFetchOutcome.Refused, null, null);

        response.EnsureSuccessStatusCode();

        var advertised = response.Content.Headers.ContentLength;
        // This is only an early exit. The length header may be absent or wrong, so the loop below
        // still counts the bytes.
        if (advertised.HasValue && advertised.Value > maxBytes)
            return new FileFetchResult(FileFetchOutcome.TooBig, null, null);

        // Pull the declared filename before the body is streamed.
        var contentDisposition = response.Content.Headers.ContentDisposition;
        var rawName = contentDisposition?.FileNameStar ?? contentDisposition?.FileName;
        // Some servers send the filename with quotes or padding still around it.
        string? declaredName = rawName is null ? null : rawName.Trim('"', ' ');

        await using var body = await response.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[Chunk];
        long received = 0;
        for (;;)
        {
            var read = await body.ReadAsync(buffer, ct);
            if (read == 0)
                break;
            received += read;
            if (received > maxBytes)
                return new FileFetchResult(FileFetchOutcome.TooBig, null, null);
            await destination.WriteAsync(buffer.AsMemory(0, read), ct);
            progress?.Invoke(received);
        }

        var declaredType = response.Content.Headers.ContentType?.MediaType;
        return new FileFetchResult(FileFetchOutcome.Done,
            string.IsNullOrWhiteSpace(declaredName) ? null : declaredName,
            declaredType);
    }

    /// <summary>
    /// The URL is checked through its original text. When RelayUri yields null, the call is aborted
    /// rather than sent.
    /// </summary>
    private static Uri Checked(Uri url) =>
        ChatFiles.RelayUri(url.OriginalString)
        ?? throw new InvalidOperationException("Relay calls must use https.");

    private static async Task<string?> DetailAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("detail", out var detail)
                   && detail.ValueKind == JsonValueKind.String
                ? detail.GetString()
                : null;
        }
        catch (Exception e) when (e is JsonException or HttpRequestException or IOException)
        {
            return null;
        }
    }

    // A request body that only ever pulls from the local file, never buffers it.
    private sealed class StallingStreamContent(
        Stream source, long length, CancellationTokenSource stall, TimeSpan after) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            => await SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(
            Stream stream, TransportContext? context, CancellationToken cancellationToken)
        {
            var buffer = new byte[Chunk];
            var left = length;
            while (left > 0)
            {
                // The timer restarts before every local read, so the upload counts as stalled only
                // when no chunk reaches the write within StallAfter. Cancelling stall also cancels
                // the token that PushAsync hands to SendAsync, which aborts the whole send.
                stall.CancelAfter(after);
                var read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)),
                    cancellationToken);
                // If the file ends before length bytes have been read, the body would fall short
                // of the declared Content-Length, so the send fails.
                if (read == 0)
                    throw new IOException("The file got shorter while it was being sent.");
                // Only the network write watches stall. The local read uses the token the handler
                // passed in.
                await stream.WriteAsync(buffer.AsMemory(0, read), stall.Token);
                left -= read;
            }
        }

        protected override bool TryComputeLength(out long size)
        {
            // The length is known in advance, so the body is sent with Content-Length and not
            // chunked.
            size = length;
            return true;
        }
    }
}

// This agent has no serve ticket for that file any more: cancelled, expired or used up.
public sealed class TicketRejectedException : Exception
{
    public TicketRejectedException() : base("The relay refused the serve ticket.")
    {
    }
}
