using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using Belvafen.Agent.Core.Features.Web;
using Belvafen.Agent.Core.Ipc;

namespace Belvafen.Agent.Tray;

/// <summary>
/// Samples which app is in the foreground, and the site when it is a browser, every few seconds,
/// and hands the totals to the service once a minute. The service decides what it keeps.
/// </summary>
public sealed class ForegroundReporter : IDisposable
{
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(5);
    private const int SamplesPerReport = 12;

    private readonly Dictionary<(string App, string? Domain), int> _counts = new();
    private readonly Lock _lock = new();
    private Timer? _timer;
    private int _samples;

    public void Start() => _timer = new Timer(_ => Sample(), null, Every, Every);

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }

    private void Sample()
    {
        try
        {
            if (Foreground() is { } fg)
                lock (_lock) _counts[fg] = _counts.GetValueOrDefault(fg) + 1;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or ElementNotAvailableException or COMException) { }
        if (Interlocked.Increment(ref _samples) % SamplesPerReport == 0) _ = ReportAsync();
    }

    private async Task ReportAsync()
    {
        List<ForegroundReport> reports;
        lock (_lock)
        {
            reports = [.. _counts.Select(c => new ForegroundReport(c.Key.App, c.Key.Domain, c.Value, c.Value * (int)Every.TotalSeconds))];
            _counts.Clear();
        }
        if (reports.Count == 0) return;
        // Not taken while the service is away: the counts go back for the next try.
        if (await AgentPipeClient.ReportUsageAsync(reports, TimeSpan.FromSeconds(3)) is null)
            lock (_lock)
                foreach (var r in reports)
                    _counts[(r.App, r.Domain)] = _counts.GetValueOrDefault((r.App, r.Domain)) + r.Samples;
    }

    /// <summary>The foreground app's process name, and a browser's site; null with no window.</summary>
    private static (string App, string? Domain)? Foreground()
    {
        nint window = GetForegroundWindow();
        if (window == 0 || GetWindowThreadProcessId(window, out uint pid) == 0) return null;
        using var process = Process.GetProcessById((int)pid);
        string app = process.ProcessName;
        return (app, BrowserApps.IsBrowser(app) ? Site(window) : null);
    }

    /// <summary>The host in the browser's address bar, without "www."; null when it can't be read.</summary>
    private static string? Site(nint window)
    {
        var bar = AutomationElement.FromHandle(window).FindFirst(TreeScope.Descendants,
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit));
        if (bar?.TryGetCurrentPattern(ValuePattern.Pattern, out object pattern) != true) return null;
        string text = ((ValuePattern)pattern).Current.Value.Trim();
        if (text.Length == 0 || text.Contains(' ')) return null;
        if (!text.Contains("://", StringComparison.Ordinal)) text = "https://" + text;
        return Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Host.Contains('.')
            ? (uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host[4..] : uri.Host).ToLowerInvariant()
            : null;
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
}
