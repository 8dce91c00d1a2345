/*
 * Builds the text input used for reflex-model training samples: optional persona, context and
 * tool-result sections, followed by the current user message. BuildFromMetadata reads these parts
 * from feedback metadata, turns a persona snapshot into a bracketed prefix through
 * FormatPersonaPrefix, and hands them to Build. FormatPriorTurns produces the context text from
 * recent conversation turns. Sections that are blank after trimming are left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Sydario.ModelTraining.Services;

/// <summary>
/// 反射模型「Persona-LM」训练文本格式构建
/// Input: [Persona ...] + [Context: 最近 N 轮] + [Current: 用户说的话]
/// 无上下文时 fallback 为纯当前语句。
/// </summary>
public static class ConditionedTrainingInputBuilder
{
    public const int DefaultMaxPriorTurns = 4;
    public const int DefaultMaxCharsPerMessage = 400;

    public static string Build(
        string currentUserInput,
        string? priorContext = null,
        string? personaPrefix = null,
        string? toolResults = null)
    {
        var current = (currentUserInput ?? string.Empty).Trim();
        var sb = new StringBuilder();

        var persona = (personaPrefix ?? string.Empty).Trim();
        if (persona.Length > 0)
        {
            // A persona that already starts with "[Persona" is used as is, so prefixes from
            // FormatPersonaPrefix are not wrapped twice; other text such as "tone=x" becomes
            // "[Persona tone=x]".
            if (!persona.StartsWith("[Persona", StringComparison.Ordinal))
            {
                sb.Append("[Persona ").Append(persona).Append(']');
            }
            else
            {
                sb.Append(persona);
            }

            sb.AppendLine();
        }

        var context = (priorContext ?? string.Empty).Trim();
        if (context.Length > 0)
        {
            sb.AppendLine("[Context]");
            sb.AppendLine(context);
            sb.AppendLine();
        }

        var tools = (toolResults ?? string.Empty).Trim();
        if (tools.Length > 0)
        {
            sb.AppendLine("[ToolResults]");
            sb.AppendLine(tools);
            sb.AppendLine();
        }

        // The [Current] header is written even when the input is empty, and the final TrimEnd
        // removes only trailing line breaks. With persona "tone=x" and input "hi", the result is
        // "[Persona tone=x]", a line break, "[Current]", a line break, "hi".
        sb.AppendLine("[Current]");
        sb.Append(current);

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// 从 ReflexDecisionFeedback 的 Metadata 构建训练 Input。
    /// </summary>
    public static string BuildFromMetadata(
        string currentUserInput,
        IReadOnlyDictionary<string, object>? metadata)
    {
        string? prior = null;
        string? persona = null;
        string? tools = null;

        if (metadata != null)
        {
            if (metadata.TryGetValue("prior_context", out var priorRaw) && priorRaw != null)
            {
                prior = priorRaw.ToString();
            }

            if (metadata.TryGetValue("tool_results", out var toolsRaw) && toolsRaw != null)
            {
                tools = toolsRaw.ToString();
            }

            persona = FormatPersonaPrefixFromSnapshot(metadata);
        }

        // With no usable metadata, the bare trimmed input is returned without a [Current] header,
        // so such samples differ in format from those with sections.
        if (string.IsNullOrWhiteSpace(prior)
            && string.IsNullOrWhiteSpace(persona)
            && string.IsNullOrWhiteSpace(tools))
        {
            return (currentUserInput ?? string.Empty).Trim();
        }

        return Build(currentUserInput, prior, persona, tools);
    }

    public static string FormatPersonaPrefix(string? tone, string? detail, string? packVersion = null)
    {
        // A blank tone or detail falls back to helpful_concise or medium, and the pack part is
        // added only when a version is given.
        var t = string.IsNullOrWhiteSpace(tone) ? "helpful_concise" : tone.Trim();
        var d = string.IsNullOrWhiteSpace(detail) ? "medium" : detail.Trim();
        var pv = string.IsNullOrWhiteSpace(packVersion) ? null : packVersion.Trim();
        if (pv != null)
        {
            return $"[Persona tone={t} detail={d} pack={pv}]";
        }

        return $"[Persona tone={t} detail={d}]";
    }

    public static string? FormatPersonaPrefixFromSnapshot(IReadOnlyDictionary<string, object> metadata)
    {
        if (!metadata.TryGetValue("persona_snapshot", out var snapRaw) || snapRaw == null)
        {
            return null;
        }

        try
        {
            // A JsonElement that is not an object, or a property that is not a string or null,
            // makes these reads throw; the catch below then returns null.
            if (snapRaw is JsonElement je)
            {
                var tone = je.TryGetProperty("tone", out var toneEl) ? toneEl.GetString() : null;
                var detail = je.TryGetProperty("detail", out var detailEl) ? detailEl.GetString() : null;
                var pack = je.TryGetProperty("strategy_version", out var pvEl) ? pvEl.GetString() : null;
                if (string.IsNullOrWhiteSpace(tone) && string.IsNullOrWhiteSpace(detail) && string.IsNullOrWhiteSpace(pack))
                {
                    return null;
                }

                return FormatPersonaPrefix(tone, detail, pack);
            }

            // A dictionary snapshot always yields a prefix, falling back to the defaults when keys
            // are missing, unlike the JSON case.
            if (snapRaw is IDictionary<string, object?> dict)
            {
                dict.TryGetValue("tone", out var t);
                dict.TryGetValue("detail", out var d);
                dict.TryGetValue("strategy_version", out var sv);
                return FormatPersonaPrefix(t?.ToString(), d?.ToString(), sv?.ToString());
            }

            var raw = snapRaw.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            // Any other value is kept only when it is already a formatted persona prefix.
            if (raw.StartsWith("[Persona", StringComparison.Ordinal))
            {
                return raw;
            }
        }
        catch
        {
            // ignore malformed snapshot
        }

        return null;
    }

    /// <summary>
    /// 格式化前文轮次为 [Context] 段。
    /// turns 每项：Alias（speaker）和 Text。
    /// </summary>
    public static string FormatPriorTurns(
        IEnumerable<(string Speaker, string Text)> turns,
        int maxTurns = DefaultMaxPriorTurns,
        int maxCharsPerMessage = DefaultMaxCharsPerMessage)
    {
        // Turns with blank text are dropped before counting, and a blank speaker becomes "User".
        var list = (turns ?? Array.Empty<(string Speaker, string Text)>())
            .Where(t => !string.IsNullOrWhiteSpace(t.Text))
            .Select(t => (Speaker: string.IsNullOrWhiteSpace(t.Speaker) ? "User" : t.Speaker.Trim(),
                          Text: t.Text.Trim()))
            .ToList();

        if (list.Count == 0)
        {
            return string.Empty;
        }

        // 最多保留最近 maxTurns 轮（每轮两条消息）
        var take = Math.Min(list.Count, Math.Max(1, maxTurns) * 2);
        // Each turn counts as two messages whatever the speakers, and maxTurns below 1 still keeps
        // one turn; 11 messages with maxTurns 4 keep the last 8 and skip the first 3.
        var slice = list.Skip(Math.Max(0, list.Count - take));

        var sb = new StringBuilder();
        foreach (var (speaker, text) in slice)
        {
            // A message over the limit is cut to exactly maxCharsPerMessage characters and marked
            // with an ellipsis, so a 500-character message becomes 400 characters plus "…".
            var clipped = text.Length > maxCharsPerMessage
                ? text.Substring(0, maxCharsPerMessage) + "…"
                : text;
            sb.Append(speaker).Append(": ").Append(clipped).AppendLine();
        }

        return sb.ToString().TrimEnd();
    }
}
