/*
 * Exercises the memory tools and services end to end against PostgreSQL through MemoryTestHost,
 * which each test starts with StartAsync before storing anything or running tools. Items go in
 * through the host's StoreAsync or through IMemoryManager. They are checked back through manager
 * reads and through the memory_* tools, run by name with parameter dictionaries. xUnit builds a
 * new class instance per test, so each test gets its own host, disposed afterwards, while the
 * PostgreSQL fixture is shared. The Redis test builds a second host with Redis enabled and checks
 * a value across service scopes.
 */
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using Sydario.IntelligentRouting.Prompt;
using Sydario.Memory.Cache;
using Sydario.Memory.Core;
using Sydario.Memory.Integration;
using Sydario.Memory.Models;
using Sydario.Memory.Services;
using Sydario.PostgreSQL;
using Sydario.Tests.PostgreSQL;
using Xunit;

namespace Sydario.Tests.Memory;

/// <summary>The memory part's jobs through its tools and services, as the program registers them.</summary>
[Collection("PostgreSQL")]
public sealed class MemoryJobTests : IClassFixture<PostgreSQLFixture>, IDisposable
{
    private readonly PostgreSQLFixture _postgres;
    private readonly MemoryTestHost _host;

    public MemoryJobTests(PostgreSQLFixture postgres)
    {
        // Kept for the Redis test, which builds its own host over the same database.
        _postgres = postgres;
        _host = new MemoryTestHost(postgres);
    }

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Resolved through the host on each access.
    /// </summary>
    private IMemoryManager Manager => _host.Get<IMemoryManager>();

    [Fact]
    public async Task Storage_normalises_a_relative_time_to_a_date_and_refuses_a_missing_content()
    {
        await _host.StartAsync();

        // The leading relative-day word is rewritten to tomorrow's date in yyyy-MM-dd, taken from
        // local time, and the same date is kept in the event_date_iso metadata.
        var id = await _host.StoreAsync("明天 去医院复查");
        var stored = await Manager.GetMemoryAsync(id);
        var tomorrow = DateTime.Now.Date.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        Assert.Equal($"{tomorrow} 去医院复查", stored!.Content);
        Assert.Equal(tomorrow, stored.Metadata["event_date_iso"].ToString());

        // Stored straight through the manager too.
        var direct = await Manager.StoreMemoryAsync(new MemoryItem { UserId = _host.User, Content = "the dentist is on Main Street", Type = MemoryType.Semantic });
        Assert.Equal("the dentist is on Main Street", (await Manager.GetMemoryAsync(direct))!.Content);

        // Without a content parameter the tool reports failure through its result and error
        // message instead of throwing.
        var refused = await _host.RunAsync("memory_storage", new() { ["user_id"] = _host.User });
        Assert.False(refused.Success);
        Assert.Equal("缺少必需参数: content", refused.ErrorMessage);
    }

    [Fact]
    public async Task Retrieval_finds_the_closest_memory_by_meaning_with_scores_and_says_when_nothing_matches()
    {
        await _host.StartAsync();
        // Vectors come from the stand-in's embed endpoint (768 dimensions), not the 1536-wide fallback.
        Assert.Equal(768, (await _host.Get<IMemoryEmbeddingGenerator>().GenerateEmbeddingAsync("cat")).Length);
        await _host.StoreAsync("I like hiking in the mountains");
        var cat = await _host.StoreAsync("my cat is named Tom");
        await _host.StoreAsync("the project deadline is Friday");

        // With max_count 1 and three stored memories, only the cat memory, the closest in meaning,
        // comes back, and each of its three scores is above zero.
        var found = await _host.RunAsync("memory_retrieval", new() { ["user_id"] = _host.User, ["query"] = "what is my cat named", ["max_count"] = 1 });
        Assert.True(found.Success, found.ErrorMessage);
        var hit = Assert.Single((MemoryResult[])found.Data!);
        Assert.Equal(cat, hit.Memory!.Id);
        Assert.True(hit.RelevanceScore > 0 && hit.TimeDecayScore > 0 && hit.ImportanceScore > 0);

        // A memory type narrows the query; the session that the router adds to every call does not.
        var dog = await _host.StoreAsync("my dog is named Rex", "semantic");
        // Only the dog memory is stored as semantic, while the others take the default type, so
        // filtering to Semantic returns it even though the query asks about the cat; the different
        // session_id does not exclude it.
        var typed = await _host.RunAsync("memory_retrieval", new()
        {
            ["user_id"] = _host.User, ["query"] = "what is my cat named", ["memory_type"] = "Semantic", ["session_id"] = "another-session", ["max_count"] = 1
        });
        Assert.Equal(dog, Assert.Single((MemoryResult[])typed.Data!).Memory!.Id);

        // A creation window long before any stored memory, with no query: the data is an empty
        // array, and the tool explains this through ErrorMessage and the message metadata.
        var none = await _host.RunAsync("memory_retrieval", new()
        {
            ["user_id"] = _host.User, ["created_after"] = "2001-01-01", ["created_before"] = "2001-01-02"
        });
        Assert.Empty((MemoryResult[])none.Data!);
        Assert.Equal("no_memory_found", none.ErrorMessage);
        Assert.Equal("没有找到相关记忆", none.Metadata["message"]);
    }

