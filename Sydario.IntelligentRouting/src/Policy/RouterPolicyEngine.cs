/*
 * Makes L0 routing decisions for a user message from the active strategy pack, without calling a
 * model. The pack starts as the factory default and is replaced by SetActivePack or by
 * PrepareForUserAsync, which asks the strategy provider for the user's effective pack; each swap
 * clears the regex cache. TryMatch walks the rules by descending priority, tests keywords or a
 * regex, applies intent-specific guards, and BuildDecision turns the first surviving rule into a
 * RouterDecision.
 */
using Sydario.IntelligentRouting.Brain;
using Sydario.IntelligentRouting.Shell;
using Sydario.IntelligentRouting.SystemClock;
using WslContainerd.Logging.Abstractions;
using System.Text.RegularExpressions;

namespace Sydario.IntelligentRouting.Policy;

/// <summary>可注入的 L0 策略引擎（策略增强组件）</summary>
public sealed class RouterPolicyEngine : IRouterPolicyEngine
{
    private readonly IRoutingStrategyProvider _strategyProvider;
    private readonly IWslContainerdLogger _logger;
    private RoutingStrategyPack _activePack;
    /// <summary>
    /// Compiled regexes keyed by pattern text; they are valid only for the current pack, so every
    /// pack change clears the cache.
    /// </summary>
    private readonly Dictionary<string, Regex> _regexCache = new(StringComparer.OrdinalIgnoreCase);

    public RouterPolicyEngine(IRoutingStrategyProvider strategyProvider, IWslContainerdLogger logger)
    {
        _strategyProvider = strategyProvider ?? throw new ArgumentNullException(nameof(strategyProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // The factory default is loaded here so TryMatch works before any per-user pack is
        // prepared.
        _activePack = FactoryRoutingStrategyPack.CreateDefault();
    }

    public void SetActivePack(RoutingStrategyPack pack)
    {
        _activePack = pack;
        _regexCache.Clear();
    }

    public async Task PrepareForUserAsync(string userId, CancellationToken cancellationToken = default)
    {
        _activePack = await _strategyProvider.GetEffectivePackAsync(userId, cancellationToken).ConfigureAwait(false);
        _regexCache.Clear();
    }

    public bool TryMatch(string userInput, out RouterDecision decision)
    {
        decision = new RouterDecision();
        // Null or whitespace-only input returns false with an empty decision rather than throwing.
        var input = (userInput ?? string.Empty).Trim();
        if (input.Length == 0)
            return false;

        // OrderByDescending is stable, so rules with equal priority keep their pack order; the
        // first rule that passes both its pattern and its guard wins.
        foreach (var rule in _activePack.Rules.OrderByDescending(r => r.Priority).ToList())
        {
            if (!IsRuleMatch(input, rule))
                continue;

            // 精确守卫：防止 system_datetime 正则误杀日期计算等后续规则
            if (rule.IntentId == "system_datetime"
                && !SystemClockIntent.IsCurrentDateTimeQuery(input))
                continue;

            // Relative dates and shell commands work the same way: a pattern hit is skipped,
            // leaving lower-priority rules to try, unless the intent helper confirms the input.
            if (rule.IntentId == "relative_date"
                && !RelativeDateIntent.IsPureRelativeDateCalculation(input))
                continue;

            if (rule.IntentId == "shell_command"
                && !ShellCommandIntent.TryExtractCommand(input, out _))
                continue;

            // The trimmed text is passed here, so tool parameters are extracted from it rather
            // than from the raw message.
            decision = BuildDecision(input, rule);
            _logger.LogDebug("L0 策略命中 rule={RuleId} intent={IntentId} action={Action}",
                rule.Id, rule.IntentId, rule.NextAction);
            return true;
        }

        return false;
    }

    private bool IsRuleMatch(string input, PolicyRule rule)
    {
        // In keywords mode the pattern is a comma list with entries trimmed and blanks dropped;
        // any entry found as a case-insensitive substring matches, e.g. "time, clock" matches
        // "What CLOCK is it". Any other MatchKind is treated as a regex.
        if (string.Equals(rule.MatchKind, "keywords", StringComparison.OrdinalIgnoreCase))
            return rule.Pattern.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Any(k => input.Contains(k, StringComparison.OrdinalIgnoreCase));

        return GetOrCompileRegex(rule.Pattern).IsMatch(input);
    }

    private Regex GetOrCompileRegex(string pattern)
    {
        // Each pattern is compiled once per active pack; an invalid pattern makes the Regex
        // constructor throw ArgumentException out of TryMatch.
        if (!_regexCache.TryGetValue(pattern, out var regex))
        {
            regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
            _regexCache[pattern] = regex;
        }

        return regex;
    }

    private static RouterDecision BuildDecision(string input, PolicyRule rule)
    {
        var cjk = ContainsCjk(input);

        // A tool decision needs both call_tool and a non-blank ToolName; a call_tool rule without
        // a tool name falls through to a direct answer.
        if (string.Equals(rule.NextAction, "call_tool", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(rule.ToolName))
        {
            var toolParams = BuildToolParams(input, rule.ToolName);
            return new RouterDecision
            {
                NextAction = "call_tool",
                Understanding = rule.IntentId,
                Confidence = 0.98,
                ToolCalls = new List<ToolCallRequest>
                {
                    new() { Tool = rule.ToolName, Params = toolParams, Reason = $"L0 policy: {rule.IntentId}" }
                }
            };
        }

        // The template follows the input's script: any CJK ideograph selects Zh. If the chosen
        // template is null, En and then Zh are tried, then empty. E.g. "今天几号" picks Zh, or En when
        // Zh is null.
        var answer = cjk ? rule.DirectAnswerTemplateZh : rule.DirectAnswerTemplateEn;
        answer ??= rule.DirectAnswerTemplateEn ?? rule.DirectAnswerTemplateZh ?? string.Empty;

        return new RouterDecision
        {
            NextAction = "direct_answer",
            DirectAnswer = answer,
            Understanding = rule.IntentId,
            Confidence = 0.95
        };
    }

    private static Dictionary<string, object> BuildToolParams(string input, string toolName)
    {
        // Only date_resolve and shell_command get parameters; other tools, and a shell command
        // that can't be extracted, get an empty dictionary.
        if (string.Equals(toolName, "date_resolve", StringComparison.OrdinalIgnoreCase))
            return RelativeDateOffsetParser.BuildToolParams(input);

        if (string.Equals(toolName, "shell_command", StringComparison.OrdinalIgnoreCase)
            && ShellCommandIntent.TryExtractCommand(input, out var cmd))
            return new Dictionary<string, object> { ["command"] = cmd! };

        return new Dictionary<string, object>();
    }

    /// <summary>
    /// Only the CJK Unified Ideographs block U+4E00–U+9FFF counts; kana and Hangul do not.
    /// </summary>
    private static bool ContainsCjk(string text)
        => text.Any(c => c is >= '\u4e00' and <= '\u9fff');
}
