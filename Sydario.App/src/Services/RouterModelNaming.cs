using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Sydario.App.Services;

/// <summary>
/// 路由模型「产品名」规则。
///
/// 命名约定：
///   格式  Sydario-intelligent-router-{基础模型名}-{yyyyMMdd}-{NN}
///   例子  Sydario-intelligent-router-qwen3.5-0.8B-q4k-20260523-01
///   例子  Sydario-intelligent-router-qwen3.5-0.8B-q4k-20260523-02
///
/// 设计目标：
///   ① 产品名（ProductName）含日期 + 序号，形如"系列-日期-序号"。
///   ② 显示名（DisplayName）= Sydario-intelligent-router-{基础名}，不含日期与序号。
///   ③ 续训产品名 = "{升级根名}-evolve-{NN}"。
/// </summary>
public static class RouterModelNaming
{
    /// <summary>显示名的固定前缀 —— 列表/日志/筛选条件直接拿它做 StartsWith。</summary>
    public const string DisplayNamePrefix = "Sydario-intelligent-router";

    /// <summary>反射专用模型名（固定唯一，不随 yyyyMMdd-NN 变化）。</summary>
    public const string ReflexFixedModelName = "Sydario-reflex";

    /// <summary>续训产品名中的代际标记。</summary>
    public const string EvolveMarker = "evolve";

    /// <summary>
    /// 把任意输入清理成 Ollama 可用的 base model tag。
    /// 全小写不强求（Ollama tag 是 case-sensitive，qwen3.5 这种带点的名字要原样保留）；
    /// 把 ':'、空白、斜杠这些危险字符替换掉，其它字符（点、横线、下划线）原样保留。
    /// </summary>
    public static string SanitizeBaseTag(string raw)
    {
        // Null, empty or blank input falls back to "base", so every built name always has a
        // non-empty base segment.
        if (string.IsNullOrWhiteSpace(raw)) return "base";
        var s = raw.Trim();
        // ':' 在 Ollama 里就是 tag 分隔符，绝对不能留在 base 段里
        s = s.Replace(':', '-');
        // Whitespace is removed outright rather than turned into a dash, so "qwen 3.5" becomes
        // "qwen3.5".
        s = Regex.Replace(s, @"\s+", "");
        // 仅允许 [A-Za-z0-9._+-]，其它全部替成横线
        s = Regex.Replace(s, @"[^A-Za-z0-9._+\-]", "-");
        // Collapses dash runs and trims the ends, e.g. " a::b/ " becomes "a-b"; if nothing is
        // left, the result is "base".
        s = Regex.Replace(s, "-+", "-").Trim('-');
        return string.IsNullOrEmpty(s) ? "base" : s;
    }

    /// <summary>
    /// 把形如 "qwen3.5-0.8B-q4k:latest" 的字符串剥掉末尾的 ":latest"。
    /// 因为对 Ollama 来说 "x" 和 "x:latest" 是同一个 tag。
    /// </summary>
    public static string StripOllamaLatest(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        var s = raw.Trim();
        // The suffix match ignores case, but only a trailing ":latest" is removed; any other tag
        // such as ":q4" is kept.
        return s.EndsWith(":latest", StringComparison.OrdinalIgnoreCase)
            ? s[..^":latest".Length]
            : s;
    }

    /// <summary>
    /// 根据基础模型名生成显示名 = "Sydario-intelligent-router-{basename}"。
    /// </summary>
    public static string BuildDisplayName(string baseModelTag)
    {
        var tag = SanitizeBaseTag(baseModelTag);
        return $"{DisplayNamePrefix}-{tag}";
    }

    /// <summary>
    /// 构造固定模型产品名 = "{displayName}-{yyyyMMdd}-{NN}"。
    /// 日期 + 序号一起参与身份，NN 限定在 1～99。
    /// </summary>
    public static string BuildProductName(string displayName, DateTime date, int sequence)
    {
        // A blank display name falls back to the name built from "base", so the prefix is always
        // present.
        var dn = string.IsNullOrWhiteSpace(displayName) ? BuildDisplayName("base") : displayName.Trim();
        // The sequence is clamped to 1..99 and printed with two digits, so 0 becomes "01" and 150
        // becomes "99"; at 99, repeated calls give the same name.
        var nn = Math.Clamp(sequence, 1, 99);
        return $"{dn}-{date:yyyyMMdd}-{nn:D2}";
    }

