/*
 * Builds one test host that wires the routing library the way the application does, over the real
 * PostgreSQL fixture and the stub Ollama server, with every file it writes kept under a fresh temp
 * folder. The constructor registers model management, training and inference, calls
 * AddIntelligentRouting, then re-registers the tool registration and prompt pack services. The
 * caller's configure callback runs last, so its registrations take precedence. After construction,
 * tests call StartToolsAsync before using tools, and InstallRouterModelAsync when a turn needs a
 * router model. Decision and QueueReplyAsync shape and queue the stub's replies. Dispose releases
 * the provider before deleting the temp folder.
 */
using Microsoft.Extensions.DependencyInjection;
using Sydario.IntelligentRouting.DependencyInjection;
using Sydario.IntelligentRouting.Tools;
using Sydario.ModelManagement.Interfaces;
using Sydario.ModelManagement.Services;
using Sydario.ModelTraining.API;
using Sydario.ModelTraining.Engines;
using Sydario.ModelTraining.Services;
using Sydario.PostgreSQL;
using Sydario.Tests.Ollama;
using Sydario.Tests.PostgreSQL;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Ollama;
using Xunit;

namespace Sydario.Tests.Routing;

/// <summary>
/// The routing services as 006's AddApplicationServices joins them: AddIntelligentRouting over the
/// real PostgreSQL, the Ollama stand-in on 127.0.0.1:11434, model management with its settings under
/// a temp folder and the training/inference services, then 006's own routing registrations
/// (tool registration with the provider, prompt pack under the config folder).
/// </summary>
internal sealed class RoutingTestHost : IDisposable
{
    /// <summary>
    /// Each host gets its own uniquely named temp folder, so hosts built in the same run never
    /// share settings or prompt-pack files.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("sydario-routing-").FullName;
    public string PromptPackRoot => Path.Combine(Root, "config", "prompt-pack");
    /// <summary>
    /// Filled by the TestLogger registered below; StartToolsAsync joins it into its assertion
    /// message, so a failed start shows the libraries' own log lines.
    /// </summary>
    public List<string> Log { get; } = new();
    public ServiceProvider Services { get; }
    /// <summary>
    /// The same wrapper instance is registered as IOllamaInferenceManager, so tests see the object
    /// the routing services actually call.
    /// </summary>
    public RecordingInference Inference { get; }

    public RoutingTestHost(PostgreSQLFixture postgres, Action<IServiceCollection>? configure = null)
    {
        // The stub server has to be listening before any service is resolved, and the PostgreSQL
        // fixture must have finished starting; the constructor cannot await, so it blocks on the
        // start task.
        OllamaTestHost.EnsureStub();
        postgres.StartedAsync().GetAwaiter().GetResult();
        var ollama = new OllamaTestHost();
        // Configuration and preferences services share this folder, so a model saved by one and a
        // preference naming it are read back from the same place.
        var config = Path.Combine(Root, "config", "model-management");
        var services = new ServiceCollection();
        services.AddSingleton<IWslContainerdLogger>(new TestLogger(Log));
        services.AddSingleton(postgres.Service);
        Inference = new RecordingInference(ollama.Inference);
        services.AddSingleton<IOllamaInferenceManager>(Inference);
        services.AddSingleton(ollama.Service);
        services.AddSingleton(ollama.Resident);
        // Factory registrations let each service take the test logger from the container instead
        // of building its own.
        services.AddSingleton<IModelConfigurationService>(p => new ModelConfigurationService(p.GetRequiredService<IWslContainerdLogger>(), config));
        services.AddSingleton<IModelIntegrityService, ModelIntegrityService>();
        services.AddSingleton<IUserPreferencesService>(p => new UserPreferencesService(p.GetRequiredService<IWslContainerdLogger>(), config));
        services.AddSingleton<IModelManagementService>(p => new ModelManagementService(
            p.GetRequiredService<IModelConfigurationService>(), p.GetRequiredService<IModelIntegrityService>(),
            p.GetRequiredService<IOllamaService>(), p.GetRequiredService<IUserPreferencesService>(),
            p.GetRequiredService<IWslContainerdLogger>()));
        services.AddSingleton(p => new TrainingPersistenceService(p.GetRequiredService<IPostgreSQLService>(), p.GetRequiredService<IWslContainerdLogger>()));
        services.AddSingleton<IInferenceEngine>(p => new InferenceEngine(p.GetRequiredService<IWslContainerdLogger>(), null));
        services.AddSingleton<IModelInferenceService>(p => new ModelInferenceService(p.GetRequiredService<IWslContainerdLogger>(), p.GetRequiredService<IInferenceEngine>()));
        services.AddSingleton<ITrainingLifecycleNotifier, TrainingLifecycleNotifier>();
        // The optional dependencies are resolved with GetService, which would pass null if absent;
        // all four are registered above, so here they are non-null.
        services.AddSingleton<IModelTrainingService>(p => new ModelTrainingService(
            p.GetRequiredService<IWslContainerdLogger>(), p.GetService<TrainingPersistenceService>(),
            p.GetService<IInferenceEngine>(), p.GetService<IModelInferenceService>(), p.GetService<ITrainingLifecycleNotifier>()));

        // The library registers its defaults first; the two registrations that follow replace
        // them, because GetRequiredService returns the last registration for a service type.
        services.AddIntelligentRouting();
        // 006's registrations after AddIntelligentRouting (the last one of a type wins).
        services.AddSingleton<IToolRegistrationService>(p => new ToolRegistrationService(
            p.GetRequiredService<IToolRegistry>(), p.GetRequiredService<IWslContainerdLogger>(), null, null, p));
        services.AddSingleton<Sydario.IntelligentRouting.Prompt.Pack.IPromptPackService>(p =>
            new Sydario.IntelligentRouting.Prompt.Pack.PromptPackService(p.GetRequiredService<IWslContainerdLogger>(), PromptPackRoot));
        // Runs after every other registration, so a test can override any of them, for example the
        // clock in RoutingToolJobTests.
        configure?.Invoke(services);
        // Built once; every singleton, including the tool registry, is shared by all calls on this
        // host and lives until Dispose.
        Services = services.BuildServiceProvider();
    }

