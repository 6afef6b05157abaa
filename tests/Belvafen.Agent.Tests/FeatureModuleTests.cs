using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Belvafen.Agent.Core;
using Belvafen.Agent.Core.Events;
using Belvafen.Agent.Core.Features;
using Belvafen.Agent.Core.Features.DataTransfer;
using Belvafen.Agent.Core.Features.RemoteSoftware;
using Belvafen.Agent.Core.Features.Web;
using Belvafen.Agent.Core.Messages;
using Belvafen.Agent.Core.Metrics;
using Belvafen.Agent.Core.Policy;
using Belvafen.Agent.Core.Usb;
using Belvafen.Agent.Service.Features;
using Belvafen.Agent.Service.Usb;

namespace Belvafen.Agent.Tests;

/// <summary>Run after the parallel tests, so their load doesn't slow the service runs of <see cref="ServiceJobsTests"/>.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class FeatureCollection
{
    public const string Name = "Features";
}

/// <summary>The feature modules as <see cref="FeatureModuleRegistration"/> builds them, on Program.cs's Core singletons.</summary>
[Collection(FeatureCollection.Name)]
public class FeatureModuleTests
{
    private sealed class Modules : IAsyncDisposable
    {
        private IHost _host = null!;
        public string Root { get; } = CoreRulesTests.TempDir();
        public string Data => Path.Combine(Root, "data");
        public string Stubs => Path.Combine(Root, "stubs");
        public T Get<T>() where T : notnull => _host.Services.GetRequiredService<T>();

        public static async Task<Modules> StartAsync(Action<IServiceCollection>? replace = null)
        {
            var m = new Modules();
            var builder = Host.CreateApplicationBuilder();
            builder.Logging.ClearProviders();
            builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Agent:DataDirectory"] = m.Data,
                ["Agent:BackendBaseUrl"] = "http://127.0.0.1:9/",
                [FeatureModuleRegistration.StubFolderKey] = m.Stubs,
                ["Agent:Features:web:SampleIntervalSeconds"] = "1",
                ["Agent:Features:remote_software:ProcessPollSeconds"] = "1",
                ["Agent:Features:data_transfer:FlushSeconds"] = "1",
                ["Agent:Features:data_transfer:EmailPollSeconds"] = "1",
            });
            var services = builder.Services;
            services.AddOptions<AgentOptions>().Bind(builder.Configuration.GetSection("Agent"));
            services.AddSingleton(sp => new PolicyStore(DataDirectoryOf(sp)));
            services.AddSingleton(sp => new EventQueue(DataDirectoryOf(sp), capacity: 10_000));
            services.AddSingleton(sp => new MetricsStore(DataDirectoryOf(sp), capacity: 50_000));
            services.AddSingleton<IUsbEnforcer>(sp => UsbEnforcerSelector.Select(
                runningAsSystem: OperatingSystem.IsWindows() && UsbEnforcerSelector.IsRunningAsSystem(),
                dryRunConfigured: sp.GetRequiredService<IOptions<AgentOptions>>().Value.Enforcement.DryRun,
                createRegistryEnforcer: () => new RegistryUsbEnforcer(
                    new HklmRegistryWriter(),
                    sp.GetRequiredService<ILogger<RegistryUsbEnforcer>>(),
                    new PnpUsbStorageRefresher(sp.GetRequiredService<ILogger<PnpUsbStorageRefresher>>())),
                loggers: sp.GetRequiredService<ILoggerFactory>()));
            services.AddSingleton(sp => new WebBlockSetStore(DataDirectoryOf(sp)));
            services.AddSingleton<IWidgetFolder>(new LocalWidgetFolder(Path.Combine(m.Root, "widget")));
            services.AddSingleton(sp => new NotificationWriter(sp.GetRequiredService<IWidgetFolder>()));
            FeatureModuleRegistration.AddFeatureModules(builder);
            replace?.Invoke(services);
            m._host = builder.Build();

