using System.Text.Json;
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
using Belvafen.Agent.Service.Features.DataTransfer;
using Belvafen.Agent.Service.Features.RemoteSoftware;
using Belvafen.Agent.Service.Features.Web;
using Belvafen.Stub.Windows;

namespace Belvafen.Agent.Service.Features;

/// <summary>
/// Registers the web-protection, remote-software and data-transfer modules with their sources, and
/// the <see cref="FeatureModuleHost"/> that runs them and hands them the synced policy.
/// </summary>
public static class FeatureModuleRegistration
{
    /// <summary>Where the stand-ins for the Windows surfaces read their files (<c>Agent:Stubs:Folder</c>).</summary>
    public const string StubFolderKey = "Agent:Stubs:Folder";

    public static void AddFeatureModules(HostApplicationBuilder builder)
    {
        var services = builder.Services;
        services.AddOptions<WebFeatureOptions>().Bind(builder.Configuration.GetSection(WebFeatureOptions.Section));
        services.AddOptions<DataTransferOptions>().Bind(builder.Configuration.GetSection(DataTransferOptions.Section));
        services.AddOptions<RemoteSoftwareOptions>().Bind(builder.Configuration.GetSection(RemoteSoftwareOptions.Section));

        // Web protection. The inbox is also filled by the pipe server from the tray's usage reports.
        services.AddSingleton<ForegroundInbox>();
        services.AddSingleton<IForegroundWindowSource>(sp => OperatingSystem.IsWindows()
            ? new ForegroundWindowSource() : new StubForegroundWindowSource(StubFolder(sp)));
        services.AddSingleton<IActiveTabSource>(sp => OperatingSystem.IsWindows()
            ? new BrowserTitleTabSource() : new StubActiveTabSource(StubFolder(sp)));
        services.AddSingleton<IHostsFileWriter>(sp => new HostsFileWriter(HostsPath(sp)));
        services.AddSingleton<IWebBlocker>(sp => new HostsFileWebBlocker(
            sp.GetRequiredService<IHostsFileWriter>(),
            sp.GetRequiredService<IOptions<AgentOptions>>().Value.Enforcement.DryRun,
            sp.GetRequiredService<ILogger<HostsFileWebBlocker>>()));
        services.AddSingleton<IWebBlockNotices>(sp => new WidgetWebBlockNotices(sp.GetRequiredService<NotificationWriter>()));
        services.AddSingleton<WebProtection>();
        services.AddSingleton<ForegroundUsageSampler>();
        services.AddSingleton<BrowserDomainSampler>();
        // One throttle across policy changes, so a rebuilt module does not announce a site again.
        services.AddSingleton(_ => new BlockedSiteThrottle());
        services.AddSingleton(sp => new FeatureModuleBuilder(
            policy => JsonSerializer.Serialize(policy.Web) + sp.GetRequiredService<WebBlockSetStore>().Current?.Version,
            policy => BuildWeb(sp, policy)));

        // Remote software.
        services.AddSingleton<IInstalledSoftwareSource>(sp => OperatingSystem.IsWindows()
            ? new UninstallRegistrySource() : new StubInstalledSoftwareSource(StubFolder(sp)));
        services.AddSingleton<IProcessSource, ProcessListSource>();
        services.AddSingleton<IListeningPortSource, TcpListenerPortSource>();
        services.AddSingleton<IProcessTerminator, ProcessTerminator>();
        services.AddSingleton<IInstallBaseline>(sp => new FileInstallBaseline(DataDirectory(sp)));
        // The real blocker only as SYSTEM with dry run off, as for the USB enforcer.
        services.AddSingleton(sp => RemoteSoftwareBlockerSelector.Select(
            runningAsSystem: OperatingSystem.IsWindows() && UsbEnforcerSelector.IsRunningAsSystem(),
            dryRunConfigured: sp.GetRequiredService<IOptions<AgentOptions>>().Value.Enforcement.DryRun,
            createRealBlocker: () => new ProcessKillRemoteSoftwareBlocker(
                sp.GetRequiredService<IProcessTerminator>(),
                sp.GetRequiredService<ILogger<ProcessKillRemoteSoftwareBlocker>>()),
            loggers: sp.GetRequiredService<ILoggerFactory>()));
        services.AddSingleton(sp => new FeatureModuleBuilder(
            policy => JsonSerializer.Serialize(policy.RemoteSoftware), policy => BuildRemoteSoftware(sp, policy)));

        // Data transfer.
        services.AddSingleton<IDriveEnumerator>(sp => OperatingSystem.IsWindows()
            ? new DriveInfoEnumerator() : new StubDriveEnumerator(StubFolder(sp)));
        services.AddSingleton<IFolderWatcherFactory, FileSystemFolderWatcherFactory>();
        services.AddSingleton<ITransferLimitResponder, UsbLockdownResponder>();
        services.AddSingleton(sp => new FeatureModuleBuilder(
            policy => JsonSerializer.Serialize(policy.DataTransfer), policy => BuildDataTransfer(sp, policy)));

        services.AddSingleton<FeatureModuleHost>();
        services.AddSingleton<IFeaturePolicyApply>(sp => sp.GetRequiredService<FeatureModuleHost>());
        services.AddHostedService(sp => sp.GetRequiredService<FeatureModuleHost>());
    }

