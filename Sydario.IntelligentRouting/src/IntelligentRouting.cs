/*
 * Routes requests to chat models under a chosen strategy, using keyword rules, cached decisions,
 * usage counts and per-provider health. Route first looks up an IMemoryCache entry keyed by the
 * request fields and the strategy. On a miss, FindCandidates applies the hard limits,
 * RankCandidates scores the models that remain by strategy plus rule, preference and context
 * bonuses, and the decision is cached and counted in _routingStats. LoadBalanced reads those
 * counts back, so earlier decisions shape later ones. RecordRoutingResult attaches measured
 * performance to a stored history record and refreshes that provider's health.
 */
using Sydario.ModelManagement;
using Sydario.ModelTraining;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Caching.Memory;
using SysLogger = Microsoft.Extensions.Logging.ILogger;

namespace Sydario.IntelligentRouting;

/// <summary>
/// 路由规则
/// </summary>
public class RoutingRule
{
    /// <summary>规则名称</summary>
    public required string RuleName { get; set; }

    /// <summary>规则类型</summary>
    public required RoutingRuleType RuleType { get; set; }

    /// <summary>关键词模式</summary>
    public required string[] Keywords { get; set; }

    /// <summary>目标模型</summary>
    public required string TargetModel { get; set; }

    /// <summary>优先级 (越高越优先)</summary>
    public int Priority { get; set; } = 50;

    /// <summary>置信度 (0-1)</summary>
    public double Confidence { get; set; } = 0.8;

    /// <summary>是否启用</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>描述</summary>
    public string? Description { get; set; }
}

/// <summary>
/// 路由规则类型
/// </summary>
public enum RoutingRuleType
{
    /// <summary>编程相关</summary>
    Programming,
    /// <summary>写作相关</summary>
    WritingConcision,
    /// <summary>创意创作</summary>
    Creative,
    /// <summary>数据分析</summary>
    DataAnalysis,
    /// <summary>逻辑推理</summary>
    LogicalReasoning,
    /// <summary>数学计算</summary>
    MathCalculation,
    /// <summary>科学探讨</summary>
    ScientificDiscussion,
    ComprehensiveScience,
    /// <summary>商务沟通</summary>
    BusinessCommunication,
    /// <summary>科学技术</summary>
    ScienceAndTechnology,
    /// <summary>娱乐</summary>
    Entertainment,
    /// <summary>部分兼容</summary>
    PartiallyCompatible
}

/// <summary>
/// 路由记录
/// </summary>
public class RoutingHistory
{
    /// <summary>记录标识</summary>
    public required string RecordId { get; set; }

    /// <summary>请求内容</summary>
    public required string RequestContent { get; set; }

    /// <summary>选择的模型</summary>
    public required string SelectedModel { get; set; }

    /// <summary>路由类型</summary>
    public required RoutingType RoutingType { get; set; }

    /// <summary>选择原因</summary>
    public required string Reason { get; set; }

    /// <summary>置信度</summary>
    public double Confidence { get; set; }

    /// <summary>实际性能</summary>
    public RoutingPerformance? ActualPerformance { get; set; }

    /// <summary>成功的指标</summary>
    public bool WasSuccessful { get; set; }

    /// <summary>处理时间(毫秒)</summary>
    public long ProcessingTimeMs { get; set; }

    /// <summary>实际分数</summary>
    public double? QualityScore { get; set; }

    /// <summary>创建时间</summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>提供者名称</summary>
    public string? ProviderName { get; set; }
}

/// <summary>
/// 路由性能数据
/// </summary>
public class RoutingPerformance
{
    /// <summary>响应时间(毫秒)</summary>
    public long ResponseTimeMs { get; set; }

    /// <summary>首字节时间(毫秒)</summary>
    public long TimeToFirstTokenMs { get; set; }

    /// <summary>Token计数</summary>
    public int TokenCount { get; set; }

    /// <summary>是否成功</summary>
    public bool Success { get; set; }

    /// <summary>是否超时</summary>
    public bool Timeout { get; set; }

