using Sydario.Memory.Storage;
using Sydario.Memory.Integration;
using Sydario.Memory.Preloading;
using Sydario.Memory.Monitoring;
using Sydario.Memory.Async;
using Sydario.Memory.Services;
using Sydario.Memory.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Sydario.Memory.Cache;
using StackExchange.Redis;
using Sydario.IntelligentRouting.Prompt;

namespace Sydario.Memory.DependencyInjection;

public static class MemoryServiceExtensions
{
    /// <summary>
    /// 从配置文件添加记忆服务
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="configuration">配置</param>
    /// <returns>服务集合</returns>
    public static IServiceCollection AddMemorySystem(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Binding is lazy: values under MemorySystem are read when the options value is first
        // built, not at this point.
        var section = configuration.GetSection("MemorySystem");

        // The validator runs when MemorySystemOptions is first built, so invalid settings surface
        // on first use of the options rather than during registration.
        services
            .Configure<MemorySystemOptions>(section)
            .AddSingleton<IValidateOptions<MemorySystemOptions>, MemorySystemOptionsValidator>()
            .AddScoped<Services.MemoryDatabaseInitializer>(); // 统一由记忆系统对象输出和维护自己的ddl和dml

        // Scoped lifetime gives one instance per scope, such as one per request.
        // ILatestDigestLookup at the end of this chain is the exception: it is a singleton shared
        // by all scopes.
        services
            .AddScoped<Core.IMemoryManager, Core.MemoryManager>()
            .AddScoped<IMemoryStorage, MemoryPostgreSQLStorage>()
            .AddScoped<IMemoryVectorStorage, MemoryMilvusStorage>()
            .AddScoped<IMemoryRetrievalService, MemoryRetrievalService>()
            .AddScoped<IMemoryProcessor, DefaultMemoryProcessor>()
            .AddScoped<IMemoryEmbeddingGenerator, DefaultMemoryEmbeddingGenerator>()
            // 增量5：多维重要性评分
            .AddScoped<IMemoryRelevanceScorer, EnhancedRelevanceScorer>()
            .AddScoped<RelevanceScoringService>()
            .AddScoped<ComprehensiveScoringService>()
            .AddScoped<Models.RelevanceWeights>()
            // 增量6：智能上下文构建
            .AddScoped<IntelligentContextBuilder>()
            .AddScoped<MemoryCompressionService>()
            .AddScoped<DynamicExpirationService>()
            // 增量7：性能优化和监控
            .AddScoped<Performance.IMemoryPerformanceMonitor, Performance.MemoryPerformanceMonitor>()
            .AddScoped<Performance.IMemoryPerformanceOptimizer, Performance.MemoryPerformanceOptimizer>()
            .AddScoped<IMemoryAsyncProcessor, MemoryAsyncProcessor>()
            // 增量 8: 记忆预加载和预测
            .AddScoped<Preloading.UserBehaviorAnalyzer>()
            .AddScoped<IMemoryPreloader, MemoryPreloader>()
            // 增量9: 监控和告警系统
            .AddScoped<IMemoryAlertManager, MemoryAlertManager>()
            // 增量10: 对话摘要服务
            .AddScoped<Services.IConversationDigestService, Services.ConversationDigestService>()
            .AddSingleton<ILatestDigestLookup, Services.LatestDigestLookup>();       

        // AddMemoryCache registers the framework's in-process cache. Cache.IMemoryCache below is
        // this library's own interface, a different type that shares the simple name.
        services
            .AddMemoryCache()
            .AddScoped<IMemoryCacheService, MemoryCacheService>()
            .AddScoped<Cache.IMemoryCache, Cache.MemoryCache>();

        // Cache settings are bound from the nested MemorySystem:Cache path, separately from
        // MemorySystemOptions.
        services
            .Configure<Cache.CacheOptions>(configuration.GetSection("MemorySystem:Cache"));

        // GetConnectionString reads ConnectionStrings:Redis. If it is empty or missing, every
        // Redis registration is skipped, and IRedisCache and IDistributedCacheManager cannot be
        // resolved unless AddRedisCache is called.
        var redisConnectionStr = configuration.GetConnectionString("Redis");
        if (!string.IsNullOrEmpty(redisConnectionStr))
        {
            // The factory delays ConnectionMultiplexer.Connect until the first resolve. After
            // that, one connection is shared for the container's lifetime, and a connect failure
            // shows up at that first resolve.
            services
                .AddSingleton<IConnectionMultiplexer>(_ =>
                    ConnectionMultiplexer.Connect(redisConnectionStr))
                .AddScoped<Cache.IRedisCache, Cache.RedisCache>()
                .AddScoped<Cache.IDistributedCacheManager, Cache.DistributedCacheManager>();

            services
                .Configure<RedisCacheOptions>(configuration.GetSection("MemorySystem:RedisCache"));
            services
                .Configure<Cache.DistributedCacheOptions>(configuration.GetSection("MemorySystem:DistributedCache"));
        }

        return services;
    }

