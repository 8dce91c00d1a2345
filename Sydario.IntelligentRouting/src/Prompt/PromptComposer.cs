/*
 * Builds one prompt from a request. It chooses the role text (the explicit text, else the pack's
 * routing contract or answer role by Mode) and adds a persona block and a continuity block. The
 * budget manager estimates tokens for the fixed sections and for the flexible ones. When the
 * flexible ones don't fit what is left, evidence, policy hints and history are each cut to a share
 * in proportion to their size. Non-blank sections are then joined in a set order, separated by
 * blank lines. A missing budget manager or pack service is replaced by a default instance.
 */
using Sydario.IntelligentRouting.Prompt.Pack;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Prompt;

/// <summary>
/// Prompt 契约：按固定顺序拼装 合规 → 协议/角色 → 人格 → 续接 → 决策规则 → 事实锁 → 证据 → 工具 → 策略提示 → 历史 → 任务。
/// 超出 token 预算时只裁剪证据、策略提示和历史（按各自长度比例分配剩余预算）。
/// </summary>
public sealed class PromptComposer : IPromptComposer
{
    /// <summary>Smallest share a trimmed section keeps, so it never disappears entirely.</summary>
    private const int MinSectionTokens = 48;

    private readonly IWslContainerdLogger _logger;
    private readonly PromptBudgetManager _budget;
    private readonly IPromptPackService _pack;

    public PromptComposer(IWslContainerdLogger logger, PromptBudgetManager? budgetManager, IPromptPackService? promptPack)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _budget = budgetManager ?? new PromptBudgetManager(logger);
        _pack = promptPack ?? new PromptPackService(logger, null);
    }

    public string Compose(PromptComposeRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The locale only changes headings and persona wording here; the pack getters resolve the
        // locale themselves.
        var zh = PromptPackPaths.Lang(request.Locale) == "zh";

        // An explicit ProtocolOrRole wins whatever the Mode.
        var role = !string.IsNullOrWhiteSpace(request.ProtocolOrRole)
            ? request.ProtocolOrRole
            : request.Mode == PromptComposeMode.Routing
                ? _pack.GetContractProtocol(request.Locale)
                : _pack.GetAnswerRole(request.Locale);

        var continuity = string.IsNullOrWhiteSpace(request.ContinuityHeader)
            ? null
            : (zh ? "## 会话续接\n" : "## Continuity\n") + request.ContinuityHeader!.Trim();

        var evidence = request.Evidence;
        var hints = request.PolicyHints;
        var history = request.History;

        // Fixed sections are never cut; the rest of the budget is shared by the flexible ones.
        var fixedSections = new[]
        {
            request.ComplianceOverlay, role, BuildPersonaSection(request.Persona, zh), continuity,
            request.DecisionRules, request.FactLock, request.ToolsSection, request.Task
        };
        // Null sections count as an empty string.
        var fixedTokens = fixedSections.Sum(s => _budget.EstimateTokens(s ?? string.Empty));
        var flexNeed = new[] { evidence, hints, history }.Sum(s => _budget.EstimateTokens(s ?? string.Empty));
        // Can be negative when the fixed sections alone exceed the budget.
        var remaining = request.TotalTokenBudget - fixedTokens;

        // For example, a budget of 1000 with fixed sections at 600 leaves 400. Evidence 300, hints
        // 100 and history 400 need 800, so they get 150, 50 and 200.
        if (flexNeed > 0 && flexNeed > remaining)
        {
            evidence = Trim(evidence, remaining, flexNeed, preserveEnding: false);
            hints = Trim(hints, remaining, flexNeed, preserveEnding: false);
            // History is the only section passed preserveEnding: true.
            history = Trim(history, remaining, flexNeed, preserveEnding: true);
            _logger.LogDebug(
                "prompt_budget mode={Mode} total={Total} fixed={Fixed} flex_need={Need} trimmed",
                request.Mode, request.TotalTokenBudget, fixedTokens, flexNeed);
        }

        // Reuses the persona block built for the estimate. Here evidence follows the fact lock,
        // and the tools sit between evidence and hints.
        var ordered = new[]
        {
            request.ComplianceOverlay, role, fixedSections[2], continuity, request.DecisionRules,
            request.FactLock, evidence, request.ToolsSection, hints, history, request.Task
        };

        var sb = new StringBuilder();
        foreach (var section in ordered)
        {
            // Blank sections are skipped, so a missing section leaves no empty gap.
            if (string.IsNullOrWhiteSpace(section))
                continue;
            if (sb.Length > 0)
                sb.AppendLine();
            sb.AppendLine(section.TrimEnd());
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>Gives the section its length-proportional share of the remaining budget.</summary>
    private string? Trim(string? text, int remaining, int totalNeed, bool preserveEnding)
    {
        if (string.IsNullOrWhiteSpace(text))
            return text;
        var need = _budget.EstimateTokens(text);
        // The multiplication is done in long so it cannot overflow. Negative remaining counts as
        // 0, so each non-blank section then gets the 48-token floor, and because of that floor the
        // shares can add up to more than remaining.
        var share = Math.Max(MinSectionTokens, (int)((long)Math.Max(remaining, 0) * need / totalNeed));
        return _budget.TruncateToTokenBudget(text, share, preserveEnding);
    }

    /// <summary>
    /// Persona block; its first line carries <see cref="PersonaContext.MarkerAssistantName"/>, which
    /// callers use to see that a prompt is already composed.
    /// </summary>
    private static string? BuildPersonaSection(PersonaContext? persona, bool zh)
    {
        // A null persona yields no identity section at all.
        if (persona == null)
            return null;

        // Name and address are trimmed; the defaults are "Evo" and "您" or "you", by locale.
        var name = string.IsNullOrWhiteSpace(persona.AgentName) ? "Evo" : persona.AgentName.Trim();
        var address = string.IsNullOrWhiteSpace(persona.UserAddress) ? (zh ? "您" : "you") : persona.UserAddress!.Trim();
        var sb = new StringBuilder();
        sb.AppendLine(zh ? "## 身份" : "## Identity");
        sb.AppendLine($"{PersonaContext.MarkerAssistantName}{name}, user_address={address}");
        sb.AppendLine($"{PersonaContext.MarkerTone}{persona.Tone}, detail={persona.Detail}");
        sb.AppendLine(zh
            ? $"你是 {name}，称呼用户为「{address}」。按上面的语气（tone）和详略（detail）说话，不要把这些标记写进回复。"
            : $"You are {name}; address the user as \"{address}\". Follow the tone and detail above, and never write these markers into a reply.");
        // The relationship and habitual-tools lines appear only when their summaries are
        // non-blank.
        if (!string.IsNullOrWhiteSpace(persona.BondSummary))
            sb.AppendLine((zh ? "与用户的关系：" : "Relationship: ") + persona.BondSummary!.Trim());
        if (!string.IsNullOrWhiteSpace(persona.HabitToolSummary))
            sb.AppendLine((zh ? "用户常用工具：" : "Habitual tools: ") + persona.HabitToolSummary!.Trim());
        return sb.ToString();
    }
}
