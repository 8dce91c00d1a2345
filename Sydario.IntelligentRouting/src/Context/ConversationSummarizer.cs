/*
 * Summarizes lists of conversation turns by building a prompt, sending it to an installed Ollama
 * model and parsing the labelled text reply into a ConversationSummary. The public entry point
 * picks one of four strategies, and each private strategy follows the same pipeline: build the
 * prompt, call GenerateSummaryWithLLMAsync, then parse. The incremental path merges the reply into
 * the caller's existing summary object in place. The full and incremental prompts come from the
 * optional prompt pack when one is present, otherwise from built-in text whose line labels match
 * what ParseSummaryResult looks for. Non-cancellation failures degrade to a summary built from the
 * raw turns, while cancellation propagates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WslContainerd.Ollama;
using WslContainerd.Logging.Abstractions;
using Sydario.IntelligentRouting.Prompt.Pack;
using Sydario.ModelManagement.Interfaces;

namespace Sydario.IntelligentRouting.Context;

/// <summary>
/// 对话总结器实现
/// </summary>
public class ConversationSummarizer : IConversationSummarizer
{
    /// <summary>
    /// Required; every strategy sends its prompt through this service.
    /// </summary>
    private readonly IOllamaInferenceManager _ollamaService;
    private readonly IWslContainerdLogger _logger;
    /// <summary>
    /// When null, the full and incremental prompts use the built-in templates; the key-point and
    /// thematic prompts never consult it.
    /// </summary>
    private readonly IPromptPackService? _promptPack;
    /// <summary>
    /// These two are handed to the model resolver as they are, so either may be null here.
    /// </summary>
    private readonly IUserPreferencesService? _userPreferences;
    private readonly IModelConfigurationService? _modelConfiguration;

    /// <summary>
    /// Only the inference manager and logger are required; the three optional services default to
    /// null and are checked where they are used.
    /// </summary>
    public ConversationSummarizer(
        IOllamaInferenceManager ollamaService,
        IWslContainerdLogger logger,
        IPromptPackService? promptPack = null,
        IUserPreferencesService? userPreferences = null,
        IModelConfigurationService? modelConfiguration = null)
    {
        _ollamaService = ollamaService ?? throw new ArgumentNullException(nameof(ollamaService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _promptPack = promptPack;
        _userPreferences = userPreferences;
        _modelConfiguration = modelConfiguration;
    }

    /// <summary>
    /// 总结对话历史
    /// </summary>
    /// <param name="conversationHistory">对话历史</param>
    /// <param name="strategy">总结策略</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>对话总结</returns>
    public async Task<ConversationSummary> SummarizeConversationAsync(
        List<ConversationTurn> conversationHistory,
        SummarizationStrategy strategy,
        CancellationToken cancellationToken = default)
    {
        // Any exception other than cancellation from the chosen strategy is caught, logged and
        // turned into the fallback summary, so callers always get a summary object back.
        try
        {
            _logger.LogInformation("开始总结对话，轮次数: {0}, 策略: {1}", 
                conversationHistory.Count, strategy);

            // An empty history returns a blank summary without calling the model, so no strategy
            // or fallback below ever sees zero turns from this entry point.
            if (conversationHistory.Count == 0)
            {
                return new ConversationSummary();
            }

            // 根据策略选择总结方法
            var summary = strategy switch
            {
                SummarizationStrategy.Full => await FullSummarizeAsync(conversationHistory, cancellationToken),
                SummarizationStrategy.Incremental => await IncrementalSummarizeAsync(null, conversationHistory, cancellationToken),
                SummarizationStrategy.KeyPoints => await KeyPointsSummarizeAsync(conversationHistory, cancellationToken),
                SummarizationStrategy.Thematic => await ThematicSummarizeAsync(conversationHistory, cancellationToken),
                _ => await FullSummarizeAsync(conversationHistory, cancellationToken)
            };

            // For the Incremental strategy this is the result of a Full summarization, because
            // IncrementalSummarizeAsync receives a null existing summary and routes straight back
            // here with Full.
            return summary;
        }
        catch (OperationCanceledException)
        {
            // Rethrown ahead of the general catch so a cancelled request is not turned into a
            // fallback summary.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "对话总结失败");
            // The fallback needs no model: it keeps up to the first five turns as key points, each
            // the user's first 50 characters followed by "...", which is appended even to shorter
            // inputs.
            return CreateFallbackSummary(conversationHistory);
        }
    }

    /// <summary>
    /// 增量总结（基于已有总结添加新内容）
    /// </summary>
    /// <param name="existingSummary">已有总结</param>
    /// <param name="newTurns">新增对话轮次</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>更新后的总结</returns>
    public async Task<ConversationSummary> IncrementalSummarizeAsync(
        ConversationSummary existingSummary,
        List<ConversationTurn> newTurns,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("开始增量总结，已有总结: {0}, 新轮次: {1}",
                existingSummary != null, newTurns.Count);

            // With no prior summary there is nothing to merge into, so the work goes through the
            // Full path, which also applies the empty-list check.
            if (existingSummary == null)
            {
                return await SummarizeConversationAsync(newTurns, SummarizationStrategy.Full, cancellationToken);
            }

            // 构建增量总结提示
            var prompt = BuildIncrementalSummaryPrompt(existingSummary, newTurns);

            // 调用Ollama进行增量总结
            var response = await GenerateSummaryWithLLMAsync(prompt, cancellationToken);

            // 解析增量总结结果
            var updatedSummary = ParseSummaryResult(response, existingSummary, newTurns);

            _logger.LogInformation("增量总结完成，总结长度: {0}",
                updatedSummary.SummaryText.Length);

            return updatedSummary;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "增量总结失败");
            // On failure the caller gets back the summary it passed in; the raw-turn fallback is
            // built only when there was none.
            return existingSummary ?? CreateFallbackSummary(newTurns);
        }
    }

    /// <summary>
    /// 检查是否需要总结
    /// </summary>
    /// <param name="conversationHistory">对话历史</param>
    /// <param name="maxTurns">最大保留轮次</param>
    /// <returns>是否需要总结</returns>
    public bool ShouldSummarize(List<ConversationTurn> conversationHistory, int maxTurns = 10)
    {
        // At or below maxTurns the history is never summarized, whatever its length; with the
        // default of 10, the 11th turn is the first that can trigger it.
        if (conversationHistory.Count <= maxTurns)
        {
            return false;
        }

        // 计算平均对话长度
        var avgLength = conversationHistory.Average(t => 
            (t.UserInput?.Length ?? 0) + (t.AssistantResponse?.Length ?? 0));

        // 如果平均长度超过阈值或总长度过大，需要总结
        var totalTokens = conversationHistory.Sum(t => 
            (t.UserInput?.Length ?? 0) + (t.AssistantResponse?.Length ?? 0));
        // Both measures count characters of user input plus assistant response, with a null side
        // counted as 0. Example: 12 turns of 300 plus 300 characters average 600, above 500, so
        // true; 11 turns averaging 400 total 4,400, so false.
        return avgLength > 500 || totalTokens > 5000;
    }

    #region 私有方法

    /// <summary>
    /// 完整总结
    /// </summary>
    private async Task<ConversationSummary> FullSummarizeAsync(
        List<ConversationTurn> conversationHistory,
        CancellationToken cancellationToken)
    {
        // 构建提示
        var prompt = BuildFullSummaryPrompt(conversationHistory);

        // 调用Ollama
        var response = await GenerateSummaryWithLLMAsync(prompt, cancellationToken);

        // 解析结果
        return ParseSummaryResult(response, null, conversationHistory);
    }

    /// <summary>
    /// 关键点总结
    /// </summary>
    private async Task<ConversationSummary> KeyPointsSummarizeAsync(
        List<ConversationTurn> conversationHistory,
        CancellationToken cancellationToken)
    {
        // This strategy always uses the built-in prompt, and its parser takes every reply line as
        // a point rather than reading labelled fields.
        var prompt = BuildKeyPointsPrompt(conversationHistory);

        var response = await GenerateSummaryWithLLMAsync(prompt, cancellationToken);

        return ParseKeyPointsResult(response, conversationHistory);
    }

    /// <summary>
    /// 主题总结
    /// </summary>
    private async Task<ConversationSummary> ThematicSummarizeAsync(
        List<ConversationTurn> conversationHistory,
        CancellationToken cancellationToken)
    {
        // The thematic reply is stored verbatim as the summary text, with topic names pulled from
        // its 主题 lines.
        var prompt = BuildThematicPrompt(conversationHistory);

        var response = await GenerateSummaryWithLLMAsync(prompt, cancellationToken);

        return ParseThematicResult(response, conversationHistory);
    }

    /// <summary>
    /// 构建完整总结提示
    /// </summary>
    private string BuildFullSummaryPrompt(List<ConversationTurn> conversationHistory)
    {
        // Turns are numbered from 1 and stamped with the user timestamp as HH:mm; a turn without
        // one shows the current UTC time at prompt-building instead.
        var conversationText = new StringBuilder();

        for (var i = 0; i < conversationHistory.Count; i++)
        {
            var turn = conversationHistory[i];

            conversationText.AppendLine($"轮次 {i + 1} ({turn.UserTimestamp?.ToString("HH:mm") ?? DateTime.UtcNow.ToString("HH:mm")}):");
            conversationText.AppendLine($"用户: {turn.UserInput}");
            conversationText.AppendLine($"AI: {turn.AssistantResponse}");
            conversationText.AppendLine();
        }

        // A configured prompt pack takes precedence and receives only the rendered turns under the
        // ConversationBody key, with the trailing blank line trimmed.
        if (_promptPack != null)
        {
            return _promptPack.FormatSideTask("summary_full", new Dictionary<string, string>
            {
                ["ConversationBody"] = conversationText.ToString().TrimEnd()
            });
        }

        var prompt = new StringBuilder();
        prompt.AppendLine("请总结以下对话内容，保留关键信息和上下文：");
        prompt.AppendLine();
        prompt.Append(conversationText);

        // These labels, each with an ASCII colon, are the exact prefixes ParseSummaryResult
        // matches, so renaming one here means changing the parser too.
        prompt.AppendLine("请提供以下格式的总结：");
        prompt.AppendLine("总结: [对话的核心内容和进展]");
        prompt.AppendLine("关键点: [列出重要信息点]");
        prompt.AppendLine("基调: [对话的语调风格]");
        prompt.AppendLine("主题: [主要讨论的话题]");
        prompt.AppendLine("用户偏好: [用户表达的选择和偏好]");
        prompt.AppendLine("待办: [需要后续处理的事项]");

        return prompt.ToString();
    }

    /// <summary>
    /// 构建增量总结提示
    /// </summary>
    private string BuildIncrementalSummaryPrompt(
        ConversationSummary existingSummary,
        List<ConversationTurn> newTurns)
    {
        // Existing key points are rendered as "- " lines, the same bullet form the parser accepts
        // back as key points.
        var keyPointsText = new StringBuilder();
        foreach (var point in existingSummary.KeyPoints)
        {
            keyPointsText.AppendLine($"- {point}");
        }

        var newConversationText = new StringBuilder();

        for (var i = 0; i < newTurns.Count; i++)
        {
            var turn = newTurns[i];

            // Numbering restarts at 1 for the new turns, so these numbers do not match positions
            // in the whole conversation.
            newConversationText.AppendLine($"轮次 {i + 1} ({turn.UserTimestamp?.ToString("HH:mm") ?? DateTime.UtcNow.ToString("HH:mm")}):");
            newConversationText.AppendLine($"用户: {turn.UserInput}");
            newConversationText.AppendLine($"AI: {turn.AssistantResponse}");
            newConversationText.AppendLine();
        }

        // The pack template receives three keys: the old summary text (empty when null), the old
        // key points and the new turns.
        if (_promptPack != null)
        {
            return _promptPack.FormatSideTask("summary_incremental", new Dictionary<string, string>
            {
                ["ExistingSummary"] = existingSummary.SummaryText ?? string.Empty,
                ["ExistingKeyPoints"] = keyPointsText.ToString().TrimEnd(),
                ["NewTurnsBody"] = newConversationText.ToString().TrimEnd()
            });
        }

        var prompt = new StringBuilder();
        prompt.AppendLine("基于已有总结，添加新的对话内容：");
        prompt.AppendLine();
        prompt.AppendLine("已有总结:");
        prompt.AppendLine(existingSummary.SummaryText);
        prompt.AppendLine();
        prompt.AppendLine("关键点:");
        prompt.Append(keyPointsText);
        prompt.AppendLine();
        prompt.AppendLine("新增对话:");
        prompt.Append(newConversationText);

        // This asks for the same labelled format as the full prompt, so the reply can be merged by
        // the same parser.
        prompt.AppendLine("请更新总结，保持连贯性：");
        prompt.AppendLine("总结: [更新后的完整总结]");
        prompt.AppendLine("关键点: [更新后的关键点列表]");
        prompt.AppendLine("基调: [对话基调]");
        prompt.AppendLine("主题: [主要话题]");
        prompt.AppendLine("用户偏好: [用户偏好]");
        prompt.AppendLine("待办: [待办事项]");

        return prompt.ToString();
    }

    /// <summary>
    /// 构建关键点总结提示
    /// </summary>
    private string BuildKeyPointsPrompt(List<ConversationTurn> conversationHistory)
    {
        // Turns are listed without numbers or timestamps in this prompt.
        var prompt = new StringBuilder();
        prompt.AppendLine("请提取以下对话的关键信息点：");
        prompt.AppendLine();

        foreach (var turn in conversationHistory)
        {prompt.AppendLine($"用户: {turn.UserInput}");
            prompt.AppendLine($"AI: {turn.AssistantResponse}");
            prompt.AppendLine();
        }

        // One point per line matters because ParseKeyPointsResult turns each non-empty reply line
        // into one key point.
        prompt.AppendLine("请列出关键信息点（每行一个）：");

        return prompt.ToString();
    }

    /// <summary>
    /// 构建主题总结提示
    /// </summary>
    private string BuildThematicPrompt(List<ConversationTurn> conversationHistory)
    {
        var prompt = new StringBuilder();
        prompt.AppendLine("请按主题总结以下对话：");
        prompt.AppendLine();
        
        foreach (var turn in conversationHistory)
        {prompt.AppendLine($"用户: {turn.UserInput}");
            prompt.AppendLine($"AI: {turn.AssistantResponse}");
            prompt.AppendLine();
        }
        
        // The numbered 主题N: lines requested here are what ParseThematicResult collects; they would
        // not match the 主题: prefix that ParseSummaryResult reads.
        prompt.AppendLine("请按主题分组总结：");
        prompt.AppendLine("主题1: [主题名称]");
        prompt.AppendLine("内容: [该主题下的对话内容总结]");
        prompt.AppendLine();
        prompt.AppendLine("主题2: [主题名称]");
        prompt.AppendLine("内容: [该主题下的对话内容总结]");
        
        return prompt.ToString();
    }

    /// <summary>
    /// 使用LLM生成总结
    /// </summary>
    private async Task<string> GenerateSummaryWithLLMAsync(string prompt, CancellationToken cancellationToken)
    {
        // Model resolution and request errors are logged and rethrown, so callers take their
        // fallback path.
        try
        {
            // 调用Ollama生成总结
            var request = new OllamaGenerateRequest
            {
                Model = await Sydario.IntelligentRouting.Models.OllamaModelResolver
                    .TryResolveInstalledAsync(_userPreferences, _modelConfiguration, _logger, cancellationToken)
                    .ConfigureAwait(false)
                    ?? string.Empty,
                Prompt = prompt,
                Temperature = 0.3f,
                NumPredict = 2000,
                Scenario = "对话摘要"
            };

            // An empty name means no installed model was resolved. An empty reply is returned
            // instead of throwing, so the parsers produce a summary with blank fields rather than
            // the fallback.
            if (string.IsNullOrWhiteSpace(request.Model))
            {
                _logger.LogWarning("对话摘要：无已安装模型，跳过 LLM 总结");
                return string.Empty;
            }
            
            // 调用异步API进行总结
            var response = await _ollamaService.GenerateTextAsync(request, cancellationToken);

            // A null response object also becomes an empty string, so the parsers never receive
            // null.
            return response?.Response ?? string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LLM总结生成失败");
            throw;
        }
    }

    /// <summary>
    /// 解析总结结果
    /// </summary>
    private ConversationSummary ParseSummaryResult(
        string summaryText,
        ConversationSummary? existingSummary,
        List<ConversationTurn> turns)
    {
        // With an existing summary, that same object is updated and returned, so the caller's
        // instance changes as well.
        var summary = existingSummary ?? new ConversationSummary();

        // 按行解析
        var lines = summaryText.Split('\n', StringSplitOptions.RemoveEmptyEntries);

        var keyPoints = new List<string>();
        var mainTopics = new List<string>();
        var userPreferences = new List<string>();
        var todoItems = new List<string>();
        var tone = ConversationTone.Neutral;
        
        foreach (var line in lines)
        {
            var trimmedLine = line.Trim();
            
            // Each prefix needs an ASCII colon, and the Substring lengths equal each label's
            // character count: 3 for 总结:, 4 for 关键点:, 5 for 用户偏好:. A repeated 总结: line overwrites
            // the earlier one, so the last wins.
            if (trimmedLine.StartsWith("总结:"))
            {
                summary.SummaryText = trimmedLine.Substring(3).Trim();
            }
            else if (trimmedLine.StartsWith("关键点:"))
            {
                var pointsText = trimmedLine.Substring(4).Trim();
                if (!string.IsNullOrEmpty(pointsText))
                {
                    // Key points on the label line are split on semicolons, while topics,
                    // preferences and to-dos are split on commas. Example: "关键点: A; B;" gives [A,
                    // B].
                    keyPoints.AddRange(pointsText.Split(';', StringSplitOptions.RemoveEmptyEntries)
                        .Select(p => p.Trim()).Where(p => !string.IsNullOrEmpty(p)));
                }
            }
            else if (trimmedLine.StartsWith("基调:"))
            {
                var toneText = trimmedLine.Substring(3).Trim();
                tone = ParseTone(toneText);
            }
            else if (trimmedLine.StartsWith("主题:"))
            {
                var topicText = trimmedLine.Substring(3).Trim();
                if (!string.IsNullOrEmpty(topicText))
                {
                    mainTopics.AddRange(topicText.Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(t => t.Trim()).Where(t => !string.IsNullOrEmpty(t)));
                }
            }
            else if (trimmedLine.StartsWith("用户偏好:"))
            {
                var prefText = trimmedLine.Substring(5).Trim();
                if (!string.IsNullOrEmpty(prefText))
                {
                    userPreferences.AddRange(prefText.Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(p => p.Trim()).Where(p => !string.IsNullOrEmpty(p)));
                }
            }
            else if (trimmedLine.StartsWith("待办:"))
            {
                var todoText = trimmedLine.Substring(3).Trim();
                if (!string.IsNullOrEmpty(todoText))
                {
                    todoItems.AddRange(todoText.Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(t => t.Trim()).Where(t => !string.IsNullOrEmpty(t)));
                }
            }
            else if (trimmedLine.StartsWith("-"))
            {
                // 关键点列表
                keyPoints.Add(trimmedLine.Substring(1).Trim());
            }
        }

        // 更新总结
        summary.KeyPoints = keyPoints.Count > 0 || existingSummary == null ? keyPoints : summary.KeyPoints;
        // Tone is always overwritten, so a reply with no 基调: line resets an existing summary's
        // tone to Neutral.
        summary.Tone = tone;
        // Each list is replaced only when the reply produced items or the summary is fresh;
        // otherwise an incremental update keeps the earlier list.
        summary.MainTopics = mainTopics.Count > 0 || existingSummary == null ? mainTopics : summary.MainTopics;
        summary.UserPreferences = userPreferences.Count > 0 || existingSummary == null ? userPreferences : summary.UserPreferences;
        summary.TodoItems = todoItems.Count > 0 || existingSummary == null ? todoItems : summary.TodoItems;
        // Turn counts accumulate across incremental updates. Example: an existing summary over 8
        // turns plus 4 new turns gives 12 and a TurnRange of (0, 11).
        summary.OriginalTurnCount = (existingSummary?.OriginalTurnCount ?? 0) + turns.Count;
        summary.TurnRange = (0, summary.OriginalTurnCount - 1);
        summary.LastUpdated = DateTime.UtcNow;
        
        return summary;
    }

    /// <summary>
    /// 解析关键点总结结果
    /// </summary>
    private ConversationSummary ParseKeyPointsResult(string summaryText, List<ConversationTurn> turns)
    {
        var summary = new ConversationSummary();

        // 提取关键点
        var keyPoints = summaryText.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .Where(line => !string.IsNullOrEmpty(line) && !line.StartsWith("请"))
            .ToList();

        // Every non-empty line not starting with 请 becomes a point as written, including any
        // bullet or numbering the model added; an empty reply gives zero points, and this text
        // reports 0.
        summary.SummaryText = $"关键信息点总结（{keyPoints.Count}个要点）";
        summary.KeyPoints = keyPoints;
        summary.OriginalTurnCount = turns.Count;
        // This parser is reached only after the non-empty check in SummarizeConversationAsync, so
        // End is at least 0.
        summary.TurnRange = (0, turns.Count - 1);
        summary.LastUpdated = DateTime.UtcNow;

        return summary;
    }

    /// <summary>
    /// 解析主题总结结果
    /// </summary>
    private ConversationSummary ParseThematicResult(string summaryText, List<ConversationTurn> turns)
    {
        var summary = new ConversationSummary();
        // The whole reply is kept as the summary text; only MainTopics is derived from it.
        summary.SummaryText = summaryText;
        summary.OriginalTurnCount = turns.Count;
        summary.TurnRange = (0, turns.Count - 1);
        summary.LastUpdated = DateTime.UtcNow;
        
        // 提取主题
        var lines = summaryText.Split('\n', StringSplitOptions.RemoveEmptyEntries);

        var mainTopics = new List<string>();
        
        foreach (var line in lines)
        {
            // Any trimmed line starting with 主题 counts, numbered or not. It is split at the first
            // ASCII colon only, so "主题1: 部署: 细节" yields "部署: 细节"; a line with a full-width colon
            // has one part and is skipped.
            if (line.Trim().StartsWith("主题"))
            {
                var parts = line.Trim().Split(':', 2);

                if (parts.Length > 1)
                {
                    mainTopics.Add(parts[1].Trim());
                }
            }
        }
        
        summary.MainTopics = mainTopics;
        
        return summary;
    }

    /// <summary>
    /// 解析语调
    /// </summary>
    private ConversationTone ParseTone(string toneText)
    {
        // The checks run in the listed order and the first keyword found wins. Example: "正式而友好"
        // gives Formal, and text with none of the five keywords gives Neutral.
        var lower = toneText.ToLowerInvariant();
        
        return lower switch
        {
            var t when t.Contains("正式") => ConversationTone.Formal,
            var t when t.Contains("友好") => ConversationTone.Friendly,
            var t when t.Contains("专业") => ConversationTone.Professional,
            var t when t.Contains("轻松") => ConversationTone.Casual,
            var t when t.Contains("紧急") => ConversationTone.Urgent,
            _ => ConversationTone.Neutral
        };
    }

    /// <summary>
    /// 创建后备总结
    /// </summary>
    private ConversationSummary CreateFallbackSummary(List<ConversationTurn> conversationHistory)
    {return new ConversationSummary
        {
            SummaryText = $"对话总结（{conversationHistory.Count}轮对话）",
            KeyPoints = conversationHistory.Take(5).Select(t =>
                "用户: " + (t.UserInput ?? string.Empty).Substring(0, Math.Min(50, (t.UserInput ?? string.Empty).Length)) + "...").ToList(),
            OriginalTurnCount = conversationHistory.Count,
            TurnRange = (0, conversationHistory.Count - 1),
            LastUpdated = DateTime.UtcNow
        };
    }

    #endregion
}
