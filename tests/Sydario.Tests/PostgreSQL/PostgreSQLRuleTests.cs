/*
 * Runs the PostgreSQL service's message, conversation, metadata, backup and start operations
 * against a live database fixture. InitializeAsync waits for the fixture to start, upserts
 * conversations A and B for a per-test user, then adds four messages at whole-minute offsets from
 * T0, so every expected count below can be traced from those offsets. DisposeAsync deletes that
 * user's conversations, filtered by user id so other tests' rows stay. Each theory case only reads
 * the seeded rows, and the fact tests change only their own conversation or use throwaway names.
 */
using Sydario.PostgreSQL;
using Sydario.PostgreSQL.Models;
using WslContainerd.PostgreSQL;
using Xunit;

namespace Sydario.Tests.PostgreSQL;

// One at a time: each start makes the schema, whose DDL must not run beside these tests' writes.
[Collection("PostgreSQL")]
public sealed class PostgreSQLRuleTests(PostgreSQLFixture fx) : IClassFixture<PostgreSQLFixture>, IAsyncLifetime
{
    /// <summary>
    /// Fixed UTC base instant; every seeded message sits a whole number of minutes after it, which
    /// keeps the half-open range cases exact.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 3, 2, 10, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Largest possible Guid, used as a cursor id that sorts after every real id carrying the same
    /// timestamp.
    /// </summary>
    private static readonly Guid GuidMax = Guid.Parse("ffffffff-ffff-ffff-ffff-ffffffffffff");

    /// <summary>
    /// xUnit builds a new instance for each test, so each test calls NewUser again and makes its
    /// own conversation ids, and cleanup by user touches only its own rows.
    /// </summary>
    private readonly string _user = PostgreSQLFixture.NewUser();
    private readonly Guid _convA = Guid.NewGuid();
    private readonly Guid _convB = Guid.NewGuid();
    private IPostgreSQLService Pg => fx.Service;

    /// <summary>Conversation A: a0 user at T0, a1 assistant at T0+1m, a2 user "apple pie" at T0+2m; B: b0 user at T0+1m.</summary>
    public async Task InitializeAsync()
    {
        // Awaited before any write, since the upserts and inserts need the started service.
        await fx.StartedAsync();
        await Pg.UpsertConversationAsync(_convA, _user, "A");
        await Pg.UpsertConversationAsync(_convB, _user, "B");
        await Add(_convA, MessageRole.User, "a0", 0);
        await Add(_convA, MessageRole.Assistant, "a1", 1);
        // The only content the keyword case can match, and at minute 2 the newest row, which a
        // truncated query must keep.
        await Add(_convA, MessageRole.User, "apple pie", 2);
        await Add(_convB, MessageRole.User, "b0", 1);
    }

    public Task DisposeAsync()
        => Pg.ExecuteNonQueryAsync(PostgreSQLFixture.Database, "DELETE FROM conversations WHERE user_id = @u", new { u = _user });

    /// <summary>
    /// Each message gets fresh ids and metadata {n: content}; the merge test later patches that n
    /// key.
    /// </summary>
    private Task Add(Guid conv, short role, string content, int minute)
        => Pg.AddConversationMessageAsync(Guid.NewGuid(), conv, Guid.NewGuid(), role, content, T0.AddMinutes(minute), metadata: new { n = content });

    [Theory]
    [InlineData(0, 10, null, null, 4, false)]        // [T0, T0+10m): all four
    [InlineData(1, 2, null, null, 2, false)]         // half-open: T0+1m in, T0+2m out
    [InlineData(0, 10, "APPLE", null, 1, false)]     // keyword, case-insensitive
    [InlineData(0, 10, null, "B", 1, false)]         // one conversation only
    [InlineData(0, 10, null, null, 2, true)]         // limit 2 of 4: truncated, the newest kept
    public async Task Time_range_query_filters_and_truncates_keeping_the_newest(
        int fromMinute, int toMinute, string? keyword, string? conversation, int expected, bool truncated)
    {
        // Limit 2 forces truncation only in the last case; 50 exceeds the four seeded rows, so the
        // other cases return everything that matches.
        var limit = truncated ? 2 : 50;
        var (messages, total, isTruncated) = await Pg.QueryMessagesByUserTimeRangeAsync(
            _user, T0.AddMinutes(fromMinute), T0.AddMinutes(toMinute), limit,
            conversation == "B" ? _convB : null, keyword);

        // Example for case (1, 2): a1 and b0 sit at minute 1 and a2 at minute 2 falls outside,
        // giving 2.
        Assert.Equal(expected, messages.Count);
        Assert.Equal(truncated, isTruncated);
        // A truncated query still reports all 4 matches as its total, not the 2 it returned.
        Assert.Equal(truncated ? 4 : expected, total);
        // Rows come back oldest-first even when truncation has dropped the oldest ones.
        Assert.Equal(messages.OrderBy(m => m.CreatedAt).Select(m => m.Id), messages.Select(m => m.Id));
        // With limit 2 the kept rows are the minute-1 pair or later, and a2 at minute 2 must be
        // last.
        if (truncated)
            Assert.Equal("apple pie", messages[^1].Content);
    }

