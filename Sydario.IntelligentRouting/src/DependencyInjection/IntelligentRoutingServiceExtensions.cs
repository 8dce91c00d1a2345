/*
 * Wires the intelligent routing subsystem into a Microsoft.Extensions.DependencyInjection
 * container and configures its options. AddIntelligentRouting adds singleton registrations, many
 * through factory lambdas that pick each constructor argument from the provider. An argument
 * fetched with GetRequiredService makes resolution throw when the container lacks that service,
 * while one fetched with GetService arrives as null. No factory runs during registration: each
 * runs on the first resolve of its service, and that instance is then shared by every consumer.
 * The two AddIntelligentRoutingConfiguration overloads feed IntelligentRoutingOptions through the
 * options system, and RegisterAllTools builds three tools and hands them to a tool registration
 * service one after another.
 */
namespace Sydario.IntelligentRouting.DependencyInjection;

using Sydario.IntelligentRouting.AB;
using Sydario.IntelligentRouting.Brain;
using Sydario.IntelligentRouting.Core;
using Sydario.IntelligentRouting.Context;
using Sydario.IntelligentRouting.Feedback;
using Sydario.IntelligentRouting.Knowledge;
using Sydario.IntelligentRouting.Models;
using Sydario.IntelligentRouting.Intent;
using Sydario.IntelligentRouting.IntentVector;
using Sydario.IntelligentRouting.Orchestration;
using Sydario.IntelligentRouting.Prompt;
using Sydario.IntelligentRouting.Prompt.Growth;
using Sydario.IntelligentRouting.Prompt.Pack;
using Sydario.IntelligentRouting.Prompt.Recipe;
using Sydario.IntelligentRouting.Prompt.Reasoning;
using Sydario.IntelligentRouting.Memory;
using Sydario.IntelligentRouting.Policy;
using Sydario.IntelligentRouting.Evolution;
using Sydario.IntelligentRouting.Profile;
using Sydario.IntelligentRouting.Proactive;
using Sydario.IntelligentRouting.SystemClock;
using Sydario.IntelligentRouting.Tools;
using Sydario.IntelligentRouting.Shell;
using Sydario.IntelligentRouting.Telemetry;
using Sydario.IntelligentRouting.Utils;
using Sydario.IntelligentRouting.Reflex;
using Sydario.IntelligentRouting.Habit;
using Sydario.PostgreSQL;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Sydario.ModelTraining.API;
using Sydario.ModelManagement.Interfaces;
using Sydario.ModelTraining.Services;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Ollama;

