using System;

namespace Sydario.IntelligentRouting.DependencyInjection
{
    /// <summary>
    /// 智能路由配置选项，用于配置智能路由的行为和参数
    /// </summary>
    public class IntelligentRoutingOptions
    {
        /// <summary>
        /// 是否启用反射模式（规则引擎）
        /// </summary>
        public bool EnableReflex { get; set; } = true;

        /// <summary>
        /// 反射模式的置信度阈值（0.0-1.0）
        /// </summary>
        public float ReflexConfidenceThreshold { get; set; } = 0.8f;

        /// <summary>
        /// 最大工具调用次数
        /// </summary>
        public int MaxToolCalls { get; set; } = 5;

        /// <summary>
        /// 默认超时时间
        /// </summary>
        public TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromMinutes(5);

        /// <summary>
        /// 默认使用的模型名称
        /// </summary>
        public string DefaultModelName { get; set; } = "qwen3.5:9b";

        /// <summary>
        /// 是否启用性能监控
        /// </summary>
        public bool EnablePerformanceMonitoring { get; set; } = true;

        /// <summary>
        /// 缓存结果过期时间
        /// </summary>
        public TimeSpan CacheExpiration { get; set; } = TimeSpan.FromHours(1);

        /// <summary>
        /// 最大缓存结果数量
        /// </summary>
        public int MaxCacheSize { get; set; } = 1000;

        /// <summary>
        /// 缓存超时时间
        /// </summary>
        public TimeSpan CacheTimeout { get; set; } = TimeSpan.FromMinutes(30);

        /// <summary>
        /// 是否启用用户模型训练功能
        /// </summary>
        public bool EnableUserModelTraining { get; set; } = true;

        /// <summary>
        /// 用户模型数据保留期限（默认30天）
        /// </summary>
        public TimeSpan UserModelDataRetention { get; set; } = TimeSpan.FromDays(30);
    }
}
