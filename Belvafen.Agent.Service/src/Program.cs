using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Belvafen.Agent.Core;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Chat;
using Belvafen.Agent.Core.Events;
using Belvafen.Agent.Core.Features.Web;
using Belvafen.Agent.Core.Identity;
using Belvafen.Agent.Core.Messages;
using Belvafen.Agent.Core.Metrics;
using Belvafen.Agent.Core.Pictures;
using Belvafen.Agent.Core.Policy;
using Belvafen.Agent.Core.Tasks;
using Belvafen.Agent.Core.Update;
using Belvafen.Agent.Core.Usb;
using Belvafen.Agent.Core.Work;
using Belvafen.Agent.Service;
using Belvafen.Agent.Service.Features;
using Belvafen.Agent.Service.Session;
using Belvafen.Agent.Service.Update;
using Belvafen.Agent.Service.Usb;

var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    // The MSI is a machine-scoped per-admin install: the project
    // publish folder runtime-copies ("CopyToOutputDirectory": "Always"), so
    // Program Files holds exactly the published files — appsettings.json,
    // appsettings.Pilot.json and their logging block. The Host default
    // content root is the process CURRENT directory, and Windows Services
    // run under System32, so without this appsettings.json never loaded
    // there and AgentOptions.DataDirectory fell back to its path literal:
    //   service error 1067 / installer wait: the process terminated
    //   unexpectedly Empty error value — the agent writes nothing, ever.
    // Anchoring the content root to the executable folder makes the service
    // read the same published appsettings.json as the interactive host.
    ContentRootPath = AppContext.BaseDirectory
});

// MachineSettings.ReadConfigOverrides reads the Agent:* values that the installer
// wrote to the registry. Layer them as configuration source AFTER the JSON
// files but BEFORE the env-var layer, so an explicit BELVAFEN_* env override
// always wins and the JSON files can never clobber the persisted machine identity.
builder.Configuration.AddInMemoryCollection(MachineSettings.ReadConfigOverrides());

// Added after the overrides file, so a BELVAFEN_-prefixed variable wins over it; a double
// underscore maps to a section separator, e.g. BELVAFEN_Agent__HeartbeatSeconds sets
// Agent:HeartbeatSeconds.
builder.Configuration.AddEnvironmentVariables(prefix: "BELVAFEN_");

builder.Services.AddWindowsService(o => o.ServiceName = "BelvafenAgent");

// ValidateOnStart makes a bad URL or a heartbeat outside 15 to 3600 seconds stop the host at
// startup instead of at first use.
builder.Services.AddOptions<AgentOptions>()
    .Bind(builder.Configuration.GetSection("Agent"))
    .Validate(o => Uri.TryCreate(o.BackendBaseUrl, UriKind.Absolute, out _),
              "Agent:BackendBaseUrl must be an absolute URL.")
    .Validate(o => o.HeartbeatSeconds >= 15 && o.HeartbeatSeconds <= 3600,
              "Agent:HeartbeatSeconds must be 15..3600.")
    .ValidateOnStart();

builder.Services.AddHttpClient<BackendClient>((sp, http) =>
{
    var opts = sp.GetRequiredService<IOptions<AgentOptions>>().Value;
    http.BaseAddress = new Uri(opts.BackendBaseUrl.TrimEnd('/') + "/");
    http.Timeout = TimeSpan.FromSeconds(30);
});
// Each store is a singleton built from the expanded data directory, so all of them share one
// folder for the process lifetime; a changed DataDirectory needs a restart.
builder.Services.AddSingleton(sp => new IdentityStore(DataDirectoryOf(sp)));
builder.Services.AddSingleton(sp => new PolicyStore(DataDirectoryOf(sp)));

// Consent gate: the service asserts the version of the one Core-authored notice
// so a notice UPDATE invalidates acknowledgments collected under an older one.
builder.Services.AddSingleton(sp =>
{
    // The PolicySync lookup is deferred and cached on first call, so the gate can be built before
    // PolicySync resolves; the notice version then follows the current policy's monitoring scope
    // each time it is checked.
    PolicySync? sync = null;
    return new ConsentGate(
        new ConsentReader(sp.GetRequiredService<IWidgetFolder>()),
        noticeVersion: () => ConsentNotice.VersionFor(MonitoringScope.From((sync ??= sp.GetRequiredService<PolicySync>()).Current)));
});
builder.Services.AddSingleton(sp => new RemovalMarker(DataDirectoryOf(sp)));
// PRIVACY: both offline buffers reject writes
// until CONSENT is on record. The service's ConsentGate reads the
// per-user widget folder (the identity is HKLM-machine-scoped, so only the
// service process can resolve it honestly). Size caps unchanged.
builder.Services.AddSingleton(sp => new EventQueue(DataDirectoryOf(sp), capacity: EventQueue.DefaultCapacity,
    recordingAllowed: sp.GetRequiredService<ConsentGate>().IsGranted));