    /// <summary>
    /// The root is greedy and the number has one or two digits, so "x-evolve-03" yields root "x"
    /// and n "03"; "-evolve-100" does not match and stays part of the name.
    /// </summary>
    private static readonly Regex EvolveSuffixRegex =
        new(@"^(?<root>.+)-evolve-(?<n>\d{1,2})$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// 续训产品名 = "{升级根名}-evolve-{NN}"。
    ///
    /// 升级根名 = 上一版产品名整段去掉末尾 "-evolve-{NN}"（若存在）。
    /// 首次续训：根名即当前模型名（如 Sydario-intelligent-router-qwen3.5-0.8B-q4k-20260523-01），
    /// NN 从 -01 起；再训则 evolve-02 / evolve-03 … 最多 99（NN ≤ 99）。
    /// </summary>
    public static string BuildContinueProductName(string parentProductName, IEnumerable<string> existingProductNames)
    {
        var root = GetEvolutionRoot(parentProductName);
        // If the parent name is blank, the root falls back to the bare prefix, so the result is
        // "Sydario-intelligent-router-evolve-NN".
        if (string.IsNullOrWhiteSpace(root))
        {
            root = DisplayNamePrefix;
        }
        var seq = NextEvolutionSequence(existingProductNames, root);
        // Retraining an "-evolve-NN" model reuses its root, e.g. parent "...-01-evolve-02" gives
        // "...-01-evolve-03" rather than a nested evolve suffix.
        return $"{root}-evolve-{seq:D2}";
    }

    /// <summary>
    /// 取得可作为续训根名的产品名：去掉 ":latest" 与末尾的 "-evolve-NN"（若有）。
    /// </summary>
    public static string GetEvolutionRoot(string parentProductName)
    {
        var name = StripOllamaLatest(parentProductName);
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }
        var m = EvolveSuffixRegex.Match(name);
        return m.Success ? m.Groups["root"].Value : name;
    }

    /// <summary>
    /// 在已存在的续训产品名里找下一个空闲 evolve 序号（1～99）。
    /// </summary>
    public static int NextEvolutionSequence(IEnumerable<string> existingProductNames, string evolutionRoot)
    {
        // This throws if evolutionRoot is null; only blank or whitespace roots are handled here.
        var root = evolutionRoot.Trim();
        if (string.IsNullOrEmpty(root))
        {
            return 1;
        }
        var max = 0;
        foreach (var raw in existingProductNames)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }
            var n = StripOllamaLatest(raw);
            var m = EvolveSuffixRegex.Match(n);
            if (!m.Success)
            {
                continue;
            }
            // Roots are compared ignoring case, so "A-evolve-01" and "a-evolve-02" count as one
            // series.
            if (!string.Equals(m.Groups["root"].Value, root, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (int.TryParse(m.Groups["n"].Value, out var seq) && seq > max)
            {
                max = seq;
            }
        }
        // This takes the highest existing number plus one, not the first gap: existing 01 and 03
        // give 04. The result is capped at 99, so a full series keeps returning 99.
        return Math.Min(max + 1, 99);
    }

    /// <summary>
    /// 在已存在的产品名里找下一个空闲 NN（1~99）。
    /// 用于「今天学了一次又学一次」：生成 -02、-03 …，避免覆盖掉上一次产品名，
    /// 也避免 BuildProductName() 同名冲突。
    /// </summary>
    public static int NextSequenceForDate(IEnumerable<string> existingProductNames, string displayName, DateTime date)
    {
        var prefix = $"{displayName.Trim()}-{date:yyyyMMdd}-";
        var max = 0;
        foreach (var raw in existingProductNames)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // The prefix ends with "-", so a name for another date or base never matches;
            // ":latest" is not stripped here, so "x-20260523-01:latest" fails the parse below and
            // is ignored.
            if (!raw.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            var tail = raw.Substring(prefix.Length);
            // int.TryParse accepts forms like "1" or "+3", not only two-digit tails.
            if (int.TryParse(tail, out var seq) && seq > max)
            {
                max = seq;
            }
        }
        return Math.Min(max + 1, 99);
    }

    /// <summary>
    /// 判定一个 Ollama tag 是不是"路由模型"：名字以 Sydario-intelligent-router 开头（任意大小写）。
    /// 基础模型（如 qwen3.5:...、nomic-embed-text:...）一律不命中。
    /// </summary>
    public static bool IsRouterProductName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        // Any name that starts with the prefix matches, including evolve names and the bare
        // prefix; "Sydario-reflex" does not.
        if (name.StartsWith(DisplayNamePrefix, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// 判定名字是否为反射模型（固定名或 routing_decision）。
    /// </summary>
    public static bool IsReflexModelName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        return string.Equals(name, ReflexFixedModelName, StringComparison.OrdinalIgnoreCase)
               || string.Equals(name, "routing_decision", StringComparison.OrdinalIgnoreCase);
    }
}
