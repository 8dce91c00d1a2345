/*
 * Tries to settle one routing step by rules or by a small reflex model, returning a
 * RouterDecision, or null to hand the turn on to L1. TryInferStepAsync first applies the skip,
 * hard-block and referenced-focus checks. It then handles multi-fact goals tracked in the
 * ThinkingContext, then template date inputs, and only after that asks the ReflexManager. The
 * model reply is parsed, must meet the per-action confidence from HabitStepThresholds, and must
 * pass HabitSafety before it is returned.
 */
using Sydario.IntelligentRouting.Brain;
using Sydario.IntelligentRouting.Capability;
using Sydario.IntelligentRouting.Core;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Goals;
using Sydario.IntelligentRouting.IntentVector;
using Sydario.IntelligentRouting.Prompt.Recipe;
using Sydario.IntelligentRouting.Reflex;
using Sydario.IntelligentRouting.Shell;
using Sydario.IntelligentRouting.SystemClock;
using Sydario.ModelTraining.Services;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Habit;

/// <summary>
/// Habit Step：路由员 0.8B 微调模型的散打快路径。
/// </summary>
public sealed class HabitStepInferrer : IHabitStepInferrer
{
    private readonly ReflexManager _reflexManager;
    private readonly IWslContainerdLogger _logger;
    /// <summary>
    /// Optional; this path only checks it in order to log that vector matching is left to L1.
    /// </summary>
    private readonly IIntentVectorMatcher? _intentVector;

    public HabitStepInferrer(
        ReflexManager reflexManager,
        ReflexTemplateExecutor templateExecutor,
        IWslContainerdLogger logger,
        IIntentVectorMatcher? intentVector = null)
    {
        // templateExecutor is only null-checked, because the template helpers used below are
        // static.
        _ = templateExecutor ?? throw new ArgumentNullException(nameof(templateExecutor));
        _reflexManager = reflexManager ?? throw new ArgumentNullException(nameof(reflexManager));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _intentVector = intentVector;
    }

