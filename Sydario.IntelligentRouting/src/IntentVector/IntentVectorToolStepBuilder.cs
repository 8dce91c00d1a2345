/*
 * Turns a matched template kind into a single-step call_tool RouterDecision, or returns null when
 * the kind is unknown or the input cannot be parsed.
 */
using Sydario.IntelligentRouting.Brain;
using Sydario.IntelligentRouting.SystemClock;

namespace Sydario.IntelligentRouting.IntentVector;

/// <summary>模板 kind → 单 step 工具执行决策。</summary>
public static class IntentVectorToolStepBuilder
{
    public static RouterDecision? TryBuild(string userInput, string templateKind)
    {
        // Kinds compare case-insensitively; clock needs nothing from the input, so system_datetime
        // is called with empty params.
        if (string.Equals(templateKind, "clock", StringComparison.OrdinalIgnoreCase))
        {
            return new RouterDecision
            {
                NextAction = "call_tool",
                Confidence = 0.9,
                Understanding = "intent_vector_clock",
                DirectAnswer = null,
                ToolCalls = new List<ToolCallRequest>
                {
                    new()
                    {
                        Tool = "system_datetime",
                        Params = new Dictionary<string, object>(),
                        Reason = "intent_vector_clock"
                    }
                }
            };
        }

        if (string.Equals(templateKind, "relative_date", StringComparison.OrdinalIgnoreCase))
        {
            // A relative_date match alone is not enough: if RelativeDateOffsetParser cannot parse
            // an offset from the text, null is returned and no date_resolve call is built.
            if (!RelativeDateOffsetParser.TryParse(userInput, out _, out _, out _))
                return null;

            // Confidence sits just below clock's 0.9; the Understanding and Reason strings match
            // the sources IntentExemplarGrowth accepts.
            return new RouterDecision
            {
                NextAction = "call_tool",
                Confidence = 0.88,
                Understanding = "intent_vector_relative_date",
                DirectAnswer = null,
                ToolCalls = new List<ToolCallRequest>
                {
                    new()
                    {
                        Tool = "date_resolve",
                        Params = RelativeDateOffsetParser.BuildToolParams(userInput),
                        Reason = "intent_vector_relative_date"
                    }
                }
            };
        }

        return null;
    }
}
