using Sydario.IntelligentRouting.Brain;

namespace Sydario.IntelligentRouting.Prompt;

/// <summary>Single source of the prompt locale ("zh" or "en") for a turn.</summary>
public interface IPromptLocaleProvider
{
    string ResolveLocale(ThinkingContext context);
}
