/*
 * Defines the catalog ids of the image generation, image edit, Lightning LoRA and runtime
 * packages, and a test for whether a package name belongs to this image feature.
 */
namespace Sydario.App.ImageGen;

/// <summary>
/// 生图/改图资源包 id 与默认开关（与 CDN 包对应）。
/// </summary>
public static class ImageGenCatalog
{
    public const string QwenImageQ4 = "image.qwen-image-2512-q4";
    public const string QwenImageFp8 = "image.qwen-image-2512-fp8";
    public const string QwenImageBf16 = "image.qwen-image-2512-bf16";
    public const string QwenImageEditQ4 = "image.qwen-image-edit-2512-q4";
    public const string LightningLora = "image.qwen-image-lightning-lora";
    public const string Runtime = "runtime.image-gen";

    /// <summary>
    /// After trimming and ignoring case, matches any id starting with "image.", the runtime id
    /// itself, or any name containing "qwen-image"; null or blank input gives false.
    /// </summary>
    public static bool IsImagePackId(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var n = name.Trim();
        return n.StartsWith("image.", StringComparison.OrdinalIgnoreCase)
               || n.Equals(Runtime, StringComparison.OrdinalIgnoreCase)
               || n.Contains("qwen-image", StringComparison.OrdinalIgnoreCase);
    }
}
