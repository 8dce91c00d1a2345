/*
 * Takes a user's routing-strategy proposals through a lifecycle stored in PostgreSQL. A proposal
 * is built from the factory default pack plus a persona tone, saved as 'draft', and then
 * sandboxed, which marks it 'sandboxed' or 'rejected'. Only a 'sandboxed' proposal is published,
 * as a per-user pack, and its tone is then copied into the user's style.reply profile layer. A
 * protocol guard checks the diff at creation, in the sandbox and again at publish. Most database
 * and model failures are logged and turned into no-ops, false or a fallback. A quota breach or a
 * protocol-breaking diff at creation throws.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Sydario.IntelligentRouting.Policy;
using Sydario.IntelligentRouting.Models;
using Sydario.IntelligentRouting.Profile;
using Sydario.IntelligentRouting.Prompt.Pack;
using Sydario.IntelligentRouting.Tools;
using Sydario.ModelManagement.Interfaces;
using Sydario.PostgreSQL;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Ollama;

namespace Sydario.IntelligentRouting.Evolution;

public sealed class RoutingEvolutionService : IRoutingEvolutionService
{
    /// <summary>
    /// Every query and every availability check in this class targets this database.
    /// </summary>
    private const string DatabaseName = "sydario";

    /// <summary>
    /// When this is null, nothing is persisted: RecordSignal and Rollback do nothing or return
    /// false, Publish returns false, the quota count is 0, and the sandbox evaluates a default
    /// diff.
    /// </summary>
    private readonly IPostgreSQLService? _pgService;
    private readonly RoutingStrategyRepository _strategyRepository;
    private readonly IToolRegistry _toolRegistry;
    private readonly IWslContainerdLogger _logger;
    private readonly IRouterPolicyEngine _policyEngine;
    private readonly EvolutionOptions _options;
    private readonly IOllamaInferenceManager? _ollamaManager;
    private readonly IUserPreferencesService? _userPreferencesService;
    private readonly IModelConfigurationService? _modelConfigurationService;
    private readonly IAgentProfileRepository? _profileRepository;
    private readonly IProfilePublishGate? _profilePublishGate;
    private readonly IPromptPackService? _promptPack;
    /// <summary>
    /// Captures the first persona_tone string value anywhere in a model reply, in any case, and the
    /// value cannot contain a double quote; for example, `Sure: {"persona_tone": "formal"}` yields
    /// the tone formal.
    /// </summary>
    private static readonly Regex PersonaToneJsonPattern = new(
        "\"persona_tone\"\\s*:\\s*\"(?<tone>[^\"]+)\"",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    public RoutingEvolutionService(
        IWslContainerdLogger logger,
        RoutingStrategyRepository strategyRepository,
        IToolRegistry toolRegistry,
        IRouterPolicyEngine policyEngine,
        IPostgreSQLService? pgService = null,
        EvolutionOptions? options = null,
        IOllamaInferenceManager? ollamaManager = null,
        IUserPreferencesService? userPreferencesService = null,
        IModelConfigurationService? modelConfigurationService = null,
        IAgentProfileRepository? profileRepository = null,
        IProfilePublishGate? profilePublishGate = null,
        IPromptPackService? promptPack = null)
    {
        // The four leading dependencies are required; every later one may be null, and the
        // matching feature is then skipped.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _strategyRepository = strategyRepository ?? throw new ArgumentNullException(nameof(strategyRepository));
        _toolRegistry = toolRegistry ?? throw new ArgumentNullException(nameof(toolRegistry));
        _policyEngine = policyEngine ?? throw new ArgumentNullException(nameof(policyEngine));
        _pgService = pgService;
        _options = options ?? new EvolutionOptions();
        _ollamaManager = ollamaManager;
        _userPreferencesService = userPreferencesService;
        _modelConfigurationService = modelConfigurationService;
        _profileRepository = profileRepository;
        _profilePublishGate = profilePublishGate;
        _promptPack = promptPack;
    }

    /// <summary>
    /// Inserts one signal row with the payload serialized to JSON, so a null payload is stored as
    /// JSON null. The method returns silently when there is no database, the user id is blank or
    /// the database is unavailable, and it logs errors instead of throwing. Every signal also
    /// counts against the weekly proposal quota.
    /// </summary>
    public async Task RecordSignalAsync(
        string userId,
        string signalType,
        object? payload,
        CancellationToken cancellationToken = default)
    {
        if (_pgService == null || string.IsNullOrWhiteSpace(userId))
        {
            return;
        }

        try
        {
            var available = await _pgService.IsDatabaseAvailableAsync(DatabaseName);
            if (!available)
            {
                return;
            }

            var json = JsonSerializer.Serialize(payload);
            await _pgService.ExecuteNonQueryAsync(DatabaseName, @"
                INSERT INTO routing_evolution_signals (id, user_id, signal_type, payload, created_at)
                VALUES (@Id, @UserId, @SignalType, CAST(@Payload AS JSONB), NOW());",
                new { Id = Guid.NewGuid(), UserId = userId, SignalType = signalType, Payload = json });
        }
        catch (Exception ex)
        {
            _logger.LogWarning("记录进化信号失败: {Error}", ex.Message);
        }
    }

    /// <summary>
    /// Builds, stores and sandboxes a draft proposal and returns its id. The id is returned even
    /// when no row was written. In that case the sandbox evaluates a default diff and its status
    /// update matches no row.
    /// </summary>
    public async Task<Guid> CreateProposalAsync(
        string userId,
        string? preferredPersonaTone = null,
        CancellationToken cancellationToken = default)
    {
        // The quota is checked before anything else, so an exceeded quota throws
        // InvalidOperationException and nothing is generated or stored.
        await EnsureProposalQuotaAsync(userId, cancellationToken);

        var personaTone = preferredPersonaTone;
        // The LLM is asked only when the caller gave no tone and a model manager exists.
        if (string.IsNullOrWhiteSpace(personaTone) && _ollamaManager != null)
        {
            personaTone = await TryGeneratePersonaToneWithLlmAsync(cancellationToken);
        }

        // This also covers the case where the LLM returned null.
        personaTone ??= "warm_concise";

        var proposalId = Guid.NewGuid();
        var pack = FactoryRoutingStrategyPack.CreateDefault();
        // Every rule of the factory pack is copied field by field into a new PolicyRule, so the
        // diff holds its own rule objects.
        var diff = new RoutingStrategyDiff
        {
            PersonaTone = personaTone,
            PreferenceJson = "{\"detail_level\":\"medium\"}",
            Rules = pack.Rules.Select(r => new PolicyRule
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

        // The guard runs before persistence, so a forbidden diff is never stored and the caller
        // gets "protocol_change_forbidden".
        if (ContainsProtocolBreakingChange(diff))
        {
            _logger.LogWarning("进化提案 diff 含 Protocol 禁止字段，拒绝创建");
            throw new InvalidOperationException("protocol_change_forbidden");
        }

        if (_pgService != null)
        {
            try
            {
                var available = await _pgService.IsDatabaseAvailableAsync(DatabaseName);
                if (available)
                {
                    // sandbox_report stays NULL until RunSandboxAsync writes it.
                    await _pgService.ExecuteNonQueryAsync(DatabaseName, @"
                        INSERT INTO routing_evolution_proposals
                            (id, user_id, status, diff_json, sandbox_report, created_at)
                        VALUES (@Id, @UserId, 'draft', CAST(@Diff AS JSONB), NULL, NOW());",
                        new { Id = proposalId, UserId = userId, Diff = JsonSerializer.Serialize(diff) });
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("创建进化提案失败: {Error}", ex.Message);
            }
        }

        // A sandbox that throws does not fail creation. The proposal then stays 'draft', and
        // PublishAsync refuses it.
        try
        {
            await RunSandboxAsync(proposalId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("CreateProposal 自动沙箱失败: {Error}", ex.Message);
        }

        return proposalId;
    }

    /// <summary>
    /// Loads the stored diff, runs the protocol guard and rule validation, and probes the live
    /// policy engine with two fixed utterances. Passed is true only when no failure was recorded.
    /// The result is written back as status 'sandboxed' or 'rejected' together with the report
    /// JSON, and the report is returned either way.
    /// </summary>
    public async Task<RoutingEvolutionSandboxReport> RunSandboxAsync(
        Guid proposalId,
        CancellationToken cancellationToken = default)
    {
        var report = new RoutingEvolutionSandboxReport();

        RoutingStrategyDiff? diff = null;
        if (_pgService != null)
        {
            try
            {
                // Reads the JSONB column as text so it can be deserialized into
                // RoutingStrategyDiff.
                var rows = await _pgService.ExecuteQueryAsync<ProposalRow>(DatabaseName, @"
                    SELECT diff_json::text AS diff_json FROM routing_evolution_proposals
                    WHERE id = @Id LIMIT 1;",
                    new { Id = proposalId });
                var row = rows.FirstOrDefault();
                if (row?.DiffJson != null)
                {
                    diff = JsonSerializer.Deserialize<RoutingStrategyDiff>(row.DiffJson);
                }
            }
            catch (Exception ex)
            {
                // A load error becomes a failure, so the report cannot pass even though the checks
                // below still run on the fallback diff.
                report.Failures.Add("load_proposal_failed: " + ex.Message);
            }
        }

        // A missing row or a null diff falls back to a diff that sets only PersonaTone.
        diff ??= new RoutingStrategyDiff { PersonaTone = "warm_concise" };

        if (ContainsProtocolBreakingChange(diff))
        {
            report.Failures.Add("protocol_change_forbidden");
        }
        else
        {
            report.Checks.Add("protocol_guard_ok");
        }

        // Adds one failure entry per invalid rule and does not stop at the first one.
        ValidateRules(diff, report);

        // The engine is prepared with a null user, so the probes exercise its rules for no
        // specific user, not the diff's rules.
        await _policyEngine.PrepareForUserAsync(null, cancellationToken);
        // The time-of-day question must resolve to call_tool with a system_datetime call. No
        // match, another action or another tool counts as broken.
        if (_policyEngine.TryMatch("现在几点了", out var dtDec)
            && dtDec.NextAction == "call_tool"
            && dtDec.ToolCalls?.Any(t => t.Tool == "system_datetime") == true)
        {
            report.Checks.Add("datetime_rule_ok");
        }
        else
        {
            report.Failures.Add("datetime_rule_broken");
        }

        // The greeting must match no rule at all; any match, whatever its action, is a failure.
        if (!_policyEngine.TryMatch("你好", out _))
        {
            report.Checks.Add("greeting_not_l0_final_ok");
        }
        else
        {
            report.Failures.Add("greeting_must_not_be_l0_final");
        }

        report.Passed = report.Failures.Count == 0;

        if (_pgService != null)
        {
            try
            {
                // If the proposal row does not exist, this updates nothing and raises no error.
                await _pgService.ExecuteNonQueryAsync(DatabaseName, @"
                    UPDATE routing_evolution_proposals
                    SET status = @Status, sandbox_report = CAST(@Report AS JSONB)
                    WHERE id = @Id;",
                    new
                    {
                        Id = proposalId,
                        Status = report.Passed ? "sandboxed" : "rejected",
                        Report = JsonSerializer.Serialize(report)
                    });
            }
            catch (Exception ex)
            {
                _logger.LogWarning("更新沙箱报告失败: {Error}", ex.Message);
            }
        }

        return report;
    }

    /// <summary>
    /// Publishes a proposal only if its stored status is 'sandboxed' (compared case-insensitively)
    /// and its diff still passes the protocol guard. Any rejection or error returns false. The
    /// status becomes 'published' only after the pack was saved and the tone mirroring ran.
    /// </summary>
    public async Task<bool> PublishAsync(Guid proposalId, CancellationToken cancellationToken = default)
    {
        if (_pgService == null)
        {
            return false;
        }

        try
        {
            var rows = await _pgService.ExecuteQueryAsync<ProposalRow>(DatabaseName, @"
                SELECT user_id, diff_json::text AS diff_json, status
                FROM routing_evolution_proposals WHERE id = @Id LIMIT 1;",
                new { Id = proposalId });
            var row = rows.FirstOrDefault();
            // A missing row, a null diff or a null user id rejects the publish.
            if (row?.DiffJson == null || row.UserId == null)
            {
                return false;
            }

            if (!string.Equals(row.Status, "sandboxed", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("提案 {Id} 未通过沙箱，拒绝发布", proposalId);
                return false;
            }

            var diff = JsonSerializer.Deserialize<RoutingStrategyDiff>(row.DiffJson);
            // The guard is applied again to the deserialized diff, so a stored diff that fails it
            // is never published.
            if (diff == null || ContainsProtocolBreakingChange(diff))
            {
                return false;
            }

            var basePack = FactoryRoutingStrategyPack.CreateDefault();
            // Fields the diff leaves null fall back to the factory defaults. The version is always
            // the factory version plus one; for example, a default version of 3 gives 4 on every
            // publish, for every user.
            var pack = new RoutingStrategyPack
            {
                Id = "user-" + row.UserId,
                Version = basePack.Version + 1,
                PersonaTone = diff.PersonaTone ?? basePack.PersonaTone,
                PreferenceJson = diff.PreferenceJson ?? basePack.PreferenceJson,
                Rules = diff.Rules ?? basePack.Rules
            };

            // A null id means the save failed; the proposal then keeps its 'sandboxed' status.
            var publishedId = await _strategyRepository.SaveUserPackAsync(row.UserId, pack, cancellationToken);
            if (publishedId == null)
            {
                return false;
            }

            // Mirroring logs its own errors, so a profile failure does not stop publishing.
            await MirrorPersonaToneToProfileAsync(row.UserId, pack.PersonaTone, cancellationToken);

            // If this update throws, the catch returns false even though the user pack is already
            // saved.
            await _pgService.ExecuteNonQueryAsync(DatabaseName, @"
                UPDATE routing_evolution_proposals
                SET status = 'published', published_version_id = @PublishedId
                WHERE id = @Id;",
                new { Id = proposalId, PublishedId = publishedId.Value });

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("发布进化提案失败: {Error}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Marks the user's 'active' strategy rows as 'rolled_back' and returns true only when at least
    /// one row changed. A blank user id, no database or any error returns false.
    /// </summary>
    public async Task<bool> RollbackAsync(string userId, CancellationToken cancellationToken = default)
    {
        if (_pgService == null || string.IsNullOrWhiteSpace(userId))
        {
            return false;
        }

        try
        {
            var affected = await _pgService.ExecuteNonQueryAsync(DatabaseName, @"
                UPDATE user_routing_strategy SET status = 'rolled_back'
                WHERE user_id = @UserId AND status = 'active';",
                new { UserId = userId });
            return affected > 0;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("回滚用户策略失败: {Error}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Appends one failure per bad rule. A rule whose action is not one of the four allowed values
    /// (compared case-sensitively) is reported and skipped. A call_tool rule also needs a non-blank
    /// tool name that _toolRegistry resolves; for example, ToolName "weather" with no registered
    /// tool adds "unknown_tool:weather", keyed by tool name rather than rule id. A diff with null
    /// Rules adds nothing.
    /// </summary>
    private void ValidateRules(RoutingStrategyDiff diff, RoutingEvolutionSandboxReport report)
    {
        if (diff.Rules == null)
        {
            return;
        }

        foreach (var rule in diff.Rules)
        {
            if (string.IsNullOrWhiteSpace(rule.NextAction)
                || rule.NextAction is not ("direct_answer" or "call_tool" or "call_model" or "ask_user"))
            {
                report.Failures.Add("invalid_next_action:" + rule.Id);
                continue;
            }

            if (rule.NextAction == "call_tool")
            {
                if (string.IsNullOrWhiteSpace(rule.ToolName))
                {
                    report.Failures.Add("missing_tool_name:" + rule.Id);
                    continue;
                }

                if (_toolRegistry.GetTool(rule.ToolName) == null)
                {
                    report.Failures.Add("unknown_tool:" + rule.ToolName);
                }
            }
        }
    }

    /// <summary>评估 diff 是否包含被禁止的 Protocol 变更。</summary>
    public static bool IsProtocolBreakingDiff(RoutingStrategyDiff diff) => ContainsProtocolBreakingChange(diff);

    /// <summary>
    /// Returns true if any rule's action is invalid_action or override_protocol. The same holds for
    /// a rule whose intent id contains "protocol" in any case with an action other than
    /// direct_answer: "protocol_help" passes with direct_answer but breaks with call_model.
    /// Finally, the tone, the preference JSON, and every rule's pattern, intent id and answer
    /// templates are scanned for forbidden tokens.
    /// </summary>
    private static bool ContainsProtocolBreakingChange(RoutingStrategyDiff diff)
    {
        if (diff.Rules != null)
        {
            if (diff.Rules.Any(r =>
                    r.NextAction is "invalid_action" or "override_protocol"
                    || (r.IntentId?.Contains("protocol", StringComparison.OrdinalIgnoreCase) == true
                        && r.NextAction != "direct_answer")))
            {
                return true;
            }
        }

        if (ContainsForbiddenProtocolToken(diff.PersonaTone)
            || ContainsForbiddenProtocolToken(diff.PreferenceJson))
        {
            return true;
        }

        if (diff.Rules != null)
        {
            foreach (var r in diff.Rules)
            {
                if (ContainsForbiddenProtocolToken(r.Pattern)
                    || ContainsForbiddenProtocolToken(r.IntentId)
                    || ContainsForbiddenProtocolToken(r.DirectAnswerTemplateZh)
                    || ContainsForbiddenProtocolToken(r.DirectAnswerTemplateEn))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// This is a case-insensitive substring test. The last token includes its quotes, so a bare
    /// next_action in a pattern passes, while a JSON key "next_action" in PreferenceJson is caught.
    /// </summary>
    private static bool ContainsForbiddenProtocolToken(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var lower = text.ToLowerInvariant();
        return lower.Contains("next_action_schema")
               || lower.Contains("hard_contract")
               || lower.Contains("output_format")
               || lower.Contains("protocol_override")
               || lower.Contains("\"next_action\"");
    }

    /// <summary>
    /// Proposals and signals share one weekly budget. With MaxProposalsPerWeek = 5, a user with 3
    /// signals and 2 proposals this week reaches 5, and the call throws.
    /// </summary>
    private async Task EnsureProposalQuotaAsync(string userId, CancellationToken cancellationToken)
    {
        var count = await CountWeeklyProposalsAndSignalsAsync(userId, cancellationToken);
        if (count >= _options.MaxProposalsPerWeek)
        {
            throw new InvalidOperationException(
                $"Weekly evolution proposal quota exceeded ({_options.MaxProposalsPerWeek} per user).");
        }
    }

    /// <summary>
    /// Returns 0 when there is no database, the user id is blank, the database is unavailable or
    /// the query fails, so the quota is not enforced in those cases.
    /// </summary>
    private async Task<int> CountWeeklyProposalsAndSignalsAsync(string userId, CancellationToken cancellationToken)
    {
        if (_pgService == null || string.IsNullOrWhiteSpace(userId))
        {
            return 0;
        }

        try
        {
            var available = await _pgService.IsDatabaseAvailableAsync(DatabaseName);
            if (!available)
            {
                return 0;
            }

            // date_trunc('week', NOW()) is the start of the current ISO week (Monday 00:00) in the
            // server's time zone; the two per-table counts are added together.
            return await _pgService.ExecuteScalarAsync<int>(DatabaseName, @"
                SELECT
                    (SELECT COUNT(*) FROM routing_evolution_proposals
                     WHERE user_id = @UserId AND created_at >= date_trunc('week', NOW()))
                  + (SELECT COUNT(*) FROM routing_evolution_signals
                     WHERE user_id = @UserId AND created_at >= date_trunc('week', NOW()));",
                new { UserId = userId });
        }
        catch (Exception ex)
        {
            _logger.LogWarning("统计进化配额失败，视为 0: {Error}", ex.Message);
            return 0;
        }
    }

    /// <summary>
    /// Asks an installed local model for a persona tone and returns null on any failure, so the
    /// caller falls back to warm_concise. Any quoted value without protocol tokens is accepted,
    /// even one outside the tones listed in the prompt.
    /// </summary>
    private async Task<string?> TryGeneratePersonaToneWithLlmAsync(CancellationToken cancellationToken)
    {
        if (_ollamaManager == null)
        {
            return null;
        }

        try
        {
            // The built-in prompt is used when there is no prompt pack or it returns null for this
            // side task.
            var prompt = _promptPack?.FormatSideTask("evolution_tone")
                ?? "Output ONLY JSON: {\"persona_tone\":\"warm_concise\"}. Allowed persona_tone values: warm_concise, helpful_concise, formal, friendly. Do NOT include protocol, next_action, or schema fields.";
            var villager = await OllamaModelResolver.TryResolveInstalledAsync(
                _userPreferencesService, _modelConfigurationService, _logger, default);
            if (string.IsNullOrWhiteSpace(villager))
            {
                _logger.LogWarning("LLM 进化提案：无已安装模型，回退模板");
                return null;
            }

            // A low temperature of 0.1 keeps the reply close to the requested JSON; a null reply
            // is matched as an empty string and fails.
            var raw = await _ollamaManager.GenerateSimpleTextAsync(villager, prompt, temperature: 0.1f, purpose: "evolution_proposal");
            var match = PersonaToneJsonPattern.Match(raw ?? string.Empty);
            if (!match.Success)
            {
                _logger.LogWarning("LLM 进化提案未返回有效 persona_tone，回退模板");
                return null;
            }

            // The tone passes through the same token check as the diff fields, so a tone that
            // would fail the protocol guard is dropped here.
            var tone = match.Groups["tone"].Value.Trim();
            if (ContainsForbiddenProtocolToken(tone))
            {
                _logger.LogWarning("LLM 进化提案 persona_tone 含禁止字段，回退模板");
                return null;
            }

            return tone;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("LLM 进化提案生成失败，回退模板: {Error}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Writes the published tone into the user's global style.reply layer, keeping that layer's
    /// existing detail_level. The write happens only when a repository exists, both values are
    /// non-blank and the publish gate, if configured, allows it. Errors are logged, not thrown.
    /// </summary>
    private async Task MirrorPersonaToneToProfileAsync(string userId, string personaTone, CancellationToken cancellationToken)
    {
        if (_profileRepository == null || string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(personaTone))
        {
            return;
        }

        try
        {
            // The same fixed confidence is offered to the gate and stored on the layer.
            var confidence = 0.9;
            if (_profilePublishGate != null)
            {
                var allowed = await _profilePublishGate.CanAutoPublishAsync("style.reply", confidence, cancellationToken);
                if (!allowed)
                {
                    _logger.LogInformation("风格镜像跳过（PublishGate 拒绝）: {UserId}", userId);
                    return;
                }
            }

            // Seeds the user's profile first so the layer lookup below has something to read.
            await _profileRepository.EnsureUserSeedAsync(userId, cancellationToken);
            var layers = await _profileRepository.GetActiveLayersAsync(userId, "global", cancellationToken);
            // Stays "medium" when there is no existing layer, its JSON cannot be parsed, or
            // detail_level is blank.
            var existingDetail = "medium";
            var existing = layers.FirstOrDefault(l => l.LayerKey == "style.reply");
            if (existing != null)
            {
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(existing.ContentJson);
                    // GetString throws when detail_level is not a JSON string, and the catch below
                    // then keeps the default.
                    if (doc.RootElement.TryGetProperty("detail_level", out var d) && !string.IsNullOrWhiteSpace(d.GetString()))
                    {
                        existingDetail = d.GetString()!;
                    }
                }
                catch
                {
                    // 保持默认 detail_level
                }
            }

            // The upsert replaces the stored tone while carrying detail_level over; for example,
            // it writes {"tone":"formal","detail_level":"high"}.
            await _profileRepository.UpsertLayerAsync(new AgentProfileLayer
            {
                UserId = userId,
                LayerKey = "style.reply",
                ContentJson = JsonSerializer.Serialize(new { tone = personaTone.Trim(), detail_level = existingDetail }),
                Source = "strategy_evolution",
                Confidence = confidence,
                Scope = "global"
            }, cancellationToken);

            _logger.LogInformation("已镜像 PersonaTone → style.reply: user={UserId} tone={Tone}", userId, personaTone);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("镜像 PersonaTone 到画像失败: {Error}", ex.Message);
        }
    }

    /// <summary>
    /// Row shape for proposal reads. RunSandboxAsync selects only diff_json, so UserId and Status
    /// stay null there.
    /// </summary>
    private sealed class ProposalRow
    {
        public string? UserId { get; set; }
        public string? DiffJson { get; set; }
        public string? Status { get; set; }
    }
}
