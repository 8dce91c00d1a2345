/*
 * Names the keys used in a turn's routing context dictionary and reads them leniently, because a
 * value may be a boolean, a string or a collection. IsTruthy turns a flag entry into a bool, and
 * GetStringList turns a list entry into trimmed, non-blank strings. Both treat a null dictionary,
 * a missing key or a null value as off or empty instead of throwing.
 */
using System.Collections;

namespace Sydario.IntelligentRouting.Core.Models;

/// <summary>
/// 单轮意图 RoutingContext 约定键。
/// </summary>
public static class ChatTurnContextKeys
{
    /// <summary>
    /// 用户强制深度推理本轮强模型回复（每次显式开启）。
    /// </summary>
    public const string ForceDeepReasoning = "force_deep_reasoning";

    /// <summary>强制 KB grounding 本轮生成。</summary>
    public const string ForceKbSearch = "force_kb_search";

    /// <summary>强制本轮走 image-gen 工具。</summary>
    public const string ForceImageGen = "force_image_gen";

    /// <summary>image-gen 就绪，允许原生工具调用。</summary>
    public const string ImageGenReady = "image_gen_ready";

    /// <summary>image-edit 就绪，保留相关工具契约。</summary>
    public const string ImageEditReady = "image_edit_ready";

    /// <summary>统一图像运行时就绪，允许用自然语言工具名调用。</summary>
    public const string ImageRuntimeReady = "image_runtime_ready";

    /// <summary>引用的 KB 文档 ID 列表。</summary>
    public const string CitedKbDocumentIds = "cited_kb_document_ids";

    /// <summary>引用的 KB 文档文件名列表。</summary>
    public const string CitedKbFilenames = "cited_kb_filenames";

    /// <summary>引用的历史消息 ID 列表。</summary>
    public const string ReferencedMessageIds = "referenced_message_ids";

    /// <summary>
    /// Only a bool true counts, or a string that parses as true or equals "1". A boxed int 1 falls
    /// to the default arm and returns false.
    /// </summary>
    public static bool IsTruthy(IReadOnlyDictionary<string, object>? context, string key)
    {
        if (context == null || !context.TryGetValue(key, out var raw) || raw == null)
            return false;
        return raw switch
        {
            bool b => b,
            string s => bool.TryParse(s, out var parsed) && parsed
                        || string.Equals(s, "1", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    public static IReadOnlyList<string> GetStringList(IReadOnlyDictionary<string, object>? context, string key)
    {
        if (context == null || !context.TryGetValue(key, out var raw) || raw == null)
            return Array.Empty<string>();
        // A typed string sequence is filtered and trimmed directly, e.g. [" a ", "", "b"] yields
        // ["a", "b"].
        if (raw is IEnumerable<string> strings)
            return strings.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToList();
        // String is excluded because it is itself enumerable and would otherwise split into
        // characters. Other collections are stringified item by item.
        if (raw is IEnumerable enumerable && raw is not string)
        {
            var list = new List<string>();
            foreach (var item in enumerable)
            {
                var s = item?.ToString()?.Trim();
                if (!string.IsNullOrWhiteSpace(s)) list.Add(s!);
            }
            return list;
        }
        // Any other scalar becomes a one-element list holding its trimmed ToString text.
        var single = raw.ToString()?.Trim();
        return string.IsNullOrWhiteSpace(single) ? Array.Empty<string>() : new[] { single };
    }
}
