/*
 * Picks a chat model for a request by filtering registered model capabilities against hard limits
 * and then scoring the models that remain. Route calls FindCandidates, which keeps Chat models
 * that meet the tag, reasoning, latency, cost and streaming limits, and RankCandidates then orders
 * them by a weighted score; the first becomes the decision and the rest are listed as
 * alternatives. When nothing passes, GetDefaultModel supplies a fallback name. AnalyzeContent can
 * build the request from raw text by estimating tokens, complexity, language and a capability tag,
 * so its output is meant to feed Route. All state lives in per-instance dictionaries filled by
 * RegisterModel and read on every routing call.
 */
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;
using System.Text.Json;
using SysLogger = Microsoft.Extensions.Logging.ILogger;

namespace Sydario.IntelligentRouting;

/// <summary>
/// 模型能力描述
/// </summary>
public class ModelCapability
{
    /// <summary>模型名称</summary>
    public required string Name { get; set; }

    /// <summary>模型类型 (Chat/Embedding/Rerank)</summary>
    public required ModelType Type { get; set; }

    /// <summary>支持的能力标签</summary>
    public string[] Tags { get; set; } = [];

    /// <summary>推理级别 (用于复杂度匹配)</summary>
    public ReasoningLevel ReasoningLevel { get; set; } = ReasoningLevel.Standard;

    /// <summary>平均响应时间 (毫秒)</summary>
    public long AverageLatencyMs { get; set; }

    /// <summary>每1000 token输入成本 (可选)</summary>
    public decimal? CostPerInputToken { get; set; }

    /// <summary>每1000 token输出成本 (可选)</summary>
    public decimal? CostPerOutputToken { get; set; }

    /// <summary>上下文窗口大小</summary>
    public int ContextWindowSize { get; set; }

    /// <summary>是否支持流式</summary>
    public bool SupportsStreaming { get; set; }

    /// <summary>是否支持音频输出</summary>
    public bool SupportsAudioOutput { get; set; }

    /// <summary>支持的音色列表</summary>
    public string[]? SupportedVoices { get; set; }

    /// <summary>检查是否支持特定能力</summary>
    public bool HasTag(string tag) => Tags.Contains(tag, StringComparer.OrdinalIgnoreCase);

    /// <summary>检查推理级别是否足够</summary>
    public bool MeetsReasoningRequirement(ReasoningLevel required) =>
        ReasoningLevel >= required;
}

/// <summary>
/// 路由请求
/// </summary>
public class RoutingRequest
{
    /// <summary>用户输入内容</summary>
    public required string Content { get; set; }

    /// <summary>请求的能力标签</summary>
    public string? RequiredCapability { get; set; }

    /// <summary>请求的推理级别</summary>
    public ReasoningLevel? RequiredReasoningLevel { get; set; }

    /// <summary>偏好的模型列表</summary>
    public string[]? PreferredModels { get; set; }

    /// <summary>最大响应时间限制 (毫秒)</summary>
    public int? MaxLatencyMs { get; set; }

    /// <summary>最大成本限制</summary>
    public decimal? MaxCost { get; set; }

    /// <summary>是否需要流式响应</summary>
    public bool RequiresStreaming { get; set; }

    /// <summary>是否需要音频输出</summary>
    public bool RequiresAudioOutput { get; set; }

    /// <summary>语言偏好</summary>
    public string? PreferredLanguage { get; set; }

    /// <summary>上下文长度估计</summary>
    public int? EstimatedContextLength { get; set; }
}

/// <summary>
/// 路由决策结果
/// </summary>
public class RoutingDecision
{
    /// <summary>选中的模型</summary>
    public required string SelectedModel { get; set; }

    /// <summary>路由类型</summary>
    public required RoutingType RoutingType { get; set; }

    /// <summary>决策理由</summary>
    public required string Reason { get; set; }

    /// <summary>是否为默认选择</summary>
    public bool IsDefaultChoice { get; set; }

    /// <summary>置信度 (0-1)</summary>
    public double Confidence { get; set; }

    /// <summary>选中的模型能力信息</summary>
    public ModelCapability? SelectedCapability { get; set; }

    /// <summary>备选模型列表</summary>
    public List<string> AlternativeModels { get; set; } = [];

    /// <summary>原始请求</summary>
    public RoutingRequest? OriginalRequest { get; set; }
}