// Same consent gate as the event queue; the cap is larger here, 50,000 against 10,000 entries.
builder.Services.AddSingleton(sp => new MetricsStore(DataDirectoryOf(sp), capacity: MetricsStore.DefaultCapacity,
    recordingAllowed: sp.GetRequiredService<ConsentGate>().IsGranted));
builder.Services.AddSingleton<AgentStateHolder>();
// Standard-user enforcement source: SYNCED member rows (service poll) + the
// AD security-group overlay. Never HKCU/.\Administrator across sessions.
builder.Services.AddSingleton(sp => new MemberCredentialSource(
    sp.GetRequiredService<IOptionsMonitor<AgentOptions>>(),
    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<MemberCredentialSource>>(),
    DataDirectoryOf(sp)));
// The choice between the real registry enforcer and any other depends on both the SYSTEM check and
// the dry-run flag; the real enforcer is built only through the factory, so its HKLM writer and
// PnP refresher are never constructed when it is not chosen.
builder.Services.AddSingleton<IUsbEnforcer>(sp => UsbEnforcerSelector.Select(
    runningAsSystem: OperatingSystem.IsWindows() && UsbEnforcerSelector.IsRunningAsSystem(),
    dryRunConfigured: sp.GetRequiredService<IOptions<AgentOptions>>().Value.Enforcement.DryRun,
    createRegistryEnforcer: () => new RegistryUsbEnforcer(
        new HklmRegistryWriter(),
        sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<RegistryUsbEnforcer>>(),
        new PnpUsbStorageRefresher(
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<PnpUsbStorageRefresher>>())),
    loggers: sp.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>()));
builder.Services.AddSingleton<UsbProtection>();
// WMI on Windows; elsewhere the stand-in reads drive arrivals from the stub folder.
builder.Services.AddSingleton<IUsbDeviceWatcher>(sp => OperatingSystem.IsWindows()
    ? new WmiUsbDeviceWatcher(sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<WmiUsbDeviceWatcher>>())
    : new Belvafen.Stub.Windows.StubUsbDeviceWatcher(FeatureModuleRegistration.StubFolder(sp)));
builder.Services.AddSingleton(sp => new WebBlockSetStore(DataDirectoryOf(sp)));
// PolicySync is also reached lazily from the consent gate, so both share this one instance.
builder.Services.AddSingleton<PolicySync>();
builder.Services.AddSingleton<IWidgetFolder, SignedInUserWidgetFolder>();
builder.Services.AddSingleton(sp => new NotificationWriter(sp.GetRequiredService<IWidgetFolder>()));
builder.Services.AddSingleton(sp => new MessageOutbox(sp.GetRequiredService<IWidgetFolder>()));
builder.Services.AddSingleton<MessageSync>();
builder.Services.AddSingleton(sp => new TaskSync(
    sp.GetRequiredService<BackendClient>(),
    sp.GetRequiredService<MessageOutbox>(),
    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<TaskSync>>(),
    DataDirectoryOf(sp)));
builder.Services.AddSingleton(sp => new TeamChatSync(
    sp.GetRequiredService<BackendClient>(),
    sp.GetRequiredService<MessageOutbox>(),
    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<TeamChatSync>>()));
builder.Services.AddSingleton(sp => new TodoSync(
    sp.GetRequiredService<BackendClient>(),
    sp.GetRequiredService<MessageOutbox>(),
    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<TodoSync>>(),
    DataDirectoryOf(sp)));
builder.Services.AddSingleton(sp => new PictureSync(
    sp.GetRequiredService<BackendClient>(),
    sp.GetRequiredService<MessageOutbox>(),
    sp.GetRequiredService<IWidgetFolder>(),
    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<PictureSync>>(),
    DataDirectoryOf(sp)));
