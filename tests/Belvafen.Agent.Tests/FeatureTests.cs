using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using Belvafen.Agent.Core.Events;
using Belvafen.Agent.Core.Features.DataTransfer;
using Belvafen.Agent.Core.Features.RemoteSoftware;
using Belvafen.Agent.Core.Features.Web;
using Belvafen.Agent.Core.Metrics;
using Belvafen.Agent.Core.Policy;

namespace Belvafen.Agent.Tests;

[Collection(FeatureCollection.Name)]
public class FeatureTests
{
    private static readonly WebBlockSet Set = new("v1", new Dictionary<string, IReadOnlyList<string>>
    {
        ["gambling"] = ["casino.example", "bet.example"],
        ["adult"] = ["adult.example"],
    });

    [Theory]
    [InlineData("casino.example", "gambling")]
    [InlineData("www.casino.example", "gambling")]
    [InlineData("https://Deep.Casino.Example:8443/slots?x=1", "gambling")]
    [InlineData("notcasino.example", null)]
    [InlineData("adult.example", null)]
    [InlineData("shop.custom.example", WebBlockSet.CustomKey)]
    [InlineData("bet.example", null)]
    [InlineData("safe.casino.example", null)]
    [InlineData("a.safe.casino.example", null)]
    public void BlocklistMatchesEnabledCategoriesCustomDomainsAndLetsAllowedWin(string visited, string? category)
    {
        var list = Blocklist.From(Set, new WebFeatureOptions
        {
            Categories = ["Gambling"],
            CustomDomains = ["https://Custom.Example/path"],
            AllowDomains = ["bet.example", "safe.casino.example"],
        });
        Assert.Equal(category, list.Find(visited)?.Category);
    }

    [Fact]
    public void NoCategoryAndNoCustomDomainBlocksNothing()
    {
        var list = Blocklist.From(Set, new WebFeatureOptions());
        Assert.True(list.IsEmpty);
        Assert.Null(list.Find("casino.example"));
    }

    [Fact]
    public void PolicyKeepsTheLocalChoiceNotToCollectDomains() =>
        Assert.False(WebPolicyMap.FromPolicy(new WebFeatureOptions { CollectWebDomains = false },
            new WebPolicy(true, WebMode.Block, [], [])).CollectWebDomains);

    [Theory]
    [InlineData("https://News.Example.com:8443/a?b", "news.example.com")]
    [InlineData("user:pw@Host.Example", "host.example")]
    [InlineData("example.com.", "example.com")]
    [InlineData("localhost", null)]
    [InlineData("  ", null)]
    [InlineData(".example.com", null)]
    [InlineData("a..example.com", null)]
    [InlineData("bad host.com", null)]
    public void NormalizeDomainKeepsTheBareHost(string text, string? host) =>
        Assert.Equal(host, Blocklist.NormalizeDomain(text));

    private sealed class FakeClock : TimeProvider
    {
        public DateTimeOffset Now = DateTimeOffset.UnixEpoch;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public void ThrottleLetsOneNoticeThroughPerDomainAndWindow()
    {
        var clock = new FakeClock();
        var throttle = new BlockedSiteThrottle(TimeSpan.FromMinutes(30), clock);
        Assert.True(throttle.ShouldNotify("casino.example"));
        Assert.False(throttle.ShouldNotify("CASINO.example"));
        Assert.True(throttle.ShouldNotify("bet.example"));
        clock.Now += TimeSpan.FromMinutes(29);
        Assert.False(throttle.ShouldNotify("casino.example"));
        clock.Now += TimeSpan.FromMinutes(1);
        Assert.True(throttle.ShouldNotify("casino.example"));
        Assert.False(throttle.ShouldNotify("casino.example"));
    }

    [Theory]
    [InlineData("C:\\Tools\\AnyDesk.exe", "AnyDesk")]
    [InlineData("TEAMVIEWER_SERVICE", "TeamViewer")]
    [InlineData("screenconnect.clientservice.exe", "ScreenConnect")]
    [InlineData("ZohoAssist.exe", "zohoassist")]
    [InlineData("notepad", null)]
    [InlineData(" .exe", null)]
    public void ProcessNamesMatchTheCatalogAndTheExtras(string process, string? tool) =>
        Assert.Equal(tool, RemoteToolCatalog.FromOptions(new RemoteSoftwareOptions { ToolExecutables = ["zohoassist"] })
            .MatchProcess(process));