/// <summary>
/// 模型类型
/// </summary>
public enum ModelType
{
    /// <summary>对话模型</summary>
    Chat,
    /// <summary>向量嵌入模型</summary>
    Embedding,
    /// <summary>重排序模型</summary>
    Rerank,
    /// <summary>用户训练模型</summary>
    UserTrained,
    /// <summary>Ollama 模型</summary>
    Ollama
}

/// <summary>
/// 推理级别
/// </summary>
public enum ReasoningLevel
{
    /// <summary>基础推理</summary>
    Basic = 0,
    /// <summary>标准推理</summary>
    Standard = 1,
    /// <summary>高级推理</summary>
    Advanced = 2,
    /// <summary>复杂推理</summary>
    Complex = 3
}

/// <summary>
/// 路由类型
/// </summary>
public enum RoutingType
{
    /// <summary>能力匹配</summary>
    CapabilityMatch,
    /// <summary>关键字匹配</summary>
    KeywordMatch,
    /// <summary>复杂度评估</summary>
    ComplexityAssessment,
    /// <summary>上下文评估</summary>
    ContextAssessment,
    /// <summary>默认模型</summary>
    DefaultModel,
    /// <summary>基于历史表现</summary>
    HistoryBased,
    /// <summary>基于嵌入向量</summary>
    EmbeddingBased,
    /// <summary>多模型融合</summary>
    MultiModalFusion
}

/// <summary>
/// 提供商健康状态
/// </summary>
public enum ProviderHealthStatus
{
    /// <summary>健康</summary>
    Healthy,
    /// <summary>降级</summary>
    Degraded,
    /// <summary>不健康</summary>
    Unhealthy
}

/// <summary>
/// 智能路由器
/// </summary>
public sealed class IntelligentRouter
{
    private readonly RouterConfig _config;
    private readonly ILogger<IntelligentRouter>? _logger;
    /// <summary>
    /// Keyed by ModelCapability.Name with the default case-sensitive comparer; registering the same
    /// name again replaces the earlier entry, and every routing call reads from here.
    /// </summary>
    private readonly Dictionary<string, ModelCapability> _modelCapabilities;
    /// <summary>
    /// Looked up by DetermineRequiredCapability with each extracted keyword; each function turns
    /// the keyword into a list of tags, and only the first tag is used.
    /// </summary>
    private readonly Dictionary<string, Func<string, List<string>>> _keywordMappings;
    private readonly Dictionary<string, double[]> _embeddingCache; // 缓存嵌入向量
    /// <summary>
    /// Set only through SetDefaultModel; while it is null, GetDefaultModel falls back to the
    /// registered models and then to the configuration.
    /// </summary>
    private string? _defaultModel;

    /// <summary>
    /// 初始化智能路由器
    /// </summary>
    public IntelligentRouter(RouterConfig config, ILogger<IntelligentRouter>? logger = null)
    {
        // A null config is replaced by defaults, so _config is never null and GetDefaultModel can
        // read DefaultChatModel without a check.
        _config = config ?? new RouterConfig();
        _logger = logger;
        _modelCapabilities = [];
        _keywordMappings = [];
        _embeddingCache = [];

        InitializeDefaultMappings();
    }

    /// <summary>
    /// 注册模型能力
    /// </summary>
    public void RegisterModel(ModelCapability capability)
    {
        ArgumentNullException.ThrowIfNull(capability);
        // Indexer assignment rather than Add, so a duplicate name overwrites the earlier
        // capability instead of throwing.
        _modelCapabilities[capability.Name] = capability;
        _logger?.LogDebug("Registered model capability: {ModelName} ({Type})", capability.Name, capability.Type);
    }

    /// <summary>
    /// 批量注册模型能力
    /// </summary>
    public void RegisterModels(IEnumerable<ModelCapability> capabilities)
    {
        // Registers in sequence order, so a later item with an already seen Name wins; a null item
        // throws partway through and leaves the earlier items registered.
        foreach (var capability in capabilities)
        {
            RegisterModel(capability);
        }
    }