    /// <summary>错误消息</summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// 提供商健康状态
/// </summary>
public class ProviderHealth
{
    /// <summary>提供者名称</summary>
    public required string ProviderName { get; set; }

    /// <summary>健康状态</summary>
    public ProviderHealthStatus Status { get; set; }

    /// <summary>最后检查时间</summary>
    public DateTimeOffset? LastCheckTime { get; set; }

    /// <summary>连续失败次数</summary>
    public int ConsecutiveFailures { get; set; }

    /// <summary>成功率</summary>
    public double SuccessRate { get; set; }

    /// <summary>平均响应时间(毫秒)</summary>
    public double AverageResponseTimeMs { get; set; }

    /// <summary>最后成功时间</summary>
    public DateTimeOffset? LastSuccessTime { get; set; }
}

/// <summary>
/// 路由策略
/// </summary>
public enum RoutingStrategy
{
    /// <summary>优先选择最快响应</summary>
    Fastest,
    /// <summary>优先选择最高质量</summary>
    Quality,
    /// <summary>优先选择最低成本</summary>
    Cost,
    /// <summary>平衡多个因素</summary>
    Balanced,
    /// <summary>优先负载均衡</summary>
    LoadBalanced,
    /// <summary>根据用户历史偏好</summary>
    UserPreference,
    /// <summary>使用嵌入向量相似度</summary>
    Semantic
}

/// <summary>
/// 智能路由决策引擎
/// </summary>
public sealed class IntelligentRoutingEngine
{
    private readonly RoutingConfig _config;
    private readonly ILogger<IntelligentRoutingEngine>? _logger;
    /// <summary>
    /// When created here, the cache is bounded by RoutingConfig.MaxCacheSize; every entry is set
    /// with Size = 1, so the limit counts decisions.
    /// </summary>
    private readonly IMemoryCache _cache;
    private readonly Dictionary<string, ModelCapability> _modelCapabilities;
    /// <summary>
    /// Kept sorted by Priority, highest first, after every AddRule; RankCandidates uses the first
    /// enabled rule that matches.
    /// </summary>
    private readonly List<RoutingRule> _rules;
    /// <summary>
    /// Keyed by provider name; UpdateProviderHealth creates entries on first report and nothing
    /// here removes them.
    /// </summary>
    private readonly Dictionary<string, ProviderHealth> _providerHealth;
    /// <summary>
    /// Searched by RecordId in RecordRoutingResult and counted per provider to compute success
    /// rates.
    /// </summary>
    private readonly List<RoutingHistory> _routingHistory;
    private readonly Dictionary<string, double[]> _embeddingCache;
    /// <summary>
    /// Counts the non-cached, non-default decisions for each selected model name; cache hits and
    /// default decisions do not increment it.
    /// </summary>
    private readonly Dictionary<string, int> _routingStats;
    private string? _defaultModel;
    private string? _defaultProvider;

    /// <summary>
    /// 初始化路由引擎
    /// </summary>
    public IntelligentRoutingEngine(
        RoutingConfig? config = null,
        ILogger<IntelligentRoutingEngine>? logger = null,
        IMemoryCache? cache = null)
    {
        _config = config ?? new RoutingConfig();
        _logger = logger;
        // An injected cache is used as it is; a cache built here caps entries at MaxCacheSize,
        // which works because each Set in Route supplies Size = 1.
        _cache = cache ?? new MemoryCache(new MemoryCacheOptions { SizeLimit = _config.MaxCacheSize });
        _modelCapabilities = new Dictionary<string, ModelCapability>();
        _rules = new List<RoutingRule>();
        _providerHealth = new Dictionary<string, ProviderHealth>();
        _routingHistory = new List<RoutingHistory>();
        _embeddingCache = new Dictionary<string, double[]>();
        _routingStats = new Dictionary<string, int>();

        // These rules go through AddRule and are kept in priority order; RankCandidates favours
        // the target model of the first enabled rule whose keyword the request contains.
        InitializeDefaultRules();
    }

