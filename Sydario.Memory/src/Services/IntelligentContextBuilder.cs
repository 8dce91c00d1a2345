/*
 * Assembles prompt context for a query in two parts: the session's recent user/assistant exchanges
 * read from PostgreSQL, then memories ranked by relevance until an estimated token budget runs
 * out. BuildContextAsync drives the flow, calling BuildConversationSectionAsync (built on
 * GetConversationTurnsAsync) and formatting each memory through FormatMemoryForContext and
 * GetImportanceText. Tokens are estimated as character length divided by four.
 */
using Sydario.Memory.Core;
using Sydario.Memory.Integration;
using Sydario.Memory.Models;
using Sydario.PostgreSQL;
using WslContainerd.Logging.Abstractions;

namespace Sydario.Memory.Services;

/// <summary>
/// 智能上下文构建器
/// </summary>
public class IntelligentContextBuilder
{
    private readonly IMemoryManager _memoryManager;
    private readonly IPostgreSQLService _postgreSql;
    private readonly IMemoryEmbeddingGenerator _embeddingGenerator;
    private readonly IMemoryRelevanceScorer _relevanceScorer;
    private readonly IWslContainerdLogger _logger;

    public IntelligentContextBuilder(
        IMemoryManager memoryManager,
        IMemoryEmbeddingGenerator embeddingGenerator,
        IMemoryRelevanceScorer relevanceScorer,
        IWslContainerdLogger logger,
        IPostgreSQLService postgreSql)
    {
        _memoryManager = memoryManager ?? throw new ArgumentNullException(nameof(memoryManager));
        _embeddingGenerator = embeddingGenerator ?? throw new ArgumentNullException(nameof(embeddingGenerator));
        _relevanceScorer = relevanceScorer ?? throw new ArgumentNullException(nameof(relevanceScorer));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _postgreSql = postgreSql ?? throw new ArgumentNullException(nameof(postgreSql));
    }