    [Theory]
    [InlineData(5938, "TeamViewer")]
    [InlineData(5900, "VNC")]
    [InlineData(4444, "remote service (port 4444)")]
    [InlineData(70000, null)]
    [InlineData(80, null)]
    public void PortsMatchTheCatalogAndTheExtrasWithBuiltInsWinning(int port, string? tool) =>
        Assert.Equal(tool, RemoteToolCatalog.FromOptions(new RemoteSoftwareOptions { MonitoredPorts = [4444, 5900, 70000] })
            .MatchPort(port));

    [Theory]
    [InlineData("tv_x64", "TeamViewer", true)]
    [InlineData("AnyDesk", "anydesk", true)]
    [InlineData("anydesk", "AnyDesk", true)]
    [InlineData("VNC", "TeamViewer", false)]
    public void BlockedToolsMatchByFriendlyOrExecutableName(string entry, string tool, bool blocked) =>
        Assert.Equal(blocked, RemoteToolCatalog.FromOptions(new RemoteSoftwareOptions { BlockedTools = [entry] }).IsBlocked(tool));

    private sealed class FakeBlocker(bool dryRun) : IRemoteSoftwareBlocker
    {
        public readonly List<IReadOnlyList<RunningProcess>> Calls = [];
        public bool IsDryRun => dryRun;
        public RemoteBlockResult Block(string toolName, IReadOnlyList<RunningProcess> targets)
        {
            Calls.Add(targets);
            return new RemoteBlockResult(targets.Count, dryRun ? 0 : targets.Count);
        }
    }

    private static (EventQueue Events, MetricsStore Metrics) Stores()
    {
        var dir = CoreRulesTests.TempDir();
        return (new EventQueue(dir), new MetricsStore(dir));
    }

    private static List<JsonObject> Payloads(EventQueue events, string type) =>
        [.. events.PeekBatch(1000).Where(e => e.Type == type).Select(e => JsonNode.Parse(e.DataJson)!.AsObject())];

    [Fact]
    public void ToolIsReportedOnceWhileSeenAndAgainAfterItWentAway()
    {
        var (events, metrics) = Stores();
        var monitor = new RemoteToolMonitor(metrics, events, new FakeBlocker(false), new RemoteSoftwareOptions(),
            NullLogger<RemoteToolMonitor>.Instance);
        RunningProcess[] anydesk = [new("AnyDesk", 41)];
        ListeningPort[] teamviewer = [new(5938, 77)];

        Assert.Equal(2, monitor.Scan(anydesk, teamviewer));
        Assert.Equal(2, monitor.Scan(anydesk, teamviewer));
        var detected = Payloads(events, RemoteSoftwareEventTypes.RemoteToolDetected);
        Assert.Equal(2, detected.Count);
        var tv = detected.Single(p => (string)p["tool"]! == "TeamViewer");
        Assert.Equal(("port", 77), ((string)tv["detected_by"]!, (int)tv["pid"]!));
        Assert.Equal("process", (string)detected.Single(p => (string)p["tool"]! == "AnyDesk")["detected_by"]!);
        Assert.Empty(Payloads(events, RemoteSoftwareEventTypes.RemoteBlocked));

        monitor.Scan([], []);
        monitor.Scan(anydesk, []);
        Assert.Equal(3, Payloads(events, RemoteSoftwareEventTypes.RemoteToolDetected).Count);
        Assert.Equal(2, metrics.Snapshot().Where(r => r is { Category: RemoteSoftwareMetrics.RemoteTool, Key: "AnyDesk" }).Sum(r => r.Count));
    }

    [Theory]
    [InlineData(true, false, 2, false)]
    [InlineData(true, true, 2, true)]
    [InlineData(false, false, 0, true)]
    public void BlockedToolIsClosedOnEveryScanAndReportedOnce(bool blocking, bool blockerDryRun, int blockCalls, bool reportedDryRun)
    {
        var (events, metrics) = Stores();
        var blocker = new FakeBlocker(blockerDryRun);
        var monitor = new RemoteToolMonitor(metrics, events, blocker,
            new RemoteSoftwareOptions { BlockingEnabled = blocking, BlockedTools = ["anydesk"] }, NullLogger<RemoteToolMonitor>.Instance);
        RunningProcess[] seen = [new("anydesk.exe", 41), new("AnyDesk", 42), new("rustdesk", 43)];

        monitor.Scan(seen, [new(7070, 99)]);
        monitor.Scan(seen, []);

        Assert.Equal(blockCalls, blocker.Calls.Count);
        Assert.All(blocker.Calls, targets => Assert.Equal(new[] { 41, 42 }, targets.Select(t => t.Pid)));
        var blocked = Assert.Single(Payloads(events, RemoteSoftwareEventTypes.RemoteBlocked));
        Assert.Equal(("AnyDesk", reportedDryRun, 2), ((string)blocked["tool"]!, (bool)blocked["dry_run"]!, (int)blocked["process_count"]!));
    }

