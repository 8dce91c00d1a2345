using System.ComponentModel.DataAnnotations;
using Sydario.Memory.Models;
using Microsoft.Extensions.Options;

namespace Sydario.Memory.Configuration
{
    /// <summary>
    /// 记忆系统配置选项
    /// </summary>
    public class MemorySystemOptions
    {
        /// <summary>
        /// 存储配置
        /// </summary>
        public StorageOptions Storage { get; set; } = new();

        /// <summary>
        /// 缓存配置
        /// </summary>
        public CacheOptions Cache { get; set; } = new();

        /// <summary>
        /// 处理配置
        /// </summary>
        public ProcessingOptions Processing { get; set; } = new();

        /// <summary>
        /// 检索配置
        /// </summary>
        public RetrievalOptions Retrieval { get; set; } = new();

        /// <summary>
        /// 过期配置
        /// </summary>
        public ExpirationOptions Expiration { get; set; } = new();
    }

    /// <summary>
    /// 存储配置选项
    /// </summary>
    public class StorageOptions
    {
        /// <summary>
        /// PostgreSQL配置
        /// </summary>
        public PostgreSQLOptions PostgreSQL { get; set; } = new();

        /// <summary>
        /// Milvus向量数据库配置
        /// </summary>
        public MilvusOptions Milvus { get; set; } = new();
    }

    /// <summary>
    /// PostgreSQL配置选项
    /// </summary>
    public class PostgreSQLOptions
    {
        /// <summary>
        /// 连接字符串
        /// </summary>
        public string ConnectionString { get; set; } = string.Empty;

        /// <summary>
        /// 连接超时时间（秒）
        /// </summary>
        public int CommandTimeout { get; set; } = 30;

        /// <summary>
        /// 最大重试次数
        /// </summary>
        public int MaxRetryCount { get; set; } = 3;
    }

    /// <summary>
    /// Milvus配置选项
    /// </summary>
    public class MilvusOptions
    {
        /// <summary>
        /// 服务器地址
        /// </summary>
        public string Host { get; set; } = "localhost";

        /// <summary>
        /// 服务器端口
        /// </summary>
        public int Port { get; set; } = 19530;

        /// <summary>
        /// 数据库名称
        /// </summary>
        public string Database { get; set; } = "sydario_memory";

        /// <summary>
        /// 集合名称
        /// </summary>
        public string CollectionName { get; set; } = "memory_vectors";

        /// <summary>
        /// 向量维度
        /// </summary>
        public int EmbeddingDimension { get; set; } = 1536;
    }

    /// <summary>
    /// 缓存配置选项
    /// </summary>
    public class CacheOptions
    {
        /// <summary>
        /// 内存缓存配置
        /// </summary>
        public MemoryCacheOptions MemoryCache { get; set; } = new();

        /// <summary>
        /// Redis缓存配置
        /// </summary>
        public RedisCacheOptions RedisCache { get; set; } = new();
    }

    /// <summary>
    /// 内存缓存配置
    /// </summary>
    public class MemoryCacheOptions
    {
        /// <summary>
        /// 最大条目数
        /// </summary>
        public int MaxSize { get; set; } = 1000;

        /// <summary>
        /// 默认过期时间
        /// </summary>
        public TimeSpan ExpirationTime { get; set; } = TimeSpan.FromMinutes(30);
    }

    /// <summary>
    /// Redis缓存配置
    /// </summary>
    public class RedisCacheOptions
    {
        /// <summary>
        /// 连接字符串
        /// </summary>
        public string ConnectionString { get; set; } = "localhost:6379";

        /// <summary>
        /// 数据库编号
        /// </summary>
        public int Database { get; set; } = 1;

        /// <summary>
        /// 默认过期时间
        /// </summary>
        public TimeSpan ExpirationTime { get; set; } = TimeSpan.FromHours(2);
    }

    /// <summary>
    /// 处理配置选项
    /// </summary>
    public class ProcessingOptions
    {
        /// <summary>
        /// 嵌入模型名称
        /// </summary>
        public string EmbeddingModel { get; set; } = "nomic-embed-text";

        /// <summary>
        /// 压缩阈值（0-1）
        /// </summary>
        public float CompressionThreshold { get; set; } = 0.8f;