    [Theory]
    [InlineData(false, 4)] // Guid.Empty at T0 admits the row at exactly T0
    [InlineData(true, 3)]  // GuidMax at T0 skips it, as a resumed cursor does
    public async Task Keyset_page_compares_time_and_id_together(bool fromMaxId, int expected)
    {
        // The window runs from the cursor up to T0+1h with room for 10, so no further page exists.
        var (all, more) = await Pg.QueryMessagesKeysetPageAsync(_user, T0, fromMaxId ? GuidMax : Guid.Empty, T0.AddHours(1), 10);
        Assert.Equal(expected, all.Count);
        Assert.False(more);

        // Paging two at a time from the same cursor walks the same rows in order.
        var (first, hasMore) = await Pg.QueryMessagesKeysetPageAsync(_user, T0, fromMaxId ? GuidMax : Guid.Empty, T0.AddHours(1), 2);
        // With 4 or 3 matching rows and a page size of 2, another page must be flagged.
        Assert.True(hasMore);
        // Resumes from the last returned row's (time, id) pair; a1 and b0 share minute 1, so the
        // id tiebreak decides the boundary, and the two pages joined must equal the single large
        // page with no row repeated or skipped.
        var (rest, _) = await Pg.QueryMessagesKeysetPageAsync(_user, first[^1].CreatedAt, first[^1].Id, T0.AddHours(1), 10);
        Assert.Equal(all.Select(m => m.Id), first.Concat(rest).Select(m => m.Id));
    }

    [Fact]
    public async Task History_page_returns_older_messages_before_the_cursor_oldest_first()
    {
        // Limit 1 gives the newest message of A, which is a2.
        var latest = (await Pg.GetConversationMessagesAsync(_convA, 1)).Single();
        Assert.Equal("apple pie", latest.Content);

        // The cursor is that message itself; the page holds only the rows before it.
        var older = (await Pg.GetConversationMessagesPageAsync(_convA, latest.CreatedAt, latest.Id, 5)).ToList();

        Assert.Equal(new[] { "a0", "a1" }, older.Select(m => m.Content));
    }

    [Fact]
    public async Task Metadata_merge_overrides_patched_keys_and_keeps_the_rest()
    {
        var message = (await Pg.GetConversationMessagesAsync(_convA, 1)).Single();

        // Merging into an existing row returns true; the patch overrides n and adds is_superseded.
        Assert.True(await Pg.MergeConversationMessageMetadataAsync(message.Id, new Dictionary<string, object?> { ["n"] = "patched", ["is_superseded"] = true }));
        // An id with no row returns false.
        Assert.False(await Pg.MergeConversationMessageMetadataAsync(Guid.NewGuid(), new Dictionary<string, object?> { ["x"] = 1 }));

        var meta = (await Pg.GetConversationMessagesAsync(_convA, 1)).Single().MetadataJson;
        // Compared as exact text, so the key order and spacing of the stored JSON both matter.
        Assert.Equal("""{"n": "patched", "is_superseded": true}""", meta);
    }

    [Fact]
    public async Task Upsert_keeps_the_title_when_none_is_given_and_replaces_metadata()
    {
        // Both upserts pass a null title, so only the metadata differs between them.
        await Pg.UpsertConversationAsync(_convB, _user, null, new Dictionary<string, object> { ["status"] = "pending" });
        await Pg.UpsertConversationAsync(_convB, _user, null, new Dictionary<string, object> { ["status"] = "completed" });

        var conversation = await Pg.GetConversationByIdAsync(_convB);
        // The title set in InitializeAsync survives the null-title upserts.
        Assert.Equal("B", conversation!.Title);
        // Reads the status key straight from the metadata column: "completed" shows the second
        // upsert replaced the first's value.
        Assert.Equal("completed", await Pg.ExecuteScalarAsync<string>(PostgreSQLFixture.Database,
            "SELECT metadata->>'status' FROM conversations WHERE id = @id", new { id = _convB }));
    }

    [Fact]
    public async Task Backup_of_a_missing_database_fails_and_writes_no_file()
    {
        // The target path is in the fixture's WSL directory, where File.Exists can see any file
        // the backup left behind.
        var path = Path.Combine(fx.Wsl.Dir, "missing.sql");

        // The random eight-character suffix makes the database name one that no test creates.
        Assert.False(await Pg.BackupDatabaseAsync("pgtest_missing_" + Guid.NewGuid().ToString("N")[..8], path));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task Start_fails_before_any_schema_work_when_the_container_cannot_run()
    {
        var log = new List<string>();
        // Options name an image that cannot run; the random container name keeps repeated runs
        // from clashing.
        var service = fx.CreateService(new PostgreSQLServiceOptions
        {
            ImageName = "sydario/missing:1",
            ContainerName = "sydario-pg-missing-" + Guid.NewGuid().ToString("N")[..6],
            DefaultUser = "sydario",
            DefaultPassword = "change-me",
            DefaultDatabase = "sydario",
            ApplicationDatabase = "sydario"
        });

        // StartAsync reports each step through the callback and returns false when the container
        // cannot start.
        Assert.False(await service.StartAsync(log.Add));

        Assert.Contains("❌ PostgreSQL 容器启动失败", log);
        // No readiness-wait or table-setup line may appear, which shows start stopped at the
        // container step.
        Assert.DoesNotContain(log, l => l.Contains("等待 PostgreSQL 服务就绪") || l.Contains("初始化 Sydario 数据表"));
    }
}