    private sealed class FakeResponder : ITransferLimitResponder
    {
        public readonly List<(string Destination, long Total, long Limit)> Calls = [];
        public Exception? Throw;
        public void OnUsbLimitExceeded(string destination, long totalBytes, long limitBytes, DateTimeOffset at)
        {
            Calls.Add((destination, totalBytes, limitBytes));
            if (Throw is not null) throw Throw;
        }
    }

    private static readonly TransferTarget Usb = new(TransferChannel.Usb, "/media/usb", "E: (STICK)");
    private static readonly TransferTarget Lan = new(TransferChannel.Lan, "/mnt/share", "SERVER\\SHARE");

    private static DataTransferLogger Logger(EventQueue events, MetricsStore metrics, bool lockdown, ITransferLimitResponder responder) =>
        new(metrics, events, DataTransferPolicyMap.FromPolicy(new DataTransferOptions(),
                new DataTransferPolicy(true, UsbWarnBytes: 100, LanWarnBytes: 1000, EmailWarnBytes: 10, IncludeDetails: false, UsbLockdown: lockdown)),
            responder, NullLogger<DataTransferLogger>.Instance);

    [Theory]
    [InlineData(false, 101, true, "warning")]
    [InlineData(false, 100, false, "info")]
    [InlineData(true, 500, false, "info")]
    [InlineData(true, 1001, true, "warning")]
    public void CopyOverItsChannelsWarnBytesIsFlaggedOverLimit(bool lan, long bytes, bool over, string severity)
    {
        var (events, metrics) = Stores();
        var target = lan ? Lan : Usb;
        var logger = Logger(events, metrics, lockdown: false, new FakeResponder());
        logger.RecordFileWrite(target, new FileWriteNotice("/x/a.bin", 7));
        logger.RecordFileWrite(target, new FileWriteNotice("/x/a.bin", bytes - 1));
        logger.RecordFileWrite(target, new FileWriteNotice("/x/b.bin", 1));
        Assert.Equal(1, logger.Flush());

        var evt = Assert.Single(events.PeekBatch(10));
        Assert.Equal((lan ? DataTransferEventTypes.ShareCopy : DataTransferEventTypes.UsbCopy, severity), (evt.Type, evt.Severity));
        var data = JsonNode.Parse(evt.DataJson)!;
        Assert.Equal((over, bytes, 2), ((bool)data["over_limit"]!, (long)data["total_bytes"]!, (int)data["file_count"]!));
        Assert.Equal((2L, bytes), metrics.Snapshot().Where(r => r.Category == target.MetricCategory).Select(r => (r.Count, r.Bytes)).Single());
        Assert.Equal(0, logger.Flush());
    }

    [Theory]
    [InlineData(true, false, 101, true)]
    [InlineData(true, false, 100, false)]
    [InlineData(false, false, 101, false)]
    [InlineData(true, true, 5000, false)]
    public void UsbLockdownRespondsOnlyToAnOverLimitUsbCopyWhenThePolicyAsks(bool lockdown, bool lan, long bytes, bool responds)
    {
        var (events, metrics) = Stores();
        var responder = new FakeResponder();
        var logger = Logger(events, metrics, lockdown, responder);
        logger.RecordFileWrite(lan ? Lan : Usb, new FileWriteNotice("/x/a.bin", bytes));
        logger.Flush();
        Assert.Equal(responds ? new[] { ("E: (STICK)", bytes, 100L) } : [], responder.Calls);
    }

    [Fact]
    public void FailingLockdownLeavesTheOtherDevicesEventsQueued()
    {
        var (events, metrics) = Stores();
        var responder = new FakeResponder { Throw = new InvalidOperationException("no") };
        var logger = Logger(events, metrics, lockdown: true, responder);
        logger.RecordFileWrite(Usb, new FileWriteNotice("/x/a.bin", 500));
        logger.RecordFileWrite(Usb with { Key = "F:" }, new FileWriteNotice("/y/a.bin", 500));
        Assert.Equal(2, logger.Flush());
        Assert.Equal(2, responder.Calls.Count);
        Assert.Equal(2, events.PeekBatch(10).Count(e => e.Type == DataTransferEventTypes.UsbCopy));
    }
}
