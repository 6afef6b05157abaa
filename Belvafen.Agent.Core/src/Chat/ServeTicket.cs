using System;

namespace Belvafen.Agent.Core.Chat;

/// <summary>
/// A reverse-serve authorisation: a wait address plus a push base; bytes for a job go to
/// {PushBase}/{job}?t=&lt;ticket&gt;.
/// </summary>
public sealed record ServeTicket(string Ticket, System.Uri WaitUrl, System.Uri PushBase, DateTimeOffset ExpiresAt)
{
    /// <summary>Still good enough to start a pull cycle with: more than an hour left before expiry.</summary>
    public bool FreshAt(DateTimeOffset now) => ExpiresAt - now > TimeSpan.FromHours(1);

    /// <summary>
    /// GetLeftPart(Path) drops any query or fragment already on the push base, and the trailing
    /// slash is trimmed so the join never doubles it. The job and ticket are escaped, so a job id
    /// holding '/', '?' or '&amp;' stays one path segment and cannot add query keys.
    /// </summary>
    public Uri PushUrl(string job) => new(PushBase.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/" + Uri.EscapeDataString(job) + "?t=" + Uri.EscapeDataString(Ticket));
}

/// <summary>
/// Where to hand the bytes of an attachment and how to ask after them.
/// </summary>
public sealed record FileTicket(Uri Url, Uri InlineUrl, Uri StatusUrl, DateTimeOffset ExpiresAt, string? Sha256 = null)
{
    /// <summary>Worth starting an upload with under a minute left on the clock? No – go back for a fresh one.</summary>
    public bool FreshAt(DateTimeOffset now) => ExpiresAt - now > TimeSpan.FromMinutes(1);
}

/// <summary>
/// One job in a pull reply: which file, and from which offset.
/// </summary>
public sealed record RelayJob(string Job, string FileId, long Offset);