    /// <summary>
    /// 注册模型能力
    /// </summary>
    public void RegisterModel(ModelCapability capability)
    {
        ArgumentNullException.ThrowIfNull(capability);
        _modelCapabilities[capability.Name] = capability;
        _logger?.LogDebug("Registered model capability: {ModelName} ({Type}) on {Provider}",
            capability.Name, capability.Type, capability.Tags.FirstOrDefault());
    }

    /// <summary>
    /// 批量注册模型能力
    /// </summary>
    public void RegisterModels(IEnumerable<ModelCapability> capabilities)
    {
        foreach (var capability in capabilities)
        {
            RegisterModel(capability);
        }
    }

    /// <summary>
    /// 添加路由规则
    /// </summary>
    public void AddRule(RoutingRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        _rules.Add(rule);
        // List.Sort is not stable, so rules with equal Priority, such as the two defaults at 70,
        // have no guaranteed order between them; sorting again on every add keeps the list ordered
        // for RankCandidates.
        _rules.Sort((x, y) => y.Priority.CompareTo(x.Priority));
        _logger?.LogDebug("Added routing rule: {RuleName} (Priority: {Priority})", rule.RuleName, rule.Priority);
    }

    /// <summary>
    /// 批量添加路由规则
    /// </summary>
    public void AddRules(IEnumerable<RoutingRule> rules)
    {
        foreach (var rule in rules)
        {
            AddRule(rule);
        }
    }

    /// <summary>
    /// 执行智能路由决策
    /// </summary>
    public RoutingDecision Route(RoutingRequest request, RoutingStrategy strategy = RoutingStrategy.Balanced)
    {
        ArgumentNullException.ThrowIfNull(request);

        // 检查缓存
        var cacheKey = $"{GenerateCacheKey(request)}_{strategy}";
        // The key covers content, capability, reasoning level, limits, preferred models,
        // streaming and the strategy, so a hit returns a decision made under the same settings.
        if (_cache.TryGetValue<RoutingDecision>(cacheKey, out var cachedDecision))
        {
            _logger?.LogDebug("Cache hit for request: {ContentPreview}", TruncateForLog(request.Content, 30));
            // A hit returns the same RoutingDecision object that was stored, so a caller that
            // modifies it changes what later hits see; routing stats are not updated on a hit.
            return cachedDecision!;
        }

        // 查找候选模型
        var candidates = FindCandidates(request);

        // The default decision is cached like any other, so a model registered afterwards is not
        // considered for this key until the entry expires after CacheExpirationMinutes.
        if (candidates.Count == 0)
        {
            var defaultDecision = GetDefaultDecision(request);
            defaultDecision.RoutingType = RoutingType.DefaultModel;
            defaultDecision.IsDefaultChoice = true;
            _cache.Set(cacheKey, defaultDecision, new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(_config.CacheExpirationMinutes),
                Size = 1
            });
            return defaultDecision;
        }

        // 根据策略排序
        var ranked = RankCandidates(candidates, request, strategy);

        // ranked has the same count as candidates, which is non-zero here, so First cannot throw.
        var selected = ranked.First();
        // At most MaxAlternatives runners-up are kept, best first.
        var decision = new RoutingDecision
        {
            SelectedModel = selected.Name,
            RoutingType = DetermineRoutingType(selected, request),
            Reason = GenerateDecisionReason(selected, request, strategy),
            IsDefaultChoice = false,
            Confidence = CalculateConfidence(selected, request, strategy, ranked.Count),
            SelectedCapability = selected,
            AlternativeModels = [.. ranked.Skip(1).Select(x => x.Name).Take(_config.MaxAlternatives)],
            OriginalRequest = request
        };

        // 更新统计
        UpdateRoutingStats(selected.Name, request.RequiredCapability);

        // 缓存决策
        _cache.Set(cacheKey, decision, new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(_config.CacheExpirationMinutes),
            Size = 1
        });

        _logger?.LogDebug("Routed to {SelectedModel}: {Reason} (Confidence: {Confidence:F2})",
            selected.Name, decision.Reason, decision.Confidence);

