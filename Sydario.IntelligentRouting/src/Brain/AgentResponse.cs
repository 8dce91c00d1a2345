namespace Sydario.IntelligentRouting.Brain;

/// <summary>
/// Agent响应
/// </summary>
public class AgentResponse
{
    /// <summary>
    /// 响应内容
    /// </summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// 响应来源
    /// </summary>
    public string Source { get; set; } = string.Empty;

    /// <summary>
    /// 穿行轮数
    /// </summary>
    public int ThinkingRounds { get; set; }

    /// <summary>
    /// 置信度
    /// </summary>
    public double Confidence { get; set; }

    /// <summary>
    /// 穿行历史
    /// </summary>
    public List<ThinkingRound> ThinkingTrace { get; set; } = new();

    /// <summary>
    /// 是否需要主动反问用户
    /// </summary>
    public bool RequiresUserInput { get; set; }

    /// <summary>
    /// 路由决策的完整 JSON（交互式传输编排用）
    /// </summary>
    public string? RoutingDecisionJson { get; set; }

    /// <summary>
    /// v2.1 决策档位：Normal / Conservative / EscalatedForced。
    /// </summary>
    public string? DecisionTier { get; set; }

    /// <summary>
    /// 数字生命决策栈快照版本。
    /// </summary>
    public string? StrategyVersion { get; set; }

    /// <summary>
    /// 本轮时间真值来源（SystemClock / AuthoritativeEntity）。
    /// </summary>
    public string? TimeSource { get; set; }

    /// <summary>
    /// 本轮使用的执行模型来源（有些路径可为空）。
    /// </summary>
    public string? ModelSource { get; set; }

    /// <summary>
    /// 时间/动态/变化的激进封锁：只能 Normal 或 EscalatedForced，不触发 CoVe/RAG 增强。
    /// </summary>
    public bool FactLock { get; set; }

    /// <summary>
    /// L2 工具规划阶段识别的意图域（CapabilityClassIds）。
    /// </summary>
    public string? CapabilityClass { get; set; }

    /// <summary>
    /// L2 识别的能力类别对应动作（如 schedule_query / learn_query）。
    /// </summary>
    public string? BoundAction { get; set; }

    /// <summary>
    /// C3 校验判定不可履行：已绑定能力无成功回执——不伪称已达成，写真实原因。
    /// </summary>
    public bool CapabilityRefuse { get; set; }

    /// <summary>
    /// 时间维度语义相位（Declared / DeclaredRange）；用于响应头与 behavior_trajectory 的 temporal_* 概貌。
    /// </summary>
    public string? TemporalPhase { get; set; }

    /// <summary>
    /// 时间相位解析的起始边界（ISO 文本）；Declared 相位常与 TemporalRangeEnd 同值。
    /// </summary>
    public string? TemporalRangeStart { get; set; }

    /// <summary>
    /// 时间相位解析的结束边界（ISO 文本）；区间类相位为右端点。
    /// </summary>
    public string? TemporalRangeEnd { get; set; }

    /// <summary>
    /// L3 召回结果 Source（混合检索/语义补盲）；诊断与落库刻面。
    /// </summary>
    public string? RecallSource { get; set; }

    /// <summary>
    /// L3 召回结果被 token 预算截断。
    /// </summary>
    public bool RecallTruncated { get; set; }

    /// <summary>
    /// chat：会话摘要 L3 主路召回是否命中（取自 ThinkingContext.DigestHit）。
    /// </summary>
    public bool DigestHit { get; set; }

    /// <summary>
    /// L2 识别出的身份重命名申请。
    /// </summary>
    public Profile.IdentityRenameProposal? IdentityRenameProposal { get; set; }

    /// <summary>
    /// 本轮行为轨迹（仅观测）。
    /// </summary>
    public Behavior.BehaviorTrajectory? BehaviorTrajectory { get; set; }

    /// <summary>
    /// 本轮生成/编辑的图片路径。
    /// </summary>
    public List<string> GeneratedImagePaths { get; set; } = new();
}
