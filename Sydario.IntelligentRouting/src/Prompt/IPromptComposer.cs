namespace Sydario.IntelligentRouting.Prompt;

/// <summary>Joins the sections of a <see cref="PromptComposeRequest"/> into one prompt within its token budget.</summary>
public interface IPromptComposer
{
    string Compose(PromptComposeRequest request);
}