    /// <summary>
    /// 执行路由决策
    /// </summary>
    public RoutingDecision Route(RoutingRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Candidates are the Chat models that satisfy every hard limit in the request.
        var candidates = FindCandidates(request);

        // The list is empty when no Chat model is registered or none meets the limits; the
        // fallback confidence is fixed at 0.5, and SelectedCapability is null if the default name
        // was never registered.
        if (candidates.Count == 0)
        {
            var defaultModel = GetDefaultModel();
            return new RoutingDecision
            {
                SelectedModel = defaultModel,
                RoutingType = RoutingType.DefaultModel,
                Reason = "No suitable candidates found, using default model",
                IsDefaultChoice = true,
                Confidence = 0.5,
                SelectedCapability = _modelCapabilities.GetValueOrDefault(defaultModel)
            };
        }

        // RankCandidates returns the same models reordered, so its count equals the candidate
        // count.
        var ranked = RankCandidates(candidates, request);

        if (ranked.Count == 0)
        {
            var defaultModel = GetDefaultModel();
            return new RoutingDecision
            {
                SelectedModel = defaultModel,
                RoutingType = RoutingType.DefaultModel,
                Reason = "No ranked candidates, using default model",
                IsDefaultChoice = true,
                Confidence = 0.5,
                SelectedCapability = _modelCapabilities.GetValueOrDefault(defaultModel)
            };
        }

        var selected = ranked[0];
        // Alternatives keep the ranked order, best first, and leave out the selected model.
        var alternatives = ranked.Skip(1).Select(x => x.Name).ToList();

        // RoutingType, Reason and Confidence are each derived separately from the selected model
        // and the request; Confidence also grows with ranked.Count, which the ranking score
        // ignores.
        return new RoutingDecision
        {
            SelectedModel = selected.Name,
            RoutingType = DetermineRoutingType(selected, request),
            Reason = GenerateDecisionReason(selected, request),
            IsDefaultChoice = false,
            Confidence = CalculateConfidence(selected, request, ranked.Count),
            SelectedCapability = selected,
            AlternativeModels = alternatives,
            OriginalRequest = request
        };
    }

    /// <summary>
    /// 快速路由 (使用最重要的判断依据)
    /// </summary>
    public RoutingDecision QuickRoute(string content)
    {
        // With only Content set, FindCandidates filters by model type alone and RankCandidates
        // gives every candidate the same 0.5, so the stable sort keeps the order and the first
        // Chat model in the dictionary's enumeration order is chosen.
        var request = new RoutingRequest { Content = content };
        return Route(request);
    }

    /// <summary>
    /// 分析输入并生成路由请求
    /// </summary>
    public RoutingRequest AnalyzeContent(string content)
    {
        // The request built here sets no latency, cost, streaming or preferred-model limits;
        // callers can add them before passing it to Route.
        ArgumentNullException.ThrowIfNull(content);

        var estimatedContextLength = EstimateContextLength(content);
        // The complexity score lies in 0..1 and is mapped to a level, and Route then excludes
        // every model whose ReasoningLevel is below that level.
        var complexityScore = AssessComplexity(content);
        var requiredLevel = DetermineRequiredReasoningLevel(complexityScore);
        var keywords = ExtractKeywords(content);

        // A non-null RequiredCapability becomes a hard filter in FindCandidates, so text that
        // matches the audio or sensitive-content patterns routes only to models carrying that tag
        // and otherwise falls back to the default model.
        return new RoutingRequest
        {
            Content = content,
            RequiredReasoningLevel = requiredLevel,
            EstimatedContextLength = estimatedContextLength,
            PreferredLanguage = DetectLanguage(content),
            RequiredCapability = DetermineRequiredCapability(content, keywords)
        };
    }

    /// <summary>
    /// 获取模型能力信息
    /// </summary>
    public ModelCapability? GetCapability(string modelName)
    {
        return _modelCapabilities.GetValueOrDefault(modelName);
    }

    /// <summary>
    /// 获取所有已注册的模型
    /// </summary>
    public IReadOnlyList<ModelCapability> GetRegisteredModels()
    {
        // Returns a snapshot list, so models registered afterwards do not appear in it.
        return _modelCapabilities.Values.ToList().AsReadOnly();
    }

    /// <summary>
    /// 设置默认模型
    /// </summary>
    public void SetDefaultModel(string modelName)
    {
        // The name is not checked against the registered models; Route still returns it, with a
        // null SelectedCapability when it is unknown.
        _defaultModel = modelName;
        _logger?.LogDebug("Default model set to: {ModelName}", modelName);
    }

    // 私有方法

    private void InitializeDefaultMappings()
    {
    }