    /// <summary>
    /// 构建智能上下文
    /// </summary>
    public async Task<string> BuildContextAsync(
        string userId, 
        string sessionId, 
        string currentQuery, 
        int maxTokens, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("开始构建智能上下文: 用户={UserId}, 会话={SessionId}, 查询={Query}", 
                userId, sessionId, currentQuery);

            var contextBuilder = new System.Text.StringBuilder();

            // 1) 会话区（确保包含题目与近期对话）
            var convSection = await BuildConversationSectionAsync(userId, sessionId, maxTokens, cancellationToken);
            contextBuilder.Append(convSection);
            
            // 获取所有相关记忆
            var relevantMemories = await _memoryManager.GetRelevantMemoriesAsync(
                userId, currentQuery, 20, cancellationToken);
            
            // 按相关性排序
            var sortedMemories = relevantMemories
                .OrderByDescending(m => m.RelevanceScore)
                .ToArray();
            
            // 构建上下文
            contextBuilder.AppendLine("=== 相关记忆上下文 ===");
            
            // The conversation section counts against the same budget. With maxTokens 1000 and an
            // 800-character section (200 tokens), only 600 estimated tokens are left for memories
            // before the 800 limit.
            var currentTokenCount = convSection.Length / 4;
            foreach (var memoryRelevance in sortedMemories)
            {
                // Relevance results carry only an id and a score, so each memory is loaded by id;
                // ids that resolve to null are skipped and use no budget.
                var memory = await _memoryManager.GetMemoryAsync(memoryRelevance.MemoryId, cancellationToken);
                if (memory != null)
                {
                    var memoryText = FormatMemoryForContext(memory, memoryRelevance);
                    var tokenCount = memoryText.Length / 4; // 简化的token估算
                    
                    // Stops at the first memory that would pass 80% of maxTokens, and later,
                    // shorter memories are not tried. Example with maxTokens 1000: 700 used plus a
                    // 400-character memory (100 tokens) gives 800, which is not above 800, so it
                    // is kept.
                    if (currentTokenCount + tokenCount > maxTokens * 0.8) // 留20%空间给当前查询
                    {
                        break;
                    }
                    
                    contextBuilder.AppendLine(memoryText);
                    currentTokenCount += tokenCount;
                }
            }
            
            var context = contextBuilder.ToString();
            
            _logger.LogInformation("智能上下文构建完成: 用户={UserId}, 上下文长度={Length}, 使用记忆数={Count}", 
                userId, context.Length, sortedMemories.Length);
            
            return context;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "智能上下文构建失败: 用户={UserId}", userId);
            // Rethrows after logging, so callers get the original exception and never a partial
            // context.
            throw;
        }
    }

    /// <summary>
    /// 获取最近 N 轮（user+assistant 成对）对话，供统一编排"会话区"注入。
    /// 实现策略：使用短期记忆按 created_at 逆序获取最近消息，然后按 turn_id 分组成对，最后取前 maxTurns 组并按时间顺序返回。
    /// </summary>
    public async Task<List<Sydario.IntelligentRouting.Context.ConversationTurn>> GetConversationTurnsAsync(
        string userId,
        string sessionId,
        int maxTurns,
        CancellationToken ct = default)
    {
        try
        {
            // Messages are keyed by a Guid session id. A non-Guid id gives an empty list rather
            // than an error, so the context just has no conversation section.
            if (!Guid.TryParse(sessionId, out var mid))
            {
                _logger.LogWarning("会话ID不是UUID，跳过会话区: {SessionId}", sessionId);
                return new List<Sydario.IntelligentRouting.Context.ConversationTurn>();
            }

            // 取最近 50 条（尽量覆盖），再基于 turn_id 聚类成对后裁剪
            var shortTerm = (await _postgreSql.GetRecentMessagesAsync(mid, 50)).Cast<dynamic>();

            // Converts the dynamic rows to typed fields and sorts them oldest first, so
            // FirstOrDefault below picks the earliest message of each role in a turn; turn_id is
            // parsed from its string form and boxed as the grouping key.
            var ordered = shortTerm
                .Select(m => new { id = (Guid)m.id, turn_id = (object)Guid.Parse(m.turn_id.ToString()), role = (short)m.role, content = (string)m.content, created_at = (DateTime)m.created_at })
                .OrderBy(m => m.created_at)
                .ToList();

            // 分组成对
            var groups = ordered
                .GroupBy(m => m.turn_id)
                .OrderByDescending(g => g.Max(x => x.created_at))
                .Take(maxTurns)
                .ToList();

            // Groups were ranked by their newest message and cut to maxTurns. Of the 50 fetched
            // messages, only the maxTurns most recent turns survive.
            var pairs = new List<Sydario.IntelligentRouting.Context.ConversationTurn>();
            foreach (var g in groups)
            {
                // 取同组内最早 user 和最早 assistant，避免重复
                var u = g.FirstOrDefault(x => x.role == 0);
                var a = g.FirstOrDefault(x => x.role == 1);
                // A turn with neither a user (role 0) nor an assistant (role 1) message is
                // skipped. If the user message is missing, the placeholder is shown and the
                // assistant's timestamp is used; this check guarantees that message exists.
                if (u == null && a == null) continue;

                pairs.Add(new Sydario.IntelligentRouting.Context.ConversationTurn
                {
                    UserInput = u?.content ?? "(无)",
                    AssistantResponse = a?.content ?? string.Empty,
                    UserTimestamp = u?.created_at ?? a!.created_at
                });
            }

            // 组是按时间倒序选取的，输出前统一转为时间正序
            pairs.Reverse();

            _logger.LogInformation("会话区拼装完成: 轮数={0}", pairs.Count);
            return pairs;
        }
        catch (Exception e)
        {
            // Any failure, such as a failed cast or an unparsable turn_id, is logged and
            // swallowed, so BuildContextAsync goes on without a conversation section.
            _logger.LogWarning("会话区拼装失败: {0}", e.Message);
            return new List<Sydario.IntelligentRouting.Context.ConversationTurn>();
        }
    }

    private async Task<string> BuildConversationSectionAsync(string userId, string sessionId, int maxTokens, CancellationToken ct)
    {
        // Asks for up to ten turns. An empty result returns an empty string, so no header is
        // written.
        var turns = await GetConversationTurnsAsync(userId, sessionId, 10, ct);
        if (turns.Count == 0) return string.Empty;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("=== 最近对话（成对） ===");
        foreach (var t in turns)
        {
            sb.AppendLine($"- 用户: {t.UserInput}");
            // Turns with no assistant reply emit only the user line.
            if (!string.IsNullOrEmpty(t.AssistantResponse))
                sb.AppendLine($"- 助手: {t.AssistantResponse}");
        }
        // The blank line separates this section from the memory header appended after it.
        sb.AppendLine();
        return sb.ToString();
    }
    
    /// <summary>
    /// 格式化记忆用于上下文
    /// </summary>
    private string FormatMemoryForContext(MemoryItem memory, MemoryRelevance relevance)
    {
        // Builds one line of the form [timestamp] [type] [importance] content (相关性: score), with
        // the score shown to two decimals, so 0.876 becomes 0.88.
        var timestamp = memory.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss");
        var importance = GetImportanceText(memory.Importance);
        
        return $"[{timestamp}] [{memory.Type}] [{importance}] {memory.Content} (相关性: {relevance.RelevanceScore:F2})";
    }
    
    /// <summary>
    /// 获取重要性文本
    /// </summary>
    private string GetImportanceText(MemoryImportance importance)
    {
        // Values outside the four named levels map to the unknown label instead of throwing.
        return importance switch
        {
            MemoryImportance.Low => "低",
            MemoryImportance.Medium => "中",
            MemoryImportance.High => "高",
            MemoryImportance.Critical => "关键",
            _ => "未知"
        };
    }
}