    /// <summary>
    /// 从代码添加记忆服务（不推荐使用）
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="configureOptions">配置函数</param>
    /// <returns>服务集合</returns>
    public static IServiceCollection AddMemorySystem(
        this IServiceCollection services,
        Action<MemorySystemOptions> configureOptions)
    {
        // Unlike the configuration overload, this one registers no options validator, no
        // MemoryDatabaseInitializer, no CacheOptions binding and no Redis services. Add Redis
        // separately with AddRedisCache.
        services.Configure(configureOptions);

        // 注册核心组件
        services.AddScoped<Core.IMemoryManager, Core.MemoryManager>();
        services.AddScoped<IMemoryStorage, MemoryPostgreSQLStorage>();
        services.AddScoped<IMemoryVectorStorage, MemoryMilvusStorage>();
        services.AddScoped<IMemoryRetrievalService, MemoryRetrievalService>();
        services.AddScoped<IMemoryProcessor, DefaultMemoryProcessor>();
        services.AddScoped<IMemoryEmbeddingGenerator, DefaultMemoryEmbeddingGenerator>();

        // 增量5：多维重要性评分
        services.AddScoped<IMemoryRelevanceScorer, EnhancedRelevanceScorer>();
        services.AddScoped<RelevanceScoringService>();
        services.AddScoped<ComprehensiveScoringService>();
        services.AddScoped<Models.RelevanceWeights>();

        // 增量6：智能上下文构建
        services.AddScoped<IntelligentContextBuilder>();
        services.AddScoped<MemoryCompressionService>();
        services.AddScoped<DynamicExpirationService>();

        // 增量7：性能优化和监控
        services.AddScoped<Performance.IMemoryPerformanceMonitor, Performance.MemoryPerformanceMonitor>();
        services.AddScoped<Performance.IMemoryPerformanceOptimizer, Performance.MemoryPerformanceOptimizer>();
        services.AddScoped<IMemoryAsyncProcessor, MemoryAsyncProcessor>();

        // 增量 8: 记忆预加载和预测
        services.AddScoped<Preloading.UserBehaviorAnalyzer>();
        services.AddScoped<IMemoryPreloader, MemoryPreloader>();

        // 增量9: 监控和告警系统
        services.AddScoped<IMemoryAlertManager, MemoryAlertManager>();

        // 增量10: 对话摘要服务
        services.AddScoped<Services.IConversationDigestService, Services.ConversationDigestService>();
        services.AddSingleton<ILatestDigestLookup, Services.LatestDigestLookup>();

        // 注册缓存服务
        services.AddMemoryCache();
        services.AddScoped<IMemoryCacheService, MemoryCacheService>();
        // 增量设计：统一缓存门面
        services.AddScoped<Cache.IMemoryCache, Cache.MemoryCache>();

        return services;
    }

    /// <summary>
    /// 使用Ollama记忆处理器
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <returns>服务集合</returns>
    public static IServiceCollection UseOllamaMemoryProcessor(this IServiceCollection services)
    {
        // 注册Ollama记忆处理器作为默认记忆处理器
        services.AddScoped<DefaultMemoryProcessor>();
        // DefaultMemoryProcessor stays resolvable by its concrete type. This later
        // IMemoryProcessor mapping becomes the one injected for a single service, while
        // IEnumerable<IMemoryProcessor> would still yield both.
        services.AddScoped<IMemoryProcessor, OllamaMemoryProcessor>();
        return services;
    }

