using Sydario.IntelligentRouting.Brain;

namespace Sydario.IntelligentRouting.Prompt;

/// <summary>
/// Chinese when the input has CJK ideographs or the voice input was recognised as zh; English when
/// it has Latin letters and no CJK; otherwise Chinese (the product default).
/// </summary>
public sealed class PromptLocaleProvider : IPromptLocaleProvider
{
    public string ResolveLocale(ThinkingContext context)
    {
        var text = context?.UserInput?.Content ?? string.Empty;
        if (text.Any(c => c >= '\u4e00' && c <= '\u9fff'))
            return "zh";

        if (context?.UserInput?.Context != null &&
            context.UserInput.Context.TryGetValue("asr_locale", out var asr) &&
            string.Equals(asr?.ToString(), "zh", StringComparison.OrdinalIgnoreCase))
            return "zh";

        return text.Any(c => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z') ? "en" : "zh";
    }
}
