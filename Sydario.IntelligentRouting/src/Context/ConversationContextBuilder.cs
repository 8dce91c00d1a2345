/*
 * Builds the conversation context used for routing. It reads the newest rows of one conversation
 * from PostgreSQL and turns each row into a standalone message item. It also groups the same rows
 * into user-led turns and derives a short summary and a rough token estimate. BuildContextAsync
 * drives the whole path: it clamps the window size, GetRecentMessagesAsync returns rows
 * oldest-first, and BuildMessageItems and BuildConversationTurns each walk that same list
 * independently. Rows are dynamic, so field reads go through small helpers that substitute
 * defaults for missing values. Failures at each stage are logged and turned into empty results or
 * a context with IsSuccess false instead of propagating.
 */
using Sydario.PostgreSQL;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Context;

/// <summary>
/// 对话上下文构建器
/// 将原始对话轮次拆分为独立消息，并提供精简上下文用于后续路由
/// </summary>
public class ConversationContextBuilder
{
    private readonly IPostgreSQLService _postgreSQLService;
    private readonly IWslContainerdLogger _logger;

    public ConversationContextBuilder(IPostgreSQLService postgreSQLService, IWslContainerdLogger logger)
    {
        _postgreSQLService = postgreSQLService ?? throw new ArgumentNullException(nameof(postgreSQLService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// 构建对话上下文
    /// </summary>
    /// <param name="userId">用户ID</param>
    /// <param name="sessionId">会话ID（conversation_id）</param>
    /// <param name="currentInput">当前用户输入</param>
    /// <param name="maxTurns">最大轮次数（兼容旧调用）</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <param name="maxMessages">最大消息数（优先使用）</param>
    /// <returns>构建的对话上下文</returns>
    public async Task<ConversationContext> BuildContextAsync(
        string userId, 
        string sessionId, 
        string currentInput, 
        int maxTurns = 10,
        CancellationToken cancellationToken = default,
        int? maxMessages = null)
    {
        // Every exception here, cancellation included, is caught below and reported through the
        // returned context, so callers check IsSuccess rather than catching.
        try
        {
            _logger.LogInformation("开始构建对话上下文，用户: {0}, 会话: {1}", userId, sessionId);

            // 优先使用消息维度窗口：至少 4 条（2 轮）→ 最多 40 条（20 轮）
            var targetMessageCount = maxMessages ?? Math.Max(maxTurns * 2, 20);
            // Without maxMessages the window is at least 20, because of the Math.Max with 20, so
            // maxTurns below 10 changes nothing. For example, maxTurns 10 gives 20 and maxTurns 30
            // gives 60, which is clamped to 40. An explicit maxMessages of 2 becomes 4.
            targetMessageCount = Math.Min(Math.Max(targetMessageCount, 4), 40);

            // 获取最近消息，再按时间排序构建为连续轮次
            var messages = await GetRecentMessagesAsync(sessionId, targetMessageCount, cancellationToken);
            // Both builders enumerate the same sequence, which is either a materialized list or an
            // empty enumerable, so walking it twice issues no second query.
            var messageItems = BuildMessageItems(messages);
            var turns = BuildConversationTurns(messages);

            // 构建上下文摘要
            var summary = GenerateContextSummary(turns);

            // 估算token数量（按字符数/4估算）
            var estimatedTokenCount = EstimateTokenCountFromMessages(messageItems);

            // MessageCount can exceed twice TurnCount, because message items keep progress and
            // interrupted replies while turns drop them.
            var context = new ConversationContext
            {
                UserId = userId,
                SessionId = sessionId,
                CurrentInput = currentInput,
                ConversationTurns = turns,
                RecentMessages = messageItems,
                Summary = summary,
                EstimatedTokenCount = estimatedTokenCount,
                TurnCount = turns.Count,
                MessageCount = messageItems.Count,
                BuiltAt = DateTime.UtcNow,
                IsSuccess = true
            };

            _logger.LogInformation("对话上下文构建完成，消息: {0}, 轮次: {1}, Token数: {2}",
                context.MessageCount, context.TurnCount, context.EstimatedTokenCount);

            return context;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "构建对话上下文失败，用户: {0}", userId);
            
            // The failure context carries empty collections rather than nulls, so consumers can
            // iterate without extra checks.
            return new ConversationContext
            {
                UserId = userId,
                SessionId = sessionId,
                CurrentInput = currentInput,
                ConversationTurns = new List<ConversationTurn>(),
                RecentMessages = new List<ConversationMessageItem>(),
                Summary = "无法获取对话历史",
                EstimatedTokenCount = 0,
                TurnCount = 0,
                MessageCount = 0,
                BuiltAt = DateTime.UtcNow,
                IsSuccess = false,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// 将原始数据库记录转换成独立消息上下文
    /// </summary>
    private List<ConversationMessageItem> BuildMessageItems(IEnumerable<dynamic> messages)
    {
        var items = new List<ConversationMessageItem>();

        foreach (var message in messages)
        {
            Guid messageId;
            try
            {
                // A Guid value is used as is and anything else is parsed from its text. A null or
                // malformed id throws into the catch, which assigns a random Guid, so such an
                // item's Id differs on every build.
                messageId = message.id is Guid rawId ? rawId : Guid.Parse(message.id?.ToString() ?? string.Empty);
            }
            catch
            {
                messageId = Guid.NewGuid();
            }

            // 推断消息类型
            var kind = "final";
            try
            {
                // The kind comes from a substring match on the metadata's text form. "progress" is
                // tested first, so metadata containing both words is classed as progress. The
                // catch swallows failures from dynamic member access.
                var metaObj = message?.metadata;
                if (metaObj != null)
                {
                    var kindText = metaObj.ToString() ?? string.Empty;
                    if (kindText.Contains("progress", StringComparison.OrdinalIgnoreCase))
                    {
                        kind = "progress";
                    }
                    else if (kindText.Contains("proactive", StringComparison.OrdinalIgnoreCase))
                    {
                        kind = "proactive";
                    }
                }
            }
            catch
            {
                // ignore
            }

            // Every row yields exactly one item with no filtering, unlike BuildConversationTurns.
            items.Add(new ConversationMessageItem
            {
                Id = messageId,
                TurnId = GetMessageTurnId(message),
                Role = GetMessageRole(message),
                Content = GetMessageContent(message),
                CreatedAt = GetMessageTimestamp(message),
                Kind = kind
            });
        }

        return items;
    }

    /// <summary>
    /// 估算token数量（使用统一的从消息列表估算方法）
    /// </summary>
    private int EstimateTokenCountFromMessages(List<ConversationMessageItem> messages)
    {
        // Integer division truncates. For example, contents of 10, 7 and 0 characters total 17,
        // which estimates 4 tokens.
        var totalLength = messages.Sum(m => m.Content?.Length ?? 0);
        return totalLength / 4;
    }

    /// <summary>
    /// 获取最近的对话消息
    /// </summary>
    private async Task<IEnumerable<dynamic>> GetRecentMessagesAsync(string sessionId, int maxTurns, CancellationToken cancellationToken)
    {
        try
        {
            // 解析会话ID
            if (!Guid.TryParse(sessionId, out var conversationId))
            {
                _logger.LogWarning("无效的会话ID格式: {0}", sessionId);
                return Enumerable.Empty<dynamic>();
            }

            // 查询最近的消息（按创建时间倒序取最近部分，再按时间升序返回）
            var messages = await GetMessagesInAscendingOrderAsync(conversationId, maxTurns);
            
            _logger.LogInformation("获取到 {0} 条消息，会话: {1}", messages.Count, sessionId);
            return messages;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取最近消息失败，会话: {0}", sessionId);
            return Enumerable.Empty<dynamic>();
        }
    }

    /// <summary>
    /// 获取按时间升序排列的消息
    /// </summary>
    private async Task<List<dynamic>> GetMessagesInAscendingOrderAsync(Guid conversationId, int limit)
    {
        try
        {
            // 子查询先取最近的消息（降序），外层再按时间升序排列
            var recentMessages = await _postgreSQLService.ExecuteQueryAsync<dynamic>("sydario", @"
                SELECT id, turn_id, role, content, created_at, tokens, importance, metadata
                FROM (
                    SELECT id, turn_id, role, content, created_at, tokens, importance, metadata
                    FROM conversation_messages
                    WHERE conversation_id = @conversationId
                    ORDER BY created_at DESC, id DESC
                    LIMIT @limit
                ) recent
                ORDER BY created_at ASC, id ASC", new { conversationId, limit });

            // The result is materialized so the count can be logged and the list enumerated more
            // than once by the callers.
            return recentMessages.ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取升序消息失败，会话: {0}", conversationId);
            return new List<dynamic>();
        }
    }

    /// <summary>
    /// 将对话消息转换为对话轮次
    /// </summary>
    private List<ConversationTurn> BuildConversationTurns(IEnumerable<dynamic> messages)
    {
        var turns = new List<ConversationTurn>();
        var messageList = messages.ToList();

        ConversationTurn? currentTurn = null;

        // Role 0 opens a turn and role 1 fills it. Rows with any other role are ignored here.
        foreach (var message in messageList)
        {
            var role = this.GetMessageRole(message);
            var content = this.GetMessageContent(message);
            var timestamp = this.GetMessageTimestamp(message);

            // 详细记录每个消息的处理
            _logger.LogDebug("处理消息: role={0}, content={1}, timestamp={2}", 
                role, 
                content?.Length > 50 ? content.Substring(0, 50) + "..." : content, 
                timestamp);

            // A user message always closes the open turn, even when it has no reply yet, so two
            // consecutive user messages become two turns.
            if (role == 0) // 用户消息
            {
                // 如果当前有轮次且是用户消息，完成当前轮次并开始新轮次
                if (currentTurn != null)
                {
                    turns.Add(currentTurn);
                    _logger.LogDebug("完成轮次: 用户={0}, AI={1}", 
                        currentTurn.UserInput?.Length > 20 ? currentTurn.UserInput.Substring(0, 20) + "..." : currentTurn.UserInput ?? "无",
                        currentTurn.AssistantResponse?.Length > 20 ? currentTurn.AssistantResponse.Substring(0, 20) + "..." : currentTurn.AssistantResponse ?? "无");
                }

                // 开始新轮次
                currentTurn = new ConversationTurn
                {
                    TurnId = GetMessageTurnId(message),
                    UserInput = content ?? string.Empty,
                    UserTimestamp = timestamp,
                    // 初始化为空，等待后续的AI消息填充
                    AssistantResponse = null,
                    AssistantTimestamp = null
                };
                
                _logger.LogDebug("开始新轮次: {0}", 
                    (content ?? string.Empty).Length > 20 ? (content ?? string.Empty).Substring(0, 20) + "..." : content ?? string.Empty);
            }
            else if (role == 1) // AI消息
            {
                // This happens when the window starts mid-turn and the matching user message fell
                // outside the limit.
                if (currentTurn == null)
                {
                    _logger.LogWarning("收到AI消息但没有对应的用户消息，跳过: {0}", 
                        (content ?? string.Empty).Length > 20 ? (content ?? string.Empty).Substring(0, 20) + "..." : content ?? string.Empty);
                    continue;
                }

                var normalizedContent = content ?? string.Empty;

                // 过程态 / 中断态 AI 消息不进入 user-turn 上下文
                if (IsNonFinalAssistantContent(message, normalizedContent))
                {
                    continue;
                }

                // 用最新的最终回复覆盖当前轮次的AI回复
                currentTurn.AssistantResponse = normalizedContent;
                currentTurn.AssistantTimestamp = timestamp;
                
                _logger.LogDebug("添加AI回复到当前轮次: {0}", 
                    normalizedContent.Length > 20 ? normalizedContent.Substring(0, 20) + "..." : normalizedContent);
            }
        }

        // 添加最后一个轮次（无论是否有AI回复）
        if (currentTurn != null)
        {
            // The trailing turn is kept even without a reply; it is usually the exchange still in
            // progress.
            turns.Add(currentTurn);
        }

        return turns;
    }

    /// <summary>
    /// 生成上下文摘要
    /// </summary>
    private string GenerateContextSummary(List<ConversationTurn> turns)
    {
        // An empty history gets a fixed marker string instead of an empty summary.
        if (turns.Count == 0)
            return "无对话历史";

        // 提取关键信息
        var keyMessages = new List<string>();
        
        // 最近3轮对话的摘要
        var recentTurns = turns.TakeLast(3).ToList();
        foreach (var turn in recentTurns)
        {
            if (!string.IsNullOrEmpty(turn.UserInput))
            {
                var userSummary = turn.UserInput.Length > 50 
                    ? turn.UserInput.Substring(0, 50) + "..."
                    : turn.UserInput;
                keyMessages.Add($"用户: {userSummary}");
            }
            
            if (!string.IsNullOrEmpty(turn.AssistantResponse))
            {
                var assistantSummary = turn.AssistantResponse.Length > 50
                    ? turn.AssistantResponse.Substring(0, 50) + "..."
                    : turn.AssistantResponse;
                keyMessages.Add($"助手: {assistantSummary}");
            }
        }

        return string.Join(" | ", keyMessages);
    }

    /// <summary>
    /// 估算token数量（简化实现）
    /// </summary>
    private int EstimateTokenCount(List<ConversationTurn> turns)
    {
        // 简化的token估算（通常是字符数的1/4）
        var totalLength = 0;
        // This applies the same characters divided by four rule, but only over turn text, so
        // skipped interim replies and ignored roles are not counted.
        foreach (var turn in turns)
        {
            totalLength += turn.UserInput?.Length ?? 0;
            totalLength += turn.AssistantResponse?.Length ?? 0;
        }
        
        return totalLength / 4;
    }

    // 辅助方法来安全地获取消息属性
    private short GetMessageRole(dynamic message)
    {
    // A missing role falls back to 0, so such a row is treated as a user message and starts a new
    // turn.
    return (short)(message?.role ?? 0);
    }

    private string GetMessageContent(dynamic message)
    {
    // Null content becomes an empty string, so callers never need a null check on it.
    return message?.content?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// A missing created_at is replaced by the current UTC time, which is later than any stored
    /// row.
    /// </summary>
    private DateTime GetMessageTimestamp(dynamic message)
    {
    // 尝试直接获取 created_at 属性，这在数据库查询结果中已经是具体的DateTime类型
    return message?.created_at ?? DateTime.UtcNow;
    }

    private Guid GetMessageTurnId(dynamic message)
    {
        // A missing turn_id gets a fresh Guid on every call, so the same row can carry different
        // turn ids in its message item and in its turn.
        return message?.turn_id ?? Guid.NewGuid();
    }

    /// <summary>
    /// An assistant message counts as non-final if its metadata text mentions progress or
    /// interrupted. It also counts as non-final if its text matches one of the fixed status phrases
    /// used while a reply is being prepared.
    /// </summary>
    private static bool IsNonFinalAssistantContent(dynamic message, string content)
    {
        try
        {
            var metadata = message?.metadata;
            if (metadata != null)
            {
                var kind = metadata.ToString() ?? string.Empty;
                if (kind.Contains("progress", StringComparison.OrdinalIgnoreCase) ||
                    kind.Contains("interrupted", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch
        {
            // ignore metadata parsing errors
        }

        var trimmed = (content ?? string.Empty).Trim();
        // The phrase comparisons are exact after trimming, while the last test is an ordinal
        // substring match, so any text containing that phrase is excluded.
        return trimmed == "正在整理对话上下文…" ||
               trimmed == "正在分析你的问题…" ||
               trimmed == "正在根据已有信息整理回复…" ||
               trimmed.Contains("正在思考", StringComparison.Ordinal);
    }
}