/// <summary>
/// 智能路由器服务扩展
/// </summary>
public static class IntelligentRoutingServiceExtensions
{
    /// <summary>
    /// 添加智能路由器服务
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <returns>服务集合</returns>
    public static IServiceCollection AddIntelligentRouting(this IServiceCollection services)
    {
        // A/B 测试管理器：把路由偏好 NudgeUp/NudgeDown 的闭环反馈
        // 从累积器推进到 Treatment 驱动（达样本量+统计显著才晋升 main），并持久化实验状态。
        services.AddSingleton<AbTestManager>(provider =>
        {
            // The logger and the PostgreSQL service are both required here, so resolving
            // AbTestManager throws if either has no registration; the RouterBrain factory later
            // fetches this single instance with GetService.
            var logger = provider.GetRequiredService<IWslContainerdLogger>();
            var hub = provider.GetRequiredService<Sydario.PostgreSQL.IPostgreSQLService>();
            return new AbTestManager(logger, hub);
        });

        // 路由纵深防护：分级决策短路（启用 + 各层阈值）
        services.AddSingleton<DecisionTierOptions>();

        // 路由演化可调项：ExemplarMiner 最低高置信路由次数
        services.AddSingleton<EvolutionOptions>();

        // 分类器规格晋升参数：AccuracyGate / CalibrationScorer
        services.AddSingleton<ClassifierGraduationOptions>();

        // 语言路由选项与提供者
        services.AddSingleton<LanguageRouterOptions>();
        // Registered as a type pair, so the container picks the PromptLocaleProvider constructor
        // and fills its parameters; the RouterBrain factory passes this one instance to both
        // AwakeningPromptManager and RouterBrain.
        services.AddSingleton<IPromptLocaleProvider, PromptLocaleProvider>();
        // Prompt 契约 v1
        services.AddSingleton<PromptBudgetManager>();
        // One IPromptPackService instance is passed to the composer, the growth job, the language
        // and context routers, the summarizer, the evolution service, ActionExecutor and
        // RouterBrain, so every one of them works against the same object.
        services.AddSingleton<IPromptPackService, PromptPackService>();
        services.AddSingleton<IPromptRecipeRegistry, StaticPromptRecipeRegistry>();
        services.AddSingleton<IPromptScenarioResolver, PromptScenarioResolver>();
        // RouterBrain fetches the escalator with GetRequiredService, so this registration must
        // stay for RouterBrain to be built.
        services.AddSingleton<IReasoningEscalator, ReasoningEscalator>();
        // Prompt 契约 v2：禁令记忆 / 遥测 / 自增长
        services.AddSingleton<PromptSlotTelemetry>();
        services.AddSingleton<PromptPromotionGate>();
        // Keyed by the concrete PromptGrowthJob type; inference manager, user preferences and
        // model configuration come through GetService, so the job is still built, with nulls, when
        // they are not registered, unlike RouterBrain, which requires all three.
        services.AddSingleton(provider => new PromptGrowthJob(
            provider.GetRequiredService<IPromptPackService>(),
            provider.GetRequiredService<IWslContainerdLogger>(),
            provider.GetRequiredService<PromptSlotTelemetry>(),
            provider.GetService<IOllamaInferenceManager>(),
            provider.GetService<IUserPreferencesService>(),
            provider.GetService<IModelConfigurationService>()));
        // The composer receives exactly the logger, budget manager and pack service; RouterBrain,
        // ActionExecutor and AwakeningPromptManager all share this instance.
        services.AddSingleton<IPromptComposer>(provider => new PromptComposer(
            provider.GetRequiredService<IWslContainerdLogger>(),
            provider.GetRequiredService<PromptBudgetManager>(),
            provider.GetRequiredService<IPromptPackService>()));
        // 人格预算：IPersonaContextBuilder / IRoutingSessionStateStore / IContinuityHeaderBuilder
        services.AddSingleton<IPersonaContextBuilder, PersonaContextBuilder>();
        // The session state store is given to ContinuityHeaderBuilder below and also straight to
        // AwakeningPromptManager, so both hold the same store instance.
        services.AddSingleton<IRoutingSessionStateStore, RoutingSessionStateStore>();
        // PostgreSQL and ILatestDigestLookup are optional here; with no ILatestDigestLookup
        // registration the builder receives null for it.
        services.AddSingleton<IContinuityHeaderBuilder>(provider => new ContinuityHeaderBuilder(
            provider.GetRequiredService<IRoutingSessionStateStore>(),
            provider.GetRequiredService<IWslContainerdLogger>(),
            provider.GetService<Sydario.PostgreSQL.IPostgreSQLService>(),
            provider.GetService<ILatestDigestLookup>()));

        // TOC 贴合握手：AgentProfile 仓储 + 发布闸 + 合规 overlay
        services.AddSingleton<IAgentProfileRepository>(provider => new AgentProfileRepository(
            provider.GetRequiredService<IWslContainerdLogger>(),
            provider.GetService<Sydario.PostgreSQL.IPostgreSQLService>()));
        services.AddSingleton<IProfilePublishGate, TocProfilePublishGate>();
        // A later registration of ICompliancePromptOverlay would replace this one for single
        // resolves, because the container returns the last registration of a service type.
        services.AddSingleton<ICompliancePromptOverlay, NullCompliancePromptOverlay>();
        // 身份维护（改名/语气）服务
        services.AddSingleton<IAgentIdentityService, AgentIdentityService>();

        // 记忆写入前净化（敏感信息不入长期记忆）
        services.AddSingleton<MemoryStoragePolicy>();

        // 本机风格学习（语气/格式指示注入对话，端侧人格适应）
        services.AddSingleton<IStyleLearningService, StyleLearningService>();

        // 最终路由策略数据层（四类：反射/快路由/重推理注入/自蒸馏 各一张表）
        services.AddSingleton<RoutingStrategyRepository>(provider =>
        {
            // PostgreSQL is fetched with GetService, so the repository is built with a null hub
            // when the database service is absent, whereas AbTestManager requires it.
            var logger = provider.GetRequiredService<IWslContainerdLogger>();
            var hub = provider.GetService<Sydario.PostgreSQL.IPostgreSQLService>();
            return new RoutingStrategyRepository(logger, hub);
        });
        // 路由策略提供者（thinking + 自适应 k 的写盘代理，供 RouterBrain 消费）
        services.AddSingleton<IRoutingStrategyProvider, RoutingStrategyProvider>();

        // 路由可审计性：每次路由决策的结构化记录器
        services.AddSingleton<IRouterPolicyEngine, RouterPolicyEngine>();
        // 路由策略演化层（过程 A —— 闭环改进）：业务层调一次 API 即可完成"采样→挖掘→快判→验收→自蒸馏→反射"
        services.AddSingleton<IRoutingEvolutionService>(provider =>
        {
            // The strategy repository, tool registry, policy engine and evolution options are
            // required; everything else fetched in this factory is optional and may reach the
            // constructor as null.
            var logger = provider.GetRequiredService<IWslContainerdLogger>();
            var strategyRepository = provider.GetRequiredService<RoutingStrategyRepository>();
            var toolRegistry = provider.GetRequiredService<IToolRegistry>();
            var policyEngine = provider.GetRequiredService<IRouterPolicyEngine>();
            var hub = provider.GetService<Sydario.PostgreSQL.IPostgreSQLService>();
            var evolutionOptions = provider.GetRequiredService<EvolutionOptions>();
            // 推理基座（自蒸馏/印象/剪枝适格判定依赖；与 RouterBrain 同一取用方式）
            var inferenceManager = provider.GetService<IOllamaInferenceManager>();
            var userPreferences = provider.GetService<IUserPreferencesService>();
            var modelConfig = provider.GetService<IModelConfigurationService>();
            // 人格差距补全：发布闸 + 贴合正文仓储
            var profileRepository = provider.GetService<IAgentProfileRepository>();
            var publishGate = provider.GetService<IProfilePublishGate>();
            var packService = provider.GetService<IPromptPackService>();
            // The arguments are positional, so a change to the RoutingEvolutionService constructor
            // needs this list kept in the same order as its signature.
            return new RoutingEvolutionService(logger, strategyRepository, toolRegistry, policyEngine, hub, evolutionOptions, inferenceManager, userPreferences, modelConfig, profileRepository, publishGate, packService);
        });

        // 处理工具系统服务
        services.AddSingleton<ISystemClock, SystemClockService>();
        // v2 内置工具：system.datetime / date.resolve /
        // conversation.recall / shell.command
        services.AddSingleton(provider => new SystemDateTimeTool(
            provider.GetRequiredService<ISystemClock>(),
            provider.GetRequiredService<IWslContainerdLogger>()));
        // The date resolver and the date-time tool share the single ISystemClock instance, so both
        // read time from the same clock.
        services.AddSingleton(provider => new DateResolveTool(
            provider.GetRequiredService<ISystemClock>(),
            provider.GetRequiredService<IWslContainerdLogger>()));
        // Conversation recall requires PostgreSQL outright, unlike several services above that
        // accept its absence.
        services.AddSingleton(provider => new ConversationRecallTool(
            provider.GetRequiredService<IPostgreSQLService>(),
            provider.GetRequiredService<IWslContainerdLogger>()));
        services.AddSingleton(provider => new IdentityRenameTool(
            provider.GetRequiredService<IAgentIdentityService>(),
            provider.GetRequiredService<IWslContainerdLogger>()));
        // ToolRegistrationService takes the inference tool from the container and discovers the
        // model-management tool there.
        services.AddSingleton(provider => new OllamaInferenceTool(
            provider.GetRequiredService<IOllamaInferenceManager>(),
            provider.GetRequiredService<IWslContainerdLogger>(),
            provider.GetService<OllamaModelResidentService>()));
        // Requires IModelManagementService; resolving this tool throws without it.
        services.AddSingleton(provider => new ModelManagementTool(
            provider.GetRequiredService<IModelManagementService>(),
            provider.GetRequiredService<IWslContainerdLogger>()));
        // The shell services are type pairs whose constructors the container fills; the progress
        // bridge singleton ends up shared by ShellCommandTool and ActionExecutor.
        services.AddSingleton<IShellRiskClassifier, ShellRiskClassifier>();
        services.AddSingleton<IShellCommandConsentService, DefaultShellCommandConsentService>();
        services.AddSingleton<IShellCommandRunStore, ShellCommandRunStore>();
        services.AddSingleton<IShellCommandProgressBridge, ShellCommandProgressBridge>();
        services.AddSingleton<IShellCommandExecutor, ShellCommandExecutor>();
        services.AddSingleton(provider => new ShellCommandTool(
            provider.GetRequiredService<IShellCommandExecutor>(),
            provider.GetRequiredService<IWslContainerdLogger>(),
            provider.GetRequiredService<IShellCommandProgressBridge>()));
        // RouterBrain requires the inference manager, user preferences, model configuration, clock
        // and the prompt services, while training, inference, metrics, A/B testing, the knowledge
        // catalog, habit inference and the resident-model service are optional and may be null.
        services.AddSingleton<RouterBrain>(provider =>
        {
            var inferenceManager = provider.GetRequiredService<IOllamaInferenceManager>();
            var logger = provider.GetRequiredService<IWslContainerdLogger>();
            var toolRegistry = provider.GetRequiredService<IToolRegistry>();
            // User preferences and model configuration are required here, whereas most other
            // factories in this method fetch them with GetService and tolerate their absence.
            var userPreferences = provider.GetRequiredService<IUserPreferencesService>();
            var modelConfig = provider.GetRequiredService<IModelConfigurationService>();
            var clock = provider.GetRequiredService<ISystemClock>();
            var policyEngine = provider.GetRequiredService<IRouterPolicyEngine>();
            var strategyProvider = provider.GetRequiredService<IRoutingStrategyProvider>();
            var tierOptions = provider.GetRequiredService<DecisionTierOptions>();
            var temporalNormalizer = provider.GetService<ITemporalNormalizer>();
            var localeProvider = provider.GetRequiredService<IPromptLocaleProvider>();
            var compliance = provider.GetRequiredService<ICompliancePromptOverlay>();
            var promptComposer = provider.GetRequiredService<IPromptComposer>();
            var personaContextBuilder = provider.GetRequiredService<IPersonaContextBuilder>();
            var continuityHeaderBuilder = provider.GetRequiredService<IContinuityHeaderBuilder>();
            var sessionStateStore = provider.GetRequiredService<IRoutingSessionStateStore>();
            // AwakeningPromptManager, RouterDecisionParser and ActionExecutor are created with
            // new, not resolved, so only this RouterBrain holds them and the container cannot hand
            // them out separately.
            var awakeningPromptManager = new AwakeningPromptManager(logger, toolRegistry, strategyProvider, clock, localeProvider, compliance, promptComposer, personaContextBuilder, continuityHeaderBuilder, sessionStateStore, provider.GetRequiredService<IPromptPackService>(), provider.GetRequiredService<IPromptScenarioResolver>(), provider.GetRequiredService<IPromptRecipeRegistry>(), provider.GetService<ISessionRollingDigestStore>());
            var decisionParser = new RouterDecisionParser(logger);
            // ActionExecutor gets the optional temporal normalizer and interaction event store;
            // both have registrations later in this method, so with this method applied they
            // resolve to those singletons.
            var actionExecutor = new ActionExecutor(toolRegistry, inferenceManager, userPreferences, modelConfig, logger, clock, temporalNormalizer, promptComposer, personaContextBuilder, provider.GetService<IShellCommandProgressBridge>(), provider.GetService<IInteractionEventStore>(), provider.GetRequiredService<IPromptPackService>(), provider.GetService<OllamaModelResidentService>());
            var classifierGraduationOptions = provider.GetRequiredService<ClassifierGraduationOptions>();
            var inferenceService = provider.GetService<IModelInferenceService>();
            var trainingService = provider.GetService<IModelTrainingService>();
            var inferenceMetricsService = provider.GetService<RoutingInferenceMetricsService>();
            // AbTestManager is registered earlier in this method, so this lookup returns that
            // singleton whenever this method has run.
            var abTestManager = provider.GetService<AbTestManager>();
            // Prompt 契约 v2
            var promptPackService = provider.GetRequiredService<IPromptPackService>();
            var scenarioResolver = provider.GetRequiredService<IPromptScenarioResolver>();
            var recipeRegistry = provider.GetRequiredService<IPromptRecipeRegistry>();
            var conversationDigestStore = provider.GetService<Sydario.IntelligentRouting.Context.ISessionRollingDigestStore>();
            // The knowledge catalog, reasoning escalator, slot telemetry, habit inferrer and
            // resident-model service are looked up inline; only the escalator and telemetry are
            // required, the rest pass through as null when absent.
            return new RouterBrain(inferenceManager, awakeningPromptManager, decisionParser, actionExecutor, toolRegistry, userPreferences, modelConfig, logger, inferenceService, trainingService, inferenceMetricsService, abTestManager, policyEngine, strategyProvider, tierOptions, classifierGraduationOptions, localeProvider, provider.GetService<Sydario.IntelligentRouting.Capability.IKnowledgeRoutingCatalog>(), provider.GetRequiredService<IReasoningEscalator>(), promptPackService, provider.GetRequiredService<Sydario.IntelligentRouting.Prompt.Growth.PromptSlotTelemetry>(), provider.GetService<IHabitStepInferrer>(), provider.GetService<OllamaModelResidentService>());
        });

        // 注册会话质量指标记录器
        services.AddSingleton<Sydario.IntelligentRouting.Core.GrowthRuntimeMetrics>();

        // The event store accepts a null PostgreSQL service; ActionExecutor,
        // ReflexTemplateExecutor and the router all fetch it with GetService, so they share this
        // instance.
        services.AddSingleton<IInteractionEventStore>(provider =>
        {
            var postgreSql = provider.GetService<IPostgreSQLService>();
            var logger = provider.GetRequiredService<IWslContainerdLogger>();
            return new InteractionEventStore(postgreSql, logger);
        });
        // Registered under its concrete type; the router factory resolves ReflexTemplateExecutor
        // by that exact type with GetRequiredService, so registering it only under an interface
        // would make that resolve throw.
        services.AddSingleton(provider =>
        {
            var toolRegistry = provider.GetRequiredService<IToolRegistry>();
            var logger = provider.GetRequiredService<IWslContainerdLogger>();
            var interactionEventStore = provider.GetService<IInteractionEventStore>();
            return new ReflexTemplateExecutor(toolRegistry, logger, interactionEventStore);
        });

        // Every argument after the logger is named, so the order of the optional parameters
        // doesn't matter. The root provider is handed in, and it lives as long as this singleton
        // does.
        services.AddSingleton<IIntelligentRouter>(provider =>
        {
            // Building the router pulls in ReflexManager, which requires the model training and
            // inference services, and ConversationContextBuilder, which requires PostgreSQL, so
            // the router cannot be built without them even though RouterBrain treats training and
            // inference as optional.
            return new EnhancedIntelligentRouter(
                provider.GetRequiredService<RouterBrain>(),
                provider.GetRequiredService<ReflexManager>(),
                provider.GetRequiredService<IToolRegistrationService>(),
                provider.GetRequiredService<ConversationContextBuilder>(),
                provider.GetRequiredService<ContextRouter>(),
                provider.GetRequiredService<ConversationStateManager>(),
                provider.GetRequiredService<ILanguageRouter>(),
                provider.GetRequiredService<IWslContainerdLogger>(),
                serviceProvider: provider,
                growthMetrics: provider.GetRequiredService<Sydario.IntelligentRouting.Core.GrowthRuntimeMetrics>(),
                reflexTemplateExecutor: provider.GetRequiredService<Sydario.IntelligentRouting.Reflex.ReflexTemplateExecutor>(),
                interactionEventStore: provider.GetService<Sydario.IntelligentRouting.Telemetry.IInteractionEventStore>());
        });

        // The tool registry is registered after factories that request it; this works because
        // factories run only on first resolve, after the provider is built from the whole
        // collection.
        services.AddSingleton<IToolRegistry, ToolRegistry>();
        services.AddSingleton<IToolExecutor, EnhancedToolExecutor>();
        services.AddSingleton<IDatabaseSelector, IntelligentDatabaseSelector>();

        // 在注册上下文路由与语言路由器时，确保通过 WslContainerd 获取上下文路由所需的推理模型（不直连 Ollama CLI）
        // 先注册语言路由器与依赖，再注册上下文路由器
        services.AddSingleton<LanguageDetectionService>();
        // The language router requires the model management and Ollama services; its options,
        // persona builder and pack service come through GetService, though all three are
        // registered in this method.
        services.AddSingleton<ILanguageRouter>(p => new LanguageRouter(
            p.GetRequiredService<IWslContainerdLogger>(),
            p.GetRequiredService<LanguageDetectionService>(),
            p.GetRequiredService<IModelManagementService>(),
            p.GetRequiredService<IOllamaService>(),
            p.GetService<LanguageRouterOptions>(),
            p.GetService<IPersonaContextBuilder>(),
            p.GetService<IPromptPackService>()));

        // ConversationContextBuilder requires PostgreSQL, and the router requires this builder.
        services.AddSingleton(provider =>
        {
            var postgreSql = provider.GetRequiredService<IPostgreSQLService>();
            var logger = provider.GetRequiredService<IWslContainerdLogger>();
            return new ConversationContextBuilder(postgreSql, logger);
        });
        services.AddSingleton(provider =>
        {
            var inferenceManager = provider.GetRequiredService<IOllamaInferenceManager>();
            var logger = provider.GetRequiredService<IWslContainerdLogger>();
            var preferences = provider.GetService<IUserPreferencesService>();
            var modelConfig = provider.GetService<IModelConfigurationService>();
            var policyEngine = provider.GetService<IRouterPolicyEngine>();
            var packService = provider.GetService<IPromptPackService>();
            // Only the inference manager and logger are required; the other five arguments come
            // via GetService and may be null.
            return new ContextRouter(inferenceManager, logger, preferences, modelConfig, policyEngine, packService, provider.GetService<ISessionRollingDigestStore>());
        });
        services.AddSingleton(provider =>
        {
            var logger = provider.GetRequiredService<IWslContainerdLogger>();
            return new ConversationStateManager(logger);
        });
        // 会话滚动摘要
        services.AddSingleton<ISessionRollingDigestStore, SessionRollingDigestStore>();
        // Registered under its concrete type and requires the digest store registered just above.
        services.AddSingleton(provider =>
        {
            var inferenceManager = provider.GetRequiredService<IOllamaInferenceManager>();
            var logger = provider.GetRequiredService<IWslContainerdLogger>();
            var digestStore = provider.GetRequiredService<ISessionRollingDigestStore>();
            var preferences = provider.GetService<IUserPreferencesService>();
            var modelConfig = provider.GetService<IModelConfigurationService>();
            return new SessionRollingDigestService(inferenceManager, logger, digestStore, preferences, modelConfig);
        });
        services.AddSingleton<IIntentAnalyzer, IntentAnalyzer>();
        services.AddSingleton<IModelSelector, IntelligentModelSelector>();
        services.AddSingleton<IReflexConditionedInputFactory>(provider => new ReflexConditionedInputFactory(
            provider.GetRequiredService<IWslContainerdLogger>(),
            provider.GetService<IPostgreSQLService>(),
            provider.GetService<IPersonaContextBuilder>()));
        // The constructor takes logger, inference, training, notifier, input factory, an order
        // different from the lookups above; the training notifier and conditioned-input factory
        // are optional.
        services.AddSingleton(provider =>
        {
            var logger = provider.GetRequiredService<IWslContainerdLogger>();
            var modelManager = provider.GetRequiredService<IModelTrainingService>();
            var inferenceService = provider.GetRequiredService<IModelInferenceService>();
            var trainingNotifier = provider.GetService<ITrainingLifecycleNotifier>();
            var reflexConditionedInputFactory = provider.GetService<IReflexConditionedInputFactory>();
            return new ReflexManager(logger, inferenceService, modelManager, trainingNotifier, reflexConditionedInputFactory);
        });
        // 记忆写入路径：习惯步骤推断服务（REST 端点 / BFF 零本地推理调用）
        services.AddSingleton<IHabitStepInferrer, HabitStepInferrer>();

        // 意图向量（单源 Milvus）：配置（纯类，随 options 同步解析一次） + 查询向量化器 +
        // 技能索引（Milvus 原生 TopK ANN + 双写 msg_semantic_index）+ 匹配器 + 自动成长器。
        services.AddSingleton<IntentVectorOptions>(sp =>
            IntentVectorOptions.From(sp.GetService<IConfiguration>()));
        // Embedding generation requires the inference manager; the resident-model service is
        // optional.
        services.AddSingleton<IIntentEmbeddingGenerator>(provider =>
            new OllamaIntentEmbeddingGenerator(
                provider.GetRequiredService<IOllamaInferenceManager>(),
                provider.GetRequiredService<IWslContainerdLogger>(),
                provider.GetService<OllamaModelResidentService>()));
        services.AddSingleton<IIntentSkillIndex, MilvusIntentSkillIndex>();
        services.AddSingleton<IIntentVectorMatcher, IntentVectorMatcher>();
        services.AddSingleton<IIntentExemplarGrowth, IntentExemplarGrowth>();
        services.AddSingleton<ITemporalNormalizer, TemporalNormalizer>();
        // The summarizer requires the inference manager and logger; pack service, preferences and
        // model configuration are optional.
        services.AddSingleton<IConversationSummarizer>(provider =>
            new ConversationSummarizer(provider.GetRequiredService<IOllamaInferenceManager>(),
                                      provider.GetRequiredService<IWslContainerdLogger>(),
                                      provider.GetService<IPromptPackService>(),
                                      provider.GetService<IUserPreferencesService>(),
                                      provider.GetService<IModelConfigurationService>()));
        services.AddSingleton<IContextCompressionService, ContextCompressionService>();
        // The fourth constructor argument is the tool registry, held in a local named
        // actionExecutor; PostgreSQL is optional here.
        services.AddSingleton<IContextAwareDialogueManager>(provider =>
        {
            var contextCompressionService = provider.GetRequiredService<IContextCompressionService>();
            var conversationSummarizer = provider.GetRequiredService<IConversationSummarizer>();
            var logger = provider.GetRequiredService<IWslContainerdLogger>();
            var actionExecutor = provider.GetRequiredService<IToolRegistry>();
            var postgreSqlService = provider.GetService<IPostgreSQLService>();

            return new ContextAwareDialogueManager(contextCompressionService, conversationSummarizer, logger, actionExecutor, postgreSqlService);
        });
        
        // 工具注册服务已经使用IToolRegistrationService
        services.AddSingleton<IToolRegistrationService, ToolRegistrationService>();
        services.AddSingleton<ToolExecutionStrategyManager>();
        services.AddSingleton<ToolExecutionMonitor>();
        
        // 工具注册将在应用程序启动时通过IHostedService或启动时显式调用
        // 这里不再自动注册工具，让应用程序决定何时注册
        
        // 性能优化组件
        services.AddSingleton<ICacheManager, CacheManager>();
        services.AddSingleton<IPerformanceMonitor, PerformanceMonitor>();
        
        // 注册编排器服务
        services.AddSingleton<DialogueOrchestrator>();
        services.AddSingleton<IFeedbackChipCatalog, FeedbackChipCatalog>();
        services.AddSingleton<IProactiveSessionOpenService, ProactiveSessionOpenService>();
        
        // 注册内存缓存
        services.AddMemoryCache();
        
        // Returning the same collection lets callers chain further registrations.
        return services;
    }