    public async Task<RouterDecision?> TryInferStepAsync(
        UserInput input,
        ThinkingContext context,
        CancellationToken cancellationToken = default)
    {
        if (input.SkipHabit)
        {
            _logger.LogDebug("Habit Step 跳过（SkipHabit）");
            return null;
        }

        // Realtime external questions are never answered on this path, whatever the model would
        // say.
        var block = HabitSafety.GetHardBlockReason(input.Content);
        if (block != null)
        {
            _logger.LogInformation("Habit Step 硬阻断: {Reason}", block);
            return null;
        }

        if (ShouldDeferHabitForReferencedFocus(input, context))
        {
            _logger.LogInformation("Habit Step 跳过（引用消息/翻译焦点）");
            return null;
        }

        // Must run before IsMultiFactGoal and the pending-goal queries, so that TurnGoals exist
        // and reflect the tool results already returned.
        MultiGoalTracker.EnsureInitialized(context);
        MultiGoalTracker.SyncFromToolResults(context);

        if (MultiGoalDecomposer.IsMultiFactGoal(context.TurnGoals))
        {
            if (MultiGoalTracker.HasUnresolvedFactGoals(context) && context.HasIntermediateSignals)
            {
                var partialDecision = TryFillFromToolResults(input, context);
                if (partialDecision != null &&
                    string.Equals(partialDecision.NextAction, "direct_answer", StringComparison.OrdinalIgnoreCase))
                {
                    // A direct answer here would end the turn while fact goals remain open, so it
                    // is not returned.
                    _logger.LogInformation("Habit Step 拒绝多目标部分终态，交 BoundGate/L1 继续");
                }
                else if (partialDecision != null)
                {
                    return partialDecision;
                }
            }

            // The next open goal that names a preferred tool becomes a single tool call; its label
            // drives the progress text built in BuildNamedToolStep.
            var pending = MultiGoalTracker.GetNextPendingFactGoal(context);
            if (pending != null && !string.IsNullOrWhiteSpace(pending.PreferredTool))
            {
                var tool = pending.PreferredTool;
                _logger.LogInformation("Habit Step 多目标工具步: {Tool} label={Label}",
                    tool, pending.Label);
                return BuildNamedToolStep(tool, input.Content, "habit_multi_goal", context, pending.Label);
            }

            // Open goals without a preferred tool, or goals waiting on clarification, cannot be
            // advanced here, so the turn is handed on.
            if (MultiGoalTracker.HasUnresolvedFactGoals(context) ||
                MultiGoalTracker.HasPendingClarification(context))
            {
                _logger.LogDebug("Habit Step 多目标待澄清/合成，回落 L1");
                return null;
            }
        }

        // When tool output already exists for a template input, for example after date_resolve ran
        // for 明天星期几, the final answer is composed from it.
        if (context.HasIntermediateSignals &&
            ReflexTemplateExecutor.IsTemplateEligible(input.Content))
        {
            var earlyFilled = TryFillFromToolResults(input, context);
            if (earlyFilled != null)
                return earlyFilled;
        }

        // With no tool output yet, a template input becomes the clock or date tool call rather
        // than a guessed answer.
        if (!context.HasIntermediateSignals &&
            ReflexTemplateExecutor.IsTemplateEligible(input.Content))
        {
            var templateStep = BuildTemplateToolStep(input.Content);
            if (templateStep != null)
            {
                _logger.LogInformation("Habit Step 模板工具步: {Action} tools=[{Tools}]",
                    templateStep.NextAction,
                    string.Join(",", templateStep.ToolCalls?.Select(t => t.Tool) ?? Array.Empty<string>()));
                return templateStep;
            }
        }

        // Habit 是路由「3B-1 级」散打；此处跳过 embed，向量匹配交给 L1。
        if (!context.HasIntermediateSignals && _intentVector != null)
        {
            _logger.LogDebug("Habit Step 跳过向量匹配（延迟 embed，本回合交给 L1）");
        }

        // Reached only when none of the rule-based steps produced a decision; a null reply ends
        // the habit attempt.
        var response = await _reflexManager
            .TryReflexResponseAsync(input, cancellationToken)
            .ConfigureAwait(false);

        if (response == null)
            return null;

        // Label exemplars stored alongside the reflex model file are passed to the parser as
        // hints.
        var exemplarHints = RoutingLabelExemplarStore.LoadFromModelPath(response.ModelFilePath);
        if (!HabitStepDecisionParser.TryParse(response.Response, input.Content, out var decision,
                exemplarHints))
        {
            _logger.LogDebug("Habit Step 解析失败，回落模型");
            return null;
        }

        // The reply-level confidence is used only when the parsed decision carries none of its
        // own.
        decision.Confidence ??= response.Confidence;
        // For example, a direct_answer at 0.82 fails its 0.85 bar, while a call_tool at 0.82
        // clears 0.7.
        if (!HabitStepThresholds.MeetsThreshold(decision))
        {
            _logger.LogDebug(
                "Habit Step 置信不足 action={Action} conf={Conf:F2} need={Need:F2}",
                decision.NextAction,
                decision.Confidence,
                HabitStepThresholds.ForNextAction(decision.NextAction));
            return null;
        }

        // Even a confident decision is dropped if the gate refuses it, for example a bare
        // direct_answer to a date question before any tool has run.
        if (!HabitSafety.IsDecisionAllowed(input.Content, decision, context))
        {
            _logger.LogInformation("Habit Step 安全闸拒绝 action={Action}", decision.NextAction);
            return null;
        }

        _logger.LogInformation(
            "Habit Step 命中: action={Action} conf={Conf:F2} model={Model}",
            decision.NextAction,
            decision.Confidence,
            response.ModelName);

        return decision;
    }

