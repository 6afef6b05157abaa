/*
 * A startable, disposable trace source raises DNS, upload and traffic events; the constant strings
 * name an event type and three metric keys.
 */
namespace Belvafen.Agent.Core.Features.Network;

public interface INetworkTraceSource : IDisposable
{
    event EventHandler<DnsAnswer> DnsAnswered;
    event EventHandler<UploadSample> BytesSent;
    event EventHandler<TrafficSample> Traffic;
    void Start();
}

public static class NetworkEventTypes
{
    public const string UploadOverLimit = "net.upload_over_limit";
}

public static class NetworkMetrics
{
    public const string Upload = "net.upload";
    public const string AppData = "web.data.app";
    public const string SiteData = "web.data.site";
}
