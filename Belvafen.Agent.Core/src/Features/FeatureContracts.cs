/*
 * Lifecycle contract for feature modules, with async cancellable start and stop, plus a separate
 * contract for applying an AgentPolicy.
 */
using Belvafen.Agent.Core.Policy;

namespace Belvafen.Agent.Core.Features;

public interface IFeatureModule
{
    string Name { get; }
    Task StartAsync(CancellationToken ct);
    Task StopAsync(CancellationToken ct);
}

public interface IFeaturePolicyApply
{
    Task ApplyAsync(AgentPolicy policy, CancellationToken ct);
}
