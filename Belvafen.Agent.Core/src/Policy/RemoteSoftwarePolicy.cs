namespace Belvafen.Agent.Core.Policy;

/// <summary>
/// The remote-software policy block. Off (<see cref="Enabled"/> false) in
/// the default policy.
/// </summary>
/// <param name="Enabled">
/// Whether the agent runs the remote-software capability.
/// </param>
/// <param name="BlockingEnabled">
/// The block switch for the tools in use.
/// </param>
/// <param name="BlockedTools">
/// Tool IDs that may be blocked.
/// </param>
/// <param name="ExtraToolExecutables">
/// Operator-defined tools to recognise, as JSON objects.
/// </param>
public sealed record RemoteSoftwarePolicy(
    bool Enabled,
    bool BlockingEnabled,
    IReadOnlyList<string> BlockedTools,
    IReadOnlyList<string> ExtraToolExecutables);
