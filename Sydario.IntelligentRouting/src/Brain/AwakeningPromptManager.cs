/*
 * Builds the routing system prompt for one thinking round out of the current ThinkingContext.
 * BuildAwakeningPromptAsync resolves locale, persona and scenario, and writes these back onto the
 * context. It then assembles hint, history, task, decision-rule, fact-lock, evidence and tool
 * sections and hands them all to the prompt composer in a single request. The helper methods are
 * read-only renderers, and most of them check HasIntermediateSignals to tell a first round from a
 * follow-up. Any exception falls back to the bare English contract protocol, so callers always
 * receive a string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WslContainerd.Logging.Abstractions;
using Sydario.IntelligentRouting.Capability;
using Sydario.IntelligentRouting.Goals;
using Sydario.IntelligentRouting.Knowledge;
using Sydario.IntelligentRouting.Policy;
using Sydario.IntelligentRouting.SystemClock;
using Sydario.IntelligentRouting.Prompt;
using Sydario.IntelligentRouting.Prompt.Pack;
using Sydario.IntelligentRouting.Prompt.Product;
using Sydario.IntelligentRouting.Prompt.Recipe;
using Sydario.IntelligentRouting.Profile;
using Sydario.IntelligentRouting.Tools;
using Sydario.IntelligentRouting.Context;
using Sydario.IntelligentRouting.Orchestration;

namespace Sydario.IntelligentRouting.Brain
{
    /// <summary>
    /// Awakening Prompt 管理器
    /// </summary>
    public class AwakeningPromptManager
    {
        /// <summary>
        /// Required dependency; the constructor throws if it is null, and it is used for debug,
        /// information and error logging throughout prompt building.
        /// </summary>
        private readonly IWslContainerdLogger _logger;
        /// <summary>
        /// Source of the tool catalogue rendered by BuildAvailableToolsSection; required, so the
        /// tools section can always be produced.
        /// </summary>
        private readonly IToolRegistry _toolRegistry;
        private readonly IRoutingStrategyProvider? _strategyProvider;
        private readonly ISystemClock? _systemClock;
        /// <summary>
        /// Never null after construction: a default PromptLocaleProvider replaces a missing
        /// argument, and every section compares its result against "zh".
        /// </summary>
        private readonly IPromptLocaleProvider _localeProvider;
        private readonly ICompliancePromptOverlay? _complianceOverlay;
        private readonly IPromptComposer _promptComposer;
        private readonly IPersonaContextBuilder _personaBuilder;
        /// <summary>
        /// Optional; without it the continuity header is only what the caller already placed on the
        /// context.
        /// </summary>
        private readonly IContinuityHeaderBuilder? _continuityBuilder;
        private readonly IRoutingSessionStateStore? _sessionStore;
        /// <summary>
        /// Never null after construction; it supplies the contract protocol, the decision-rule
        /// texts and the product catalogue, and it also backs the default composer.
        /// </summary>
        private readonly IPromptPackService _promptPack;
        private readonly IPromptScenarioResolver? _scenarioResolver;
        private readonly IPromptRecipeRegistry? _recipeRegistry;
        /// <summary>
        /// Optional rolling digest source; a non-blank digest for the user/session switches history
        /// rendering into the tighter digest mode.
        /// </summary>
        private readonly Sydario.IntelligentRouting.Context.ISessionRollingDigestStore? _digestStore;

        // 最近会话消息/Turns 轮数上限（无 digest 时的滑动窗口阈值；不是硬性裁剪条数）
        private const int MaxHistoryTurnsInPrompt = 3;
        /// <summary>
        /// Message cap in full mode: with 25 usable messages, only the last 20 are rendered, and
        /// the header reads "last 20 of 25".
        /// </summary>
        private const int MaxHistoryMessagesInPrompt = 20;
        /// <summary>
        /// Message cap when a rolling digest is present, because the digest already covers older
        /// context.
        /// </summary>
        private const int MaxHistoryMessagesInDigestMode = 6;
        /// <summary>
        /// Per-entry character cap for history in full mode, and also the cap for the previous
        /// model output in the evidence section.
        /// </summary>
        private const int MaxHistoryCharsFull = 200;
        /// <summary>
        /// Per-entry character cap for history in digest mode; it is also the default cap for
        /// tool-result summaries that are not in the long-summary list.
        /// </summary>
        private const int MaxHistoryCharsDigest = 120;

        /// <summary>
        /// 构造函数（完全解耦，所有依赖通过参数注入）
        /// </summary>
        public AwakeningPromptManager(
            IWslContainerdLogger logger,
            IToolRegistry toolRegistry,
            IRoutingStrategyProvider? strategyProvider = null,
            ISystemClock? systemClock = null,
            IPromptLocaleProvider? localeProvider = null,
            ICompliancePromptOverlay? complianceOverlay = null,
            IPromptComposer? promptComposer = null,
            IPersonaContextBuilder? personaBuilder = null,
            IContinuityHeaderBuilder? continuityBuilder = null,
            IRoutingSessionStateStore? sessionStore = null,
            IPromptPackService? promptPack = null,
            IPromptScenarioResolver? scenarioResolver = null,
            IPromptRecipeRegistry? recipeRegistry = null,
            Sydario.IntelligentRouting.Context.ISessionRollingDigestStore? digestStore = null)
        {
            // Logger and tool registry are the only mandatory dependencies; every other argument
            // may be null.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _toolRegistry = toolRegistry ?? throw new ArgumentNullException(nameof(toolRegistry));
            _strategyProvider = strategyProvider;
            _systemClock = systemClock;
            _localeProvider = localeProvider ?? new PromptLocaleProvider();
            _complianceOverlay = complianceOverlay;
            // The prompt pack is created before the composer because the default PromptComposer
            // receives this same instance, so both share one pack.
            _promptPack = promptPack ?? new PromptPackService(logger, null);
            _promptComposer = promptComposer ?? new PromptComposer(logger, null, _promptPack);
            // The default persona builder gets the optional strategy provider passed through
            // unchanged, even when it is null.
            _personaBuilder = personaBuilder ?? new PersonaContextBuilder(logger, null, null, strategyProvider);
            _continuityBuilder = continuityBuilder;
            _sessionStore = sessionStore;
            _scenarioResolver = scenarioResolver;
            _recipeRegistry = recipeRegistry;
            _digestStore = digestStore;
        }

        /// <summary>
        /// 构建唤起 Prompt（同步包装）
        /// </summary>
        public string BuildAwakeningPrompt(ThinkingContext context, int round)
        {
            // Blocks the calling thread on the async builder; no cancellation token can be passed
            // through this wrapper.
            return BuildAwakeningPromptAsync(context, round).GetAwaiter().GetResult();
        }

        /// <summary>构建唤起 Prompt（推荐异步入口）。</summary>
        public async Task<string> BuildAwakeningPromptAsync(ThinkingContext context, int round, CancellationToken ct = default)
        {
            // Everything below runs inside one try, so a failure in any section discards the whole
            // prompt and the catch fallback is returned instead.
            try
            {
                // PromptLocaleProvider SSOT.
                var locale = _localeProvider.ResolveLocale(context);

                // A persona already on the context is reused; otherwise one is built for the user
                // id and stored back, so later rounds skip the build.
                var persona = context.Persona ?? await _personaBuilder.BuildAsync(context.UserInput?.UserId, ct);
                context.Persona = persona;

                // Apply recipe resolution.
                var routeResolution = _scenarioResolver?.Resolve(context, null)
                                      ?? ("chat.route_l1", TurnContextAspects.None);
                var baseScenarioId = routeResolution.Item1;
                var aspects = routeResolution.Item2;
                // Base scenario and aspects are written to the context so that
                // AppendAspectDecisionRules and later stages can read them.
                context.PromptBaseScenario = baseScenarioId;
                context.PromptAspects = aspects;
                var promptRecipe = _recipeRegistry?.Resolve(baseScenarioId, aspects);
                // A missing registry or an unmatched recipe leaves the recipe profile null on the
                // context.
                context.PromptRecipeProfile = promptRecipe?.Profile;
                _logger.LogDebug(
                    "prompt_scenario base={BaseId} aspects={Aspects} recipe={RecipeId}",
                    baseScenarioId,
                    aspects,
                    baseScenarioId);

                // The continuity header is built at most once per context: later rounds see a
                // non-blank header and skip the builder.
                if (string.IsNullOrWhiteSpace(context.ContinuityHeader) && _continuityBuilder != null)
                {
                    var uid = context.UserInput?.UserId;
                    // Without a user id no continuity header is requested, even if a builder is
                    // available.
                    if (!string.IsNullOrWhiteSpace(uid))
                    {
                        context.ContinuityHeader = await _continuityBuilder.BuildIfNeededAsync(
                            uid!,
                            context.UserInput?.SessionId,
                            persona,
                            locale,
                            ct);
                    }
                }

                // The session store is touched every round; a missing user id is passed as an
                // empty string rather than skipped.
                _sessionStore?.Touch(context.UserInput?.UserId ?? string.Empty, context.UserInput?.SessionId, context.UserInput?.Content);

                // 构建思考上下文部分
                string? hintsSection = null;
                var hintsBuilder = new StringBuilder();

                // Knowledge routing is optional; when it is absent or renders blank, no knowledge
                // block is added.
                var knowledgeHint = context.KnowledgeRouting?.FormatPromptSection(locale, 12);
                if (!string.IsNullOrWhiteSpace(knowledgeHint))
                {
                    hintsBuilder.AppendLine(knowledgeHint.TrimEnd());
                    hintsBuilder.AppendLine();
                }

                // The goal tracker is initialised, synced with the current tool results and only
                // then formatted, so the rendered goals follow this round's results;
                // PreferredToolNames later reads the same state.
                MultiGoalTracker.EnsureInitialized(context);
                MultiGoalTracker.SyncFromToolResults(context);
                var multiGoalSection = MultiGoalTracker.FormatPromptSection(context, locale);
                if (!string.IsNullOrWhiteSpace(multiGoalSection))
                {
                    hintsBuilder.AppendLine(multiGoalSection.TrimEnd());
                    hintsBuilder.AppendLine();
                }

                // Only the five most recent policy hints are listed. Unlike the other hint blocks,
                // no blank line follows them.
                if (context.PolicyHints != null && context.PolicyHints.Count > 0)
                {
                    hintsBuilder.AppendLine(locale == "zh" ? "## 策略提示（非强制）" : "## Policy Hints (non-binding)");
                    foreach (var hint in context.PolicyHints.TakeLast(5))
                        hintsBuilder.AppendLine($"- {hint}");
                }

                // 产品能力模板（按意图加载，非每轮全量）
                if (aspects.HasFlag(TurnContextAspects.ProductCapabilityIntro))
                {
                    var capabilityText = context.UserInput?.Content ?? string.Empty;
                    // Intent is checked in a fixed order: a configure question wins first, then
                    // both the who-are-you and the capability-overview checks map to "overview",
                    // and anything else becomes "knowledge_base".
                    var intent = ProductCapabilityIntentDetector.IsHowToConfigure(capabilityText)
                        ? "configure"
                        : ProductCapabilityIntentDetector.IsWhoAreYouProduct(capabilityText)
                            ? "overview"
                            : ProductCapabilityIntentDetector.IsCapabilityOverview(capabilityText)
                                ? "overview"
                                : "knowledge_base";
                    var catalogSection = ProductCapabilityCatalog.FormatPromptSection(_promptPack, locale, intent);
                    if (!string.IsNullOrWhiteSpace(catalogSection))
                    {
                        hintsBuilder.AppendLine(catalogSection.TrimEnd());
                        hintsBuilder.AppendLine();
                    }
                }

                // An empty builder leaves hintsSection null, so the composer receives no
                // policy-hint section at all rather than an empty string.
                if (hintsBuilder.Length > 0)
                    hintsSection = hintsBuilder.ToString();

                // 构建历史摘要部分（digest + 压缩窗口）
                string? historySection = null;
                var userIdForDigest = context.UserInput?.UserId ?? string.Empty;
                // With no digest store, the result is null, which forces full mode; an empty user
                // id is still passed on to the store.
                var digestText = _digestStore?.TryGet(userIdForDigest, context.UserInput?.SessionId);
                var useDigestMode = !string.IsNullOrWhiteSpace(digestText);
                // The chosen mode is recorded on the context as "digest" or "full" for later
                // stages and the log.
                context.HistoryMode = useDigestMode ? "digest" : "full";
                _logger.LogInformation("history_mode={HistoryMode}", context.HistoryMode);

                if (useDigestMode)
                {
                    var digestBuilder = new StringBuilder();
                    digestBuilder.AppendLine(locale == "zh" ? "## 会话滚动摘要" : "## Session Rolling Digest");
                    // The null-forgiving operator holds here because useDigestMode is only true
                    // for a non-blank digest.
                    digestBuilder.AppendLine(digestText!.Trim());
                    historySection = digestBuilder.ToString();
                }

                // Prefer raw messages; resolver already surfaces WorkingSummary in History slot.
                if (context.RecentMessages != null && context.RecentMessages.Count > 0)
                {
                    var historyBuilder = new StringBuilder(historySection ?? string.Empty);
                    if (historyBuilder.Length > 0)
                        historyBuilder.AppendLine();
                    historyBuilder.AppendLine(locale == "zh" ? "## 对话历史" : "## Conversation History");
                    // Placeholder and progress entries are removed before counting, so the "of N"
                    // total excludes them.
                    var messages = context.RecentMessages
                        .Where(m => !IsNonFinalHistoryMessage(m))
                        .ToList();
                    var maxMessagesDigest = useDigestMode ? MaxHistoryMessagesInDigestMode : MaxHistoryMessagesInPrompt;
                    var charLimit = useDigestMode ? MaxHistoryCharsDigest : MaxHistoryCharsFull;
                    // Example in digest mode with 9 usable messages: take is min(6, 9) = 6, the
                    // last 6 are shown, and each is cut to 120 characters.
                    var take = Math.Min(maxMessagesDigest, messages.Count);
                    var historyMessages = messages.TakeLast(take).ToList();
                    historyBuilder.AppendLine(locale == "zh"
                        ? $"📚 最近 {historyMessages.Count} / {messages.Count} 条消息："
                        : $"📚 Showing last {historyMessages.Count} of {messages.Count} messages:");
                    historyBuilder.AppendLine();
                    foreach (var msg in historyMessages)
                    {
                        var role = msg.Role switch
                        {
                            ConversationMessageRole.User => "User",
                            ConversationMessageRole.Assistant => "Assistant",
                            ConversationMessageRole.Tool => "Tool",
                            _ => "Other"
                        };
                        var zh = role;
                        // A non-empty id is rendered in N format (32 hex digits, no hyphens),
                        // matching the tags used in the referenced-messages block.
                        var idTag = msg.Id != Guid.Empty ? $"[{msg.Id:N}] " : string.Empty;
                        historyBuilder.AppendLine($"**{zh}:** {idTag}{TruncateForPrompt(msg.Content ?? string.Empty, charLimit)}");
                    }
                    historySection = historyBuilder.ToString();
                }
                else if (context.ConversationTurns != null && context.ConversationTurns.Count > 0)
                {
                    var historyBuilder = new StringBuilder(historySection ?? string.Empty);
                    if (historyBuilder.Length > 0)
                        historyBuilder.AppendLine();
                    historyBuilder.AppendLine(locale == "zh" ? "## 对话历史" : "## Conversation History");
                    // The turn window is 2 in digest mode and 3 otherwise; each turn contributes
                    // both the user and the assistant text under the same character cap.
                    var maxHistoryTurns = useDigestMode ? 2 : MaxHistoryTurnsInPrompt;
                    var charLimit = useDigestMode ? MaxHistoryCharsDigest : MaxHistoryCharsFull;
                    var historyTurns = context.ConversationTurns.TakeLast(maxHistoryTurns).ToList();
                    historyBuilder.AppendLine(locale == "zh"
                        ? $"📚 最近 {historyTurns.Count} / {context.ConversationTurns.Count} 轮："
                        : $"📚 Showing last {historyTurns.Count} of {context.ConversationTurns.Count} turns:");
                    historyBuilder.AppendLine();
                    foreach (var turn in historyTurns)
                    {
                        historyBuilder.AppendLine($"**User:** {TruncateForPrompt(turn.UserInput ?? string.Empty, charLimit)}");
                        historyBuilder.AppendLine($"**Assistant:** {TruncateForPrompt(turn.AssistantResponse ?? string.Empty, charLimit)}");
                        historyBuilder.AppendLine();
                    }
                    historySection = historyBuilder.ToString();
                }

                // Render mailbox-delivered user supplements into prompt.
                if (context.PendingUserSupplements != null && context.PendingUserSupplements.Count > 0)
                {
                    var supBuilder = new StringBuilder();
                    supBuilder.AppendLine("## 用户补充");
                    foreach (var sup in context.PendingUserSupplements)
                    {
                        if (!string.IsNullOrWhiteSpace(sup.Content))
                            supBuilder.AppendLine($"- {TruncateForPrompt(sup.Content, 300)}");
                    }
                    historySection = (historySection ?? string.Empty) + supBuilder.ToString();
                }

                // Referenced message bubbles are the primary object for short ops — anchor before generic history.
                if (context.ReferencedMessageIds != null
                    && context.ReferencedMessageIds.Count > 0
                    && context.RecentMessages is { Count: > 0 })
                {
                    var idSet = context.ReferencedMessageIds.ToHashSet();
                    var referenced = context.RecentMessages.Where(m => idSet.Contains(m.Id)).ToList();
                    if (referenced.Count > 0)
                    {
                        var refBuilder = new StringBuilder();
                        refBuilder.AppendLine(locale == "zh" ? "## 关联消息（本轮主焦点）" : "## Referenced Messages (primary focus)");
                        refBuilder.AppendLine(locale == "zh"
                            ? "用户勾选了下列气泡。若当前输入是翻译/总结/改写等短指令，必须直接处理下列正文，不要补答历史里的其他目标。"
                            : "User cited the bubbles below. If the current input is a short op (translate/summarize/rewrite), act on this text only — do not resume other historical goals.");
                        foreach (var msg in referenced)
                        {
                            var role = msg.Role switch
                            {
                                ConversationMessageRole.User => "User",
                                ConversationMessageRole.Assistant => "Assistant",
                                ConversationMessageRole.Tool => "Tool",
                                _ => "Other",
                            };
                            // Referenced bubbles keep up to 1200 characters, far more than
                            // ordinary history, because they are the object of the current
                            // instruction.
                            refBuilder.AppendLine($"- [{msg.Id:N}] **{role}:** {TruncateForPrompt(msg.Content ?? string.Empty, 1200)}");
                        }

                        // The referenced block is appended at the end of the history section,
                        // after the conversation history and the supplements.
                        historySection = (historySection ?? string.Empty) + refBuilder.ToString();
                    }
                }

                // 构建任务部分
                var taskBuilder = new StringBuilder();
                taskBuilder.AppendLine(locale == "zh" ? "## 当前用户输入" : "## Current User Input");
                var userText = context.UserInput?.Content ?? string.Empty;
                // A missing user input or timestamp falls back to the current UTC time.
                var userTs = context.UserInput?.Timestamp ?? DateTime.UtcNow;
                taskBuilder.AppendLine($"{(locale == "zh" ? "内容" : "Content")}: {userText}");
                taskBuilder.AppendLine($"{(locale == "zh" ? "时间" : "Time")}: {FormatLocalUserTime(userTs)}");

                // 构建决策规则部分
                var rulesSection = BuildDecisionRulesSection(context, locale);
                var factLockSection = FactLockComposer.BuildPromptLockSection(context, locale);
                var evidenceSection = BuildContextFeedbackSection(context, locale);

                // First round means no memory, no tool results and no model output; it selects the
                // compact tool list and the first-round decision rules.
                var isFirstRound = !HasIntermediateSignals(context);
                var preferredTools = MultiGoalTracker.PreferredToolNames(context);
                // Layer separation — purposes stay singular; shared prefix is protocol/compliance/persona only.
                var systemPrompt = _promptComposer.Compose(new PromptComposeRequest
                {
                    Mode = PromptComposeMode.Routing,
                    Locale = locale,
                    Persona = persona,
                    ContinuityHeader = context.ContinuityHeader,
                    ComplianceOverlay = _complianceOverlay?.GetOverlayPrefix(null),
                    ProtocolOrRole = _promptPack.GetContractProtocol(locale),
                    DecisionRules = rulesSection,
                    FactLock = factLockSection,
                    Evidence = evidenceSection,
                    ToolsSection = BuildAvailableToolsSection(isFirstRound, locale, preferredTools),
                    PolicyHints = hintsSection,
                    History = historySection,
                    Task = taskBuilder.ToString()
                });

                _logger.LogDebug("Awakening prompt built, length={Length}, locale={Locale}",
                    systemPrompt.Length, locale);

                return systemPrompt;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to build awakening prompt");
                // The fallback is always the English contract protocol, whatever the resolved
                // locale. Exceptions from cancellation are caught here as well, so they also yield
                // this fallback.
                return _promptPack.GetContractProtocol("en");
            }
        }

        /// <summary>
        /// Returns true if any of three signals is present: memory fragments, tool results, or a
        /// non-empty model output. Null collections compare as false.
        /// </summary>
        private static bool HasIntermediateSignals(ThinkingContext context)
        {
            // Only deliver decision-rules (incl. ask_user) when there is real intermediate signal:
            // memory fragments, tool results, or a previous model output. Conversation history alone
            // does not count, otherwise multi-turn chitchat is incorrectly locked
            // into an ask_user-only loop.
            return (context.MemoryFragments?.Count > 0)
                || (context.ToolResults?.Count > 0)
                || !string.IsNullOrEmpty(context.ModelOutput);
        }

        /// <summary>
        /// Converts the input timestamp to the clock's local zone, or to the machine zone when no
        /// clock is injected. It returns the local time, the zone id and a signed UTC offset.
        /// </summary>
        private string FormatLocalUserTime(DateTime timestamp)
        {
            DateTimeOffset localDateTime;
            string zoneName;
            if (_systemClock != null)
            {
                // An Unspecified kind is treated as already UTC rather than as local time, so such
                // a timestamp is never shifted before conversion.
                var utc = timestamp.Kind switch
                {
                    DateTimeKind.Utc => timestamp,
                    DateTimeKind.Local => timestamp.ToUniversalTime(),
                    _ => DateTime.SpecifyKind(timestamp, DateTimeKind.Utc)
                };
                localDateTime = TimeZoneInfo.ConvertTime(new DateTimeOffset(utc, TimeSpan.Zero), _systemClock.LocalTimeZone);
                zoneName = _systemClock.LocalTimeZone.Id;
            }
            else
            {
                var utc = timestamp.Kind == DateTimeKind.Local
                    ? timestamp.ToUniversalTime()
                    : DateTime.SpecifyKind(timestamp, DateTimeKind.Utc);
                localDateTime = TimeZoneInfo.ConvertTime(new DateTimeOffset(utc, TimeSpan.Zero), TimeZoneInfo.Local);
                zoneName = TimeZoneInfo.Local.Id;
            }

            var ts = localDateTime.Offset;
            // The hours and minutes of a negative offset are both negative, so they are made
            // absolute after the sign: a −03:30 offset renders as "UTC-03:30", and +08:00 as
            // "UTC+08:00".
            var utcSuffix = ts >= TimeSpan.Zero
                ? $"+{ts.Hours:00}:{ts.Minutes:00}"
                : $"-{Math.Abs(ts.Hours):00}:{Math.Abs(ts.Minutes):00}";
            return $"{localDateTime:yyyy-MM-dd HH:mm:ss} (local {zoneName}, UTC{utcSuffix})";
        }

        /// <summary>
        /// 构建决策规则部分
        /// </summary>
        private string BuildDecisionRulesSection(ThinkingContext context, string locale)
        {
            // Ask-user speech rules lead the section in every round, whenever the prompt pack
            // returns non-blank text for them.
            var rulesBuilder = new StringBuilder();
            rulesBuilder.AppendLine(locale == "zh" ? "## 决策要点" : "## Decision Rules");
            rulesBuilder.AppendLine();

            var askUserSpeechRules = _promptPack.GetAskUserSpeechRules(locale);
            if (!string.IsNullOrWhiteSpace(askUserSpeechRules))
            {
                rulesBuilder.AppendLine(askUserSpeechRules);
                rulesBuilder.AppendLine();
            }

            // First-round path returns early. It gets the first-round rules, the mixed realtime
            // rules and the aspect rules, but none of the follow-up rules below.
            if (!HasIntermediateSignals(context))
            {
                rulesBuilder.AppendLine(_promptPack.GetDecisionRulesFirstRound(locale));
                AppendExternalRealtimeMixedRules(rulesBuilder, context, locale);
                AppendAspectDecisionRules(rulesBuilder, context, locale);
                return rulesBuilder.ToString();
            }

            // The after-tools rules are only added when results exist; a follow-up round driven
            // only by memory or model output skips them.
            if (context.ToolResults?.Count > 0)
            {
                rulesBuilder.AppendLine(_promptPack.GetDecisionRulesAfterTools(locale));
            }

            if (context.ExternalRealtimeUnavailable)
            {
                if (locale == "zh")
                {
                    rulesBuilder.AppendLine("- " + HonestRefuseComposer.ExternalRealtimePartialNote("zh"));
                    rulesBuilder.AppendLine("- 同句若还问了星期/日期/时间：先答可答部分（用工具锁定值），再说明天气等不可查；合成一条 direct_answer，禁止只回拒答模板。");
                }
                else
                {
                    rulesBuilder.AppendLine("- " + HonestRefuseComposer.ExternalRealtimePartialNote("en"));
                    rulesBuilder.AppendLine("- If the same turn also asks weekday/date/time: answer those with locked tool facts, then note weather etc. are unavailable — one direct_answer, not a refuse-only template.");
                }
            }

            if (context.MemoryFragments?.Count > 0)
            {
                rulesBuilder.AppendLine(locale == "zh"
                    ? "已检索记忆 → 不要再次 memory_retrieval。"
                    : "Memory already retrieved → do not call memory_retrieval again.");
            }

            // Any() on a null list yields null, so the comparison with true is needed to turn that
            // into false. Only a successful knowledge_retrieval result triggers this rule.
            if (context.ToolResults?.Any(r => string.Equals(r.ToolName, "knowledge_retrieval", StringComparison.OrdinalIgnoreCase) && r.Success) == true)
            {
                rulesBuilder.AppendLine(locale == "zh"
                    ? "已检索知识库 → 必须基于片段回答；不要再次 knowledge_retrieval；禁止编造未出现的经历/公司名。"
                    : "Knowledge retrieved → answer from snippets only; do not re-call knowledge_retrieval; never invent facts.");
            }

            AppendAspectDecisionRules(rulesBuilder, context, locale);

            return rulesBuilder.ToString();
        }

        /// <summary>Adds decision rules for the turn's context aspects (attachments, message references, user supplements).</summary>
        private static void AppendAspectDecisionRules(StringBuilder rulesBuilder, ThinkingContext context, string locale)
        {
            // Each flag below is checked on its own, so a turn with attachments, references and a
            // supplement mailbox gets all three rules, in this fixed order.
            var aspects = context.PromptAspects;
            if (aspects == TurnContextAspects.None)
                return;

            if (aspects.HasFlag(TurnContextAspects.Attachments))
            {
                rulesBuilder.AppendLine(locale == "zh"
                    ? "- 用户附带了引用文件：本轮请求的操作对象优先是附件正文/digest；回答文件相关问题前必须先 call_tool referenced_documents_prepare；短指令（翻译/总结/改写/提炼）只作用于附件内容，禁止拉回未完成的旧多目标或编造未解析正文。"
                    : "- User attached files: the primary object of this turn is the attachment body/digest; call_tool referenced_documents_prepare before answering about files; short ops (translate/summarize/rewrite) apply only to attachments — do not resume unfinished prior multi-goals or invent unparsed text.");
            }

            if (aspects.HasFlag(TurnContextAspects.MessageRefs))
            {
                rulesBuilder.AppendLine(locale == "zh"
                    ? "- 用户显式引用了历史消息：操作对象是「## 关联消息」气泡全文。短指令（翻译/总结/解释/改写）必须 next_action=call_model，prompt_guide 只写一句短任务（如「将关联消息译成中文」），禁止把引用正文粘进 prompt_guide 或 call_tool/ollama_inference 的 params；正文由系统在 Answer 阶段注入。禁止 ask_user/direct_answer 再向用户索要已引用内容；禁止补答未引用旧目标。"
                    : "- User referenced messages: act on ## Referenced Messages. Short ops (translate/summarize/explain/rewrite) MUST use next_action=call_model with a SHORT prompt_guide only (e.g. \"translate the referenced message into Chinese\"); NEVER paste the cited body into prompt_guide or call_tool/ollama_inference params — the system injects the body at Answer time. Never ask_user/direct_answer for text already cited; do not resume unreferenced goals.");
            }

            if (aspects.HasFlag(TurnContextAspects.BargeInInject))
            {
                rulesBuilder.AppendLine(locale == "zh"
                    ? "- 存在用户补充 mailbox：优先吸收最新补充后再决策与作答。"
                    : "- User supplement mailbox present: prioritize the latest supplement before deciding and answering.");
            }
        }

        /// <summary>Mixed time + external realtime: force datetime tool before mandatory partial-refuse text.</summary>
        private static void AppendExternalRealtimeMixedRules(StringBuilder rulesBuilder, ThinkingContext context, string locale)
        {
            // Only used on the first-round path; the same partial-refusal note for later rounds is
            // written inline in BuildDecisionRulesSection.
            if (!context.ExternalRealtimeUnavailable)
                return;

            // Any locale other than "zh" receives the English wording.
            if (locale == "zh")
            {
                rulesBuilder.AppendLine("- " + HonestRefuseComposer.ExternalRealtimePartialNote("zh"));
                rulesBuilder.AppendLine("- 同句含「明天礼拜几」+「天气」时：先 call_tool date_resolve（或 system_datetime），再 direct_answer 合并可答部分与天气不可查说明；禁止整句只拒答。");
                return;
            }

            rulesBuilder.AppendLine("- " + HonestRefuseComposer.ExternalRealtimePartialNote("en"));
            rulesBuilder.AppendLine("- Mixed weekday + weather: call_tool date_resolve/system_datetime first, then one direct_answer covering answerable parts and weather unavailability — never refuse-only.");
        }

        /// <summary>
        /// 构建可用工具列表
        /// </summary>
        private string BuildAvailableToolsSection(bool compact, string locale, HashSet<string>? preferredTools = null)
        {
            // Only available tools are listed. A non-empty preferred set narrows the list further,
            // and if that leaves nothing, the no-tools line is emitted instead.
            var allTools = _toolRegistry.GetAllTools().Where(t => t.IsAvailable).ToList();
            if (preferredTools != null && preferredTools.Count > 0)
                allTools = allTools.Where(t => preferredTools.Contains(t.Name)).ToList();
            var toolsBuilder = new StringBuilder();
            toolsBuilder.AppendLine(locale == "zh" ? "## 可用工具" : "## Available Tools");

            if (allTools.Count == 0)
            {
                toolsBuilder.AppendLine(locale == "zh" ? "无可用工具，请用 direct_answer。" : "No tools; use direct_answer.");
                return toolsBuilder.ToString();
            }

            _logger.LogInformation("Dynamically generated tool list, total {Count} tools", allTools.Count);

            // Tools are grouped by category and rendered under one heading per category key.
            var byCategory = allTools.GroupBy(t => t.Category);
            foreach (var category in byCategory)
            {
                toolsBuilder.AppendLine($"### {category.Key}");
                foreach (var tool in category)
                {
                    // Compact mode, used in the first round, cuts descriptions to 80 characters
                    // and omits parameters; later rounds allow 160 characters and list parameter
                    // names.
                    var desc = compact
                        ? TruncateForPrompt(tool.Description ?? string.Empty, 80)
                        : TruncateForPrompt(tool.Description ?? string.Empty, 160);
                    var displayName = ToolDisplayNames.ForEvidence(tool.Name, locale);
                    toolsBuilder.AppendLine($"- **{displayName} ({tool.Name})**: {desc}");

                    if (!compact && tool.SupportedParameters?.Length > 0)
                    {
                        toolsBuilder.AppendLine($"  - Parameters: {string.Join(", ", tool.SupportedParameters.Select(p => p.Name))}");
                    }
                }
            }

            return toolsBuilder.ToString();
        }

        /// <summary>
        /// 构建上下文反馈部分
        /// </summary>
        private string BuildContextFeedbackSection(ThinkingContext context, string locale)
        {
            // hasEvidence tracks whether any block was written; without it the method returns an
            // empty string, not headings.
            var feedbackBuilder = new StringBuilder();
            var hasEvidence = false;

            if (!string.IsNullOrWhiteSpace(context.WorkingSummary))
            {
                hasEvidence = true;
                feedbackBuilder.AppendLine(locale == "zh" ? "## 工作摘要（工具证据）" : "## Working Summary (tool evidence)");
                feedbackBuilder.AppendLine(TruncateForPrompt(context.WorkingSummary, 1500));
                feedbackBuilder.AppendLine();
            }

            if (context.ToolResults?.Count > 0)
            {
                hasEvidence = true;
                feedbackBuilder.AppendLine(locale == "zh" ? "## 此前工具结果" : "## Previous Tool Execution Results");
                // Only the last three tool results are shown. Successes and failures both appear,
                // marked with a tick or a cross.
                foreach (var result in context.ToolResults.TakeLast(3))
                {
                    feedbackBuilder.AppendLine($"- **Tool:** {ToolDisplayNames.ForEvidence(result.ToolName, locale)}");
                    feedbackBuilder.AppendLine($"  **Status:** {(result.Success ? "✅" : "❌")}");
                    if (!string.IsNullOrEmpty(result.Summary))
                    {
                        // Retrieval, stats and shell_command summaries keep up to 4000 characters
                        // because the answer is built from them; every other summary is cut to
                        // 120.
                        var summaryLimit = string.Equals(result.ToolName, "knowledge_retrieval", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(result.ToolName, "conversation_recall", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(result.ToolName, "memory_retrieval", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(result.ToolName, "memory_stats", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(result.ToolName, "knowledge_stats", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(result.ToolName, "shell_command", StringComparison.OrdinalIgnoreCase)
                            ? 4000
                            : MaxHistoryCharsDigest;
                        feedbackBuilder.AppendLine($"  **Summary:** {TruncateForPrompt(result.Summary, summaryLimit)}");
                    }
                }
            }

            if (context.MemoryFragments?.Count > 0)
            {
                hasEvidence = true;
                feedbackBuilder.AppendLine(locale == "zh" ? "## 已检索记忆" : "## Retrieved Memory");
                // The five highest-scoring fragments are shown, with the score in two decimals;
                // for example, 0.8765 renders as rel=0.88.
                foreach (var fragment in context.MemoryFragments.OrderByDescending(f => f.RelevanceScore).Take(5))
                {
                    feedbackBuilder.AppendLine($"- {TruncateForPrompt(fragment.Content, 160)} (rel={fragment.RelevanceScore:F2})");
                }
            }

            if (!string.IsNullOrEmpty(context.ModelOutput))
            {
                hasEvidence = true;
                feedbackBuilder.AppendLine(locale == "zh" ? "## 先前模型输出" : "## Previous Model Output");
                // The previous model output is capped at the full-history limit of 200 characters.
                feedbackBuilder.AppendLine(TruncateForPrompt(context.ModelOutput, MaxHistoryCharsFull));
            }

            return hasEvidence ? feedbackBuilder.ToString() : string.Empty;
        }

        /// <summary>
        /// Persisted planning placeholders ("正在思考"/"正在思考。"…)
        /// must not masquerade as assistant history or truncation markers.
        /// </summary>
        private static bool IsNonFinalHistoryMessage(ConversationMessageItem msg)
        {
            // Entries whose kind is progress or interrupted, in any case, are excluded from
            // history regardless of their content.
            var kind = msg.Kind ?? string.Empty;
            if (kind.Equals("progress", StringComparison.OrdinalIgnoreCase)
                || kind.Equals("interrupted", StringComparison.OrdinalIgnoreCase))
                return true;

            var text = (msg.Content ?? string.Empty).Trim();
            // Three fixed status texts must match exactly after trimming, while the thinking
            // marker matches anywhere in the text with an ordinal comparison.
            return (text is "正在整理对话上下文…" or "正在分析你的问题…" or "正在根据已有信息整理回复…")
                   || text.Contains("正在思考", StringComparison.Ordinal);
        }

        /// <summary>
        /// 截断文本用于显示
        /// </summary>
        private static string TruncateForPrompt(string text, int maxChars)
        {
            // Text within the limit, or null or empty text, is returned unchanged; longer text
            // keeps exactly maxChars characters plus "...". For example, "abcdef" with a limit of
            // 3 becomes "abc...", so results can be up to three characters over the limit.
            if (string.IsNullOrEmpty(text) || text.Length <= maxChars)
                return text;
            return text[..maxChars] + "...";
        }
    }
}
