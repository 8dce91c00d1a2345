/*
 * Supplies the system prompt for digesting an attached document. It uses the prompt pack's
 * attachment_digest side-task text when a pack is injected and that text is not blank. Otherwise
 * it uses a built-in default.
 */
using Sydario.IntelligentRouting.Prompt.Pack;
using PromptDefaults = Sydario.IntelligentRouting.Prompt.Pack.PromptPackDefaults;

namespace Sydario.Knowledge.Attached;

public interface IReferencedDocumentPromptProfiles
{
    string Profile { get; }
    string GetDigestSystemPrompt(string profile = "default");
}

/// <summary>预留 Profile；默认侧任务提示词由 <see cref="IPromptPackService"/> 提供。</summary>
public sealed class DefaultReferencedDocumentPromptProfiles : IReferencedDocumentPromptProfiles
{
    private readonly IPromptPackService? _promptPack;

    public DefaultReferencedDocumentPromptProfiles(IPromptPackService? promptPack = null)
    {
        _promptPack = promptPack;
    }

    public string Profile => "default";

    public string GetDigestSystemPrompt(string profile = "default")
    {
        if (_promptPack is not null)
        {
            // Any exception from the pack is swallowed, so a failure falls back to the default
            // below, just as a blank result does.
            try
            {
                var text = _promptPack.FormatSideTask("attachment_digest", null);
                if (!string.IsNullOrWhiteSpace(text))
                    return text;
            }
            catch
            {
            }
        }

        // Doubled braces collapse to single ones, so "{{x}}" becomes "{x}".
        return PromptDefaults.SideAttachmentDigest
            .Replace("{{", "{", StringComparison.Ordinal)
            .Replace("}}", "}", StringComparison.Ordinal);
    }
}
