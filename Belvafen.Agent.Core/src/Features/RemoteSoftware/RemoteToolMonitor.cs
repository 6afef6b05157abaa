using Microsoft.Extensions.Logging;
using Belvafen.Agent.Core.Events;
using Belvafen.Agent.Core.Metrics;

namespace Belvafen.Agent.Core.Features.RemoteSoftware;

/// <summary>
/// Turns one process/port scan into remote-tool findings: <c>remote.tool_detected</c> (and, for a
/// tool on the block list, <c>remote.blocked</c>) once per tool when it appears, while the blocker
/// closes a blocked tool's processes on every scan it is seen.
/// </summary>
public sealed class RemoteToolMonitor
{
    private readonly MetricsStore _metrics;
    private readonly EventQueue _events;
    private readonly IRemoteSoftwareBlocker _blocker;
    private readonly RemoteSoftwareOptions _options;
    private readonly RemoteToolMatcher _matcher;
    private readonly ILogger<RemoteToolMonitor> _logger;
    private readonly Lock _lock = new();
    /// <summary>Tools seen in the previous scan; only a tool not among them is reported.</summary>
    private HashSet<string> _active = new(StringComparer.OrdinalIgnoreCase);

    public RemoteToolMonitor(
        MetricsStore metrics,
        EventQueue events,
        IRemoteSoftwareBlocker blocker,
        RemoteSoftwareOptions options,
        ILogger<RemoteToolMonitor> logger)
    {
        _metrics = metrics;
        _events = events;
        _blocker = blocker;
        _options = options;
        _logger = logger;
        _matcher = RemoteToolCatalog.FromOptions(options);
    }

    /// <summary>True when blocking only logs what it would close: a dry-run blocker, or blocking switched off.</summary>
    public bool IsDryRun => _blocker.IsDryRun || !_options.BlockingEnabled;

    /// <summary>Matches the scan against the known tools. Returns how many distinct tools are active.</summary>
    public int Scan(IReadOnlyList<RunningProcess> processes, IReadOnlyList<ListeningPort> ports, DateTimeOffset? at = null)
    {
        var found = new Dictionary<string, Finding>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in processes)
        {
            if (_matcher.MatchProcess(process.Name) is not { } tool) continue;
            if (!found.TryGetValue(tool, out var finding))
                found[tool] = finding = new Finding(RemoteDetection.Process, process.Pid);
            finding.Targets.Add(process);
        }
        foreach (var port in ports)
        {
            if (_matcher.MatchPort(port.Port) is not { } tool) continue;
            // A listener is the stronger evidence, so it names how the tool was detected. Only
            // processes matched by name are ever closed: a port owner may be a shared host process.
            var pid = port.Pid > 0 ? port.Pid : (int?)null;
            found[tool] = found.TryGetValue(tool, out var finding)
                ? finding with { How = RemoteDetection.Port, Pid = pid ?? finding.Pid }
                : new Finding(RemoteDetection.Port, pid);
        }

        lock (_lock)
        {
            var moment = at ?? DateTimeOffset.Now;
            foreach (var (tool, finding) in found)
            {
                var isNew = !_active.Contains(tool);
                if (isNew)
                {
                    _logger.LogWarning("Remote-access tool detected: {Tool} ({How})", tool, finding.How);
                    TryAddMetric(RemoteSoftwareMetrics.RemoteTool, tool, moment);
                    TryEnqueue(RemoteSoftwareEvents.RemoteToolDetected(tool, finding.How, finding.Pid, moment));
                }
                if (!_matcher.IsBlocked(tool)) continue;

                var result = _options.BlockingEnabled
                    ? _blocker.Block(tool, finding.Targets)
                    : new RemoteBlockResult(finding.Targets.Count, 0);
                if (isNew)
                {
                    TryAddMetric(RemoteSoftwareMetrics.RemoteBlocked, tool, moment);
                    TryEnqueue(RemoteSoftwareEvents.RemoteBlocked(tool, IsDryRun, result.Attempted, moment));
                }
            }
            _active = new HashSet<string>(found.Keys, StringComparer.OrdinalIgnoreCase);
        }
        return found.Count;
    }

    private void TryAddMetric(string category, string key, DateTimeOffset when)
    {
        try
        {
            _metrics.Add(category, key, 1, 0, 0, when);
        }
        catch (Exception e) when (e is Microsoft.Data.Sqlite.SqliteException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            _logger.LogError(e, "Could not record a {Category} metric", category);
        }
    }

    private void TryEnqueue(AgentEvent evt)
    {
        try
        {
            var dropped = _events.Enqueue(evt);
            if (dropped > 0)
            {
                _logger.LogWarning("Event queue full ({Capacity}); dropped {Dropped} oldest event(s)",
                    _events.Capacity, dropped);
            }
        }
        catch (Exception e) when (e is Microsoft.Data.Sqlite.SqliteException or IOException or
            UnauthorizedAccessException or ArgumentException or System.Text.Json.JsonException)
        {
            _logger.LogError(e, "Could not record a remote-tool event");
        }
    }

    private sealed record Finding(RemoteDetection How, int? Pid)
    {
        public List<RunningProcess> Targets { get; init; } = [];
    }
}
