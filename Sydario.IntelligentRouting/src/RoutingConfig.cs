namespace Sydario.IntelligentRouting;

/// <summary>
/// 路由决策引擎（IntelligentRoutingEngine）配置
/// </summary>
public class RoutingConfig
{
    /// <summary>决策缓存的最大条目数（MemoryCache SizeLimit）。</summary>
    public int MaxCacheSize { get; set; } = 1000;

    /// <summary>决策缓存过期时间（分钟）。</summary>
    public int CacheExpirationMinutes { get; set; } = 60;

    /// <summary>决策中保留的备选模型数。</summary>
    public int MaxAlternatives { get; set; } = 3;
}
