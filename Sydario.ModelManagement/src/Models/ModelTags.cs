/*
 * Defines the lowercase capability tag constants, splits them into a case-insensitive
 * system-reserved set and an editable capability array, and maps each tag to a Chinese display
 * label. ModelConfiguration uses the editable array to resolve a model's allowed tags, and
 * IsSystemReserved to keep reserved tags when it clamps a recommended model's tag list.
 */
namespace Sydario.ModelManagement.Models;

/// <summary>定义模型功能标签的静态类</summary>
public static class ModelTags
{
    public const string Router = "router";
    public const string Text = "text";
    public const string DeepReasoning = "deep_reasoning";
    /// <summary>
    /// Code is in neither SystemReservedTags nor EditableCapabilityTags, so clamping a recommended
    /// model drops it unless its AllowedTags lists it.
    /// </summary>
    public const string Code = "code";
    public const string Embedding = "embedding";
    public const string Translation = "translation";
    public const string Summarization = "summarization";
    public const string Retrieval = "retrieval";
    public const string Image = "image";
    /// <summary>图片编辑（上传+修改）专用模型</summary>
    public const string ImageEdit = "image_edit";
    public const string Multimodal = "multimodal";
    public const string AudioVideo = "audio_video";
    public const string Assistant = "assistant";
    public const string Math = "math";
    public const string Tools = "tools";
    public const string Safety = "safety";

    /// <summary>
    /// 系统保留标签：推荐条目收敛标签时始终保留，不属于可编辑能力位。
    /// </summary>
    public static readonly HashSet<string> SystemReservedTags = new(StringComparer.OrdinalIgnoreCase)
    {
        Text, Assistant, AudioVideo, Embedding, Translation, Summarization, Retrieval, Math, Tools, Safety
    };

    /// <summary>
    /// 不是系统保留、可按 AllowedTags 微调的能力标签。
    /// </summary>
    public static readonly string[] EditableCapabilityTags =
    {
        Router, DeepReasoning, Multimodal, Image, ImageEdit
    };

    /// <summary>获取所有可用标签</summary>
    public static List<string> GetAllTags()
    {
        // Builds a new list on each call, so a caller can change the result without touching the
        // constants or the other tag sets.
        return new List<string>
        {
            Router, Text, DeepReasoning, Code, Embedding, Translation, Summarization, Retrieval, Image, ImageEdit, Multimodal, AudioVideo, Assistant, Math, Tools, Safety
        };
    }

    /// <summary>获取标签的显示名称</summary>
    public static string GetDisplayName(string tag)
    {
        // Matches exactly and is case-sensitive, unlike IsSystemReserved; an unknown or
        // differently cased tag such as "Code" comes back unchanged as its own label.
        return tag switch
        {
            Router => "智能路由",
            Text => "文本处理",
            DeepReasoning => "深度思考",
            Code => "代码生成",
            Embedding => "向量嵌入",
            Translation => "翻译",
            Summarization => "摘要",
            Retrieval => "检索",
            Image => "图片输出",
            ImageEdit => "图片编辑",
            Multimodal => "语音/图像理解",
            AudioVideo => "音视频处理",
            Assistant => "AI助手",
            Math => "数学计算",
            Tools => "工具使用",
            Safety => "安全审核",
            _ => tag
        };
    }

    /// <summary>
    /// Trims before the lookup and the set ignores case, so " Text " counts as reserved; null,
    /// empty or whitespace returns false without reaching the set.
    /// </summary>
    public static bool IsSystemReserved(string tag) =>
        !string.IsNullOrWhiteSpace(tag) && SystemReservedTags.Contains(tag.Trim());
}
