/*
 * Builds a compressed dialogue context for a user session and records each finished exchange.
 * History is read first from an in-memory dictionary keyed "userId:sessionId". On a miss it comes
 * from PostgreSQL when that service is injected and the session part parses as a Guid; otherwise
 * it comes from the memory_retrieval tool, pairing user and AI memories by turn id. The loaded
 * list is then cached. Building the context sets a length budget from the input and history, hands
 * the history to the compression service and scores the result, while storing rates a turn's
 * importance, persists it to PostgreSQL or the memory_storage tool and appends it to the cached
 * list; cleanup trims that list and summarizes the older turns in the background. Every dictionary
 * access takes the one lock object, and each public method logs and swallows its exceptions.
 */
using Microsoft.Extensions.Caching.Memory;
using WslContainerd.Logging.Abstractions;
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Memory;
using Sydario.IntelligentRouting.Tools;
using Sydario.PostgreSQL;
using Sydario.PostgreSQL.Models;

namespace Sydario.IntelligentRouting.Context
{
    /// <summary>
    /// 上下文感知对话管理器
    /// 负责智能上下文选择和管理
    /// </summary>
    public class ContextAwareDialogueManager : IContextAwareDialogueManager
    {
        #region 字段

        /// <summary>
        /// Given the loaded history and a length budget, returns the kept turns, summary, strategy
        /// and ratio that GetIntelligentContextAsync copies into the context and then scores.
        /// </summary>
        private readonly IContextCompressionService _compressionService;
        /// <summary>
        /// Used only by CleanupExpiredHistoryAsync, on the older turns it trims from the cache.
        /// </summary>
        private readonly IConversationSummarizer _summarizer;
        private readonly IWslContainerdLogger _logger;
        /// <summary>
        /// Looked up by name for "memory_retrieval" and "memory_storage". These tools are the write
        /// path when PostgreSQL is absent, and the read path when PostgreSQL is absent or the
        /// session part is not a Guid.
        /// </summary>
        private readonly IToolRegistry _toolRegistry;
        /// <summary>
        /// May be null; a null value sends both storage and retrieval to the tools.
        /// </summary>
        private readonly IPostgreSQLService _pgService; // PostgreSQL服务
        /// <summary>
        /// Maps "userId:sessionId" to that session's turns, oldest first. Once an entry exists it
        /// answers every later read, so the database is not queried again for that session. Entries
        /// are added, appended to or replaced, but never removed.
        /// </summary>
        private readonly Dictionary<string, List<ConversationTurn>> _conversationHistoryCache;
        /// <summary>
        /// Guards every access to _conversationHistoryCache, since Dictionary and List are not
        /// thread-safe; no await happens while it is held.
        /// </summary>
        private readonly object _lockObject = new object();

        #endregion

        #region 构造函数

        /// <summary>
        /// The first four dependencies are required. pgService defaults to null, which selects
        /// tool-based storage and retrieval for the whole lifetime of the instance.
        /// </summary>
        public ContextAwareDialogueManager(
            IContextCompressionService compressionService,
            IConversationSummarizer summarizer,
            IWslContainerdLogger logger,
            IToolRegistry toolRegistry,
            IPostgreSQLService pgService = null) // 可选参数
        {
            _compressionService = compressionService ?? throw new ArgumentNullException(nameof(compressionService));
            _summarizer = summarizer ?? throw new ArgumentNullException(nameof(summarizer));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _toolRegistry = toolRegistry ?? throw new ArgumentNullException(nameof(toolRegistry));
            // Kept as given, possibly null; each branch that uses it checks for null first.
            _pgService = pgService; // 保存PostgreSQL服务实例
            // Starts empty, so the first read of each session goes to PostgreSQL or the tools.
            _conversationHistoryCache = new Dictionary<string, List<ConversationTurn>>();
        }

        #endregion

        #region IContextAwareDialogueManager 实现

