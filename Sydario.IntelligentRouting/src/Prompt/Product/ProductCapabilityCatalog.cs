/*
 * Returns one section of the product-capability prompt for a locale. The overview slice comes from
 * the active template in the prompt pack, falling back to built-in defaults. The configure and
 * knowledge_base slices are fixed text written inline.
 */
using Sydario.IntelligentRouting.Prompt.Pack;

namespace Sydario.IntelligentRouting.Prompt.Product;

/// <summary>Wave 11：合并后的产品能力目录 prompt（单一资产，按 slice 读取）。</summary>
public static class ProductCapabilityCatalog
{
    public const string SliceOverview = "overview";
    public const string SliceConfigure = "configure";
    public const string SliceKnowledgeBase = "knowledge_base";

    private const string AssetZh = "C_persona/zh.product_capabilities.md";
    private const string AssetEn = "C_persona/en.product_capabilities.md";

    public static string FormatPromptSection(
        IPromptPackService promptPack,
        string locale,
        string slice = SliceOverview)
    {
        // The comparison is exact and case-sensitive, so "zh-CN" or "ZH" loads the English asset.
        var relativePath = locale == "zh" ? AssetZh : AssetEn;
        var raw = promptPack.GetRawTemplate(relativePath, PromptSlot.Active);
        // An active template that is missing, empty or only whitespace is replaced by the built-in
        // default for the same locale.
        if (string.IsNullOrWhiteSpace(raw))
            raw = locale == "zh" ? PromptPackDefaults.ProductCapabilitiesZh : PromptPackDefaults.ProductCapabilitiesEn;

        // Only an unrecognised slice name returns the loaded template, trimmed. The two named
        // slices ignore the template even though it has already been read.
        return slice switch
        {
            SliceConfigure => locale == "zh"
                ? "## 设置与配置\n- 模型管理：设置 → 模型管理，下载/切换本地模型\n- 模型训练：设置 → 模型训练\n- 角色配置：设置 → 角色配置\n- 提示词管理：设置 → 关于 → 提示词管理"
                : "## Settings\n- Model management: Settings → Model Management\n- Model training: Settings → Model Training\n- Persona: Settings → Persona\n- Prompt management: Settings → About → Prompt Management",
            SliceKnowledgeBase => locale == "zh"
                ? "## 知识库\n- 在「知识库文档管理」中导入 PDF/Markdown 等资料\n- 对话中提及文档标题/别名时会自动检索"
                : "## Knowledge base\n- Import PDF/Markdown via Knowledge Base document management\n- Mention document titles or aliases to trigger retrieval",
            _ => raw.Trim()
        };
    }
}
