/*
 * Builds and parses single-line text markers of the form "[[chat_image_job:kind|payload]]" that
 * signal image-job progress to the caller. Done and Fail produce markers that TryParse splits back
 * into kind and payload; Start is a fixed marker with no payload.
 */
using System;

namespace Sydario.IntelligentRouting.Brain;

/// <summary>对话内生图任务信号（输出到调用方，不返回 LLM 推荐流）。</summary>
public static class ChatImageJobSignals
{
    public const string Prefix = "[[chat_image_job:";
    public const string Start = "[[chat_image_job:start]]";

    public static string Done(string imagePath) => Prefix + "done|" + imagePath + "]]";

    public static string Fail(string error) => Prefix + "fail|" + Sanitize(error) + "]]";

    public static bool TryParse(string? text, out string kind, out string? payload)
    {
        kind = string.Empty;
        payload = null;
        if (string.IsNullOrWhiteSpace(text) ||
            !text.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        // The trailing "]]" is optional: it is stripped only if present, so a truncated marker
        // still parses.
        var span = text.AsSpan(Prefix.Length);
        if (span.EndsWith("]]", StringComparison.Ordinal))
        {
            span = span[..^2];
        }

        // Splits at the first pipe only, so "[[chat_image_job:done|/a|b.png]]" gives kind "done"
        // and payload "/a|b.png", while the Start marker gives kind "start" and a null payload.
        var pipe = span.IndexOf('|');
        if (pipe < 0)
        {
            kind = span.ToString();
            return !string.IsNullOrEmpty(kind);
        }

        kind = span[..pipe].ToString();
        payload = span[(pipe + 1)..].ToString();
        return true;
    }

    /// <summary>
    /// Folds CR and LF into spaces so a multi-line error stays on one marker line; a null or blank
    /// error becomes "failed".
    /// </summary>
    private static string Sanitize(string? error)
    {
        if (string.IsNullOrWhiteSpace(error))
        {
            return "failed";
        }

        return error.Replace('\r', ' ').Replace('\n', ' ').Trim();
    }
}
