namespace Sydario.IntelligentRouting.Prompt.Pack;

/// <summary>
/// 提示词包：内置文本 + 包目录文件 + 用户覆盖（overrides/，见 <see cref="PromptOverridePaths"/>）。
/// 覆盖优先，故用户改写的 active.md 直接改变送给模型的提示词。
/// </summary>
public interface IPromptPackService
{
    /// <summary>Pack root folder (overrides/, snapshots/ and the asset files live under it).</summary>
    string PackRoot { get; }

    /// <summary>Registered assets, in display order.</summary>
    IReadOnlyList<PromptAssetDescriptor> GetAssets();

    /// <summary>Raw template text of an asset for the slot; empty when there is none.</summary>
    string GetRawTemplate(string relativePath, PromptSlot slot = PromptSlot.Active);

    /// <summary>The built-in text of an asset (empty for an unknown path).</summary>
    string GetBuiltInTemplate(string relativePath);

    /// <summary>Router contract: role, JSON decision format and its rules.</summary>
    string GetContractProtocol(string locale);

    string GetDecisionRulesFirstRound(string locale);

    string GetDecisionRulesAfterTools(string locale);

    /// <summary>How an ask_user question must be worded.</summary>
    string GetAskUserSpeechRules(string locale);

    /// <summary>Role text for answer-mode prompts (reply from evidence, no JSON).</summary>
    string GetAnswerRole(string locale);

    /// <summary>Role line for a one-sentence direct-answer completion; generic when persona is null.</summary>
    string FormatDirectCompleteRole(PersonaContext? persona, string locale);

    /// <summary>
    /// Side-task prompt E_side_tasks/&lt;key&gt;.md with {Name} placeholders filled and {{ }} unescaped.
    /// Throws <see cref="KeyNotFoundException"/> for a key with no text anywhere.
    /// </summary>
    string FormatSideTask(string key, IReadOnlyDictionary<string, string>? variables = null);

    /// <summary>Writes the user's text as the asset's active override (previous active is snapshotted).</summary>
    void SaveActiveOverride(string relativePath, string text);

    /// <summary>Removes the active override so the pack file / built-in text serves again.</summary>
    void ClearActiveOverride(string relativePath);

    /// <summary>Stores a proposed text in the candidate slot.</summary>
    void SaveCandidate(string relativePath, string text, string source);

    /// <summary>Moves the candidate into the active slot; false when there is no candidate.</summary>
    bool PromoteCandidate(string relativePath, TimeSpan cooldown);

    void DiscardCandidate(string relativePath);

    /// <summary>Restores the active text that served before the last promotion/save.</summary>
    bool RollbackActive(string relativePath, TimeSpan cooldown);

    PromptOverrideMeta ReadMeta(string relativePath);
}
