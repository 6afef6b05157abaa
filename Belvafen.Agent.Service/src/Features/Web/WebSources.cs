using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Belvafen.Agent.Core.Backend;
using Belvafen.Agent.Core.Features.Web;
using Belvafen.Agent.Core.Messages;

namespace Belvafen.Agent.Service.Features.Web;

/// <summary>
/// Keeps the blocked hostnames in one marked block of a hosts file, pointed at 0.0.0.0; the rest
/// of the file is left as it is.
/// </summary>
internal sealed class HostsFileWriter(string path) : IHostsFileWriter
{
    private const string Begin = "# BEGIN Belvafen blocklist";
    private const string End = "# END Belvafen blocklist";

    public void SetBlockedDomains(IReadOnlyList<string> hostnames) =>
        Write([Begin, .. hostnames.Select(h => "0.0.0.0 " + h), End]);

    public void ClearBlockedDomains() => Write([]);

    private void Write(IReadOnlyList<string> block)
    {
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : [];
        var begin = lines.IndexOf(Begin);
        var end = lines.IndexOf(End);
        // Nothing to clear when no block was ever written.
        if (block.Count == 0 && begin < 0) return;
        if (begin >= 0 && end > begin) lines.RemoveRange(begin, end - begin + 1);
        lines.AddRange(block);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllLines(path, lines);
    }
}

/// <summary>
/// Blocks the list through the hosts file: each rule's domain and its "www." name. In dry run
/// (<c>Agent:Enforcement:DryRun</c>) the file is left alone and the change is only logged.
/// </summary>
internal sealed class HostsFileWebBlocker(IHostsFileWriter hosts, bool dryRun, ILogger<HostsFileWebBlocker> logger) : IWebBlocker
{
    public bool IsDryRun => dryRun;

    public void Apply(Blocklist list)
    {
        if (dryRun)
        {
            logger.LogInformation("[dry run] would block {Count} website(s) in the hosts file", list.Rules.Count);
            return;
        }
        if (list.IsEmpty)
        {
            hosts.ClearBlockedDomains();
            return;
        }
        hosts.SetBlockedDomains([.. list.Rules.SelectMany(r =>
            r.Domain.StartsWith("www.", StringComparison.Ordinal) ? new[] { r.Domain } : new[] { r.Domain, "www." + r.Domain })]);
    }
}

/// <summary>
/// Reports a visit to a blocked site: at the sampling cadence it reads the address of the browser
/// in front, and a blocked domain raises one attempt until the address changes.
/// </summary>
internal sealed class AddressBarAttemptSource(IForegroundWindowSource foreground, IActiveTabSource tabs,
    Blocklist blocklist, int seconds, ILogger<AddressBarAttemptSource> logger) : IBlockedAttemptSource
{
    private readonly Lock _lock = new();
    private Timer? _timer;
    private string? _last;

    public event EventHandler<BlockedAttempt>? Attempted;

    public void Start()
    {
        // An empty list blocks nothing, so there is nothing to watch for.
        if (!blocklist.IsEmpty)
            _timer = new Timer(_ => Check(), null, TimeSpan.Zero, TimeSpan.FromSeconds(Math.Max(1, seconds)));
    }

    private void Check()
    {
        lock (_lock)
        {
            try
            {
                var domain = BrowserApps.IsBrowser(foreground.Sample().ProcessName)
                    ? Blocklist.NormalizeDomain(tabs.ReadAddressText())
                    : null;
                var rule = domain is null ? null : blocklist.Find(domain);
                if (rule is not null && domain != _last)
                    Attempted?.Invoke(this, new BlockedAttempt(domain!, rule.Category));
                _last = rule is null ? null : domain;
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "Checking the browser's address for a blocked site failed");
            }
        }
    }

    public void Dispose() => _timer?.Dispose();
}

/// <summary>Tells the member about website blocking through the widget's notifications.</summary>
internal sealed class WidgetWebBlockNotices(NotificationWriter notifications) : IWebBlockNotices
{
    public void BlocklistInForce(Blocklist list) => Notify("Website blocking is on",
        $"Your company blocks {list.Rules.Count} website(s) on this PC.", "info");

    public void SiteBlocked(string domain, string category) => Notify("Website blocked",
        $"{domain} is blocked on this PC by your company ({category}).", "warning");

    // A negated tick count gives a negative id that changes with each call, as for the USB notice.
    private void Notify(string title, string body, string severity) =>
        notifications.AddNotices([new AgentMessage(Id: -DateTimeOffset.UtcNow.Ticks, Title: title, Body: body,
            Severity: severity, CreatedAt: DateTimeOffset.Now)]);
}

/// <summary>The app in front on Windows: the process owning the foreground window.</summary>
[SupportedOSPlatform("windows")]
internal sealed class ForegroundWindowSource : IForegroundWindowSource
{
    public ForegroundSample Sample()
    {
        var pid = ForegroundWindow.ProcessId();
        if (pid == 0) return new ForegroundSample("");
        using var process = Process.GetProcessById((int)pid);
        return new ForegroundSample(process.ProcessName);
    }
}

/// <summary>
/// The site a Windows browser shows, read from its window title: a title segment ("a - b - Google
/// Chrome") that is a host name, else "" (no site).
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class BrowserTitleTabSource : IActiveTabSource
{
    public string ReadAddressText() =>
        ForegroundWindow.Title().Split([" - ", " — ", " | "], StringSplitOptions.TrimEntries)
            .FirstOrDefault(part => Blocklist.NormalizeDomain(part) is not null) ?? "";
}

[SupportedOSPlatform("windows")]
internal static partial class ForegroundWindow
{
    /// <summary>The foreground window's process id, 0 when no window has the foreground.</summary>
    public static uint ProcessId()
    {
        var window = GetForegroundWindow();
        return window == 0 || GetWindowThreadProcessId(window, out var pid) == 0 ? 0 : pid;
    }

    /// <summary>The foreground window's title, "" when there is none.</summary>
    public static unsafe string Title()
    {
        var window = GetForegroundWindow();
        var length = window == 0 ? 0 : GetWindowTextLengthW(window);
        if (length <= 0) return "";
        var buffer = new char[length + 1];
        fixed (char* text = buffer)
        {
            return new string(text, 0, GetWindowTextW(window, text, buffer.Length));
        }
    }

    [LibraryImport("user32.dll")]
    private static partial nint GetForegroundWindow();

    [LibraryImport("user32.dll")]
    private static partial uint GetWindowThreadProcessId(nint window, out uint processId);

    [LibraryImport("user32.dll")]
    private static partial int GetWindowTextLengthW(nint window);

    [LibraryImport("user32.dll")]
    private static unsafe partial int GetWindowTextW(nint window, char* text, int maxCount);
}
