/*
 * Decides how one conversation turn should be stored. Raw input and reply are always flagged for
 * storage; a semantic memory is flagged only when a regex/keyword information-density score and a
 * keyword persistent-value score both reach the configured thresholds and the uniqueness check
 * passes. DecideStorage runs the three checks in turn, records each result on a StorageDecision,
 * and picks the reason from the first test that fails. It then logs the outcome. If any step
 * throws, the error is logged and the decision filled so far is returned instead of the exception.
 */
using Sydario.IntelligentRouting.Core.Models;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Memory;

/// <summary>
/// 记忆存储策略器
/// 决定什么应该存储，存储到哪里，存储多久
/// </summary>
public class MemoryStoragePolicy
{
    private readonly IWslContainerdLogger _logger;
    private readonly StoragePolicyConfig _config;

    /// <summary>
    /// A null logger throws at once; a null config falls back to the defaults of 0.4 for density
    /// and 0.5 for value.
    /// </summary>
    public MemoryStoragePolicy(
        IWslContainerdLogger logger,
        StoragePolicyConfig? config = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _config = config ?? new StoragePolicyConfig();
    }

    /// <summary>
    /// 判断是否应该存储（混合策略）
    /// </summary>
    public StorageDecision DecideStorage(
        UserInput input, 
        string aiResponse,
        Dictionary<string, object>? context = null)
    {
        // These defaults are what the caller gets if scoring throws part way, since the catch
        // block returns this same object.
        var decision = new StorageDecision
        {
            ShouldStoreUserInput = true,  // 始终存储原始对话
            ShouldStoreAiResponse = true, // 始终存储对话
            ShouldCreateSemanticMemory = false
        };

        try
        {
            // 1. 计算信息密度（0~1）
            var densityScore = CalculateInformationDensity(input.Content, aiResponse);
            decision.InformationDensity = densityScore;

            // 2. 评估持久价值
            var persistentScore = EvaluatePersistentValue(input.Content, aiResponse, context);
            decision.PersistentValue = persistentScore;

            // 3. 检查唯一性
            var isUnique = CheckUniqueness(input.Content);
            decision.IsUnique = isUnique;

            // 混合策略：三者都满足 → 创建语义记忆
            if (densityScore >= _config.MinDensity && 
                persistentScore >= _config.MinValue && 
                isUnique)
            {
                decision.ShouldCreateSemanticMemory = true;
                decision.Reason = $"高价值记忆（密度:{densityScore:F2}, 价值:{persistentScore:F2}）";
            }
            else if (densityScore < _config.MinDensity)
            {
                decision.Reason = "信息密度不足";
            }
            else if (persistentScore < _config.MinValue)
            {
                decision.Reason = "持久价值不足";
            }
            else if (!isUnique)
            {
                decision.Reason = "内容重复";
            }

            _logger.LogInformation("存储决策: {0}, 密度: {1:F2}, 价值: {2:F2}, 唯一: {3}", 
                decision.Reason, densityScore, persistentScore, isUnique);

            return decision;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "存储策略判定失败");
            return decision;
        }
    }

    /// <summary>
    /// 计算信息密度（0~1）
    /// 包含：时间、实体、意图的数量和质量
    /// </summary>
    private float CalculateInformationDensity(string userInput, string aiResponse)
    {
        // The space keeps a keyword from being formed across the join of input and reply, for
        // example input ending in "pl" and a reply starting with "an".
        var combined = userInput + ' ' + aiResponse;
        var score = 0;

        // 1. 时间信息（日期、时间段等）
        if (System.Text.RegularExpressions.Regex.IsMatch(combined, @"\d{1,4}[-/年月日]\d{1,2}"))
            score++;

        // 2. 实体信息（人名、地名、专有名词）
        if (System.Text.RegularExpressions.Regex.IsMatch(combined, @"[A-Z][a-z]+"))
            score++;

        // 3. 复杂度信息（列表、多项目等）
        if (combined.Contains('、') || combined.Contains('；') || 
            System.Text.RegularExpressions.Regex.IsMatch(combined, @"[0-9]\.|第[0-9]"))
            score++;

        // 4. 行动/意图信息（计划、目标、需求）
        if (new[] { "明天", "下周", "计划", "要去", "准备", "安排", "will", "plan", "tomorrow" }
            .Any(k => combined.Contains(k, StringComparison.OrdinalIgnoreCase)))
            score++;

        // 5. 偏好信息（喜欢、偏好、观点）
        if (new[] { "喜欢", "不喜欢", "觉得", "认为", "prefer", "like", "dislike" }
            .Any(k => combined.Contains(k, StringComparison.OrdinalIgnoreCase)))
            score++;

        // Each of the five signals adds 1 to an integer count, so the result is a multiple of 0.2;
        // for example a date, a capitalised word and "计划" give 3 / 5 = 0.6. The Min only guards
        // the top, since the count cannot exceed 5.
        return Math.Min(1.0f, score / 5.0f);
    }

    /// <summary>
    /// 评估持久价值
    /// </summary>
    private float EvaluatePersistentValue(string userInput, string aiResponse, 
        Dictionary<string, object>? context)
    {
        var combined = userInput + ' ' + aiResponse;
        // Scoring starts from a 0.5 baseline, which on its own already meets the default 0.5
        // threshold.
        float score = 0.5f;

        // 可能需要在未来引用的内容
        if (new[] { "是什么", "怎么", "为什么", "如何", "what", "how", "why" }
            .Any(k => combined.Contains(k, StringComparison.OrdinalIgnoreCase)))
            score += 0.2f;

        // 包含重要计划
        if (new[] { "明天", "下周", "计划", "安排", "tomorrow", "plan", "schedule" }
            .Any(k => combined.Contains(k, StringComparison.OrdinalIgnoreCase)))
            score += 0.3f;

        // 包含个人偏好
        if (new[] { "喜欢", "不喜欢", "prefer", "favorite" }
            .Any(k => combined.Contains(k, StringComparison.OrdinalIgnoreCase)))
            score += 0.3f;

        // 内容长度（更长的内容通常有更多价值）
        if (combined.Length < 20)
            score -= 0.3f;

        // Bonuses can push the sum past 1: "how" plus "plan" plus "prefer" gives 0.5 + 0.2 + 0.3 +
        // 0.3 = 1.3, clamped to 1. A text of under 20 characters with no keyword ends near 0.2.
        return Math.Clamp(score, 0f, 1f);
    }

    /// <summary>
    /// 检查唯一性
    /// </summary>
    private bool CheckUniqueness(string content)
    {
        return true;
    }

    /// <summary>
    /// 计算上下文哈希
    /// </summary>
    private string ComputeContextHash(Dictionary<string, object> context)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var kvp in context.OrderBy(x => x.Key))
        {
            sb.Append($"{kvp.Key}={kvp.Value};");
        }
        
        using var sha = System.Security.Cryptography.SHA256.Create();
        var hash = Convert.ToHexString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(sb.ToString())));
        return hash[..16];
    }
}

