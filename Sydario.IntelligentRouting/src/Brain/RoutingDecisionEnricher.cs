/*
 * Fills in what a classified routing decision still lacks so it can be executed. When exemplars
 * are given, Enrich first pulls fields from the best-matching labeled exemplar without overwriting
 * non-empty values. It then fills per-action defaults: a tool call inferred from keyword patterns
 * in the input, a text_model call prompted with the input, or a generic follow-up question. Tool
 * inference tries the plan pattern, then the retrieval pattern, and otherwise falls back to
 * ollama_inference; each tool gets fixed default parameters built from the input.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Sydario.IntelligentRouting.Brain;
using Sydario.ModelTraining.Services;

namespace Sydario.IntelligentRouting.Brain;

/// <summary>
/// 将路由分类结果补全为可执行的 <see cref="RouterDecision"/>（工具参数、大模型提示、追问等）。
/// </summary>
public static class RoutingDecisionEnricher
{
    /// <summary>
    /// Checked before RetrievalPattern, but questions such as "明天有什么安排" are routed to
    /// memory_retrieval, not memory_storage.
    /// </summary>
    private static readonly Regex PlanPattern = new(
        "我(会|要|打算|准备)|明天|后天|下周|提醒",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// These words form a subset of RetrievalPattern. Here they only veto the plan branch.
    /// </summary>
    private static readonly Regex QuestionPattern = new(
        "什么|哪些|有没有",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex RetrievalPattern = new(
        "什么|哪些|有没有|查询|搜索|查看|记得|计划|安排",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex CreativePattern = new(
        "故事|诗|写一|生成|创作",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// 按 next_action 补全样本参数；优先吸收 SelectBestExemplarJson 得到的最佳标注（direct_answer / tools / ask_user / understanding）。
    /// </summary>
    public static void Enrich(
        RouterDecision decision,
        string userInput,
        IReadOnlyDictionary<string, List<string>>? multiLabelExemplars = null)
    {
        ArgumentNullException.ThrowIfNull(decision);

        // A null input counts as empty, which makes InferDefaultTool return ollama_inference.
        var input = userInput?.Trim() ?? string.Empty;

        // The exemplar merge runs before the switch, so tool calls, a model call or a question
        // taken from an exemplar win over the generated defaults below.
        if (multiLabelExemplars is not null && !string.IsNullOrWhiteSpace(decision.NextAction))
        {
            var exemplarJson = RoutingLabelExemplarStore.SelectBestExemplarJson(
                decision.NextAction,
                input,
                multiLabelExemplars);
            if (exemplarJson is not null)
            {
                MergeFromExemplarJson(decision, exemplarJson);
            }
        }

        switch (decision.NextAction)
        {
            case "call_tool":
                // Existing tool calls, whether from the model or an exemplar, are kept unchanged.
                if (decision.ToolCalls is { Count: > 0 })
                {
                    break;
                }

                {
                    var tool = InferDefaultTool(input);
                    decision.ToolCalls =
                    [
                        new ToolCallRequest
                        {
                            Tool = tool,
                            Params = BuildDefaultToolParams(tool, input),
                            Reason = "用户训练模型路由至工具调用"
                        }
                    ];
                }

                break;
            case "call_model":
                // ??= keeps an existing model call even when its fields are empty.
                decision.ModelCall ??= new ModelCallRequest
                {
                    ModelType = "text_model",
                    PromptGuide = input,
                    Reason = "用户训练模型路由至大模型"
                };
                break;
            case "ask_user":
                if (string.IsNullOrWhiteSpace(decision.AskUser))
                {
                    decision.AskUser = "能否提供更多细节，以便我更好地帮助你？";
                }
                break;
            case "direct_answer":
                // 纯 LLM 直答：不在此处拼工具参数
                break;
            default:
                break;
        }

        decision.ReasoningTrace ??= "基于用户训练的路由分类模型";
    }

    /// <summary>判断 direct_answer 决策是否仍需补全正文。</summary>
    public static bool NeedsDirectAnswerContent(RouterDecision decision) =>
        DirectAnswerCompleter.NeedsContent(decision);

    private static string InferDefaultTool(string userInput)
    {
        if (string.IsNullOrWhiteSpace(userInput))
        {
            return "ollama_inference";
        }

        // Example: 我明天要开会 matches the plan pattern and has no question word, so it is stored as
        // memory. 明天有什么安排 contains 什么, so it falls through to retrieval.
        if (PlanPattern.IsMatch(userInput) && !QuestionPattern.IsMatch(userInput))
        {
            return "memory_storage";
        }

        if (RetrievalPattern.IsMatch(userInput))
        {
            return "memory_retrieval";
        }

        if (CreativePattern.IsMatch(userInput))
        {
            return "ollama_inference";
        }

        return "ollama_inference";
    }

    /// <summary>
    /// 将多标签样本 JSON 中的全局字段吸收到 <see cref="RouterDecision"/>（不覆盖已有非空值）。
    /// </summary>
    private static void MergeFromExemplarJson(RouterDecision decision, string exemplarJson)
    {
        // A field is adopted only when the decision's own value is null, empty or whitespace and
        // the exemplar's value has the expected JSON kind. An exception stops the remaining
        // fields, but values merged before it stay.
        try
        {
            using var doc = JsonDocument.Parse(exemplarJson);
            var root = doc.RootElement;

            if (string.IsNullOrWhiteSpace(decision.DirectAnswer)
                && root.TryGetProperty("direct_answer", out var da)
                && da.ValueKind == JsonValueKind.String)
            {
                decision.DirectAnswer = da.GetString();
            }

            if (string.IsNullOrWhiteSpace(decision.AskUser)
                && root.TryGetProperty("ask_user", out var au)
                && au.ValueKind == JsonValueKind.String)
            {
                decision.AskUser = au.GetString();
            }

            if ((decision.ToolCalls is null || decision.ToolCalls.Count == 0)
                && root.TryGetProperty("tool_calls", out var tc)
                && tc.ValueKind == JsonValueKind.Array)
            {
                // Deserialized with default options, so property names must match the
                // JsonPropertyName attributes exactly. An empty array leaves the decision
                // unchanged.
                var calls = JsonSerializer.Deserialize<List<ToolCallRequest>>(tc.GetRawText());
                if (calls is { Count: > 0 })
                {
                    decision.ToolCalls = calls;
                }
            }

            if (decision.ModelCall is null
                && root.TryGetProperty("model_call", out var mc)
                && mc.ValueKind == JsonValueKind.Object)
            {
                // Unlike tool calls, the model call is adopted even when it deserializes with
                // empty fields.
                decision.ModelCall = JsonSerializer.Deserialize<ModelCallRequest>(mc.GetRawText());
            }

            if (string.IsNullOrWhiteSpace(decision.Understanding)
                && root.TryGetProperty("understanding", out var und)
                && und.ValueKind == JsonValueKind.String)
            {
                decision.Understanding = und.GetString() ?? string.Empty;
            }
        }
        catch
        {
            // 忽略 schema 不匹配的样本
        }
    }

    private static Dictionary<string, object> BuildDefaultToolParams(string tool, string userInput)
    {
        // Example: memory_retrieval gets the input as query with max_count 20. Any tool other than
        // the two memory tools gets a text_model prompt.
        return tool switch
        {
            "memory_storage" => new Dictionary<string, object>
            {
                ["content"] = userInput,
                ["importance"] = "high",
                ["tags"] = new[] { "user_feedback", "plan" }
            },
            "memory_retrieval" => new Dictionary<string, object>
            {
                ["query"] = userInput,
                ["max_count"] = 20
            },
            _ => new Dictionary<string, object>
            {
                ["model_type"] = "text_model",
                ["prompt"] = userInput
            }
        };
    }
}
