namespace Sydario.IntelligentRouting.Prompt;

/// <summary>Purpose of a composed prompt; decides the default role text.</summary>
public enum PromptComposeMode
{
    /// <summary>Router decision prompt (answers in the JSON contract).</summary>
    Routing,

    /// <summary>Answer prompt for the content model (plain reply to the user).</summary>
    Answer
}
