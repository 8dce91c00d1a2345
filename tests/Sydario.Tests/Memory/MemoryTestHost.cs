/*
 * Assembles a disposable memory system host for tests on top of RoutingTestHost, with helpers to
 * start it and to run memory tools as one user. The constructor builds the configuration: its own
 * Milvus collection name, an optional Redis connection, then caller overrides. It then registers
 * the Milvus service, the memory system, the Ollama embedding generator and five memory tools into
 * the routing host's services. StartAsync must run before any tool is used, because it downloads
 * the embedding model and then starts the tools. RunAsync and StoreAsync call tools by name as the
 * host's User.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Tools;
using Sydario.Memory.DependencyInjection;
using Sydario.Tests.PostgreSQL;
using Sydario.Tests.Routing;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Milvus;
using WslContainerd.Ollama;

namespace Sydario.Tests.Memory;

/// <summary>
/// The memory part as 006's AddApplicationServices joins it: the routing host (real PostgreSQL,
/// Ollama stand-in), the Milvus service over the Milvus.Client stand-in, AddMemorySystem with the
/// configuration (a collection of its own per host; "Redis" connection string when asked for),
/// embeddings from the stand-in (UseOllamaEmbeddingGenerator, model nomic-embed-text) and the five
/// memory tools registered as 006 registers them, started by the tool registration.
/// </summary>
internal sealed class MemoryTestHost : IDisposable
{
    /// <summary>
    /// MemoryRuleTests also reads this for its Redis fact.
    /// </summary>
    public const string RedisConnection = "127.0.0.1:6379";

    private readonly RoutingTestHost _routing;

    /// <summary>
    /// A GUID-based name, so each host writes its vectors to a collection of its own.
    /// </summary>
    public string Collection { get; } = "mem_" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// The prefix followed by the first ten hex characters of a GUID.
    /// </summary>
    public string User { get; } = "memtest-" + Guid.NewGuid().ToString("N")[..10];
    /// <summary>
    /// StartAsync and StoreAsync attach these log lines to their failure messages.
    /// </summary>
    public List<string> Log => _routing.Log;
    public IServiceProvider Services => _routing.Services;

    public MemoryTestHost(PostgreSQLFixture postgres, bool redis = false, Dictionary<string, string?>? settings = null)
    {
        var values = new Dictionary<string, string?> { ["MemorySystem:Storage:Milvus:CollectionName"] = Collection };
        if (redis) values["ConnectionStrings:Redis"] = RedisConnection;
        // Caller settings are applied last, so they can override the collection name and the Redis
        // string.
        foreach (var (key, value) in settings ?? new()) values[key] = value;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();

        _routing = new RoutingTestHost(postgres, services =>
        {
            // The open generic NullLogger makes any ILogger<T> resolvable.
            services.AddSingleton(typeof(ILogger<>), typeof(NullLogger<>));
            // Milvus runs on the WSL runtime taken from the PostgreSQL fixture, with default
            // options.
            services.AddSingleton<IMilvusService>(p => new MilvusService(
                p.GetRequiredService<IWslContainerdLogger>(), postgres.Wsl.Runtime, new MilvusServiceOptions()));
            services.AddMemorySystem(configuration);
            services.UseOllamaEmbeddingGenerator();
            // 006's tool registrations.
            services.AddScoped(p => new Sydario.Memory.Tools.MemoryRetrievalTool(
                p.GetRequiredService<Sydario.Memory.Core.IMemoryManager>(), p.GetRequiredService<IWslContainerdLogger>()));
            services.AddScoped(p => new Sydario.Memory.Tools.MemoryContextBuilderTool(
                p.GetRequiredService<Sydario.Memory.Core.IMemoryManager>(),
                p.GetRequiredService<Sydario.Memory.Services.IntelligentContextBuilder>(), p.GetRequiredService<IWslContainerdLogger>()));
            services.AddScoped(p => new Sydario.Memory.Tools.MemoryCompressionTool(
                p.GetRequiredService<Sydario.Memory.Core.IMemoryManager>(),
                p.GetRequiredService<Sydario.Memory.Services.MemoryCompressionService>(), p.GetRequiredService<IWslContainerdLogger>()));
            services.AddScoped(p => new Sydario.Memory.Tools.MemoryStorageTool(
                p.GetRequiredService<Sydario.Memory.Core.IMemoryManager>(), p.GetRequiredService<IWslContainerdLogger>(),
                p.GetRequiredService<Sydario.IntelligentRouting.Memory.ITemporalNormalizer>()));
            services.AddScoped(p => new Sydario.Memory.Tools.MemoryStatsTool(
                p.GetRequiredService<Sydario.Memory.Core.IMemoryManager>(), p.GetRequiredService<IWslContainerdLogger>()));
        });
    }

    /// <summary>
    /// Throws when the service is not registered.
    /// </summary>
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Pulls the embedding model on the stand-in, then starts the tools as App.OnStartup does.</summary>
    public async Task StartAsync()
    {
        // If the download fails, the joined log becomes the failure message.
        Xunit.Assert.True(await Get<IOllamaService>().DownloadModelAsync("nomic-embed-text"), string.Join("\n", Log));
        // Comes after the download, so the tools start with the embedding model present.
        await _routing.StartToolsAsync();
    }

    /// <summary>
    /// A missing tool fails with its name instead of a null reference.
    /// </summary>
    public ITool Tool(string name) => Get<IToolRegistry>().GetTool(name) ?? throw new Xunit.Sdk.XunitException("no tool " + name);

    /// <summary>
    /// The input has empty content and session s1, and the tool takes what it needs from the
    /// parameters.
    /// </summary>
    public Task<ToolResult> RunAsync(string tool, Dictionary<string, object> parameters)
        => Tool(tool).ExecuteAsync(new UserInput { Content = "", UserId = User, SessionId = "s1" }, parameters);

    /// <summary>Stores a memory through memory_storage and returns its id.</summary>
    public async Task<string> StoreAsync(string content, string type = "conversation")
    {
        // The type defaults to conversation.
        var result = await RunAsync("memory_storage", new() { ["user_id"] = User, ["content"] = content, ["type"] = type });
        Xunit.Assert.True(result.Success, result.ErrorMessage + "\n" + string.Join("\n", Log));
        // The type of Data is not known here, so memory_id is read by reflection, and a missing
        // property or a null value throws.
        return (string)result.Data!.GetType().GetProperty("memory_id")!.GetValue(result.Data)!;
    }

    /// <summary>
    /// Disposal is passed on to the routing host.
    /// </summary>
    public void Dispose() => _routing.Dispose();
}
