/*
 * Processes one chat message through a fixed sequence. It makes sure tools are registered, may
 * record an implicit correction signal, and lets the interrupt manager cancel an earlier task for
 * the same user:session key. It then merges queued messages, builds the conversation history
 * (deepening it if needed), calls RouterBrain.ThinkAsync and passes the answer through the
 * language router. The interrupt manager tracks each turn from StartTask to CompleteTask, and
 * cancellation combines the caller's token with that task token. After a successful answer it runs
 * best-effort digest and memory hooks from the optional service provider, records metrics and
 * growth counters, and attaches a behavior trajectory. Tool results and suggestions get fixed
 * compatibility answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Brain;
using Sydario.IntelligentRouting.Tools;
using Sydario.IntelligentRouting.Reflex;
using Sydario.IntelligentRouting.Concurrency;
using Sydario.IntelligentRouting.Observability;
using Sydario.IntelligentRouting.Context;
using Sydario.IntelligentRouting.Utils;
using Sydario.IntelligentRouting.Behavior;
using Sydario.IntelligentRouting.Telemetry;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Core;
using RoutingDecision = Sydario.IntelligentRouting.Core.Models.RoutingDecision;
using ModelConfiguration = Sydario.IntelligentRouting.Models.ModelConfiguration;

/// <summary>
/// 增强的智能路由器
/// 集成新的RouterBrain智能体大脑架构
/// </summary>
public class EnhancedIntelligentRouter : IIntelligentRouter
{
    private readonly RouterBrain _routerBrain;
    private readonly ReflexManager _reflexManager;
    private readonly IToolRegistrationService _toolRegistrationService;
    private readonly MessageCoalescer _messageCoalescer;
    private readonly RouterInterruptManager _interruptManager;
    private readonly RouterMetrics _metrics;
    private readonly ConversationContextBuilder _conversationContextBuilder;
    private readonly ContextRouter _contextRouter;
    private readonly ConversationStateManager _conversationStateManager;
    private readonly ILanguageRouter _languageRouter;
    private readonly IWslContainerdLogger _logger;
    /// <summary>
    /// When this is null, implicit correction recording, all post-turn growth hooks and routing
    /// data seeding after tool initialization are skipped.
    /// </summary>
    private readonly IServiceProvider? _serviceProvider;
    /// <summary>
    /// Counters are fed by the safety gate check and by the agent's Source; after each successful
    /// turn a snapshot of their running totals is written to the interaction event store.
    /// </summary>
    private readonly GrowthRuntimeMetrics _growthMetrics;
    private readonly ReflexTemplateExecutor _reflexTemplateExecutor;
    private readonly IInteractionEventStore? _interactionEventStore;
    /// <summary>
    /// Becomes true only after InitializeAllToolsAsync reports success, so a failed initialization
    /// is retried on the next request; volatile so a write from one request is visible to later
    /// ones on other threads.
    /// </summary>
    private volatile bool _toolsInitialized;

    public EnhancedIntelligentRouter(
        RouterBrain routerBrain,
        ReflexManager reflexManager,
        IToolRegistrationService toolRegistrationService,
        ConversationContextBuilder conversationContextBuilder,
        ContextRouter contextRouter,
        ConversationStateManager conversationStateManager,
        ILanguageRouter languageRouter,
        IWslContainerdLogger logger,
        MessageCoalescer? messageCoalescer = null,
        RouterInterruptManager? interruptManager = null,
        RouterMetrics? metrics = null,
        IServiceProvider? serviceProvider = null,
        GrowthRuntimeMetrics? growthMetrics = null,
        ReflexTemplateExecutor? reflexTemplateExecutor = null,
        IInteractionEventStore? interactionEventStore = null)
    {
        _routerBrain = routerBrain ?? throw new ArgumentNullException(nameof(routerBrain));
        _reflexManager = reflexManager ?? throw new ArgumentNullException(nameof(reflexManager));
        _toolRegistrationService = toolRegistrationService ?? throw new ArgumentNullException(nameof(toolRegistrationService));
        _conversationContextBuilder = conversationContextBuilder ?? throw new ArgumentNullException(nameof(conversationContextBuilder));
        _contextRouter = contextRouter ?? throw new ArgumentNullException(nameof(contextRouter));
        _conversationStateManager = conversationStateManager ?? throw new ArgumentNullException(nameof(conversationStateManager));
        _languageRouter = languageRouter ?? throw new ArgumentNullException(nameof(languageRouter));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // 并发安全相关组件（可选依赖，有默认实现）
        _messageCoalescer = messageCoalescer ?? new MessageCoalescer(logger, 2000);
        _interruptManager = interruptManager ?? new RouterInterruptManager(logger);
        _metrics = metrics ?? new RouterMetrics(logger);
        _serviceProvider = serviceProvider;
        _growthMetrics = growthMetrics ?? new GrowthRuntimeMetrics();
        // A ReflexTemplateExecutor must be supplied even though the parameter defaults to null;
        // leaving it out throws ArgumentNullException.
        _reflexTemplateExecutor = reflexTemplateExecutor ?? throw new ArgumentNullException(nameof(reflexTemplateExecutor));
        _interactionEventStore = interactionEventStore;

        _logger.LogInformation("🚀 Evolux智能路由V3初始化完成（RouterBrain智能体架构）");
    }

    /// <summary>
    /// There are four outcomes. Blank input gives an error result. A pending ask-user question
    /// gives a continuation result without calling the brain. Cancellation is rethrown after the
    /// task is marked failed. Any other exception gives an error result. Otherwise the result
    /// carries the language-routed agent answer. Exceptions from tool initialization happen before
    /// the try block, so they reach the caller unchanged.
    /// </summary>
    public async Task<RoutingResult> ProcessUserInputAsync(
        UserInput input,
        CancellationToken cancellationToken = default,
        Func<string, Task>? onIntermediateFeedback = null,
        Func<string, Task>? onUserVisibleProgress = null,
        IReadOnlyList<Sydario.IntelligentRouting.Orchestration.MailboxItem>? mailbox = null,
        IReadOnlyList<Guid>? referencedMessageIds = null,
        Guid? intentId = null,
        Func<IReadOnlyList<Sydario.IntelligentRouting.Orchestration.MailboxItem>>? mailboxPull = null)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // For example, user "u1" and session "s1" give "u1:s1". This key, built from the original
        // input, is shared by interrupts, coalescing, task tracking and metrics.
        var sessionKey = input.UserId + ":" + input.SessionId;
        _logger.LogDebug("开始处理用户输入，用户: {0}, 内容: {1}", input.UserId, input.Content);

        // 确保工具已初始化（在工具准备好之前不处理消息）
        await EnsureToolsInitializedAsync(cancellationToken);

        // Declared outside the try block so both catch blocks can pass it to CompleteTask; it is
        // still null if the failure happens before StartTask.
        CancellationTokenSource? taskCts = null;
        try
        {
            // 1. 基础验证
            if (string.IsNullOrWhiteSpace(input.Content))
            {
                _logger.LogWarning("用户输入为空");
                // Returns before any task is started, so no metrics are recorded and CompleteTask
                // is not needed.
                return CreateErrorResult(input, "输入不能为空");
            }

            // 检测隐式纠偏信号（用户话语信号写回）
            // 必须在 ThinkAsync 之前运行，确保本轮的 reflex_gap / capability_self_knowledge 能立即被发现
            if (_serviceProvider is not null && Sydario.IntelligentRouting.Evolution.ImplicitCorrectionSignalParser.TryParse(input.Content, out var gapId))
            {
                // The evolution service is looked up on each call; if it is not registered, the
                // signal is skipped and processing continues.
                var evolutionService = _serviceProvider.GetService(typeof(Sydario.IntelligentRouting.Evolution.IRoutingEvolutionService)) as Sydario.IntelligentRouting.Evolution.IRoutingEvolutionService;
                if (evolutionService is not null)
                {
                    await evolutionService.RecordSignalAsync(
                        input.UserId, "implicit_correction",
                        new { gapId, input.Content }, cancellationToken);
                }
            }

            // 2. 中断规则引擎：决定是否需要中断当前进行中的任务
            var interruptDecision = _interruptManager.DecideInterrupt(sessionKey, input);
            // Only Cancel and CancelAndStart stop the running task for this key; every other
            // action leaves it running.
            if (interruptDecision.Action == InterruptAction.Cancel || interruptDecision.Action == InterruptAction.CancelAndStart)
            {
                _logger.LogInformation("中断当前任务: {0}", sessionKey);
                await _interruptManager.ExecuteInterruptAsync(sessionKey, interruptDecision.Action);
            }

            // 3. 消息合并：窗口内的多条消息合并为一个请求
            var coalesceResult = _messageCoalescer.TryCoalesce(input, sessionKey);
            // A null result or a count of 1 leaves the input unchanged. With two or more messages,
            // the merged input replaces the original for everything that follows, although
            // sessionKey was already built from the original.
            if (coalesceResult != null && coalesceResult.MessageCount > 1)
            {
                _logger.LogInformation("多消息已合并: {0} 条", coalesceResult.MessageCount);
                input = coalesceResult.MergedInput;
            }

            // 4. Start a tracked task for this session
            taskCts = _interruptManager.StartTask(sessionKey, input);
            // The linked token is cancelled when either the caller or the interrupt manager
            // cancels; it is used for context building, thinking and language routing.
            var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, taskCts.Token);

            // 先会话历史与对话状态（快），再 Reflex，使缓存瞬时反馈先于 embedding 等重操作
            if (onIntermediateFeedback != null)
            {
                // A failing progress callback is logged and swallowed so the turn still goes
                // ahead.
                try { await onIntermediateFeedback("正在整理对话上下文…"); }
                catch (Exception ex) { _logger.LogDebug("上下文准备进度回调失败: {0}", ex.Message); }
            }
            var conversationContext = await BuildConversationContextAsync(input, linkedCts.Token);

            var conversationKey = input.UserId + ":" + input.SessionId;
            // If an earlier turn asked the user a question, this input is passed on as the answer.
            // When GetAskUserContent then returns text, that text is the reply and ThinkAsync is
            // not called; empty text falls through to the normal path.
            if (_conversationStateManager.IsWaitingForUserInput(conversationKey))
            {
                _logger.LogDebug("检测到等待中的对话，提供用户输入: {0}", input.Content);
                _conversationStateManager.ProvideUserInput(conversationKey, input.Content);
                var askContent = _conversationStateManager.GetAskUserContent(conversationKey);
                if (!string.IsNullOrEmpty(askContent))
                {
                    return new RoutingResult
                    {
                        Decision = new RoutingDecision { Type = DecisionType.DirectResponse },
                        RequiredTools = Array.Empty<ToolCall>(),
                        EnhancedPrompt = askContent,
                        RecommendedModelTag = "conversation_continuation",
                        Response = askContent,
                        ProcessingTime = stopwatch.Elapsed,
                        Confidence = ConfidenceLevel.High,
                        SessionId = input.SessionId,
                        IsSuccess = true
                    };
                }
            }

            // Reached only when no pending question was answered directly, so every turn that goes
            // on to RouterBrain starts a conversation here.
            _conversationStateManager.StartConversation(conversationKey);

            // SkipHabit only logs. Otherwise a non-null gate reason increments the blocked counter
            // and records a reflex.blocked event. In both cases the input still goes to
            // RouterBrain.
            var skipHabit = input.SkipHabit;
            if (skipHabit)
                _logger.LogInformation("Habit Step 整链跳过（SkipHabit/刷新）: {Input}", input.Content);
            else
            {
                var skipReason = ReflexSafetyGate.GetSkipReason(input.Content);
                if (skipReason is not null)
                {
                    _growthMetrics.RecordReflexBlocked();
                    RecordReflexInteraction("reflex.blocked", input, new { reason = skipReason });
                    _logger.LogInformation("Habit Step 安全闸预检阻断遥测（仍交主脑）: reason={Reason} input={Input}", skipReason, input.Content);
                }
            }

            // 6. 启动RouterBrain智能体大脑思考循环（内含AI上下文压缩→意图识别→路径选择）
            _logger.LogInformation("🧠 启动智能路由大脑思考循环，上下文轮次: {0}", conversationContext.TurnCount);
            // The wrapper logs each intermediate feedback before forwarding it; unlike the earlier
            // progress call, an exception from onIntermediateFeedback here is not caught and
            // propagates through ThinkAsync.
            var agentResponse = await _routerBrain.ThinkAsync(
                input,
                conversationContext,
                async (feedback) =>
                {
                    _logger.LogInformation("💭 中间反馈: {0}", feedback);
                    if (onIntermediateFeedback != null)
                    {
                        await onIntermediateFeedback(feedback);
                    }
                },
                linkedCts.Token,
                onUserVisibleProgress,
                mailbox,
                referencedMessageIds,
                intentId,
                mailboxPull
            );

            // 7. 语言路由处理 - 确保最终输出回复到用户的输入语言
            _logger.LogDebug("🌐 开始语言路由处理 - 用户输入: '{0}', AI响应: '{1}'", input.Content, agentResponse.Content);
            // The user's content and the agent's text go in; the returned string becomes both
            // Response and EnhancedPrompt of the result.
            var finalResponse = await _languageRouter.ProcessLanguageAsync(input.Content, agentResponse.Content, linkedCts.Token);
            _logger.LogInformation("🌐 语言路由处理完成 - 最终响应: '{0}'", finalResponse);

            // Post-turn growth hooks are best-effort: any exception is logged as a warning and the
            // turn is still returned as a success.
            try
            {
                if (_serviceProvider != null)
                {
                    var ss = _serviceProvider.GetService(typeof(Prompt.IRoutingSessionStateStore)) as Prompt.IRoutingSessionStateStore;
                    ss?.MarkDigestPending(input.UserId);
                    if (ss is not null)
                        ss.Touch(input.UserId, input.SessionId, input.Content);
                    (_serviceProvider.GetService(typeof(Prompt.IConversationDigestScheduler)) as Prompt.IConversationDigestScheduler)?.Enqueue(input.UserId);
                    (_serviceProvider.GetService(typeof(Memory.MemoryStoragePolicy)) as Memory.MemoryStoragePolicy)?.DecideStorage(input, finalResponse, null);
                    var digest = _serviceProvider.GetService(typeof(SessionRollingDigestService)) as SessionRollingDigestService;
                    if (digest != null)
                    {
                        // Role 0 messages feed userMsgs and Role 1 messages feed aiMsgs, with
                        // blank contents dropped; the current input and final response are then
                        // appended so both lists end with this exchange.
                        var userMsgs = conversationContext.RecentMessages
                            .Where(m => m.Role == 0 && !string.IsNullOrWhiteSpace(m.Content))
                            .Select(m => ExpandVoiceContentForDigest(m.Content))
                            .ToList();
                        var aiMsgs = conversationContext.RecentMessages
                            .Where(m => m.Role == 1 && !string.IsNullOrWhiteSpace(m.Content))
                            .Select(m => m.Content)
                            .ToList();
                        userMsgs.Add(ExpandVoiceContentForDigest(input.Content));
                        aiMsgs.Add(finalResponse);
                        digest.EnqueueAfterTurn(input.UserId, input.SessionId, userMsgs, aiMsgs);
                    }
                }
            }
            catch (Exception hookEx)
            {
                _logger.LogWarning("成长钩子失败: {Error}", hookEx.Message);
            }

            // Stopped before metrics so the recorded duration covers everything up to the growth
            // hooks but not building the result.
            stopwatch.Stop();

            // The same three exact Source values count as a reflex hit in
            // RecordGrowthFromAgentSource; any other value, including null, is not a fast path.
            var isFastPath = agentResponse.Source is "reflex" or "reflex_template" or "habit_step";
            _metrics.RecordRequest(sessionKey, stopwatch.ElapsedMilliseconds, true, 0, isFastPath);
            // Marks the tracked task as completed successfully, using the token source created by
            // StartTask.
            _interruptManager.CompleteTask(sessionKey, true, taskCts);

            RecordGrowthFromAgentSource(agentResponse.Source);

            // Source is carried in SelectedModel.Name and Source. The numeric confidence is also
            // mapped to a level, for example 0.65 becomes Medium.
            var result = new RoutingResult
            {
                Decision = new RoutingDecision
                {
                    Type = DecisionType.DirectResponse,
                    Reasoning = $"智能体思考{agentResponse.ThinkingRounds}轮",
                    SelectedModel = new ModelConfiguration
                    {
                        Name = agentResponse.Source,
                    },
                    Confidence = (float)agentResponse.Confidence
                },
                RequiredTools = Array.Empty<ToolCall>(),
                EnhancedPrompt = finalResponse,
                RecommendedModelTag = "router_brain",
                Response = finalResponse,
                ProcessingTime = stopwatch.Elapsed,
                Confidence = ConvertToConfidenceLevel((float)agentResponse.Confidence),
                SessionId = input.SessionId,
                IsSuccess = true,
                Source = agentResponse.Source,
                ThinkingRounds = agentResponse.ThinkingRounds,
                RequiresUserInput = agentResponse.RequiresUserInput,
                RoutingDecisionJson = agentResponse.RoutingDecisionJson,
                DecisionTier = agentResponse.DecisionTier,
                StrategyVersion = agentResponse.StrategyVersion,
                TimeSource = agentResponse.TimeSource,
                CapabilityClass = agentResponse.CapabilityClass,
                BoundAction = agentResponse.BoundAction,
                CapabilityRefuse = agentResponse.CapabilityRefuse,
                FactLock = agentResponse.FactLock,
                IdentityRenameProposal = agentResponse.IdentityRenameProposal,
            };

            // 注入工作意图ID（前端用此ID注册回调）
            result.IntentId = intentId?.ToString("N");

            // 成功渲染工具的图片路径
            result.GeneratedImagePaths = agentResponse.GeneratedImagePaths ?? new List<string>();

            // 行为轨迹：主干 Agent（work_brain / router_brain）必带轨迹；消费层仅 Try。
            var trajectory = agentResponse.BehaviorTrajectory;
            // A trajectory supplied by the agent only gets its latency updated. Otherwise one is
            // built here. RequiresUserInput takes precedence over CapabilityRefuse, so both true
            // gives "ask_user". Rounds is at least 1, so 0 thinking rounds becomes 1.
            if (trajectory != null)
                trajectory.LatencyMs = stopwatch.ElapsedMilliseconds;
            else
            {
                var outcome = agentResponse.RequiresUserInput
                    ? "ask_user"
                    : agentResponse.CapabilityRefuse
                        ? "refused"
                        : "answered";
                trajectory = BehaviorTrajectoryBuilder.FromReflex(
                    input.TurnId,
                    input.UserId,
                    input.SessionId,
                    agentResponse.Source ?? "router_brain",
                    Array.Empty<string>(),
                    stopwatch.ElapsedMilliseconds,
                    finalResponse,
                    trigger: "chat");
                trajectory.Outcome = outcome;
                trajectory.Rounds = Math.Max(1, agentResponse.ThinkingRounds);
                trajectory.DecisionTier = agentResponse.DecisionTier;
            }

            result.BehaviorTrajectory = trajectory;
            // Overwrites the agent's RoutingDecisionJson copied above with a version that embeds
            // the trajectory.
            result.RoutingDecisionJson = BehaviorTrajectoryBuilder.EmbedIntoRoutingJson(result.RoutingDecisionJson, trajectory);

            _logger.LogInformation("🎯 智能路由完成，思考轮次: {0}, 来源: {1}, 耗时: {2}ms",
                agentResponse.ThinkingRounds, agentResponse.Source ?? string.Empty, stopwatch.ElapsedMilliseconds);

            // Runs only on the success path; failures and cancellations write no snapshot.
            FlushGrowthSnapshot(input);

            return result;
        }
        catch (OperationCanceledException)
        {
            // No request metrics are recorded for cancellations. The task is marked failed and the
            // exception is rethrown to the caller.
            _logger.LogWarning("处理被用户取消");
            _interruptManager.CompleteTask(sessionKey, false, taskCts);
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure after tool initialization is recorded as a failed request, the
            // task is completed as failed, and an error result is returned instead of throwing.
            _logger.LogError(ex, "处理用户输入失败");
            stopwatch.Stop();
            _metrics.RecordRequest(sessionKey, stopwatch.ElapsedMilliseconds, false, 0, false);
            _interruptManager.CompleteTask(sessionKey, false, taskCts);
            return CreateErrorResult(input, ex);
        }
    }

    /// <summary>
    /// Returns a completed result without awaiting anything. Success gives confidence 0.7 and
    /// Medium; failure gives 0.2 and Low. The Message object only supplies the Response text.
    /// </summary>
    public Task<RoutingResult> ProcessToolResultAsync(ToolResult toolResult, RoutingContext context, CancellationToken cancellationToken = default)
    {
        // 简化实现：工具结果处理已集成到RouterBrain的思考循环中
        var decision = new RoutingDecision
        {
            Type = toolResult.Success ? DecisionType.DirectResponse : DecisionType.ErrorHandling,
            Reasoning = toolResult.Success
                ? "工具 " + toolResult.ToolName + " 已完成执行（兼容路径）"
                : "工具 " + toolResult.ToolName + " 执行失败（兼容路径）：" + toolResult.ErrorMessage,
            Confidence = toolResult.Success ? 0.7f : 0.2f,
            ToolCalls = Array.Empty<ToolCall>()
        };
        var message = new Message
        {
            Content = toolResult.Success
                ? "工具 " + toolResult.ToolName + " 执行完成。"
                : "工具 " + toolResult.ToolName + " 执行失败：" + toolResult.ErrorMessage,
            Type = toolResult.Success ? MessageType.ToolResult : MessageType.Error,
            Timestamp = DateTime.UtcNow
        };

        return Task.FromResult(new RoutingResult
        {
            Decision = decision,
            RequiredTools = Array.Empty<ToolCall>(),
            Response = message.Content,
            ProcessingTime = TimeSpan.Zero,
            Confidence = toolResult.Success ? ConfidenceLevel.Medium : ConfidenceLevel.Low,
            SessionId = context.SessionId,
            IsSuccess = toolResult.Success,
            ErrorMessage = toolResult.ErrorMessage
        });
    }

    /// <summary>
    /// Returns an empty array for every input.
    /// </summary>
    public Task<RoutingSuggestion[]> GetRoutingSuggestionsAsync(UserInput input, CancellationToken cancellationToken = default)
    {
        // 简化实现：建议功能已集成到RouterBrain中
        return Task.FromResult(Array.Empty<RoutingSuggestion>());
    }

    /// <summary>
    /// 确保工具已初始化（防止工具未准备好就处理消息）
    /// </summary>
    private async Task EnsureToolsInitializedAsync(CancellationToken cancellationToken = default)
    {
        // No lock guards this check. Seeding runs only after successful initialization and only
        // when a service provider exists, and exceptions from either call propagate to
        // ProcessUserInputAsync.
        if (!_toolsInitialized)
        {
            _logger.LogInformation("工具尚未初始化，开始初始化...");
            var initialized = await _toolRegistrationService.InitializeAllToolsAsync(cancellationToken);
            if (initialized)
            {
                _toolsInitialized = true;
                _logger.LogInformation("工具初始化完成");

                // 种子化激活数据（注入激活工具 + 动物词集合）到PG
                if (_serviceProvider != null)
                    await Bootstrap.IntelligentRoutingBootstrap.EnsureRoutingDataAsync(_serviceProvider, cancellationToken);
            }
            else
            {
                _logger.LogWarning("工具初始化失败");
            }
        }
    }

    /// <summary>
    /// Values of 0.8 and above are High and values from 0.5 up to just below 0.8 are Medium: 0.79
    /// is Medium and 0.49 is Low. NaN fails both comparisons and becomes Low.
    /// </summary>
    private ConfidenceLevel ConvertToConfidenceLevel(float confidence)
    {
        if (confidence >= 0.8f)
            return ConfidenceLevel.High;
        if (confidence >= 0.5f)
            return ConfidenceLevel.Medium;
        return ConfidenceLevel.Low;
    }

    private RoutingResult CreateErrorResult(UserInput input, Exception ex)
    {
        // Response prefixes the exception message for display, while ErrorMessage keeps the raw
        // message.
        return new RoutingResult
        {
            Decision = new RoutingDecision { Type = DecisionType.ErrorHandling },
            RequiredTools = Array.Empty<ToolCall>(),
            EnhancedPrompt = string.Empty,
            RecommendedModelTag = string.Empty,
            Response = "错误: " + ex.Message,
            ProcessingTime = TimeSpan.Zero,
            Confidence = ConfidenceLevel.Low,
            SessionId = input.SessionId,
            IsSuccess = false,
            ErrorMessage = ex.Message,
        };
    }

    private RoutingResult CreateErrorResult(UserInput input, string errorMessage)
    {
        // The same text is used for both Response and ErrorMessage.
        return new RoutingResult
        {
            Decision = new RoutingDecision { Type = DecisionType.ErrorHandling },
            RequiredTools = Array.Empty<ToolCall>(),
            EnhancedPrompt = string.Empty,
            RecommendedModelTag = string.Empty,
            Response = errorMessage,
            ProcessingTime = TimeSpan.Zero,
            Confidence = ConfidenceLevel.Low,
            SessionId = input.SessionId,
            IsSuccess = false,
            ErrorMessage = errorMessage
        };
    }

    /// <summary>
    /// 构建对话上下文
    /// </summary>
    /// <param name="input">用户输入</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>对话上下文</returns>
    private async Task<ConversationContext> BuildConversationContextAsync(UserInput input, CancellationToken cancellationToken)
    {
        // Always builds a 10-turn context first and refines it only when history exists. Any
        // exception, including cancellation, becomes an empty context with IsSuccess false instead
        // of being thrown.
        try
        {
            _logger.LogInformation("开始构建对话上下文，用户: {0}, 会话: {1}", input.UserId, input.SessionId);

            // 构建对话上下文
            var context = await _conversationContextBuilder.BuildContextAsync(
                input.UserId,
                input.SessionId,
                input.Content,
                maxTurns: 10,
                cancellationToken: cancellationToken);

            // 使用上下文路由器进行智能路由决策
            if (context.TurnCount > 0)
            {
                // Habit Step 生产闭环：message_refs → 短指代 → 跳过 ContextRouter LLM + 收到引用开关
                ContextDecision decision;
                // Message ids referenced from input.Context mark a short operation on quoted text.
                // That case skips the ContextRouter call, and because NeedMoreHistory is false the
                // initial 10-turn build is kept.
                var mentionedRefIds = ChatTurnContextKeys.GetStringList(input.Context, "referenced_message_ids");
                if (mentionedRefIds.Count > 0
                    && MessageRefsShortOpDecisionGuard.LooksLikeShortOpOnCitedText(input.Content))
                {
                    _logger.LogInformation(
                        "message_refs short op: skip ContextRouter LLM (refs={RefCount}, input={Input})",
                        mentionedRefIds.Count,
                        input.Content);
                    decision = new ContextDecision
                    {
                        NeedMoreHistory = false,
                        TurnCount = 0,
                        MessageCount = 0,
                        Reason = "message_refs short op: skip ContextRouter LLM",
                    };
                }
                else
                {
                    // LastOrDefault gives null when the context has no turns.
                    var lastTurn = context.ConversationTurns.LastOrDefault();
                    decision = await _contextRouter.DecideContextDepthAsync(input.Content, lastTurn, cancellationToken, input.UserId, input.SessionId);
                }
                _logger.LogInformation("上下文路由决策: 需要历史={0}, 轮次={1}, 消息={2}, 原因={3}", decision.NeedMoreHistory, decision.TurnCount, decision.MessageCount, decision.Reason);

                // 如果需要更多历史，重新构建
                if (decision.NeedMoreHistory)
                {
                    // Message count takes precedence over turn count. For example, MessageCount
                    // 15, TurnCount 4 and 10 messages already loaded give maxTurns = max(4,
                    // (15+1)/2) = 8 and maxMessages = 15. The turn branch runs only when the
                    // message count needs no growth.
                    if (decision.MessageCount > context.MessageCount)
                    {
                        // 基于消息数重新构建，确保包含足够的消息
                        context = await _conversationContextBuilder.BuildContextAsync(
                            input.UserId,
                            input.SessionId,
                            input.Content,
                            maxTurns: Math.Max(decision.TurnCount, (decision.MessageCount + 1) / 2),
                            cancellationToken: cancellationToken, maxMessages: decision.MessageCount);
                    }
                    else if (decision.TurnCount > context.TurnCount)
                    {
                        context = await _conversationContextBuilder.BuildContextAsync(
                            input.UserId,
                            input.SessionId,
                            input.Content,
                            maxTurns: decision.TurnCount,
                            cancellationToken: cancellationToken);
                    }
                }
            }

            _logger.LogInformation("对话上下文构建完成，轮次: {0}, Token数: {1}", context.TurnCount, context.EstimatedTokenCount);

            return context;
        }
        catch (Exception ex)
        {
            // Also catches OperationCanceledException, so cancellation during context building
            // returns this fallback context instead of throwing.
            _logger.LogError(ex, "构建对话上下文失败");

            // 返回空的上下文而不是抛出异常
            return new ConversationContext
            {
                UserId = input.UserId,
                SessionId = input.SessionId,
                CurrentInput = input.Content,
                ConversationTurns = new List<ConversationTurn>(),
                Summary = "无法获取对话历史",
                EstimatedTokenCount = 0,
                TurnCount = 0,
                MessageCount = 0,
                BuiltAt = DateTime.UtcNow,
                IsSuccess = false,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Exactly one counter is incremented per call, and the order of checks decides which one: a
    /// Source containing "tool" counts as a tool call before "refuse" is checked, so "tool_refuse"
    /// is a tool call. Null, blank or unmatched sources count as an LLM fallback.
    /// </summary>
    private void RecordGrowthFromAgentSource(string? source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            _growthMetrics.RecordLlmFallback();
            return;
        }

        if (source.Contains("tool", StringComparison.OrdinalIgnoreCase)
            || source == "system_clock" || source == "tool_execution")
        {
            _growthMetrics.RecordToolCall();
            return;
        }

        if (source.Contains("refuse", StringComparison.OrdinalIgnoreCase)
            || source == "capability_refuse")
        {
            _growthMetrics.RecordFactRefuse();
            return;
        }

        if (source is "reflex" or "reflex_template" or "habit_step")
        {
            _growthMetrics.RecordReflexHit();
            return;
        }

        _growthMetrics.RecordLlmFallback();
    }

    private void RecordReflexInteraction(string action, UserInput input, object payload)
    {
        // Does nothing when no interaction event store was supplied.
        _interactionEventStore?.Record(new InteractionEventRecord
        {
            UserId = input.UserId,
            SessionId = input.SessionId,
            Category = "reflex",
            Action = action,
            Payload = payload,
        });
    }

    private void FlushGrowthSnapshot(UserInput input)
    {
        // The snapshot holds running totals of this metrics instance, not per-turn deltas.
        var snap = _growthMetrics.Snapshot();
        _interactionEventStore?.Record(new InteractionEventRecord
        {
            UserId = input.UserId,
            SessionId = input.SessionId,
            Category = "growth",
            Action = "growth.snapshot",
            Payload = new
            {
                snap.ReflexHits,
                snap.ReflexBlocked,
                snap.ToolCalls,
                snap.LlmFallbacks,
                snap.FactRefuse,
            },
        });
    }

    /// <summary>语音轮在后台转写未完成时，避免把「[语音]」字面量计入对话摘要。</summary>
    private static string ExpandVoiceContentForDigest(string? content)
    {
        // Blank input comes back as-is, or as empty when null. Only the three placeholder strings,
        // compared after trimming, are replaced; all other content is returned untrimmed.
        if (string.IsNullOrWhiteSpace(content))
            return content ?? string.Empty;
        var t = content.Trim();
        if (t == "[语音]" || t == "[Voice]" || t == "[voice]")
            return "（语音消息，转写未就绪）";
        return content;
    }
}
