/*
 * Registers CDN asset acquisition on a service collection: a named HttpClient whose primary
 * handler gets its connect timeout from the bound options, the HTTP transport, and an acquire
 * service built from the transport, the client factory, options, a logger and the data root.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Sydario.AssetDistribution.Http;

namespace Sydario.AssetDistribution;

/// <summary>
/// 注册 CDN 资产获取：命名 HttpClient、HTTP 传输与 <see cref="IAssetAcquireService"/>。
/// 选项由调用方从配置节 "AssetDistribution" 绑定（基址为 AssetDistribution:Http:BaseUrl）。
/// </summary>
public static class AssetDistributionServiceExtensions
{
    /// <param name="dataRoot">解析服务时取数据根目录，用于替换选项路径中的 "{dataRoot}"。</param>
    public static IServiceCollection AddAssetDistribution(
        this IServiceCollection services,
        Func<IServiceProvider, string> dataRoot)
    {
        // The handler factory reads the options each time a primary handler is built, so the
        // connect timeout follows the bound AssetDistribution options.
        services.AddHttpClient(HttpCdnAssetTransport.HttpClientName)
            .ConfigurePrimaryHttpMessageHandler(sp => HttpCdnHandlerFactory.Create(
                TimeSpan.FromSeconds(sp.GetRequiredService<IOptions<AssetDistributionOptions>>().Value.Http.ConnectTimeoutSeconds)));

        // TryAdd leaves any registration made earlier for these interfaces in place, so a caller
        // can swap in its own transport or service by registering it before this call.
        services.TryAddSingleton<IAssetTransport, HttpCdnAssetTransport>();
        // The dataRoot delegate runs once, when the singleton is first resolved, not at
        // registration time.
        services.TryAddSingleton<IAssetAcquireService>(sp => new AssetAcquireService(
            sp.GetRequiredService<IAssetTransport>(),
            sp.GetRequiredService<IHttpClientFactory>(),
            sp.GetRequiredService<IOptions<AssetDistributionOptions>>(),
            sp.GetRequiredService<ILogger<AssetAcquireService>>(),
            dataRoot(sp)));

        return services;
    }
}
