/*
 * Exposes stored memories as a routing tool: ExecuteAsync reads loosely typed parameters, picks
 * one of three retrieval paths, drops entries without content and wraps the rest in a ToolResult
 * with counts and a short preview. A time window, or a valid memory type together with a query,
 * fetches a candidate set by conditions and, when a query is given, rescores it with semantic
 * scores. A query alone runs a vector lookup, loads each hit by id in parallel, falls back to a
 * keyword query when nothing loads, and then pulls in memories from the same turn. Anything else
 * is a plain condition query. The tool holds only the manager and logger, so calls share no state.
 */
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Intent;
using Sydario.IntelligentRouting.Tools;
using Sydario.Memory.Core;
using Sydario.Memory.Models;
using WslContainerd.Logging.Abstractions;

using System.Linq;

namespace Sydario.Memory.Tools;

/// <summary>
/// 记忆检索工具 - 负责检索存储的记忆信息
/// </summary>
public class MemoryRetrievalTool : ITool
{
    /// <summary>
    /// Sole data source for every path: condition queries, semantic relevance lookups, single loads
    /// by id and same-turn lookups all go through it.
    /// </summary>
    private readonly IMemoryManager _memoryManager;
    private readonly IWslContainerdLogger _logger;

    /// <summary>
    /// Both dependencies are required; a null argument throws at construction rather than at the
    /// first call.
    /// </summary>
    public MemoryRetrievalTool(IMemoryManager memoryManager, IWslContainerdLogger logger)
    {
        _memoryManager = memoryManager ?? throw new ArgumentNullException(nameof(memoryManager));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Copied into ToolName on every result this tool returns, including failures.
    /// </summary>
    public string Name => "memory_retrieval";
    public string Description => "检索相关记忆信息，支持按用户、会话、类型等条件查询";
    public string Version => "1.0.0";
    public ToolCategory Category => ToolCategory.Data; // 使用Data分类，表示数据检索
    public int Priority => 1; // 最高优先级
    public bool IsAvailable => true;

    /// <summary>
    /// A new array is built on each access. Only user_id is required, and ValidateParameters checks
    /// only that one. ExecuteAsync does not read these DefaultValue entries; it repeats the
    /// defaults 10, true and 0 itself, so changing one requires changing the other.
    /// </summary>
    public ToolParameter[] SupportedParameters => new[]
    {
        new ToolParameter
        {
            Name = "user_id",
            Type = typeof(string),
            Description = "用户ID",
            IsRequired = true
        },
        new ToolParameter
        {
            Name = "query",
            Type = typeof(string),
            Description = "查询内容",
            IsRequired = false
        },
        new ToolParameter
        {
            Name = "memory_type",
            Type = typeof(string),
            Description = "记忆类型",
            IsRequired = false
        },
        new ToolParameter
        {
            Name = "max_count",
            Type = typeof(int),
            Description = "最大返回数量",
            IsRequired = false,
            DefaultValue = 10
        },
        new ToolParameter
        {
            Name = "session_id",
            Type = typeof(string),
            Description = "会话ID",
            IsRequired = false
        },
        new ToolParameter
        {
            Name = "use_cache",
            Type = typeof(bool),
            Description = "是否启用缓存（工具层开关）",
            IsRequired = false,
            DefaultValue = true
        },
        new ToolParameter
        {
            Name = "ttl_seconds",
            Type = typeof(int),
            Description = "检索结果短TTL（秒）- 透传+todo",
            IsRequired = false,
            DefaultValue = 0
        },
        new ToolParameter
        {
            Name = "created_after",
            Type = typeof(string),
            Description = "时间窗起点 ISO（含）",
            IsRequired = false
        },
        new ToolParameter
        {
            Name = "created_before",
            Type = typeof(string),
            Description = "时间窗终点 ISO（不含，半开区间）",
            IsRequired = false
        }
    };

    /// <summary>
    /// A new array is built on each access.
    /// </summary>
    public IntentType[] SupportedIntents => new[]
    {
        IntentType.QUERY,
        IntentType.UNKNOWN, // 支持UNKNOWN意图，作为默认工具
        IntentType.CONVERSATION
    };

    /// <summary>
    /// 执行记忆检索
    /// </summary>
    public async Task<ToolResult> ExecuteAsync(UserInput input, Dictionary<string, object> parameters, CancellationToken cancellationToken = default)
    {
        // The whole body sits in one try, so any exception, including a missing user_id key or a
        // manager call that throws, becomes a failed result rather than propagating.
        try
        {
            // The indexer throws KeyNotFoundException when user_id is absent, and a null value
            // throws on ToString; both land in the outer catch. Only a value whose text is empty
            // reaches the explicit check below.
            var userId = parameters["user_id"].ToString();
            if (string.IsNullOrEmpty(userId))
            {
                return new ToolResult
                {
                    ToolName = Name,
                    Success = false,
                    ErrorMessage = "用户ID不能为空"
                };
            }

            // An absent key yields an empty string. A key that is present but holds null throws on
            // ToString and ends in the outer catch.
            var query = parameters.GetValueOrDefault("query", "")!.ToString();
            // Goes through GetIntValue so that JsonElement values from deserialized input are
            // accepted as well as boxed numbers and numeric strings.
            var maxCount = GetIntValue(parameters, "max_count", 10);
            var memoryType = parameters.GetValueOrDefault("memory_type", "")!.ToString();
            var sessionId = parameters.GetValueOrDefault("session_id", "")!.ToString();
            // Caching stays on unless the key is present and its text parses as a boolean; "false"
            // or "False" turns it off, while an unparseable value such as "no" leaves it on.
            var useCache = parameters.ContainsKey("use_cache") && bool.TryParse(parameters["use_cache"].ToString(), out var uc) ? uc : true;
            // Zero or a negative value means no override; only a positive value is passed on as
            // OverrideResultCacheTtlSeconds.
            var ttlSeconds = GetIntValue(parameters, "ttl_seconds", 0);

            // 时间窗参数（可选）
            var createdAfter = TryParseDateTime(parameters.GetValueOrDefault("created_after", null)?.ToString());
            // An unparseable bound is silently treated as absent, so a malformed created_before
            // with a valid created_after still gives a one-sided window.
            var createdBefore = TryParseDateTime(parameters.GetValueOrDefault("created_before", null)?.ToString());
            // One parsed bound is enough to select the window path.
            var hasTimeWindow = createdAfter.HasValue || createdBefore.HasValue;

            // Assigned on every branch below before the shared validity filter.
            MemoryResult[] memories;
            // The router adds the current session_id to every call, so the session narrows only a
            // time window; a memory type also narrows a query.
            var hasTypeFilter = Enum.TryParse<MemoryType>(memoryType, out _);

            // A type filter without a query, and without a window, falls through to the plain
            // condition query at the end. A query with an unrecognised memory_type string takes
            // the semantic path and ignores the type.
            if (hasTimeWindow || (hasTypeFilter && !string.IsNullOrWhiteSpace(query)))
            {
                // 时间窗优先：先按时间窗获取候选，再在候选集上做语义相似度重排
                _logger.LogInformation("MemoryRetrievalTool 时间窗优先检索，用户: {0}, after={1}, before={2}, TopK: {3}", userId, createdAfter, createdBefore, maxCount);

                // 候选数量：放大候选（至少 maxCount 的 5 倍，设上限 200）
                var candidateLimit = Math.Min(Math.Max(maxCount * 5, 50), 200);

                // candidateLimit clamps maxCount × 5 to the range 50..200: maxCount 5 gives 50, 10
                // gives 50, 30 gives 150, 50 gives 200. Session is applied only when a window
                // exists, so type plus query without a window searches across sessions. An
                // unparseable memory_type gives no type filter.
                var windowQuery = new MemoryQuery
                {
                    UserId = userId,
                    SessionId = string.IsNullOrEmpty(sessionId) || !hasTimeWindow ? null : sessionId,
                    Keyword = null,
                    MaxResults = candidateLimit,
                    CreatedAfter = createdAfter,
                    CreatedBefore = createdBefore,
                    Types = string.IsNullOrEmpty(memoryType) 
                        ? null
                        : (Enum.TryParse<MemoryType>(memoryType, out var mt) ? new[] { mt } : null),
                    UseCache = useCache,
                    OverrideResultCacheTtlSeconds = ttlSeconds > 0 ? ttlSeconds : null
                };

                // The condition query returns the candidates; with a query they are only rescored
                // below, never widened.
                var windowResults = await _memoryManager.RetrieveMemoriesAsync(windowQuery, cancellationToken);

                // 有 query 时在候选集上做语义二次重排
                if (!string.IsNullOrWhiteSpace(query) && windowResults.Length > 0)
                {
                    // candidateLimit is never below 50, so this always asks for 50 semantic hits.
                    // The semantic search is not limited to the window; its scores only matter for
                    // ids also in the candidate set.
                    var semanticRaw = await _memoryManager.GetRelevantMemoriesAsync(userId, query, Math.Min(candidateLimit, 50), cancellationToken);
                    var semantic = semanticRaw;
                    // ToDictionary throws if two hits share a MemoryId ignoring case, which would
                    // end in the outer catch. Ids are matched case-insensitively.
                    var scoreById = semantic
                        .ToDictionary(r => r.MemoryId, r => r.RelevanceScore, StringComparer.OrdinalIgnoreCase);

                    // Candidates without a Memory are dropped here, since their Id is read below.
                    memories = windowResults
                        .Where(r => r.Memory != null)
                        .Select(r =>
                        {
                            // Memory.Id is looked up against the semantic MemoryId keys.
                            if (scoreById.TryGetValue(r.Memory.Id!, out var semScore))
                            {
                                // The semantic score replaces the candidate's own score even when
                                // it is lower.
                                r.RelevanceScore = semScore;
                                r.MatchReason = "时间窗∩语义";
                            }
                            else
                            {
                                // 时间窗内但未在语义Top内：保留为次相关（低权重）
                                r.RelevanceScore = Math.Max(r.RelevanceScore, 0.2f);
                                // Unmatched candidates keep their own score, raised to at least
                                // 0.2: 0.05 becomes 0.2 while 0.7 stays 0.7, so an unmatched
                                // candidate can outrank a matched one with a low semantic score.
                                r.MatchReason = "时间窗";
                            }
                            // The result objects returned by the manager are modified in place,
                            // then sorted by score, newest first on ties, and cut to maxCount.
                            return r;
                        })
                        .OrderByDescending(r => r.RelevanceScore)
                        .ThenByDescending(r => r.Memory?.CreatedAt)
                        .Take(maxCount)
                        .ToArray();
                }
                else
                {
                    // Reached with no query or an empty candidate set: newest first, cut to
                    // maxCount. Entries with a null Memory have a null CreatedAt and sort last;
                    // the final validity filter removes them.
                    memories = windowResults
                        .OrderByDescending(r => r.Memory?.CreatedAt)
                        .Take(maxCount)
                        .Select(r =>
                        {
                            // A reason already set by the manager is kept; only empty ones become
                            // the window label.
                            r.MatchReason = string.IsNullOrEmpty(r.MatchReason) ? "时间窗" : r.MatchReason;
                            return r;
                        })
                        .ToArray();
                }
            }
            else if (!string.IsNullOrWhiteSpace(query))
            {
                // 语义检索路径（过滤孤儿向量）
                _logger.LogInformation("MemoryRetrievalTool 采用向量检索，用户: {0}, TopK: {1}", userId, maxCount);
                // Asks for exactly maxCount hits, so filtering and failed loads below can leave
                // fewer than maxCount results before siblings are added.
                var relevanceMemoriesRaw = await _memoryManager.GetRelevantMemoriesAsync(userId, query, maxCount, cancellationToken);

                // 过滤32位十六进制孤儿向量
                var relevanceMemories = relevanceMemoriesRaw;
                // Drops any hit whose id is exactly 32 characters with no hyphen; an id of any
                // other length, or one containing a hyphen, passes.
                var filteredRelevanceMemories = relevanceMemories
                    .Where(r => !(r.MemoryId.Length == 32 && !r.MemoryId.Contains("-")))
                    .ToList();
                // Counted against the raw hit list so the warning reports how many ids the rule
                // above removed.
                var filteredCount = relevanceMemories.Length - filteredRelevanceMemories.Count;
                if (filteredCount > 0)
                    _logger.LogWarning("记忆检索已过滤 {0} 个32位十六进制ID（孤儿向量）", filteredCount);

                // Each hit is loaded by id. Task.WhenAll enumerates this sequence, so all loads
                // start together. Each lambda catches its own errors and returns null, so one
                // failed load does not fail the batch.
                var getMemoryTasks = filteredRelevanceMemories.Select(async relevance =>
                {
                    try
                    {
                        // A null here means the vector hit has no stored memory behind it; it is
                        // skipped like a failed load.
                        var memory = await _memoryManager.GetMemoryAsync(relevance.MemoryId, cancellationToken);
                        if (memory == null)
                        {
                            _logger.LogDebug("跳过孤儿向量: {0}", relevance.MemoryId);
                            return null;
                        }
                        // The relevance breakdown is copied from the hit, and CompositeScore
                        // mirrors RelevanceScore.
                        return new MemoryResult
                        {
                            Memory = memory,
                            RelevanceScore = relevance.RelevanceScore,
                            SemanticSimilarity = relevance.SemanticSimilarity,
                            TimeDecayScore = relevance.TimeDecayScore,
                            AccessFrequencyScore = relevance.AccessFrequencyScore,
                            ImportanceScore = relevance.ImportanceScore,
                            CompositeScore = relevance.RelevanceScore, // 保持语义主导
                            MatchReason = "向量检索"
                        };
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning("获取记忆失败: {0}, 错误: {1}", relevance.MemoryId, ex.Message);
                        return null;
                    }
                });

                // WhenAll keeps the input order, so surviving results stay in the relevance order
                // of the filtered hits.
                var resultsArray = await Task.WhenAll(getMemoryTasks);
                var memoryResults = new List<MemoryResult>(relevanceMemories.Length);
                // Nulls from skipped or failed loads are removed.
                memoryResults.AddRange(resultsArray.Where(r => r != null)!);

                List<MemoryResult> baseResults;
                // Zero happens when no hits came back, every id was filtered out, or every load
                // returned null or failed.
                if (memoryResults.Count == 0)
                {
                    // 无任何向量候选，执行文本回退查询
                    _logger.LogWarning("向量检索有效结果为0，触发PostgreSQL文本回退");
                    // The keyword fallback uses only user, keyword and limit; session, type, cache
                    // and TTL settings are not applied here.
                    var fallbackQuery = new MemoryQuery { UserId = userId, Keyword = query, MaxResults = maxCount };
                    var fallback = await _memoryManager.RetrieveMemoriesAsync(fallbackQuery, cancellationToken);

                    // 为回退结果设置一个可解释的匹配原因，避免前端看到“match_reason”为空
                    baseResults = fallback.Select(fr =>
                    {
                        // Overwrites whatever reason the manager set on each fallback result.
                        fr.MatchReason = "PostgreSQL 文本回退";
                        return fr;
                    }).ToList();

                    // 兄弟联带（回退）：仅基于已有结果的 turn_id 联带同轮其他记忆
                    try
                    {
                        // Seeds the de-duplication set with the ids already present so siblings
                        // never repeat them. This set compares ids case-sensitively.
                        var seenIds = new HashSet<string>(baseResults.Where(r => r.Memory != null).Select(r => r.Memory!.Id!));
                        // Collects at most the first two distinct turn_id values, in result order,
                        // from entries whose metadata carries one.
                        var turnIds = baseResults
                            .Select(r => r.Memory?.Metadata != null && r.Memory.Metadata.TryGetValue("turn_id", out var t) ? t?.ToString() : null)
                            .Where(t => !string.IsNullOrEmpty(t))
                            .Distinct()
                            .Take(2)
                            .ToArray();
                        if (turnIds.Length > 0)
                        {
                            var allSiblings = new List<MemoryItem>();
                            foreach (var tid in turnIds!)
                            {
                                // Turns are queried one after another, each for up to maxCount
                                // siblings.
                                var siblings = await _memoryManager.QueryByTurnIdAsync(userId, tid!, maxCount, cancellationToken);
                                allSiblings.AddRange(siblings!);
                            }

                            foreach (var s in allSiblings)
                            {
                                // Siblings without an id, or already seen, are skipped; the set is
                                // updated so a memory shared by both turns is added once.
                                if (!string.IsNullOrEmpty(s.Id) && !seenIds.Contains(s.Id!))
                                {
                                    seenIds.Add(s.Id!);
                                    // The fixed 0.5 places siblings between stronger and weaker
                                    // hits. With maxCount 5, scores 0.9, 0.6, 0.4, 0.3, 0.2 and
                                    // two siblings, the final list is 0.9, 0.6, 0.5, 0.5, 0.4.
                                    baseResults.Add(new MemoryResult
                                    {
                                        Memory = s,
                                        RelevanceScore = 0.5f,
                                        MatchReason = "同轮联带(回退)"
                                    });
                                }
                            }
                        }

                        // 最终排序与截断
                        memories = baseResults
                            .OrderByDescending(r => r.RelevanceScore)
                            .ThenByDescending(r => r.Memory?.CreatedAt)
                            .Take(maxCount)
                            .ToArray();
                    }
                    catch
                    {
                        // On any failure while adding siblings, the results gathered so far are
                        // returned unsorted and untruncated, so siblings added before the failure
                        // can push the count past maxCount.
                        memories = baseResults.ToArray();
                    }
                }
                else
                {
                    var memoryResultsList = memoryResults;
                    // Copied into a new list so siblings are appended to baseResults rather than
                    // to memoryResults.
                    baseResults = memoryResultsList.ToList();

                    // 兄弟联带（语义路径）：为已有结果的 turn_id 联带同轮其他记忆，补足上下文
                    try
                    {
                        // Same sibling expansion as in the fallback branch, applied to the vector
                        // results; only the match label differs.
                        var seenIds = new HashSet<string>(baseResults.Where(r => r.Memory != null).Select(r => r.Memory!.Id!));
                        var turnIds = baseResults
                            .Select(r => r.Memory?.Metadata != null && r.Memory.Metadata.TryGetValue("turn_id", out var t) ? t?.ToString() : null)
                            .Where(t => !string.IsNullOrEmpty(t))
                            .Distinct()
                            .Take(2)
                            .ToArray();
                        // With no turn ids, the vector results are just re-sorted and cut below.
                        if (turnIds.Length > 0)
                        {
                            var allSiblings = new List<MemoryItem>();
                            foreach (var tid in turnIds!)
                            {
                                // Sequential per turn, up to maxCount siblings each.
                                var siblings = await _memoryManager.QueryByTurnIdAsync(userId, tid!, maxCount, cancellationToken);
                                allSiblings.AddRange(siblings!);
                            }

                            foreach (var s in allSiblings)
                            {
                                // Same de-duplication rule: no id, or an id already present, means
                                // the sibling is skipped.
                                if (!string.IsNullOrEmpty(s.Id) && !seenIds.Contains(s.Id!))
                                {
                                    seenIds.Add(s.Id!);
                                    // Fixed 0.5 score, so siblings can displace weaker vector hits
                                    // after truncation.
                                    baseResults.Add(new MemoryResult
                                    {
                                        Memory = s,
                                        RelevanceScore = 0.5f,
                                        MatchReason = "同轮联带"
                                    });
                                }
                            }
                        }

                        // 最终排序与截断
                        memories = baseResults
                            .OrderByDescending(r => r.RelevanceScore)
                            .ThenByDescending(r => r.Memory?.CreatedAt)
                            .Take(maxCount)
                            .ToArray();
                    }
                    catch
                    {
                        // As in the fallback branch, a failure returns the list as built so far,
                        // unsorted and untruncated.
                        memories = baseResults.ToArray();
                    }
                }
            }
            else
            {
                // 回退：按条件查询
                var searchQuery = new MemoryQuery
                {
                    UserId = userId,
                    SessionId = string.IsNullOrEmpty(sessionId) ? null : sessionId,
                    Keyword = null,
                    MaxResults = maxCount,
                    Types = string.IsNullOrEmpty(memoryType)
                        ? null
                        : (Enum.TryParse<MemoryType>(memoryType, out var mt2) ? new[] { mt2 } : null),
                    UseCache = useCache,
                    OverrideResultCacheTtlSeconds = ttlSeconds > 0 ? ttlSeconds : null
                };

                // Reached with no window and no query; the session filter applies whenever
                // session_id is non-empty, and the type filter only when memory_type parses.
                memories = await _memoryManager.RetrieveMemoriesAsync(searchQuery, cancellationToken);
            }

            // 过滤掉空的或无效的记忆条目（明确返回非空 IEnumerable）
            IEnumerable<MemoryResult> validMemories = memories
                .Where(m => m != null && m.Memory != null && !string.IsNullOrEmpty(m.Memory.Content));

            // Entries that are null, lack a Memory, or have empty Content are removed on every
            // path, after truncation, so the final count can be below maxCount.
            var validMemoriesArray = validMemories.ToArray<MemoryResult>();

            // The difference between raw and valid counts is reported in the result metadata as
            // filtered_count.
            var filteredOut = memories.Length - validMemoriesArray.Length;
            if (filteredOut > 0)
            {
                _logger.LogWarning("记忆检索过滤了 {0} 条无效结果（Memory 为 null 或 Content 为空）", filteredOut);
            }
            // The query is logged as given; an absent query shows as an empty string.
            _logger.LogInformation("记忆检索完成: 用户={0}, 查询={1}, 原始结果数={2}, 有效结果数={3}", userId, query ?? string.Empty, memories.Length, validMemoriesArray.Length);

            // 添加详细调试信息
            _logger.LogDebug("MemoryRetrievalTool 返回数据类型: {0}, 原始长度: {1}, 有效长度: {2}",
                memories.GetType().Name, memories.Length, validMemoriesArray.Length);

            if (validMemoriesArray.Length > 0)
            {
                // Previews the first three valid results in their final order.
                var summary = string.Join("; ", validMemoriesArray.Take(3).Select(FormatMemorySummaryLine));
                _logger.LogDebug("有效记忆内容摘要（前3条）: {0}", summary);
            }

            // An empty outcome is not treated as an error.
            if (validMemoriesArray.Length == 0)
            {
                _logger.LogWarning("记忆检索无有效结果，返回 no_memory_found（软结果）");
                // Success is true here while ErrorMessage carries no_memory_found, so callers must
                // check the data count or the soft_result metadata rather than Success to detect
                // an empty outcome.
                return new ToolResult
                {
                    ToolName = Name,
                    Success = true, // 无数据视为成功但为空结果
                    Data = Array.Empty<MemoryResult>(),
                    ErrorMessage = "no_memory_found",
                    Metadata = new Dictionary<string, object>
                    {
                        ["message"] = "没有找到相关记忆",
                        ["count"] = 0,
                        ["original_count"] = memories.Length,
                        ["filtered_count"] = filteredOut,
                        ["use_cache"] = useCache,
                        ["ttl_seconds"] = ttlSeconds,
                        ["soft_result"] = "no_memory_found",
                        ["cache_note"] = "+todo 将透传至 MemorySystem 以控制短TTL与开关"
                    }
                };
            }

            // Data holds the filtered array in its final order.
            return new ToolResult
            {
                ToolName = Name,
                Success = true,
                Data = validMemoriesArray, // 保持与array一致
                Metadata = new Dictionary<string, object>
                {
                    ["message"] = BuildRetrievalSummary(validMemoriesArray),
                    ["count"] = validMemoriesArray.Length,
                    ["original_count"] = memories.Length,
                    ["filtered_count"] = filteredOut,
                    ["use_cache"] = useCache,
                    ["ttl_seconds"] = ttlSeconds,
                    ["cache_note"] = "+todo 将透传至 MemorySystem 以控制短TTL与开关"
                }
            };
        }
        catch (Exception ex)
        {
            // The exception is logged in full, while only its message is returned in raw_error.
            _logger.LogError(ex, "记忆检索工具执行失败，返回 no_memory_found 标记");
            // Failures reuse the no_memory_found marker but with Success false, which is what
            // separates them from the empty result above; Data is still an empty array.
            return new ToolResult
            {
                ToolName = Name,
                Success = false,
                Data = Array.Empty<MemoryResult>(), // 防止后续 .Length 为 null 抛异常
                ErrorMessage = "no_memory_found",
                Metadata = new Dictionary<string, object>
                {
                    ["raw_error"] = ex.Message,
                    ["source"] = "memory_retrieval"
                }
            };
        }
    }

    /// <summary>
    /// 验证工具参数（工具接口方法）
    /// </summary>
    public ToolValidationResult ValidateParameters(Dictionary<string, object> parameters)
    {
        // Starts valid and is only flipped by the user_id check.
        var result = new ToolValidationResult { IsValid = true };
        var errorMessages = new List<string>();

        // Requires the key and non-empty text; no other parameter is type-checked or range-checked
        // here.
        if (!parameters.ContainsKey("user_id") || string.IsNullOrEmpty(parameters["user_id"]?.ToString()))
        {
            errorMessages.Add("用户ID不能为空");
        }

        if (errorMessages.Count > 0)
        {
            result.IsValid = false;
            result.ErrorMessages = errorMessages.ToArray();
        }
        else
        {
            // ValidatedParameters is a shallow copy of the dictionary: the values themselves are
            // shared with the input.
            result.ValidatedParameters = new Dictionary<string, object>(parameters);
        }

        return result;
    }

    /// <summary>
    /// 获取工具帮助信息（工具接口方法）
    /// </summary>
    public ToolHelpInfo GetHelpInfo()
    {
        // The parameter help covers five entries; cache, TTL and time-window parameters are not
        // described here.
        return new ToolHelpInfo
        {
            Name = Name,
            Description = Description,
            Examples = new[]
            {
                "检索用户的所有记忆",
                "按类型检索记忆",
                "搜索特定内容的记忆"
            },
            ParameterDescriptions = new Dictionary<string, string>
            {
                ["user_id"] = "要检索记忆的用户ID",
                ["query"] = "搜索关键词或内容",
                ["memory_type"] = "记忆类型过滤",
                ["max_count"] = "最大返回数量",
                ["session_id"] = "特定会话ID"
            },
            Notes = new[]
            {
                "支持模糊搜索",
                "可以按多个条件组合查询",
                "返回结果按相关性排序"
            }
        };
    }

    /// <summary>
    /// 初始化工具
    /// </summary>
    public Task<bool> InitializeAsync(CancellationToken cancellationToken = default)
    {
        // No setup is needed because the tool holds no state beyond its constructor arguments.
        return Task.FromResult(true);
    }

    /// <summary>
    /// 清理工具
    /// </summary>
    public Task<bool> CleanupAsync(CancellationToken cancellationToken = default)
    {
        // Nothing to release; always reports success.
        return Task.FromResult(true);
    }

    /// <summary>
    /// Tries invariant culture with RoundtripKind first, so an ISO string with a Z or an offset
    /// keeps its DateTimeKind. The current culture is tried next, and null is returned when both
    /// fail or the input is blank.
    /// </summary>
    private static DateTime? TryParseDateTime(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        if (DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
            return dt;
        // 容错: 尝试当前区域
        if (DateTime.TryParse(raw, out dt)) return dt;
        return null;
    }
    
    /// <summary>
    /// Absent key gives the default. A JsonElement number goes through GetInt32, and a JSON string
    /// is parsed as an integer. Other values go through Convert.ToInt32: numeric strings parse,
    /// doubles round, and anything that cannot convert falls back to the default. A null value
    /// converts to 0, not to the default.
    /// </summary>
    private int GetIntValue(Dictionary<string, object> parameters, string key, int defaultValue)
    {
        if (!parameters.ContainsKey(key))
            return defaultValue;
            
        var value = parameters[key];
        // A JsonElement of any other kind, such as true, is not convertible, so Convert throws
        // below and the default is returned.
        if (value is System.Text.Json.JsonElement jsonElement)
        {
            if (jsonElement.ValueKind == System.Text.Json.JsonValueKind.Number)
                return jsonElement.GetInt32();
            else if (jsonElement.ValueKind == System.Text.Json.JsonValueKind.String && int.TryParse(jsonElement.GetString(), out var intValue))
                return intValue;
        }
        
        try
        {
            return Convert.ToInt32(value);
        }
        catch
        {
            return defaultValue;
        }
    }

    /// <summary>
    /// Builds one log and summary line: the content is cut to 50 characters plus "..." when longer,
    /// so 80 characters become 50 plus the ellipsis. When a date hint exists, it is prefixed in
    /// brackets.
    /// </summary>
    private static string FormatMemorySummaryLine(MemoryResult result)
    {
        var content = result.Memory?.Content ?? string.Empty;
        var contentPreview = content.Length > 50 ? content.Substring(0, 50) + "..." : content;
        var dateHint = ExtractEventDateHint(result.Memory?.Metadata);
        return dateHint == null ? contentPreview : $"[{dateHint}] {contentPreview}";
    }

    /// <summary>
    /// The message reports the total count but previews only the first three results.
    /// </summary>
    private static string BuildRetrievalSummary(MemoryResult[] memories)
    {
        if (memories.Length == 0)
            return "没有找到相关记忆";
        
        var previews = memories.Take(3).Select(FormatMemorySummaryLine);
        return $"成功检索到 {memories.Length} 条相关记忆: {string.Join("; ", previews)}";
    }

    /// <summary>
    /// 从记忆元数据提取事件日期提示（LongMemEval 等基准对时间推理很重要）
    /// </summary>
    private static string? ExtractEventDateHint(Dictionary<string, object>? metadata)
    {
        // Precedence: event_date_iso is returned whole, then event_date cut to its first 10
        // characters, then the first absolute_times value under temporal_normalization, also cut
        // to 10.
        if (metadata == null) return null;
        if (metadata.TryGetValue("event_date_iso", out var iso) && iso != null)
            return iso.ToString();
        if (metadata.TryGetValue("event_date", out var date) && date != null)
        {
            var ds = date.ToString();
            // A 19-character value keeps only its first 10 characters; shorter values are returned
            // unchanged.
            return ds?.Length > 10 ? ds.Substring(0, 10) : ds;
        }
        if (metadata.TryGetValue("temporal_normalization", out var tn))
        {
            // Only matches when both nested levels are exactly Dictionary<string, object>; other
            // shapes yield no hint.
            if (tn is Dictionary<string, object> tnDict && tnDict.TryGetValue("absolute_times", out var abs))
            {
                if (abs is Dictionary<string, object> absDict && absDict.Count > 0)
                {
                    // First value in the dictionary's enumeration order; a null first value gives
                    // no hint.
                    var first = absDict.Values.FirstOrDefault();
                    return first?.ToString()?.Length > 10 ? first.ToString()!.Substring(0, 10) : first?.ToString();
                }
            }
        }
        // No recognised key means the summary line is shown without a date prefix.
        return null;
    }
}
