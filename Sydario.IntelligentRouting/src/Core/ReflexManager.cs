/*
 * Tries to answer a user turn straight from that user's best active reflex model, and returns null
 * whenever the turn should fall through to full routing. TryReflexResponseAsync runs the safety
 * gate and optionally builds a conditioned input. It then checks an in-memory cache keyed by user,
 * session and an input digest, picks the highest-accuracy active reflex model and confirms it is
 * available. Finally it infers and caches only results at or above 0.7 confidence. Cache entries
 * are dropped per user when a training-completed notification fires and by age through
 * ClearExpiredCache; GetCacheStats summarises them.
 */
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using Sydario.ModelTraining.API;
using Sydario.IntelligentRouting.Reflex;
using Sydario.IntelligentRouting.Core.Models;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Core;

/// <summary>
/// 反射管理器 - 处理条件反射模型的推断 (Habit / 来源)
/// </summary>
#pragma warning disable CS0618 // ModelId/ModelPath 兼容赋值
public class ReflexManager
{
    private readonly IWslContainerdLogger _logger;
    private readonly IModelInferenceService _modelInferenceService;
    private readonly IModelTrainingService _modelTrainingService;
    private readonly IReflexConditionedInputFactory? _conditionedInputFactory;
    /// <summary>
    /// Entries are removed only through ClearUserCache and ClearExpiredCache. Each entry's
    /// Timestamp drives age-based clearing.
    /// </summary>
    private readonly Dictionary<string, ReflexResponse> _responseCache = new();
    
    public ReflexManager(
        IWslContainerdLogger logger,
        IModelInferenceService modelInferenceService,
        IModelTrainingService modelTrainingService,
        ITrainingLifecycleNotifier? lifecycleNotifier = null,
        IReflexConditionedInputFactory? conditionedInputFactory = null)
    {
        _logger = logger;
        _modelInferenceService = modelInferenceService;
        _modelTrainingService = modelTrainingService;
        _conditionedInputFactory = conditionedInputFactory;

        // A newly trained model for a user drops that user's cached answers, so the previous
        // model's outputs are not replayed.
        if (lifecycleNotifier != null)
        {
            lifecycleNotifier.TrainingCompleted += (_, model) => ClearUserCache(model.UserId);
        }
    }
    
    /// <summary>
    /// 尝试使用条件反射模型生成响应（值线：Habit / 来源）
    /// </summary>
    public async Task<ReflexResponse?> TryReflexResponseAsync(UserInput input, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("尝试条件反射响应 - 用户: {UserId}, 会话: {SessionId}",
                input.UserId, input.SessionId);

            // ⛔ 实时外部数据类输入必须先经完整路由（KB/工具/CLI），禁止反射直出臆测
            var skipReason = ReflexSafetyGate.GetSkipReason(input.Content);
            // The gate runs before the cache lookup and before any model call, so a gated input
            // reaches neither.
            if (skipReason != null)
            {
                _logger.LogInformation("⛔ ReflexManager 跳过反射（安全闸门={Reason}）", skipReason);
                return null;
            }

            var inferInput = input.Content ?? string.Empty;
            // Without a factory, or when building fails, the raw content is inferred alone.
            // Otherwise the factory's text feeds both the cache key and the model input.
            if (_conditionedInputFactory != null)
            {
                try
                {
                    inferInput = await _conditionedInputFactory.BuildInferInputAsync(input, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug("条件化反射 Input 构建失败，使用单句: {Error}", ex.Message);
                    inferInput = input.Content ?? string.Empty;
                }
            }

            // The key depends on inferInput, so the same sentence with a different conditioned
            // context gets a separate cache entry.
            var cacheKey = GenerateCacheKey(input.UserId, input.SessionId, inferInput);

            // 检查缓存
            if (_responseCache.TryGetValue(cacheKey, out var cachedResponse))
            {
                _logger.LogDebug("使用缓存的反射响应");
                return cachedResponse;
            }

            // 获取用户的反射模型
            var userModels = await _modelTrainingService.ListUserModelsAsync(input.UserId);
            // Ties in Accuracy keep the order returned by ListUserModelsAsync, because
            // OrderByDescending is stable.
            var reflexModel = userModels
                .Where(m => m.IsReflexModel && m.IsActive)
                .OrderByDescending(m => m.Accuracy)
                .FirstOrDefault();
                
            if (reflexModel == null)
            {
                _logger.LogDebug("用户没有可用的反射模型");
                return null;
            }

            // 检查模型是否可用
            var isAvailable = await _modelInferenceService.IsModelAvailableAsync(reflexModel.Id);
            if (!isAvailable)
            {
                _logger.LogWarning("反射模型不可用: {0}", reflexModel.Id);
                return null;
            }

            // 执行推断 (Habit - 反射)
            var request = new InferenceRequest
            {
                ModelId = reflexModel.Id,
                Input = inferInput,
                Context = new Dictionary<string, object>
                {
                    ["user_id"] = input.UserId,
                    ["session_id"] = input.SessionId,
                    ["input_type"] = input.Type.ToString(),
                    ["priority"] = input.Priority.ToString(),
                    ["timestamp"] = input.Timestamp.ToString("O"),
                    ["raw_user_content"] = input.Content ?? string.Empty,
                    ["conditioned_input"] = true
                }
            };
            
            // A result at exactly 0.7 is accepted and cached. A result at 0.69 is logged and
            // returns null without caching, so an identical later turn runs inference again.
            var result = await _modelInferenceService.InferAsync(request);
            
            // 评估响应质量
            if (result.Confidence >= 0.7f) // 反射响应置信度阈值
            {
                // Timestamp is taken at cache time rather than from the input, so
                // ClearExpiredCache measures age from this inference.
                var response = new ReflexResponse
                {
                    ModelName = reflexModel.ModelName,
                    Response = result.Output,
                    Confidence = result.Confidence,
                    ResponseTime = result.ProcessingTime,
                    ModelId = reflexModel.Id,
                    ModelFilePath = reflexModel.ModelFilePath,
                    UserId = input.UserId,
                    SessionId = input.SessionId,
                    Timestamp = DateTime.UtcNow
                };
                
                // 缓存响应
                _responseCache[cacheKey] = response;

                _logger.LogInformation(
                    "Habit/反射推断成功 - 模型: {ModelName}, 置信度: {Confidence}, 响应时间: {ResponseTime}ms, inputLen={InputLen}",
                    reflexModel.ModelName, result.Confidence, result.ProcessingTime.TotalMilliseconds,
                    inferInput.Length);

                return response;
            }
            
            _logger.LogDebug("反射模型置信度不足: {Confidence}", result.Confidence);
            return null;
        }
        catch (Exception ex)
        {
            // Any exception from model listing, the availability check or inference is logged and
            // becomes null, so callers treat a failure the same as a miss.
            _logger.LogWarning("条件反射响应失败: {0}", ex.Message);
            return null;
        }
    }
    