    /// <summary>
    /// Every check is a rejection, so a model passes only if it clears all of them; request fields
    /// left null or false impose no limit.
    /// </summary>
    private List<ModelCapability> FindCandidates(RoutingRequest request)
    {
        return [.. _modelCapabilities.Values.Where(c =>
        {
            // 根据模型类型过滤
            if (c.Type != ModelType.Chat)
            {
                return false;
            }

            // 必需条件检查
            if (!string.IsNullOrEmpty(request.RequiredCapability) && !c.HasTag(request.RequiredCapability))
            {
                return false;
            }

            // Enum values run from Basic 0 to Complex 3, so a model passes when its level is equal
            // to or above the requested one.
            if (request.RequiredReasoningLevel.HasValue &&
                !c.MeetsReasoningRequirement(request.RequiredReasoningLevel.Value))
            {
                return false;
            }

            // Equality passes: a model averaging 2000 ms is kept under a 2000 ms limit.
            if (request.MaxLatencyMs.HasValue && c.AverageLatencyMs > request.MaxLatencyMs.Value)
            {
                return false;
            }

            if (request.MaxCost.HasValue)
            {
                // Without an estimated length, cost is computed for 1000 tokens, which equals the
                // model's per-1000 input price; a model with no price costs 0 and passes any
                // limit.
                var estimatedCost = EstimateCost(c, request.EstimatedContextLength ?? 1000);
                if (estimatedCost > (double)request.MaxCost.Value)
                {
                    return false;
                }
            }

            if (request.RequiresStreaming && !c.SupportsStreaming)
            {
                return false;
            }

            return true;
        })];
    }

    /// <summary>
    /// Scores are added onto a 0.5 base, and the whole sum is then multiplied by weight, so a
    /// preferred model's 1.5 factor also scales every other bonus. Example: 0.5 base plus an exact
    /// reasoning match of 0.15 plus the preference bonus of 0.3 is 0.95, and times 1.5 it becomes
    /// 1.425.
    /// </summary>
    private List<ModelCapability> RankCandidates(List<ModelCapability> candidates, RoutingRequest request)
    {
        var scored = candidates.Select(candidate =>
        {
            var score = 0.0;
            var weight = 1.0;

            // 基础分数
            score += 0.5;

            // 能力匹配加分
            if (!string.IsNullOrEmpty(request.RequiredCapability) && candidate.HasTag(request.RequiredCapability))
            {
                // Candidates already passed the same tag check in FindCandidates, so when a
                // capability is requested every candidate gets this 0.2 and the order does not
                // change.
                score += 0.2;
            }

            // 推理级别匹配加分
            if (request.RequiredReasoningLevel.HasValue)
            {
                // An exact level earns 0.15 and a higher level 0.05, which favours the lowest
                // sufficient level; lower levels never reach here because FindCandidates dropped
                // them.
                if (candidate.ReasoningLevel == request.RequiredReasoningLevel.Value)
                {
                    score += 0.15;
                }
                else if (candidate.MeetsReasoningRequirement(request.RequiredReasoningLevel.Value))
                {
                    score += 0.05;
                }
            }

            // 速度加分
            if (request.MaxLatencyMs.HasValue)
            {
                // Candidates are already within the limit, so the ratio lies in 0..1: 500 ms
                // against a 2000 ms limit gives 0.75 and adds 0.075.
                var speedRatio = 1.0 - ((double)candidate.AverageLatencyMs / request.MaxLatencyMs.Value);
                score += speedRatio * 0.1;
            }

            // 成本加分
            if (request.MaxCost.HasValue && request.MaxCost.Value != 0 && candidate.CostPerInputToken.HasValue)
            {
                // Divides the per-1000-token input price by the total MaxCost, not by the
                // estimated request cost; a ratio below zero is clamped so expensive models get no
                // penalty. A MaxCost of 0 skips this bonus.
                var costRatio = 1.0 - (double)(candidate.CostPerInputToken.Value / request.MaxCost.Value);
                score += Math.Max(0, costRatio) * 0.1;
            }

            // 首选模型加分
            if (request.PreferredModels?.Contains(candidate.Name) == true)
            {
                score += 0.3;
                weight *= 1.5;
            }

            // 上下文长度适配加分
            if (request.EstimatedContextLength.HasValue)
            {
                // Fitness is 0.5, 0.8 or 1.0, so this adds at most 0.1.
                score += CalculateContextFitness(candidate, request.EstimatedContextLength.Value) * 0.1;
            }

            // OrderByDescending is a stable sort, so candidates with equal scores keep their
            // original order.
            return new { Model = candidate, Score = score * weight };
        }).OrderByDescending(x => x.Score);

        return scored.Select(x => x.Model).ToList();
    }

