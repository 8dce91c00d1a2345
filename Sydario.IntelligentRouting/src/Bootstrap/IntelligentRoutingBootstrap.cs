/*
 * Seeds routing strategies and agent profiles at startup, using whichever of the two repositories
 * the service provider has registered and skipping any that are absent.
 */
using Sydario.IntelligentRouting.Policy;
using Sydario.IntelligentRouting.Profile;
using Microsoft.Extensions.DependencyInjection;

namespace Sydario.IntelligentRouting.Bootstrap;

public static class IntelligentRoutingBootstrap
{
    /// <summary>首次运行灌入路由策略与 Agent 人格 seed（与 RoutingStrategyRepository / IAgentProfileRepository 配套）。</summary>
    public static async Task EnsureRoutingDataAsync(IServiceProvider services, CancellationToken cancellationToken = default)
    {
        // One try covers both steps, so a failure while seeding strategies also skips profile
        // seeding. Every exception, cancellation included, is reduced to a warning that carries
        // only its message, and that warning is logged only if a logger is registered.
        try
        {
            var strategies = services.GetService<RoutingStrategyRepository>();
            if (strategies is not null)
            {
                await strategies.EnsureSeedFactoryAsync(cancellationToken);
            }

            var profiles = services.GetService<IAgentProfileRepository>();
            if (profiles is not null)
            {
                await profiles.EnsureSchemaSeededAsync(cancellationToken);
            }
        }
        catch (Exception ex)
        {
            var logger = services.GetService<WslContainerd.Logging.Abstractions.IWslContainerdLogger>();
            logger?.LogWarning("路由策略 seed 跳过: {Error}", ex.Message);
        }
    }
}
