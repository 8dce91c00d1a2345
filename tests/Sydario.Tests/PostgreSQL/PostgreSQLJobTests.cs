/*
 * Integration tests for SydarioPostgreSQLService on a PostgreSQLFixture shared by the whole class.
 * They cover container start and schema creation, conversation messages, feedback and insight
 * records, and parameterised SQL with database creation and backup. Apart from the first test,
 * every test goes through fx.StartedAsync, which caches the start task so one start serves them
 * all. Each test keeps its data apart with a fresh user id, fresh GUIDs or a new database, and
 * deletes what it made.
 */
using Sydario.PostgreSQL;
using Sydario.PostgreSQL.Models;
using Xunit;

namespace Sydario.Tests.PostgreSQL;

// One at a time: each start makes the schema, whose DDL must not run beside these tests' writes.
[Collection("PostgreSQL")]
public sealed class PostgreSQLJobTests(PostgreSQLFixture fx) : IClassFixture<PostgreSQLFixture>
{
    /// <summary>
    /// Every test in the class uses this same service instance from the fixture.
    /// </summary>
    private IPostgreSQLService Pg => fx.Service;

    [Fact]
    public async Task Start_runs_the_container_on_the_stand_in_then_makes_the_schema()
    {
        // Start is called directly here. Depending on test order it may be the second start on
        // this fixture, and it must return true either way.
        Assert.True(await Pg.StartAsync(fx.Log.Add), string.Join("\n", fx.Log));

        Assert.True(await fx.Wsl.Runtime.IsContainerRunningAsync(fx.Options.ContainerName));
        // Exactly one container must carry the configured name, and its image must contain the tag
        // the fixture loaded.
        var container = Assert.Single(await fx.Wsl.Runtime.ListContainersAsync(), c => c.Name == fx.Options.ContainerName);
        Assert.Contains("sydario/postgres:15", container.Image);
        // to_regclass returns NULL for a missing relation, and the table name is the assertion
        // message so a failure names the table.
        foreach (var table in new[] { "conversations", "conversation_messages", "routing_feedback", "interaction_events", "insight_reports", "shell_command_runs", "routing_strategy_packs" })
            Assert.True(await Pg.ExecuteScalarAsync<bool>(PostgreSQLFixture.Database, "SELECT to_regclass(@t) IS NOT NULL", new { t = table }), table);
        Assert.True(await Pg.TestConnectionAsync());
    }

    [Fact]
    public async Task Conversation_messages_read_back_in_order_and_deleting_it_removes_them()
    {
        await fx.StartedAsync();
        var user = PostgreSQLFixture.NewUser();
        var conversation = Guid.NewGuid();
        var turn = Guid.NewGuid();
        // The base time is five minutes in the past, and each message gets an explicit timestamp
        // derived from it.
        var t0 = DateTime.UtcNow.AddMinutes(-5);

        await Pg.UpsertConversationAsync(conversation, user, "对话-test");
        // Added out of time order; they come back by created_at.
        await Pg.AddConversationMessageAsync(Guid.NewGuid(), conversation, turn, MessageRole.Assistant, "答复", t0.AddSeconds(2));
        // This message is inserted second but is dated one second earlier, so reading it back
        // first shows the order comes from created_at.
        await Pg.AddConversationMessageAsync(Guid.NewGuid(), conversation, turn, MessageRole.User, "提问", t0.AddSeconds(1), metadata: new { user_id = user });

        var messages = (await Pg.GetConversationMessagesAsync(conversation)).ToList();
        Assert.Equal(new[] { "提问", "答复" }, messages.Select(m => m.Content));
        Assert.Equal(new[] { MessageRole.User, MessageRole.Assistant }, messages.Select(m => m.Role));
        Assert.Contains(user, messages[0].MetadataJson);
        // The user id is new, so this conversation is the only one listed for it, with both
        // messages counted.
        var listed = Assert.Single(await Pg.GetRecentConversationsAsync(user));
        Assert.Equal(conversation, listed.Id);
        Assert.Equal(2, listed.MessageCount);

        // Only the conversations row is deleted. The empty message list afterwards shows that its
        // messages go with it.
        await Pg.ExecuteNonQueryAsync(PostgreSQLFixture.Database, "DELETE FROM conversations WHERE id = @id", new { id = conversation });

        Assert.Empty(await Pg.GetConversationMessagesAsync(conversation));
        Assert.Null(await Pg.GetConversationByIdAsync(conversation));
    }