    /// <summary>
    /// 清除用户的反射缓存
    /// </summary>
    public void ClearUserCache(string userId)
    {
        // Matches the prefix written by GenerateCacheKey. For userId "u1" that prefix is
        // "user_u1_session_".
        var keysToRemove = _responseCache.Keys
            .Where(key => key.StartsWith($"user_{userId}_session_", StringComparison.Ordinal))
            .ToList();
            
        foreach (var key in keysToRemove)
        {
            _responseCache.Remove(key);
        }
        
        _logger.LogDebug("清除用户反射缓存: {UserId}, 清除数量: {Count}", userId, keysToRemove.Count);
    }
    
    /// <summary>
    /// 清除过期的反射缓存
    /// </summary>
    public void ClearExpiredCache(TimeSpan maxAge)
    {
        // With a maxAge of 10 minutes, every entry stamped more than 10 minutes before now is
        // removed. A zero maxAge removes every entry older than this instant.
        var cutoffTime = DateTime.UtcNow - maxAge;
        var keysToRemove = _responseCache
            .Where(kvp => kvp.Value.Timestamp < cutoffTime)
            .Select(kvp => kvp.Key)
            .ToList();
            
        foreach (var key in keysToRemove)
        {
            _responseCache.Remove(key);
        }
        
        if (keysToRemove.Count > 0)
        {
            _logger.LogDebug("清除过期反射缓存: {Count}", keysToRemove.Count);
        }
    }
    
    /// <summary>
    /// 获取缓存统计信息
    /// </summary>
    public ReflexCacheStats GetCacheStats()
    {
        // The averages are guarded by a zero-count check because Average throws on an empty
        // sequence.
        return new ReflexCacheStats
        {
            TotalCachedResponses = _responseCache.Count,
            UserCount = _responseCache.Values.Select(r => r.UserId).Distinct().Count(),
            AverageConfidence = _responseCache.Count == 0 ? 0f : _responseCache.Values.Average(r => r.Confidence),
            AverageResponseTime = _responseCache.Count == 0
                ? TimeSpan.Zero
                : TimeSpan.FromMilliseconds(_responseCache.Values.Average(r => r.ResponseTime.TotalMilliseconds))
        };
    }
    
    private static string GenerateCacheKey(string userId, string sessionId, string inferInput)
    {
        // inferInput 可为 conditioned 多行文本，直接拼进 key 会导致键爆炸；用短摘要定制。
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(inferInput ?? string.Empty))).Substring(0, 16);
        return $"user_{userId}_session_{sessionId}_in_{digest}";
    }
}

/// <summary>
/// Holds the cache size, the number of distinct users, and the mean confidence and mean response
/// time, as produced by GetCacheStats.
/// </summary>
public class ReflexCacheStats
{
    public int TotalCachedResponses { get; set; }
    public int UserCount { get; set; }
    public float AverageConfidence { get; set; }
    public TimeSpan AverageResponseTime { get; set; }
}
#pragma warning restore CS0618
