/*
 * Reads and writes the assistant's name and the user's form of address as JSON layers in the
 * global scope of the profile repository, and falls back to fixed defaults when no readable value
 * exists. Writes validate and trim the name, then upsert a new layer marked user_confirmed, so the
 * previous value remains as history. Rename proposals compare the candidate with the current value
 * and only build a confirmation question; the actual write goes through the setters. History reads
 * fetch recent layers, extract the field and fold repeated values.
 */
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Profile;

/// <summary>
/// Keeps the names as the profile layers identity.agent_name ({"name":..}) and
/// identity.user_address ({"address":..}), which the persona builder reads for the next prompt.
/// </summary>
public sealed class AgentIdentityService : IAgentIdentityService
{
    public const string DefaultAgentName = "Evo";
    public const string DefaultUserAddress = "您";

    private readonly IAgentProfileRepository _repository;
    private readonly IWslContainerdLogger _logger;

    public AgentIdentityService(IAgentProfileRepository repository, IWslContainerdLogger logger)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<(string AgentName, string UserAddress)> GetIdentityAsync(string userId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(userId))
            return (DefaultAgentName, DefaultUserAddress);

        // Active layers come oldest first, so LastOrDefault takes the newest layer of each key. A
        // missing layer, bad JSON or a blank field makes ReadValue return null, and the default is
        // used instead.
        var layers = await _repository.GetActiveLayersAsync(userId, "global", cancellationToken).ConfigureAwait(false);
        var name = ReadValue(layers.LastOrDefault(l => l.LayerKey == AgentProfileKeys.AgentName), "name");
        var address = ReadValue(layers.LastOrDefault(l => l.LayerKey == AgentProfileKeys.UserAddress), "address");
        return (name ?? DefaultAgentName, address ?? DefaultUserAddress);
    }

    public Task SetAgentNameAsync(string userId, string name, CancellationToken cancellationToken = default)
        => WriteAsync(userId, AgentProfileKeys.AgentName, "name", name, cancellationToken);

    public Task SetUserAddressAsync(string userId, string address, CancellationToken cancellationToken = default)
        => WriteAsync(userId, AgentProfileKeys.UserAddress, "address", address, cancellationToken);

    public Task<IReadOnlyList<string>> GetAgentNameHistoryAsync(string userId, int limit, CancellationToken cancellationToken = default)
        => HistoryAsync(userId, AgentProfileKeys.AgentName, "name", limit, cancellationToken);

    public Task<IReadOnlyList<string>> GetUserAddressHistoryAsync(string userId, int limit, CancellationToken cancellationToken = default)
        => HistoryAsync(userId, AgentProfileKeys.UserAddress, "address", limit, cancellationToken);

    public async Task<IdentityRenameResult?> ProposeRenameAsync(
        string userId,
        IdentityRenameKind kind,
        string newName,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(userId) || !IdentityNameValidation.IsValidRenameCandidate(newName))
            return null;

        var name = newName.Trim();
        var (agentName, userAddress) = await GetIdentityAsync(userId, cancellationToken).ConfigureAwait(false);
        var isAgent = kind == IdentityRenameKind.AgentName;
        var old = isAgent ? agentName : userAddress;

        // The trimmed candidate is compared ordinally, so an identical name yields only a reply
        // text with no pending rename, while a change in letter case counts as a new name.
        if (string.Equals(old, name, StringComparison.Ordinal))
        {
            return new IdentityRenameResult
            {
                ReplyText = isAgent ? $"我现在就叫「{name}」。" : $"我现在就称呼你为「{name}」。"
            };
        }

        var question = isAgent
            ? $"要把我的名字从「{old}」改成「{name}」吗？"
            : $"以后称呼你为「{name}」（原来是「{old}」），可以吗？";
        // Nothing is stored here. The proposal carries the old and new values and the question,
        // and the reply adds a request to confirm below.
        return new IdentityRenameResult
        {
            PendingRename = new IdentityRenameProposal
            {
                Kind = isAgent ? IdentityRenameKind.AgentName : IdentityRenameKind.UserAddress,
                OldValue = old,
                NewValue = name,
                ConfirmQuestion = question
            },
            ReplyText = question + "请在下方确认。"
        };
    }

    private async Task WriteAsync(string userId, string layerKey, string field, string value, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(userId))
            throw new ArgumentException("userId is required.", nameof(userId));
        // This is the same check that ProposeRenameAsync applies, so a name that passed there is
        // accepted here; the stored value is the trimmed one.
        if (!IdentityNameValidation.IsValidRenameCandidate(value))
            throw new ArgumentException("名字需为 1–31 个字符且不要带问号。", nameof(value));

        var trimmed = value.Trim();
        // Each write adds a fresh layer with full confidence, and the repository retires the
        // previous active layer of the same key and scope.
        await _repository.UpsertLayerAsync(new AgentProfileLayer
        {
            UserId = userId,
            LayerKey = layerKey,
            Scope = "global",
            ContentJson = JsonSerializer.Serialize(new Dictionary<string, string> { [field] = trimmed }),
            Source = "user_confirmed",
            Confidence = 1.0
        }, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("身份已更新 {Key}={Value} user={UserId}", layerKey, trimmed, userId);
    }

    private async Task<IReadOnlyList<string>> HistoryAsync(string userId, string layerKey, string field, int limit, CancellationToken cancellationToken)
    {
        // A blank user or a limit of zero or less returns an empty list without touching the
        // repository.
        if (string.IsNullOrWhiteSpace(userId) || limit <= 0)
            return Array.Empty<string>();

        // Fetch more rows than asked, since repeated names are folded into one entry.
        var layers = await _repository.GetLayerHistoryAsync(userId, layerKey, limit * 4, cancellationToken).ConfigureAwait(false);
        // Distinct keeps the first occurrence, so newest-first order survives: stored names A, B,
        // A, C with limit 2 give A, B. Layers without a readable field drop out. The repository
        // caps any fetch at 200 rows, so any limit above 50 still reads at most 200 raw rows.
        return layers
            .Select(l => ReadValue(l, field))
            .Where(v => v != null)
            .Select(v => v!)
            .Distinct(StringComparer.Ordinal)
            .Take(limit)
            .ToList();
    }

    /// <summary>
    /// Returns the trimmed string property. It returns null when the layer is missing, when the
    /// JSON is empty, malformed or not an object, and when the property is absent, not a string or
    /// blank.
    /// </summary>
    private static string? ReadValue(AgentProfileLayer? layer, string field)
    {
        if (layer == null || string.IsNullOrWhiteSpace(layer.ContentJson))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(layer.ContentJson);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty(field, out var v)
                   && v.ValueKind == JsonValueKind.String
                   && !string.IsNullOrWhiteSpace(v.GetString())
                ? v.GetString()!.Trim()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
