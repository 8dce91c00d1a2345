/*
 * Checks the memory system in two classes. MemoryRuleTests builds a bare provider per fact through
 * AddMemorySystem over an in-memory configuration, then probes the local cache, the Redis cache,
 * the performance monitor with its optimizer, and the alert manager. MemoryStoreRuleTests runs
 * memory tools through a MemoryTestHost, or the program's own provider for compression, on the
 * shared PostgreSQL fixture. It checks user isolation, ranking by meaning, compression and vector
 * deletion.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Tools;
using Sydario.Memory.Cache;
using Sydario.Memory.Core;
using Sydario.Memory.DependencyInjection;
using Sydario.Memory.Integration;
using Sydario.Memory.Models;
using Sydario.Memory.Monitoring;
using Sydario.Memory.Performance;
using Sydario.Tests.PostgreSQL;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Milvus;
using WslContainerd.Ollama;
using Xunit;

namespace Sydario.Tests.Memory;

/// <summary>Rules of the caches, the performance monitor and the alert manager, as AddMemorySystem registers them.</summary>
public sealed class MemoryRuleTests
{
    /// <summary>
    /// Every call builds an independent provider from the given settings. The two logger
    /// registrations let services asking for IWslContainerdLogger or any ILogger&lt;T&gt; resolve.
    /// </summary>
    private static ServiceProvider Provider(Dictionary<string, string?> settings)
    {
        var services = new ServiceCollection();
        services.AddSingleton<IWslContainerdLogger>(new TestLogger());
        services.AddSingleton(typeof(ILogger<>), typeof(NullLogger<>));
        services.AddMemorySystem(new ConfigurationBuilder().AddInMemoryCollection(settings).Build());
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task Local_cache_evicts_the_least_recently_used_item_and_drops_expired_ones()
    {
        // A capacity of two entries makes the third Set evict one entry.
        using var provider = Provider(new() { ["MemorySystem:Cache:MaxSize"] = "2" });
        var cache = provider.CreateScope().ServiceProvider.GetRequiredService<IMemoryCache>();

        await cache.SetAsync("a", "A");
        await cache.SetAsync("b", "B");
        // Reading a makes b the least recently used entry.
        Assert.Equal("A", await cache.GetAsync<string>("a"));
        // Adding c goes over the capacity and evicts b.
        await cache.SetAsync("c", "C");

        Assert.Null(await cache.GetAsync<string>("b"));
        Assert.Equal("A", await cache.GetAsync<string>("a"));
        // A 1 ms lifetime followed by a 20 ms wait means d has expired before ContainsAsync runs.
        await cache.SetAsync("d", "D", TimeSpan.FromMilliseconds(1));
        await Task.Delay(20);
        Assert.False(await cache.ContainsAsync("d"));
        var stats = await cache.GetStatisticsAsync();
        // The two hits are the reads of a, and the one miss is the read of b. ContainsAsync on d
        // counts as neither.
        Assert.Equal((2L, 1L), (stats.HitCount, stats.MissCount));
        // Setting d evicted c, the least recently used entry by then. Once d expired, only a
        // remains.
        Assert.Equal(1, stats.TotalItems);
    }

    [Fact]
    public async Task Redis_cache_takes_its_database_and_default_expiry_from_the_options_and_clears_only_its_database()
    {
        // The database number 7 and the ten-minute default expiry come from configuration.
        var settings = new Dictionary<string, string?>
        {
            ["ConnectionStrings:Redis"] = MemoryTestHost.RedisConnection,
            ["MemorySystem:RedisCache:Database"] = "7",
            ["MemorySystem:RedisCache:ExpirationTime"] = "00:10:00"
        };
        using var provider = Provider(settings);
        // The second provider gets database 8 from the same dictionary. The first keeps 7, because
        // its configuration was built from the earlier values.
        settings["MemorySystem:RedisCache:Database"] = "8";
        using var otherProvider = Provider(settings);
        var redis = provider.CreateScope().ServiceProvider.GetRequiredService<IRedisCache>();
        var other = otherProvider.CreateScope().ServiceProvider.GetRequiredService<IRedisCache>();
        // Clearing database 7 first means the count asserted later covers only k1 and k2.
        await redis.ClearAsync();
        // A key in database 8 that must survive the clearing of database 7.
        await other.SetAsync("kept", "x");

        await redis.SetAsync("k1", "v1");
        await redis.SetAsync("k2", "v2");
        var ttl = await redis.GetTimeToLiveAsync("k1");
        // No expiry was passed, so the ten-minute default applies, and the nine-minute lower bound
        // allows for elapsed time.
        Assert.InRange(ttl!.Value, TimeSpan.FromMinutes(9), TimeSpan.FromMinutes(10));
        // Keys belong to their own database: k1 in 7 is not visible from 8.
        Assert.False(await other.ExistsAsync("k1"));

        // Clear returns the number of keys it removed, here k1 and k2.
        Assert.Equal(2, await redis.ClearAsync());
        Assert.Empty(await redis.GetKeysAsync("*"));
        Assert.Equal("x", await other.GetAsync<string>("kept"));
        // Removes the key left behind in database 8.
        await other.RemoveAsync("kept");
    }

    [Fact]
    public async Task Performance_report_warns_of_a_high_error_rate_and_the_optimizer_plans_a_cleanup()
    {
        using var provider = Provider(new());
        var scope = provider.CreateScope().ServiceProvider;
        var monitor = scope.GetRequiredService<IMemoryPerformanceMonitor>();
        // Of the ten store operations, i = 0 and i = 1 fail, so 8 of 10 succeed, a success rate of
        // 0.8.
        for (var i = 0; i < 10; i++)
            monitor.RecordOperation("store", TimeSpan.FromMilliseconds(5), success: i >= 2);

        var report = await monitor.GetPerformanceReportAsync();

        // Compared to three decimal places.
        Assert.Equal(0.8, report.OperationStatistics["store"].SuccessRate, 3);
        var warning = Assert.Single(report.Warnings);
        Assert.Equal(("HighErrorRate", PerformanceSeverity.Error), (warning.Type, warning.Severity));
        Assert.Contains(report.Recommendations, r => r.Type == "SuccessRate" && r.Priority == PerformancePriority.Critical);
        // The optimizer builds its plan from the report just produced.
        var plan = await scope.GetRequiredService<IMemoryPerformanceOptimizer>().AnalyzeAndOptimizeAsync(report);
        Assert.Contains(plan.Strategies, s => s.Type == OptimizationStrategyType.Cleanup && s.Enabled);
        Assert.Equal((OptimizationPriority.Medium, OptimizationRisk.Medium), (plan.Priority, plan.Risk));
    }

    [Fact]
    public async Task Alert_manager_keeps_one_active_alert_per_rule_until_it_is_resolved()
    {
        using var provider = Provider(new());
        var alerts = provider.CreateScope().ServiceProvider.GetRequiredService<IMemoryAlertManager>();
        // Only this first alert is kept in a variable, because its Id is needed to resolve it.
        var first = new Alert { RuleId = "r1", Type = AlertType.Performance, Severity = AlertSeverity.Warning };

        Assert.True(await alerts.TriggerAlertAsync(first));
        // A second trigger for rule r1 still returns true, but the history stays at one entry
        // while r1 has an active alert.
        Assert.True(await alerts.TriggerAlertAsync(new Alert { RuleId = "r1" }));
        Assert.Single(await alerts.GetAlertHistoryAsync(new AlertFilter()));

        Assert.True(await alerts.ResolveAlertAsync(first.Id, "tester", "fixed"));
        // Resolving a second time fails, because the alert is no longer active.
        Assert.False(await alerts.ResolveAlertAsync(first.Id, "tester", "again"));
        var stats = await alerts.GetAlertStatisticsAsync();
        // Counted once in total, with none active and one resolved.
        Assert.Equal((1L, 0L, 1L), (stats.TotalAlerts, stats.ActiveAlerts, stats.ResolvedAlerts));
        // Filtering the history by Active status finds nothing after the alert is resolved.
        Assert.Empty(await alerts.GetAlertHistoryAsync(new AlertFilter { Statuses = [AlertStatus.Active] }));
    }
}

/// <summary>Rules of memory retrieval, compression and delete over PostgreSQL and the Milvus stand-in.</summary>
[Collection("PostgreSQL")]
public sealed class MemoryStoreRuleTests(PostgreSQLFixture postgres) : IClassFixture<PostgreSQLFixture>
{
    /// <summary>
    /// Runs memory_retrieval for the host's user and casts the tool's Data to an array of
    /// MemoryResult.
    /// </summary>
    private static async Task<MemoryResult[]> RetrieveAsync(MemoryTestHost host, string query, int maxCount)
    {
        var found = await host.RunAsync("memory_retrieval", new() { ["user_id"] = host.User, ["query"] = query, ["max_count"] = maxCount });
        Assert.True(found.Success, found.ErrorMessage);
        return (MemoryResult[])found.Data!;
    }

    [Fact]
    public async Task Retrieval_returns_only_the_asking_users_memories()
    {
        using var host = new MemoryTestHost(postgres);
        await host.StartAsync();
        // The second user id is built from the host user, so it is unique as well. Its memory is
        // stored through the tool directly, because StoreAsync always uses host.User.
        var bob = "bob-" + host.User;
        Assert.True((await host.RunAsync("memory_storage", new() { ["user_id"] = bob, ["content"] = "safe code is 4471" })).Success);
        await host.StoreAsync("the safe is in the office");

        // The query fits the other user's memory better, yet every hit must belong to the asking
        // user.
        var hits = await RetrieveAsync(host, "What is the safe code?", 5);
        Assert.NotEmpty(hits);
        Assert.All(hits, h => Assert.Equal(host.User, h.Memory!.UserId));
    }

    [Fact]
    public async Task Retrieval_ranks_by_the_meaning_of_the_stored_vectors()
    {
        using var host = new MemoryTestHost(postgres);
        await host.StartAsync();
        // Only this memory relates to the query, and its id is kept to check that it ranks first.
        var cat = await host.StoreAsync("my cat is called Tom");
        await host.StoreAsync("I like salted peanuts");
        await host.StoreAsync("the dentist appointment is on Monday");

        var hits = await RetrieveAsync(host, "What is my cat called?", 3);
        Assert.Equal(cat, hits[0].Memory!.Id);
        // Its similarity must be strictly above the best of the others, not merely equal to it.
        Assert.True(hits[0].SemanticSimilarity > hits.Skip(1).Max(h => h.SemanticSimilarity));
    }

    [Fact]
    public async Task Compression_with_the_programs_embeddings_keeps_unrelated_memories_apart()
    {
        // Uses the provider the app itself starts, so compression runs with the program's own
        // embedding setup rather than MemoryTestHost's. await using disposes it asynchronously.
        await using var provider = await Sydario.Tests.App.ChatPaneJobTests.StartAsync(postgres);
        Assert.True(await provider.GetRequiredService<IOllamaService>().DownloadModelAsync("nomic-embed-text"));
        var registry = provider.GetRequiredService<IToolRegistry>();
        // A fresh user, so the retrieval below sees only these two memories.
        var user = "memtest-" + Guid.NewGuid().ToString("N")[..10];
        // Local helper that runs a registry tool as this user in session s1.
        Task<ToolResult> RunAsync(string tool, Dictionary<string, object> parameters)
            => registry.GetTool(tool)!.ExecuteAsync(new UserInput { Content = "", UserId = user, SessionId = "s1" }, parameters);
        foreach (var content in new[] { "I like tea.", "I own cars." })
            Assert.True((await RunAsync("memory_storage", new() { ["user_id"] = user, ["content"] = content })).Success);

        // Compression must succeed without merging the two unrelated sentences.
        Assert.True((await RunAsync("memory_compression", new() { ["user_id"] = user })).Success);
        var left = await provider.GetRequiredService<IMemoryManager>().RetrieveMemoriesAsync(new MemoryQuery { UserId = user });
        // Both contents survive unchanged. Order sorts them, so the comparison does not depend on
        // retrieval order.
        Assert.Equal(new[] { "I like tea.", "I own cars." }, left.Select(r => r.Memory!.Content).Order());
    }

    [Fact]
    public async Task Deleting_a_memory_deletes_its_vector()
    {
        using var host = new MemoryTestHost(postgres);
        await host.StartAsync();
        var id = await host.StoreAsync("the garage door code is 1234");
        // Embedding the same text again gives the query vector for searching the collection.
        var vector = await host.Get<IMemoryEmbeddingGenerator>().GenerateEmbeddingAsync("the garage door code is 1234");
        // Searches the host's collection for the ten nearest vectors and looks for one whose
        // memory_id metadata equals this memory's id.
        async Task<bool> InCollectionAsync() => (await host.Get<IMilvusService>().SearchVectorsAsync(host.Collection, vector, 10))
            .Any(r => r.Metadata["memory_id"].ToString() == id);
        Assert.True(await InCollectionAsync());

        Assert.True(await host.Get<IMemoryManager>().DeleteMemoryAsync(id));
        // After the delete, the vector is also gone from the collection.
        Assert.False(await InCollectionAsync());
    }
}