    /// <summary>The service's data directory, environment variables expanded.</summary>
    internal static string DataDirectory(IServiceProvider sp) =>
        Environment.ExpandEnvironmentVariables(sp.GetRequiredService<IOptions<AgentOptions>>().Value.DataDirectory);

    /// <summary><c>Agent:Stubs:Folder</c>, by default <c>{DataDirectory}/stubs</c>.</summary>
    internal static string StubFolder(IServiceProvider sp) =>
        sp.GetRequiredService<IConfiguration>()[StubFolderKey] is { Length: > 0 } folder
            ? folder
            : Path.Combine(DataDirectory(sp), "stubs");

    /// <summary>
    /// <see cref="WebFeatureOptions.HostsPath"/>, by default the system's hosts file on Windows and
    /// <c>{DataDirectory}/hosts</c> elsewhere, so a try never writes the machine's own.
    /// </summary>
    private static string HostsPath(IServiceProvider sp) =>
        sp.GetRequiredService<IOptions<WebFeatureOptions>>().Value.HostsPath is { Length: > 0 } path
            ? Environment.ExpandEnvironmentVariables(path)
            : OperatingSystem.IsWindows()
                ? Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts")
                : Path.Combine(DataDirectory(sp), "hosts");

    private static WebFeatureModule BuildWeb(IServiceProvider sp, AgentPolicy policy)
    {
        var options = WebPolicyMap.FromPolicy(sp.GetRequiredService<IOptions<WebFeatureOptions>>().Value, policy.Web);
        var blocklist = Blocklist.From(sp.GetRequiredService<WebBlockSetStore>().Current, options);
        return new WebFeatureModule(
            sp.GetRequiredService<WebProtection>(),
            sp.GetRequiredService<ForegroundUsageSampler>(),
            sp.GetRequiredService<BrowserDomainSampler>(),
            new AddressBarAttemptSource(
                sp.GetRequiredService<IForegroundWindowSource>(),
                sp.GetRequiredService<IActiveTabSource>(),
                blocklist,
                options.SampleIntervalSeconds,
                sp.GetRequiredService<ILogger<AddressBarAttemptSource>>()),
            blocklist,
            options,
            sp.GetRequiredService<ILogger<WebFeatureModule>>(),
            sp.GetRequiredService<IWebBlockNotices>(),
            sp.GetRequiredService<BlockedSiteThrottle>(),
            sp.GetRequiredService<ForegroundInbox>(),
            sp.GetRequiredService<MetricsStore>());
    }

    private static RemoteSoftwareModule BuildRemoteSoftware(IServiceProvider sp, AgentPolicy policy)
    {
        var options = RemoteSoftwarePolicyMap.FromPolicy(
            sp.GetRequiredService<IOptions<RemoteSoftwareOptions>>().Value, policy.RemoteSoftware);
        var metrics = sp.GetRequiredService<MetricsStore>();
        var events = sp.GetRequiredService<EventQueue>();
        return new RemoteSoftwareModule(
            sp.GetRequiredService<IInstalledSoftwareSource>(),
            sp.GetRequiredService<IProcessSource>(),
            sp.GetRequiredService<IListeningPortSource>(),
            new InstallMonitor(metrics, events, sp.GetRequiredService<IInstallBaseline>(), new NullMemberNotifier(),
                options, sp.GetRequiredService<ILogger<InstallMonitor>>()),
            new RemoteToolMonitor(metrics, events, sp.GetRequiredService<IRemoteSoftwareBlocker>(),
                options, sp.GetRequiredService<ILogger<RemoteToolMonitor>>()),
            options,
            sp.GetRequiredService<ILogger<RemoteSoftwareModule>>());
    }