    /// <summary>
    /// Example: a price of 0.002 per 1000 tokens and 1500 tokens gives 0.002 * 1500 / 1000 = 0.003;
    /// the arithmetic stays in decimal until the final cast to double.
    /// </summary>
    private double EstimateCost(ModelCapability model, int contextLength)
    {
        if (!model.CostPerInputToken.HasValue)
        {
            return 0;
        }

        // 简单估算：输入 + 输出假设1:1
        return (double)(model.CostPerInputToken.Value * contextLength / 1000);
    }

    /// <summary>
    /// For a window of 8000: 6000 tokens give 1.0, 12000 give 0.8 because they are within twice the
    /// window, and 20000 give 0.5; an unset window of 0 also yields 0.5.
    /// </summary>
    private double CalculateContextFitness(ModelCapability model, int requiredContext)
    {
        if (model.ContextWindowSize == 0)
        {
            return 0.5; // 未知，给中等分数
        }

        if (requiredContext <= model.ContextWindowSize)
        {
            return 1.0; // 完美适配
        }

        if (requiredContext <= model.ContextWindowSize * 2)
        {
            return 0.8; // 可接受
        }

        return 0.5; // 需要更大上下文
    }

    /// <summary>
    /// Resolution order is the name from SetDefaultModel, then the first Chat model in dictionary
    /// order, then RouterConfig.DefaultChatModel, then a hard-coded model name, so the result is
    /// never null.
    /// </summary>
    private string GetDefaultModel()
    {
        return _defaultModel
            ?? _modelCapabilities.Values.FirstOrDefault(c => c.Type == ModelType.Chat)?.Name
            ?? _config.DefaultChatModel
            ?? "qwen3:0.6b";
    }

    /// <summary>
    /// The first matching condition wins. Example: a request for Basic that is routed to an
    /// Advanced model reports ComplexityAssessment even when a capability was also requested.
    /// </summary>
    private RoutingType DetermineRoutingType(ModelCapability candidate, RoutingRequest request)
    {
        if (request.RequiredReasoningLevel.HasValue &&
            candidate.ReasoningLevel != request.RequiredReasoningLevel.Value)
        {
            return RoutingType.ComplexityAssessment;
        }

        if (!string.IsNullOrEmpty(request.RequiredCapability))
        {
            return RoutingType.CapabilityMatch;
        }

        // A null EstimatedContextLength makes this lifted comparison false.
        if (request.EstimatedContextLength > 4000)
        {
            return RoutingType.ContextAssessment;
        }

        if (request.PreferredModels?.Contains(candidate.Name) == true)
        {
            return RoutingType.HistoryBased;
        }

        return RoutingType.DefaultModel;
    }

    /// <summary>
    /// Builds a comma-joined list of Chinese reason phrases; when none of the conditions hold, it
    /// returns the fixed default-choice phrase.
    /// </summary>
    private string GenerateDecisionReason(ModelCapability selected, RoutingRequest request)
    {
        var reasons = new List<string>();

        if (!string.IsNullOrEmpty(request.RequiredCapability) && selected.HasTag(request.RequiredCapability))
        {
            reasons.Add($"支持所需能力: {request.RequiredCapability}");
        }

        // Added whenever a level was requested, whether the model matches it exactly or exceeds
        // it.
        if (request.RequiredReasoningLevel.HasValue)
        {
            reasons.Add($"推理级别匹配: {selected.ReasoningLevel}");
        }

        if (selected.SupportsStreaming && request.RequiresStreaming)
        {
            reasons.Add("支持流式响应");
        }

        // A comparison with a null MaxLatencyMs is false, so this reason appears only when a limit
        // was set and the model is strictly under it.
        if (selected.AverageLatencyMs < request.MaxLatencyMs)
        {
            reasons.Add($"响应时间满足要求 ({selected.AverageLatencyMs}ms)");
        }

        return reasons.Count > 0 ? string.Join(", ", reasons) : "默认选择";
    }

    /// <summary>
    /// Example: two candidates give 0.5 + 0.2 = 0.7, and an exact level match adds 0.15 for 0.85;
    /// three or more candidates plus both bonuses sum to 1.15, which is clamped to 1.0.
    /// </summary>
    private double CalculateConfidence(ModelCapability selected, RoutingRequest request, int candidateCount)
    {
        var confidence = 0.5 + (Math.Min(candidateCount, 3) / 10.0);

        if (!string.IsNullOrEmpty(request.RequiredCapability) && selected.HasTag(request.RequiredCapability))
        {
            confidence += 0.2;
        }

        if (request.RequiredReasoningLevel.HasValue &&
            selected.ReasoningLevel == request.RequiredReasoningLevel.Value)
        {
            confidence += 0.15;
        }

        return Math.Min(confidence, 1.0);
    }

