/*
 * Rewrites a router decision into a single identity_rename tool call when the parser reads the
 * user input as a rename command and the decision does not already hold that exact call.
 * TryCorrect parses the input, then asks IsCorrectIdentityRename whether the planned call already
 * has the right target and new name. Only if it does not, it clears the answer, model and ask-user
 * slots and installs the call. The decision is changed in place, and true means it was changed.
 */
namespace Sydario.IntelligentRouting.Brain;

/// <summary>
/// 身份改名是系统内部能力：用户明确下令改称呼时，禁止路由回答、禁止当成名称事实、禁止向用户索要参数。
/// </summary>
public static class IdentityRenameDecisionGuard
{
    /// <summary>
    /// Written into the forced call, and matched case-insensitively when an existing decision is
    /// checked.
    /// </summary>
    public const string ToolName = "identity_rename";

    public static bool TryCorrect(RouterDecision decision, string? userInput)
    {
        if (decision == null)
            return false;

        // Input that is not a rename command leaves the decision alone; on success, kind picks
        // which identity is renamed and newName is used as non-null below.
        if (!Profile.IdentityRenameUtteranceParser.TryParse(userInput, out var kind, out var newName))
            return false;

        // Returning here keeps a decision that is already right, along with its own confidence and
        // understanding.
        if (IsCorrectIdentityRename(decision, kind, newName!))
            return false;

        var target = Profile.IdentityRenameUtteranceParser.TargetParam(kind);

        decision.NextAction = "call_tool";
        decision.DirectAnswer = null;
        decision.ModelCall = null;
        decision.AskUser = null;
        // Confidence is only raised: 0.95 stays 0.95, while null or 0.5 becomes 0.92.
        decision.Confidence = Math.Max(decision.Confidence ?? 0, 0.92);
        decision.Understanding = string.IsNullOrWhiteSpace(decision.Understanding)
            ? $"用户明确要求改名为「{newName}」"
            : decision.Understanding;

        // Any other planned tool calls are replaced, so the rename runs alone.
        decision.ToolCalls = new List<ToolCallRequest>
        {
            new()
            {
                Tool = ToolName,
                Params = new Dictionary<string, object>
                {
                    ["target"] = target,
                    ["new_name"] = newName!
                },
                Reason = "identity_rename_guard: imperative rename"
            }
        };

        return true;
    }

    private static bool IsCorrectIdentityRename(
        RouterDecision decision,
        Profile.IdentityRenameKind kind,
        string newName)
    {
        if (!string.Equals(decision.NextAction, "call_tool", StringComparison.OrdinalIgnoreCase))
            return false;

        // Only the first identity_rename call is inspected; other tools in the list are ignored.
        var call = decision.ToolCalls?.FirstOrDefault(t =>
            string.Equals(t.Tool, ToolName, StringComparison.OrdinalIgnoreCase));
        if (call?.Params == null)
            return false;

        var expectedTarget = Profile.IdentityRenameUtteranceParser.TargetParam(kind);
        if (!call.Params.TryGetValue("target", out var target)
            || !string.Equals(target?.ToString(), expectedTarget, StringComparison.OrdinalIgnoreCase))
            return false;

        if (!call.Params.TryGetValue("new_name", out var name))
            return false;

        // The planned name is trimmed but compared ordinally, so "evo" against a parsed "Evo"
        // forces a rewrite, while the target compare above ignores case.
        return string.Equals(name?.ToString()?.Trim(), newName, StringComparison.Ordinal);
    }
}
