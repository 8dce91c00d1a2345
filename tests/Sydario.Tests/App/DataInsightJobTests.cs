/*
 * Seeds a fresh user's conversation and one routing feedback row, then drives IDataInsightService
 * through an overview, an analysis run, a second overview, the history list and a second run. It
 * checks the pending counts, the progress phases, the stored batch summary, the report payload and
 * how the two reports chain. Services come from a provider built by AddApplicationServices against
 * the PostgreSQL fixture. Every row for the user is deleted afterwards, whether the assertions
 * pass or not.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Sydario.App.DependencyInjection;
using Sydario.App.Services.DataInsight;
using Sydario.PostgreSQL;
using Sydario.PostgreSQL.Models;
using Sydario.Tests.Ollama;
using Sydario.Tests.PostgreSQL;
using Xunit;

namespace Sydario.Tests.App;

/// <summary>
/// DataInsightWindow followed through the code: overview, run, history, as the window calls
/// IDataInsightService. The data of a user of its own (conversation, feedback) is stored first,
/// so the window's identity user's history does not enter the counts.
/// </summary>
[Collection("PostgreSQL")]
public sealed class DataInsightJobTests(PostgreSQLFixture postgres) : IClassFixture<PostgreSQLFixture>
{
    [Fact]
    public async Task Report_is_built_from_the_users_conversations_and_feedback_and_moves_the_cursor()
    {
        OllamaTestHost.EnsureStub();
        await postgres.StartedAsync();
        await using var provider = new ServiceCollection().AddApplicationServices().BuildServiceProvider();
        var pg = provider.GetRequiredService<IPostgreSQLService>();
        var insight = provider.GetRequiredService<IDataInsightService>();
        var user = PostgreSQLFixture.NewUser();
        var conversation = Guid.NewGuid();
        // Messages start two minutes back and are one second apart, so the latest is at at+2s;
        // CoverageEnd is checked against that value below.
        var at = DateTime.UtcNow.AddMinutes(-2);
        try
        {
            await pg.UpsertConversationAsync(conversation, user, "harbor plans");
            var turn = Guid.NewGuid();
            await pg.AddConversationMessageAsync(Guid.NewGuid(), conversation, turn, 0, "When is the harbor inspection?", at);
            await pg.AddConversationMessageAsync(Guid.NewGuid(), conversation, turn, 1, "Every Tuesday at the north pier.", at.AddSeconds(1));
            // This message has a new turn id, so the conversation holds two turns but three
            // messages; the expected pending estimate of 3 counts messages.
            await pg.AddConversationMessageAsync(Guid.NewGuid(), conversation, Guid.NewGuid(), 0, "Remind me about the harbor inspection.", at.AddSeconds(2));
            // The feedback shares the first turn's id, which is why the batch summary is expected
            // to report a FeedbackCount of 1.
            await pg.AppendRoutingFeedbackAsync([new RoutingFeedbackInsert
            {
                Id = Guid.NewGuid(), UserId = user, UserInput = "When is the harbor inspection?", SystemResponse = "Every Tuesday",
                IsCorrect = true, FeedbackTimestamp = at.AddSeconds(3), TurnId = turn
            }]);

            // Loaded: the overview before any report.
            var before = await insight.GetOverviewAsync(user);
            // Three pending messages make one estimated batch, and LatestReport is null because no
            // report has been stored yet.
            Assert.Equal((3, 1, null), (before.PendingMessageEstimate, before.EstimatedBatches, before.LatestReport));

            // Run: one batch, the report appended and the cursor moved to the last message.
            var phases = new ConcurrentQueue<InsightProgress>();
            // SyncProgress calls Enqueue directly on the reporting thread. Progress<T> would post
            // each report to a context instead, so the queue might still be filling when the run
            // returns.
            var report = await insight.RunAnalysisAsync(user, new SyncProgress(phases.Enqueue), CancellationToken.None);
            // Distinct keeps the first-seen order while collapsing repeated phases, such as one
            // entry per batch.
            Assert.Equal(new[] { "prepare", "batch", "synthesize", "done" }, phases.Select(p => p.Phase).Distinct());
            Assert.Equal(1, report.BatchCount);
            // The value is converted to UTC before comparing, and the 1 ms tolerance absorbs the
            // difference between PostgreSQL's microsecond timestamps and .NET's 100 ns ticks.
            Assert.Equal(at.AddSeconds(2), report.CoverageEnd.ToUniversalTime(), TimeSpan.FromMilliseconds(1));
            Assert.Contains(report.FitTier, new[] { "初识探索", "工具磨合", "稳定协作", "深度依赖" });
            var payload = JsonSerializer.Deserialize<InsightReportPayload>(report.ReportJson!)!;
            Assert.False(string.IsNullOrWhiteSpace(payload.Headline));
            var batch = await pg.ExecuteScalarAsync<string>(PostgreSQLFixture.Database,
                "SELECT summary_json::text FROM insight_batch_summaries WHERE run_id = @run", new { run = report.RunId });
            Assert.Contains("harbor", batch);
            Assert.Contains("\"FeedbackCount\": 1", batch);

            // After the run: nothing pending, the report is the latest and heads the history.
            var after = await insight.GetOverviewAsync(user);
            // The cursor now sits at the last message, so the pending estimate drops to 0.
            Assert.Equal((0, report.Id), (after.PendingMessageEstimate, after.LatestReport!.Id));
            Assert.Equal(report.Id, (await insight.ListHistoryAsync(user, 30))[0].Id);

            // A second run has no new messages: still a report, chained to the first.
            var second = await insight.RunAnalysisAsync(user);
            // With no messages past the cursor the run still produces a report, with 0 batches.
            // Its PreviousReportId holds the first report's id in hyphenated "D" form.
            Assert.Equal((0, report.Id.ToString("D")), (second.BatchCount, second.PreviousReportId));
            Assert.Equal(2, (await insight.ListHistoryAsync(user, 30)).Count);
        }
        finally
        {
            // Rows are cleared from all five tables the run touches, keyed by this user only.
            await pg.ExecuteNonQueryAsync(PostgreSQLFixture.Database, """
                DELETE FROM conversations WHERE user_id = @user;
                DELETE FROM routing_feedback WHERE user_id = @user;
                DELETE FROM insight_batch_summaries WHERE user_id = @user;
                DELETE FROM insight_reports WHERE user_id = @user;
                DELETE FROM insight_cursors WHERE user_id = @user;
                """, new { user });
        }
    }

    /// <summary>
    /// Adapts a delegate to IProgress&lt;T&gt; and invokes it synchronously on each Report call.
    /// </summary>
    private sealed class SyncProgress(Action<InsightProgress> report) : IProgress<InsightProgress>
    {
        public void Report(InsightProgress value) => report(value);
    }
}
