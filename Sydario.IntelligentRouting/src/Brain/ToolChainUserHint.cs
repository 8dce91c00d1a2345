/*
 * Produces short Chinese status sentences for the tool chain, chosen by tool name.
 * ForUserVisibleProgress gives the bubble the user sees. ForToolStart gives a trace description
 * that, for several tools, reads the tool's parameters to be more specific, such as the shell
 * command, the file count or the date offset. Both trim and lowercase the name, so a null or
 * unknown name falls through to the generic default. The private helpers read parameters
 * leniently: a missing, null, blank or unparseable value falls back to that tool's generic
 * sentence.
 */
using System.Text.Json;

namespace Sydario.IntelligentRouting.Brain;

/// <summary>
/// 工具链静默阶段的简短反馈。
/// </summary>
public static class ToolChainUserHint
{
    /// <summary>路由刚返回 NextAction，尚未执行任何工具。</summary>
    public const string AnalyzingQuestion = "正在分析你的问题…";

    public const string PreparingContext = "正在整理对话上下文…";

    public const string ComposingAnswer = "正在根据已有信息整理回复…";

    public const string ModelCall = "稍等，我仔细想一下。";

    /// <summary>
    /// Unlike ForToolStart, this reads parameters only for ollama_inference, so the user sees fixed
    /// text for every other tool.
    /// </summary>
    public static string ForUserVisibleProgress(
        string toolName,
        IReadOnlyDictionary<string, object>? parameters = null)
    {
        // Lowercasing lets mixed-case names such as ImageGenerationTool match the lowercase keys
        // below.
        var name = (toolName ?? string.Empty).Trim().ToLowerInvariant();
        return name switch
        {
            "ollama_inference" => FormatOllamaUserProgress(parameters),
            "shell_command" => "好的，我先去执行这条指令。",
            "conversation_recall" => "稍等，我先回想一下相关对话。",
            "memory_retrieval" => "稍等，我先翻一下相关记录。",
            "knowledge_retrieval" => "稍等，我先在知识库里找相关资料。",
            "referenced_documents_prepare" => "稍等，我先整理一下引用文件。",
            "document_ocr" => "稍等，我先识别一下文档里的文字。",
            "memory_storage" => "好的，我先记下这个要点。",
            "memory_context_builder" => "稍等，我先把相关信息理一理。",
            "memory_compression" => "稍等，我先整理一下记忆。",
            "memory_stats" => "稍等，我先统计一下记忆情况。",
            "system_datetime" => "稍等，我看一下现在的时间。",
            "date_resolve" => "稍等，我先把日期换算清楚。",
            "identity_rename" => "好的，我先确认一下称呼改动。",
            "model_management" => "稍等，我先查一下可用模型。",
            "imagegenerationtool" => "好的，正在为您生成图片…",
            "imageedittool" => "好的，正在为您编辑图片…",
            _ => "稍等，我处理一下。",
        };
    }

    /// <summary>主模型/继续推理前的用户可见气泡。</summary>
    public static string ForUserVisibleModelCall() => ModelCall;

    /// <summary>
    /// 工具开始执行的自然描述（用于内部追踪 / 监控）。
    /// </summary>
    public static string ForToolStart(
        string toolName,
        IReadOnlyDictionary<string, object>? parameters = null)
    {
        var name = (toolName ?? string.Empty).Trim().ToLowerInvariant();
        return name switch
        {
            "conversation_recall" => "稍等，我先回想一下相关对话。",
            "memory_retrieval" => "稍等，我先翻一下相关记录。",
            "knowledge_retrieval" => "稍等，我先在知识库里找相关资料。",
            "referenced_documents_prepare" => FormatReferencedDocumentsPrepare(parameters),
            "document_ocr" => "稍等，我先识别一下文档里的文字。",
            "memory_storage" => "好的，我先记下这个要点。",
            "memory_context_builder" => "稍等，我先把相关信息理一理。",
            "memory_compression" => "稍等，我先整理一下记忆。",
            "memory_stats" => "稍等，我先统计一下记忆情况。",
            "ollama_inference" => FormatOllamaInference(parameters),
            "system_datetime" => "稍等，我看一下现在的时间。",
            "shell_command" => FormatShellCommand(parameters),
            "date_resolve" => FormatDateResolve(parameters),
            "identity_rename" => "好的，我先确认一下称呼改动。",
            "model_management" => "稍等，我先查一下可用模型。",
            "imagegenerationtool" => "好的，正在为您生成图片…",
            "imageedittool" => "好的，正在为您编辑图片…",
            _ => "稍等，我处理一下。",
        };
    }

    /// <summary>
    /// The test fileCount is not &gt; 1 covers null, 0 and 1, so a single file gets the generic
    /// text, while three files give the counted form with 3.
    /// </summary>
    private static string FormatReferencedDocumentsPrepare(IReadOnlyDictionary<string, object>? parameters)
    {
        var fileCount = TryCountReferencedFiles(parameters);
        if (fileCount is not > 1)
        {
            return "稍等，我先整理一下引用文件。";
        }

        return $"稍等，我先整理一下这 {fileCount} 个引用文件。";
    }

    private static int? TryCountReferencedFiles(IReadOnlyDictionary<string, object>? parameters)
    {
        if (parameters == null
            || !parameters.TryGetValue("files_json", out var raw)
            || raw == null)
        {
            return null;
        }

        try
        {
            // raw is read through ToString and parsed as JSON. A non-array, an empty array, or
            // text that fails to parse all yield null.
            using var doc = JsonDocument.Parse(raw.ToString() ?? "[]");
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                var count = doc.RootElement.GetArrayLength();
                return count > 0 ? count : null;
            }
        }
        catch
        {
            // ignore malformed cache text
        }

