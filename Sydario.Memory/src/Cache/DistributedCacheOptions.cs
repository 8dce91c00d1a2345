namespace Sydario.Memory.Cache
{
    /// <summary>
    /// 分布式缓存配置选项
    /// </summary>
    public class DistributedCacheOptions
    {
        /// <summary>
        /// 默认过期时间
        /// </summary>
        public TimeSpan DefaultExpiration { get; set; } = TimeSpan.FromHours(1);

        /// <summary>
        /// 是否启用本地缓存
        /// </summary>
        public bool EnableLocalCache { get; set; } = true;

        /// <summary>
        /// 是否启用分布式缓存
        /// </summary>
        public bool EnableDistributedCache { get; set; } = true;

        /// <summary>
        /// 是否启用缓存回填
        /// </summary>
        public bool EnableCacheBackfill { get; set; } = true;

        /// <summary>
        /// 本地缓存过期时间
        /// </summary>
        public TimeSpan LocalCacheExpiration { get; set; } = TimeSpan.FromMinutes(30);

        /// <summary>
        /// 分布式缓存过期时间
        /// </summary>
        public TimeSpan DistributedCacheExpiration { get; set; } = TimeSpan.FromHours(2);

        /// <summary>
        /// 批量操作大小
        /// </summary>
        public int BatchSize { get; set; } = 100;

        /// <summary>
        /// 是否启用缓存预热
        /// </summary>
        public bool EnableCacheWarmup { get; set; } = false;

        /// <summary>
        /// 预热间隔
        /// </summary>
        public TimeSpan WarmupInterval { get; set; } = TimeSpan.FromHours(1);

        /// <summary>
        /// 是否启用压缩
        /// </summary>
        public bool EnableCompression { get; set; } = false;

        /// <summary>
        /// 压缩阈值（字节）
        /// </summary>
        public int CompressionThreshold { get; set; } = 1024;

        /// <summary>
        /// 是否启用监控
        /// </summary>
        public bool EnableMonitoring { get; set; } = true;

        /// <summary>
        /// 监控采样率
        /// </summary>
        public double MonitoringSamplingRate { get; set; } = 0.1;

        /// <summary>
        /// 是否启用统计
        /// </summary>
        public bool EnableStatistics { get; set; } = true;

        /// <summary>
        /// 统计间隔
        /// </summary>
        public TimeSpan StatisticsInterval { get; set; } = TimeSpan.FromMinutes(5);

        /// <summary>
        /// 是否启用健康检查
        /// </summary>
        public bool EnableHealthCheck { get; set; } = true;

        /// <summary>
        /// 健康检查间隔
        /// </summary>
        public TimeSpan HealthCheckInterval { get; set; } = TimeSpan.FromMinutes(1);

        /// <summary>
        /// 是否启用故障转移
        /// </summary>
        public bool EnableFailover { get; set; } = true;

        /// <summary>
        /// 故障转移超时
        /// </summary>
        public TimeSpan FailoverTimeout { get; set; } = TimeSpan.FromSeconds(5);

        /// <summary>
        /// 一致性检查间隔
        /// </summary>
        public TimeSpan ConsistencyCheckInterval { get; set; } = TimeSpan.FromHours(1);

        /// <summary>
        /// 是否启用一致性检查
        /// </summary>
        public bool EnableConsistencyCheck { get; set; } = false;

        /// <summary>
        /// 缓存策略
        /// </summary>
        public CacheStrategy Strategy { get; set; }
    }
}
