namespace Sydario.IntelligentRouting.Core.Models;

/// <summary>
/// 路由结果
/// </summary>
public class RoutingResult
{
    /// <summary>
    /// 路由决策
    /// </summary>
    public RoutingDecision Decision { get; set; } = new();
    
    /// <summary>
    /// 检索到的相关记忆
    /// </summary>
    public object? RetrievedMemories { get; set; }
    
    /// <summary>
    /// 必需的工具调用
    /// </summary>
    public ToolCall[] RequiredTools { get; set; } = Array.Empty<ToolCall>();
    
    /// <summary>
    /// 增强后的提示
    /// </summary>
    public string EnhancedPrompt { get; set; } = string.Empty;
    
    /// <summary>
    /// 推荐的模型标签
    /// </summary>
    public string RecommendedModelTag { get; set; } = string.Empty;
    
    /// <summary>
    /// 响应内容（向后兼容字段）
    /// </summary>
    [Obsolete("新架构下由App层生成最终响应，此字段仅用于兼容")]
    public string Response { get; set; } = string.Empty;
    
    /// <summary>
    /// 置信度
    /// </summary>
    public ConfidenceLevel Confidence { get; set; } = ConfidenceLevel.Medium;
    
    /// <summary>
    /// 会话ID
    /// </summary>
    public string SessionId { get; set; } = string.Empty;
    
    /// <summary>
    /// 处理时间
    /// </summary>
    public TimeSpan ProcessingTime { get; set; }
    
    /// <summary>
    /// 是否成功
    /// </summary>
    public bool IsSuccess { get; set; } = true;
    
    /// <summary>
    /// 错误信息（如果失败）
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// 脑内理解过程 JSON（<c>brain_info</c>，与推送 <c>brain_properties</c> 对齐的机读备份）
    /// </summary>
    public string? RoutingDecisionJson { get; set; }

    /// <summary>图像生成工具产物的绝对路径集合（OpenAI Images + 本地 image-gen）。</summary>
    public List<string> GeneratedImagePaths { get; set; } = new();

    /// <summary>值线（可审计）：decider | reflex | onnx_classifier | stabilizer</summary>
    public string? Source { get; set; }

    /// <summary>本轮脑内思考轮次（1=首次判定，req_033）</summary>
    public int ThinkingRounds { get; set; } = 1;

    /// <summary>思考/高不确定时是否反问用户（脑内思考，req_033）</summary>
    public bool RequiresUserInput { get; set; }

    /// <summary>决策分层：heuristic | reflex | onnx_intent | reflex_label | ollama_l3 | fallback（req_034）</summary>
    public string? DecisionTier { get; set; }

    /// <summary>路由策略版本（req_034）</summary>
    public string? StrategyVersion { get; set; }

    /// <summary>时间类问句数据来源：os_clock | stabilizer | llm_hallucination_suppressed（commit 0041）</summary>
    public string? TimeSource { get; set; }

    /// <summary>013-001 意图对齐：Triage 能力口径（internal / external_static / external_realtime）。</summary>
    public string? CapabilityClass { get; set; }

    /// <summary>013-001 意图对齐：Tool 口径下绑定的动作（如 find_system_time）。</summary>
    public string? BoundAction { get; set; }

    /// <summary>013-001 意图对齐：工具缺失/失败时的结构化拒答。</summary>
    public bool CapabilityRefuse { get; set; }

    /// <summary>013-001 意图对齐：事实锁——禁止 LLM 改写拒答或臆造动作。</summary>
    public bool FactLock { get; set; }

    /// <summary>原身份改名提议（App 侧解析 pending 写 SOUL）。</summary>
    public Profile.IdentityRenameProposal? IdentityRenameProposal { get; set; }

    /// <summary>016-001：本轮行为轨迹（趋同 vs 反例）。</summary>
    public Behavior.BehaviorTrajectory? BehaviorTrajectory { get; set; }

    /// <summary>016-004：本轮用户意图账本 id（跨端可追溯）。</summary>
    public string? IntentId { get; set; }
}
