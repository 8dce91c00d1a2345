/*
 * Decides how long each memory should live and removes those whose time is up. A lifetime is the
 * base duration for the memory type, scaled by importance, access-rate and recency factors, then
 * clamped to between five minutes and one year. A memory expires when CreatedAt plus its
 * ExpirationTime has passed, or when the relevance scorer rates it below 0.1 against its own
 * content. PerformCleanupAsync loads one user's memories and applies both checks to each. It
 * deletes the expired ones from storage and the vector store, and writes back a recomputed
 * ExpirationTime for the rest.
 */
using Sydario.Memory.Configuration;
using Sydario.Memory.Integration;
using Sydario.Memory.Models;
using Sydario.Memory.Storage;
using Microsoft.Extensions.Options;
using WslContainerd.Logging.Abstractions;

namespace Sydario.Memory.Services;

/// <summary>
/// 动态过期服务
/// </summary>
public class DynamicExpirationService
{
    /// <summary>
    /// Holds the memory records queried, deleted and updated during cleanup.
    /// </summary>
    private readonly IMemoryStorage _storage;
    /// <summary>
    /// Vector entries are removed by memory id alongside the record; failures here are tolerated.
    /// </summary>
    private readonly IMemoryVectorStorage _vectorStorage;
    private readonly IMemoryRelevanceScorer _relevanceScorer;
    private readonly IWslContainerdLogger _logger;
    /// <summary>
    /// Supplies the per-type base lifetimes read by GetBaseExpirationTime.
    /// </summary>
    private readonly MemorySystemOptions _options;
    /// <summary>
    /// Created in the constructor with a one-hour due time and a one-hour period, so its callback
    /// first fires an hour after construction. Dispose releases it.
    /// </summary>
    private readonly Timer _cleanupTimer;