    private static DataTransferModule BuildDataTransfer(IServiceProvider sp, AgentPolicy policy)
    {
        var options = DataTransferPolicyMap.FromPolicy(
            sp.GetRequiredService<IOptions<DataTransferOptions>>().Value, policy.DataTransfer);
        // On Windows the add-in drops its reports under the data directory; here a try writes them
        // into the stub folder.
        var reports = OperatingSystem.IsWindows()
            ? Path.Combine(DataDirectory(sp), "outlook")
            : Path.Combine(StubFolder(sp), "outlook");
        return new DataTransferModule(
            sp.GetRequiredService<IDriveEnumerator>(),
            sp.GetRequiredService<IFolderWatcherFactory>(),
            new OutlookReportWatcher(reports, options.EmailPollSeconds, sp.GetRequiredService<ILogger<OutlookReportWatcher>>()),
            new DataTransferLogger(sp.GetRequiredService<MetricsStore>(), sp.GetRequiredService<EventQueue>(), options,
                sp.GetRequiredService<ITransferLimitResponder>(), sp.GetRequiredService<ILogger<DataTransferLogger>>()),
            new NullEmailLimitPublisher(),
            options,
            sp.GetRequiredService<ILogger<DataTransferModule>>());
    }
}

/// <summary>
/// One feature module: its part of the policy (as text, to tell a change) and how to build it from
/// the policy.
/// </summary>
internal sealed record FeatureModuleBuilder(Func<AgentPolicy, string> Part, Func<AgentPolicy, IFeatureModule> Build);

/// <summary>
/// Starts and stops the feature modules with the host, and hands each its part of the policy the
/// sync applies: a module takes its options and blocklist when it is built, so a module whose part
/// changed is rebuilt, and the others keep running.
/// </summary>
internal sealed class FeatureModuleHost(
    IEnumerable<FeatureModuleBuilder> builders,
    PolicyStore store,
    ILogger<FeatureModuleHost> logger) : IHostedService, IFeaturePolicyApply
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<FeatureModuleBuilder, (string Part, IFeatureModule Module)> _running = [];
    private AgentPolicy? _policy;
    private bool _started;

    public async Task StartAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            _started = true;
            // With a cached policy the worker's ApplyCached starts the modules right after; without
            // one they start on the released policy, monitoring nothing until the first sync.
            if (_policy is null && store.Load() is null)
                await StartModulesAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(CancellationToken.None);
        try
        {
            _started = false;
            foreach (var (_, module) in _running.Values)
                await StopModuleAsync(module, ct);
            _running.Clear();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ApplyAsync(AgentPolicy policy, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            _policy = policy;
            if (_started) await StartModulesAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Builds and starts each module that isn't running on its current part of the policy.</summary>
    private async Task StartModulesAsync()
    {
        var policy = _policy ?? AgentPolicy.Released;
        foreach (var builder in builders)
        {
            try
            {
                var part = builder.Part(policy);
                if (_running.TryGetValue(builder, out var running))
                {
                    if (running.Part == part) continue;
                    _running.Remove(builder);
                    await StopModuleAsync(running.Module, CancellationToken.None);
                }
                var module = builder.Build(policy);
                // The modules stop through StopAsync, not through a caller's token.
                await module.StartAsync(CancellationToken.None);
                _running[builder] = (part, module);
            }
            catch (Exception e)
            {
                logger.LogError(e, "A feature module could not be built or started");
            }
        }
    }

    private async Task StopModuleAsync(IFeatureModule module, CancellationToken ct)
    {
        try
        {
            await module.StopAsync(ct);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Stopping the {Module} feature failed", module.Name);
        }
    }
}
