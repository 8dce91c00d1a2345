/*
 * Provides a tool that looks up one user's stored conversation messages in a time window and
 * returns both raw rows and a formatted digest. ExecuteAsync resolves the user id, parses and
 * checks the window, clamps max_count, and picks a presentation mode. It then calls
 * QueryMessagesByUserTimeRangeAsync on the PostgreSQL service. An empty lookup is reported as
 * success carrying the no_conversation_found marker. Otherwise, rows from FormatRow and the text
 * from ConversationRecallFormatter.BuildDigest go into both Data and Metadata. Exceptions are
 * logged and returned as failed results.
 */
using System.Globalization;
using System.Linq;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Intent;
using Sydario.PostgreSQL;
using Sydario.PostgreSQL.Models;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Tools;

/// <summary>按用户与时间窗检索 conversation_messages。</summary>
public sealed class ConversationRecallTool : ITool
{
    /// <summary>
    /// Upper bound applied after parsing max_count. For example, 500 becomes 200, and 0 or a
    /// negative value becomes 1.
    /// </summary>
    public const int HardMax = 200;
    /// <summary>
    /// Placed in ErrorMessage and in the metadata of a successful empty lookup, so callers can tell
    /// "nothing found" apart from a failure.
    /// </summary>
    public const string SoftNoMessages = "no_conversation_found";

    private readonly IPostgreSQLService _pg;
    private readonly IWslContainerdLogger _logger;