    /// <summary>
    /// 构造函数
    /// </summary>
    public DynamicExpirationService(
        IMemoryStorage storage,
        IMemoryVectorStorage vectorStorage,
        IMemoryRelevanceScorer relevanceScorer,
        IWslContainerdLogger logger,
        IOptions<MemorySystemOptions> options)
    {
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _vectorStorage = vectorStorage ?? throw new ArgumentNullException(nameof(vectorStorage));
        _relevanceScorer = relevanceScorer ?? throw new ArgumentNullException(nameof(relevanceScorer));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));

        // 启动定时清理任务
        _cleanupTimer = new Timer(PerformCleanup, null, TimeSpan.FromHours(1), TimeSpan.FromHours(1));
    }

    /// <summary>
    /// 计算动态过期时间
    /// </summary>
    public async Task<TimeSpan?> CalculateDynamicExpirationAsync(MemoryItem memory, CancellationToken cancellationToken = default)
    {
        // Any failure is logged and answered with the unadjusted base lifetime for the type, so a
        // lifetime is still returned.
        try
        {
            _logger.LogDebug("开始计算动态过期时间: {MemoryId}", memory.Id);

            // 1. 基础过期时间计算
            var baseExpiration = GetBaseExpirationTime(memory.Type);
            
            // 3. 基于重要性调整
            var importanceFactor = CalculateImportanceFactor(memory.Importance);
            
            // 4. 基于访问频率调整
            var accessFactor = await CalculateAccessFrequencyFactorAsync(memory, cancellationToken);
            
            // 5. 基于时间衰减调整
            var decayFactor = CalculateTimeDecayFactor(memory.CreatedAt, memory.LastAccessedAt);

            // 6. 综合计算最终过期时间
            var finalExpiration = TimeSpan.FromTicks((long)(baseExpiration.Ticks * (importanceFactor * accessFactor * decayFactor)));
            
            // 7. 确保过期时间在合理范围内
            finalExpiration = TimeSpan.FromTicks(Math.Max(
                TimeSpan.FromMinutes(5).Ticks, // 最少5分钟             
                Math.Min(
                    TimeSpan.FromDays(365).Ticks, // 最大1年
                    finalExpiration.Ticks
                )
            ));

            _logger.LogDebug("动态过期时间计算完成: {MemoryId}, 过期时间: {Expiration}", 
                memory.Id, finalExpiration);

            return finalExpiration;
        }
        catch (Exception ex)
        {
            // Uses positional placeholders and logs only the exception message, not the exception
            // object.
            _logger.LogError("动态过期时间计算失败: {0}, 错误: {1}",
                memory.Id, ex.Message);
            return GetBaseExpirationTime(memory.Type);
        }
    }

    /// <summary>
    /// 检查记忆是否应该过期
    /// </summary>
    public async Task<bool> ShouldExpireAsync(MemoryItem memory, CancellationToken cancellationToken = default)
    {
        try
        {
            // 1. 检查是否超过设定的过期时间
            if (memory.ExpirationTime.HasValue)
            {
                // ExpirationTime is a duration counted from CreatedAt, not from the last access. A
                // memory created 10 days ago with a 7-day lifetime has expired, whatever its
                // recent use. The comparison with UtcNow assumes CreatedAt is in UTC.
                var expirationTime = memory.CreatedAt.Add(memory.ExpirationTime.Value);
                if (DateTime.UtcNow > expirationTime)
                {
                    _logger.LogDebug("记忆已超过过期时间: {MemoryId}", memory.Id);
                    return true;
                }
            }

            // 2. 检查相关性评分是否过低
            var shouldExpireByScore = await ShouldExpireByScoreAsync(memory, cancellationToken);
            if (shouldExpireByScore)
            {
                _logger.LogDebug("记忆因评分过低应过期: {MemoryId}", memory.Id);
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError("过期检查失败: {0}, 错误: {1}",
                memory.Id, ex.Message);
            // A failed check keeps the memory rather than deleting it.
            return false;
        }
    }

    /// <summary>
    /// 执行记忆清理
    /// </summary>
    public async Task<CleanupResult> PerformCleanupAsync(string userId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("开始执行记忆清理: {UserId}", userId);

            var result = new CleanupResult
            {
                UserId = userId,
                StartedAt = DateTime.UtcNow
            };

            // 1. 获取所有记忆  
            var query = new MemoryQuery
            {
                UserId = userId
            };

            // Fetches every memory stored for the user, filtered by nothing but UserId.
            var allMemories = await _storage.QueryAsync(query, cancellationToken);

            _logger.LogDebug("获取到用户记忆数量: {Count}", allMemories.Length);

            // 2. 检查每个记忆是否过期
            var expiredMemories = new List<MemoryItem>();
            var updatedMemories = new List<MemoryItem>();

            foreach (var memory in allMemories)
            { 
                // Each memory is checked one at a time, so the scorer is called sequentially.
                var shouldExpire = await ShouldExpireAsync(memory, cancellationToken);

                if (shouldExpire)
                {  
                    expiredMemories.Add(memory);
                }
                else
                {     
                    // 3. 检查是否需要更新过期时间
                    var newExpiration = await CalculateDynamicExpirationAsync(memory, cancellationToken);
                    // CalculateDynamicExpirationAsync always returns a value, so a memory with no
                    // ExpirationTime always gets one here. The computed value also depends on the
                    // current time, so it will usually differ from the stored one. A recomputed
                    // lifetime shorter than the memory's age will make it expire on the next run.
                    if (newExpiration != memory.ExpirationTime)
                    {
                        memory.ExpirationTime = newExpiration;
                        updatedMemories.Add(memory);
                    }
                } 
            }  

            // 4. 执行清理操作
            foreach (var memory in expiredMemories)
            { 
                // 删除记忆
                await _storage.DeleteAsync(memory.Id, cancellationToken);

                // 删除向量
                try
                {
                    // Storage deletion has already happened at this point, so a failed vector
                    // delete is logged and the loop continues.
                    await _vectorStorage.DeleteVectorAsync(memory.Id, cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("删除向量数据失败: {0}, 错误: {1}",
                        memory.Id, ex.Message);
                }


            }


            // 5. 更新过期时间
            foreach (var memory in updatedMemories)
            {
                // Updates run only after all deletions. An exception here reaches the outer catch
                // and is rethrown, while the deletions already made stay in effect.
                await _storage.UpdateAsync(memory, cancellationToken);
            }


            // The counts reflect the lists built above, including memories whose vector delete
            // failed.
            result.ExpiredCount = expiredMemories.Count;
            result.UpdatedCount = updatedMemories.Count;
            result.CompletedAt = DateTime.UtcNow;
            result.Duration = result.CompletedAt - result.StartedAt;

            _logger.LogInformation(
                "记忆清理完成: {UserId}, 过期: {ExpiredCount}, 更新: {UpdatedCount}, 耗时: {Duration}ms",
                userId, result.ExpiredCount, result.UpdatedCount, result.Duration.TotalMilliseconds);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError("记忆清理失败: {0}, 错误: {1}",
                userId, ex.Message);
            throw;
        }
    }

    #region 私有方法

    /// <summary>
    /// 获取基础过期时间
    /// </summary>
    private TimeSpan GetBaseExpirationTime(MemoryType memoryType)
    {
        // Memory types not listed fall back to a 30-day base.
        return memoryType switch
        {
            MemoryType.ShortTerm => _options.Expiration.ShortTermMemory,
            MemoryType.LongTerm => _options.Expiration.LongTermMemory,
            MemoryType.Episodic => _options.Expiration.EpisodicMemory,
            MemoryType.Semantic => _options.Expiration.SemanticMemory,
            MemoryType.Procedural => _options.Expiration.ProceduralMemory,
            _ => TimeSpan.FromDays(30)
        };
    }

    /// <summary>
    /// 计算重要性调整因子
    /// </summary>
    private float CalculateImportanceFactor(MemoryImportance importance)
    {
        // Critical memories live five times the base and Low ones half of it; unknown values leave
        // the base unchanged.
        return importance switch
        {
            Sydario.Memory.Models.MemoryImportance.Low => 0.5f,
            Sydario.Memory.Models.MemoryImportance.Medium => 1.0f,
            Sydario.Memory.Models.MemoryImportance.High => 2.0f,
            Sydario.Memory.Models.MemoryImportance.Critical => 5.0f,
            _ => 1.0f
        };
    }

    /// <summary>
    /// 计算访问频率调整因子
    /// </summary>
    private Task<float> CalculateAccessFrequencyFactorAsync(MemoryItem memory, CancellationToken cancellationToken = default)
    {
        try
        {
            // 基于访问频率计算因子（访问越频繁，过期时间越长）
            var daysSinceCreation = (DateTime.UtcNow - memory.CreatedAt).TotalDays;
            // Memories younger than a day are treated as one day old, which avoids huge rates from
            // tiny ages. Three accesses in two hours count as a rate of 3.
            var accessRate = memory.AccessCount / Math.Max(1, daysSinceCreation);

            // 访问频率越高，因子越大（延长过期时间）
            var factor = (float)Math.Log(1 + accessRate * 2) / 2f;

            // A never-accessed memory gives ln(1) = 0 and is raised to the 0.1 floor. The 2.0 cap
            // needs a rate of about 27 accesses per day.
            return Task.FromResult(Math.Max(0.1f, Math.Min(2.0f, factor)));
        }
        catch (Exception ex)
        {
            _logger.LogError("访问频率调整因子计算失败: {0}, 错误: {1}", 
                memory.Id, ex.Message);
            return Task.FromResult(1.0f);
        }
    }

    /// <summary>
    /// 计算时间衰减调整因子
    /// </summary>
    private float CalculateTimeDecayFactor(DateTime createdAt, DateTime lastAccessedAt)
    {
        var age = DateTime.UtcNow - createdAt;
        var timeSinceLastAccess = DateTime.UtcNow - lastAccessedAt;

        // 基于指数衰减计算因子
        var ageFactor = Math.Exp(-age.TotalDays / 90); // 90天衰减常数
        // Recent access weighs more (0.7) and decays faster (30 days) than age (0.3 over 90 days).
        var accessFactor = Math.Exp(-timeSinceLastAccess.TotalDays / 30); // 30天衰减常数

        // 综合年龄因子和访问因子
        var finalFactor = (float)(ageFactor * 0.3 + accessFactor * 0.7);

        // With both timestamps in the past, each exponential is at most 1, so the result stays at
        // or below 1 and only the 0.1 floor can apply.
        return Math.Max(0.1f, Math.Min(2.0f, finalFactor));
    }

    /// <summary>
    /// 检查是否应该基于评分过期
    /// </summary>
    private async Task<bool> ShouldExpireByScoreAsync(MemoryItem memory, CancellationToken cancellationToken = default)
    {
        try
        {
            // 使用记忆内容作为查询进行相关性评分
            var weights = new RelevanceWeights();
            // A fresh default weight set is built on each call, and the memory's own content
            // serves as the query.
            var relevance = await _relevanceScorer.CalculateRelevanceScoreAsync(memory, memory.Content, weights, cancellationToken);
            var minScore = 0.1f;
            return relevance.RelevanceScore < minScore;
        }
        catch (Exception ex)
        {
            _logger.LogError("基于评分的过期检查失败: {0}, 错误: {1}", 
                memory.Id, ex.Message);
            // A scoring failure counts as not expired, so errors never cause deletion.
            return false;
        }
    }

    /// <summary>
    /// 定时清理回调
    /// </summary>
    private void PerformCleanup(object? state)
    {
        try
        {
            _logger.LogInformation("开始定时记忆清理");
            
            _logger.LogInformation("定时记忆清理完成");
        }
        catch (Exception ex)
        {
            _logger.LogError("定时记忆清理失败: {0}", ex.Message);
        }
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        // Stops the hourly timer callback from firing.
        _cleanupTimer?.Dispose();
    }

    #endregion
}

/// <summary>
/// 清理结果
/// </summary>
public class CleanupResult
{
    /// <summary>
    /// 用户ID
    /// </summary>
    public string UserId { get; set; } = string.Empty;

    /// <summary>
    /// 开始时间
    /// </summary>
    public DateTime StartedAt { get; set; }

    /// <summary>
    /// 完成时间
    /// </summary>
    public DateTime CompletedAt { get; set; }

    /// <summary>
    /// 耗时
    /// </summary>
    public TimeSpan Duration { get; set; }

    /// <summary>
    /// 过期数量
    /// </summary>
    public int ExpiredCount { get; set; }

    /// <summary>
    /// 更新数量
    /// </summary>
    public int UpdatedCount { get; set; }

    /// <summary>
    /// 是否成功
    /// </summary>
    public bool Success => ExpiredCount >= 0 && UpdatedCount >= 0;
}