    [Fact]
    public async Task Feedback_events_and_insight_reports_are_recorded_and_read_back()
    {
        await fx.StartedAsync();
        var user = PostgreSQLFixture.NewUser();
        // One timestamp serves all rows, so the one-minute windows below catch every one of them.
        var now = DateTime.UtcNow;
        try
        {
            // The second row has no TurnId but does have MetadataJson, so both optional fields are
            // written at least once.
            await Pg.AppendRoutingFeedbackAsync(new[]
            {
                new RoutingFeedbackInsert { Id = Guid.NewGuid(), UserId = user, UserInput = "u1", SystemResponse = "s1", IsCorrect = true, FeedbackTimestamp = now, TurnId = Guid.NewGuid() },
                new RoutingFeedbackInsert { Id = Guid.NewGuid(), UserId = user, UserInput = "u2", SystemResponse = "s2", IsCorrect = false, FeedbackTimestamp = now, MetadataJson = """{"why":"slow"}""" }
            });
            await Pg.InsertInteractionEventAsync(new InteractionEventInsert { UserId = user, SessionId = "s-1", Category = "tool", Action = "tool.completed", PayloadJson = """{"tool":"shell"}""", TimestampUtc = now });
            var runId = Guid.NewGuid();
            // The batch summary and the report share runId.
            await Pg.InsertInsightBatchSummaryAsync(new InsightBatchSummaryRow { Id = Guid.NewGuid(), RunId = runId, UserId = user, BatchIndex = 1, RangeStart = now, RangeEnd = now, CreatedAt = now });
            var report = new InsightReportRow { Id = Guid.NewGuid(), RunId = runId, UserId = user, FitTier = "工具磨合", Headline = "h", ReportJson = """{"a":1}""", CoverageStart = now.AddDays(-1), CoverageEnd = now, BatchCount = 1, CreatedAt = now };
            await Pg.InsertInsightReportAsync(report);
            await Pg.UpsertInsightCursorAsync(user, "messages", now);

            var stats = await Pg.QueryInsightDomainStatsAsync(user, now.AddMinutes(-1), now.AddMinutes(1));
            // Two feedback rows were written and only the first was marked correct, which gives
            // (2, 1).
            Assert.Equal((2, 1), (stats.FeedbackCount, stats.FeedbackCorrectCount));
            var evt = Assert.Single(await Pg.ListInteractionEventsAsync(user, "s-1", now.AddMinutes(-1)));
            Assert.Equal(("tool", "tool.completed", "s-1"), (evt.Category, evt.Action, evt.SessionId));
            Assert.Contains("shell", evt.PayloadJson);
            var listed = Assert.Single(await Pg.ListInsightReportsAsync(user));
            Assert.Equal((report.Id, "工具磨合", 1), (listed.Id, listed.FitTier, listed.BatchCount));
            Assert.Equal(report.Id, (await Pg.GetLatestInsightReportAsync(user))!.Id);
            // The tolerance is 1 ms because PostgreSQL stores microseconds while DateTime keeps
            // 100 ns ticks.
            Assert.Equal(now, (await Pg.GetInsightCursorAsync(user, "messages"))!.Value, TimeSpan.FromMilliseconds(1));
        }
        finally
        {
            // Cleanup is keyed by user id and runs in finally, so rows are removed even when an
            // assertion fails.
            await Pg.ExecuteNonQueryAsync(PostgreSQLFixture.Database, """
                DELETE FROM routing_feedback WHERE user_id = @user;
                DELETE FROM interaction_events WHERE user_id = @user;
                DELETE FROM insight_batch_summaries WHERE user_id = @user;
                DELETE FROM insight_reports WHERE user_id = @user;
                DELETE FROM insight_cursors WHERE user_id = @user;
                """, new { user });
        }
    }

    [Fact]
    public async Task Sql_with_parameters_runs_on_a_created_database_and_backup_holds_its_rows()
    {
        await fx.StartedAsync();
        // Ten lowercase hex digits keep the name a valid identifier without quoting.
        var db = "pgtest_" + Guid.NewGuid().ToString("N")[..10];
        var backup = Path.Combine(fx.Wsl.Dir, db + ".sql");
        try
        {
            Assert.True(await Pg.CreateDatabaseAsync(db));
            Assert.Contains(db, await Pg.ListDatabasesAsync());

            await Pg.ExecuteNonQueryAsync(db, "CREATE TABLE notes (id INT PRIMARY KEY, body TEXT)");
            // ExecuteNonQueryAsync returns the number of affected rows, two for this insert.
            Assert.Equal(2, await Pg.ExecuteNonQueryAsync(db, "INSERT INTO notes VALUES (@a, @x), (@b, @y)", new { a = 1, x = "первый 一", b = 2, y = "second" }));
            Assert.Equal("second", await Pg.ExecuteScalarAsync<string>(db, "SELECT body FROM notes WHERE id = @id", new { id = 2 }));
            // Parameters can also come as a dictionary. Rows are read as dictionaries keyed by
            // column name.
            var rows = await Pg.ExecuteQueryAsync<Dictionary<string, object>>(db, "SELECT id, body FROM notes WHERE id >= @min ORDER BY id", new Dictionary<string, object> { ["min"] = 1 });
            // The ids compare equal to boxed ints because the INT column is read back as int.
            Assert.Equal(new object[] { 1, 2 }, rows.Select(r => r["id"]));

            Assert.True(await Pg.BackupDatabaseAsync(db, backup, fx.Log.Add), string.Join("\n", fx.Log));
            var dump = File.ReadAllText(backup);
            // The backup is a plain SQL dump, with the table named by schema and with the
            // non-ASCII text kept intact.
            Assert.Contains("CREATE TABLE public.notes", dump);
            Assert.Contains("первый 一", dump);
        }
        finally
        {
            // The drop is asserted in finally so that cleanup failures are reported too. The check
            // after the block confirms the database is gone.
            Assert.True(await Pg.DropDatabaseAsync(db));
        }
        Assert.DoesNotContain(db, await Pg.ListDatabasesAsync());
    }
}