    [Fact]
    public async Task Context_builder_puts_the_recent_turns_and_the_stored_memories_in_the_context()
    {
        await _host.StartAsync();
        await _host.StoreAsync("my cat is named Tom");
        var pg = _host.Get<IPostgreSQLService>();
        // A conversation with one turn, one minute apart: index 0 is rendered as the user's line
        // and index 1 as the assistant's.
        var session = Guid.NewGuid();
        await pg.UpsertConversationAsync(session, _host.User, "t");
        var turn = Guid.NewGuid();
        await pg.AddConversationMessageAsync(Guid.NewGuid(), session, turn, 0, "do you remember my cat", DateTime.UtcNow.AddMinutes(-1));
        await pg.AddConversationMessageAsync(Guid.NewGuid(), session, turn, 1, "yes, Tom", DateTime.UtcNow);

        var result = await _host.RunAsync("memory_context_builder", new()
        {
            ["user_id"] = _host.User, ["session_id"] = session.ToString(), ["query"] = "what is my cat named"
        });

        // On failure, the host's captured log is added to the message.
        Assert.True(result.Success, result.ErrorMessage + "\n" + string.Join("\n", _host.Log));
        // Data is an object with a context property, read through reflection.
        var context = (string)result.Data!.GetType().GetProperty("context")!.GetValue(result.Data)!;
        // Carriage returns are removed so the check holds whatever line endings the builder
        // writes.
        Assert.Contains("- 用户: do you remember my cat\n- 助手: yes, Tom", context.Replace("\r", ""));
        Assert.Contains("=== 相关记忆上下文 ===", context);
        Assert.Contains("my cat is named Tom", context);
    }

    [Fact]
    public async Task Stats_count_by_type_compression_merges_alike_memories_update_and_delete()
    {
        await _host.StartAsync();
        // The same text stored twice becomes two separate memories, so the stats count three in
        // all.
        await _host.StoreAsync("my cat is named Tom");
        await _host.StoreAsync("my cat is named Tom");
        var other = await _host.StoreAsync("water boils at one hundred degrees", "semantic");

        var stats = await _host.RunAsync("memory_stats", new() { ["user_id"] = _host.User });
        Assert.Equal(3, ((Dictionary<string, object>)stats.Data!)["total_memories"]);
        var byType = (await Manager.GetMemoryStatisticsAsync(_host.User)).MemoriesByType;
        // StoreAsync without a type gives Episodic, so the two cat entries count there and the
        // explicitly semantic one counts under Semantic.
        Assert.Equal(2, byType[MemoryType.Episodic]);
        Assert.Equal(1, byType[MemoryType.Semantic]);

        // The two alike memories become one; the other stays as it was.
        var compressed = await _host.RunAsync("memory_compression", new() { ["user_id"] = _host.User, ["similarity_threshold"] = 0.95f });
        Assert.True(compressed.Success, compressed.ErrorMessage);
        var left = await Manager.RetrieveMemoriesAsync(new MemoryQuery { UserId = _host.User });
        Assert.Equal(2, left.Length);
        Assert.Contains(left, r => r.Memory!.Id == other);
        var merged = Assert.Single(left, r => r.Memory!.Id != other).Memory!;
        // The merged memory records in original_count how many memories went into it.
        Assert.Equal("2", merged.Metadata["original_count"].ToString());

        var updated = (await Manager.GetMemoryAsync(other))!;
        updated.Content = "water boils at 100 °C at sea level";
        Assert.True(await Manager.UpdateMemoryAsync(other, updated));
        Assert.Equal("water boils at 100 °C at sea level", (await Manager.GetMemoryAsync(other))!.Content);

        Assert.True(await Manager.DeleteMemoryAsync(other));
        Assert.Null(await Manager.GetMemoryAsync(other));
        // After the delete, only the merged memory is left.
        Assert.Equal(1, ((Dictionary<string, object>)(await _host.RunAsync("memory_stats", new() { ["user_id"] = _host.User })).Data!)["total_memories"]);
    }