        /// <summary>
        /// 摘要最大长度
        /// </summary>
        public int SummaryMaxLength { get; set; } = 500;

        /// <summary>
        /// 批处理大小
        /// </summary>
        public int BatchSize { get; set; } = 10;
    }

    /// <summary>
    /// 检索配置选项
    /// </summary>
    public class RetrievalOptions
    {
        /// <summary>
        /// 默认最大结果数
        /// </summary>
        public int DefaultMaxResults { get; set; } = 20;

        /// <summary>
        /// 相似度阈值
        /// </summary>
        public float SimilarityThreshold { get; set; } = 0.7f;

        /// <summary>
        /// 相关性权重
        /// </summary>
        public RelevanceWeights RelevanceWeights { get; set; } = new();

        /// <summary>
        /// 最大上下文长度
        /// </summary>
        public int MaxContextLength { get; set; } = 4000;

        /// <summary>
        /// 检索结果缓存 TTL
        /// </summary>
        public TimeSpan ResultCacheTtl { get; set; } = TimeSpan.FromSeconds(10);

        /// <summary>
        /// 向量检索结果缓存 TTL
        /// </summary>
        public TimeSpan VectorResultCacheTtl { get; set; } = TimeSpan.FromSeconds(5);
    }

    /// <summary>
    /// 过期策略配置
    /// </summary>
    public class ExpirationOptions
    {
        /// <summary>
        /// 短期记忆过期时间
        /// </summary>
        public TimeSpan ShortTermMemory { get; set; } = TimeSpan.FromHours(1);

        /// <summary>
        /// 长期记忆过期时间
        /// </summary>
        public TimeSpan LongTermMemory { get; set; } = TimeSpan.FromDays(30);

        /// <summary>
        /// 情节记忆过期时间
        /// </summary>
        public TimeSpan EpisodicMemory { get; set; } = TimeSpan.FromDays(7);

        /// <summary>
        /// 语义记忆过期时间
        /// </summary>
        public TimeSpan SemanticMemory { get; set; } = TimeSpan.FromDays(365);

        /// <summary>
        /// 程序记忆过期时间
        /// </summary>
        public TimeSpan ProceduralMemory { get; set; } = TimeSpan.FromDays(90);
    }

    /// <summary>
    /// 配置验证器
    /// </summary>
    public class MemorySystemOptionsValidator : IValidateOptions<MemorySystemOptions>
    {
        /// <summary>
        /// Returns the first failing rule only, so a config with several bad values reports one
        /// error per load. Only the retrieval cache lifetimes, the context length and the embedding
        /// dimension are checked; every other setting is accepted as given, including zero or
        /// negative values.
        /// </summary>
        public ValidateOptionsResult Validate(string? name, MemorySystemOptions options)
        {
            // Guards a null argument before any nested section is read, since every later check
            // dereferences options.
            if (options == null)
            {
                return ValidateOptionsResult.Fail("MemorySystemOptions 不能为空");
            }

            // A zero or negative lifetime is rejected here, because such an entry would expire as
            // soon as it was written. For example, TimeSpan.Zero fails, while the 10-second
            // default passes.
            if (options.Retrieval.ResultCacheTtl <= TimeSpan.Zero)
            {
                return ValidateOptionsResult.Fail("Retrieval.ResultCacheTtl 必须大于 0");
            }

            // The same rule applies to vector-search results, whose 5-second default is shorter
            // than the general result lifetime; only the sign is checked, not the order between
            // the two.
            if (options.Retrieval.VectorResultCacheTtl <= TimeSpan.Zero)
            {
                return ValidateOptionsResult.Fail("Retrieval.VectorResultCacheTtl 必须大于 0");
            }

            if (options.Retrieval.MaxContextLength <= 0)
            {
                return ValidateOptionsResult.Fail("Retrieval.MaxContextLength 必须大于 0");
            }

            // The dimension must be positive; whether it matches the model's real output size is
            // not checked here.
            if (options.Storage.Milvus.EmbeddingDimension <= 0)
            {
                return ValidateOptionsResult.Fail("Storage.Milvus.EmbeddingDimension 必须大于 0");
            }

            return ValidateOptionsResult.Success;
        }
    }
}
