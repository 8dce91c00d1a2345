using System.Text.RegularExpressions;
using Sydario.IntelligentRouting.Prompt;

namespace Sydario.IntelligentRouting.Brain;

/// <summary>
/// Final guard for identity Q&A: prevents agent name / user address from being swapped
/// when the router model misreads slots or mirrors the user's rename request.
/// </summary>
public static class IdentityQuestionDecisionGuard
{
    /// <summary>
    /// Only bare questions match: the whole trimmed input must be the question plus optional
    /// trailing punctuation, so "你叫什么名字呢" with extra words falls through.
    /// </summary>
    private static readonly Regex AskAssistantName = new(
        @"^(?:你(?:的(?:名字|名称))?叫什么|你叫啥|你叫谁)[？?。.!！、]*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex AskCallUser = new(
        @"^(?:你叫我什么|你叫我谁|你叫我啥|你应该叫我什么|该叫我什么|怎么称呼我|我叫什么|称呼我什么|叫我什么|叫我谁|叫我啥)[？?。.!！、]*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Force a correct grounded answer for pure identity questions on any router action.
    /// </summary>
    public static bool TryCorrect(
        RouterDecision decision,
        string userInput,
        PersonaContext persona)
    {
        // A null decision, a null persona or blank input leaves the decision untouched and reports
        // no correction.
        if (decision == null || persona == null || string.IsNullOrWhiteSpace(userInput))
            return false;

        var text = userInput.Trim();
        // Both the parser's identity-question check and one of the two regexes below must pass
        // before anything is rewritten.
        if (!Profile.IdentityRenameUtteranceParser.IsIdentityQuestion(text))
            return false;

        string grounded;
        // Blank persona values fall back to fixed defaults, so the grounded answer is never empty.
        var callUser = string.IsNullOrWhiteSpace(persona.UserAddress) ? "您" : persona.UserAddress;
        var agentName = string.IsNullOrWhiteSpace(persona.AgentName) ? "Evo" : persona.AgentName;

        if (AskAssistantName.IsMatch(text))
        {
            grounded = "我叫" + agentName + "。";
        }
        else if (AskCallUser.IsMatch(text))
        {
            grounded = "我称呼你为「" + callUser + "」。";
        }
        else
        {
            return false;
        }

        // A direct_answer that is non-blank and names the right party is kept as the model wrote
        // it; only wrong actions, empty answers or swapped identities are replaced.
        var needsFix = !string.Equals(decision.NextAction, "direct_answer", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(decision.DirectAnswer)
            || MentionsWrongIdentity(decision.DirectAnswer!, text, agentName, callUser);

        if (!needsFix)
            return false;

        // Every other action payload is cleared so the executor cannot still run a stale tool,
        // model call or clarification.
        decision.NextAction = "direct_answer";
        decision.DirectAnswer = grounded;
        decision.ToolCalls = null;
        decision.ModelCall = null;
        decision.AskUser = null;
        // Confidence is raised to at least 0.93 and never lowered; a null confidence counts as 0.
        decision.Confidence = Math.Max(decision.Confidence ?? 0, 0.93);
        decision.Understanding = string.IsNullOrWhiteSpace(decision.Understanding)
            ? "身份问答"
            : decision.Understanding;

        return true;
    }

    /// <summary>
    /// A substring check only: an answer to "what do you call me" fails if it contains the agent
    /// name anywhere, even in passing.
    /// </summary>
    private static bool MentionsWrongIdentity(string answer, string question, string agentName, string callUser)
    {
        if (string.IsNullOrWhiteSpace(answer))
            return true;

        // User asked: "你叫我什么" — answer must call the USER, not introduce the agent as the name to use for the user.
        if (AskCallUser.IsMatch(question)
            && answer.Contains(agentName, StringComparison.OrdinalIgnoreCase))
            return true;

        // User asked: "你叫什么" — answer must be the agent name.
        if (AskAssistantName.IsMatch(question)
            && !answer.Contains(agentName, StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }
}