    [Fact]
    public async Task Digest_of_stored_turns_is_what_the_latest_digest_lookup_returns()
    {
        await _host.StartAsync();
        var pg = _host.Get<IPostgreSQLService>();
        var session = Guid.NewGuid();
        await pg.UpsertConversationAsync(session, _host.User, "t");
        // Three turns, each with a question at index 0 and an answer at index 1.
        foreach (var (question, answer) in new[] { ("plan a trip to Kyoto", "sure"), ("book the train", "done"), ("what about hotels", "three options") })
        {
            var turn = Guid.NewGuid();
            await pg.AddConversationMessageAsync(Guid.NewGuid(), session, turn, 0, question, DateTime.UtcNow.AddSeconds(-2));
            await pg.AddConversationMessageAsync(Guid.NewGuid(), session, turn, 1, answer, DateTime.UtcNow.AddSeconds(-1));
        }
        // Before any digest is built there is no preview, and the session opening has nothing to
        // say.
        Assert.Null(await _host.Get<ILatestDigestLookup>().GetLatestDigestPreviewAsync(_host.User));
        var opening = _host.Get<Sydario.IntelligentRouting.Proactive.IProactiveSessionOpenService>();
        Assert.False((await opening.TryOpenAsync(_host.User, "s1"))!.ShouldSpeak);

        // Returns how many digests were written for the user.
        var written = await _host.Get<IConversationDigestService>().BuildDigestsForUserAsync(_host.User);

        Assert.Equal(2, written); // today's and this week's
        Assert.Equal(2, (await Manager.RetrieveMemoriesAsync(new MemoryQuery { UserId = _host.User, Keyword = "摘要" })).Length);
        // A second run over the same days replaces those digests.
        Assert.Equal(2, await _host.Get<IConversationDigestService>().BuildDigestsForUserAsync(_host.User));
        // MaxResults is raised to 30 so that a default cap could not hide extra copies; the count
        // stays 2, so the rerun replaced the digests rather than adding to them.
        Assert.Equal(2, (await Manager.RetrieveMemoriesAsync(new MemoryQuery { UserId = _host.User, Keyword = "摘要", MaxResults = 30 })).Length);
        var preview = await _host.Get<ILatestDigestLookup>().GetLatestDigestPreviewAsync(_host.User);
        Assert.NotNull(preview);
        // The preview starts with one of the two digest-kind prefixes followed by a space.
        Assert.Matches("^(日|周)摘要 ", preview);
        foreach (var question in new[] { "plan a trip to Kyoto", "book the train", "what about hotels" })
            Assert.Contains("- " + question, preview);
        // The preview lists each question as a dash line and leaves out the answers.
        Assert.DoesNotContain("three options", preview);
        // The next session opens with a continuity line built from that digest.
        var line = (await opening.TryOpenAsync(_host.User, "s2"))!;
        Assert.True(line.ShouldSpeak);
        Assert.Contains("plan a trip to Kyoto", line.Content);
    }

    [Fact]
    public async Task Redis_cache_sets_gets_and_removes_through_the_distributed_cache_manager()
    {
        // A separate host with Redis enabled, disposed at the end of this test alongside the
        // class's own host.
        using var host = new MemoryTestHost(_postgres, redis: true);
        var key = "memtest:" + Guid.NewGuid().ToString("N");
        using (var scope = host.Services.CreateScope())
        {
            var cache = scope.ServiceProvider.GetRequiredService<IDistributedCacheManager>();
            // The host's log is shown if the set fails.
            Assert.True(await cache.SetAsync(key, new List<string> { "a", "b" }), string.Join("\n", host.Log));
            Assert.Equal(["a", "b"], await cache.GetAsync<List<string>>(key));
        }

        // A new scope has an empty local cache: the value comes from redis-server.
        using (var scope = host.Services.CreateScope())
            Assert.Equal(["a", "b"], await scope.ServiceProvider.GetRequiredService<IDistributedCacheManager>().GetAsync<List<string>>(key));

        using (var scope = host.Services.CreateScope())
        {
            var cache = scope.ServiceProvider.GetRequiredService<IDistributedCacheManager>();
            Assert.True(await cache.RemoveAsync(key));
            Assert.Null(await cache.GetAsync<List<string>>(key));
            // Also checked on IRedisCache, so the key is gone from Redis and not only from the
            // scope's local cache.
            Assert.False(await scope.ServiceProvider.GetRequiredService<IRedisCache>().ExistsAsync(key));
        }
    }
}