            await m.Get<FeatureModuleHost>().StartAsync(CancellationToken.None);
            return m;
        }

        public Task ApplyAsync(AgentPolicy policy) => Get<IFeaturePolicyApply>().ApplyAsync(policy, CancellationToken.None);

        private static string DataDirectoryOf(IServiceProvider sp) =>
            Environment.ExpandEnvironmentVariables(sp.GetRequiredService<IOptions<AgentOptions>>().Value.DataDirectory);

        /// <summary>The payloads of the queued events of <paramref name="type"/>, once <paramref name="done"/> holds for them.</summary>
        public async Task<List<JsonObject>> EventsAsync(string type, Func<List<JsonObject>, bool> done, int seconds = 10)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                List<JsonObject> found = [.. Get<EventQueue>().PeekBatch(1000).Where(e => e.Type == type)
                    .Select(e => JsonNode.Parse(e.DataJson)!.AsObject())];
                if (done(found) || DateTime.UtcNow > deadline) return found;
                await Task.Delay(100);
            }
        }

        public async ValueTask DisposeAsync()
        {
            await Get<FeatureModuleHost>().StopAsync(CancellationToken.None);
            _host.Dispose();
        }
    }

    private static AgentPolicy Policy(WebPolicy? web = null, RemoteSoftwarePolicy? remote = null, DataTransferPolicy? transfer = null) =>
        AgentPolicy.Released with
        {
            Version = 1,
            Web = web ?? AgentPolicy.Released.Web,
            RemoteSoftware = remote ?? AgentPolicy.Released.RemoteSoftware,
            DataTransfer = transfer ?? AgentPolicy.Released.DataTransfer,
        };

    [Fact]
    public async Task BlockedSiteOfTheSyncedSetEndsInTheHostsFileAndAVisitIsReported()
    {
        await using var m = await Modules.StartAsync();
        m.Get<WebBlockSetStore>().Save(new WebBlockSet("v1",
            new Dictionary<string, IReadOnlyList<string>> { ["gambling"] = ["casino.example"], ["adult"] = ["adult.example"] }));
        Directory.CreateDirectory(m.Stubs);
        File.WriteAllText(Path.Combine(m.Stubs, "foreground.txt"), "chrome");
        File.WriteAllText(Path.Combine(m.Stubs, "address.txt"), "https://www.casino.example/slots");
        await m.ApplyAsync(Policy(web: new WebPolicy(true, WebMode.Block, ["gambling"], [], ListVersion: "v1")));

        var hosts = File.ReadAllLines(Path.Combine(m.Data, "hosts"));
        Assert.Contains("0.0.0.0 casino.example", hosts);
        Assert.Contains("0.0.0.0 www.casino.example", hosts);
        Assert.DoesNotContain(hosts, line => line.Contains("adult.example"));
        var applied = (await m.EventsAsync(WebEventTypes.BlocklistApplied, e => e.Any(p => (int)p["blocked_count"]! == 1))).Last();
        Assert.False((bool)applied["dry_run"]!);
        var attempt = Assert.Single(await m.EventsAsync(WebEventTypes.BlockedAttempt, e => e.Count > 0));
        Assert.Equal("www.casino.example", (string)attempt["domain"]!);
    }

    [Fact]
    public async Task RunningBlockedToolIsDetectedAndTerminated()
    {
        var exe = Path.Combine(CoreRulesTests.TempDir(), "anydesk");
        File.Copy("/bin/sleep", exe);
        // Linux never runs the service as LocalSystem, so the registration's terminator is put behind the real blocker.
        await using var m = await Modules.StartAsync(services => services.AddSingleton<IRemoteSoftwareBlocker>(sp =>
            new ProcessKillRemoteSoftwareBlocker(sp.GetRequiredService<IProcessTerminator>(),
                sp.GetRequiredService<ILogger<ProcessKillRemoteSoftwareBlocker>>())));
        await m.ApplyAsync(Policy(remote: new RemoteSoftwarePolicy(true, true, ["AnyDesk"], [])));
        using var tool = Process.Start(exe, "30");
        try
        {
            var blocked = await m.EventsAsync(RemoteSoftwareEventTypes.RemoteBlocked, e => e.Count > 0);
            Assert.True(tool.WaitForExit(5000));
            var evt = Assert.Single(blocked);
            Assert.Equal(("AnyDesk", false, 1), ((string)evt["tool"]!, (bool)evt["dry_run"]!, (int)evt["process_count"]!));
            Assert.Contains(await m.EventsAsync(RemoteSoftwareEventTypes.RemoteToolDetected, e => e.Count > 0),
                p => (string)p["tool"]! == "AnyDesk");
        }
        finally
        {
            if (!tool.HasExited) tool.Kill();
        }
    }

    private sealed class TempDrive(string root) : IDriveEnumerator
    {
        public IReadOnlyList<TransferTarget> GetTargets() => [new(TransferChannel.Usb, root, "E: (TEST USB)")];
    }

    [Fact]
    public async Task LargeCopyToARemovableDriveQueuesItsEventAndLocksUsbDown()
    {
        var drive = CoreRulesTests.TempDir();
        await using var m = await Modules.StartAsync(services => services.AddSingleton<IDriveEnumerator>(new TempDrive(drive)));
        await m.ApplyAsync(Policy(transfer: new DataTransferPolicy(true, 1000, 1000, 1000, IncludeDetails: false, UsbLockdown: true)));
        File.WriteAllBytes(Path.Combine(drive, "report.bin"), new byte[4096]);

        var copies = await m.EventsAsync(DataTransferEventTypes.UsbCopy, e => e.Any(p => (long)p["total_bytes"]! == 4096));
        Assert.Contains(copies, p => (long)p["total_bytes"]! == 4096 && (bool)p["over_limit"]! && (string)p["destination"]! == "E: (TEST USB)");
        var lockdowns = await m.EventsAsync(DataTransferEventTypes.UsbLockedDown, e => e.Count > 0);
        Assert.NotEmpty(lockdowns);
        Assert.All(lockdowns, p => Assert.True((bool)p["dry_run"]!));
        Assert.Contains(m.Get<MetricsStore>().Snapshot(), r => r is { Category: "transfer.usb", Key: "E: (TEST USB)", Bytes: 4096 });
    }
}