    /// <summary>
    /// 使用Ollama嵌入向量生成器
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <returns>服务集合</returns>
    public static IServiceCollection UseOllamaEmbeddingGenerator(this IServiceCollection services)
    {
        // 注册Ollama嵌入向量生成器作为默认嵌入向量生成器
        services.AddScoped<DefaultMemoryEmbeddingGenerator>();
        // This follows the same pattern as the processor: the concrete default is kept, and
        // OllamaEmbeddingGenerator becomes the resolved IMemoryEmbeddingGenerator.
        services.AddScoped<IMemoryEmbeddingGenerator, OllamaEmbeddingGenerator>();
        return services;
    }

    /// <summary>
    /// 使用Ollama记忆服务（同时使用记忆处理器和嵌入向量生成器）
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <returns>服务集合</returns>
    public static IServiceCollection UseOllamaMemoryServices(this IServiceCollection services)
    {
        // The two calls touch different interfaces, so their order relative to each other does not
        // matter.
        return services
            .UseOllamaMemoryProcessor()
            .UseOllamaEmbeddingGenerator();
    }

    /// <summary>
    /// 添加自定义记忆处理器
    /// </summary>
    /// <typeparam name="TProcessor">记忆处理器类型</typeparam>
    /// <param name="services">服务集合</param>
    /// <returns>服务集合</returns>
    public static IServiceCollection AddMemoryProcessor<TProcessor>(this IServiceCollection services)
        where TProcessor : class, IMemoryProcessor
    {
        // This adds a registration rather than removing the earlier one, so call it after
        // AddMemorySystem and any UseOllama* call if TProcessor is to be the one injected.
        services.AddScoped<IMemoryProcessor, TProcessor>();
        return services;
    }

    /// <summary>
    /// 添加自定义嵌入向量生成器
    /// </summary>
    /// <typeparam name="TGenerator">嵌入向量生成器类型</typeparam>
    /// <param name="services">服务集合</param>
    /// <returns>服务集合</returns>
    public static IServiceCollection AddMemoryEmbeddingGenerator<TGenerator>(this IServiceCollection services)
        where TGenerator : class, IMemoryEmbeddingGenerator
    {
        // As with AddMemoryProcessor, TGenerator wins only if this call comes after the other
        // IMemoryEmbeddingGenerator registrations.
        services.AddScoped<IMemoryEmbeddingGenerator, TGenerator>();
        return services;
    }

    /// <summary>
    /// 添加自定义相关性评分器
    /// </summary>
    /// <typeparam name="TScorer">相关性评分器类型</typeparam>
    /// <param name="services">服务集合</param>
    /// <returns>服务集合</returns>
    public static IServiceCollection AddMemoryRelevanceScorer<TScorer>(this IServiceCollection services)
        where TScorer : class, IMemoryRelevanceScorer
    {
        // The last IMemoryRelevanceScorer registration wins, replacing EnhancedRelevanceScorer for
        // single resolution.
        services.AddScoped<IMemoryRelevanceScorer, TScorer>();
        return services;
    }

    /// <summary>
    /// 添加Redis分布式缓存（连接字符串初始化）
    /// </summary>
    public static IServiceCollection AddRedisCache(
        this IServiceCollection services,
        string connectionString,
        Action<RedisCacheOptions>? configureRedisOptions = null,
        Action<Cache.DistributedCacheOptions>? configureDistributedOptions = null)
    {
        // 注册Redis连接
        services.AddSingleton<IConnectionMultiplexer>(sp => ConnectionMultiplexer.Connect(connectionString));
        // If AddMemorySystem already registered Redis from configuration, these registrations come
        // after it and win for single resolution, including the multiplexer.
        services.AddScoped<Cache.IRedisCache, Cache.RedisCache>();
        services.AddScoped<Cache.IDistributedCacheManager, Cache.DistributedCacheManager>();

        // A supplied delegate takes the place of the default below, so
        // RedisCacheOptions.ConnectionString is then set only if the delegate sets it. The
        // multiplexer still connects with the connectionString argument either way.
        if (configureRedisOptions != null)
        {
            services.Configure(configureRedisOptions);
        }
        else
        {
            services.Configure<RedisCacheOptions>(o => o.ConnectionString = connectionString);
        }

        // Without a delegate, DistributedCacheOptions keeps its defaults or any values bound
        // elsewhere, such as from MemorySystem:DistributedCache.
        if (configureDistributedOptions != null)
        {
            services.Configure(configureDistributedOptions);
        }

        return services;
    }
}