        /// <summary>
        /// 获取智能对话上下文
        /// </summary>
        public async Task<DialogueContext> GetIntelligentContextAsync(string userId, string sessionId, string currentInput, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("获取智能上下文，用户: {0}, 会话: {1}", userId, sessionId);

                // 构建缓存键
                var sessionKey = $"{userId}:{sessionId}";

                // 从数据库检索对话历史
                var conversationHistory = await GetConversationHistoryFromDatabaseAsync(sessionKey, cancellationToken);

                var context = new DialogueContext();

                // This early return also keeps DetermineMaxContextLength from averaging an empty
                // list, which would throw InvalidOperationException.
                if (conversationHistory.Count == 0)
                {
                    _logger.LogInformation("无历史对话，返回空上下文");
                    return context;
                }

                _logger.LogInformation("从数据库检索到 {0} 条对话历史", conversationHistory.Count);

                // 决定最大上下文长度
                var maxContextLength = DetermineMaxContextLength(currentInput, conversationHistory);

                // 进行智能压缩决策
                var compressionResult = await _compressionService.DecideCompressionAsync(
                    conversationHistory,
                    maxContextLength,
                    cancellationToken);

                // The context holds only the compression result, never the raw history.
                context.ContextTurns = compressionResult.SelectedTurns;
                context.Summary = compressionResult.Summary;
                context.ContextLength = compressionResult.CompressedLength;
                context.CompressionStrategy = compressionResult.Strategy;
                // Scored from the compression ratio and strategy alone, not from the content of
                // the turns.
                context.ContextQuality = CalculateContextQuality(compressionResult);
                // These three values are copied from the compression result unchanged, under fixed
                // keys.
                context.Metadata = new Dictionary<string, object>
                {
                    ["compression_ratio"] = compressionResult.CompressionRatio,
                    ["reasoning"] = compressionResult.Reasoning,
                    ["preserved_key_info"] = compressionResult.PreservedKeyInfo
                };

                // ContextTurns.Count is read here, so a null SelectedTurns from the compression
                // service throws and ends in the catch below.
                _logger.LogInformation(
                    "上下文构建完成，策略: {0}, 质量: {1:F2}, 长度: {2}, 包含 {3} 条对话轮次",
                    compressionResult.Strategy,
                    context.ContextQuality,
                    context.ContextLength,
                    context.ContextTurns.Count);

                return context;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "获取智能上下文失败");
                // All failures turn into an empty context, so callers can't tell an error from a
                // new session.
                return new DialogueContext();
            }
        }

        /// <summary>
        /// 存储对话轮次
        /// </summary>
        public async Task StoreConversationTurnAsync(
            string userId,
            string sessionId,
            string userInput,
            string aiResponse,
            CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("存储对话轮次，用户: {0}, 会话: {1}", userId, sessionId);

                // Must match the key format built in GetIntelligentContextAsync so the turn lands
                // in the same cache entry that reads use.
                var sessionKey = $"{userId}:{sessionId}";

                // 创建新的对话轮次
                var turn = new ConversationTurn
                {
                    TurnId = Guid.NewGuid(),
                    UserInput = userInput,
                    AssistantResponse = aiResponse,
                    UserTimestamp = DateTime.UtcNow,
                    Importance = await EvaluateTurnImportanceAsync(userInput, aiResponse, cancellationToken)
                };

                // 存储到数据库
                await StoreConversationTurnToDatabaseAsync(turn, userId, sessionId, cancellationToken);

                // 更新内存缓存
                lock (_lockObject)
                {
                    // A session that has been read once may be cached as an empty list; the turn
                    // is appended to it.
                    if (!_conversationHistoryCache.ContainsKey(sessionKey))
                    {
                        // Reached when the session has not been read or stored before in this
                        // instance. The new list then holds only this turn, so the next read is
                        // answered from the cache with just this turn and the database is skipped.
                        _conversationHistoryCache[sessionKey] = new List<ConversationTurn>();
                    }

                    // This runs even when persistence failed, because
                    // StoreConversationTurnToDatabaseAsync logs and swallows its own errors.
                    _conversationHistoryCache[sessionKey].Add(turn);
                }

                // Throws on a null userInput. The turn is already stored by then, and the catch
                // only logs.
                _logger.LogDebug("对话轮次存储完成，轮次ID: {0}, 重要性: {1:F2}, 用户输入: {2}",
                    turn.TurnId, turn.Importance, userInput.Substring(0, Math.Min(userInput.Length, 50)));
            }
            catch (Exception ex)
            {
                // Failures end here after logging; the caller gets a completed task either way.
                _logger.LogError(ex, "存储对话轮次失败");
            }
        }

        /// <summary>
        /// 清理过期历史
        /// </summary>
        public Task CleanupExpiredHistoryAsync(string userId, string sessionId, int maxTurns = 50, CancellationToken cancellationToken = default)
        {
            // Runs synchronously under the lock and returns a completed task; only the
            // summarization is started asynchronously.
            try
            {
                _logger.LogInformation("清理过期对话历史，用户: {0}, 会话: {1}, 最大轮次: {2}", userId, sessionId, maxTurns);

                var sessionKey = $"{userId}:{sessionId}";

                lock (_lockObject)
                {
                    // A session never loaded or stored in this instance has no entry, so nothing
                    // is trimmed for it.
                    if (_conversationHistoryCache.ContainsKey(sessionKey))
                    {
                        // This is the cached list itself, not a copy, so it is read and replaced
                        // only while the lock is held.
                        var turns = _conversationHistoryCache[sessionKey];

                        // Only the in-memory cache is trimmed; stored rows are untouched. For
                        // example, with maxTurns 50 and 60 turns, the last 25 are kept and 35 are
                        // summarized.
                        if (turns.Count > maxTurns)
                        {
                            // 保留最近的 maxTurns / 2 轮
                            var recentTurns = turns.TakeLast(maxTurns / 2).ToList();
                            // Except compares by reference and removes duplicates. Each turn is a
                            // distinct object here, so this takes the older part.
                            var oldTurns = turns.Except(recentTurns).ToList();

                            // 总结旧的对话轮次
                            _ = Task.Run(async () =>
                            {
                                // Runs outside the lock, so a slow summarizer does not hold up any
                                // cache access. If cancellationToken is already cancelled,
                                // Task.Run does not start the work and no summary is made.
                                try
                                {
                                    // oldTurns was materialized before the cache entry is
                                    // replaced, so the summarizer works on its own list.
                                    var summary = await _summarizer.SummarizeConversationAsync(oldTurns, SummarizationStrategy.KeyPoints, cancellationToken);
                                    _logger.LogInformation("历史对话总结完成，总结长度: {0}", summary.SummaryText.Length);
                                }
                                catch (Exception ex)
                                {
                                    // Errors here are only logged; the cache trim below does not
                                    // depend on the outcome of the summary.
                                    _logger.LogError(ex, "历史对话总结失败");
                                }
                            }, cancellationToken);

                            // 更新缓存
                            _conversationHistoryCache[sessionKey] = recentTurns;

                            // recentTurns holds maxTurns / 2 turns by integer division: maxTurns
                            // 51 keeps 25, and maxTurns 0 or 1 keeps none and sends every turn to
                            // the summary.
                            _logger.LogInformation("对话历史清理完成，保留: {0} 轮，总结: {1} 轮",
                                recentTurns.Count, oldTurns.Count);
                        }
                    }
                }

                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "清理过期对话历史失败");
                return Task.CompletedTask;
            }
        }

        #endregion

        #region 私有方法 - 数据库操作

        /// <summary>
        /// 从数据库检索对话历史
        /// </summary>
        private async Task<List<ConversationTurn>> GetConversationHistoryFromDatabaseAsync(string sessionKey, CancellationToken cancellationToken)
        {
            // Sources are tried in order: cache, then PostgreSQL, then the memory_retrieval tool.
            // An exception from any source ends in the catch with an empty list instead of trying
            // the next source.
            try
            {
                // 首先尝试从内存缓存获取
                lock (_lockObject)
                {
                    if (_conversationHistoryCache.ContainsKey(sessionKey))
                    {
                        _logger.LogDebug("从内存缓存获取对话历史，轮次数: {0}", _conversationHistoryCache[sessionKey].Count);
                        // Returns a copy so callers can't change the cached list outside the lock.
                        return new List<ConversationTurn>(_conversationHistoryCache[sessionKey]);
                    }
                }

                // Turns written to conversation_messages (PostgreSQL configured) are read back from
                // there, pairing the user and AI messages of each turn id.
                if (_pgService != null && Guid.TryParse(sessionKey.Split(':')[1], out var conversationGuid))
                {
                    // Asks for 40 messages, which holds 20 user-and-AI pairs when every turn is
                    // complete.
                    var messages = await _pgService.GetConversationMessagesAsync(conversationGuid, 40, cancellationToken);
                    // Grouping on TurnId pairs the two messages that
                    // StoreConversationTurnToDatabaseAsync writes for each turn. Stored importance
                    // is the integer 0–3 written on the store path: a stored 2 becomes 2/3 ≈ 0.67,
                    // and a null value is read as 1, giving ≈ 0.33.
                    var storedTurns = messages.GroupBy(m => m.TurnId)
                        .Select(g => (User: g.FirstOrDefault(m => m.Role == MessageRole.User), Ai: g.FirstOrDefault(m => m.Role == MessageRole.Assistant)))
                        .Where(p => p.User != null && p.Ai != null)
                        .Select(p => new ConversationTurn
                        {
                            TurnId = p.User!.TurnId,
                            UserInput = p.User.Content,
                            UserTimestamp = p.User.CreatedAt,
                            AssistantResponse = p.Ai!.Content,
                            AssistantTimestamp = p.Ai.CreatedAt,
                            Importance = (p.User.Importance ?? 1) / 3f
                        })
                        .OrderBy(t => t.UserTimestamp)
                        .ToList();
                    lock (_lockObject)
                    {
                        // Cached even when empty, so a session with no stored messages keeps
                        // returning an empty list from the cache until a turn is stored.
                        _conversationHistoryCache[sessionKey] = storedTurns;
                    }
                    return storedTurns;
                }

                // 从memory_retrieval工具检索
                var memoryRetrievalTool = _toolRegistry.GetTool("memory_retrieval");
                // Reached when no PostgreSQL service is injected or the session part of the key is
                // not a Guid.
                if (memoryRetrievalTool != null)
                {
                    // Matches the parameter set that GetAiResponseForTurnAsync sends, so both
                    // calls ask the tool for the same short-term memories.
                    var parameters = new Dictionary<string, object>
                    {
                        ["memory_type"] = "short_term",
                        ["max_count"] = 20, // 获取更多对话以支持压缩决策
                        ["user_id"] = sessionKey.Split(':')[0],
                        ["session_id"] = sessionKey.Split(':')[1],
                        ["use_cache"] = true,
                        ["ttl_seconds"] = 300
                    };

                    // The tool receives the user and session ids twice, in the parameters and in
                    // the UserInput it is executed with.
                    var result = await memoryRetrievalTool.ExecuteAsync(new UserInput
                    {
                        UserId = sessionKey.Split(':')[0],
                        SessionId = sessionKey.Split(':')[1],
                        Content = "获取对话历史",
                        Type = InputType.Text,
                        Timestamp = DateTime.UtcNow
                    }, parameters, default);

                    // A failed or empty tool result falls through to the warning and an empty
                    // list. Nothing is cached then, so the next call queries the tool again.
                    if (result.Success && result.Data != null)
                    {
                        // 分别处理用户输入和AI响应
                        var conversationTurns = new List<ConversationTurn>();

                        // A successful result whose Data is not an array, or is an empty array,
                        // leaves conversationTurns empty. That empty list is still cached below,
                        // unlike a failed result.
                        if (result.Data is Array memories && memories.Length > 0)
                        {
                            // Keyed by turn id: a second user-input memory with the same turn id
                            // replaces the first.
                            var userInputTurns = new Dictionary<string, ConversationTurn>(); // 使用turn_id作为键

                            // 转换Memory对象为对话轮次
                            foreach (var memory in memories)
                            {
                                if (memory != null)
                                {
                                    // Returns null for anything but a short-term user-input memory
                                    // with a turn_id. AI-response memories in the same array are
                                    // skipped here and fetched per turn below.
                                    var turn = ParseMemoryToConversationTurn(memory);
                                    if (turn != null && turn.TurnId != Guid.Empty)
                                    {
                                        userInputTurns[turn.TurnId.ToString()] = turn;
                                    }
                                }
                            }

                            // 为每个用户输入匹配对应的AI响应
                            foreach (var userTurn in userInputTurns.Values)
                            {
                                // One extra tool call per user turn, each fetching the whole
                                // short-term set again. With 20 user turns that is 21 tool calls
                                // for one history load.
                                var response = await GetAiResponseForTurnAsync(
                                    sessionKey.Split(':')[0],
                                    sessionKey.Split(':')[1],
                                    userTurn.TurnId.ToString(),
                                    cancellationToken);

                                // A turn without a matching AI response is dropped entirely, so
                                // history only holds complete exchanges.
                                if (!string.IsNullOrEmpty(response))
                                {
                                    // Fills in the response on the parsed turn, which was created
                                    // with an empty AssistantResponse.
                                    userTurn.AssistantResponse = response;
                                    conversationTurns.Add(userTurn);
                                }
                                else
                                {
                                    _logger.LogWarning("未找到轮次 {0} 的AI响应", userTurn.TurnId);
                                }
                            }
                        }

                        // 按时间戳排序
                        conversationTurns = conversationTurns.OrderBy(t => t.UserTimestamp).ToList();

                        lock (_lockObject)
                        {
                            // This overwrites the session entry. A turn added by
                            // StoreConversationTurnAsync during the awaits above is lost from the
                            // cache.
                            _conversationHistoryCache[sessionKey] = conversationTurns;
                        }

                        _logger.LogInformation("从数据库检索到 {0} 条完整对话历史", conversationTurns.Count);
                        return conversationTurns;
                    }
                }

                // Reached when the tool is missing or its result failed or had null Data.
                _logger.LogWarning("无法从数据库检索对话历史");
                return new List<ConversationTurn>();
            }
            catch (Exception ex)
            {
                // PostgreSQL and tool errors both end here with an empty list, which
                // GetIntelligentContextAsync turns into an empty context.
                _logger.LogError(ex, "从数据库检索对话历史失败");
                return new List<ConversationTurn>();
            }
        }

        /// <summary>
        /// 存储对话轮次到数据库
        /// </summary>
        private async Task StoreConversationTurnToDatabaseAsync(ConversationTurn turn, string userId, string sessionId, CancellationToken cancellationToken)
        {
            // With PostgreSQL configured, a sessionId that does not parse as a Guid gets a new
            // random conversation id on every call. Reads query PostgreSQL only when the session
            // part parses as a Guid.
            try
            {
                // 优先使用PostgreSQL服务（如果已配置）
                if (_pgService != null)
                {
                    // 解析或创建 conversation_id
                    var conversationGuid = Guid.TryParse(sessionId, out var parsedCid) ? parsedCid : Guid.NewGuid();
                    // Both messages carry this turn id; the read path groups on it to rebuild the
                    // pair.
                    var turnGuid = turn.TurnId;

                    // ==================================================================================
                    // 步骤1：创建或更新 conversations 父记录
                    // ==================================================================================
                    await _pgService.UpsertConversationAsync(
                        id: conversationGuid,
                        userId: userId,
                        title: $"对话-{sessionId.Substring(0, Math.Min(8, sessionId.Length))}",
                        metadata: null
                    );

                    // ==================================================================================
                    // 步骤2：写入用户输入
                    // ==================================================================================
                    var userMsgId = Guid.NewGuid();

                    // User input is seq 0 and the AI response is seq 1 under the same turn id,
                    // which orders the pair within the turn.
                    await _pgService.AddConversationMessageAsync(
                        id: userMsgId,
                        conversationId: conversationGuid,
                        turnId: turnGuid,
                        role: 0,
                        content: turn.UserInput ?? string.Empty,
                        createdAt: default,
                        tokens: (turn.UserInput?.Length ?? 0) / 4, // 近似估算
                        importance: (short)Math.Min((int)(turn.Importance * 3f), 3),
                        metadata: new Dictionary<string, object>
                        {
                            ["timestamp"] = (turn.UserTimestamp ?? DateTime.UtcNow).ToString("O")
                        }
                    );

                    // ==================================================================================
                    // 步骤3：写入AI响应
                    // ==================================================================================
                    var aiMsgId = Guid.NewGuid();

                    // Importance becomes an integer by truncation: 0.75×3 = 2.25 becomes 2, 1.0
                    // becomes 3 and 0.5 becomes 1. Tokens are estimated at four characters each,
                    // so a 200-character reply records 50. The turn built by
                    // StoreConversationTurnAsync sets no AssistantTimestamp, so the timestamp
                    // metadata here falls back to the current UTC time.
                    await _pgService.AddConversationMessageAsync(
                        id: aiMsgId,
                        conversationId: conversationGuid,
                        turnId: turnGuid,
                        role: 1,
                        content: turn.AssistantResponse ?? string.Empty,
                        createdAt: default,
                        tokens: (turn.AssistantResponse?.Length ?? 0) / 4, // 近似估算
                        importance: (short)Math.Min((int)(turn.Importance * 3f), 3),
                        metadata: new Dictionary<string, object>
                        {
                            ["timestamp"] = (turn.AssistantTimestamp ?? DateTime.UtcNow).ToString("O")
                        }
                    );

                    _logger.LogInformation("对话轮次已存储到conversation_messages表，turnId: {0}, conversationId: {1}",
                        turnGuid, conversationGuid);

                    // Once PostgreSQL is configured, the memory_storage tool is never used, even
                    // as a backup.
                    return;
                }

                // 备用方案：如果PostgreSQL服务未配置，尝试调用memory_storage工具
                _logger.LogWarning("PostgreSQL服务未注入，回退到memory_storage工具存储");

                // Fallback path. The "input_type" and "turn_id" metadata written here are what
                // ParseMemoryToConversationTurn and GetAiResponseForTurnAsync match on when
                // reading back.
                var memoryStorageTool = _toolRegistry.GetTool("memory_storage");
                // If the registry has no memory_storage tool either, the turn reaches no store and
                // only the warning below is logged.
                if (memoryStorageTool != null)
                {
                    // 存储用户输入
                    var userMemoryParams = new Dictionary<string, object>
                    {
                        ["user_id"] = userId,
                        ["session_id"] = sessionId,
                        ["content"] = turn.UserInput ?? string.Empty,
                        ["type"] = "short_term",
                        ["importance"] = "medium",
                        ["tags"] = new[] { "conversation", "user_input" },
                        ["metadata"] = new Dictionary<string, object>
                        {
                            ["turn_id"] = turn.TurnId,
                            ["timestamp"] = (turn.UserTimestamp ?? DateTime.UtcNow).ToString("O"),
                            ["importance"] = turn.Importance,
                            ["input_type"] = "user"
                        }
                    };

                    // If this call throws, the AI response below is never stored. Readers then
                    // drop the user turn as incomplete.
                    await memoryStorageTool.ExecuteAsync(new UserInput
                    {
                        UserId = userId,
                        SessionId = sessionId,
                        Content = turn.UserInput ?? string.Empty,
                        Type = InputType.Text,
                        Timestamp = turn.UserTimestamp ?? DateTime.UtcNow
                    }, userMemoryParams, default);

                    // 存储AI响应
                    var aiMemoryParams = new Dictionary<string, object>
                    {
                        ["user_id"] = userId,
                        ["session_id"] = sessionId,
                        ["content"] = turn.AssistantResponse ?? string.Empty,
                        ["type"] = "short_term",
                        ["importance"] = "medium",
                        ["tags"] = new[] { "conversation", "ai_response" },
                        ["metadata"] = new Dictionary<string, object>
                        {
                            ["turn_id"] = turn.TurnId,
                            ["timestamp"] = (turn.AssistantTimestamp ?? DateTime.UtcNow).ToString("O"),
                            ["importance"] = turn.Importance,
                            ["input_type"] = "ai"
                        }
                    };

                    // Stored second, with input_type "ai" and the same turn_id;
                    // GetAiResponseForTurnAsync searches for exactly that pair.
                    await memoryStorageTool.ExecuteAsync(new UserInput
                    {
                        UserId = userId,
                        SessionId = sessionId,
                        Content = turn.AssistantResponse ?? string.Empty,
                        Type = InputType.Text,
                        Timestamp = turn.AssistantTimestamp ?? DateTime.UtcNow
                    }, aiMemoryParams, default);

                    _logger.LogDebug("对话轮次已存储到数据库（memories表），轮次ID: {0}", turn.TurnId);
                    return;
                }

                _logger.LogWarning("记忆存储工具不可用，无法持久化对话历史");
            }
            catch (Exception ex)
            {
                // Every storage error is swallowed here, so StoreConversationTurnAsync goes on to
                // cache the turn as if it had been persisted.
                _logger.LogError(ex, "存储对话轮次到数据库失败");
            }
        }

        /// <summary>
        /// 获取对应用户输入轮次的AI响应
        /// </summary>
        private async Task<string> GetAiResponseForTurnAsync(string userId, string sessionId, string turnId, CancellationToken cancellationToken)
        {
            // Called once per user turn from the tool path of
            // GetConversationHistoryFromDatabaseAsync; the search is a linear scan of the array
            // the tool returns.
            try
            {
                var memoryRetrievalTool = _toolRegistry.GetTool("memory_retrieval");
                if (memoryRetrievalTool != null)
                {
                    // 检索所有短期记忆
                    var parameters = new Dictionary<string, object>
                    {
                        ["memory_type"] = "short_term",
                        ["max_count"] = 20,
                        ["user_id"] = userId,
                        ["session_id"] = sessionId,
                        ["use_cache"] = true,
                        ["ttl_seconds"] = 300
                    };

                    var result = await memoryRetrievalTool.ExecuteAsync(new UserInput
                    {
                        UserId = userId,
                        SessionId = sessionId,
                        Content = "获取对话历史",
                        Type = InputType.Text,
                        Timestamp = DateTime.UtcNow
                    }, parameters, default);

                    // Only an array result is searched; any other data shape yields an empty
                    // string.
                    if (result.Success && result.Data != null && result.Data is Array memories && memories.Length > 0)
                    {
                        foreach (var memory in memories)
                        {
                            // Per-memory errors are caught, so one malformed entry does not stop
                            // the scan.
                            try
                            {
                                // 使用动态类型来访问Memory属性
                                dynamic dynamicMemory = memory;

                                // 检查Memory是否为null
                                if (dynamicMemory?.Memory != null)
                                {
                                    // A memory object without a Memory member makes the dynamic
                                    // access throw a RuntimeBinderException. Metadata that is not
                                    // a Dictionary<string, object> fails the cast below. The inner
                                    // catch turns either case into a skip.
                                    dynamic actualMemory = dynamicMemory.Memory;

                                    // 将Metadata转换为Dictionary来访问
                                    var metadata = (Dictionary<string, object>)actualMemory.Metadata;

                                    // 检查是否为AI响应且匹配轮次ID
                                    if (metadata.TryGetValue("input_type", out var inputType))
                                    {
                                        // The role is checked first, so a user-input memory with
                                        // the same turn_id is never returned as a response.
                                        if (inputType?.ToString() == "ai" && metadata.TryGetValue("turn_id", out var memoryTurnId))
                                        {
                                            // Matches on the string form, so a stored Guid and a
                                            // stored string compare equal when their text matches.
                                            if (memoryTurnId?.ToString() == turnId)
                                            {
                                                _logger.LogDebug("找到匹配的AI响应，轮次ID: {0}", turnId);
                                                // The first match wins if several AI memories share
                                                // a turn id.
                                                return (string)actualMemory.Content;
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception memEx)
                            {
                                _logger.LogWarning("解析AI响应记忆失败，跳过: {0}", memEx.Message);
                            }
                        }
                    }
                }

                _logger.LogWarning("未找到轮次 {0} 的AI响应", turnId);
                // An empty string means "not found"; the caller treats it as a missing response.
                return string.Empty;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "获取AI响应失败，轮次ID: {0}", turnId);
                return string.Empty;
            }
        }

        /// <summary>
        /// 解析Memory对象为对话轮次
        /// </summary>
        private ConversationTurn ParseMemoryToConversationTurn(object memory)
        {
            // Any failure, such as a turn_id that Guid.Parse rejects or a cast that does not fit
            // the memory's members, returns null so the caller skips that memory.
            try
            {
                // 使用dynamic处理不同的Memory包装类型
                dynamic dynamicMemory = memory;

                // 检查Memory是否为null
                if (dynamicMemory?.Memory == null)
                {
                    // Both a null memory and a wrapper whose Memory is null return null here.
                    _logger.LogDebug("记忆数据不是有效的MemoryResult或Memory为null");
                    return null;
                }

                // 使用dynamic类型访问Memory属性
                dynamic actualMemory = dynamicMemory.Memory;

                // 检查记忆类型
                int memoryType = (int)actualMemory.Type;
                // Memories of any other type are ignored even if the tool returned them.
                if (memoryType != (int)MemoryType.ShortTerm)
                {
                    _logger.LogDebug("记忆类型不是短期记忆类型: {0}", memoryType);
                    return null;
                }

                // 将Metadata转换为Dictionary来访问
                var metadata = (Dictionary<string, object>)actualMemory.Metadata;

                // 检查输入类型
                if (!metadata.TryGetValue("input_type", out var inputType) || inputType?.ToString() != "user")
                {
                    // User inputs are recognised only by the "input_type" value "user" that the
                    // memory_storage path writes.
                    _logger.LogDebug("记忆不是用户输入类型，跳过");
                    return null;
                }

                // 获取并验证必须的 turn_id
                if (!metadata.TryGetValue("turn_id", out var turnIdObj) || string.IsNullOrEmpty(turnIdObj?.ToString()))
                {
                    _logger.LogDebug("记忆缺少turn_id，跳过");
                    return null;
                }

                var turnId = turnIdObj.ToString();
                // Importance reverses the 0–3 scale; for example, a stored 2 gives about 0.67.
                // Metadata is copied into a new dictionary, so changes on the turn do not reach
                // the memory's own dictionary.
                var turn = new ConversationTurn
                {
                    TurnId = Guid.Parse(turnId),
                    UserInput = (string)actualMemory.Content,
                    AssistantResponse = string.Empty,
                    UserTimestamp = (DateTime)actualMemory.CreatedAt,
                    Importance = (int)actualMemory.Importance / 3.0f, // 转换为0-1范围
                    Metadata = new Dictionary<string, object>(metadata)
                };

                // A null Content makes this log line throw on UserInput.Length, so the catch
                // returns null and that memory is skipped.
                _logger.LogDebug("成功解析用户输入记忆，轮次ID: {0}, 内容: {1}",
                    turnId, turn.UserInput.Substring(0, Math.Min(turn.UserInput.Length, 50)));

                return turn;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "解析记忆数据为对话轮次失败");
                return null;
            }
        }

        #endregion

        #region 私有方法 - 内存管理

        /// <summary>
        /// 获取对话历史
        /// </summary>
        private List<ConversationTurn> GetConversationHistory(string sessionKey)
        {
            lock (_lockObject)
            {
                // Returns a copy taken under the lock, or an empty list for an unknown session.
                return _conversationHistoryCache.ContainsKey(sessionKey)
                    ? new List<ConversationTurn>(_conversationHistoryCache[sessionKey])
                    : new List<ConversationTurn>();
            }
        }

        #endregion

        #region 私有方法 - 上下文处理

        /// <summary>
        /// 确定最大上下文长度
        /// </summary>
        private int DetermineMaxContextLength(string currentInput, List<ConversationTurn> conversationHistory)
        {
            // Limits grow in steps on top of 2000 and are capped at 5000. For example, long input
            // plus more than 20 turns plus average importance above 0.7 gives 2000+1000+1000+500 =
            // 4500.
            var baseLength = 2000; // 基础上下文长度

            // 根据当前输入复杂度调整
            if (currentInput.Length > 500)
            {
                // Needs strictly more than 500 characters, so input of exactly 500 does not
                // qualify.
                baseLength += 1000; // 复杂问题需要更多上下文
            }

            // 根据对话历史长度调整
            if (conversationHistory.Count > 20)
            {
                // Needs strictly more than 20 turns, counted over the loaded history, including
                // turns appended to the cache since it was loaded.
                baseLength += 1000; // 长期对话需要更多历史上下文
            }

            // 根据重要性调整
            var avgImportance = conversationHistory.Average(t => t.Importance);
            // Averaged over every turn. For importances 0.9, 0.8 and 0.5 the mean is about 0.73,
            // so the 500 is added.
            if (avgImportance > 0.7f)
            {
                baseLength += 500; // 重要对话需要完整上下文
            }

            return Math.Min(baseLength, 5000); // 设置上限
        }

        /// <summary>
        /// 计算上下文质量
        /// </summary>
        private float CalculateContextQuality(ContextCompressionResult compressionResult)
        {
            // The strategy penalty stacks on the ratio penalty, except KeepAll, which resets
            // quality to 1.0. For example, a ratio of 0.2 with Summarize gives 1.0−0.3−0.3 = 0.4.
            var quality = 1.0f;

            // 压缩率影响质量
            if (compressionResult.CompressionRatio < 0.3f)
            {
                // Ratios from 0.3 to 0.8 inclusive carry no ratio penalty.
                quality -= 0.3f; // 过度压缩质量下降
            }
            else if (compressionResult.CompressionRatio > 0.8f)
            {
                // For example, a ratio of 0.9 with SelectiveKeep gives 1.0−0.1−0.1 = 0.8.
                quality -= 0.1f; // 过少压缩可能包含噪音
            }

            // 策略影响质量
            switch (compressionResult.Strategy)
            {
                // A strategy not listed in this switch gets no strategy penalty, only the ratio
                // one.
                case CompressionStrategy.KeepAll:
                    quality = 1.0f;
                    break;
                case CompressionStrategy.SelectiveKeep:
                    quality -= 0.1f;
                    break;
                case CompressionStrategy.Hybrid:
                    quality -= 0.2f;
                    break;
                case CompressionStrategy.Summarize:
                    quality -= 0.3f;
                    break;
            }

            // Keeps the result at 0.1 or above, though the shown penalties bottom out at 0.4.
            return Math.Max(quality, 0.1f); // 最低质量0.1
        }

        #endregion

        #region 私有方法 - 对话评估

        /// <summary>
        /// 评估对话轮次重要性
        /// </summary>
        private Task<float> EvaluateTurnImportanceAsync(string userInput, string aiResponse, CancellationToken cancellationToken)
        {
            // A null userInput or aiResponse throws at the length sum, and the catch returns 0.5,
            // the same as the base.
            try
            {
                var importance = 0.5f; // 基础重要性

                // 根据内容长度判断
                var contentLength = userInput.Length + aiResponse.Length;
                // Length adds at most 0.2, reached at 400 combined characters. For example, 100
                // characters add 0.05.
                importance += Math.Min(contentLength / 2000f, 0.2f);

                // 根据关键词判断
                var keywords = new[] { "重要", "关键", "决定", "选择", "计划", "任务", "问题", "错误", "帮助", "谢谢" };
                // The keywords are Chinese, so lower-casing does not affect their matches. Each
                // keyword counts once no matter how often it appears.
                var content = (userInput + " " + aiResponse).ToLowerInvariant();
                var keywordCount = keywords.Count(keyword => content.Contains(keyword));
                // For example, three distinct keywords add 0.15.
                importance += keywordCount * 0.05f;

                // 根据是否有问题判断
                if (userInput.Contains("?") || userInput.Contains("？"))
                {
                    // Only the user's text is checked, for an ASCII or full-width question mark; a
                    // question mark in the reply adds nothing.
                    importance += 0.1f; // 包含问题的对话更重要
                }

                // 根据情绪判断
                var emotionWords = new[] { "喜欢", "讨厌", "高兴", "生气", "担心", "兴奋", "失望" };
                // Emotion words are matched in the same combined, lower-cased text as the
                // keywords.
                var emotionCount = emotionWords.Count(word => content.Contains(word));
                // A worked total: 400 or more characters (0.2), three keywords (0.15), a question
                // (0.1) and one emotion word (0.05) on the 0.5 base give exactly 1.0.
                importance += emotionCount * 0.05f;

                // Capped at 1.0. The base 0.5 plus length, keywords, the question mark and emotion
                // words can exceed it.
                return Task.FromResult(Math.Min(importance, 1.0f));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "评估对话重要性失败");
                // Stored in PostgreSQL, this becomes importance 1, since 0.5×3 = 1.5 truncates to
                // 1.
                return Task.FromResult(0.5f);
            }
        }

        #endregion
    }
}