    /// <summary>
    /// 注册所有工具
    /// </summary>
    /// <param name="service">工具注册服务</param>
    /// <param name="provider">服务提供者</param>
    private static async Task RegisterAllTools(IToolRegistrationService service, IServiceProvider provider)
    {
        // Tools are registered one at a time, each awaited before the next; an exception from any
        // step is caught and logged, not rethrown, so tools registered before the failing step
        // stay registered.
        try
        {
            // 注册AI推理工具，使用WslContainerd.Ollama进行AI推理
            var ollamaInferenceManager = provider.GetRequiredService<IOllamaInferenceManager>();
            var logger = provider.GetRequiredService<IWslContainerdLogger>();
            // Each tool here is a new instance, separate from the singleton tools of the same
            // types registered in AddIntelligentRouting.
            await service.RegisterToolAsync(new OllamaInferenceTool(ollamaInferenceManager, logger, provider.GetService<OllamaModelResidentService>()));
            
            // 注册系统日期时间工具
            var systemClock = provider.GetRequiredService<ISystemClock>();
            await service.RegisterToolAsync(new SystemDateTimeTool(systemClock, logger));
            
            // 注册模型管理工具
            var modelManager = provider.GetRequiredService<IModelManagementService>();
            await service.RegisterToolAsync(new ModelManagementTool(modelManager, logger));
            
            // The count comes from GetRegisteredTools after the three registrations, so it covers
            // every tool the service holds, including any registered before this call.
            logger.LogInformation("工具注册完成，已注册 {0} 个工具", service.GetRegisteredTools().Count());
        }
        catch (Exception ex)
        {
            // The logger is resolved again because the one from the try block is out of scope
            // here.
            var logger = provider.GetRequiredService<IWslContainerdLogger>();
            logger.LogError(ex, "工具注册失败");
        }
    }
    
