/*
 * Resolves the strategy pack a user's requests should use. With no repository, no user ID, no
 * stored override, or a failed load, callers get a fresh copy of the factory pack; otherwise the
 * user's override is merged over such a copy. GetStatusAsync reports the identity of that same
 * effective pack, while GetStrategySummaryForPrompt summarizes only the factory rules.
 */
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Policy;

/// <summary>路由策略提供者统一入口（策略增强）</summary>
public sealed class RoutingStrategyProvider : IRoutingStrategyProvider
{
    private readonly RoutingStrategyRepository? _repository;
    private readonly IWslContainerdLogger _logger;
    /// <summary>
    /// This pack is never returned directly: every return path goes through ClonePack, or
    /// MergePacks, which clones first, so callers can't mutate it.
    /// </summary>
    private readonly RoutingStrategyPack _factoryPack;

    public RoutingStrategyProvider(
        IWslContainerdLogger logger,
        RoutingStrategyRepository? repository = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _repository = repository;
        _factoryPack = FactoryRoutingStrategyPack.CreateDefault();
    }

    public async Task<RoutingStrategyPack> GetEffectivePackAsync(string userId, CancellationToken cancellationToken = default)
    {
        if (_repository is null || string.IsNullOrWhiteSpace(userId))
            return ClonePack(_factoryPack);

        try
        {
            var userPack = await _repository.GetUserOverrideAsync(userId, cancellationToken).ConfigureAwait(false);
            if (userPack is not null)
                return MergePacks(_factoryPack, userPack);
        }
        catch (Exception ex)
        {
            // Repository errors are swallowed here, and the user runs on the factory pack.
            _logger.LogWarning("加载用户策略覆盖失败，回退出厂包: {Error}", ex.Message);
        }

        return ClonePack(_factoryPack);
    }

    public async Task<RoutingStrategyStatus> GetStatusAsync(string userId, CancellationToken cancellationToken = default)
    {
        var pack = await GetEffectivePackAsync(userId, cancellationToken).ConfigureAwait(false);
        return new RoutingStrategyStatus
        {
            PackId = pack.Id,
            Version = pack.Version,
            PersonaTone = pack.PersonaTone
        };
    }

    public string GetStrategySummaryForPrompt()
    {
        // Takes the top six factory rules by priority, e.g. "- system_datetime → direct_answer",
        // with " (date_resolve)" appended when a tool is set; user overrides are not reflected.
        var rules = _factoryPack.Rules
            .OrderByDescending(r => r.Priority)
            .Take(6)
            .Select(r => $"- {r.IntentId} → {r.NextAction}" +
                         (r.ToolName is null ? string.Empty : $" ({r.ToolName})"));

        return $"Persona: {_factoryPack.PersonaTone}; L0 rules: {string.Join("; ", rules)}";
    }

    /// <summary>
    /// Deep copy down to each rule, so the copy's list and rules can be edited without touching the
    /// source.
    /// </summary>
    private static RoutingStrategyPack ClonePack(RoutingStrategyPack source)
        => new()
        {
            Id = source.Id,
            Version = source.Version,
            PersonaTone = source.PersonaTone,
            PreferenceJson = source.PreferenceJson,
            Rules = source.Rules.Select(r => new PolicyRule
            {
                Id = r.Id,
                IntentId = r.IntentId,
                MatchKind = r.MatchKind,
                Pattern = r.Pattern,
                NextAction = r.NextAction,
                ToolName = r.ToolName,
                DirectAnswerTemplateZh = r.DirectAnswerTemplateZh,
                DirectAnswerTemplateEn = r.DirectAnswerTemplateEn,
                Priority = r.Priority
            }).ToList()
        };

    private static RoutingStrategyPack MergePacks(RoutingStrategyPack factory, RoutingStrategyPack user)
    {
        // Id and Version always come from the user pack; tone and preferences are taken only when
        // non-blank.
        var merged = ClonePack(factory);
        merged.Id = user.Id;
        merged.Version = user.Version;

        if (!string.IsNullOrWhiteSpace(user.PersonaTone))
            merged.PersonaTone = user.PersonaTone;

        if (!string.IsNullOrWhiteSpace(user.PreferenceJson))
            merged.PreferenceJson = user.PreferenceJson;

        if (user.Rules.Count > 0)
        {
            // Rules merge by Id, ignoring case. A user rule replaces the factory rule with the
            // same Id, new Ids are added, and the other factory rules stay. E.g. factory {a,b}
            // plus user {B,c} gives a, the user's B, and c, re-sorted by priority. An empty user
            // rule list leaves the factory rules as they are.
            var byId = merged.Rules.ToDictionary(r => r.Id, StringComparer.OrdinalIgnoreCase);
            foreach (var rule in user.Rules)
                byId[rule.Id] = rule;

            merged.Rules = byId.Values.OrderByDescending(r => r.Priority).ToList();
        }

        return merged;
    }
}