// File transfer moves real bytes to the storage provider (PUT SAS) and back
// (GET SAS); it never carries them through the API/SQL. The client BaseAddress
// is set only so a *relative* httpUrl/path out of the backend (HttpClient
// resolves it against BaseAddress) cannot escape the
// host — the ABSOLUTE provider URLs from the response are what get hit.
builder.Services.AddHttpClient<ChatFileTransfer>((sp, http) =>
{
    var opts = sp.GetRequiredService<IOptions<AgentOptions>>().Value;
    // Same normalisation as the backend client, so a relative path resolves under the backend's
    // base path.
    http.BaseAddress = new Uri(opts.BackendBaseUrl.TrimEnd('/') + "/");
    // Transfers run against the storage provider for as long as a file takes, so the 30-second
    // backend timeout would cut large uploads and downloads; cancellation has to come from the
    // caller's token instead.
    http.Timeout = Timeout.InfiniteTimeSpan;
});
builder.Services.AddSingleton<IUserFiles, SignedInUserFiles>();
builder.Services.AddSingleton(sp =>
{
    // The shared copy root is only prepared when running as SYSTEM; an interactive or test host
    // skips it and builds the sync without it.
    if (OperatingSystem.IsWindows() && UsbEnforcerSelector.IsRunningAsSystem())
    {
        SharedCopies.EnsureRoot();
    }
    return new ChatFileSync(
        sp.GetRequiredService<BackendClient>(),
        sp.GetRequiredService<ChatFileTransfer>(),
        sp.GetRequiredService<MessageOutbox>(),
        sp.GetRequiredService<IWidgetFolder>(),
        sp.GetRequiredService<IUserFiles>(),
        sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ChatFileSync>>(),
        DataDirectoryOf(sp));
});
builder.Services.AddSingleton(sp => new Belvafen.Agent.Core.Zingles.ZingleSync(
    sp.GetRequiredService<BackendClient>(),
    sp.GetRequiredService<IWidgetFolder>(),
    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<Belvafen.Agent.Core.Zingles.ZingleSync>>(),
    DataDirectoryOf(sp)));
builder.Services.AddSingleton<MetricsUploadPump>();
// Read-only companion to the work_status snapshot: the service polls the
// Core-owned per-user status.json so a backend-shutdown ack has both halves
// available when it writes the companion resume marker.
builder.Services.AddSingleton(sp => new WorkStatusReader(sp.GetRequiredService<IWidgetFolder>()));
// Durable crash record of the service-driven work-shutdown / end-day arcs
// (no-op for the interactive widget-locksettings arcs). See WorkTransitionLog.
builder.Services.AddSingleton(sp => new WorkTransitionLog(
    sp.GetRequiredService<IWidgetFolder>(),
    DataDirectoryOf(sp)));
builder.Services.AddSingleton<EventUploadPump>();
// Feature modules register here, after the core singletons they may depend on and before the main
// worker.
FeatureModuleRegistration.AddFeatureModules(builder);
// Hosted services start in registration order, so the worker starts before the updater relauncher,
// pipe server and uploaders.
builder.Services.AddHostedService<AgentWorker>();

// The sole updater. Verify = Authenticode + AgentUpdate:TrustedSigners pin;
// apply = quiesce → self-heal → unattended attended-branded `msiexec /i`
// over the live install with the PFX-derived string GUID as the
// StandardUserSwitch property (never -u directly; the
// chained CA + Firewall→user relaunch runs exactly like an operator MSI
// install); state + update/install.log beside the tray's under the
// ProgramData root (never the admin profile);
// the relauncher starts the interactive tray after an approved update.
builder.Services.AddSingleton<IInstallerSignatureCheck>(_ => new AuthenticodeSignatureCheck());
builder.Services.AddSingleton<UpdateDownloader>();
builder.Services.AddSingleton<AgentUpdater>();
builder.Services.AddHostedService<PostUpdateRelauncher>();

builder.Services.AddHostedService<PipeServer>();
builder.Services.AddHostedService<EventUploader>();
builder.Services.AddHostedService<UsbWatcherService>();
builder.Services.AddHostedService<ZingleWorker>();

// Run blocks until the service is stopped; when run under the service control manager,
// AddWindowsService ties the host lifetime to it.
builder.Build().Run();

/// <summary>The service's resolved data directory (environment variables expanded).</summary>
static string DataDirectoryOf(IServiceProvider sp) =>
    Environment.ExpandEnvironmentVariables(
        sp.GetRequiredService<IOptions<AgentOptions>>().Value.DataDirectory);