    /// <summary>
    /// 添加智能路由器配置
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="configureOptions">配置委托</param>
    /// <returns>服务集合</returns>
    public static IServiceCollection AddIntelligentRoutingConfiguration(this IServiceCollection services, 
        Action<IntelligentRoutingOptions> configureOptions)
    {
        // Configure only stores the delegate; it runs when the IntelligentRoutingOptions value is
        // first built, in order with any other Configure calls for that type, so a later call
        // overwrites properties an earlier one set.
        services.Configure<IntelligentRoutingOptions>(configureOptions);
        return services;
    }
    
    /// <summary>
    /// 添加智能路由器配置（从配置文件）
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="configuration">配置</param>
    /// <returns>服务集合</returns>
    public static IServiceCollection AddIntelligentRoutingConfiguration(this IServiceCollection services, 
        Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // Defaults are written first and the bind runs last in the same delegate, so configuration
        // wins for every property it supplies; keys are matched at the root of the given
        // configuration, not under a section. Example: MaxToolCalls set to 8 gives 8, while no
        // such key keeps 5.
        services.Configure<IntelligentRoutingOptions>(options =>
        {
            // 设置默认配置
            options.EnableReflex = true;
            options.ReflexConfidenceThreshold = 0.8f;
            options.MaxToolCalls = 5;
            options.DefaultModelName = "qwen3.5:9b";
            options.EnablePerformanceMonitoring = true;
            // Thirty minutes stays unless the configuration carries a CacheTimeout value such as
            // 00:10:00, which binds to ten minutes.
            options.CacheTimeout = TimeSpan.FromMinutes(30);
            // Values present in the supplied configuration override the defaults above.
            configuration.Bind(options);
        });
        
        return services;
    }
}
