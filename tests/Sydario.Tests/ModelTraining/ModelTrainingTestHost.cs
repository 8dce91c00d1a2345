/*
 * Builds a DI container of the training services over the shared PostgreSQL fixture. Each host has
 * a temp root, a unique user id, and a RecordingOllama that records derived-model creation and
 * binding instead of calling a server. The constructor points ModelTrainingPaths at the temp root
 * and waits for PostgreSQL to start before registering anything. Helpers train a routing model and
 * await its TrainingCompleted event, or poll the stored tasks until a condition holds. Dispose
 * deletes the user's rows table by table, then the personal datasets by name pattern, then
 * disposes the container and deletes the temp root.
 */
using Xunit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Sydario.ModelTraining;
using Sydario.ModelTraining.API;
using Sydario.ModelTraining.Configuration;
using Sydario.ModelTraining.Engines;
using Sydario.ModelTraining.Personal;
using Sydario.ModelTraining.Services;
using Sydario.PostgreSQL;
using Sydario.Tests.PostgreSQL;
using WslContainerd.Logging.Abstractions;

namespace Sydario.Tests.ModelTraining;

/// <summary>
/// Registers the model-training services the way 006's AddApplicationServices does (same
/// constructors and arguments), over the real PostgreSQL on 127.0.0.1:5432. Each host works for
/// its own unique user id and its own model/adapter/export folders, and removes that user's rows
/// and those folders on Dispose.
/// </summary>
internal sealed class ModelTrainingTestHost : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so the folder already exists when
    /// ModelTrainingPaths.Configure is called.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("sydario-training-").FullName;

    /// <summary>
    /// Every cleanup query filters on this id, so a host deletes only its own rows.
    /// </summary>
    public string UserId { get; } = "mt-test-" + Guid.NewGuid().ToString("N");
    public ServiceProvider Services { get; }
    /// <summary>
    /// One instance is registered under both interfaces, so Created and Bound record every call
    /// made to either one.
    /// </summary>
    public RecordingOllama Ollama { get; } = new();

    /// <summary>As in the app, Sydario.PostgreSQL is started (its schema made) before training runs.</summary>
    public ModelTrainingTestHost(PostgreSQLFixture postgres, int minSamples = 100, int cooldownDays = 7, int manualMinSamples = 4)
    {
        // This static setting sends model, adapter and export files into this host's temp root,
        // where the tests look for them.
        ModelTrainingPaths.Configure(Path.Combine(_root, "models"), Path.Combine(_root, "adapters"), Path.Combine(_root, "exports"));
        // A constructor cannot await, so it blocks until the fixture has started and the schema
        // exists.
        postgres.StartedAsync().GetAwaiter().GetResult();
        var services = new ServiceCollection();
        services.AddSingleton<IWslContainerdLogger>(new TestLogger());
        services.AddSingleton(postgres.Service);
        // The instance is read back in the AutoTrainingTriggerService factory, so these three
        // thresholds reach the trigger.
        services.AddSingleton(new AutoTrainingOptions
        {
            MinSamples = minSamples,
            CooldownDays = cooldownDays,
            ManualTrainingMinSamples = manualMinSamples
        });

        // As in 006: ServiceCollectionExtensions.cs, "Routing Metrics Persistence Services" on.
        services.AddSingleton<TrainingPersistenceService>(p =>
            new TrainingPersistenceService(p.GetService<IPostgreSQLService>()!, p.GetRequiredService<IWslContainerdLogger>()));
        services.AddSingleton<RoutingFeedbackToTrainingSampleConverter>(p =>
            new RoutingFeedbackToTrainingSampleConverter(p.GetRequiredService<IWslContainerdLogger>()));
        services.AddSingleton<AutoTrainingRuntimeStatus>();
        // GetService returns null for a service that is not registered, so these two dependencies
        // are optional to this service. The required ones use GetRequiredService and throw
        // instead.
        services.AddSingleton<RoutingTrainingDataService>(p => new RoutingTrainingDataService(
            p.GetRequiredService<TrainingPersistenceService>(),
            p.GetRequiredService<RoutingFeedbackToTrainingSampleConverter>(),
            p.GetRequiredService<IWslContainerdLogger>(),
            p.GetService<IModelTrainingService>(),
            p.GetService<IPostgreSQLService>()));
        // All four sources share one interface, so resolving an IEnumerable<ITrainingCorpusSource>
        // yields all of them, in registration order.
        services.AddSingleton<ITrainingCorpusSource, LiveConversationCorpusSource>();
        services.AddSingleton<ITrainingCorpusSource, DebugImportCorpusSource>();
        services.AddSingleton<ITrainingCorpusSource, Behavior24hCorpusSourceStub>();
        services.AddSingleton<ITrainingCorpusSource, MultimodalCorpusSourceStub>();
        services.AddSingleton<ISampleConsumptionStore, SampleConsumptionStore>();
        services.AddSingleton<IPersonalArtifactStore, PersonalArtifactStore>();
        services.AddSingleton<ITrainingTrajectoryExporter, TrainingTrajectoryExporter>();
        // 006 registers App.Services.PersonalRouterOllamaBinder / OllamaModelfilePublisher, which
        // talk to Ollama; here they record what the training service asks of them.
        services.AddSingleton<IPersonalRouterOllamaBinder>(Ollama);
        services.AddSingleton<IOllamaModelfilePublisher>(Ollama);
        services.AddSingleton<IOptions<PersonalLoraOptions>>(Options.Create(new PersonalLoraOptions()));
        services.AddSingleton<IPersonalLoraTrainingService, PersonalLoraTrainingService>();
        services.AddSingleton<IGpuResourceMonitor, NvidiaSmiGpuResourceMonitor>();
        // The thresholds are passed by position in the order MinSamples, CooldownDays,
        // ManualTrainingMinSamples, which must match the constructor's parameters.
        services.AddSingleton<AutoTrainingTriggerService>(p =>
        {
            var autoOpts = p.GetRequiredService<AutoTrainingOptions>();
            return new AutoTrainingTriggerService(
                p.GetRequiredService<TrainingPersistenceService>(),
                p.GetRequiredService<RoutingTrainingDataService>(),
                p.GetRequiredService<IModelTrainingService>(),
                p.GetRequiredService<IWslContainerdLogger>(),
                autoOpts.MinSamples,
                autoOpts.CooldownDays,
                autoOpts.ManualTrainingMinSamples,
                p.GetRequiredService<AutoTrainingRuntimeStatus>());
        });
        services.AddSingleton<IInferenceEngine>(p =>
            new InferenceEngine(p.GetRequiredService<IWslContainerdLogger>(), p.GetService<IGpuResourceMonitor>()));
        services.AddSingleton<ModelInferenceService>(p =>
            new ModelInferenceService(p.GetRequiredService<IWslContainerdLogger>(), p.GetRequiredService<IInferenceEngine>()));
        // This forwards to the concrete singleton, so both lookups return the same object that
        // ModelDeploymentBootstrapService also receives.
        services.AddSingleton<IModelInferenceService>(p => p.GetRequiredService<ModelInferenceService>());
        services.AddSingleton<ModelDeploymentBootstrapService>(p => new ModelDeploymentBootstrapService(
            p.GetRequiredService<ModelInferenceService>(),
            p.GetRequiredService<IWslContainerdLogger>(),
            p.GetService<TrainingPersistenceService>()));
        services.AddSingleton<ITrainingLifecycleNotifier, TrainingLifecycleNotifier>();
        // IModelTrainingService is resolved lazily, so the factories above that request it get
        // this instance once it is built.
        services.AddSingleton<IModelTrainingService>(p => new ModelTrainingService(
            p.GetRequiredService<IWslContainerdLogger>(),
            p.GetService<TrainingPersistenceService>(),
            p.GetService<IInferenceEngine>(),
            p.GetService<IModelInferenceService>(),
            p.GetService<ITrainingLifecycleNotifier>()));
        Services = services.BuildServiceProvider();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// Labelled routing samples: the label is the routing JSON whose next_action the model learns.
    /// </summary>
    public static TrainingSample[] RoutingSamples(params (string Input, string NextAction)[] rows)
        => rows.Select(r => new TrainingSample
        {
            Input = r.Input,
            Label = "{\"next_action\":\"" + r.NextAction + "\"}"
        }).ToArray();

    /// <summary>
    /// There are twelve rows: the first six are weather and the last six are memory. Tests depend
    /// on that layout through Take(6), Skip(6) and Skip(2).
    /// </summary>
    public static readonly (string, string)[] WeatherVsMemory =
    {
        ("what is the weather today", "weather_lookup"),
        ("will it rain tomorrow", "weather_lookup"),
        ("weather forecast for the weekend", "weather_lookup"),
        ("is it sunny outside now", "weather_lookup"),
        ("how cold will it be tonight", "weather_lookup"),
        ("rain or snow this week", "weather_lookup"),
        ("remember what I told you yesterday", "memory_retrieval"),
        ("what did we talk about last time", "memory_retrieval"),
        ("recall my notes about the project", "memory_retrieval"),
        ("what did I say about my sister", "memory_retrieval"),
        ("remind me what we discussed", "memory_retrieval"),
        ("find my earlier message about the trip", "memory_retrieval"),
    };

    /// <summary>
    /// Creates a routing training task from labelled samples, starts it, and waits for the
    /// training service to announce the saved (and auto-deployed) model.
    /// </summary>
    public async Task<(TrainingTask Task, UserTrainedModel Model)> TrainRoutingModelAsync(
        TrainingSample[] samples, ModelType modelType = ModelType.ToolSelection)
    {
        var training = Get<IModelTrainingService>();
        var notifier = Get<ITrainingLifecycleNotifier>();
        var task = await training.CreateTrainingTaskAsync(new CreateTrainingTaskRequest
        {
            UserId = UserId,
            ModelName = "router-test",
            ModelType = modelType,
            Purpose = "test routing model",
            TrainingData = new TrainingData { SourceType = DataSourceType.InMemory, Samples = samples, Format = DataFormat.Json }
        });

        // Without RunContinuationsAsynchronously, the notifier's thread would run the awaiting
        // test code inline when it sets the result.
        var done = new TaskCompletionSource<UserTrainedModel>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The notifier is shared by every task this host starts, so only the completion of this
        // task id is accepted.
        EventHandler<UserTrainedModel> handler = (_, m) => { if (m.TrainingTaskId == task.Id) done.TrySetResult(m); };
        // The handler is attached before StartTrainingAsync, so a training that finishes quickly
        // cannot be missed.
        notifier.TrainingCompleted += handler;
        try
        {
            Assert.True(await training.StartTrainingAsync(task.Id));
            // A 120-second delay serves as the timeout. If the delay finishes first, the next
            // assertion fails with the task's status.
            var finished = await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(120)));
            Assert.True(finished == done.Task,
                $"training did not complete: status={task.Status}, error={task.ErrorMessage ?? task.Result?.ErrorMessage}");
            return (task, await done.Task);
        }
        finally
        {
            // The handler is detached even on failure, so a later call on the same host does not
            // still receive events here.
            notifier.TrainingCompleted -= handler;
        }
    }

    /// <summary>Waits until the user's training tasks in the store satisfy the condition.</summary>
    public async Task<TrainingTask[]> WaitForTasksAsync(Func<TrainingTask[], bool> condition)
    {
        var persistence = Get<TrainingPersistenceService>();
        var deadline = DateTime.UtcNow.AddSeconds(120);
        while (true)
        {
            var tasks = await persistence.GetUserTrainingTasksAsync(UserId);
            // At the deadline the last read is returned even if the condition is false, and the
            // caller's next assertion reports the failure.
            if (condition(tasks) || DateTime.UtcNow > deadline) return tasks;
            await Task.Delay(200);
        }
    }

    public void Dispose()
    {
        // The PostgreSQL service comes from the container, so the rows must be deleted before
        // Services is disposed.
        var pg = Get<IPostgreSQLService>();
        // The table names come from this fixed list, while the user id is passed as a query
        // parameter.
        foreach (var table in new[] { "routing_feedback", "training_tasks", "user_trained_models", "routing_inference_logs",
                     "model_artifacts", "training_jobs", "training_sample_consumption" })
        {
            try
            {
                pg.ExecuteNonQueryAsync("sydario", $"DELETE FROM {table} WHERE user_id = @UserId;", new { UserId }).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // A failed table is only reported, and cleanup goes on with the next table.
                Console.WriteLine($"cleanup of {table} failed: " + ex.Message);
            }
        }
        try
        {
            // Datasets are matched by the name pattern "personal-<user id>-%" rather than by a
            // user_id filter.
            pg.ExecuteNonQueryAsync("sydario", "DELETE FROM datasets WHERE name LIKE @Name;", new { Name = "personal-" + UserId + "-%" }).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Console.WriteLine("cleanup of datasets failed: " + ex.Message);
        }
        Services.Dispose();
        // This removes the model, adapter and export folders under the root.
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Implements both Ollama-facing interfaces by recording each call in memory and returning a
    /// completed task.
    /// </summary>
    internal sealed class RecordingOllama : IPersonalRouterOllamaBinder, IOllamaModelfilePublisher
    {
        public List<(string Model, string From, string SystemPrompt)> Created { get; } = new();
        public List<string> Bound { get; } = new();

        public Task CreateDerivedModelAsync(string modelName, string fromModel, string systemPrompt, CancellationToken cancellationToken = default)
        {
            // Training can call this from background threads, so additions are locked on the list.
            lock (Created) Created.Add((modelName, fromModel, systemPrompt));
            return Task.CompletedTask;
        }

        public Task BindAsync(string ollamaModelName, string? fallbackBaseModel = null, CancellationToken ct = default)
        {
            // The same locking as in CreateDerivedModelAsync applies here, for bind calls made
            // from background work.
            lock (Bound) Bound.Add(ollamaModelName);
            return Task.CompletedTask;
        }
    }
}
