/*
 * Resolves the persona used in prompts: the assistant name, how the user is addressed, reply tone
 * and detail level, and optional bond, habit and strategy-version details. PersonaContextBuilder
 * layers several sources over hard-coded defaults in a fixed order. The strategy pack's tone comes
 * first, then the identity service's name and address, then allowlisted profile layers, and
 * finally the pack's tone again unless the pack is the factory default. Each dependency is
 * optional and skipped when absent. A failure is logged and the values gathered so far are kept,
 * so a persona is always returned.
 */
using Sydario.IntelligentRouting.Policy;
using Sydario.IntelligentRouting.Profile;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Prompt;

/// <summary>
/// Init-only holder of persona values; its defaults match the builder's fallbacks.
/// </summary>
public sealed class PersonaContext
{
    public const string MarkerAssistantName = "assistant_name=";

    public const string MarkerTone = "tone=";

    public string AgentName { get; init; } = "Evo";
    public string? UserAddress { get; init; }
    public string Tone { get; init; } = "helpful_concise";
    public string Detail { get; init; } = "medium";
    public string? BondSummary { get; init; }
    public string? HabitToolSummary { get; init; }
    public string? StrategyVersion { get; init; }
}

public sealed class PersonaContextBuilder : IPersonaContextBuilder
{
    private readonly IAgentProfileRepository _profileRepository;
    private readonly IAgentIdentityService _identityService;
    private readonly IRoutingStrategyProvider _strategyProvider;
    private readonly IWslContainerdLogger _logger;

    public PersonaContextBuilder(
        IWslContainerdLogger logger,
        IAgentProfileRepository? profileRepository = null,
        IAgentIdentityService? identityService = null,
        IRoutingStrategyProvider? strategyProvider = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Optional dependencies are stored behind a null-forgiving marker; BuildAsync checks each
        // one for null before use.
        _profileRepository = profileRepository!;
        _identityService = identityService!;
        _strategyProvider = strategyProvider!;
    }

    public async Task<PersonaContext> BuildAsync(string userId, CancellationToken cancellationToken = default)
    {
        string agentName = "Evo";
        string? userAddress = null;
        string tone = "helpful_concise";
        string detail = "medium";
        string? bond = null;
        string? habit = null;
        string? strategyVersion = null;

        try
        {
            if (_strategyProvider != null)
            {
                // The first strategy read sets the initial tone and records the version as
                // "id@version", for example "pack1@3".
                var pack = await _strategyProvider.GetEffectivePackAsync(userId, cancellationToken);
                if (!string.IsNullOrWhiteSpace(pack.PersonaTone))
                {
                    tone = pack.PersonaTone.Trim();
                }

                strategyVersion = $"{pack.Id}@{pack.Version}";
            }

            // Identity and profile lookups are skipped for a blank user id, but the strategy pack
            // is still read.
            if (!string.IsNullOrWhiteSpace(userId) && _identityService != null)
            {
                var (n, addr) = await _identityService.GetIdentityAsync(userId, cancellationToken);
                if (!string.IsNullOrWhiteSpace(n))
                {
                    agentName = n.Trim();
                }

                if (!string.IsNullOrWhiteSpace(addr))
                {
                    userAddress = addr.Trim();
                }
            }

            if (!string.IsNullOrWhiteSpace(userId) && _profileRepository != null)
            {
                await _profileRepository.EnsureUserSeedAsync(userId, cancellationToken);
                var all = await _profileRepository.GetActiveLayersAsync(userId, "global", cancellationToken);
                // Only allowlisted layer keys with confidence of at least 0.5 apply, so a layer at
                // 0.49 is ignored. Later layers overwrite earlier ones for the same field, so the
                // result follows the repository's order.
                foreach (var layer in all.Where(l =>
                             AgentProfileKeys.InjectAllowlist.Contains(l.LayerKey) && l.Confidence >= 0.5))
                {
                    ApplyLayer(layer, ref agentName, ref userAddress, ref tone, ref detail, ref bond, ref habit);
                }

                // The second strategy read lets a non-default pack's tone override any tone a
                // profile layer set; with the factory-default pack, the profile tone stays.
                if (_strategyProvider != null)
                {
                    var pack = await _strategyProvider.GetEffectivePackAsync(userId, cancellationToken);
                    if (!string.Equals(pack.Id, "factory-default", StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(pack.PersonaTone))
                    {
                        tone = pack.PersonaTone.Trim();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Locals assigned before the exception keep their values, so the result can mix
            // fetched values with defaults.
            _logger.LogWarning("构建 PersonaContext 失败，使用默认值: {Error}", ex.Message);
        }

        // A blank name falls back to "Evo" and a blank address to the fixed Chinese honorific,
        // whatever the locale.
        return new PersonaContext
        {
            AgentName = string.IsNullOrWhiteSpace(agentName) ? "Evo" : agentName,
            UserAddress = string.IsNullOrWhiteSpace(userAddress) ? "您" : userAddress,
            Tone = tone,
            Detail = detail,
            BondSummary = bond,
            HabitToolSummary = habit,
            StrategyVersion = strategyVersion
        };
    }

    /// <summary>
    /// Copies fields from one profile layer into the caller's locals, chosen by layer key; each key
    /// touches only its own fields, with values trimmed and blank strings ignored. Malformed JSON,
    /// or a non-string value that makes GetString throw, is swallowed by the bare catch. Any
    /// assignment made before that point persists through the ref, such as tone being set before a
    /// bad detail_level.
    /// </summary>
    private static void ApplyLayer(
        AgentProfileLayer layer,
        ref string agentName,
        ref string? userAddress,
        ref string tone,
        ref string detail,
        ref string? bond,
        ref string? habit)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(
                string.IsNullOrWhiteSpace(layer.ContentJson) ? "{}" : layer.ContentJson);
            var root = doc.RootElement;
            if (layer.LayerKey == "identity.agent_name" &&
                root.TryGetProperty("name", out var n) &&
                !string.IsNullOrWhiteSpace(n.GetString()))
            {
                agentName = n.GetString()!.Trim();
            }
            else if (layer.LayerKey == "identity.user_address" &&
                     root.TryGetProperty("address", out var a) &&
                     !string.IsNullOrWhiteSpace(a.GetString()))
            {
                userAddress = a.GetString()!.Trim();
            }
            else if (layer.LayerKey == "style.reply")
            {
                if (root.TryGetProperty("tone", out var t) && !string.IsNullOrWhiteSpace(t.GetString()))
                {
                    tone = t.GetString()!.Trim();
                }

                if (root.TryGetProperty("detail_level", out var d) && !string.IsNullOrWhiteSpace(d.GetString()))
                {
                    detail = d.GetString()!.Trim();
                }
            }
            else if (layer.LayerKey == "emotion.bond")
            {
                // "summary" takes precedence; "bond" is read only when summary is missing or
                // blank.
                if (root.TryGetProperty("summary", out var b) && !string.IsNullOrWhiteSpace(b.GetString()))
                {
                    bond = b.GetString()!.Trim();
                }
                else if (root.TryGetProperty("bond", out var b2) && !string.IsNullOrWhiteSpace(b2.GetString()))
                {
                    bond = b2.GetString()!.Trim();
                }
            }
            else if (layer.LayerKey == "habit.tool")
            {
                // Stores the raw JSON text rather than a parsed field, cut to 80 characters plus
                // "..." when longer.
                habit = layer.ContentJson.Length > 80
                    ? layer.ContentJson.Substring(0, 80) + "..."
                    : layer.ContentJson;
            }
        }
        catch
        {
            // ignore malformed json
        }
    }
}
