using Microsoft.Extensions.Logging;

namespace Belvafen.Agent.Core.Features.RemoteSoftware;

/// <summary>
/// The real blocker: terminates the running processes of a managed tool through the
/// shared termination path (<see cref="IProcessTerminator"/>).
/// </summary>
public sealed class ProcessKillRemoteSoftwareBlocker : IRemoteSoftwareBlocker
{
    private readonly IProcessTerminator _terminator;
    private readonly ILogger<ProcessKillRemoteSoftwareBlocker> _logger;

    public ProcessKillRemoteSoftwareBlocker(IProcessTerminator terminator, ILogger<ProcessKillRemoteSoftwareBlocker> logger)
    {
        _terminator = terminator;
        _logger = logger;
    }

    public bool IsDryRun => false;

    public RemoteBlockResult Block(string toolName, IReadOnlyList<RunningProcess> targets)
    {
        var terminated = 0;
        foreach (var target in targets)
        {
            try
            {
                _terminator.Terminate(target.Pid);
                // Counted as soon as Terminate returns without throwing; whether the process has
                // actually exited is not checked.
                terminated++;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // The process may exit on its own between sample and terminate; the block
                // is best-effort per process.
                _logger.LogWarning(e, "Could not terminate {Tool} process {Pid}", toolName, target.Pid);
            }
        }

        _logger.LogInformation("Blocked {Tool}: terminated {Terminated}/{Attempted} process(es)",
            toolName, terminated, targets.Count);
        // Attempted minus Terminated is the number of processes that could not be terminated.
        return new RemoteBlockResult(targets.Count, terminated);
    }
}

/// <summary>
/// What dry-run substitutes for <see cref="ProcessKillRemoteSoftwareBlocker"/>: the
/// same attempt-versus-termination split, with no process harmed.
/// </summary>
public sealed class DryRunRemoteSoftwareBlocker : IRemoteSoftwareBlocker
{
    private readonly ILogger<DryRunRemoteSoftwareBlocker> _logger;

    public DryRunRemoteSoftwareBlocker(ILogger<DryRunRemoteSoftwareBlocker> logger)
    {
        _logger = logger;
    }

    public bool IsDryRun => true;

    public RemoteBlockResult Block(string toolName, IReadOnlyList<RunningProcess> targets)
    {
        var pids = string.Join(", ", targets.Select(t => t.Pid));
        _logger.LogInformation("[dry run] would terminate {Count} {Tool} process(es): {Pids}",
            targets.Count, toolName, pids.Length == 0 ? "(none)" : pids);
        // Terminated is always 0 in dry run, so a caller can tell logging from blocking by the
        // result alone.
        return new RemoteBlockResult(targets.Count, 0);
    }
}