    public ConversationRecallTool(IPostgreSQLService pg, IWslContainerdLogger logger)
    {
        _pg = pg ?? throw new ArgumentNullException(nameof(pg));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public string Name => "conversation_recall";
    public string Description =>
        "按用户与时间窗检索对话消息（conversation_messages）。「跟你聊过/这周做了什么」优先本工具；长期记忆用 memory_retrieval。";
    public string Version => "1.0.0";
    public ToolCategory Category => ToolCategory.Database;
    public int Priority => 1;
    /// <summary>
    /// Starts true and is set true again by InitializeAsync; nothing in this class sets it to
    /// false.
    /// </summary>
    public bool IsAvailable { get; private set; } = true;

    /// <summary>
    /// A new array is built on each access. ValidateParameters checks only the two time bounds, and
    /// ExecuteAsync prefers input.UserId over the user_id entry.
    /// </summary>
    public ToolParameter[] SupportedParameters => new[]
    {
        new ToolParameter { Name = "user_id", Type = typeof(string), Description = "用户ID", IsRequired = true },
        new ToolParameter { Name = "created_after", Type = typeof(string), Description = "区间起点 ISO（含）", IsRequired = true },
        new ToolParameter { Name = "created_before", Type = typeof(string), Description = "区间终点 ISO（不含）", IsRequired = true },
        new ToolParameter { Name = "max_count", Type = typeof(int), Description = "最大条数，默认50，硬顶200", IsRequired = false, DefaultValue = 50 },
        new ToolParameter { Name = "detail", Type = typeof(bool), Description = "true 时输出逐条用户/助手对话正文（兼容旧参）", IsRequired = false, DefaultValue = false },
        new ToolParameter { Name = "detail_level", Type = typeof(string), Description = "overview|summary|detail|full（兼容）", IsRequired = false },
        new ToolParameter { Name = "present_mode", Type = typeof(string), Description = "overview|summary|detail", IsRequired = false },
        new ToolParameter { Name = "conversation_id", Type = typeof(string), Description = "可选，限制当前会话", IsRequired = false },
        new ToolParameter { Name = "keyword", Type = typeof(string), Description = "可选内容关键词", IsRequired = false },
        new ToolParameter { Name = "query", Type = typeof(string), Description = "keyword 别名", IsRequired = false }
    };

    public IntentType[] SupportedIntents => new[]
    {
        IntentType.Question,
        IntentType.Information,
        IntentType.Analysis
    };

    public async Task<ToolResult> ExecuteAsync(
        UserInput input,
        Dictionary<string, object> parameters,
        CancellationToken cancellationToken = default)
    {
        // The stopwatch starts before any validation, so early failure results also carry an
        // elapsed time.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // A null dictionary is replaced with an empty one so the GetString lookups below do
            // not throw.
            parameters ??= new Dictionary<string, object>();
            // The caller's input.UserId wins. The user_id parameter is used only when input is
            // null or its UserId is blank.
            var userId = !string.IsNullOrWhiteSpace(input?.UserId)
                ? input!.UserId
                : GetString(parameters, "user_id");
            if (string.IsNullOrWhiteSpace(userId))
                return Fail("用户ID不能为空", sw);

            // Both bounds must parse. Because of short-circuiting, created_before is not parsed at
            // all when created_after fails.
            if (!TryParseDate(GetString(parameters, "created_after"), out var after)
                || !TryParseDate(GetString(parameters, "created_before"), out var before))
                return Fail("created_after / created_before 必须为有效 ISO 时间", sw);

            // Equal bounds are rejected too, since the half-open window [after, before) would
            // contain nothing.
            if (before <= after)
                return Fail("时间窗无效：created_before 必须大于 created_after", sw);

            var maxCount = Math.Clamp(GetInt(parameters, "max_count", 50), 1, HardMax);
            var presentMode = ResolvePresentMode(parameters);
            var detail = presentMode == ConversationRecallPresentMode.Detail;
            Guid? convId = null;
            var convRaw = GetString(parameters, "conversation_id");
            // A conversation_id that is not a valid GUID is silently dropped, leaving the query
            // unrestricted by conversation.
            if (!string.IsNullOrWhiteSpace(convRaw) && Guid.TryParse(convRaw, out var cid))
                convId = cid;

            // The query parameter is used only when keyword is missing or null. A blank keyword
            // string is not null, so it still takes precedence over query.
            var keyword = GetString(parameters, "keyword") ?? GetString(parameters, "query");

            // The returned total and truncated flag come from the service and are passed to the
            // digest unchanged.
            var (messages, total, truncated) = await _pg.QueryMessagesByUserTimeRangeAsync(
                userId,
                after,
                before,
                maxCount,
                convId,
                keyword,
                cancellationToken);

            // This branch skips BuildDigest, so its Data has no digest_text key. It also reports
            // total_estimate 0 and truncated false whatever the service returned.
            if (messages.Count == 0)
            {
                return new ToolResult
                {
                    ToolName = Name,
                    Success = true,
                    ErrorMessage = SoftNoMessages,
                    Data = new Dictionary<string, object>
                    {
                        ["messages"] = Array.Empty<object>(),
                        ["count"] = 0,
                        ["total_estimate"] = 0,
                        ["truncated"] = false,
                        ["created_after"] = after.ToString("O"),
                        ["created_before"] = before.ToString("O"),
                        ["detail"] = detail,
                        ["present_mode"] = PresentModeName(presentMode)
                    },
                    ExecutionTime = sw.Elapsed,
                    Metadata = new Dictionary<string, object>
                    {
                        ["message"] = "该时间段没有找到对话记录",
                        ["soft_result"] = SoftNoMessages,
                        ["count"] = 0
                    }
                };
            }

            // Rows include every returned message, including recall noise; only the digest filters
            // noise out.
            var rows = messages.Select(FormatRow).ToList();
            var digest = ConversationRecallFormatter.BuildDigest(
                messages,
                total,
                truncated,
                after,
                before,
                presentMode);

            _logger.LogInformation(
                "conversation_recall 用户={User} count={Count}/{Total} truncated={Truncated} present_mode={Mode}",
                userId,
                messages.Count,
                total,
                truncated,
                PresentModeName(presentMode));

            // The same digest text is stored as Data["digest_text"] and as Metadata["message"].
            return new ToolResult
            {
                ToolName = Name,
                Success = true,
                Data = new Dictionary<string, object>
                {
                    ["messages"] = rows,
                    ["count"] = messages.Count,
                    ["total_estimate"] = total,
                    ["truncated"] = truncated,
                    ["created_after"] = after.ToString("O"),
                    ["created_before"] = before.ToString("O"),
                    ["digest_text"] = digest,
                    ["detail"] = detail,
                    ["present_mode"] = PresentModeName(presentMode)
                },
                ExecutionTime = sw.Elapsed,
                Metadata = new Dictionary<string, object>
                {
                    ["message"] = digest,
                    ["count"] = messages.Count,
                    ["truncated"] = truncated,
                    ["total_estimate"] = total,
                    ["detail"] = detail,
                    ["present_mode"] = PresentModeName(presentMode)
                }
            };
        }
        catch (Exception ex)
        {
            // Because the catch takes every Exception, cancellation via the token also comes back
            // as a failed ToolResult instead of propagating.
            _logger.LogError(ex, "conversation_recall 失败");
            return Fail(ex.Message, sw);
        }
    }

    /// <summary>
    /// Checks only that both time strings are present and non-blank. Parsing and ordering are
    /// checked later in ExecuteAsync.
    /// </summary>
    public ToolValidationResult ValidateParameters(Dictionary<string, object> parameters)
    {
        parameters ??= new Dictionary<string, object>();
        var hasAfter = !string.IsNullOrWhiteSpace(GetString(parameters, "created_after"));
        var hasBefore = !string.IsNullOrWhiteSpace(GetString(parameters, "created_before"));
        return new ToolValidationResult
        {
            IsValid = hasAfter && hasBefore,
            ErrorMessages = hasAfter && hasBefore
                ? Array.Empty<string>()
                : new[] { "created_after and created_before are required" },
            ValidatedParameters = parameters
        };
    }

    public ToolHelpInfo GetHelpInfo() => new()
    {
        Name = Name,
        Description = Description,
        Examples = new[]
        {
            "{\"user_id\":\"u1\",\"created_after\":\"2026-07-20\",\"created_before\":\"2026-07-27\",\"max_count\":50}"
        },
        Notes = new[] { "Prefer this tool for chat recall; use memory_retrieval for long-term memories." }
    };

