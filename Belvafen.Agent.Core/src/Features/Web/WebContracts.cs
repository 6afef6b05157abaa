/*
 * Contracts for the web feature: one sampler reads the foreground window and another the active
 * tab's address text, a blocked-attempt source raises Attempted once started, and a blocker
 * applies a Blocklist, with a hosts-file writer and member notices alongside.
 */
namespace Belvafen.Agent.Core.Features.Web;

public interface IActiveTabSource
{
    string ReadAddressText();
}

public interface IBlockedAttemptSource : IDisposable
{
    event EventHandler<BlockedAttempt> Attempted;
    void Start();
}

public interface IForegroundWindowSource
{
    ForegroundSample Sample();
}

public interface IHostsFileWriter
{
    void SetBlockedDomains(IReadOnlyList<string> hostnames);
    void ClearBlockedDomains();
}

public interface IWebBlockNotices
{
    void BlocklistInForce(Blocklist list);
    void SiteBlocked(string domain, string category);
}

public interface IWebBlocker
{
    bool IsDryRun { get; }
    void Apply(Blocklist list);
}

public static class WebEventTypes
{
    public const string BlocklistApplied = "web.blocklist_applied";
    public const string BlockedAttempt = "web.blocked_attempt";
}

public static class WebMetrics
{
    public const string ForegroundApp = "app.foreground";
    public const string WebDomain = "web.domain";
}
