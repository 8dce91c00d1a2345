namespace Sydario.Memory.Cache
{
    /// <summary>
    /// 缓存项
    /// </summary>
    /// <typeparam name="T">缓存值类型</typeparam>
    public class CacheItem<T> where T : class
    {
        /// <summary>
        /// 缓存键
        /// </summary>
        public string Key { get; set; } = string.Empty;

        /// <summary>
        /// 缓存值
        /// </summary>
        public T? Value { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// 过期时间
        /// </summary>
        public DateTime? ExpiresAt { get; set; }

        /// <summary>
        /// 最后访问时间
        /// </summary>
        public DateTime LastAccessedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// 访问次数
        /// </summary>
        public int AccessCount { get; set; } = 0;

        /// <summary>
        /// 是否已过期
        /// </summary>
        public bool IsExpired => ExpiresAt.HasValue && ExpiresAt.Value <= DateTime.UtcNow;

        /// <summary>
        /// 更新访问时间
        /// </summary>
        public void UpdateAccess()
        {
            // Access time and count move together, so a recency-based eviction and a frequency
            // count read from the same item stay in step.
            LastAccessedAt = DateTime.UtcNow;
            AccessCount++;
        }

        /// <summary>
        /// 设置过期时间
        /// </summary>
        public void SetExpiration(TimeSpan expiration)
        {
            // The expiry is measured from the moment of this call, not from CreatedAt, so calling
            // it again extends the item's life. A negative span yields an ExpiresAt in the past,
            // and IsExpired is then already true.
            ExpiresAt = DateTime.UtcNow.Add(expiration);
        }
    }

    /// <summary>
    /// 缓存选项
    /// </summary>
    public class CacheOptions
    {
        /// <summary>
        /// 默认过期时间
        /// </summary>
        public TimeSpan DefaultExpiration { get; set; } = TimeSpan.FromMinutes(30);

        /// <summary>
        /// 最大缓存项数量
        /// </summary>
        public int MaxSize { get; set; } = 1000;
        
        /// <summary>
        /// 最大缓存大小（字节）
        /// </summary>
        public long MaxSizeBytes { get; set; } = 100 * 1024 * 1024; // 100MB

        /// <summary>
        /// 清理间隔
        /// </summary>
        public TimeSpan CleanupInterval { get; set; } = TimeSpan.FromMinutes(5);

        /// <summary>
        /// 是否启用统计
        /// </summary>
        public bool EnableStatistics { get; set; } = true;

        /// <summary>
        /// 压缩阈值（字节）
        /// </summary>
        public int CompressionThreshold { get; set; } = 1024;

        /// <summary>
        /// 是否启用LRU清理
        /// </summary>
        public bool EnableLRU { get; set; } = true;

        /// <summary>
        /// LRU清理阈值（缓存使用率）
        /// </summary>
        public double LRUCleanupThreshold { get; set; } = 0.8;

        /// <summary>
        /// 是否启用异步清理
        /// </summary>
        public bool EnableAsyncCleanup { get; set; } = true;

        /// <summary>
        /// 批量清理大小
        /// </summary>
        public int CleanupBatchSize { get; set; } = 100;

        /// <summary>
        /// 是否启用压缩
        /// </summary>
        public bool EnableCompression { get; set; } = false;
    }

    /// <summary>
    /// 缓存统计信息
    /// </summary>
    public class CacheStatistics
    {
        /// <summary>
        /// 缓存项总数
        /// </summary>
        public int TotalItems { get; set; } = 0;

        /// <summary>
        /// 缓存键总数
        /// </summary>
        public int TotalKeys { get => TotalItems; set => TotalItems = value; }

        /// <summary>
        /// 缓存命中次数
        /// </summary>
        public long HitCount { get; set; } = 0;

        /// <summary>
        /// 缓存未命中次数
        /// </summary>
        public long MissCount { get; set; } = 0;

        /// <summary>
        /// 缓存命中率
        /// </summary>
        public double HitRate => (HitCount + MissCount) > 0 ? (double)HitCount / (HitCount + MissCount) : 0;

        /// <summary>
        /// 当前缓存大小（字节）
        /// </summary>
        public long SizeBytes { get; set; } = 0;

        /// <summary>
        /// 最大缓存大小（字节）
        /// </summary>
        public long MaxSizeBytes { get; set; } = 0;

        /// <summary>
        /// 缓存使用率
        /// </summary>
        public double UsageRate => MaxSizeBytes > 0 ? (double)SizeBytes / MaxSizeBytes : 0;

        /// <summary>
        /// 过期项数量
        /// </summary>
        public int ExpiredItems { get; set; } = 0;

        /// <summary>
        /// 最后清理时间
        /// </summary>
        public DateTime? LastCleanupTime { get; set; }

        /// <summary>
        /// 统计信息更新时间
        /// </summary>
        public DateTime LastUpdated { get => UpdatedAt; set => UpdatedAt = value; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// 更新时间
        /// </summary>
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// 内存使用量描述
        /// </summary>
        public string MemoryUsage { get; set; } = "Unknown";

        /// <summary>
        /// 连接的客户端数量
        /// </summary>
        public string ConnectedClients { get; set; } = "Unknown";

        /// <summary>
        /// 处理的命令总数
        /// </summary>
        public string TotalCommandsProcessed { get; set; } = "Unknown";
    }
}