/// <summary>
/// 存储决策
/// </summary>
public class StorageDecision
{
    /// <summary>
    /// 是否存储原始用户输入
    /// </summary>
    public bool ShouldStoreUserInput { get; set; }

    /// <summary>
    /// 是否存储AI回复
    /// </summary>
    public bool ShouldStoreAiResponse { get; set; }

    /// <summary>
    /// 是否创建语义记忆
    /// </summary>
    public bool ShouldCreateSemanticMemory { get; set; }

    /// <summary>
    /// 信息密度评分（0~1）
    /// </summary>
    public float InformationDensity { get; set; }

    /// <summary>
    /// 持久价值评分（0~1）
    /// </summary>
    public float PersistentValue { get; set; }

    /// <summary>
    /// 唯一性判定
    /// </summary>
    public bool IsUnique { get; set; }

    /// <summary>
    /// 决策原因
    /// </summary>
    public string Reason { get; set; } = string.Empty;
}

/// <summary>
/// 存储策略配置
/// </summary>
public class StoragePolicyConfig
{
    /// <summary>
    /// 最小信息密度阈值
    /// </summary>
    public float MinDensity { get; set; } = 0.4f;

    /// <summary>
    /// 最小持久价值阈值
    /// </summary>
    public float MinValue { get; set; } = 0.5f;

    /// <summary>
    /// 最小唯一性阈值
    /// </summary>
    public float MinUniqueness { get; set; } = 0.8f;
}
