namespace Sydario.IntelligentRouting.Core.Models;

/// <summary>
/// 用户输入模型
/// </summary>
public class UserInput
{
    /// <summary>
    /// 输入内容
    /// </summary>
    public string Content { get; set; } = string.Empty;
    
    /// <summary>
    /// 输入类型
    /// </summary>
    public InputType Type { get; set; }
    
    /// <summary>
    /// 用户ID
    /// </summary>
    public string UserId { get; set; } = string.Empty;
    
    /// <summary>
    /// 会话ID
    /// </summary>
    public string SessionId { get; set; } = string.Empty;
    
    /// <summary>
    /// 上下文信息
    /// </summary>
    public Dictionary<string, object> Context { get; set; } = new();
    
    /// <summary>
    /// 输入优先级
    /// </summary>
    public Priority Priority { get; set; } = Priority.Normal;
    
    /// <summary>
    /// 时间戳
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// 当前一轮 Transcript <c>turn_id</c>（集成层注入；供 Intent 阶内部事件内联引用）。
    /// </summary>
    public string? TurnId { get; set; }

    /// <summary>
    /// Trainer 回灌样本标记：跳过 Habit 时间/反射/批越表短路，强制走下游判别决策，
    /// 防止反射学偏后形成「学偏→昧断」的表引正反馈。满足 Trainer 学习意图（硬改 010-004 决策 3/4）。
    /// </summary>
    public bool SkipHabit { get; set; }

    /// <summary>本轮显式引用的历史消息 ID。</summary>
    public List<Guid> ReferencedMessageIds { get; set; } = new();

    /// <summary>本轮引用的消息条目（宿主程序的引用项，路由层不解读）。</summary>
    public IReadOnlyList<object> ReferencedMessages { get; set; } = Array.Empty<object>();

    /// <summary>附件清单 JSON。</summary>
    public string? AttachedFilesJson { get; set; }

    /// <summary>附件数量。</summary>
    public int AttachedFilesCount { get; set; }

    /// <summary>生图加载气泡已由界面显示。</summary>
    public bool ImageGenerationLoadingAlreadyShown { get; set; }

    /// <summary>用户要求强制检索知识库。</summary>
    public bool ForceKbSearch { get; set; }

    /// <summary>用户要求全链路推理。</summary>
    public bool FullChainReasoning { get; set; }

    /// <summary>用户要求深度思考。</summary>
    public bool DeepThink { get; set; }

    /// <summary>用户要求强制生图。</summary>
    public bool ForceImageGeneration { get; set; }

    /// <summary>本轮引用的知识库文档 ID。</summary>
    public List<Guid> CitedKnowledgeDocuments { get; set; } = new();

    /// <summary>发送时冻结的当前情绪。</summary>
    public string? FrozenCurrentEmotion { get; set; }

    /// <summary>消息片段（宿主程序的发送模型，路由层不解读）。</summary>
    public IReadOnlyList<object> MessageParts { get; set; } = Array.Empty<object>();
}