    /// <summary>用户本回合指着消息/附件做改写、翻译、总结时，跳过散打快路径交 L1。</summary>
    public static bool ShouldDeferHabitForReferencedFocus(UserInput input, ThinkingContext context)
    {
        // Referenced messages or attachment and message-ref aspects defer the turn before any of
        // the text checks below.
        if (context.ReferencedMessageIds is { Count: > 0 })
            return true;

        if (context.PromptAspects.HasFlag(TurnContextAspects.MessageRefs) ||
            context.PromptAspects.HasFlag(TurnContextAspects.Attachments))
        {
            return true;
        }

        // Blank input does not defer; it goes on through the normal steps.
        var trimmed = (input.Content ?? string.Empty).Trim();
        if (trimmed.Length == 0)
            return false;

        // Only short requests count, at most 24 characters after trimming, so a long message that
        // merely mentions 翻译 is not deferred; the English forms must be the whole input or start
        // with "translate ".
        if (trimmed.Length <= 24 &&
            (trimmed.Contains("翻译", StringComparison.Ordinal) ||
             trimmed.Contains("译成", StringComparison.Ordinal) ||
             trimmed.Contains("译一下", StringComparison.Ordinal) ||
             trimmed.Contains("总结一下", StringComparison.Ordinal) ||
             trimmed.Contains("概括一下", StringComparison.Ordinal) ||
             trimmed.Contains("改写", StringComparison.Ordinal) ||
             trimmed.Equals("translate", StringComparison.OrdinalIgnoreCase) ||
             trimmed.StartsWith("translate ", StringComparison.OrdinalIgnoreCase) ||
             trimmed.Equals("summarize", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return false;
    }

    private static RouterDecision BuildNamedToolStep(
        string tool,
        string userInput,
        string understanding,
        ThinkingContext? context = null,
        string? label = null)
    {
        Dictionary<string, object?> toolParams;
        // Parameters depend on the tool: date_resolve gets offsets parsed from the input, and
        // shell_command gets the extracted command when one is found. Any other tool, or a
        // shell_command with no extractable command, gets an empty dictionary.
        if (string.Equals(tool, "date_resolve", StringComparison.OrdinalIgnoreCase))
            toolParams = RelativeDateOffsetParser.BuildToolParams(userInput);
        else if (string.Equals(tool, "shell_command", StringComparison.OrdinalIgnoreCase)
                 && ShellCommandIntent.TryExtractCommand(userInput, out var shellCommand))
            toolParams = new Dictionary<string, object?> { ["command"] = shellCommand };
        else
            toolParams = new Dictionary<string, object?>();

        string? visibleProgress = null;
        // Progress text is built only when both a label and a context are given; with total 3 and
        // consumed 2 it reads 正在处理：第 2/3 步 · label…, and a single-goal turn leaves out the step
        // count.
        if (!string.IsNullOrWhiteSpace(label) && context != null)
        {
            var (_, total, consumed) = MultiGoalTracker.GetProgressCounts(context);
            visibleProgress = total > 1 ? $"正在处理：第 {consumed}/{total} 步 · {label}…" : $"正在处理：{label}…";
        }

        return new RouterDecision
        {
            NextAction = "call_tool",
            Confidence = 0.91,
            Understanding = understanding,
            UserVisibleProgress = visibleProgress,
            ToolCalls = new List<ToolCallRequest>
            {
                new() { Tool = tool, Params = toolParams }
            }
        };
    }

    private static RouterDecision? BuildTemplateToolStep(string userInput)
    {
        // Only the two date kinds map to tools: DateTime to system_datetime with no parameters,
        // and RelativeDate to date_resolve with parsed offsets; any other kind returns null so the
        // model is consulted.
        var kind = ReflexTemplateExecutor.ResolveKind(userInput);
        if (kind == ReflexTemplateKind.DateTime)
        {
            return new RouterDecision
            {
                NextAction = "call_tool",
                Confidence = 0.92,
                Understanding = "habit_template_clock",
                ToolCalls = new List<ToolCallRequest>
                {
                    new()
                    {
                        Tool = "system_datetime",
                        Params = new Dictionary<string, object?>()
                    }
                }
            };
        }

        if (kind == ReflexTemplateKind.RelativeDate)
        {
            return new RouterDecision
            {
                NextAction = "call_tool",
                Confidence = 0.90,
                Understanding = "habit_template_relative_date",
                ToolCalls = new List<ToolCallRequest>
                {
                    new()
                    {
                        Tool = "date_resolve",
                        Params = RelativeDateOffsetParser.BuildToolParams(userInput)
                    }
                }
            };
        }

        return null;
    }

    private RouterDecision? TryFillFromToolResults(UserInput input, ThinkingContext context)
    {
        var results = context.ToolResults;
        // Needs at least one tool result, and declines multi-fact or still-open goals, so partial
        // results never become a final answer here.
        if (results is null || results.Count == 0)
            return null;

        if (MultiGoalDecomposer.IsMultiFactGoal(context.TurnGoals))
        {
            _logger.LogDebug("Habit Step 跳过填槽终态（多目标交 L1 汇总）");
            return null;
        }

        if (MultiGoalTracker.HasUnresolvedFactGoals(context))
        {
            _logger.LogDebug("Habit Step 跳过填槽终态（多目标未完成）");
            return null;
        }

        // A pure relative-date question with a successful date_resolve result is answered first
        // with a phrased Chinese sentence.
        var dateResolveAnswer = TryComposeRelativeDateNaturalAnswer(input.Content, results);
        if (!string.IsNullOrWhiteSpace(dateResolveAnswer))
        {
            _logger.LogInformation("Habit Step 由 date_resolve 合成自然语言终态");
            return new RouterDecision
            {
                NextAction = "direct_answer",
                DirectAnswer = dateResolveAnswer,
                Confidence = 0.95,
                Understanding = "habit_date_resolve_compose"
            };
        }

        var parts = new List<string>();
        // Otherwise up to the three most recent results are joined with spaces. Failed results and
        // date_resolve output are skipped, and Summary is preferred over Content, then over Data's
        // string form.
        foreach (var toolResult in results.TakeLast(3))
        {
            if (!toolResult.Success || string.Equals(toolResult.ToolName, "date_resolve", StringComparison.OrdinalIgnoreCase))
                continue;

            var text = toolResult.Summary ?? toolResult.Content ?? toolResult.Data?.ToString();
            if (!string.IsNullOrWhiteSpace(text))
                parts.Add(text.Trim());
        }

        if (parts.Count == 0)
            return null;

        var composed = string.Join(" ", parts);
        // The composed text is dropped only when it looks like a dynamic fact and the context
        // reports no intermediate signals.
        if (DynamicFactSampleFilter.DirectAnswerLooksLikeDynamicFact(
                System.Text.Json.JsonSerializer.Serialize(new { direct_answer = composed }))
            && !context.HasIntermediateSignals)
            return null;

        _logger.LogInformation("Habit Step 由工具结果合成终态");
        // Confidence 0.88 is set below the 0.95 given to date_resolve compositions.
        return new RouterDecision
        {
            NextAction = "direct_answer",
            DirectAnswer = composed,
            Confidence = 0.88,
            Understanding = "habit_tool_result_compose"
        };
    }

    private static string? TryComposeRelativeDateNaturalAnswer(
        string userInput,
        IReadOnlyList<ToolExecutionResult> tools)
    {
        // Only pure relative-date calculations are phrased here; anything else falls back to the
        // generic join.
        if (!RelativeDateIntent.IsPureRelativeDateCalculation(userInput))
            return null;

        // Takes the last successful date_resolve result, so a later call supersedes earlier ones.
        var last = tools.LastOrDefault(t =>
            t.Success && string.Equals(t.ToolName, "date_resolve", StringComparison.OrdinalIgnoreCase));

        if (last?.Data is null)
            return null;

        string? resolvedIso = null;
        string? formattedZh = null;

        // Only a Dictionary<string, object?> payload is read; any other Data shape leaves
        // resolvedIso null, and the method returns null.
        if (last.Data is Dictionary<string, object?> dict)
        {
            if (dict.TryGetValue("resolved_date", out var r) && r is not null)
                resolvedIso = r.ToString();
            if (dict.TryGetValue("formatted_zh", out var z) && z is not null)
            {
                var fm = z.ToString() ?? string.Empty;
                // Keeps just the weekday word, for example 星期三, and discards the rest of
                // formatted_zh.
                var m = System.Text.RegularExpressions.Regex.Match(fm, @"星期[一二三四五六日天]");
                if (m.Success)
                    formattedZh = m.Value;
            }
        }

        // resolved_date must be exactly yyyy-MM-dd, so a month written without its leading zero
        // fails and nothing is composed.
        if (string.IsNullOrWhiteSpace(resolvedIso)
            || !DateTime.TryParseExact(
                resolvedIso.Trim(),
                "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var target))
        {
            return null;
        }

        // When formatted_zh held no weekday word, the zh-CN full weekday name is computed from the
        // date itself.
        if (formattedZh is null)
            formattedZh = target.ToString("dddd", new System.Globalization.CultureInfo("zh-CN"));

        // Month and day are written without leading zeros, for example 3月5日.
        var dateLabel = target.ToString("yyyy年M月d日");
        var prompt = userInput ?? string.Empty;

        // Order matters: 大后天 and 大前天 are tested before 后天 and 前天 because the longer words contain
        // the shorter ones, so 大后天星期几 yields 大后天是…, not 后天是….
        if (AsksWeekday(prompt))
        {
            if (prompt.Contains("明天", StringComparison.Ordinal))
                return $"明天是{dateLabel}，{formattedZh}。";
            if (prompt.Contains("昨天", StringComparison.Ordinal))
                return $"昨天是{dateLabel}，{formattedZh}。";
            if (prompt.Contains("大后天", StringComparison.Ordinal))
                return $"大后天是{dateLabel}，{formattedZh}。";
            if (prompt.Contains("大前天", StringComparison.Ordinal))
                return $"大前天是{dateLabel}，{formattedZh}。";
            if (prompt.Contains("后天", StringComparison.Ordinal))
                return $"后天是{dateLabel}，{formattedZh}。";
            if (prompt.Contains("前天", StringComparison.Ordinal))
                return $"前天是{dateLabel}，{formattedZh}。";
            return $"{dateLabel} {formattedZh}。";
        }

        // Without a weekday question, only 明天 and 昨天 get a prefix; other offsets return just the
        // date label.
        if (prompt.Contains("明天", StringComparison.Ordinal))
            return $"明天是{dateLabel}。";
        if (prompt.Contains("昨天", StringComparison.Ordinal))
            return $"昨天是{dateLabel}。";
        return $"{dateLabel}。";
    }

    private static bool AsksWeekday(string userInput)
    {
        if (string.IsNullOrEmpty(userInput))
            return false;

        // Matches the Chinese weekday questions, or English "what day" and "what day of the week",
        // ignoring case.
        return System.Text.RegularExpressions.Regex.IsMatch(
            userInput,
            @"礼拜几|星期几|周几|what\s+day(?:\s+of\s+the\s+week)?",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
            | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }
}
