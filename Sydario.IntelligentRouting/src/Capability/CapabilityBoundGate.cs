using System.Globalization;
using Sydario.IntelligentRouting.Brain;
using Sydario.IntelligentRouting.Prompt.Pack;
using Sydario.IntelligentRouting.Prompt.Product;
using Sydario.IntelligentRouting.SystemClock;

namespace Sydario.IntelligentRouting.Capability;

/// <summary>
/// 执行前能力闸门：按能力类别把路由决策约束在本机真实能力之内——
/// 实时外部数据诚实拒答、记忆/知识库/时间段回顾先取证据、证据到手后按证据合成。
/// The decision is rewritten in place; the class and action are recorded on the context.
/// </summary>
public static class CapabilityBoundGate
{
    private const string MemoryRetrieval = "memory_retrieval";
    private const string ConversationRecall = "conversation_recall";
    private const string KnowledgeRetrieval = "knowledge_retrieval";
    private const string MemoryStats = "memory_stats";
    private const string DateResolve = "date_resolve";

    /// <summary>Date/time asks that can be answered next to a live-data question.</summary>
    private static readonly Regex AnswerableDateAsk = new(
        @"星期几|礼拜几|周几|几号|日期|几点|什么时间|哪一天|哪天|what\s+(?:day|date|time)|which\s+day",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>The user asks for the live value itself (not just mentions the topic).</summary>
    private static readonly Regex LiveDataQuestion = new(
        @"怎么样|如何|多少|几度|会不会|会下|下不下|是什么|查(?:一)?下|告诉我|报一下|吗|么|？|\?|what|how|will\s+it|is\s+it|tell\s+me|check",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Advice or other asks the model can answer without the live value.</summary>
    private static readonly Regex AdviceAsk = new(
        @"建议|推荐|穿什么|带什么|应该|该怎么|怎么办|注意|适合|写|翻译|解释|代码|程序|suggest|recommend|should\s+i|what\s+to\s+wear|advice|write|translate|explain|code",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>A count question about the knowledge base goes to knowledge_stats, not retrieval.</summary>
    private static readonly Regex KnowledgeCountAsk = new(
        @"多少|有几|数量|how\s+many|count",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Classifies the input and applies the class's bound to the decision. Returns what was done;
    /// <see cref="CapabilityBoundAction.None"/> leaves the decision untouched. Calling it again
    /// in a later round of the same turn takes the evidence gathered so far into account.
    /// </summary>
    public static CapabilityBoundAction TryApply(
        RouterDecision decision,
        string? userInput,
        ThinkingContext context,
        string locale,
        IPromptPackService? promptPack = null)
    {
        if (decision == null || context == null)
            return CapabilityBoundAction.None;

        var input = (userInput ?? string.Empty).Trim();
        var capability = CapabilityIntentClassifier.Classify(input);
        // A user text that names one of the imported documents is a document question too.
        if (capability == CapabilityClass.None
            && string.Equals(context.KnowledgeProbeReason, "knowledge_doc_match", StringComparison.Ordinal))
            capability = CapabilityClass.KnowledgeDocument;
        if (capability == CapabilityClass.None)
            return CapabilityBoundAction.None;

        context.CapabilityClass = capability.ToString();

        var (action, tool) = capability switch
        {
            CapabilityClass.ExternalRealtime => ApplyExternalRealtime(decision, input, context, locale, promptPack),
            CapabilityClass.MemoryRecall => ApplyMemoryRecall(decision, input, context, locale),
            CapabilityClass.TemporalRecall => ApplyTemporalRecall(decision, input, context, locale),
            CapabilityClass.KnowledgeDocument => ApplyKnowledgeDocument(decision, input, context),
            _ => (CapabilityBoundAction.None, (string?)null)
        };

        if (action == CapabilityBoundAction.None)
            return action;

        context.BoundAction = FormatBoundAction(action);
        if (action == CapabilityBoundAction.Refuse)
            context.CapabilityRefuse = true;
        GateGrowthRecorder.TryRecord(capability.ToString(), "capability_bound", context.BoundAction, tool, input);
        return action;
    }

    /// <summary>The snake_case name recorded as the turn's bound action.</summary>
    public static string FormatBoundAction(CapabilityBoundAction action) => action switch
    {
        CapabilityBoundAction.Refuse => "refuse",
        CapabilityBoundAction.ForceTool => "force_tool",
        CapabilityBoundAction.GroundedCompose => "grounded_compose",
        _ => "none"
    };

    /// <summary>True when a memory_retrieval result found nothing.</summary>
    public static bool IsNoMemoryFound(ToolExecutionResult result)
    {
        if (result == null)
            return false;
        if (ContainsMarker(result, "no_memory_found"))
            return true;
        // An empty memory array is the same answer even without the marker.
        return string.Equals(result.ToolName, MemoryRetrieval, StringComparison.OrdinalIgnoreCase)
               && result.Data is Array { Length: 0 };
    }

    /// <summary>True when a conversation_recall result found no messages.</summary>
    public static bool IsNoConversationFound(ToolExecutionResult result)
    {
        if (result == null)
            return false;
        if (ContainsMarker(result, "no_conversation_found"))
            return true;
        return string.Equals(result.ToolName, ConversationRecall, StringComparison.OrdinalIgnoreCase)
               && result.Data is Dictionary<string, object> data
               && data.TryGetValue("count", out var count)
               && int.TryParse(count?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
               && n == 0;
    }

    private static (CapabilityBoundAction, string?) ApplyExternalRealtime(
        RouterDecision decision, string input, ThinkingContext context, string locale, IPromptPackService? promptPack)
    {
        // Mixed turns (weekday + weather) and advice turns answer the answerable part; the prompt
        // carries the partial note for them. Tool plans are real data and stay.
        if (AnswerableDateAsk.IsMatch(input) || AdviceAsk.IsMatch(input) || !LiveDataQuestion.IsMatch(input))
            return (CapabilityBoundAction.None, null);
        if (!IsAnswering(decision))
            return (CapabilityBoundAction.None, null);

        var reply = HonestRefuseComposer.ExternalRealtime(locale);
        if (promptPack != null)
        {
            // Points at what can be done instead, from the (user-editable) capability catalog.
            var catalog = ProductCapabilityCatalog.FormatPromptSection(promptPack, locale, ProductCapabilityCatalog.SliceOverview);
            if (!string.IsNullOrWhiteSpace(catalog))
                reply = reply + Environment.NewLine + Environment.NewLine + catalog.Trim();
        }

        SetDirectAnswer(decision, reply, "capability_refuse_external_realtime");
        context.ExternalRealtimeUnavailable = true;
        return (CapabilityBoundAction.Refuse, null);
    }

    private static (CapabilityBoundAction, string?) ApplyMemoryRecall(
        RouterDecision decision, string input, ThinkingContext context, string locale)
    {
        var memoryResults = ResultsOf(context, MemoryRetrieval);
        var retrieved = memoryResults.Count > 0 || context.MemoryFragments.Count > 0;

        // An answer about the user's past statements needs the memory store first.
        if (!retrieved && IsAnswering(decision) && IsToolAvailable(context, MemoryRetrieval))
        {
            SetToolCall(decision, MemoryRetrieval, new Dictionary<string, object> { ["query"] = input }, "capability_gate_memory_recall");
            return (CapabilityBoundAction.ForceTool, MemoryRetrieval);
        }

        // Retrieval found nothing and nothing else was gathered: a direct answer could only be
        // invented.
        if (memoryResults.Count > 0
            && memoryResults.All(IsNoMemoryFound)
            && context.MemoryFragments.Count == 0
            && context.ToolResults.All(r => memoryResults.Contains(r) || !r.Success)
            && string.Equals(Action(decision), "direct_answer", StringComparison.Ordinal))
        {
            SetDirectAnswer(decision, HonestRefuseComposer.MemoryNotFound(locale), "capability_refuse_memory_not_found");
            return (CapabilityBoundAction.Refuse, MemoryRetrieval);
        }

        return (CapabilityBoundAction.None, null);
    }

    private static (CapabilityBoundAction, string?) ApplyTemporalRecall(
        RouterDecision decision, string input, ThinkingContext context, string locale)
    {
        var recallResults = ResultsOf(context, ConversationRecall);
        if (recallResults.Count == 0)
        {
            var planned = decision.ToolCalls?.FirstOrDefault(t =>
                string.Equals(t.Tool, ConversationRecall, StringComparison.OrdinalIgnoreCase));
            if (planned != null)
            {
                // The router already asks for the recall: only note the window it chose.
                if (planned.Params != null
                    && planned.Params.TryGetValue("created_after", out var after)
                    && planned.Params.TryGetValue("created_before", out var before))
                {
                    context.TemporalRangeStart = after?.ToString();
                    context.TemporalRangeEnd = before?.ToString();
                }
                context.TemporalPhase = "recall";
                return (CapabilityBoundAction.None, null);
            }

            if (!IsAnswering(decision) || !IsToolAvailable(context, ConversationRecall))
                return (CapabilityBoundAction.None, null);
            if (!TryResolveWindow(input, context, out var start, out var end))
                return (CapabilityBoundAction.None, null);

            context.TemporalRangeStart = start.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            context.TemporalRangeEnd = end.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            context.TemporalPhase = "recall";
            context.RecallSource = ConversationRecall;
            SetToolCall(decision, ConversationRecall, new Dictionary<string, object>
            {
                ["user_id"] = context.UserInput?.UserId ?? string.Empty,
                ["created_after"] = context.TemporalRangeStart,
                ["created_before"] = context.TemporalRangeEnd,
                ["present_mode"] = "summary"
            }, "capability_gate_temporal_recall");
            return (CapabilityBoundAction.ForceTool, ConversationRecall);
        }

        // Evidence is in: the router may still plan more tools, otherwise the reply is bound to it.
        context.TemporalPhase = "compose";
        if (!IsAnswering(decision))
            return (CapabilityBoundAction.None, null);

        var hasConversation = recallResults.Any(r => r.Success && !IsNoConversationFound(r));
        var hasMemory = ResultsOf(context, MemoryRetrieval).Any(r => r.Success && !IsNoMemoryFound(r));
        var hasStats = ResultsOf(context, MemoryStats).Any(r => r.Success);
        context.RecallSource = hasStats ? MemoryStats : hasConversation ? ConversationRecall : hasMemory ? MemoryRetrieval : ConversationRecall;

        if (!hasConversation && !hasMemory && !hasStats)
        {
            SetDirectAnswer(decision,
                HonestRefuseComposer.ConversationNotFound(locale, DatePart(context.TemporalRangeStart), DatePart(context.TemporalRangeEnd)),
                "capability_refuse_no_conversation");
            return (CapabilityBoundAction.Refuse, ConversationRecall);
        }

        // A written synthesis from the router stands; a missing one, a model call or a question
        // back is replaced by the answer composed from the recall itself.
        if (string.Equals(Action(decision), "direct_answer", StringComparison.Ordinal)
            && !DirectAnswerCompleter.IsMissingOrPlaceholder(decision.DirectAnswer))
            return (CapabilityBoundAction.None, null);

        var composed = TemporalRecallAnswerComposer.TryCompose(context, locale);
        if (string.IsNullOrWhiteSpace(composed))
            return (CapabilityBoundAction.None, null);

        SetDirectAnswer(decision, composed, "capability_grounded_temporal_recall");
        return (CapabilityBoundAction.GroundedCompose, context.RecallSource);
    }

    private static (CapabilityBoundAction, string?) ApplyKnowledgeDocument(
        RouterDecision decision, string input, ThinkingContext context)
    {
        // A loaded catalog with no documents has nothing to retrieve; count questions go to
        // knowledge_stats.
        if (context.KnowledgeRouting is { HasDocuments: false } || KnowledgeCountAsk.IsMatch(input))
            return (CapabilityBoundAction.None, null);
        if (ResultsOf(context, KnowledgeRetrieval).Count > 0)
            return (CapabilityBoundAction.None, null);
        if (!IsAnswering(decision) || !IsToolAvailable(context, KnowledgeRetrieval))
            return (CapabilityBoundAction.None, null);

        SetToolCall(decision, KnowledgeRetrieval, new Dictionary<string, object> { ["query"] = input }, "capability_gate_knowledge_document");
        return (CapabilityBoundAction.ForceTool, KnowledgeRetrieval);
    }

    /// <summary>
    /// The recall window: a date_resolve range from this turn first, then the user's wording
    /// against the local date.
    /// </summary>
    private static bool TryResolveWindow(string input, ThinkingContext context, out DateTime start, out DateTime end)
    {
        foreach (var r in ResultsOf(context, DateResolve).AsEnumerable().Reverse())
        {
            if (r.Success && r.Data is Dictionary<string, object> data
                && data.TryGetValue("range_start", out var rs) && data.TryGetValue("range_end", out var re)
                && DateTime.TryParse(rs?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out start)
                && DateTime.TryParse(re?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out end)
                && end > start)
                return true;
        }

        var today = DateTime.Now.Date;
        if (TemporalRangeResolver.TryResolve(input, today, null, out start, out end, out _, out _))
            return true;

        // Day words the range resolver leaves to date_resolve.
        if (ContainsAny(input, "前天"))
            (start, end) = (today.AddDays(-2), today.AddDays(-1));
        else if (ContainsAny(input, "昨天", "yesterday"))
            (start, end) = (today.AddDays(-1), today);
        else if (ContainsAny(input, "今天", "刚才", "上午", "下午", "早上", "今早", "today", "earlier"))
            (start, end) = (today, today.AddDays(1));
        else if (ContainsAny(input, "最近", "这几天", "前几天", "recently"))
            (start, end) = (today.AddDays(-6), today.AddDays(1));
        else
            return false;
        return true;
    }

    private static List<ToolExecutionResult> ResultsOf(ThinkingContext context, string toolName)
        => context.ToolResults?
               .Where(r => string.Equals(r.ToolName, toolName, StringComparison.OrdinalIgnoreCase))
               .ToList()
           ?? new List<ToolExecutionResult>();

    /// <summary>An empty tool list (not filled yet) does not block the gate.</summary>
    private static bool IsToolAvailable(ThinkingContext context, string toolName)
        => context.AvailableTools == null
           || context.AvailableTools.Count == 0
           || context.AvailableTools.Any(t => string.Equals(t.Name, toolName, StringComparison.OrdinalIgnoreCase));

    private static string Action(RouterDecision decision)
        => (decision.NextAction ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>Actions that would reply without fetching facts.</summary>
    private static bool IsAnswering(RouterDecision decision)
        => Action(decision) is "direct_answer" or "call_model" or "ask_user" or "need_user_input";

    private static void SetDirectAnswer(RouterDecision decision, string answer, string understanding)
    {
        decision.NextAction = "direct_answer";
        decision.DirectAnswer = answer;
        decision.ToolCalls = null;
        decision.ModelCall = null;
        decision.AskUser = null;
        decision.Understanding = understanding;
    }

    private static void SetToolCall(RouterDecision decision, string tool, Dictionary<string, object> parameters, string reason)
    {
        decision.NextAction = "call_tool";
        decision.ToolCalls = new List<ToolCallRequest> { new() { Tool = tool, Params = parameters, Reason = reason } };
        decision.DirectAnswer = null;
        decision.ModelCall = null;
        decision.AskUser = null;
    }

    private static bool ContainsMarker(ToolExecutionResult result, string marker)
    {
        if ((result.Content ?? string.Empty).Contains(marker, StringComparison.OrdinalIgnoreCase)
            || (result.Summary ?? string.Empty).Contains(marker, StringComparison.OrdinalIgnoreCase))
            return true;
        return result.Metadata != null
               && result.Metadata.TryGetValue("soft_result", out var soft)
               && string.Equals(soft?.ToString(), marker, StringComparison.OrdinalIgnoreCase);
    }

    private static string? DatePart(string? iso)
        => string.IsNullOrWhiteSpace(iso) ? null : iso.Length >= 10 ? iso[..10] : iso;

    private static bool ContainsAny(string text, params string[] tokens)
        => tokens.Any(t => text.Contains(t, StringComparison.OrdinalIgnoreCase));
}