    /// <summary>
    /// Throws when the type is not registered, so a missing registration fails the test at the
    /// point of use.
    /// </summary>
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>As App.OnStartup: the tools, then the routing seed data.</summary>
    public async Task StartToolsAsync()
    {
        // Seeding runs only after every tool has initialised, and a false result fails the test
        // with the whole log as its message.
        Assert.True(await Get<IToolRegistrationService>().InitializeAllToolsAsync(), string.Join("\n", Log));
        await Sydario.IntelligentRouting.Bootstrap.IntelligentRoutingBootstrap.EnsureRoutingDataAsync(Services);
    }

    /// <summary>
    /// A model of its own on the stand-in, installed and chosen as the router model in the settings,
    /// so replies queued for it reach only this host's turns.
    /// </summary>
    public async Task<string> InstallRouterModelAsync()
    {
        // A fresh model name keeps replies queued for it from being consumed by turns on another
        // host.
        var model = OllamaTestHost.NewModel("router");
        Assert.True(await Get<IOllamaService>().DownloadModelAsync(model));
        // Saving a configuration is what makes model management count the downloaded model as
        // installed; the tags mark it usable for both routing and text.
        await Get<IModelConfigurationService>().SaveConfigurationAsync(new Sydario.ModelManagement.Models.ModelConfiguration
        {
            Id = model, Name = model, OllamaName = model, DownloadedAt = DateTime.UtcNow, FileSize = 1, Tags = new() { "router", "text" }
        });
        var preferences = Get<IUserPreferencesService>();
        // Read-modify-write, so other saved preferences are kept while the router and text
        // defaults both point at the new model.
        var prefs = await preferences.GetUserPreferencesAsync();
        prefs.DefaultRouterModelId = model;
        prefs.DefaultTextModelId = model;
        await preferences.SaveUserPreferencesAsync(prefs);
        return model;
    }

    /// <summary>A router decision as the model writes it (the JSON RouterDecisionParser reads), non-ASCII kept as is.</summary>
    public static string Decision(string nextAction, object rest)
    {
        // The anonymous object's properties become the JSON fields; the three fixed fields are
        // assigned afterwards, so they overwrite any same-named property in rest.
        var fields = System.Text.Json.JsonSerializer.SerializeToNode(rest)!.AsObject();
        fields["next_action"] = nextAction;
        fields["understanding"] = "test";
        fields["confidence"] = 0.9;
        return fields.ToJsonString(new System.Text.Json.JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    /// <summary>Queues the stand-in's next answer for the model (POST /_stub/next-reply).</summary>
    public static async Task QueueReplyAsync(string model, string reply)
    {
        // The body carries the reply and the model it is queued for; a non-success status throws,
        // so a refused queue fails the test immediately.
        using var http = new HttpClient();
        var response = await http.PostAsync("http://127.0.0.1:11434/_stub/next-reply",
            new StringContent(System.Text.Json.JsonSerializer.Serialize(new { reply, model }), System.Text.Encoding.UTF8, "application/json"));
        response.EnsureSuccessStatusCode();
    }

    public void Dispose()
    {
        // The provider is disposed first so services holding files under Root release them; an
        // IOException while deleting is swallowed so cleanup cannot fail a passing test.
        Services.Dispose();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
