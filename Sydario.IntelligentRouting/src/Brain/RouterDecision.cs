/*
 * Defines the JSON shape of one routing decision, each property mapped to a snake_case name. A
 * decision carries a next action and the payload that action needs: a direct answer, a list of
 * tool calls, a model call or a question for the user. It also carries understanding, trace,
 * confidence and user-facing progress text.
 */
using System.Text.Json.Serialization;

namespace Sydario.IntelligentRouting.Brain;

/// <summary>
/// 路由决策对象
/// </summary>
public class RouterDecision
{
    [JsonPropertyName("understanding")]
    public string Understanding { get; set; } = string.Empty;

    /// <summary>
    /// When the JSON omits this field it defaults to direct_answer. The parser later normalizes
    /// aliases, and it downgrades call_tool or call_model when the matching payload is missing.
    /// </summary>
    [JsonPropertyName("next_action")]
    public string NextAction { get; set; } = "direct_answer";

    [JsonPropertyName("direct_answer")]
    public string? DirectAnswer { get; set; }

    [JsonPropertyName("tool_calls")]
    public List<ToolCallRequest>? ToolCalls { get; set; }

    [JsonPropertyName("model_call")]
    public ModelCallRequest? ModelCall { get; set; }

    [JsonPropertyName("ask_user")]
    public string? AskUser { get; set; }

    [JsonPropertyName("reasoning_trace")]
    public string? ReasoningTrace { get; set; }

    /// <summary>
    /// Defaults to 0.8 when the field is absent. An explicit null is turned back into 0.8 by the
    /// parser's validation.
    /// </summary>
    [JsonPropertyName("confidence")]
    public double? Confidence { get; set; } = 0.8;

    /// <summary>
    /// 面向用户的进度文案（与 reasoning_trace 用途不同）
    /// </summary>
    [JsonPropertyName("user_visible_progress")]
    public string? UserVisibleProgress { get; set; }

    /// <summary>
    /// 进度话术策略
    /// </summary>
    [JsonPropertyName("progress_policy")]
    public string? ProgressPolicy { get; set; }
}

/// <summary>
/// 工具调用请求
/// </summary>
public class ToolCallRequest
{
    [JsonPropertyName("tool")]
    public string Tool { get; set; } = string.Empty;

    /// <summary>
    /// Typed as object, so System.Text.Json fills the values as JsonElement rather than as strings
    /// or numbers.
    /// </summary>
    [JsonPropertyName("params")]
    public Dictionary<string, object> Params { get; set; } = new();

    [JsonPropertyName("reason")]
    public string Reason { get; set; } = string.Empty;
}

/// <summary>
/// 模型调用请求
/// </summary>
public class ModelCallRequest
{
    /// <summary>
    /// The text_model default applies only when model_type is absent. The parser treats an empty
    /// model_type or prompt_guide as an unusable model call.
    /// </summary>
    [JsonPropertyName("model_type")]
    public string ModelType { get; set; } = "text_model";

    [JsonPropertyName("prompt_guide")]
    public string PromptGuide { get; set; } = string.Empty;

    [JsonPropertyName("reason")]
    public string Reason { get; set; } = string.Empty;

    /// <summary>
    /// 额外参数（如流式/非流式）。
    /// 注意：不要添加 [JsonExtensionData]，否则 stream 等字段会被重复打包。
    /// </summary>
    public Dictionary<string, object>? AdditionalParams { get; set; }
}
