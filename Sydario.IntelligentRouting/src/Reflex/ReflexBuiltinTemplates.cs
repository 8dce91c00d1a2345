/*
 * Supplies the built-in tool calls and answer sentences for each reflex template kind. Each answer
 * template holds slot names wrapped in braces, which the tool results later fill. Any kind other
 * than RelativeDate or DateTime, Clock included, falls to the clock spec with Kind forced to
 * Clock.
 */
using Sydario.IntelligentRouting.Brain;
using Sydario.IntelligentRouting.SystemClock;

namespace Sydario.IntelligentRouting.Reflex;

/// <summary>
/// 内置反射模板：每种模板反射的工具编排与默认填槽句。
/// An exemplar without its own tool list borrows the tool calls from here.
/// </summary>
public static class ReflexBuiltinTemplates
{
    /// <summary>
    /// Clock and DateTime read system_datetime; RelativeDate calls date_resolve with the offset
    /// parsed from the user's sentence.
    /// </summary>
    public static ReflexTemplateSpec ForKind(ReflexTemplateKind kind, string? userInput) => kind switch
    {
        ReflexTemplateKind.RelativeDate => new ReflexTemplateSpec
        {
            Kind = kind,
            DirectAnswerTemplate = $"是{{{ReflexSlots.ResolvedDate}}}，{{{ReflexSlots.ResolvedWeekday}}}。",
            ToolCalls = new List<ToolCallRequest>
            {
                new()
                {
                    // The offset parameters are parsed from the user's sentence when the spec is
                    // built, and a null sentence is parsed as an empty string.
                    Tool = "date_resolve",
                    Params = RelativeDateOffsetParser.BuildToolParams(userInput ?? string.Empty),
                    Reason = "reflex_builtin_relative_date"
                }
            }
        },
        ReflexTemplateKind.DateTime => new ReflexTemplateSpec
        {
            Kind = kind,
            DirectAnswerTemplate = $"今天是{{{ReflexSlots.DateLocal}}}，{{{ReflexSlots.WeekdayLocal}}}，现在是{{{ReflexSlots.ClockLocal}}}。",
            ToolCalls = SystemDateTimeCall("reflex_builtin_datetime")
        },
        _ => new ReflexTemplateSpec
        {
            Kind = ReflexTemplateKind.Clock,
            DirectAnswerTemplate = $"现在是{{{ReflexSlots.DateLocal}}} {{{ReflexSlots.WeekdayLocal}}} {{{ReflexSlots.ClockLocal}}}。",
            ToolCalls = SystemDateTimeCall("reflex_builtin_clock")
        }
    };

    /// <summary>
    /// A fresh list and an empty parameter dictionary are built on every call, so no two specs
    /// share a mutable tool list.
    /// </summary>
    private static List<ToolCallRequest> SystemDateTimeCall(string reason) => new()
    {
        new() { Tool = "system_datetime", Params = new Dictionary<string, object>(), Reason = reason }
    };
}
