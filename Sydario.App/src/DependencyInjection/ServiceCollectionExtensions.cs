/*
 * Builds the application's dependency-injection graph in one extension method. It loads
 * appsettings.json plus environment variables, creates and bootstraps the data-path object, and
 * initializes the global log manager. It then registers options, container-runtime services,
 * PostgreSQL and Milvus, the Ollama managers, model management, knowledge base, memory tools,
 * routing, tools and training services. Nearly every registration is a factory lambda, so what it
 * names is resolved only when the container first builds that service, and order between such
 * registrations rarely matters. The steps that run immediately are the exception: path bootstrap,
 * LogManager.Initialize, the WSL options and logging adapter, and the Knowledge settings read into
 * locals. Shared state flows mainly through ISydarioDataPaths for directories, LoggingFactory for
 * per-area loggers, and the Ollama inference manager and WSL runtime singletons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Sydario.Logging;
using Sydario.Logging.Models;
using Sydario.Logging.Services;
using Sydario.IntelligentRouting.Governance;
using Sydario.IntelligentRouting.BackgroundAgent;

namespace Sydario.App.DependencyInjection;

/// <summary>
/// Static holder for the registration entry point and one private helper. It keeps no state of its
/// own, so everything it sets up lives in the IServiceCollection it is given or in the process-wide
/// LogManager.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds every application service to the given collection and returns that same collection.
    /// Each call adds its registrations again and calls LogManager.Initialize again, so it is meant
    /// to run once per collection.
    /// </summary>
    public static IServiceCollection AddApplicationServices(this IServiceCollection services)
    {
        // Only work done right now sits under this try: building configuration, path bootstrap,
        // log initialization, WSL option creation and the Add calls themselves. The factory
        // lambdas are only stored here, so exceptions they throw later, when the provider resolves
        // a service, are not caught or logged by this block.
        try
        {
            // First configuration root, built eagerly so sections can be bound during
            // registration. The JSON file is optional, so without it only environment variables
            // remain. Environment variables are added last and therefore override file keys of the
            // same name, for example AutoTraining__MinSamples overriding AutoTraining:MinSamples.
            var configuration = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                .AddEnvironmentVariables()
                .Build();

            // This root is the one registered as IConfiguration. Factories that read
            // IConfiguration, such as the warmup options, get it at resolution time, not the
            // second root built further down.
            services.AddSingleton<IConfiguration>(configuration);
            services.Configure<global::Sydario.ModelTraining.Configuration.AutoTrainingOptions>(configuration.GetSection("AutoTraining"));
            // Exposes the bound AutoTrainingOptions as a plain singleton so the trigger service
            // factory can take it directly. IOptions<T>.Value is created once and cached, so this
            // singleton keeps the values bound at first resolution even though the JSON file is
            // watched for changes.
            services.AddSingleton(sp => sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<global::Sydario.ModelTraining.Configuration.AutoTrainingOptions>>().Value);
            services.Configure<global::Sydario.ModelTraining.Configuration.PersonalLoraOptions>(configuration.GetSection("PersonalLora"));
            services.Configure<global::Sydario.App.Configuration.DebugSwitchOptions>(configuration.GetSection("DebugSwitch"));
            // DebugSwitchOptions becomes a plain singleton only after NormalizeForBuildChannel has
            // run on it. The object is the cached IOptions value itself, so once this factory has
            // run, readers of IOptions<DebugSwitchOptions> see the normalized fields too.
            services.AddSingleton(sp =>
            {
                var o = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<global::Sydario.App.Configuration.DebugSwitchOptions>>().Value;
                o.NormalizeForBuildChannel();
                return o;
            });
            // DebugSwitchService is built by constructor injection and is one of the required
            // arguments of StartupViewModel.
            services.AddSingleton<global::Sydario.App.Configuration.IDebugSwitchService, global::Sydario.App.Configuration.DebugSwitchService>();

            // Created with new rather than through the container, because
            // CreateWslContainerdOptions needs its RuntimeWslDir during registration, before any
            // provider exists.
            var paths = new global::Sydario.App.Configuration.SydarioDataPaths();
            // Apply must run before the instance is registered and before
            // CreateWslContainerdOptions reads RuntimeWslDir. Otherwise the WSL root and every
            // directory handed out through ISydarioDataPaths would come from a paths object that
            // has not been bootstrapped.
            global::Sydario.App.Configuration.SydarioPathBootstrap.Apply(paths);
            // Registered as an existing instance, so every consumer gets this exact object,
            // including the lambdas below that resolve ISydarioDataPaths. The container did not
            // create it and does not dispose it.
            services.AddSingleton<global::Sydario.App.Configuration.ISydarioDataPaths>(paths);
            services.AddSingleton<global::Sydario.App.Services.IDataRootMigrationService, global::Sydario.App.Services.DataRootMigrationService>();

            // Adds the Microsoft.Extensions.Logging services that supply the ILogger<T> instances
            // several factories below request. Those loggers are separate from the Sydario
            // LoggingFactory loggers.
            services.AddLogging();
            // Changing this constant moves both the global minimum and the PostgreSQL transport
            // level. The console transport stays pinned to Info regardless.
            const Sydario.Logging.Models.LogLevel sydarioLogLevel = Sydario.Logging.Models.LogLevel.Debug;
            var loggingConfig = new LoggingConfiguration
            {
                GlobalMinimumLevel = sydarioLogLevel,
                EnableAsyncProcessing = true,
                EnableStructuredLogging = true,
                EnablePerformanceMonitoring = true,
                EnableHealthCheckLogging = true,
                Transports = new List<TransportConfiguration>
                {
                    new()
                    {
                        Type = "Console",
                        IsEnabled = true,
                        MinimumLevel = Sydario.Logging.Models.LogLevel.Info
                    },
                    new()
                    {
                        Type = "PostgreSQL",
                        IsEnabled = true,
                        MinimumLevel = sydarioLogLevel,
                        ConnectionString = "Host=127.0.0.1;Port=5432;Database=sydario;Username=sydario;Password=change-me"
                    }
                }
            };
            // Must run before anything reads LogManager.Instance. The SydarioLoggingAdapter handed
            // to AddWslContainerdNet below is built eagerly from LogManager.Instance, and so is
            // every LoggingFactory the provider creates.
            LogManager.Initialize(loggingConfig);
            // LoggingFactory wraps LogManager.Instance as it stands when the singleton is first
            // resolved, which is after the Initialize call above. Most factories here ask it for
            // area loggers: Ollama, PostgreSQL, Milvus, model management, memory, routing and app.
            services.AddSingleton<LoggingFactory>(provider => new LoggingFactory(Sydario.Logging.LogManager.Instance));

            // Maintenance / retention service (default TTL = 15 days)
            services.AddSingleton(provider => new LogQueryService("Host=127.0.0.1;Port=5432;Database=sydario;Username=sydario;Password=change-me"));
            // The retention worker runs every 24 hours and keeps 15 days of logs. It also takes
            // ISydarioDataPaths, so it works on the data directories as well as the log query
            // service.
            services.AddHostedService(provider =>
            {
                // The retention worker is a hosted service, so the host builds it through this
                // lambda when it starts. That resolves LogQueryService and the paths singleton
                // even if nothing else asks for them.
                var qs = provider.GetRequiredService<LogQueryService>();
                // This local paths is resolved from the provider. It is the same instance
                // registered above, obtained through the container rather than captured from the
                // outer variable.
                var paths = provider.GetRequiredService<global::Sydario.App.Configuration.ISydarioDataPaths>();
                var logger = provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<global::Sydario.App.Services.LogRetentionBackgroundService>>();
                return new global::Sydario.App.Services.LogRetentionBackgroundService(qs, paths, logger, TimeSpan.FromHours(24), TimeSpan.FromDays(15));
            });

            // Intelligent routing persistence agent
            services.AddSingleton<CleanupService>(provider =>
            {
                // PostgreSQL and Milvus are registered further down. Because this is a factory,
                // they only need to exist by the time CleanupService is first requested.
                var logger = provider.GetRequiredService<LoggingFactory>().CreateIntelligentRoutingLogger();
                var pg = provider.GetRequiredService<Sydario.PostgreSQL.IPostgreSQLService>();
                var milvus = provider.GetRequiredService<WslContainerd.Milvus.IMilvusService>();
                return new CleanupService(logger, pg, milvus);
            });
            services.AddSingleton<AgentSchedulerHooks>(provider =>
            {
                // AgentSchedulerHooks only needs a routing-area logger, so building it touches no
                // container, database or runtime service.
                var logger = provider.GetRequiredService<LoggingFactory>().CreateIntelligentRoutingLogger();
                return new AgentSchedulerHooks(logger);
            });

            // IWslContainerdLogger is served by the app-area logger. The prompt pack, feedback
            // chip and shell executor factories reuse it, while AddWslContainerdNet gets its own
            // SydarioLoggingAdapter instead.
            services.AddSingleton<WslContainerd.Logging.Abstractions.IWslContainerdLogger>(provider =>
            {
                var loggingFactory = provider.GetRequiredService<LoggingFactory>();
                return loggingFactory.CreateAppLogger();
            });
            // The NVIDIA container, GPU and network services use constructor injection and are all
            // handed to StartupViewModel.
            services.AddSingleton<Services.INvidiaContainerService, Services.NvidiaContainerService>();
            services.AddSingleton<Services.IGpuService, Services.GpuService>();
            services.AddSingleton<Services.INetworkService, Services.NetworkService>();
            services.AddSingleton<Utils.SydarioContainerRunCustomizer>();
            // The interface is forwarded to the concrete singleton instead of getting its own
            // registration. Both IContainerRunCustomizer and SydarioContainerRunCustomizer
            // therefore resolve to one object, whereas AddSingleton<I, T> would create a second
            // one.
            services.AddSingleton<WslContainerd.Net.Abstractions.IContainerRunCustomizer>(sp => sp.GetRequiredService<Utils.SydarioContainerRunCustomizer>());
            // Runs now, not lazily. The WSL options are computed from the bootstrapped paths at
            // this point, so RuntimeWslDir is fixed for the runtime services for the life of this
            // collection.
            WslContainerd.Net.WslContainerdNetServiceCollectionExtensions.AddWslContainerdNet(
                services,
                CreateWslContainerdOptions(paths),
                new SydarioLoggingAdapter(LogManager.Instance, "WslContainerd"),
                null);

            // Container settings are registered as ready-made instances. LocalUserDataResetService
            // receives these same three option objects, so the image and container names it works
            // with match the ones the PostgreSQL, Ollama and Milvus services use.
            services.AddSingleton<WslContainerd.PostgreSQL.PostgreSQLServiceOptions>(new WslContainerd.PostgreSQL.PostgreSQLServiceOptions
            {
                ImageName = "sydario/postgres:15",
                ContainerName = "sydario-postgresql-v1",
                DefaultUser = "sydario",
                DefaultPassword = "change-me",
                DefaultDatabase = "sydario",
                ApplicationDatabase = "sydario"
            });
            services.AddSingleton<WslContainerd.Ollama.OllamaServiceOptions>(new WslContainerd.Ollama.OllamaServiceOptions
            {
                ImageName = "sydario/ollama:0.32.15",
                ContainerName = "sydario-ollama-v1"
            });
            services.AddSingleton<WslContainerd.Milvus.MilvusServiceOptions>(new WslContainerd.Milvus.MilvusServiceOptions
            {
                MilvusImageName = "sydario/milvus:v2.3.3",
                MilvusContainerName = "sydario-milvus-v1",
                EtcdContainerName = "sydario-etcd",
                MinioContainerName = "sydario-minio"
            });

            // The Sydario PostgreSQL service runs on the WSL containerd runtime with the options
            // above. This single instance is also the one given to the host port catalog, cleanup,
            // training persistence, data import and reset services.
            services.AddSingleton<Sydario.PostgreSQL.IPostgreSQLService>(provider =>
            {
                var loggingFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggingFactory.CreatePostgreSQLLogger();
                var runtime = provider.GetRequiredService<WslContainerd.Net.Abstractions.IWslContainerdRuntime>();
                var options = provider.GetRequiredService<WslContainerd.PostgreSQL.PostgreSQLServiceOptions>();
                return new Sydario.PostgreSQL.SydarioPostgreSQLService(logger, runtime, options);
            });

            // 宿主连通性单一真相注册表 +
            // 守卫（端口分配走此入口，与 WSL sshd 转发纳管联动）+ 出问题停机运行监控。
            services.AddSingleton<global::Sydario.App.Services.HostConnectivity.HostPortCatalog>(sp =>
                new global::Sydario.App.Services.HostConnectivity.HostPortCatalog(sp.GetRequiredService<Sydario.PostgreSQL.IPostgreSQLService>()));
            // The guard and the runtime monitor are built by constructor injection and passed to
            // StartupViewModel, while HostPortCatalog is built over the shared PostgreSQL service.
            services.AddSingleton<global::Sydario.App.Services.HostConnectivity.IHostConnectivityGuard,
                global::Sydario.App.Services.HostConnectivity.HostConnectivityGuard>();
            services.AddSingleton<global::Sydario.App.Services.HostConnectivity.HostConnectivityRuntimeMonitor>();

            // Milvus uses the WSL runtime and its own options. The knowledge vector store, cleanup
            // and reset services share this instance.
            services.AddSingleton<WslContainerd.Milvus.IMilvusService>(provider =>
            {
                var loggingFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggingFactory.CreateMilvusLogger();
                var runtime = provider.GetRequiredService<WslContainerd.Net.Abstractions.IWslContainerdRuntime>();
                var options = provider.GetRequiredService<WslContainerd.Milvus.MilvusServiceOptions>();
                return new WslContainerd.Milvus.MilvusService(logger, runtime, options);
            });

            // Among the Ollama managers, only the container manager takes OllamaServiceOptions.
            // The model and inference managers need only a logger, and the network manager adds
            // the runtime.
            services.AddSingleton<WslContainerd.Ollama.IOllamaContainerManager>(provider =>
            {
                var loggingFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggingFactory.CreateOllamaLogger();
                var runtime = provider.GetRequiredService<WslContainerd.Net.Abstractions.IWslContainerdRuntime>();
                var options = provider.GetRequiredService<WslContainerd.Ollama.OllamaServiceOptions>();
                return new WslContainerd.Ollama.OllamaContainerManager(logger, runtime, options);
            });

            services.AddSingleton<WslContainerd.Ollama.IOllamaModelManager>(provider =>
            {
                var loggingFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggingFactory.CreateOllamaLogger();
                return new WslContainerd.Ollama.OllamaModelManager(logger);
            });

            // This inference manager is the shared entry point for generation. The resident
            // service, OllamaService, knowledge LLM, document digester and the scoped inference
            // tool all resolve this one singleton.
            services.AddSingleton<WslContainerd.Ollama.IOllamaInferenceManager>(provider =>
            {
                var loggingFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggingFactory.CreateOllamaLogger();
                return new WslContainerd.Ollama.OllamaInferenceManager(logger);
            });

            // 后台常驻引导：aiModelsAutoLoadOnStartup 时拉起常驻集；
            // 直接以嵌入基座（IOllamaModelManager）走 keep_alive=-1 预热，覆盖「首选基座」之外的嵌入基座。
            services.AddSingleton(provider =>
            {
                // Registered under its concrete type only, so callers must ask for
                // OllamaModelResidentService itself. It is built on the shared inference manager.
                var logger = provider.GetRequiredService<LoggingFactory>().CreateOllamaLogger();
                return new WslContainerd.Ollama.OllamaModelResidentService(
                    provider.GetRequiredService<WslContainerd.Ollama.IOllamaInferenceManager>(), logger);
            });

            // 后台常驻硬件切换：偏好变化时据此重采 %AppData%\sydario\config\model-management\hardware-environment.json，
            // 并驱逐本地 Ollama 常驻模型、按新 CPU/GPU 策略重拉（不重装 Ollama）
            services.AddSingleton<WslContainerd.Ollama.IOllamaGpuManager>(provider =>
            {
                // The GPU and network managers are separate singletons so that OllamaService can
                // combine them. Only the network manager needs the WSL runtime.
                var loggingFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggingFactory.CreateOllamaLogger();
                return new WslContainerd.Ollama.OllamaGpuManager(logger);
            });

            services.AddSingleton<WslContainerd.Ollama.IOllamaNetworkManager>(provider =>
            {
                var loggingFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggingFactory.CreateOllamaLogger();
                var runtime = provider.GetRequiredService<WslContainerd.Net.Abstractions.IWslContainerdRuntime>();
                return new WslContainerd.Ollama.OllamaNetworkManager(logger, runtime);
            });

            // OllamaService aggregates all five manager singletons. Resolving it for the first
            // time therefore constructs each of them, including the container manager with its
            // runtime and options.
            services.AddSingleton<WslContainerd.Ollama.IOllamaService>(provider =>
            {
                var loggingFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggingFactory.CreateOllamaLogger();
                var containerManager = provider.GetRequiredService<WslContainerd.Ollama.IOllamaContainerManager>();
                var modelManager = provider.GetRequiredService<WslContainerd.Ollama.IOllamaModelManager>();
                var inferenceManager = provider.GetRequiredService<WslContainerd.Ollama.IOllamaInferenceManager>();
                var gpuManager = provider.GetRequiredService<WslContainerd.Ollama.IOllamaGpuManager>();
                var networkManager = provider.GetRequiredService<WslContainerd.Ollama.IOllamaNetworkManager>();
                return new WslContainerd.Ollama.OllamaService(logger, containerManager, modelManager, inferenceManager, gpuManager, networkManager);
            });

            // The configuration, user preferences and download history services are each given
            // ConfigDir joined with model-management, such as <ConfigDir>\model-management on
            // Windows, so they share one folder. Renaming the subfolder in only one of the three
            // factories would split them.
            services.AddSingleton<Sydario.ModelManagement.Interfaces.IModelConfigurationService>(provider =>
            {
                var loggerFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggerFactory.CreateModelManagementLogger();
                var dataPaths = provider.GetRequiredService<global::Sydario.App.Configuration.ISydarioDataPaths>();
                var configPath = Path.Combine(dataPaths.ConfigDir, "model-management");
                return new Sydario.ModelManagement.Services.ModelConfigurationService(logger, configPath);
            });
            services.AddSingleton<Sydario.ModelManagement.Interfaces.IModelIntegrityService, Sydario.ModelManagement.Services.ModelIntegrityService>();
            services.AddSingleton<Sydario.ModelManagement.Interfaces.IModelRecommendationService, Sydario.ModelManagement.Services.ModelRecommendationService>();

            services.AddSingleton<Sydario.ModelManagement.Interfaces.IUserPreferencesService>(provider =>
            {
                var loggerFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggerFactory.CreateModelManagementLogger();
                var dataPaths = provider.GetRequiredService<global::Sydario.App.Configuration.ISydarioDataPaths>();
                var configPath = Path.Combine(dataPaths.ConfigDir, "model-management");
                return new Sydario.ModelManagement.Services.UserPreferencesService(logger, configPath);
            });

            // 下载历史记录服务
            services.AddSingleton<Sydario.ModelManagement.Interfaces.IDownloadHistoryService>(provider =>
            {
                var loggerFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggerFactory.CreateModelManagementLogger();
                var dataPaths = provider.GetRequiredService<global::Sydario.App.Configuration.ISydarioDataPaths>();
                var configPath = Path.Combine(dataPaths.ConfigDir, "model-management");
                return new Sydario.ModelManagement.Services.DownloadHistoryService(logger, configPath);
            });

            // ModelManagementService combines the configuration, integrity, Ollama and preferences
            // singletons. The logger is its last constructor argument, unlike most services here.
            services.AddSingleton<Sydario.ModelManagement.Interfaces.IModelManagementService>(provider =>
            {
                var loggerFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggerFactory.CreateModelManagementLogger();
                var configService = provider.GetRequiredService<Sydario.ModelManagement.Interfaces.IModelConfigurationService>();
                var integrityService = provider.GetRequiredService<Sydario.ModelManagement.Interfaces.IModelIntegrityService>();
                var ollamaService = provider.GetRequiredService<WslContainerd.Ollama.IOllamaService>();
                var preferencesService = provider.GetRequiredService<Sydario.ModelManagement.Interfaces.IUserPreferencesService>();
                return new Sydario.ModelManagement.Services.ModelManagementService(configService, integrityService, ollamaService, preferencesService, logger);
            });

            // 模型数据映射服务
            services.AddSingleton<Services.IModelDataMappingService, Services.ModelDataMappingService>();

            // 自选模型导入服务（磁盘 → externalModels + Ollama llama.cpp 导入）
            services.AddSingleton<Sydario.ModelManagement.Services.ICustomModelImportService>(provider =>
            {
                // Custom model import needs the configuration service and OllamaService, so
                // resolving it also brings up the whole Ollama manager chain.
                var loggerFactory = provider.GetRequiredService<LoggingFactory>();
                return new Sydario.ModelManagement.Services.CustomModelImportService(
                    provider.GetRequiredService<Sydario.ModelManagement.Interfaces.IModelConfigurationService>(),
                    provider.GetRequiredService<WslContainerd.Ollama.IOllamaService>(),
                    loggerFactory.CreateModelManagementLogger());
            });

            // 模型管理数据服务 - 为新分组主题提供ModelStatus数据
            services.AddSingleton<Components.ModelManagement.IModelManagementDataService>(provider =>
            {
                // IAssetAcquireService is taken with GetService, so the data service receives null
                // when asset distribution did not register it. The other five dependencies are
                // required.
                var loggerFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggerFactory.CreateAppLogger();
                return new Components.ModelManagement.ModelManagementDataService(
                    provider.GetRequiredService<Sydario.ModelManagement.Interfaces.IModelConfigurationService>(),
                    provider.GetRequiredService<Sydario.ModelManagement.Interfaces.IModelManagementService>(),
                    provider.GetRequiredService<Sydario.ModelManagement.Interfaces.IModelIntegrityService>(),
                    provider.GetRequiredService<Sydario.ModelManagement.Interfaces.IUserPreferencesService>(),
                    provider.GetRequiredService<Sydario.App.Services.IModelDataMappingService>(),
                    logger,
                    provider.GetService<Sydario.AssetDistribution.IAssetAcquireService>());
            });

            // 必需模型运行时门禁（必需模型失效 / 硬门禁）：
            // 启动期统一探测（Ollama 存活→/api/show 存在），缺失时发现流程 CTA + 弱输入占位 + 路由跳过。
            services.AddSingleton<Services.IRequiredModelsGate>(provider =>
            {
                // The personal artifact store is requested optionally, yet PersonalArtifactStore
                // is registered further down, so in this collection the gate receives that
                // instance.
                var logger = provider.GetRequiredService<LoggingFactory>().CreateAppLogger();
                var personalArtifactStore = provider.GetService<global::Sydario.ModelTraining.Personal.IPersonalArtifactStore>();
                return new Services.RequiredModelsGate(
                    provider.GetRequiredService<Sydario.ModelManagement.Interfaces.IUserPreferencesService>(),
                    provider.GetRequiredService<WslContainerd.Ollama.IOllamaService>(),
                    logger,
                    personalArtifactStore);
            });

            // 日志服务
            services.AddSingleton<ViewModels.IDebugLogger, ViewModels.DebugLogger>();

            // 模型管理基础设施服务
            services.AddSingleton<ViewModels.IModelOperationsService, ViewModels.ModelOperationsService>();
            // The model management view model is a singleton, so every view that resolves it
            // shares the same state for the life of the provider.
            services.AddSingleton<ViewModels.IModelManagementViewModel, ViewModels.ModelManagementViewModel>();

            // 数据库集成适配器
            services.AddSingleton<Services.IPostgresqlService, Infrastructure.Adapters.PostgreSQLAdapter>();
            // These adapters implement the App's own Services interfaces. Services.IOllamaService
            // is a different type from the WslContainerd.Ollama.IOllamaService used elsewhere;
            // only the namespace prefix separates them.
            services.AddSingleton<Services.IMilvusService, Infrastructure.Adapters.MilvusAdapter>();
            services.AddSingleton<Services.IOllamaService, Infrastructure.Adapters.OllamaAdapter>();

            // 日志和服务初始化
            services.AddSingleton<Utils.LogManager>();

            // 🚀 现代化服务初始化器（无Legacy依赖）
            services.AddSingleton<Utils.ModernServiceInitializer>();

            // 启动：Ollama 模型预热（默认冷启动预热）
            // 含 NumPredict + BlockUntilWarm 两旋钮；BindOptions 工具链独立一份，App 与包解耦。
            services.AddSingleton(provider =>
            {
                // Read from the first configuration root once, when first resolved, so later file
                // changes do not reach them. Each GetValue supplies a default for a missing key:
                // with no OllamaWarmup section the result is Enabled true, NumPredict 1, 60
                // seconds per model, parallelism 1 and BlockUntilWarm true. A value that cannot be
                // converted makes GetValue throw inside this factory.
                var cfg = provider.GetRequiredService<IConfiguration>();
                var section = cfg.GetSection("OllamaWarmup");
                return new WslContainerd.Ollama.WarmupOptions
                {
                    Enabled = section.GetValue<bool>("Enabled", true),
                    NumPredict = section.GetValue<int>("NumPredict", 1),
                    TimeoutSecondsPerModel = section.GetValue<int>("TimeoutSecondsPerModel", 60),
                    Parallelism = section.GetValue<int>("Parallelism", 1),
                    BlockUntilWarm = section.GetValue<bool>("BlockUntilWarm", true)
                };
            });
            // Resolving the startup view model builds most of the infrastructure graph at once:
            // runtime, GPU and network checks, PostgreSQL, Milvus, Ollama, model management,
            // warmup options and host connectivity. It also receives the provider itself, so it
            // can resolve further services later. Every service it takes here is a singleton, so
            // it shares instances with the rest of the app.
            services.AddSingleton<ViewModels.StartupViewModel>(serviceProvider =>
            {
                var runtime = serviceProvider.GetRequiredService<WslContainerd.Net.Abstractions.IWslContainerdRuntime>();
                var nvidiaContainerService = serviceProvider.GetRequiredService<Services.INvidiaContainerService>();
                var gpuService = serviceProvider.GetRequiredService<Services.IGpuService>();
                var networkService = serviceProvider.GetRequiredService<Services.INetworkService>();
                var postgreSQLService = serviceProvider.GetRequiredService<Sydario.PostgreSQL.IPostgreSQLService>();
                var milvusService = serviceProvider.GetRequiredService<WslContainerd.Milvus.IMilvusService>();
                var ollamaService = serviceProvider.GetRequiredService<WslContainerd.Ollama.IOllamaService>();
                var modelManagementService = serviceProvider.GetRequiredService<Sydario.ModelManagement.Interfaces.IModelManagementService>();
                var userPreferencesService = serviceProvider.GetRequiredService<Sydario.ModelManagement.Interfaces.IUserPreferencesService>();
                var configurationService = serviceProvider.GetRequiredService<Sydario.ModelManagement.Interfaces.IModelConfigurationService>();
                var warmupOptions = serviceProvider.GetRequiredService<WslContainerd.Ollama.WarmupOptions>();
                var debugSwitch = serviceProvider.GetRequiredService<global::Sydario.App.Configuration.IDebugSwitchService>();
                var hostGuard = serviceProvider.GetRequiredService<global::Sydario.App.Services.HostConnectivity.IHostConnectivityGuard>();
                var hostRuntimeMonitor = serviceProvider.GetRequiredService<global::Sydario.App.Services.HostConnectivity.HostConnectivityRuntimeMonitor>();

                return new ViewModels.StartupViewModel(
                    runtime,
                    nvidiaContainerService,
                    gpuService,
                    networkService,
                    postgreSQLService,
                    milvusService,
                    ollamaService,
                    modelManagementService,
                    userPreferencesService,
                    configurationService,
                    warmupOptions,
                    debugSwitch,
                    hostGuard,
                    hostRuntimeMonitor,
                    serviceProvider
                );
            });

            // 渐进启动统一控制器
            services.AddSingleton<Core.Interfaces.IServiceOrchestrator, Core.Services.ServiceOrchestrator>();
            // The orchestrator and application service are built by constructor injection from the
            // registrations in this method.
            services.AddSingleton<Core.Interfaces.IApplicationService, Core.Services.ApplicationService>();

            // 配置
            var configBuilder = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                .AddEnvironmentVariables();

            // A second root from the same sources, held as a separate object from the one
            // registered as IConfiguration. The memory system and the Knowledge switches below
            // read this root, while the options bindings above read the first.
            var runtimeConfiguration = configBuilder.Build();

            // 注入内存系统（ySpec memory-system.yaml 落地）
            Sydario.Memory.DependencyInjection.MemoryServiceExtensions.AddMemorySystem(services, runtimeConfiguration);
            // Memory vectors from Ollama's embedding model (MemorySystemOptions names nomic-embed-text).
            Sydario.Memory.DependencyInjection.MemoryServiceExtensions.UseOllamaEmbeddingGenerator(services);

            // 文档多模态旁路：注册默认旁路实现（无 DB 回调 / 无 OCR 进程）
            // 须在 AddKnowledgeBase 之前/之后均可（TryAddSingleton）；此处保持显式声明便于审计。
            Sydario.DocumentVision.DependencyInjection.DocumentVisionServiceExtensions.AddDocumentVision(services);
            // 资产连接器：BlobStore / CDN / 发现 / 分片 / 调度；轻注册失败不影响 App
            services.Configure<Sydario.AssetDistribution.AssetDistributionOptions>(
                configuration.GetSection("AssetDistribution"));
            // The data root is passed as a delegate, so ISydarioDataPaths is read when the asset
            // distribution services are resolved, not here.
            Sydario.AssetDistribution.AssetDistributionServiceExtensions.AddAssetDistribution(
                services,
                dataRoot: sp => sp.GetRequiredService<global::Sydario.App.Configuration.ISydarioDataPaths>().DataRoot);

            // CDN 模型发现导入
            services.AddSingleton<Services.ICdnModelImportService, Services.CdnModelImportService>();

            // 离线意图嵌入包装机：两段式安装向导 + 执行器
            services.AddSingleton<Services.IIntentEmbeddingModelBootstrap, Services.IntentEmbeddingModelBootstrap>();
            // Piper TTS 资产包装机：默认两段式、声线可见清单；退化说明由 VoiceOutputService 真相链口径承载
            services.AddSingleton<global::Sydario.App.Services.Voice.IPiperTtsBootstrap, global::Sydario.App.Services.Voice.PiperTtsBootstrap>();

            // 知识库工作区：文档视觉/PDF 管线（provider 覆盖包内桩 + 支持自动入库）
            services.AddSingleton<Sydario.Knowledge.IKnowledgePdfTextProvider, Services.DocumentVisionKnowledgePdfProvider>();
            // Both App implementations are added before AddKnowledgeBase. With the standard
            // container, a later plain Add for the same interface would win for single resolution
            // while a TryAdd would leave these in place, so this order matters if that extension
            // registers defaults.
            services.AddSingleton<Sydario.Knowledge.IKnowledgeVisualEnricher, Services.OllamaKnowledgeVisualEnricher>();

            // Knowledge Base（SQLite 常驻索引）
            Sydario.Knowledge.DependencyInjection.KnowledgeServiceExtensions.AddKnowledgeBase(services);
            // The blob store is rooted at the data paths' KnowledgeBlobsDir, read when the store
            // is first resolved.
            services.AddSingleton(provider =>
                new Sydario.Knowledge.Storage.KnowledgeBlobStore(
                    provider.GetRequiredService<global::Sydario.App.Configuration.ISydarioDataPaths>().KnowledgeBlobsDir));
            // The embedding adapter gets a scope factory instead of resolved services, so it can
            // create a scope when it needs one. A singleton that took a scoped service directly
            // would hold one instance of it for the provider's life.
            services.AddSingleton<Sydario.Knowledge.Embedding.IKnowledgeEmbeddingGenerator>(provider =>
                new Services.MemoryKnowledgeEmbeddingAdapter(
                    provider.GetRequiredService<IServiceScopeFactory>(),
                    provider.GetService<ILogger<Services.MemoryKnowledgeEmbeddingAdapter>>()));
            services.AddSingleton<Sydario.Knowledge.Embedding.InMemoryKnowledgeVectorStore>();
            // The composite wraps a Milvus-backed store, built inline and not registered on its
            // own, and the registered in-memory store. Because the local half comes from the
            // container, code that asks for InMemoryKnowledgeVectorStore directly sees the same
            // instance the composite uses.
            services.AddSingleton<Sydario.Knowledge.Embedding.IKnowledgeVectorStore>(provider =>
            {
                var embedding = provider.GetRequiredService<Sydario.Knowledge.Embedding.IKnowledgeEmbeddingGenerator>();
                var milvusVectors = new Services.MilvusKnowledgeVectorStore(
                    provider.GetRequiredService<WslContainerd.Milvus.IMilvusService>(),
                    embedding,
                    provider.GetService<ILogger<Services.MilvusKnowledgeVectorStore>>());
                var local = provider.GetRequiredService<Sydario.Knowledge.Embedding.InMemoryKnowledgeVectorStore>();
                return new Services.CompositeKnowledgeVectorStore(
                    milvusVectors,
                    local,
                    provider.GetService<ILogger<Services.CompositeKnowledgeVectorStore>>());
            });

            // 知识库 LLM 能力：生成走 Ollama，开关与重排模式须在 AddSingleton 前读取。
            var knowledgeSection = runtimeConfiguration.GetSection("Knowledge");
            // Read once during registration and captured by the factories below. Advice stays on
            // unless the value equals false ignoring case: a missing key gives null and stays on,
            // "False" turns it off, "0" or "no" stays on.
            bool knowledgeLlmAdviceEnabled = !string.Equals(
                knowledgeSection.GetSection("LlmAdvice")["Enabled"],
                "false",
                StringComparison.OrdinalIgnoreCase);
            // Term enrichment follows the same rule: only a value equal to false, ignoring case,
            // turns it off.
            bool knowledgeLlmTermsEnabled = !string.Equals(
                knowledgeSection.GetSection("LlmTerms")["Enabled"],
                "false",
                StringComparison.OrdinalIgnoreCase);
            // A missing Mode falls back to lexical. The value is trimmed and lowercased, so " LLM
            // " becomes llm before the switch below.
            var rerankMode = (knowledgeSection.GetSection("Rerank")["Mode"] ?? "lexical").Trim().ToLowerInvariant();
            // Null when LlmModel is absent. It is passed unchanged to the Ollama knowledge LLM.
            var knowledgeLlmModel = knowledgeSection["LlmModel"];

            // The knowledge LLM runs on the shared inference manager. Preferences and model
            // configuration are taken with GetService, so the LLM can still be built if either is
            // missing.
            services.AddSingleton<Sydario.Knowledge.IKnowledgeLocalLlm>(provider =>
                new Services.OllamaKnowledgeLocalLlm(
                    provider.GetRequiredService<WslContainerd.Ollama.IOllamaInferenceManager>(),
                    provider.GetService<ILogger<Services.OllamaKnowledgeLocalLlm>>(),
                    knowledgeLlmModel,
                    provider.GetService<Sydario.ModelManagement.Interfaces.IUserPreferencesService>(),
                    provider.GetService<Sydario.ModelManagement.Interfaces.IModelConfigurationService>()));

            // With advice off, the heuristic advisor is returned and this factory never resolves
            // IKnowledgeLocalLlm. With advice on, the LLM advisor receives the heuristic one as
            // its fallback, plus the prompt pack service if one is registered.
            services.AddSingleton<Sydario.Knowledge.IKnowledgeConflictAdvisor>(provider =>
            {
                var heuristic = new Sydario.Knowledge.HeuristicKnowledgeConflictAdvisor();
                if (!knowledgeLlmAdviceEnabled)
                    return heuristic;

                var llm = provider.GetRequiredService<Sydario.Knowledge.IKnowledgeLocalLlm>();
                return new Sydario.Knowledge.LlmKnowledgeConflictAdvisor(
                    llm,
                    fallbackAdvisor: heuristic,
                    promptPackService: provider.GetService<IntelligentRouting.Prompt.Pack.IPromptPackService>());
            });

            // 术语注解：仅在导入已完成后的离线队列写入 LLM 产物；失败 MUST 保全导入结果
            services.AddSingleton(provider =>
                new Sydario.Knowledge.KnowledgeTermEnrichmentQueue(
                    provider.GetRequiredService<Sydario.Knowledge.Storage.KnowledgeRepository>(),
                    provider.GetRequiredService<Sydario.Knowledge.IKnowledgeLocalLlm>(),
                    provider.GetService<IntelligentRouting.Capability.IKnowledgeRoutingCatalog>(),
                    provider.GetService<ILogger<Sydario.Knowledge.KnowledgeTermEnrichmentQueue>>(),
                    enableLlmTermEnrichment: knowledgeLlmTermsEnabled));

            services.AddSingleton<Sydario.Knowledge.Embedding.IKnowledgeReranker>(provider =>
            {
                var lexicalFallback = new Sydario.Knowledge.Embedding.LexicalKnowledgeReranker();
                var promptPackService = provider.GetService<IntelligentRouting.Prompt.Pack.IPromptPackService>();
                // Mode selection by example: off yields a pass-through reranker, and llm builds
                // the LLM reranker with the lexical one as fallback. Onnx, lexical and any unknown
                // value such as bm25 all return the lexical reranker. The LLM is resolved only in
                // the llm branch.
                return rerankMode switch
                {
                    "off" => new Sydario.Knowledge.Embedding.PassThroughKnowledgeReranker(),
                    "llm" => new Sydario.Knowledge.Embedding.LlmKnowledgeReranker(
                        provider.GetRequiredService<Sydario.Knowledge.IKnowledgeLocalLlm>(),
                        fallback: lexicalFallback,
                        promptPack: promptPackService),
                    // ONNX 模式当前降级为确定性词面重排
                    "onnx" => lexicalFallback,
                    _ => lexicalFallback,
                };
            });

            // Intelligent Routing (consumes KB read-only contracts)
            Sydario.IntelligentRouting.DependencyInjection.IntelligentRoutingServiceExtensions.AddIntelligentRouting(services);

            // 共享提示词包
            services.AddSingleton<IntelligentRouting.Prompt.Pack.IPromptPackService>(sp =>
            {
                // The prompt pack lives under <ConfigDir>\prompt-pack. The telemetry registration
                // below builds the same path, so both must change together to stay aligned.
                var logger = sp.GetRequiredService<WslContainerd.Logging.Abstractions.IWslContainerdLogger>();
                var paths = sp.GetRequiredService<global::Sydario.App.Configuration.ISydarioDataPaths>();
                return new IntelligentRouting.Prompt.Pack.PromptPackService(logger, Path.Combine(paths.ConfigDir, "prompt-pack"));
            });

            // 提示词槽位运行期成长遥测（守卫在槽位绑定中介，store 落提示词包根）
            services.AddSingleton(sp =>
            {
                var paths = sp.GetRequiredService<global::Sydario.App.Configuration.ISydarioDataPaths>();
                var promptPackRoot = Path.Combine(paths.ConfigDir, "prompt-pack");
                // 门决策回路 store 对齐共享提示词包根
                IntelligentRouting.Capability.GateGrowthRecorder.Configure(promptPackRoot, enabled: true);
                // GateGrowthRecorder.Configure is a static call made as a side effect of first
                // resolving PromptSlotTelemetry. This method configures the recorder only after
                // something requests the telemetry singleton.
                return new IntelligentRouting.Prompt.Growth.PromptSlotTelemetry(promptPackRoot);
            });
            // Feedback chips get their own folder, feedback-chips, under ConfigDir beside the
            // prompt pack.
            services.AddSingleton<IntelligentRouting.Feedback.IFeedbackChipCatalog>(sp =>
            {
                var logger = sp.GetRequiredService<WslContainerd.Logging.Abstractions.IWslContainerdLogger>();
                var paths = sp.GetRequiredService<global::Sydario.App.Configuration.ISydarioDataPaths>();
                return new IntelligentRouting.Feedback.FeedbackChipCatalog(logger, Path.Combine(paths.ConfigDir, "feedback-chips"));
            });

            // shell 命令执行（风险分级 + 强制临时时长 + 追踪）
            services.AddSingleton<IntelligentRouting.Shell.IShellCommandConsentService, Services.ShellCommandConsentService>();
            // The executor combines a risk classifier, the App consent service and a run store.
            // The classifier and run store are not registered in this method, so
            // GetRequiredService throws unless another registration provides them. Command logs go
            // to the data paths' ShellLogsDir.
            services.AddSingleton<IntelligentRouting.Shell.IShellCommandExecutor>(sp =>
            {
                var classifier = sp.GetRequiredService<IntelligentRouting.Shell.IShellRiskClassifier>();
                var consent = sp.GetRequiredService<IntelligentRouting.Shell.IShellCommandConsentService>();
                var runStore = sp.GetRequiredService<IntelligentRouting.Shell.IShellCommandRunStore>();
                var logger = sp.GetRequiredService<WslContainerd.Logging.Abstractions.IWslContainerdLogger>();
                var paths = sp.GetRequiredService<global::Sydario.App.Configuration.ISydarioDataPaths>();
                return new IntelligentRouting.Shell.ShellCommandExecutor(classifier, consent, runStore, logger, paths.ShellLogsDir);
            });

            // Digest 触发契约
            services.AddSingleton<Services.ConversationDigestScheduler>();
            // The contract interface forwards to the concrete scheduler singleton, so both types
            // share one instance.
            services.AddSingleton<IntelligentRouting.Prompt.IConversationDigestScheduler>(sp =>
                sp.GetRequiredService<Services.ConversationDigestScheduler>());

            // Register Memory System Tools
            services.AddScoped<Sydario.Memory.Tools.MemoryRetrievalTool>(provider =>
            {
                // Memory tools are scoped, so each scope gets its own tool instance over the
                // memory manager. Resolving them from the root provider instead keeps one instance
                // for the provider's life.
                var memoryManager = provider.GetRequiredService<Sydario.Memory.Core.IMemoryManager>();
                var logger = provider.GetRequiredService<LoggingFactory>().CreateMemoryLogger();
                return new Sydario.Memory.Tools.MemoryRetrievalTool(memoryManager, logger);
            });

            services.AddScoped<Sydario.Memory.Tools.MemoryContextBuilderTool>(provider =>
            {
                var memoryManager = provider.GetRequiredService<Sydario.Memory.Core.IMemoryManager>();
                var contextBuilder = provider.GetRequiredService<Sydario.Memory.Services.IntelligentContextBuilder>();
                var logger = provider.GetRequiredService<LoggingFactory>().CreateMemoryLogger();
                return new Sydario.Memory.Tools.MemoryContextBuilderTool(memoryManager, contextBuilder, logger);
            });

            services.AddScoped<Sydario.Memory.Tools.MemoryCompressionTool>(provider =>
            {
                var memoryManager = provider.GetRequiredService<Sydario.Memory.Core.IMemoryManager>();
                var compressionService = provider.GetRequiredService<Sydario.Memory.Services.MemoryCompressionService>();
                var logger = provider.GetRequiredService<LoggingFactory>().CreateMemoryLogger();
                return new Sydario.Memory.Tools.MemoryCompressionTool(memoryManager, compressionService, logger);
            });

            services.AddScoped<Sydario.Memory.Tools.MemoryStorageTool>(provider =>
            {
                var memoryManager = provider.GetRequiredService<Sydario.Memory.Core.IMemoryManager>();
                var logger = provider.GetRequiredService<LoggingFactory>().CreateMemoryLogger();
                // The storage tool is the only memory tool that also needs ITemporalNormalizer
                // from the routing namespace.
                var temporalNormalizer = provider.GetRequiredService<Sydario.IntelligentRouting.Memory.ITemporalNormalizer>();
                return new Sydario.Memory.Tools.MemoryStorageTool(memoryManager, logger, temporalNormalizer);
            });

            services.AddScoped<Sydario.Memory.Tools.MemoryStatsTool>(provider =>
            {
                var memoryManager = provider.GetRequiredService<Sydario.Memory.Core.IMemoryManager>();
                var logger = provider.GetRequiredService<LoggingFactory>().CreateMemoryLogger();
                return new Sydario.Memory.Tools.MemoryStatsTool(memoryManager, logger);
            });

            // Register Knowledge Base Tools
            services.AddScoped<Sydario.Knowledge.Tools.KnowledgeRetrievalTool>(provider =>
            {
                // Retrieval goes through IKnowledgeBaseService, while the stats tool registered
                // next reads IKnowledgeRoutingCatalog. Both log on the routing-area logger.
                var knowledgeBaseService = provider.GetRequiredService<Sydario.Knowledge.IKnowledgeBaseService>();
                var logger = provider.GetRequiredService<LoggingFactory>().CreateIntelligentRoutingLogger();
                return new Sydario.Knowledge.Tools.KnowledgeRetrievalTool(knowledgeBaseService, logger);
            });

            services.AddScoped<Sydario.Knowledge.Tools.KnowledgeStatsTool>(provider =>
            {
                var knowledgeBase = provider.GetRequiredService<IntelligentRouting.Capability.IKnowledgeRoutingCatalog>();
                var logger = provider.GetRequiredService<LoggingFactory>().CreateIntelligentRoutingLogger();
                return new Sydario.Knowledge.Tools.KnowledgeStatsTool(knowledgeBase, logger);
            });

            // ReferencedDocuments 摘要实现注入：
            // 经 App 侧 Ollama 推理管理器实现摘要，以接口承载
            services.AddSingleton<Sydario.Knowledge.Tools.IReferencedDocumentDigester>(sp =>
                new Sydario.App.Services.OllamaReferencedDocumentDigester(
                    sp.GetRequiredService<WslContainerd.Ollama.IOllamaInferenceManager>(),
                    sp.GetService<ILogger<Sydario.App.Services.OllamaReferencedDocumentDigester>>(),
                    userPreferencesService: sp.GetService<Sydario.ModelManagement.Interfaces.IUserPreferencesService>(),
                    modelConfigurationService: sp.GetService<Sydario.ModelManagement.Interfaces.IModelConfigurationService>()));

            // GetServices returns every registered IDocumentTextExtractor in registration order,
            // possibly none. The PDF provider, digester and visual enricher are optional; in this
            // collection the PDF provider is DocumentVisionKnowledgePdfProvider and the enricher
            // is OllamaKnowledgeVisualEnricher, registered above.
            services.AddScoped<Sydario.Knowledge.Tools.ReferencedDocumentsPrepareTool>(provider =>
            {
                var logger = provider.GetRequiredService<LoggingFactory>().CreateIntelligentRoutingLogger();
                var sessionStore = provider.GetRequiredService<Sydario.Knowledge.Attached.SessionAttachedDocumentStore>();
                var extractors = provider.GetServices<Sydario.Knowledge.Parsing.IDocumentTextExtractor>();
                var promptProfiles = provider.GetRequiredService<Sydario.Knowledge.Attached.IReferencedDocumentPromptProfiles>();
                return new Sydario.Knowledge.Tools.ReferencedDocumentsPrepareTool(
                    sessionStore,
                    extractors,
                    promptProfiles,
                    logger,
                    provider.GetService<Sydario.Knowledge.IKnowledgePdfTextProvider>(),
                    provider.GetService<Sydario.Knowledge.Tools.IReferencedDocumentDigester>(),
                    provider.GetService<Sydario.Knowledge.IKnowledgeVisualEnricher>());
            });

            // Register Document Vision Tool（平台 OCR 入口）
            services.AddScoped<Sydario.DocumentVision.Tools.DocumentOcrTool>(provider =>
            {
                // The OCR tool is scoped, but the document vision service it wraps is resolved
                // from whatever lifetime its own registration sets.
                var service = provider.GetRequiredService<Sydario.DocumentVision.Abstractions.IDocumentVisionService>();
                var logger = provider.GetRequiredService<LoggingFactory>().CreateIntelligentRoutingLogger();
                return new Sydario.DocumentVision.Tools.DocumentOcrTool(service, logger);
            });

            // Image generation 工具层经由 DI 取得生图服务。
            services.AddSingleton<Sydario.App.ImageGen.IImageGenerationService,
                Sydario.App.ImageGen.ImageGenerationService>();
            // The image generation and edit tools are scoped but share the singleton image
            // generation service.
            services.AddScoped<Sydario.App.ImageGen.ImageGenerationTool>(provider =>
            {
                var loggingFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggingFactory.CreateIntelligentRoutingLogger();
                var cf = provider.GetRequiredService<Sydario.App.ImageGen.IImageGenerationService>();
                return new Sydario.App.ImageGen.ImageGenerationTool(cf, logger);
            });
            services.AddScoped<Sydario.App.ImageGen.ImageEditTool>(sp =>
            {
                var lf = sp.GetRequiredService<LoggingFactory>();
                return new Sydario.App.ImageGen.ImageEditTool(
                    sp.GetRequiredService<Sydario.App.ImageGen.IImageGenerationService>(),
                    lf.CreateIntelligentRoutingLogger());
            });

            // Register Tool Services
            services.AddSingleton<IntelligentRouting.Tools.IToolRegistry>(provider =>
            {
                // The tool registry is a singleton shared by the executor and the registration
                // service, so tools registered through one are visible to the other.
                var loggingFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggingFactory.CreateIntelligentRoutingLogger();
                return new IntelligentRouting.Tools.ToolRegistry(logger);
            });
            
            services.AddSingleton<IntelligentRouting.Tools.IToolExecutor>(provider =>
            {
                var toolRegistry = provider.GetRequiredService<IntelligentRouting.Tools.IToolRegistry>();
                var loggingFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggingFactory.CreateIntelligentRoutingLogger();
                return new IntelligentRouting.Tools.EnhancedToolExecutor(toolRegistry, logger);
            });

            // Reflex Manager singleton
            services.AddSingleton(provider =>
            {
                // ReflexManager is registered by concrete type and depends on the inference and
                // training services registered near the end of this method.
                var inference = provider.GetRequiredService<ModelTraining.API.IModelInferenceService>();
                var trainingService = provider.GetRequiredService<ModelTraining.API.IModelTrainingService>();
                var loggingFactory = provider.GetRequiredService<LoggingFactory>();
                return new IntelligentRouting.Core.ReflexManager(
                    loggingFactory.CreateIntelligentRoutingLogger(),
                    inference,
                    trainingService);
            });

            services.AddSingleton<IntelligentRouting.Tools.IToolRegistrationService>(provider =>
            {
                var toolRegistry = provider.GetRequiredService<IntelligentRouting.Tools.IToolRegistry>();
                var loggingFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggingFactory.CreateToolRegistrationLogger();
                // The registration service also receives the provider itself, so it can resolve
                // services on its own later.
                return new IntelligentRouting.Tools.ToolRegistrationService(toolRegistry, logger, null, null, provider);
            });

            services.AddSingleton<IntelligentRouting.Utils.ICacheManager>(provider =>
            {
                // IMemoryCache is not registered in this method. GetRequiredService throws on
                // first resolution unless another registration, such as AddMemoryCache, supplies
                // it.
                var memoryCache = provider.GetRequiredService<Microsoft.Extensions.Caching.Memory.IMemoryCache>();
                var loggingFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggingFactory.CreateIntelligentRoutingLogger();
                return new IntelligentRouting.Utils.CacheManager(memoryCache, logger);
            });

            // Uses the two-type overload with a factory. The factory produces the instance, so the
            // implementation type argument only fixes the factory's return type.
            services.AddSingleton<IntelligentRouting.Utils.IPerformanceMonitor, IntelligentRouting.Utils.PerformanceMonitor>(provider =>
            {
                var loggingFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggingFactory.CreateIntelligentRoutingLogger();
                return new IntelligentRouting.Utils.PerformanceMonitor(logger);
            });

            services.AddSingleton<IntelligentRouting.Intent.IIntentAnalyzer>(provider =>
            {
                var loggingFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggingFactory.CreateIntelligentRoutingLogger();
                return new IntelligentRouting.Intent.IntentAnalyzer(logger);
            });

            // The model selector needs both ModelTraining services, Ollama, and the
            // model-management preferences and configuration, so building it brings up most of the
            // model stack.
            services.AddSingleton<IntelligentRouting.Models.IModelSelector>(provider =>
            {
                var modelInference = provider.GetRequiredService<ModelTraining.API.IModelInferenceService>();
                var modelTraining = provider.GetRequiredService<ModelTraining.API.IModelTrainingService>();
                var ollamaService = provider.GetRequiredService<WslContainerd.Ollama.IOllamaService>();
                var userPreferencesService = provider.GetRequiredService<Sydario.ModelManagement.Interfaces.IUserPreferencesService>();
                var configurationService = provider.GetRequiredService<Sydario.ModelManagement.Interfaces.IModelConfigurationService>();
                var loggingFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggingFactory.CreateIntelligentRoutingLogger();
                return new IntelligentRouting.Models.IntelligentModelSelector(
                    logger,
                    modelInference,
                    modelTraining,
                    ollamaService,
                    userPreferencesService,
                    configurationService);
            });

            // Routing Metrics Persistence Services
            services.AddSingleton<ModelTraining.Services.TrainingPersistenceService>(provider =>
            {
                // PostgreSQL is registered in this method, so GetService here returns the shared
                // instance. If that factory throws, the exception propagates rather than yielding
                // null.
                var pg = provider.GetService<Sydario.PostgreSQL.IPostgreSQLService>();
                var loggingFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggingFactory.CreateAppLogger();
                // PostgreSQL is optional; if not registered, training persistence will no-op.
                return new ModelTraining.Services.TrainingPersistenceService(pg!, logger);
            });

            services.AddSingleton<ModelTraining.Services.RoutingFeedbackToTrainingSampleConverter>(provider =>
            {
                var loggingFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggingFactory.CreateAppLogger();
                return new ModelTraining.Services.RoutingFeedbackToTrainingSampleConverter(logger);
            });

            // Shared between RoutingTrainingDataService and AutoTrainingTriggerService
            services.AddSingleton<ModelTraining.Services.AutoTrainingRuntimeStatus>();

            // Persistence and the feedback converter are required, while the training service and
            // PostgreSQL are taken optionally with GetService.
            services.AddSingleton<ModelTraining.Services.RoutingTrainingDataService>(provider =>
            {
                var persistence = provider.GetRequiredService<ModelTraining.Services.TrainingPersistenceService>();
                var converter = provider.GetRequiredService<ModelTraining.Services.RoutingFeedbackToTrainingSampleConverter>();
                var trainingService = provider.GetService<ModelTraining.API.IModelTrainingService>();
                var loggingFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggingFactory.CreateAppLogger();
                return new ModelTraining.Services.RoutingTrainingDataService(
                    persistence,
                    converter,
                    logger,
                    trainingService,
                    provider.GetService<Sydario.PostgreSQL.IPostgreSQLService>());
            });

            services.AddSingleton<ModelTraining.Services.RoutingInferenceMetricsService>(provider =>
            {
                var persistence = provider.GetRequiredService<ModelTraining.Services.TrainingPersistenceService>();
                var loggingFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggingFactory.CreateAppLogger();
                return new ModelTraining.Services.RoutingInferenceMetricsService(persistence, logger);
            });

            services.AddSingleton<ModelTraining.Services.RoutingTrainingDataExportService>(provider =>
            {
                var persistence = provider.GetRequiredService<ModelTraining.Services.TrainingPersistenceService>();
                var dataService = provider.GetRequiredService<ModelTraining.Services.RoutingTrainingDataService>();
                var loggingFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggingFactory.CreateAppLogger();
                return new ModelTraining.Services.RoutingTrainingDataExportService(persistence, dataService, logger);
            });

            // 个性化模型预览分支与机械训练核
            services.AddSingleton<ModelTraining.Personal.ITrainingCorpusSource, ModelTraining.Personal.LiveConversationCorpusSource>();
            // Five corpus sources share one interface, beginning with the live conversation
            // source. A consumer taking IEnumerable<ITrainingCorpusSource> receives all five in
            // registration order, while one taking a single ITrainingCorpusSource gets only the
            // last, MultimodalCorpusSourceStub.
            services.AddSingleton<ModelTraining.Personal.ITrainingCorpusSource, ModelTraining.Personal.DebugImportCorpusSource>();
            services.AddSingleton<ModelTraining.Personal.ITrainingCorpusSource, global::Sydario.App.Services.KnowledgeBaseCorpusSource>();
            services.AddSingleton<ModelTraining.Personal.ITrainingCorpusSource, ModelTraining.Personal.Behavior24hCorpusSourceStub>();
            services.AddSingleton<ModelTraining.Personal.ITrainingCorpusSource, ModelTraining.Personal.MultimodalCorpusSourceStub>();
            // Ollama Runtime HTTP 绑定（加载 / 卸载预览模型）与 Modelfile 发布
            services.AddSingleton<ModelTraining.Personal.IPersonalRouterOllamaBinder, global::Sydario.App.Services.PersonalRouterOllamaBinder>();
            services.AddSingleton<ModelTraining.Personal.IOllamaModelfilePublisher, global::Sydario.App.Services.OllamaModelfilePublisher>();
            services.AddSingleton<ModelTraining.Personal.ISampleConsumptionStore, ModelTraining.Personal.SampleConsumptionStore>();
            // PersonalArtifactStore is also the optional store handed to RequiredModelsGate.
            services.AddSingleton<ModelTraining.Personal.IPersonalArtifactStore, ModelTraining.Personal.PersonalArtifactStore>();
            // 训练轨迹导出：语料+工具+最终回答 → ChatML JSONL / DPO
            services.AddSingleton<ModelTraining.Personal.ITrainingTrajectoryExporter, ModelTraining.Personal.TrainingTrajectoryExporter>();
            services.AddSingleton<ModelTraining.Personal.IPersonalLoraTrainingService, ModelTraining.Personal.PersonalLoraTrainingService>();

            // The nvidia-smi GPU monitor is optional for the inference engine, which takes it with
            // GetService.
            services.AddSingleton<ModelTraining.API.IGpuResourceMonitor, ModelTraining.Services.NvidiaSmiGpuResourceMonitor>();

            // 自动训练触发
            services.AddSingleton<ModelTraining.Services.AutoTrainingTriggerService>(provider =>
            {
                var persistence = provider.GetRequiredService<ModelTraining.Services.TrainingPersistenceService>();
                var dataService = provider.GetRequiredService<ModelTraining.Services.RoutingTrainingDataService>();
                var trainingService = provider.GetRequiredService<ModelTraining.API.IModelTrainingService>();
                var runtimeStatus = provider.GetRequiredService<ModelTraining.Services.AutoTrainingRuntimeStatus>();
                var loggingFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggingFactory.CreateAppLogger();
                // MinSamples, CooldownDays and ManualTrainingMinSamples are copied out of the
                // options when the trigger is built. Changing them takes effect only in a newly
                // built provider.
                var autoOpts = provider.GetRequiredService<ModelTraining.Configuration.AutoTrainingOptions>();
                return new ModelTraining.Services.AutoTrainingTriggerService(
                    persistence,
                    dataService,
                    trainingService,
                    logger,
                    autoOpts.MinSamples,
                    autoOpts.CooldownDays,
                    autoOpts.ManualTrainingMinSamples,
                    runtimeStatus);
            });

            // 自动训练后台服务
            services.AddHostedService<ModelTraining.Services.AutoTrainingBackgroundService>(provider =>
            {
                // The user id is passed as a delegate and evaluated each time the background
                // service calls it. If ILocalUserIdentityService were missing, identity is null
                // and the delegate returns null.
                var trigger = provider.GetRequiredService<ModelTraining.Services.AutoTrainingTriggerService>();
                var status = provider.GetRequiredService<ModelTraining.Services.AutoTrainingRuntimeStatus>();
                var identity = provider.GetService<global::Sydario.App.Services.ILocalUserIdentityService>();
                var logger = provider.GetRequiredService<LoggingFactory>().CreateAppLogger();
                return new ModelTraining.Services.AutoTrainingBackgroundService(
                    trigger,
                    status,
                    () => identity?.UserId,
                    logger);
            });

            // 本机零注册用户身份
            services.AddSingleton<global::Sydario.App.Services.ILocalUserIdentityService>(provider =>
            {
                var logger = provider.GetRequiredService<LoggingFactory>().CreateAppLogger();
                var paths = provider.GetRequiredService<global::Sydario.App.Configuration.ISydarioDataPaths>();
                // Identity data is kept directly under ConfigDir, not in a subfolder like the
                // model-management services.
                return new global::Sydario.App.Services.LocalUserIdentityService(logger, paths.ConfigDir);
            });

            // 本机个人数据分类重置
            services.AddSingleton<global::Sydario.App.Services.ILocalUserDataResetService>(provider =>
            {
                // GetEmbeddingDimension is called while the reset service is being built.
                // Resolving the reset service therefore also resolves the memory embedding
                // generator and fixes the dimension passed in at that moment.
                var logger = provider.GetRequiredService<LoggingFactory>().CreateAppLogger();
                var paths = provider.GetRequiredService<global::Sydario.App.Configuration.ISydarioDataPaths>();
                return new global::Sydario.App.Services.LocalUserDataResetService(
                    provider.GetRequiredService<Sydario.PostgreSQL.IPostgreSQLService>(),
                    provider.GetRequiredService<WslContainerd.Milvus.IMilvusService>(),
                    provider.GetRequiredService<Sydario.ModelManagement.Interfaces.IUserPreferencesService>(),
                    provider.GetRequiredService<Sydario.ModelManagement.Interfaces.IDownloadHistoryService>(),
                    provider.GetRequiredService<WslContainerd.Ollama.IOllamaService>(),
                    provider.GetRequiredService<WslContainerd.Net.Abstractions.IWslContainerdRuntime>(),
                    provider.GetRequiredService<WslContainerd.PostgreSQL.PostgreSQLServiceOptions>(),
                    provider.GetRequiredService<WslContainerd.Ollama.OllamaServiceOptions>(),
                    provider.GetRequiredService<WslContainerd.Milvus.MilvusServiceOptions>(),
                    logger,
                    provider.GetRequiredService<Sydario.Memory.Integration.IMemoryEmbeddingGenerator>().GetEmbeddingDimension());
            });

            // Calendar day content pipeline
            services.AddSingleton<Workspace.Panes.Calendar.ICalendarDayContentAggregator>(
                _ => new Workspace.Panes.Calendar.CalendarDayContentAggregator());
            // The provider interface forwards to the aggregator singleton, so both calendar
            // interfaces resolve to one aggregator.
            services.AddSingleton<Workspace.Panes.Calendar.ICalendarDayContentProvider>(sp =>
                sp.GetRequiredService<Workspace.Panes.Calendar.ICalendarDayContentAggregator>());

            // 数据检索交互区：单一检索真相层
            services.AddSingleton<Services.DataInsight.IDataInsightService, Services.DataInsight.DataInsightService>();

            // 测试数据导入：批量会话 JSON→PG + 按会话 Digest
            services.AddSingleton<Services.TestDataImport.IConversationTestDataImportService>(provider =>
            {
                // The digest service is optional, so the importer receives null when it is not
                // registered.
                var logger = provider.GetRequiredService<LoggingFactory>().CreateAppLogger();
                return new Services.TestDataImport.ConversationTestDataImportService(
                    provider.GetRequiredService<Sydario.PostgreSQL.IPostgreSQLService>(),
                    logger,
                    provider.GetService<Sydario.Memory.Services.IConversationDigestService>());
            });

            // Register Model Management Services
            services.AddSingleton<ModelTraining.Engines.IInferenceEngine>(provider =>
            {
                var loggingFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggingFactory.CreateAppLogger();
                var monitor = provider.GetService<ModelTraining.API.IGpuResourceMonitor>();
                return new ModelTraining.Engines.InferenceEngine(logger, monitor);
            });

            services.AddSingleton<ModelTraining.Services.ModelInferenceService>(provider =>
            {
                var loggingFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggingFactory.CreateAppLogger();
                var inferenceEngine = provider.GetRequiredService<ModelTraining.Engines.IInferenceEngine>();
                return new ModelTraining.Services.ModelInferenceService(logger, inferenceEngine);
            });

            // IModelInferenceService forwards to the concrete ModelInferenceService. The
            // deployment bootstrap, which asks for the concrete type, and consumers of the
            // interface therefore share one instance.
            services.AddSingleton<ModelTraining.API.IModelInferenceService>(provider =>
            {
                return provider.GetRequiredService<ModelTraining.Services.ModelInferenceService>();
            });

            // 模型部署引导服务
            services.AddSingleton<ModelTraining.Services.ModelDeploymentBootstrapService>(provider =>
            {
                var loggingFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggingFactory.CreateAppLogger();
                var inferenceService = provider.GetRequiredService<ModelTraining.Services.ModelInferenceService>();
                var persistence = provider.GetService<ModelTraining.Services.TrainingPersistenceService>();
                return new ModelTraining.Services.ModelDeploymentBootstrapService(inferenceService, logger, persistence);
            });

            services.AddSingleton<ModelTraining.API.ITrainingLifecycleNotifier, ModelTraining.Services.TrainingLifecycleNotifier>();

            services.AddSingleton<ModelTraining.API.IModelTrainingService>(provider =>
            {
                var loggingFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggingFactory.CreateAppLogger();
                // TrainingPersistenceService 可选注入（避免解析失败崩溃启动）
                var persistence = provider.GetService<ModelTraining.Services.TrainingPersistenceService>();
                // Every dependency except the logger is taken with GetService, so a missing
                // registration leaves that argument null instead of failing resolution. All four
                // are registered in this method.
                var inferenceEngine = provider.GetService<ModelTraining.Engines.IInferenceEngine>();
                var inferenceService = provider.GetService<ModelTraining.API.IModelInferenceService>();
                var trainingLifecycle = provider.GetService<ModelTraining.API.ITrainingLifecycleNotifier>();
                return new ModelTraining.Services.ModelTrainingService(logger, persistence, inferenceEngine, inferenceService, trainingLifecycle);
            });

            // 智能路由页核心链路（经 Ollama 推理管理器）
            services.AddScoped<IntelligentRouting.Tools.OllamaInferenceTool>(provider =>
            {
                // The inference tool is scoped but wraps the singleton inference manager.
                var inferenceManager = provider.GetRequiredService<WslContainerd.Ollama.IOllamaInferenceManager>();
                var loggingFactory = provider.GetRequiredService<LoggingFactory>();
                var logger = loggingFactory.CreateIntelligentRoutingLogger();
                return new IntelligentRouting.Tools.OllamaInferenceTool(inferenceManager, logger);
            });
        }
        catch (Exception ex)
        {
            // Rethrowing with a bare throw keeps the original stack trace, so the caller sees the
            // same exception after it has been logged.
            Utils.StartupLogger.LogError(ex, "依赖注入配置失败");
            throw;
        }

        // Reached only when registration finishes without an exception. Returning the collection
        // lets callers chain further Add calls.
        return services;
    }

    /// <summary>
    /// Builds the containerd options from the application base directory, a fixed name string and
    /// the bootstrapped RuntimeWslDir. It is called once, during registration, before any provider
    /// exists.
    /// </summary>
    private static WslContainerd.Net.Abstractions.WslContainerdOptions CreateWslContainerdOptions(global::Sydario.App.Configuration.ISydarioDataPaths paths)
    {
        var wslRoot = paths.RuntimeWslDir;
        var options = WslContainerd.Net.Abstractions.WslContainerdOptions.FromAppBaseDirectory(
            AppContext.BaseDirectory,
            "Sydario-Container-Runtime",
            wslRoot);
        // Both settings are assigned after FromAppBaseDirectory returns, so they override whatever
        // that method set. The elevation helper path is taken from the application base directory.
        options.DeferPortProxyToHostGate = true;
        options.ElevationHelperPath = Path.Combine(AppContext.BaseDirectory, "Sydario.ElevationHelper.exe");
        return options;
    }
}
