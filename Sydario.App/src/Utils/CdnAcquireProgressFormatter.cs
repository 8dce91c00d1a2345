/*
 * Turns asset-download progress records into short UI strings that show a friendly component label
 * instead of raw ids or file names. ResourceTitle picks the label by running the component id,
 * then the file name, through the keyword rules in TitleForToken, and falls back to a fixed
 * generic label. FormatUi then picks one of three shapes. Byte-count messages are kept as they
 * are, with an optional rounded percent. Empty messages become a phrase chosen by phase. Any other
 * message has the id and file name replaced by the label.
 */
using Sydario.AssetDistribution.Models;

namespace Sydario.App.Utils;

internal static class CdnAcquireProgressFormatter
{
    /// <summary>从引导 / 消息中解析组件通俗名称（绝不返回 manifest 技术 ID）。</summary>
    public static string ResourceTitle(AcquireProgress p)
    {
        // The component id is tried before the file name, so a recognized id wins even when the
        // file name would map to a different label.
        if (!string.IsNullOrWhiteSpace(p.ComponentId))
        {
            var fromId = TitleForToken(p.ComponentId);
            if (fromId != null)
                return fromId;
        }

        if (!string.IsNullOrWhiteSpace(p.FileName))
        {
            var fromFile = TitleForToken(p.FileName);
            if (fromFile != null)
                return fromFile;
        }

        // Reached when neither field is set or neither matches a rule, so ResourceTitle never
        // returns null.
        return "运行时组件";
    }

    /// <summary>字节进度：「{通俗名} {done} / {total} · xx%」或「{通俗名} {done} / {total}」。</summary>
    public static string FormatUi(AcquireProgress p)
    {
        var title = ResourceTitle(p);
        var msg = (p.Message ?? "").Trim();
        if (LooksLikeByteProgress(msg))
        {
            // F0 rounds to a whole percent, so 42.6 becomes " · 43%"; a null Percent adds nothing.
            var pct = p.Percent is { } v ? $" · {v:F0}%" : "";
            return $"{title} {msg}{pct}";
        }

        if (string.IsNullOrWhiteSpace(msg))
        {
            if (string.Equals(p.Phase, "complete", StringComparison.OrdinalIgnoreCase))
                return $"{title} 已就绪";
            if (string.Equals(p.Phase, "download", StringComparison.OrdinalIgnoreCase))
                return $"正在下载{title}…";
            return title;
        }

        // 其它说明也做技术名替换
        var cleaned = StripTechnicalNames(msg, p);
        // Avoids showing the label twice when the substitution already placed it in the message.
        if (cleaned.Contains(title, StringComparison.Ordinal))
            return cleaned;
        return $"{title} · {cleaned}";
    }

    public static bool IsByteTick(AcquireProgress p) =>
        LooksLikeByteProgress((p.Message ?? "").Trim());

    /// <summary>
    /// Rules are checked in order and the first hit wins, so more specific keys must stay above
    /// broader ones: the runtime key precedes the plain document-vision key, and the bare "tools"
    /// check comes last. Example: "rootfs.tools-linux" matches the tools-linux rule before the
    /// rootfs rule is reached.
    /// </summary>
    public static string? TitleForToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return null;

        var t = token.Trim();

        if (Contains(t, "document-vision-runtime") ||
            Contains(t, "document.vision.runtime"))
            return "文档识别引擎";

        if (Contains(t, "document-vision") || Contains(t, "document.vision"))
            return "文档识别模型";

        if (Contains(t, "tools.linux") || Contains(t, "tools-linux"))
            return "系统组件（容器工具）";

        if (Contains(t, "rootfs"))
            return "系统组件（Linux 运行环境）";

        if (Contains(t, "postgres"))
            return "记忆系统组件";

        if (Contains(t, "milvus"))
            return "语义解析组件";

        // Tokens containing "model." skip this rule, so an ollama model id falls through to the
        // later model rules.
        if (Contains(t, "ollama") && !Contains(t, "model."))
            return "AI推理组件";

        if (Contains(t, "image-gen-runtime") || Contains(t, "runtime.image-gen") ||
            Contains(t, "runtime.image"))
            return "生图引擎";

        if (Contains(t, "comfyui-gguf") || Contains(t, "ComfyUI-GGUF"))
            return "GGUF 节点";

        if (Contains(t, "lightning") || Contains(t, "image-gen-lightning"))
            return "加速资源";

        if (Contains(t, "qwen-image"))
            return "图片模型";

        if (Contains(t, "piper") || Contains(t, "tts."))
            return "神经语音引擎";

        if (Contains(t, "nomic"))
            return "对话理解模型";

        // These are prefix checks, unlike the substring checks above, so "model." or "qwen"
        // elsewhere in the token does not match here.
        if (t.StartsWith("model.", StringComparison.OrdinalIgnoreCase) ||
            t.StartsWith("qwen", StringComparison.OrdinalIgnoreCase))
            return "对话模型";

        if (Contains(t, "tools"))
            return "系统组件";

        return null;
    }

    /// <summary>
    /// A message counts as byte progress only if it has a spaced slash and a size unit, and " B" is
    /// case-sensitive. "12.3 MB / 40 MB" qualifies, while "3/5" does not.
    /// </summary>
    private static bool LooksLikeByteProgress(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return false;
        return message.Contains(" / ", StringComparison.Ordinal) &&
               (message.Contains("MB", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("GB", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("KB", StringComparison.OrdinalIgnoreCase) ||
                message.Contains(" B", StringComparison.Ordinal));
    }

    private static string StripTechnicalNames(string message, AcquireProgress p)
    {
        var title = ResourceTitle(p);
        var s = message;
        // Replacement is case-insensitive, and the component id is replaced before the file name.
        if (!string.IsNullOrWhiteSpace(p.ComponentId))
            s = s.Replace(p.ComponentId, title, StringComparison.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(p.FileName))
            s = s.Replace(p.FileName, title, StringComparison.OrdinalIgnoreCase);

        // Also rewrites a fixed download prefix into the in-progress phrasing.
        return s.Replace("下载组件:", "正在下载", StringComparison.OrdinalIgnoreCase).Trim();
    }

    private static bool Contains(string haystack, string needle) =>
        haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);
}