    /// <summary>
    /// Performs no setup beyond marking the tool available, and always reports success.
    /// </summary>
    public Task<bool> InitializeAsync(CancellationToken cancellationToken = default)
    {
        IsAvailable = true;
        return Task.FromResult(true);
    }

    public Task<bool> CleanupAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);

    /// <summary>
    /// Role text mirrors the digest's mapping, so anything other than User or Assistant becomes
    /// "tool". TurnId is written even when it is the empty GUID, and created_at uses the round-trip
    /// "O" format.
    /// </summary>
    private static Dictionary<string, object?> FormatRow(MessageInfo m) => new()
    {
        ["id"] = m.Id.ToString(),
        ["conversation_id"] = m.ConversationId.ToString(),
        ["turn_id"] = m.TurnId.ToString(),
        ["role"] = m.Role == MessageRole.User ? "user" : m.Role == MessageRole.Assistant ? "assistant" : "tool",
        ["content"] = m.Content,
        ["created_at"] = m.CreatedAt.ToString("O", CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// The tool name is written out literally here because the method is static and cannot read the
    /// instance Name property.
    /// </summary>
    private static ToolResult Fail(string error, System.Diagnostics.Stopwatch sw) => new()
    {
        ToolName = "conversation_recall",
        Success = false,
        ErrorMessage = error,
        ExecutionTime = sw.Elapsed
    };

    /// <summary>
    /// Precedence is present_mode, then detail_level, then the boolean detail flag. Any non-blank
    /// but unrecognised value selects Overview rather than falling to the next source, so
    /// present_mode "abc" with detail=true yields Overview. Only present_mode accepts "digest" as
    /// Summary.
    /// </summary>
    private static ConversationRecallPresentMode ResolvePresentMode(Dictionary<string, object> parameters)
    {
        var raw = GetString(parameters, "present_mode");
        if (!string.IsNullOrWhiteSpace(raw))
        {
            return raw.Trim().ToLowerInvariant() switch
            {
                "detail" or "detailed" or "full" => ConversationRecallPresentMode.Detail,
                "summary" or "summarize" or "digest" => ConversationRecallPresentMode.Summary,
                _ => ConversationRecallPresentMode.Overview,
            };
        }

        var level = GetString(parameters, "detail_level");
        if (!string.IsNullOrWhiteSpace(level))
        {
            return level.Trim().ToLowerInvariant() switch
            {
                "detail" or "detailed" or "full" => ConversationRecallPresentMode.Detail,
                "summary" or "summarize" => ConversationRecallPresentMode.Summary,
                _ => ConversationRecallPresentMode.Overview,
            };
        }

        return GetBool(parameters, "detail", false)
            ? ConversationRecallPresentMode.Detail
            : ConversationRecallPresentMode.Overview;
    }

    private static string PresentModeName(ConversationRecallPresentMode mode) => mode switch
    {
        ConversationRecallPresentMode.Detail => "detail",
        ConversationRecallPresentMode.Summary => "summary",
        _ => "overview",
    };

    /// <summary>
    /// Non-string values are converted with ToString and trimmed. A missing key or a null value
    /// yields null.
    /// </summary>
    private static string? GetString(Dictionary<string, object> parameters, string key)
    {
        if (!parameters.TryGetValue(key, out var v) || v == null) return null;
        return v.ToString()?.Trim();
    }

    /// <summary>
    /// Accepts int and long directly and otherwise parses the text. Unparsable input gets the
    /// default, which for max_count is 50 before clamping.
    /// </summary>
    private static int GetInt(Dictionary<string, object> parameters, string key, int defaultValue)
    {
        if (!parameters.TryGetValue(key, out var v) || v == null) return defaultValue;
        if (v is int i) return i;
        if (v is long l) return (int)l;
        return int.TryParse(v.ToString(), out var p) ? p : defaultValue;
    }

    /// <summary>
    /// Text is accepted only if bool.TryParse accepts it, which takes "true" and "false" in any
    /// case; anything else gets the default.
    /// </summary>
    private static bool GetBool(Dictionary<string, object> parameters, string key, bool defaultValue)
    {
        if (!parameters.TryGetValue(key, out var v) || v == null) return defaultValue;
        if (v is bool b) return b;
        return bool.TryParse(v.ToString(), out var p) ? p : defaultValue;
    }

    /// <summary>
    /// Tries invariant-culture parsing with RoundtripKind first, so a trailing "Z" gives a Utc Kind
    /// that the formatter later converts to local time. If that fails, it falls back to
    /// current-culture parsing, and a date-only string gives midnight with Unspecified Kind.
    /// </summary>
    private static bool TryParseDate(string? raw, out DateTime dt)
    {
        dt = default;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        return DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out dt)
            || DateTime.TryParse(raw, out dt);
    }
}