        return null;
    }

    /// <summary>
    /// Chinese keywords are compared ordinally and English ones case-insensitively, so a prompt
    /// containing "Poem" also picks the story reply. Without a matching prompt, the user sees the
    /// plain thinking line instead of ModelCall.
    /// </summary>
    private static string FormatOllamaUserProgress(IReadOnlyDictionary<string, object>? parameters)
    {
        if (parameters != null
            && TryGetString(parameters, "prompt", out var prompt)
            && (prompt.Contains("故事", StringComparison.Ordinal)
                || prompt.Contains("诗", StringComparison.Ordinal)
                || prompt.Contains("story", StringComparison.OrdinalIgnoreCase)
                || prompt.Contains("poem", StringComparison.OrdinalIgnoreCase)))
        {
            return "好的，我想一下，给你讲个故事。";
        }

        return "稍等，我思考一下。";
    }

    /// <summary>
    /// Uses the same keyword test as FormatOllamaUserProgress, but falls back to ModelCall.
    /// </summary>
    private static string FormatOllamaInference(IReadOnlyDictionary<string, object>? parameters)
    {
        if (parameters != null
            && TryGetString(parameters, "prompt", out var prompt)
            && (prompt.Contains("故事", StringComparison.Ordinal)
                || prompt.Contains("诗", StringComparison.Ordinal)
                || prompt.Contains("story", StringComparison.OrdinalIgnoreCase)
                || prompt.Contains("poem", StringComparison.OrdinalIgnoreCase)))
        {
            return "好的，我想一下，给你讲个故事。";
        }

        return ModelCall;
    }

    private static string FormatShellCommand(IReadOnlyDictionary<string, object>? parameters)
    {
        if (parameters != null && TryGetString(parameters, "command", out var cmd) && !string.IsNullOrWhiteSpace(cmd))
        {
            var trimmed = cmd.Trim();
            // Commands longer than 40 characters are cut to their first 40 plus an ellipsis; a
            // 55-character command shows 40 characters followed by "…".
            if (trimmed.Length > 40)
            {
                trimmed = trimmed[..40] + "…";
            }

            return $"好的，我先去执行「{trimmed}」。";
        }

        return "好的，我先去执行这条指令。";
    }

    private static string FormatDateResolve(IReadOnlyDictionary<string, object>? parameters)
    {
        if (parameters == null || parameters.Count == 0)
        {
            return "稍等，我先把日期换算清楚。";
        }

        // Both offset and unit must be present for the relative form. Otherwise the code tries
        // expression, then falls back to the generic sentence.
        if (TryGetInt(parameters, "offset", out var offset)
            && TryGetString(parameters, "unit", out var unit))
        {
            // Only the lowercased copy is matched. An unknown unit is shown as given, trimmed by
            // TryGetString but keeping its original case.
            var unitLabel = unit.ToLowerInvariant() switch
            {
                "day" or "days" => "天",
                "week" or "weeks" => "周",
                "month" or "months" => "月",
                _ => unit,
            };

            // Offsets of 1, -1 and 0 days get their own wording, and everything else uses the
            // general form. For example, offset -3 with unit "weeks" gives magnitude 3, label 周
            // and direction 前.
            if (offset == 1 && unitLabel == "天")
            {
                return "稍等，我先确认一下明天的日期。";
            }

            if (offset == -1 && unitLabel == "天")
            {
                return "稍等，我先确认一下昨天的日期。";
            }

            if (offset == 0 && unitLabel == "天")
            {
                return "稍等，我先确认一下今天的日期。";
            }

            var direction = offset > 0 ? "后" : "前";
            var magnitude = Math.Abs(offset);
            return $"稍等，我先换算一下{magnitude}{unitLabel}{direction}的日期。";
        }

        if (TryGetString(parameters, "expression", out var expr) && !string.IsNullOrWhiteSpace(expr))
        {
            var trimmed = expr.Trim();
            // Expressions longer than 12 characters keep their first 12 plus an ellipsis.
            if (trimmed.Length > 12)
            {
                trimmed = trimmed[..12] + "…";
            }

            return $"稍等，我先换算一下「{trimmed}」对应的日期。";
        }

        return "稍等，我先把日期换算清楚。";
    }

    private static bool TryGetInt(IReadOnlyDictionary<string, object> parameters, string key, out int value)
    {
        value = 0;
        if (!parameters.TryGetValue(key, out var raw) || raw == null)
        {
            return false;
        }

        // Every numeric branch returns true, because comparing the assigned value with the same
        // cast always matches. Fractional values truncate toward zero, so 2.9 gives 2 and -1.5
        // gives -1. Strings and all other types are parsed as invariant integers, so "3" succeeds
        // and "3.5" fails, leaving value at 0.
        return raw switch
        {
            int i => (value = i) == i,
            long l => (value = (int)l) == (int)l,
            double d => (value = (int)d) == (int)d,
            float f => (value = (int)f) == (int)f,
            string s when int.TryParse(s, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed)
                => (value = parsed) == parsed,
            _ => int.TryParse(raw.ToString(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out value),
        };
    }

    private static bool TryGetString(IReadOnlyDictionary<string, object> parameters, string key, out string value)
    {
        value = string.Empty;
        if (!parameters.TryGetValue(key, out var raw) || raw == null)
        {
            return false;
        }

        // Values are converted with ToString and trimmed, so a whitespace-only value returns false
        // with value set to the empty string.
        value = raw.ToString()?.Trim() ?? string.Empty;
        return !string.IsNullOrEmpty(value);
    }
}
