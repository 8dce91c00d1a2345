/*
 * Builds the single-line conditioned input for the reflex stage from four parts: the current
 * utterance, an optional persona prefix, optional earlier turns read from PostgreSQL and optional
 * tool results from the input context. BuildInferInputAsync loads the persona and the history in
 * two separate try blocks. A failure in either is logged at debug level and drops only that part.
 * LoadPriorContextAsync reads recent conversation rows, filters them and normalizes their roles.
 * It then strips trailing copies of the current utterance before passing the turns to the shared
 * formatter.
 */
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Prompt;
using Sydario.ModelTraining.Services;
using Sydario.PostgreSQL;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Reflex;

/// <summary>
/// 构建反射阶段与推理/训练对齐的条件化输入：用户人设前缀 + 近 N 回合（排除当前句）+ 当前句，单行一条训练样本。
/// </summary>
public sealed class ReflexConditionedInputFactory : IReflexConditionedInputFactory
{
    /// <summary>
    /// Null when no database is injected, in which case LoadPriorContextAsync returns no history.
    /// </summary>
    private readonly IPostgreSQLService? _pg;
    private readonly IPersonaContextBuilder? _personaBuilder;
    private readonly IWslContainerdLogger _logger;

    public ReflexConditionedInputFactory(
        IWslContainerdLogger logger,
        IPostgreSQLService? pg = null,
        IPersonaContextBuilder? personaBuilder = null)
    {
        // Only the logger is mandatory; when the database or the persona builder is omitted, just
        // its part of the input is missing.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _pg = pg;
        _personaBuilder = personaBuilder;
    }

    public async Task<string> BuildInferInputAsync(UserInput input, CancellationToken cancellationToken = default)
    {
        // Trimmed here so the duplicate check in LoadPriorContextAsync compares it against stored
        // rows that are trimmed the same way.
        var current = input?.Content?.Trim() ?? string.Empty;
        string? prior = null;
        string? personaPrefix = null;

        try
        {
            if (_personaBuilder is not null && !string.IsNullOrWhiteSpace(input?.UserId))
            {
                var persona = await _personaBuilder.BuildAsync(input!.UserId, cancellationToken).ConfigureAwait(false);
                personaPrefix = ConditionedTrainingInputBuilder.FormatPersonaPrefix(
                    persona.Tone, persona.Detail, persona.StrategyVersion);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug("反射人设前缀加载失败，降级: {Error}", ex.Message);
        }

        // PostgreSQL 为可选注入：未配置或会话无记录时自动降级为当前句
        try
        {
            prior = await LoadPriorContextAsync(input?.SessionId, current, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug("反射多轮上下文加载失败，降级单句: {Error}", ex.Message);
        }

        // With neither history nor persona, the plain utterance is returned, unless the context
        // holds non-blank tool results, which then still go through the builder.
        if (string.IsNullOrWhiteSpace(prior) && string.IsNullOrWhiteSpace(personaPrefix))
        {
            if (input?.Context is not null
                && input.Context.TryGetValue("tool_results", out var toolRaw)
                && toolRaw is not null
                && !string.IsNullOrWhiteSpace(toolRaw.ToString()))
            {
                return ConditionedTrainingInputBuilder.Build(current, null, null, toolRaw.ToString());
            }

            return current;
        }

        string? toolResults = null;
        // On this path tool results are passed even when blank, as long as the entry is present
        // and non-null.
        if (input?.Context is not null
            && input.Context.TryGetValue("tool_results", out var toolRaw2)
            && toolRaw2 is not null)
        {
            toolResults = toolRaw2.ToString();
        }

        return ConditionedTrainingInputBuilder.Build(current, prior, personaPrefix, toolResults);
    }

    private async Task<string?> LoadPriorContextAsync(
        string? sessionId,
        string currentUserInput,
        CancellationToken cancellationToken)
    {
        // The session id must parse as a GUID because it is used as the conversation id; otherwise
        // no history is loaded.
        if (_pg is null || string.IsNullOrWhiteSpace(sessionId) || !Guid.TryParse(sessionId, out var conversationId))
        {
            return null;
        }

        const string sql = @"
                SELECT role, content
                FROM (
                    SELECT role, content, created_at, id
                    FROM conversation_messages
                    WHERE conversation_id = @conversationId
                    ORDER BY created_at DESC, id DESC
                    LIMIT @limit
                ) recent
                ORDER BY created_at ASC, id ASC";

        // The inner query takes the newest 16 rows and the outer one restores chronological order;
        // the 16 are counted before filtering, so fewer turns can remain.
        var rows = await _pg.ExecuteQueryAsync<MessageRow>(
            "sydario",
            sql,
            new
            {
                conversationId,
                limit = 16
            }).ConfigureAwait(false);

        var turns = new List<(string Speaker, string Content)>();
        foreach (var row in rows ?? Enumerable.Empty<MessageRow>())
        {
            var text = (row.Content ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            // Placeholder thinking messages are skipped so they never appear as conversation
            // turns.
            if (text.Contains("正在思考", StringComparison.Ordinal)
                || text.StartsWith("深度思考", StringComparison.Ordinal))
            {
                continue;
            }

            var normalizedRole = NormalizeRole(row.Role);
            turns.Add((normalizedRole, text));
        }

        // 去掉尾部与当前用户句重复的那一条（常见顺序：...历史已落库...当前句已落库）
        while (turns.Count > 0
               && string.Equals(turns[^1].Content, currentUserInput, StringComparison.Ordinal)
               && string.Equals(turns[^1].Speaker, "User", StringComparison.OrdinalIgnoreCase))
        {
            // A loop rather than a single removal: if the last two rows are both User turns with
            // the current text, both are dropped, while an assistant turn or different text stops
            // it.
            turns.RemoveAt(turns.Count - 1);
        }

        var formatted = ConditionedTrainingInputBuilder.FormatPriorTurns(
            turns,
            maxTurns: 4,
            maxCharsPerMessage: 400);

        // A blank formatted result becomes null so the caller treats it the same as having no
        // history.
        return string.IsNullOrWhiteSpace(formatted) ? null : formatted;
    }

    private static string NormalizeRole(string? role)
    {
        // Matching ignores case and surrounding spaces, so " AI " becomes Assistant, while null,
        // "system" or any unlisted role falls to User.
        var normalized = (role ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            "assistant" or "ai" or "bot" or "evo" => "Assistant",
            _ => "User"
        };
    }

    /// <summary>
    /// Receives the role and content columns selected by the query.
    /// </summary>
    private sealed class MessageRow
    {
        public string? Role { get; set; }

        public string? Content { get; set; }
    }
}
