/*
 * Runs one user turn as a bounded series of decide-then-act rounds over a shared ThinkingContext,
 * which carries tool results, hints and supplements from round to round. A turn that ends in a
 * question to the user is parked in _pendingAsks under "userId:sessionId". The next ThinkAsync
 * with that key resumes the parked context instead of building a new one. Per-call bookkeeping
 * lives in TurnState: the locale, the resolved router model, the A/B variant, the decision tier
 * and the failure flags. Finish reads this state to label the AgentResponse, pick fallback text
 * and record an A/B sample.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Sydario.IntelligentRouting.AB;
using Sydario.IntelligentRouting.Capability;
using Sydario.IntelligentRouting.Context;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Habit;
using Sydario.IntelligentRouting.Models;
using Sydario.IntelligentRouting.Orchestration;
using Sydario.IntelligentRouting.Policy;
using Sydario.IntelligentRouting.Prompt;
using Sydario.IntelligentRouting.Prompt.Growth;
using Sydario.IntelligentRouting.Prompt.Pack;
using Sydario.IntelligentRouting.Prompt.Reasoning;
using Sydario.IntelligentRouting.Tools;
using Sydario.ModelManagement.Interfaces;
using Sydario.ModelTraining.API;
using Sydario.ModelTraining.Services;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Ollama;

namespace Sydario.IntelligentRouting.Brain;

/// <summary>
/// 路由大脑：一轮对话的「想 → 定 → 做」循环，直到得出回复、需要反问用户或到达轮数上限。
/// 每轮先试 L0 策略（仅首轮）与 Habit 快路径，否则由路由模型按唤起 Prompt 给出 JSON 决策；
/// 决策经守卫纠偏后交 <see cref="ActionExecutor"/> 执行，结果回灌上下文进入下一轮。
/// </summary>
public class RouterBrain
{
    /// <summary>Rounds one ThinkAsync call may take before it answers from what it has.</summary>
    public const int DefaultMaxRounds = 6;

    /// <summary>How long a question put to the user keeps its turn open for the answer.</summary>
    public static readonly TimeSpan PendingAskLifetime = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Source labels attached to decisions. Finish compares the response source against
    /// SourceRouter, so answers decided by the composer, L0 or Habit are credited to that fast
    /// path.
    /// </summary>
    private const string SourceL0 = "policy_l0";
    private const string SourceHabit = "habit_step";
    private const string SourceRouter = "router_brain";
    private const string SourceComposer = "composer_switch";

    private readonly IOllamaInferenceManager _inferenceManager;
    private readonly AwakeningPromptManager _promptManager;
    private readonly RouterDecisionParser _decisionParser;
    private readonly ActionExecutor _actionExecutor;
    private readonly IToolRegistry _toolRegistry;
    private readonly IUserPreferencesService _userPreferences;
    private readonly IModelConfigurationService _modelConfiguration;
    private readonly IWslContainerdLogger _logger;
    private readonly IModelInferenceService? _inferenceService;
    private readonly IModelTrainingService? _trainingService;
    /// <summary>
    /// When null, RecordInference returns without recording anything.
    /// </summary>
    private readonly RoutingInferenceMetricsService? _inferenceMetrics;
    /// <summary>
    /// When null, ResolveRouterModelAsync skips experiments and goes to the installed model, and
    /// Finish records no A/B sample.
    /// </summary>
    private readonly AbTestManager? _abTestManager;
    private readonly IRouterPolicyEngine _policyEngine;
    private readonly IRoutingStrategyProvider _strategyProvider;
    private readonly DecisionTierOptions _tierOptions;
    private readonly ClassifierGraduationOptions _graduationOptions;
    private readonly IPromptLocaleProvider _localeProvider;
    private readonly IKnowledgeRoutingCatalog? _knowledgeCatalog;
    private readonly IReasoningEscalator _reasoningEscalator;
    private readonly IPromptPackService _promptPack;
    /// <summary>
    /// Not null-checked in the constructor; DecideAsync calls it with ?., so a null value skips the
    /// slot telemetry.
    /// </summary>
    private readonly PromptSlotTelemetry _slotTelemetry;
    /// <summary>
    /// When null, DecideAsync goes straight from the L0 check to the router model.
    /// </summary>
    private readonly IHabitStepInferrer? _habitStepInferrer;
    /// <summary>
    /// When null, the router model is called without first being protected and given capacity.
    /// </summary>
    private readonly OllamaModelResidentService? _modelResident;

    // 反问用户后挂起的回合（key = userId:sessionId），下一条输入接着这一回合想。
    private readonly ConcurrentDictionary<string, PendingAsk> _pendingAsks = new();

    public RouterBrain(
        IOllamaInferenceManager inferenceManager,
        AwakeningPromptManager promptManager,
        RouterDecisionParser decisionParser,
        ActionExecutor actionExecutor,
        IToolRegistry toolRegistry,
        IUserPreferencesService userPreferences,
        IModelConfigurationService modelConfiguration,
        IWslContainerdLogger logger,
        IModelInferenceService? inferenceService,
        IModelTrainingService? trainingService,
        RoutingInferenceMetricsService? inferenceMetrics,
        AbTestManager? abTestManager,
        IRouterPolicyEngine policyEngine,
        IRoutingStrategyProvider strategyProvider,
        DecisionTierOptions tierOptions,
        ClassifierGraduationOptions graduationOptions,
        IPromptLocaleProvider localeProvider,
        IKnowledgeRoutingCatalog? knowledgeCatalog,
        IReasoningEscalator reasoningEscalator,
        IPromptPackService promptPack,
        PromptSlotTelemetry slotTelemetry,
        IHabitStepInferrer? habitStepInferrer = null,
        OllamaModelResidentService? modelResident = null)
    {
        _inferenceManager = inferenceManager ?? throw new ArgumentNullException(nameof(inferenceManager));
        _promptManager = promptManager ?? throw new ArgumentNullException(nameof(promptManager));
        _decisionParser = decisionParser ?? throw new ArgumentNullException(nameof(decisionParser));
        _actionExecutor = actionExecutor ?? throw new ArgumentNullException(nameof(actionExecutor));
        _toolRegistry = toolRegistry ?? throw new ArgumentNullException(nameof(toolRegistry));
        _userPreferences = userPreferences ?? throw new ArgumentNullException(nameof(userPreferences));
        _modelConfiguration = modelConfiguration ?? throw new ArgumentNullException(nameof(modelConfiguration));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _inferenceService = inferenceService;
        _trainingService = trainingService;
        _inferenceMetrics = inferenceMetrics;
        _abTestManager = abTestManager;
        _policyEngine = policyEngine ?? throw new ArgumentNullException(nameof(policyEngine));
        _strategyProvider = strategyProvider ?? throw new ArgumentNullException(nameof(strategyProvider));
        // Null options fall back to default instances instead of throwing, unlike the required
        // services around them.
        _tierOptions = tierOptions ?? new DecisionTierOptions();
        _graduationOptions = graduationOptions ?? new ClassifierGraduationOptions();
        _localeProvider = localeProvider ?? throw new ArgumentNullException(nameof(localeProvider));
        _knowledgeCatalog = knowledgeCatalog;
        _reasoningEscalator = reasoningEscalator ?? throw new ArgumentNullException(nameof(reasoningEscalator));
        _promptPack = promptPack ?? throw new ArgumentNullException(nameof(promptPack));
        _slotTelemetry = slotTelemetry;
        _habitStepInferrer = habitStepInferrer;
        _modelResident = modelResident;
    }

    /// <summary>
    /// Rounds one ThinkAsync call may take (at least 1). When it is used up the turn is answered
    /// from the evidence gathered so far, or with an honest "could not conclude" line.
    /// </summary>
    public int MaxRounds { get; set; } = DefaultMaxRounds;

    /// <summary>
    /// Thinks one user turn through. When an earlier turn of the same user and session ended in a
    /// question to the user, this input is taken as the answer and that turn continues.
    /// </summary>
    public async Task<AgentResponse> ThinkAsync(
        UserInput input,
        ConversationContext conversationContext,
        Func<string, Task>? onIntermediateFeedback = null,
        CancellationToken cancellationToken = default,
        Func<string, Task>? onUserVisibleProgress = null,
        IReadOnlyList<MailboxItem>? mailbox = null,
        IReadOnlyList<Guid>? referencedMessageIds = null,
        Guid? intentId = null,
        Func<IReadOnlyList<MailboxItem>>? mailboxPull = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        var stopwatch = Stopwatch.StartNew();
        // Same key format as _pendingAsks; for example user "u1" and session "s9" give "u1:s9", so
        // a question asked in that session is picked up only by that user and session.
        var key = input.UserId + ":" + input.SessionId;

        // TryResume also sweeps expired questions for every key. When it returns false, context is
        // still null and a fresh one is built from the conversation.
        var resumed = TryResume(key, input, conversationContext, out var context);
        if (!resumed)
            context = NewContext(input, conversationContext);

        // The callbacks are set again on every call because a resumed context still holds the
        // delegates of the call that asked the question.
        context.ProgressReporter = onIntermediateFeedback;
        context.UserVisibleProgressReporter = onUserVisibleProgress;
        context.MailboxPull = mailboxPull;
        // Overwritten only when a value is given, so a resumed turn keeps the intent it had
        // before.
        if (intentId.HasValue)
            context.IntentId = intentId;
        // Merged without duplicates, so ids referenced again on a resumed turn are kept once.
        if (referencedMessageIds != null)
        {
            foreach (var id in referencedMessageIds)
            {
                if (!context.ReferencedMessageIds.Contains(id))
                    context.ReferencedMessageIds.Add(id);
            }
        }
        // Items passed in are absorbed before the loop starts; items arriving later come through
        // MailboxPull at the start of each round.
        AbsorbMailbox(context, mailbox);

        // Only fresh turns load the strategy pack and knowledge snapshot; a resumed context
        // already carries what was set when it was first prepared.
        if (!resumed)
            await PrepareTurnAsync(context, cancellationToken).ConfigureAwait(false);

        // TurnState is new on every call, even a resumed one, so the locale, router model and A/B
        // variant are resolved again for the continuation.
        var turn = new TurnState();
        ActionResult? final = null;
        // Clamped so a MaxRounds of 0 or less still gives exactly one round.
        var rounds = Math.Max(1, MaxRounds);

        for (var step = 0; step < rounds; step++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The first step keeps the incoming Round (TryResume has already advanced it for a
            // resumed turn); each later step advances it by one.
            if (step > 0)
                context.Round++;
            // Pulled again each round, so supplements sent while the turn is thinking reach the
            // next decision; repeats are dropped by MessageId in AbsorbMailbox.
            if (context.MailboxPull != null)
                AbsorbMailbox(context, context.MailboxPull());

            // Only the first step of a fresh turn reports "analyzing"; later rounds and resumed
            // turns report "composing".
            await ReportAsync(context.ProgressReporter, step == 0 && !resumed
                ? ToolChainUserHint.AnalyzingQuestion
                : ToolChainUserHint.ComposingAnswer).ConfigureAwait(false);

            // Composer switches and L0 policy may fire only on the first step of a fresh turn,
            // never on top of gathered evidence or on an answer to a question.
            var (decision, source) = await DecideAsync(context, turn, allowL0: step == 0 && !resumed, cancellationToken).ConfigureAwait(false);
            // DecideAsync returns null when no router model resolves or its call throws, after
            // setting NoModel or ModelFailed on turn; BuildRoundLimitResult picks its message from
            // those flags.
            if (decision == null)
            {
                // 路由模型不可用：不再空转，直接用已有证据收尾。
                break;
            }

            if (RouterOutputCompleteness.IsIncompleteDecision(decision))
            {
                // 残缺 JSON 不执行，提示模型下一轮给完整决策；用尽轮数则按上限收尾。
                var hint = turn.Locale == "zh"
                    ? "上一轮输出不是完整的 JSON 决策；请只输出一个完整的 JSON 对象。"
                    : "The previous output was not a complete JSON decision; reply with one complete JSON object only.";
                // The faulty trace stays on the context until ClearValidationError runs on the
                // next complete decision.
                context.SetValidationError(decision.ReasoningTrace ?? RouterOutputCompleteness.IncompleteTraceMarker);
                // Checked so that repeated incomplete rounds do not stack the same hint.
                if (!context.PolicyHints.Contains(hint))
                    context.PolicyHints.Add(hint);
                // The incomplete output counts as a failed decision in the quality record, and
                // continue spends a round without executing anything.
                context.RecordDecisionQuality(decision, false, decision.ReasoningTrace);
                _logger.LogWarning("路由输出不完整，第 {Round} 轮重想", context.Round);
                continue;
            }

            context.ClearValidationError();
            // Guards run only on complete decisions and may rewrite the action before anything
            // below reads it.
            ApplyGuards(decision, context, turn);

            // 要直接回答却没有正文：已有工具证据就用证据作答，否则让模型轻量补全。
            if (DirectAnswerCompleter.NeedsContent(decision))
            {
                // Evidence is the last three successful tool results. When there is any, the turn
                // ends on it without another model call.
                var evidence = LatestEvidence(context);
                if (evidence.Count > 0)
                {
                    // Recorded even though no action runs, so the decision still appears in the
                    // context's thinking history.
                    context.RecordThinking(decision);
                    final = new ActionResult { IsFinal = true, Source = "tool_execution", ToolResults = evidence };
                    turn.LastSource = source;
                    break;
                }

                // The completer resolves the router model through ResolveRouterModelAsync, which
                // returns the model already cached on turn instead of resolving again.
                await DirectAnswerCompleter.EnsureContentAsync(
                    decision,
                    context.UserInput.Content,
                    _inferenceManager,
                    () => ResolveRouterModelAsync(context, turn, cancellationToken),
                    _logger,
                    cancellationToken,
                    context.Persona,
                    _promptPack).ConfigureAwait(false);
            }

            context.RecordThinking(decision);
            turn.LastSource = source;
            // Fire-and-forget: failures of the metrics call are only logged at debug level and
            // never stop the turn.
            RecordInference(context, decision, source, turn.RouterModel);

            if (!string.IsNullOrWhiteSpace(decision.ReasoningTrace))
                await ReportAsync(context.ProgressReporter, decision.ReasoningTrace!).ConfigureAwait(false);

            // Checked after the decision is recorded but before it runs, so the repeated tool call
            // is not executed once more.
            if (context.DetectLoop())
            {
                _logger.LogWarning("连续三轮同样的工具调用，停止思考，用已有证据作答");
                break;
            }

            var result = await _actionExecutor.ExecuteAsync(decision, context, cancellationToken).ConfigureAwait(false);
            // The result is folded into the context before the finality check, so a following
            // round or the round-limit fallback can see its tool results.
            context.UpdateWithResult(result);
            NoteTier(decision, result, turn);
            UpdateTimeSource(context, result);
            // A result with Source "error" counts as a failed decision, and its FinalAnswer is
            // kept as the failure note.
            var failed = string.Equals(result.Source, "error", StringComparison.Ordinal);
            context.RecordDecisionQuality(decision, !failed, failed ? result.FinalAnswer : null);

            // A question to the user ends the loop like a final answer; Finish then parks the
            // context so the user's reply resumes it.
            if (result.RequiresUserInput || result.IsFinal)
            {
                final = result;
                break;
            }

            if (context.DetectStagnation(decision, result))
            {
                _logger.LogWarning("动作与证据连续重复（第 {Round} 轮），停止思考", context.Round);
                break;
            }
        }

        // Reached when the rounds ran out or the loop broke on a missing decision, a loop or
        // stagnation without a final result.
        if (final == null)
        {
            _logger.LogWarning("思考在第 {Round} 轮结束仍无结论（上限 {Max}），用已有信息作答", context.Round, rounds);
            final = BuildRoundLimitResult(context, turn);
        }

        return Finish(key, input, context, final, turn, stopwatch);
    }

    // ---------- 回合准备 ----------

    private ThinkingContext NewContext(UserInput input, ConversationContext? conversation)
    {
        // The turn lists are copied with ToList, so the context can append to them without
        // changing the caller's conversation collections.
        var context = new ThinkingContext
        {
            UserInput = input,
            ConversationTurns = conversation?.ConversationTurns?.ToList() ?? new List<ConversationTurn>(),
            RecentMessages = conversation?.RecentMessages?.ToList() ?? new List<ConversationMessageItem>(),
            DecisionTier = DecisionTier.L1,
        };

        // Only available tools are listed; ParametersHint joins parameter names, for example
        // "city" and "date" give "city, date", and a tool without parameters gets an empty hint.
        foreach (var tool in _toolRegistry.GetAllTools().Where(t => t.IsAvailable))
        {
            context.AvailableTools.Add(new ToolManifest
            {
                Name = tool.Name,
                Description = tool.Description ?? string.Empty,
                ParametersHint = tool.SupportedParameters is { Length: > 0 }
                    ? string.Join(", ", tool.SupportedParameters.Select(p => p.Name))
                    : string.Empty,
            });
        }

        // 本机助手无联网实时数据（天气/股价等）：提前标明，提示词据此只答可答部分。
        context.ExternalRealtimeUnavailable =
            CapabilityIntentClassifier.Classify(input.Content) == CapabilityClass.ExternalRealtime;
        return context;
    }

    /// <summary>
    /// Takes up the turn that ended in a question to this user and session: the new input goes in
    /// as the user's supplement and the question joins the history.
    /// </summary>
    private bool TryResume(string key, UserInput input, ConversationContext? conversation, out ThinkingContext context)
    {
        // Assigned only to satisfy the out parameter; ThinkAsync replaces it when this returns
        // false.
        context = null!;
        // The expired entries of every key are swept on each call, taking a snapshot with ToList
        // before removing. An entry asked more than 30 minutes ago is dropped, so its reply starts
        // a fresh turn.
        foreach (var stale in _pendingAsks.Where(p => DateTime.UtcNow - p.Value.AskedAtUtc > PendingAskLifetime).ToList())
            _pendingAsks.TryRemove(stale.Key, out _);
        // TryRemove hands the parked context to a single caller; two concurrent calls with the
        // same key cannot both resume it.
        if (!_pendingAsks.TryRemove(key, out var pending))
            return false;

        context = pending.Context;
        // The round count continues from where the question was asked; a question asked in round 2
        // resumes in round 3.
        context.Round++;
        // The reply gets a fresh MessageId, so the MessageId dedupe in AbsorbMailbox never drops
        // it.
        context.PendingUserSupplements.Add(new MailboxItem
        {
            MessageId = Guid.NewGuid(),
            Content = input.Content,
            UtcAt = input.Timestamp,
        });

        // The caller's latest history replaces the parked copy when given; otherwise the history
        // saved with the question is kept.
        if (conversation != null)
        {
            context.ConversationTurns = conversation.ConversationTurns?.ToList() ?? new List<ConversationTurn>();
            context.RecentMessages = conversation.RecentMessages?.ToList() ?? new List<ConversationMessageItem>();
        }
        // The question is added as an assistant turn under the original input only when no turn
        // already holds it, compared exactly after trimming.
        if (!context.ConversationTurns.Any(t => string.Equals(t.AssistantResponse?.Trim(), pending.Question, StringComparison.Ordinal)))
        {
            context.ConversationTurns.Add(new ConversationTurn
            {
                TurnId = Guid.NewGuid(),
                UserInput = context.UserInput.Content,
                UserTimestamp = context.UserInput.Timestamp,
                AssistantResponse = pending.Question,
                AssistantTimestamp = pending.AskedAtUtc,
            });
        }

        // The hint's language follows whether the original input or the question holds CJK
        // characters.
        var zh = ContainsCjk(context.UserInput.Content + pending.Question);
        context.PolicyHints.Add(zh
            ? $"你上一步问了用户：「{pending.Question}」；用户的回答在「用户补充」里，据此继续完成原请求。"
            : $"You asked the user: \"{pending.Question}\"; their answer is under the user supplement. Continue the original request with it.");
        _logger.LogInformation("收到反问的回答，继续同一回合: {Key} round={Round}", key, context.Round);
        return true;
    }

    /// <summary>User-level state for the turn: strategy pack, L0 rules and the knowledge snapshot.</summary>
    private async Task PrepareTurnAsync(ThinkingContext context, CancellationToken ct)
    {
        var userId = context.UserInput.UserId;
        try
        {
            // On failure the policy engine keeps whatever pack it had and StrategyVersion stays
            // unset; cancellation is rethrown rather than swallowed. The version reads
            // "id@version", for example "default@3".
            var pack = await _strategyProvider.GetEffectivePackAsync(userId, ct).ConfigureAwait(false);
            _policyEngine.SetActivePack(pack);
            context.StrategyVersion = $"{pack.Id}@{pack.Version}";
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("加载路由策略包失败，沿用当前策略: {Error}", ex.Message);
        }

        // Needs both a catalog and a user id; a failed snapshot only leaves KnowledgeRouting and
        // KnowledgeProbeReason unset.
        if (_knowledgeCatalog != null && !string.IsNullOrWhiteSpace(userId))
        {
            try
            {
                var snapshot = await _knowledgeCatalog.GetSnapshotAsync(userId, ct).ConfigureAwait(false);
                context.KnowledgeRouting = snapshot;
                if (snapshot != null && snapshot.MatchesAny(context.UserInput.Content))
                    context.KnowledgeProbeReason = "knowledge_doc_match";
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogDebug("知识库路由快照不可用: {Error}", ex.Message);
            }
        }
    }

    /// <summary>
    /// Blank and null items are skipped. Duplicates are matched on MessageId, but items with
    /// Guid.Empty are never treated as duplicates and are always added.
    /// </summary>
    private static void AbsorbMailbox(ThinkingContext context, IReadOnlyList<MailboxItem>? items)
    {
        if (items == null)
            return;
        foreach (var item in items)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.Content))
                continue;
            if (context.PendingUserSupplements.Any(p => p.MessageId == item.MessageId && item.MessageId != Guid.Empty))
                continue;
            context.PendingUserSupplements.Add(item);
            foreach (var id in item.ReferencedMessageIds)
            {
                if (!context.ReferencedMessageIds.Contains(id))
                    context.ReferencedMessageIds.Add(id);
            }
        }
    }

    // ---------- 决策 ----------

    /// <summary>
    /// One decision: L0 policy (first round only), then the Habit fast path, then the router
    /// model. Null when the router model is needed but none can be reached.
    /// </summary>
    private async Task<(RouterDecision? Decision, string Source)> DecideAsync(
        ThinkingContext context, TurnState turn, bool allowL0, CancellationToken ct)
    {
        var content = context.UserInput.Content;
        // Resolved early because the incomplete-output hint and guards need a locale even when no
        // prompt is built this round.
        if (turn.Locale == null)
            turn.Locale = _localeProvider.ResolveLocale(context);

        // Composer switches come before L0 policy, so an explicit image or knowledge request from
        // the input box wins over any policy rule.
        if (allowL0 && ComposerSwitchDecision(context) is { } composer)
        {
            _logger.LogInformation("输入框开关: 调用 {Tool}", composer.ToolCalls![0].Tool);
            return (composer, SourceComposer);
        }

        // L0 is skipped when the input asks to bypass Habit, and a match counts only if its
        // confidence passes the L0 tier threshold.
        if (allowL0 && !context.UserInput.SkipHabit && _policyEngine.TryMatch(content, out var l0)
            && _tierOptions.Accepts(DecisionTier.L0, l0.Confidence))
        {
            _logger.LogInformation("L0 策略命中: {Action} ({Intent})", l0.NextAction, l0.Understanding);
            turn.UsedL0 = true;
            return (l0, SourceL0);
        }

        // Habit is tried on every round; a low-confidence step or an exception falls through to
        // the router model, while cancellation is rethrown.
        if (_habitStepInferrer != null)
        {
            try
            {
                var habit = await _habitStepInferrer.TryInferStepAsync(context.UserInput, context, ct).ConfigureAwait(false);
                if (habit != null && _tierOptions.Accepts(DecisionTier.L1, habit.Confidence))
                    return (habit, SourceHabit);
                if (habit != null)
                    _logger.LogDebug("Habit Step 置信 {Conf:F2} 未达 L1 阈值，交路由模型", habit.Confidence ?? 0);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Habit Step 失败，交路由模型: {Error}", ex.Message);
            }
        }

        // Resolved once per ThinkAsync call and cached on turn, including a null result.
        var model = await ResolveRouterModelAsync(context, turn, ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(model))
        {
            turn.NoModel = true;
            return (null, SourceRouter);
        }

        var prompt = await _promptManager.BuildAwakeningPromptAsync(context, context.Round, ct).ConfigureAwait(false);
        // Read after the prompt is built, since HistoryMode is taken from the context once
        // BuildAwakeningPromptAsync has run.
        context.DigestHit = string.Equals(context.HistoryMode, "digest", StringComparison.Ordinal);
        // ??= keeps a version set by PrepareTurnAsync and uses the persona's only when none was
        // loaded.
        context.StrategyVersion ??= context.Persona?.StrategyVersion;
        // 提示词构建后 locale 可能因人格/场景而定，按上下文重取一次。
        turn.Locale = _localeProvider.ResolveLocale(context);

        if (_modelResident != null)
        {
            try
            {
                // Residency work is best effort: any error except cancellation is logged and the
                // call goes ahead.
                _modelResident.ProtectModels(model);
                await _modelResident.EnsureCapacityAsync(model!, 0L, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogDebug("路由模型 EnsureCapacity 跳过: {Error}", ex.Message);
            }
        }

        // Low temperature and a 1024-token cap keep the decision short and stable; KeepAlive keeps
        // the router model loaded between rounds.
        OllamaGenerateResponse response;
        try
        {
            response = await _inferenceManager.GenerateTextAsync(new OllamaGenerateRequest
            {
                Model = model!,
                Prompt = prompt,
                Temperature = 0.2f,
                NumPredict = 1024,
                Think = false,
                KeepAlive = "30m",
                Scenario = "路由大脑决策",
            }, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "路由模型调用失败");
            turn.ModelFailed = true;
            return (null, SourceRouter);
        }

        ct.ThrowIfCancellationRequested();
        var raw = response?.Response ?? string.Empty;
        _logger.LogDebug("路由模型第 {Round} 轮输出: {Raw}", context.Round, raw);
        // A length-truncated response is not parsed but turned into an incomplete placeholder, so
        // ThinkAsync retries it through the incomplete-decision branch.
        var decision = RouterOutputCompleteness.IsLengthTruncated(response?.DoneReason)
            ? RouterOutputCompleteness.CreateIncompletePlaceholder(raw)
            : await _decisionParser.ParseAsync(raw).ConfigureAwait(false);
        // 路由协议槽位遥测：本次输出能否解析成完整决策。
        _slotTelemetry?.RecordOutcome(PromptPackPaths.ContractProtocol(turn.Locale ?? "zh"),
            !RouterOutputCompleteness.IsIncompleteDecision(decision));
        return (decision, SourceRouter);
    }

    /// <summary>
    /// The composer's switches in the turn's context: 出图 (with image generation ready) calls the
    /// image generation tool with the user's text as the prompt; 知识库, or cited documents, run
    /// knowledge retrieval on the user's text first, limited to the cited documents.
    /// </summary>
    private RouterDecision? ComposerSwitchDecision(ThinkingContext context)
    {
        var input = context.UserInput;
        // Image generation needs both the force flag and the ready flag plus a registered tool;
        // otherwise the knowledge switch is checked.
        if (ChatTurnContextKeys.IsTruthy(input.Context, ChatTurnContextKeys.ForceImageGen)
            && ChatTurnContextKeys.IsTruthy(input.Context, ChatTurnContextKeys.ImageGenReady)
            && _toolRegistry.GetTool("ImageGenerationTool") != null)
            return ToolDecision("ImageGenerationTool", new Dictionary<string, object> { ["prompt"] = input.Content });

        // Cited ids are joined with commas, for example "d1" and "d2" give "d1,d2"; with no cited
        // ids and no force flag no switch applies.
        var cited = ChatTurnContextKeys.GetStringList(input.Context, ChatTurnContextKeys.CitedKbDocumentIds);
        if (cited.Count == 0 && !ChatTurnContextKeys.IsTruthy(input.Context, ChatTurnContextKeys.ForceKbSearch))
            return null;
        var parameters = new Dictionary<string, object> { ["user_id"] = input.UserId, ["query"] = input.Content };
        if (cited.Count > 0)
            parameters["document_ids"] = string.Join(",", cited);
        return ToolDecision("knowledge_retrieval", parameters);

        // Built with confidence 1.0 and the user's text as understanding, since the user chose the
        // tool directly.
        RouterDecision ToolDecision(string tool, Dictionary<string, object> parameters) => new()
        {
            Understanding = input.Content,
            NextAction = "call_tool",
            ToolCalls = new List<ToolCallRequest> { new() { Tool = tool, Params = parameters } },
            Confidence = 1.0,
        };
    }

    /// <summary>Corrections applied to every decision before it runs, in a fixed order.</summary>
    private void ApplyGuards(RouterDecision decision, ThinkingContext context, TurnState turn)
    {
        var content = context.UserInput.Content;
        var locale = turn.Locale ?? "zh";

        // The date guard first tries to answer from an existing date_resolve fact with the same
        // parameters; only when that does not apply may it redirect the decision to date_resolve.
        if (RelativeDateDecisionGuard.TryPreferDirectAnswerFromMatchingFacts(decision, content, context.ToolResults))
            _logger.LogInformation("相对日期：已有同参数 date_resolve 事实，直接作答");
        else if (RelativeDateDecisionGuard.TryCorrect(decision, content, RelativeDateDecisionGuard.HasSuccessfulDateResolveFact(context.ToolResults)))
            _logger.LogInformation("相对日期纠偏：改走 date_resolve");

        // The product capability guard runs only when a persona is set.
        if (context.Persona != null
            && ProductCapabilityDecisionGuard.TryCorrect(decision, content, context.Persona, _promptPack, locale, context))
            _logger.LogInformation("产品能力说明纠偏");

        if (_reasoningEscalator.TryEscalate(decision, content, context))
            _logger.LogInformation("升级深度推理: action={Action}", decision.NextAction);

        // Runs last so the fact lock sees the decision after every other correction.
        FactLockComposer.ApplyToDecision(decision, context, locale);
    }

    /// <summary>
    /// The router model for this turn: the running routing A/B experiment's variant when there
    /// is one, otherwise the installed router/text model. Resolved once per call.
    /// </summary>
    private async Task<string?> ResolveRouterModelAsync(ThinkingContext context, TurnState turn, CancellationToken ct)
    {
        // RouterModelResolved is separate from RouterModel so that a null result also counts as
        // resolved and is not looked up again in the same call.
        if (turn.RouterModelResolved)
            return turn.RouterModel;
        turn.RouterModelResolved = true;

        if (_abTestManager != null && !string.IsNullOrWhiteSpace(context.UserInput.UserId))
        {
            var experiment = await _abTestManager.GetActiveRoutingExperimentAsync(ct).ConfigureAwait(false);
            if (experiment != null)
            {
                var variant = await _abTestManager.SelectVariantAsync(experiment.Id, context.UserInput.UserId, ct).ConfigureAwait(false);
                // Variant "b" takes ModelB and any other value takes ModelA. An empty model name
                // leaves the experiment unset and falls through to the installed model.
                var candidate = variant == "b" ? experiment.ModelB : experiment.ModelA;
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    turn.Experiment = experiment;
                    turn.Variant = variant;
                    turn.RouterModel = candidate;
                    _logger.LogInformation("路由 A/B 实验 {Name}: 变体 {Variant} 模型 {Model}", experiment.Name, variant, candidate);
                    return candidate;
                }
            }
        }

        turn.RouterModel = await OllamaModelResolver.TryResolveInstalledAsync(
            _userPreferences, _modelConfiguration, _logger, ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(turn.RouterModel))
            _logger.LogError("没有可用的本地路由模型");
        return turn.RouterModel;
    }

    // ---------- 收尾 ----------

    /// <summary>
    /// The reply when no round concluded: the model's own output, else the latest tool
    /// evidence, else an honest line saying so.
    /// </summary>
    private static ActionResult BuildRoundLimitResult(ThinkingContext context, TurnState turn)
    {
        // Order of fallback: the model's own output, then the latest tool evidence, then a fixed
        // message.
        if (!string.IsNullOrWhiteSpace(context.ModelOutput))
            return new ActionResult { IsFinal = true, Source = "round_limit", FinalAnswer = context.ModelOutput };

        var evidence = LatestEvidence(context);
        if (evidence.Count > 0)
            return new ActionResult { IsFinal = true, Source = "round_limit", ToolResults = evidence };

        // The fixed message is Chinese when the locale is "zh" or unresolved, or when the user's
        // text holds CJK characters.
        var zh = (turn.Locale ?? "zh") == "zh" || ContainsCjk(context.UserInput.Content);
        string answer;
        // NoModel is checked before ModelFailed, so missing-model text wins if both flags are set.
        if (turn.NoModel)
            answer = zh
                ? "本机还没有可用的语言模型，暂时没法回答。请先在模型管理里安装一个模型。"
                : "No local language model is available yet, so I can't answer. Please install a model in model management first.";
        else if (turn.ModelFailed)
            answer = zh
                ? "抱歉，语言模型这会儿没有响应，请稍后再试。"
                : "Sorry, the language model is not responding right now. Please try again shortly.";
        else
            answer = zh
                ? "抱歉，我反复想了几轮还是没能得出结论。能换个说法，或者再补充一点信息吗？"
                : "Sorry, I went over this several times without reaching an answer. Could you rephrase it or add a detail?";
        return new ActionResult { IsFinal = true, Source = "round_limit", FinalAnswer = answer };
    }

    private AgentResponse Finish(string key, UserInput input, ThinkingContext context, ActionResult final, TurnState turn, Stopwatch stopwatch)
    {
        var locale = turn.Locale ?? "zh";
        if (final.RequiresUserInput)
        {
            // The question comes from AskUserContent, else FinalAnswer, trimmed. It replaces any
            // earlier pending question under the same key.
            var question = (final.AskUserContent ?? final.FinalAnswer ?? string.Empty).Trim();
            final.FinalAnswer = question;
            // 工具结果已回灌上下文；反问本身只带问题正文。
            final.ToolResults = null;
            _pendingAsks[key] = new PendingAsk(context, question, DateTime.UtcNow);
        }

        // A turn that used L0 reports L0 whatever NoteTier raised the tier to.
        context.DecisionTier = turn.UsedL0 ? DecisionTier.L0 : turn.Tier;
        var response = final.ToAgentResponse(context, _logger);
        // The fact lock is applied to final answers only; a question to the user goes out as
        // written.
        if (!final.RequiresUserInput)
            response.Content = FactLockComposer.ApplyToFinalContent(response.Content, context, locale);

        // L0/Habit 直接给出的回答记在它们名下（成长指标据此区分快路径）。
        if (string.Equals(response.Source, SourceRouter, StringComparison.Ordinal) && turn.LastSource != SourceRouter)
            response.Source = turn.LastSource;

        // Without a router model, as on an L0 or composer turn, the model source falls back to the
        // decision source.
        response.ModelSource = turn.RouterModel ?? turn.LastSource;
        response.FactLock = FactLockComposer.BuildPromptLockSection(context, locale) != null;

        // The sample is fire-and-forget with the elapsed milliseconds of this call; a missing
        // variant is recorded as "a".
        if (turn.Experiment != null && _abTestManager != null)
        {
            var sample = _abTestManager.RecordSampleAsync(
                turn.Experiment.Id,
                input.UserId,
                turn.Variant ?? "a",
                input.Content,
                response.Content,
                (int)stopwatch.ElapsedMilliseconds,
                metadata: new Dictionary<string, object>
                {
                    ["rounds"] = context.Round,
                    ["source"] = response.Source ?? string.Empty,
                    ["model"] = turn.RouterModel ?? string.Empty,
                });
            Observe(sample, "A/B 样本记录");
        }

        _logger.LogInformation(
            "路由大脑完成: rounds={Rounds} source={Source} tier={Tier} ask_user={Ask} {Ms}ms",
            context.Round, response.Source, response.DecisionTier ?? "-", response.RequiresUserInput, stopwatch.ElapsedMilliseconds);
        return response;
    }

    /// <summary>L2 once tools or models work for the turn, L3 once retrieval does.</summary>
    private static void NoteTier(RouterDecision decision, ActionResult result, TurnState turn)
    {
        // Retrieval is seen either in the tool results or in the requested calls; once seen, the
        // tier is L3 for the rest of the call.
        var retrieval = result.ToolResults?.Any(r => r.ToolName is "memory_retrieval" or "knowledge_retrieval" or "conversation_recall") == true
                        || decision.ToolCalls?.Any(t => t.Tool is "memory_retrieval" or "knowledge_retrieval" or "conversation_recall") == true;
        if (retrieval)
        {
            turn.Tier = DecisionTier.L3;
            return;
        }

        // Only an L1 turn moves to L2, so the tier never drops; for example, a call_tool round
        // gives L2, and a later knowledge_retrieval round gives L3.
        if (turn.Tier == DecisionTier.L1
            && (decision.NextAction is "call_tool" or "call_model" || result.ToolResults is { Count: > 0 }))
            turn.Tier = DecisionTier.L2;
    }

    /// <summary>Where the turn's time fact came from, taken from the clock tools' metadata.</summary>
    private static void UpdateTimeSource(ThinkingContext context, ActionResult result)
    {
        // Only successful clock tools count. When several appear, the last one wins, using its
        // "timeSource" metadata or else the tool name.
        if (result.ToolResults == null)
            return;
        foreach (var r in result.ToolResults.Where(r => r.Success))
        {
            if (r.ToolName is not ("system_datetime" or "date_resolve"))
                continue;
            context.TimeSource = r.Metadata != null && r.Metadata.TryGetValue("timeSource", out var ts) && ts != null
                ? ts.ToString()
                : r.ToolName;
        }
    }

    /// <summary>
    /// Keeps the original order of the results and takes the newest three successful ones; an empty
    /// list when none succeeded.
    /// </summary>
    private static List<ToolExecutionResult> LatestEvidence(ThinkingContext context)
        => context.ToolResults.Where(r => r.Success).TakeLast(3).ToList();

    /// <summary>
    /// TurnId goes in as a Guid when it parses, else null. The model name is sent only for router
    /// decisions.
    /// </summary>
    private void RecordInference(ThinkingContext context, RouterDecision decision, string source, string? model)
    {
        if (_inferenceMetrics == null)
            return;
        try
        {
            var task = _inferenceMetrics.RecordInferenceAsync(
                context.UserInput.UserId,
                context.UserInput.SessionId,
                Guid.TryParse(context.UserInput.TurnId, out var turnId) ? turnId : null,
                context.UserInput.Content,
                decision.NextAction,
                (float?)decision.Confidence,
                source,
                modelName: source == SourceRouter ? model : null);
            Observe(task, "路由推理记录");
        }
        catch (Exception ex)
        {
            _logger.LogDebug("路由推理记录失败: {Error}", ex.Message);
        }
    }

    /// <summary>
    /// The continuation runs only on faults and reads the exception, so a failed background task is
    /// logged at debug level instead of left unobserved.
    /// </summary>
    private void Observe(Task task, string what)
    {
        _ = task.ContinueWith(
            t => _logger.LogDebug("{What}失败: {Error}", what, t.Exception?.GetBaseException().Message ?? string.Empty),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Blank messages are not sent, and a failing callback is logged and swallowed so progress
    /// reporting cannot end the turn.
    /// </summary>
    private async Task ReportAsync(Func<string, Task>? reporter, string message)
    {
        if (reporter == null || string.IsNullOrWhiteSpace(message))
            return;
        try
        {
            await reporter(message).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug("中间反馈回调失败: {Error}", ex.Message);
        }
    }

    /// <summary>
    /// Tests only the CJK Unified Ideographs block U+4E00 to U+9FFF.
    /// </summary>
    private static bool ContainsCjk(string? text)
        => !string.IsNullOrEmpty(text) && text.Any(c => c is >= '\u4e00' and <= '\u9fff');

    /// <summary>A question put to the user, holding the turn until the answer arrives.</summary>
    private sealed record PendingAsk(ThinkingContext Context, string Question, DateTime AskedAtUtc);

    /// <summary>Per-call bookkeeping of one ThinkAsync run.</summary>
    private sealed class TurnState
    {
        public string? Locale { get; set; }
        public bool RouterModelResolved { get; set; }
        public string? RouterModel { get; set; }
        public ActiveAbExperiment? Experiment { get; set; }
        public string? Variant { get; set; }
        /// <summary>
        /// Starts as SourceRouter; Finish swaps in a fast-path source only when this differs.
        /// </summary>
        public string LastSource { get; set; } = SourceRouter;
        public bool UsedL0 { get; set; }
        public bool NoModel { get; set; }
        public bool ModelFailed { get; set; }
        /// <summary>
        /// Starts at L1 and is only raised, by NoteTier.
        /// </summary>
        public DecisionTier Tier { get; set; } = DecisionTier.L1;
    }
}
