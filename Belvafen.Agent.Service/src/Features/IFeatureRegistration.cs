using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;

namespace Belvafen.Agent.Service.Features;

/// <summary>
/// A feature registers its own services without the host project having to know about it.
/// </summary>
public interface IFeatureRegistration
{
    /// <summary>
    /// Called by the host with the shared service collection and configuration so each feature adds
    /// its own services.
    /// </summary>
    void Register(IServiceCollection services, IConfiguration config);
}