    private int EstimateContextLength(string content)
    {
        // 粗略估算：中文约2字符/token，英文约4字符/token
        var chineseCount = content.Count(c => c >= 0x4E00 && c <= 0x9FFF);
        var totalCount = content.Length;

        // Integer division truncates each part. Example: 10 ideographs and 40 other characters
        // give 5 + 10 + 200 = 215, and empty text gives 200.
        return (chineseCount / 2) + ((totalCount - chineseCount) / 4) + 200; // +200 作为缓冲
    }

    /// <summary>
    /// Three additive parts, clamped to 1.0: length adds up to 0.3 at 1000 characters, each listed
    /// keyword present anywhere adds 0.1, and any code or math symbol adds 0.2. Example: 500
    /// characters containing 为什么 and an equals sign score 0.15 + 0.1 + 0.2 = 0.45.
    /// </summary>
    private double AssessComplexity(string content)
    {
        var score = 0.0;

        // 长度因素
        score += Math.Min(content.Length / 1000.0, 1.0) * 0.3;

        // 复杂问题关键词
        var complexKeywords = new[] { "计算", "分析", "比较", "推理", "证明", "解释", "为什么", "如何", "步骤" };
        foreach (var keyword in complexKeywords)
        {
            // A keyword counts once however often it appears, and overlapping keywords each count.
            if (content.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            {
                score += 0.1;
            }
        }

        // 代码或数学符号
        if (RegexHelper.CodeOrMathSymbolRegex().IsMatch(content))
        {
            score += 0.2;
        }

        return Math.Min(score, 1.0);
    }

    /// <summary>
    /// 0.8 and above gives Advanced, 0.6 up to 0.8 gives Standard, and everything lower gives
    /// Basic; the 0.4 arm yields the same value as the discard arm, and no score maps to Complex.
    /// </summary>
    private static ReasoningLevel DetermineRequiredReasoningLevel(double complexityScore)
    {
        return complexityScore switch
        {
            >= 0.8 => ReasoningLevel.Advanced,
            >= 0.6 => ReasoningLevel.Standard,
            >= 0.4 => ReasoningLevel.Basic,
            _ => ReasoningLevel.Basic
        };
    }

    /// <summary>
    /// Returns zh when CJK ideographs make up more than 10% of all characters: 3 of 20 is above 2,
    /// so zh; empty text compares 0 &gt; 0 and gives en.
    /// </summary>
    private static string DetectLanguage(string content)
    {
        var chineseCount = content.Count(c => c >= 0x4E00 && c <= 0x9FFF);
        var totalCount = content.Length;

        return (chineseCount > totalCount * 0.1) ? "zh" : "en";
    }

    /// <summary>
    /// Checks run in order and the first hit returns: a keyword mapping, then the audio pattern,
    /// then the sensitive-content pattern, so text matching both patterns gets audio. A matched
    /// mapping whose function yields an empty list returns null without trying the patterns.
    /// </summary>
    private string? DetermineRequiredCapability(string content, List<string> keywords)
    {
        foreach (var keyword in keywords)
        {
            if (_keywordMappings.TryGetValue(keyword, out var capabilities))
            {
                return capabilities(keyword).FirstOrDefault();
            }
        }

        // 默认能力推断
        if (RegexHelper.AudioOutputAutoTriggerRegex().IsMatch(content))
        {
            return "audio";
        }

        if (RegexHelper.SensitiveContentAutoTriggerRegex().IsMatch(content))
        {
            return "reasoning-extended";
        }

        return null;
    }

    /// <summary>
    /// CJK ideographs, punctuation and whitespace all act as separators, so only non-CJK runs such
    /// as Latin words or digits survive; pieces of zero or one character are dropped and at most
    /// five are kept. Example: 请解释 Hello, World! gives hello and world.
    /// </summary>
    private static List<string> ExtractKeywords(string content)
    {
        return [.. RegexHelper.ChinesePunctuationRegex().Split(content.ToLowerInvariant())
            .Where(w => w.Length > 1)
            .Take(5)];
    }
}

/// <summary>
/// 智能路由器配置
/// </summary>
public class RouterConfig
{
    /// <summary>默认对话模型</summary>
    public string? DefaultChatModel { get; set; }

    /// <summary>最大缓存条目数</summary>
    public int MaxCacheSize { get; set; } = 100;

    /// <summary>是否启用日志记录</summary>
    public bool EnableLogging { get; set; } = true;
}
