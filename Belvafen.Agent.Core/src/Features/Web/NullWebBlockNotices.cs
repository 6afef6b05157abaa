namespace Belvafen.Agent.Core.Features.Web;

/// <summary>Headless stand-in: shows the member nothing.</summary>
public sealed class NullWebBlockNotices : IWebBlockNotices
{
    public void BlocklistInForce(Blocklist list) { }

    public void SiteBlocked(string domain, string category) { }
}
