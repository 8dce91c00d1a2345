/*
 * Builds the relative paths of the prompt assets under the lettered folders, reducing any locale
 * to "zh" or "en" first. It also finds the default pack root and turns a relative path into a
 * physical file path. AssetFile turns both slash kinds into '/' and strips leading slashes before
 * combining, so an input like "\A_contract\en.x.md" becomes "A_contract/en.x.md" and Path.Combine
 * does not treat it as rooted and drop the root. The static Registry lists every asset descriptor
 * and is built once, when the type is first used.
 */
namespace Sydario.IntelligentRouting.Prompt.Pack;

/// <summary>
/// 提示词包的物理布局：资产相对路径、资产登记表与默认根目录。
/// 覆盖文件的位置见 <see cref="PromptOverridePaths"/>。
/// </summary>
public static class PromptPackPaths
{
    /// <summary>
    /// Used only by SideTask, so all side-task assets share this one folder.
    /// </summary>
    public const string SideTaskFolder = "E_side_tasks";

    /// <summary>
    /// Each builder runs the locale through Lang: "ZH" gives "A_contract/zh.router_protocol.md",
    /// while "zh-CN" or null gives "A_contract/en.router_protocol.md", because only an exact,
    /// case-insensitive "zh" counts.
    /// </summary>
    public static string ContractProtocol(string locale) => $"A_contract/{Lang(locale)}.router_protocol.md";
    public static string DecisionRulesFirstRound(string locale) => $"A_contract/{Lang(locale)}.decision_rules_first_round.md";
    public static string DecisionRulesAfterTools(string locale) => $"A_contract/{Lang(locale)}.decision_rules_after_tools.md";
    public static string AskUserSpeech(string locale) => $"A_contract/{Lang(locale)}.ask_user_speech.md";
    public static string AnswerRole(string locale) => $"B_roles/{Lang(locale)}.answer_role.md";
    public static string DirectCompleteRole(string locale) => $"B_roles/{Lang(locale)}.direct_complete_role.md";
    public static string DirectCompleteRoleGeneric(string locale) => $"B_roles/{Lang(locale)}.direct_complete_role_generic.md";
    public static string ProductCapabilities(string locale) => $"C_persona/{Lang(locale)}.product_capabilities.md";
    /// <summary>
    /// Side-task paths have no locale part, and the key goes in as given; key "x" becomes
    /// "E_side_tasks/x.md".
    /// </summary>
    public static string SideTask(string key) => $"{SideTaskFolder}/{key}.md";

    /// <summary>"zh" stays zh; every other locale reads the English asset.</summary>
    public static string Lang(string? locale) =>
        string.Equals(locale, "zh", StringComparison.OrdinalIgnoreCase) ? "zh" : "en";

    /// <summary>
    /// Same default as the memory part's local reader: $SYDARIO_CONFIG_DIR/prompt-pack, else
    /// config/prompt-pack beside the program.
    /// </summary>
    public static string DefaultRoot()
    {
        var configDir = Environment.GetEnvironmentVariable("SYDARIO_CONFIG_DIR");
        // An unset, empty or whitespace-only variable all fall back to the folder beside the
        // program.
        return string.IsNullOrWhiteSpace(configDir)
            ? Path.Combine(AppContext.BaseDirectory, "config", "prompt-pack")
            : Path.Combine(configDir, "prompt-pack");
    }

    /// <summary>Physical path of an asset file inside the pack root.</summary>
    public static string AssetFile(string root, string relativePath) =>
        Path.Combine(root, relativePath.Replace('\\', '/').TrimStart('/').Replace('/', Path.DirectorySeparatorChar));

    /// <summary>Every asset with a built-in text, in display order.</summary>
    public static IReadOnlyList<PromptAssetDescriptor> Registry { get; } = BuildRegistry();

    /// <summary>
    /// Display order is every zh asset, then every en asset, then one entry per side-task key. That
    /// is 8 assets per language, so 16 entries plus the side tasks.
    /// </summary>
    private static List<PromptAssetDescriptor> BuildRegistry()
    {
        var list = new List<PromptAssetDescriptor>();
        // The order of this array decides the display order of the two language groups.
        foreach (var lang in new[] { "zh", "en" })
        {
            list.Add(Asset(ContractProtocol(lang), "A", $"路由协议（{lang}）"));
            list.Add(Asset(DecisionRulesFirstRound(lang), "A", $"首轮决策规则（{lang}）"));
            list.Add(Asset(DecisionRulesAfterTools(lang), "A", $"工具后决策规则（{lang}）"));
            list.Add(Asset(AskUserSpeech(lang), "A", $"澄清问句规范（{lang}）"));
            list.Add(Asset(AnswerRole(lang), "B", $"回答角色（{lang}）"));
            list.Add(Asset(DirectCompleteRole(lang), "B", $"直接回答补全角色（{lang}）"));
            list.Add(Asset(DirectCompleteRoleGeneric(lang), "B", $"直接回答补全通用角色（{lang}）"));
            list.Add(Asset(ProductCapabilities(lang), "C", $"产品能力目录（{lang}）"));
        }

        // Side tasks are added once, outside the language loop, because their path has no locale.
        foreach (var key in PromptPackDefaults.SideTaskKeys)
            list.Add(Asset(SideTask(key), "B", $"侧任务：{key}"));
        return list;
    }

    /// <summary>
    /// Every registered asset is marked editable and slot-free, and its display name is in Chinese
    /// only.
    /// </summary>
    private static PromptAssetDescriptor Asset(string relativePath, string layer, string displayName) => new()
    {
        RelativePath = relativePath,
        Layer = layer,
        Editable = true,
        HasSlots = false,
        DisplayNameZh = displayName
    };
}
