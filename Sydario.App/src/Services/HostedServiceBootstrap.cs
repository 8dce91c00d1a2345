/*
 * Starts every IHostedService registered in the container one after another, awaiting each before
 * the next, and stops them in the same enumeration order. A start failure propagates and leaves
 * later services unstarted, while stop failures are swallowed so every service still gets its stop
 * call.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Sydario.App.Services;

public static class HostedServiceBootstrap
{
    public static async Task StartAllAsync(IServiceProvider services, CancellationToken cancellationToken = default)
    {
        foreach (var hosted in services.GetServices<Microsoft.Extensions.Hosting.IHostedService>())
            await hosted.StartAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async Task StopAllAsync(IServiceProvider services, CancellationToken cancellationToken = default)
    {
        foreach (var hosted in services.GetServices<Microsoft.Extensions.Hosting.IHostedService>())
        {
            try
            {
                await hosted.StopAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // best effort on shutdown
            }
        }
    }
}
