/*
 * Picks out an explicitly requested output language from user text and returns its ISO 639-1 code,
 * or null when none is named. A translation target is tried first: the word after a translate
 * phrase is matched and classified on its own. Otherwise the per-language patterns are tried in a
 * fixed order and the first match wins. ResponseMatchesRequest compares that result with a
 * reported response language.
 */
using System.Text.RegularExpressions;

namespace Sydario.IntelligentRouting.Utils;

/// <summary>
/// 显式输出语言识别器。
/// 只处理标准 ISO 639 语言名/代码及其已知翻译形式，
/// 避免把任意输入解析成模块-local 的语言解释。
/// </summary>
public static partial class ExplicitOutputLanguage
{
    /// <summary>
    /// Each language pattern has three kinds of match, all case-insensitive. One is a bare language
    /// name in Chinese or English, since the leading request words are optional. Another is "in" or
    /// "using" followed by the name. The last is a verb followed within 24 characters by the name.
    /// </summary>
    [GeneratedRegex(
        "(?:用|请用|改用|换成)?\\s*(?:纯)?\\s*(英文|英语|English)|(?:in|using)\\s+English|(?:tell|write|speak|reply|answer|generate|create).{0,24}(?:in\\s+)?English|English\\s+(?:story|poem|essay|reply|answer)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex EnglishRequest();

    [GeneratedRegex(
        "(?:用|请用|改用|换成)?\\s*(?:纯)?\\s*(中文|汉语|普通话|Chinese)|(?:in|using)\\s+(?:Chinese|Mandarin)|(?:tell|write|speak|reply|answer|generate|create).{0,24}(?:in\\s+)?Chinese",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ChineseRequest();

    [GeneratedRegex(
        "(?:用|请用|改用|换成)?\\s*(?:纯)?\\s*(日文|日语|Japanese)|(?:in|using)\\s+Japanese|(?:tell|write|speak|reply|answer|generate|create).{0,24}(?:in\\s+)?Japanese",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex JapaneseRequest();

    [GeneratedRegex(
        "(?:用|请用|改用|换成)?\\s*(?:纯)?\\s*(韩文|韩语|朝鮮語|朝鲜语|Korean)|(?:in|using)\\s+Korean|(?:tell|write|speak|reply|answer|generate|create).{0,24}(?:in\\s+)?Korean",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex KoreanRequest();

    [GeneratedRegex(
        "(?:用|请用|改用|换成)?\\s*(?:纯)?\\s*(法文|法语|French)|(?:in|using)\\s+French|(?:tell|write|speak|reply|answer|generate|create).{0,24}(?:in\\s+)?French",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex FrenchRequest();

    [GeneratedRegex(
        "(?:用|请用|改用|换成)?\\s*(?:纯)?\\s*(德文|德语|German)|(?:in|using)\\s+German|(?:auf\\s+Deutsch)|(?:tell|write|speak|reply|answer|generate|create).{0,24}(?:in\\s+)?German",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex GermanRequest();

    [GeneratedRegex(
        "(?:用|请用|改用|换成)?\\s*(?:纯)?\\s*(西班牙文|西班牙语|Spanish)|(?:in|using)\\s+Spanish|(?:tell|write|speak|reply|answer|generate|create).{0,24}(?:in\\s+)?Spanish",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SpanishRequest();

    /// <summary>
    /// The lazy .{0,80}? takes the nearest "into" or "to" within 80 characters after "translate".
    /// Then \w+ captures the following word, which in .NET includes CJK characters, so "翻译成中文"
    /// captures "中文".
    /// </summary>
    [GeneratedRegex(
        "(?:翻译成|翻译为|译成|译为|translate.{0,80}?\\b(?:into|to)\\b)\\s*(?:纯)?\\s*(\\w+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TranslationTarget();

    public static string? TryGet(string? userInput)
    {
        if (string.IsNullOrWhiteSpace(userInput))
        {
            return null;
        }

        var normalized = userInput.Trim();

        // 「把这句英文翻译成中文」：翻译目标语言优先于文中提到的其他语言
        var target = TranslationTarget().Match(normalized);
        // The captured word is classified by a recursive call, so "translate this into French"
        // captures "French" and yields "fr". A word that names no language, as in "translate it to
        // me", falls through to the general checks below.
        if (target.Success && TryGet(target.Groups[1].Value) is { } targetLanguage)
        {
            return targetLanguage;
        }

        // Order decides inputs that name several languages: English is tested first and Chinese
        // last, so "用中文写一首English poem" returns "en".
        if (EnglishRequest().IsMatch(normalized))
        {
            return "en";
        }

        if (JapaneseRequest().IsMatch(normalized))
        {
            return "ja";
        }

        if (KoreanRequest().IsMatch(normalized))
        {
            return "ko";
        }

        if (FrenchRequest().IsMatch(normalized))
        {
            return "fr";
        }

        if (GermanRequest().IsMatch(normalized))
        {
            return "de";
        }

        if (SpanishRequest().IsMatch(normalized))
        {
            return "es";
        }

        if (ChineseRequest().IsMatch(normalized))
        {
            return "zh";
        }

        return null;
    }

    public static bool ResponseMatchesRequest(string? userInput, string? responseLanguage)
    {
        var requested = TryGet(userInput);
        // Without an explicit request there is nothing to match, so the result is false.
        if (requested is null || string.IsNullOrWhiteSpace(responseLanguage))
        {
            return false;
        }

        // TryGet returns lower-case codes and the reported language is trimmed and compared
        // ignoring case, so "en" matches " EN ".
        return string.Equals(requested, responseLanguage.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