        return decision;
    }

    /// <summary>
    /// 快速路由 (使用最简配置)
    /// </summary>
    public RoutingDecision QuickRoute(string content)
    {
        // FindCandidates then filters on model type alone, so every registered Chat model
        // competes, and the one with the lowest AverageLatencyMs wins unless a keyword rule adds
        // its confidence to another model.
        var request = new RoutingRequest { Content = content };
        // Fastest ranks mainly by AverageLatencyMs. A request built only from content leaves
        // RequiredCapability and RequiredReasoningLevel null, so all content-only requests with
        // the same content and strategy share one cache key.
        return Route(request, RoutingStrategy.Fastest);
    }

    /// <summary>
    /// 记录路由结果
    /// </summary>
    public void RecordRoutingResult(string recordId, RoutingPerformance performance)
    {
        // Linear search; an unknown recordId leaves everything unchanged and no provider health is
        // touched.
        var history = _routingHistory.FirstOrDefault(h => h.RecordId == recordId);
        if (history != null)
        {
            history.ActualPerformance = performance;
            // WasSuccessful is set before UpdateProviderHealth runs, so the success rate computed
            // there already counts this result.
            history.WasSuccessful = performance.Success;
            history.ProcessingTimeMs = performance.ResponseTimeMs;

            // 更新提供商健康状态
            UpdateProviderHealth(history.ProviderName ?? "unknown", performance);
        }
    }

    /// <summary>
    /// 获取路由统计
    /// </summary>
    public Dictionary<string, int> GetRoutingStats() => new(_routingStats);

    /// <summary>
    /// 获取提供商健康状态
    /// </summary>
    public ProviderHealth? GetProviderHealth(string providerName) =>
        _providerHealth.GetValueOrDefault(providerName);

    /// <summary>
    /// 获取所有健康提供商
    /// </summary>
    public IReadOnlyList<ProviderHealth> GetAllProviderHealth() =>
        _providerHealth.Values.ToList().AsReadOnly();

    /// <summary>
    /// 设置默认模型和提供商
    /// </summary>
    public void SetDefaultModel(string modelName, string? providerName = null)
    {
        // GetDefaultDecision reads the model name; until it is set, the default decision names a
        // hard-coded model.
        _defaultModel = modelName;
        _defaultProvider = providerName;
    }

    /// <summary>
    /// 获取所有已注册的模型
    /// </summary>
    public IReadOnlyList<ModelCapability> GetRegisteredModels() =>
        _modelCapabilities.Values.ToList().AsReadOnly();

    // 私有方法

    private void InitializeDefaultRules()
    {
        // 编程相关规则
        AddRule(new RoutingRule
        {
            RuleName = "ProgrammingRule",
            RuleType = RoutingRuleType.Programming,
            Keywords = [
                "编程", "代码", "function", "class", "编译", "语法",
                "Python", "C#", "Java", "JavaScript", "TypeScript",
                "debug", "bug", "错误", "代码审查", "重构",
                "programming", "code", "coding", "debug", "function", "class", "compile"
            ],
            TargetModel = "CodeLlama",
            Priority = 90,
            Confidence = 0.9,
            Description = "编程开发相关请求"
        });

        // 写作相关规则
        AddRule(new RoutingRule
        {
            RuleName = "WritingRule",
            RuleType = RoutingRuleType.WritingConcision,
            Keywords = [
                "写作", "文章", "文案", "邮件", "报告", "总结",
                "润色", "修改", "编辑", "翻译", "摘要", "段落",
                "标题", "正文", "落款", "开头", "结尾",
                "writing", "article", "essay", "email", "report", "summarize",
                "polish", "edit", "translate", "abstract", "paragraph"
            ],
            TargetModel = "Mistral",
            Priority = 75,
            Confidence = 0.85,
            Description = "写作和文案相关请求"
        });

        // 创意创作规则
        AddRule(new RoutingRule
        {
            RuleName = "CreativeRule",
            RuleType = RoutingRuleType.Creative,
            Keywords = [
                "创意", "故事", "小说", "诗歌", "剧本", "广告",
                "创意写作", "故事情节", "角色设定", "世界观",
                "creative", "story", "novel", "poem", "script", "advertisement",
                "creative writing", "plot", "character", "worldbuilding"
            ],
            TargetModel = "Llama",
            Priority = 70,
            Confidence = 0.85,
            Description = "创意写作和叙事相关请求"
        });

        // 逻辑推理规则
        AddRule(new RoutingRule
        {
            RuleName = "LogicalReasoningRule",
            RuleType = RoutingRuleType.LogicalReasoning,
            Keywords = [
                "推理", "分析", "判断", "证明", "论证", "逻辑",
                "因果关系", "步骤", "解释", "为什么", "为什么",
                "如何", "怎么", "原因", "结论",
                "reasoning", "analyze", "judge", "prove", "argument", "logic",
                "causality", "step", "explain", "why", "how"
            ],
            TargetModel = "Qwen",
            Priority = 80,
            Confidence = 0.85,
            Description = "逻辑推理和分析请求"
        });

        // 数学计算规则
        AddRule(new RoutingRule
        {
            RuleName = "MathCalculationRule",
            RuleType = RoutingRuleType.MathCalculation,
            Keywords = [
                "计算", "数学", "公式", "方程", "积分", "微分",
                "矩阵", "统计", "概率", "求和", "求解", "算式",
                "math", "calculate", "formula", "equation", "integration", "matrix",
                "statistics", "probability", "solve"
            ],
            TargetModel = "Qwen",
            Priority = 85,
            Confidence = 0.9,
            Description = "数学计算相关请求"
        });

        // 科学探讨规则
        AddRule(new RoutingRule
        {
            RuleName = "ScienceKnowledgeRule",
            RuleType = RoutingRuleType.ScienceAndTechnology,
            Keywords = [
                "科学", "物理", "化学", "生物", "地理", "历史",
                "科研", "实验", "理论", "科学原理",
                "science", "physics", "chemistry", "biology", "geography", "history"
            ],
            TargetModel = "Qwen",
            Priority = 70,
            Confidence = 0.8,
            Description = "科学知识相关请求"
        });
    }

    /// <summary>
    /// Applies the same rejection checks as IntelligentRouter.FindCandidates plus audio output;
    /// every null or false request field imposes no limit.
    /// </summary>
    private List<ModelCapability> FindCandidates(RoutingRequest request)
    {
        return _modelCapabilities.Values.Where(c =>
        {
            // 类型过滤
            if (c.Type != ModelType.Chat)
            {
                return false;
            }

            // 能力要求
            if (!string.IsNullOrEmpty(request.RequiredCapability) &&
                !c.HasTag(request.RequiredCapability))
            {
                return false;
            }

            // 推理级别要求
            if (request.RequiredReasoningLevel.HasValue &&
                !c.MeetsReasoningRequirement(request.RequiredReasoningLevel.Value))
            {
                return false;
            }

            // 延迟限制
            if (request.MaxLatencyMs.HasValue && c.AverageLatencyMs > request.MaxLatencyMs.Value)
            {
                return false;
            }

            // 成本限制
            if (request.MaxCost.HasValue)
            {
                // A missing length estimate means 1000 tokens, so the estimate equals the per-1000
                // input price, and an unpriced model estimates 0 and passes any MaxCost.
                var estimatedCost = EstimateCost(c, request.EstimatedContextLength ?? 1000);
                if (estimatedCost > (double)request.MaxCost.Value)
                {
                    return false;
                }
            }

            // 流式支持
            if (request.RequiresStreaming && !c.SupportsStreaming)
            {
                return false;
            }

            // 音频输出支持
            if (request.RequiresAudioOutput && !c.SupportsAudioOutput)
            {
                return false;
            }

            return true;
        }).ToList();
    }

    /// <summary>
    /// The strategy sets the base score, then the keyword-rule bonus, the preferred-model bonus
    /// and the context fit are applied for every strategy. A strategy with no case here, such as
    /// Semantic, starts from 0.
    /// </summary>
    private List<ModelCapability> RankCandidates(List<ModelCapability> candidates, RoutingRequest request, RoutingStrategy strategy)
    {
        // Picks one rule per request: _rules is in descending Priority, and the first enabled rule
        // whose target model is among the candidates and one of whose keywords occurs in Content
        // as a case-insensitive substring wins. Example: 请计算这个积分 matches the math rule at 85
        // through 计算, while the programming rule at 90 has no matching keyword. A rule whose
        // target is not a candidate is passed over.
        var rule = _rules.FirstOrDefault(r => r.IsEnabled && candidates.Any(c => c.Name == r.TargetModel)
            && r.Keywords.Any(k => request.Content.Contains(k, StringComparison.OrdinalIgnoreCase)));
        var scored = candidates.Select(candidate =>
        {
            var score = 0.0;
            var weight = 1.0;

            // Most strategy cases assign their base with =, while Balanced and UserPreference add
            // to 0. Worked bases: Fastest with 6000 ms gives 1 - 6000/30000 = 0.8 and goes
            // negative above 30000 ms; Quality with Advanced gives 2/3; Cost with a price of 0.02
            // gives 0.8, and an unpriced model counts as 0.01 and gets 0.9; LoadBalanced with 3
            // prior selections gives 1/4.
            switch (strategy)
            {
                case RoutingStrategy.Fastest:
                    // 速度优先
                    score = 1.0 - ((double)candidate.AverageLatencyMs / 30000); // 假设30秒是上限
                    break;

                case RoutingStrategy.Quality:
                    // 质量优先
                    score = (int)candidate.ReasoningLevel / 3.0;
                    break;

                case RoutingStrategy.Cost:
                    // 成本优先
                    var inputCost = candidate.CostPerInputToken ?? 0.01m;
                    score = 1.0 - (double)(inputCost / 0.1m); // 假设0.1为单位成本上限
                    break;

                // Balanced ranges from 0.3 to 0.6: a 0.3 base, 0.2 for an exact reasoning level
                // and 0.1 when streaming is both requested and supported.
                case RoutingStrategy.Balanced:
                    // 平衡
                    score += 0.3; // 能力匹配基础分
                    if (request.RequiredReasoningLevel.HasValue &&
                        candidate.ReasoningLevel == request.RequiredReasoningLevel.Value)
                        score += 0.2;
                    if (candidate.SupportsStreaming && request.RequiresStreaming)
                        score += 0.1;
                    break;

                case RoutingStrategy.LoadBalanced:
                    // 负载均衡 (根据使用频率)
                    var usage = _routingStats.GetValueOrDefault(candidate.Name, 0);
                    // Usage counts come from earlier non-cached decisions, so a model chosen often
                    // sinks and a model never chosen scores 1.0.
                    score = 1.0 / (usage + 1);
                    break;

                case RoutingStrategy.UserPreference:
                    // 用户偏好 (首选模型加分)
                    if (request.PreferredModels?.Contains(candidate.Name) == true)
                        score += 0.4;
                    break;
            }

            // 关键词规则加分
            if (rule?.TargetModel == candidate.Name)
            {
                // A rule's confidence of 0.8 to 0.9 is larger than the whole Balanced base range
                // of 0.3 to 0.6, so under Balanced it outweighs differences in reasoning match and
                // streaming.
                score += rule.Confidence;
            }

            // 首选模型加分
            if (request.PreferredModels?.Contains(candidate.Name) == true)
            {
                score += 0.15;
                // Weight multiplies the full score, including any rule bonus: Balanced 0.3 plus a
                // rule's 0.85 plus 0.15 is 1.3, and times 1.3 it becomes 1.69.
                weight *= 1.3;
            }

            // 上下文适配加分
            if (request.EstimatedContextLength.HasValue)
            {
                // Adds 0.05, 0.08 or 0.1, depending on how well the context fits.
                score += CalculateContextFitness(candidate, request.EstimatedContextLength.Value) * 0.1;
            }

            return new { Model = candidate, Score = score * weight };
        })
        .OrderByDescending(x => x.Score)
        .ToList();

        // OrderByDescending is stable, so ties keep the dictionary's enumeration order.
        return scored.Select(x => x.Model).ToList();
    }

    private double EstimateCost(ModelCapability model, int contextLength)
    {
        if (!model.CostPerInputToken.HasValue)
            return 0;

        // Decimal arithmetic: a price of 0.01 and 2000 tokens give 0.01 * 2000 / 1000 = 0.02.
        return (double)(model.CostPerInputToken.Value * contextLength / 1000);
    }

    /// <summary>
    /// Uses the same bands as IntelligentRouter: 1.0 within the window, 0.8 up to twice the window,
    /// and 0.5 beyond that or with an unset window.
    /// </summary>
    private double CalculateContextFitness(ModelCapability model, int requiredContext)
    {
        if (model.ContextWindowSize == 0)
            return 0.5;

        if (requiredContext <= model.ContextWindowSize)
            return 1.0;

        if (requiredContext <= model.ContextWindowSize * 2)
            return 0.8;

        return 0.5;
    }

    private RoutingDecision GetDefaultDecision(RoutingRequest request)
    {
        // Falls back to a hard-coded model name; SelectedCapability below is null when that name
        // was never registered.
        var defaultModel = _defaultModel ?? "Qwen";

        return new RoutingDecision
        {
            SelectedModel = defaultModel,
            RoutingType = RoutingType.DefaultModel,
            Reason = "No suitable candidates found, using default model",
            IsDefaultChoice = true,
            Confidence = 0.5,
            SelectedCapability = _modelCapabilities.GetValueOrDefault(defaultModel),
            AlternativeModels = [],
            OriginalRequest = request
        };
    }

    /// <summary>
    /// The first matching condition wins, in the same order as
    /// IntelligentRouter.DetermineRoutingType; a null EstimatedContextLength fails the &gt; 4000
    /// test.
    /// </summary>
    private RoutingType DetermineRoutingType(ModelCapability candidate, RoutingRequest request)
    {
        if (request.RequiredReasoningLevel.HasValue &&
            candidate.ReasoningLevel != request.RequiredReasoningLevel.Value)
            return RoutingType.ComplexityAssessment;

        if (!string.IsNullOrEmpty(request.RequiredCapability))
            return RoutingType.CapabilityMatch;

        if (request.EstimatedContextLength > 4000)
            return RoutingType.ContextAssessment;

        if (request.PreferredModels?.Contains(candidate.Name) == true)
            return RoutingType.HistoryBased;

        return RoutingType.DefaultModel;
    }

    /// <summary>
    /// Strategy phrases are added only for Fastest and Quality; other strategies get only the
    /// request-based phrases or the fixed default phrase.
    /// </summary>
    private string GenerateDecisionReason(ModelCapability selected, RoutingRequest request, RoutingStrategy strategy)
    {
        var reasons = new List<string>();

        if (!string.IsNullOrEmpty(request.RequiredCapability) && selected.HasTag(request.RequiredCapability))
            reasons.Add($"支持所需能力: {request.RequiredCapability}");

        if (request.RequiredReasoningLevel.HasValue)
            reasons.Add($"推理级别匹配: {selected.ReasoningLevel}");

        if (request.RequiresStreaming && selected.SupportsStreaming)
            reasons.Add("支持流式响应");

        if (strategy == RoutingStrategy.Fastest)
            reasons.Add($"优先最快响应 ({selected.AverageLatencyMs}ms)");

        if (strategy == RoutingStrategy.Quality)
            reasons.Add($"优先最高质量 (Level: {selected.ReasoningLevel})");

        return reasons.Count > 0 ? string.Join(", ", reasons) : "默认选择";
    }

    private double CalculateConfidence(ModelCapability selected, RoutingRequest request, RoutingStrategy strategy, int candidateCount)
    {
        // Example: two candidates give 0.5 + 2/20 = 0.6; five or more cap the count part at 0.25.
        var confidence = 0.5 + (Math.Min(candidateCount, 5) / 20.0);

        if (!string.IsNullOrEmpty(request.RequiredCapability) && selected.HasTag(request.RequiredCapability))
            confidence += 0.15;

        if (request.RequiredReasoningLevel.HasValue &&
            selected.ReasoningLevel == request.RequiredReasoningLevel.Value)
            confidence += 0.1;

        // The strategy factors apply after the bonuses: 0.85 becomes 0.8075 under Fastest and
        // 0.8925 under Quality; under Quality, any sum above about 0.952 reaches the 1.0 clamp.
        if (strategy == RoutingStrategy.Fastest)
            confidence *= 0.95; // 速度优先时降低置信度

        if (strategy == RoutingStrategy.Quality)
            confidence *= 1.05; // 质量优先时提高置信度

        return Math.Min(confidence, 1.0);
    }

    private void UpdateRoutingStats(string modelName, string? capability)
    {
        // TryGetValue leaves count at 0 for a model not seen before, so its first selection stores
        // 1.
        _routingStats.TryGetValue(modelName, out var count);
        _routingStats[modelName] = count + 1;
    }

    private void UpdateProviderHealth(string providerName, RoutingPerformance performance)
    {
        // A provider's entry is created on its first report and starts Healthy, the enum's zero
        // value, with no failures.
        if (!_providerHealth.TryGetValue(providerName, out var health))
        {
            health = new ProviderHealth { ProviderName = providerName };
            _providerHealth[providerName] = health;
        }

        health.LastCheckTime = DateTimeOffset.UtcNow;

        // A success resets the failure streak and updates the average, while a failure only
        // extends the streak, so AverageResponseTimeMs reflects successful calls alone.
        if (performance.Success)
        {
            health.ConsecutiveFailures = 0;
            health.LastSuccessTime = DateTimeOffset.UtcNow;
            UpdateAverageResponseTime(health, performance.ResponseTimeMs);
        }
        else
        {
            health.ConsecutiveFailures++;
        }

        // 计算成功率
        var totalRequests = _routingHistory.Count(h => h.ProviderName == providerName);
        // Recomputed from every history record for this provider on each call rather than
        // accumulated; with no matching records, the rate is 0.
        var successCount = _routingHistory.Count(h => h.ProviderName == providerName && h.WasSuccessful);
        health.SuccessRate = totalRequests > 0 ? (double)successCount / totalRequests : 0;

        // 确定健康状态
        health.Status = DetermineHealthStatus(health);
    }

    private void UpdateAverageResponseTime(ProviderHealth health, long newTime)
    {
        var oldAvg = health.AverageResponseTimeMs;
        var count = _rules.Count; // 使用一个大致的计数器
        health.AverageResponseTimeMs = ((oldAvg * (count - 1)) + newTime) / count;
    }

    /// <summary>
    /// Checks run from worst to best: five straight failures give Unhealthy; otherwise a success
    /// rate under 0.8 or two straight failures give Degraded. Example: three failures in a row give
    /// Degraded, and so does a 75% rate with no current streak.
    /// </summary>
    private ProviderHealthStatus DetermineHealthStatus(ProviderHealth health)
    {
        if (health.ConsecutiveFailures >= 5)
        {
            return ProviderHealthStatus.Unhealthy;
        }

        if (health.SuccessRate < 0.8 || health.ConsecutiveFailures >= 2)
        {
            return ProviderHealthStatus.Degraded;
        }

        return ProviderHealthStatus.Healthy;
    }

    private string GenerateCacheKey(RoutingRequest request)
    {
        // string.GetHashCode is randomized per process in .NET, so keys match only within one
        // process, which is the lifetime of an in-memory cache. Nulls interpolate as empty text,
        // and preferred models are joined in the order given, so the same list in another order
        // makes a different key.
        return $"route_{request.Content.GetHashCode()}_{request.RequiredCapability}_{request.RequiredReasoningLevel}_{request.MaxLatencyMs}_{request.MaxCost}_{request.RequiresStreaming}_{request.RequiresAudioOutput}_{request.EstimatedContextLength}_{(request.PreferredModels is null ? "" : string.Join(",", request.PreferredModels))}";
    }

    private string TruncateForLog(string content, int maxLength)
    {
        // Example: with maxLength 30, a 40-character text logs its first 30 characters plus three
        // dots; shorter text is logged unchanged.
        return content.Length > maxLength ? content[..maxLength] + "..." : content;
    }
}
