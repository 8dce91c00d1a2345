/*
 * Runs the routing tools through the host's tool registry and executor against real PostgreSQL and
 * the stub Ollama server, under a clock fixed at a Thursday, 09:30 local time. Each test builds
 * its own RoutingTestHost in the constructor and disposes it afterwards; the tests that use the
 * built-in tools call StartToolsAsync first. The tests check how date expressions resolve and how
 * conversation recall filters messages, and that model listing and inference answer through the
 * stub. They also cover ordered and parallel tool batches, cancellation in tools, plans and
 * embeddings, and dialogue history read back by a second host sharing only the database. Rows a
 * test writes are deleted in finally blocks.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Sydario.IntelligentRouting.Context;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Intent;
using Sydario.IntelligentRouting.IntentVector;
using Sydario.IntelligentRouting.Orchestration;
using Sydario.IntelligentRouting.SystemClock;
using Sydario.IntelligentRouting.Tools;
using Sydario.PostgreSQL;
using Sydario.PostgreSQL.Models;
using Sydario.Tests.Ollama;
using Sydario.Tests.PostgreSQL;
using WslContainerd.Ollama;
using Xunit;

namespace Sydario.Tests.Routing;

/// <summary>
/// 007's tools as the program starts them (AddIntelligentRouting, then App.OnStartup's tool start-up),
/// on the real PostgreSQL and the Ollama stand-in. The clock is fixed at Thursday 2026-03-05 09:30 (UTC+8).
/// </summary>
[Collection("PostgreSQL")]
public sealed class RoutingToolJobTests : IClassFixture<PostgreSQLFixture>, IDisposable
{
    /// <summary>
    /// A custom zone with a fixed +8 hour offset and no daylight saving, so local times never
    /// shift.
    /// </summary>
    private static readonly TimeZoneInfo Zone = TimeZoneInfo.CreateCustomTimeZone("test+8", TimeSpan.FromHours(8), "test+8", "test+8");
    private readonly PostgreSQLFixture _postgres;
    private readonly RoutingTestHost _host;

    public RoutingToolJobTests(PostgreSQLFixture postgres)
    {
        _postgres = postgres;
        // 01:30 UTC plus the +8 offset is 09:30 local time; the clock replaces the library's own
        // through the host's configure callback.
        _host = new RoutingTestHost(postgres, s => s.AddSingleton<ISystemClock>(
            new FixedSystemClock(new DateTimeOffset(2026, 3, 5, 1, 30, 0, TimeSpan.Zero), Zone)));
    }

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Throws with the tool's name, so a tool that was never registered fails clearly instead of
    /// with a null reference.
    /// </summary>
    private ITool Tool(string name) => _host.Get<IToolRegistry>().GetTool(name) ?? throw new Xunit.Sdk.XunitException("no tool " + name);

    /// <summary>
    /// Tools receive the text in Content; conversation recall uses UserId to find the user's
    /// messages.
    /// </summary>
    private static UserInput Input(string text, string user = "route-test") => new() { Content = text, UserId = user, SessionId = "s1" };

    /// <summary>
    /// Relaxed escaping keeps Chinese characters unescaped, so Contains checks can match the raw
    /// text.
    /// </summary>
    private static string Json(object? value) => JsonSerializer.Serialize(value, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    [Fact]
    public async Task Tool_start_up_registers_the_routing_tools_by_name()
    {
        await _host.StartToolsAsync();

        foreach (var name in new[] { "ollama_inference", "system_datetime", "date_resolve", "conversation_recall", "identity_rename", "shell_command", "model_management" })
            Assert.Equal(name, Tool(name).Name);
    }

    [Fact]
    public async Task System_datetime_and_date_resolve_answer_against_the_clock()
    {
        await _host.StartToolsAsync();

        // The question asks for the current time; the serialized data must show 09:30, the local
        // time, rather than the 01:30 UTC instant.
        var now = await Tool("system_datetime").ExecuteAsync(Input("现在几点"), new());
        Assert.True(now.Success, now.ErrorMessage);
        Assert.Contains("2026", Json(now.Data));
        Assert.Contains("09:30", Json(now.Data));

        async Task<string?> Resolve(string expression)
        {
            var result = await Tool("date_resolve").ExecuteAsync(Input(expression), new() { ["expression"] = expression });
            Assert.True(result.Success, result.ErrorMessage);
            // The result data is a dictionary, and resolved_date is compared as a yyyy-MM-dd
            // string.
            return ((Dictionary<string, object>)result.Data!)["resolved_date"].ToString();
        }
        // From a Thursday: tomorrow is one day ahead, next Monday four days, "next friday" eight
        // days (the following week's Friday, not tomorrow), yesterday one day back, and the day
        // after the day after tomorrow three days. A count of days followed by further words still
        // resolves, three days ahead here. Two months ago or later keeps the day of the month.
        Assert.Equal("2026-03-06", await Resolve("明天"));
        Assert.Equal("2026-03-09", await Resolve("下周一"));
        Assert.Equal("2026-03-13", await Resolve("next friday"));
        Assert.Equal("2026-03-04", await Resolve("yesterday"));
        Assert.Equal("2026-03-08", await Resolve("大后天"));
        Assert.Equal("2026-03-08", await Resolve("3天后去前门"));
        Assert.Equal("2026-01-05", await Resolve("两个月以前"));
        Assert.Equal("2026-05-05", await Resolve("两个月后去前门"));

        // An empty expression returns the soft cannot-resolve message rather than throwing.
        var empty = await Tool("date_resolve").ExecuteAsync(Input(""), new() { ["expression"] = "" });
        Assert.Equal(DateResolveTool.SoftCannotResolve, empty.ErrorMessage);
    }

    [Fact]
    public async Task Conversation_recall_finds_stored_messages_by_word_and_by_date()
    {
        await _host.StartToolsAsync();
        var pg = _host.Get<IPostgreSQLService>();
        // A fresh user id keeps other tests' rows out of recall's results.
        var user = PostgreSQLFixture.NewUser();
        var conversation = Guid.NewGuid();
        var turn = Guid.NewGuid();
        // A UTC time on the Monday of the clock's week, outside the window used for the
        // empty-result check below.
        var at = new DateTime(2026, 3, 2, 10, 0, 0, DateTimeKind.Utc);
        await pg.UpsertConversationAsync(conversation, user, "recall");
        await pg.AddConversationMessageAsync(Guid.NewGuid(), conversation, turn, MessageRole.User, "我们周末去看樱花吧", at, metadata: new { user_id = user });
        await pg.AddConversationMessageAsync(Guid.NewGuid(), conversation, turn, MessageRole.Assistant, "好的，樱花季正合适", at.AddSeconds(5));
        try
        {
            // Every call must succeed; the no-result case is reported as a soft message on a
            // successful result, not as a failure.
            async Task<ToolResultAndText> Recall(string after, string before, string? keyword = null)
            {
                var parameters = new Dictionary<string, object> { ["created_after"] = after, ["created_before"] = before };
                if (keyword != null) parameters["keyword"] = keyword;
                var result = await Tool("conversation_recall").ExecuteAsync(Input("上周聊了什么", user), parameters);
                Assert.True(result.Success, result.ErrorMessage);
                return new(result.ErrorMessage, Json(result.Data));
            }

            // A year-wide window narrowed by keyword finds the user's message.
            var byWord = await Recall("2026-01-01T00:00:00Z", "2026-12-31T00:00:00Z", "樱花");
            Assert.Contains("看樱花", byWord.Text);
            // A one-day window without a keyword returns both messages, including the assistant's
            // reply.
            var byDate = await Recall("2026-03-02T00:00:00Z", "2026-03-03T00:00:00Z");
            Assert.Contains("樱花季正合适", byDate.Text);
            // The following day holds no messages, so recall reports the soft no-messages message.
            var none = await Recall("2026-03-03T00:00:00Z", "2026-03-04T00:00:00Z");
            Assert.Equal(ConversationRecallTool.SoftNoMessages, none.Error);
        }
        finally
        {
            // Removes the conversation even when an assertion above fails.
            await pg.ExecuteNonQueryAsync(PostgreSQLFixture.Database, "DELETE FROM conversations WHERE id = @id", new { id = conversation });
        }
    }

    private sealed record ToolResultAndText(string? Error, string Text);

    [Fact]
    public async Task Model_tools_list_the_stand_in_models_and_return_its_answer()
    {
        await _host.StartToolsAsync();
        // A catalogue model: installed models are the configured ones that Ollama holds.
        const string model = "qwen3.5:27b";
        Assert.True(await _host.Get<IOllamaService>().DownloadModelAsync(model));

        var listed = await Tool("model_management").ExecuteAsync(Input("列出模型"), new() { ["action"] = "list" });
        Assert.True(listed.Success, listed.ErrorMessage);
        // The name may appear in either Data or Metadata, so both are serialized and searched
        // together.
        Assert.Contains(model, Json(listed.Data) + Json(listed.Metadata));

        var answered = await Tool("ollama_inference").ExecuteAsync(Input("hi"), new() { ["model"] = model, ["prompt"] = "hello world", ["operation"] = "generate" });
        Assert.True(answered.Success, answered.ErrorMessage);
        // The stub answers generate with the model name and the prompt's words in reverse order,
        // so "hello world" becomes "world hello".
        Assert.Contains($"{model}: world hello", Json(answered.Data) + Json(answered.Metadata));
        // Deleting the model keeps it out of later tests that list models.
        Assert.True(await _host.Get<IOllamaService>().DeleteModelAsync(model));
    }

    /// <summary>A tool that records the tag it is called with; the tag "wait" waits until cancelled.</summary>
    private sealed class ProbeTool : ITool
    {
        /// <summary>
        /// Written under a lock because the parallel batch calls ExecuteAsync concurrently.
        /// </summary>
        public List<string> Calls { get; } = new();
        public string Name => "probe";
        public string Description => "probe";
        public string Version => "1";
        public ToolCategory Category => ToolCategory.SystemManagement;
        public int Priority => 0;
        public bool IsAvailable => true;
        public ToolParameter[] SupportedParameters => [];
        public IntentType[] SupportedIntents => [];
        public ToolHelpInfo GetHelpInfo() => new();
        public Task<bool> InitializeAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
        public Task<bool> CleanupAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
        public ToolValidationResult ValidateParameters(Dictionary<string, object> parameters) => new() { IsValid = true, ValidatedParameters = parameters };

        public async Task<ToolResult> ExecuteAsync(UserInput input, Dictionary<string, object> parameters, CancellationToken cancellationToken = default)
        {
            // Every call must pass a tag; without one the dictionary indexer throws.
            var tag = parameters["tag"].ToString()!;
            lock (Calls) Calls.Add(tag);
            // An infinite delay ends only when the token is cancelled, by throwing an
            // OperationCanceledException.
            if (tag == "wait") await Task.Delay(Timeout.Infinite, cancellationToken);
            return new ToolResult { ToolName = Name, Success = true, Data = tag };
        }
    }

    private async Task<ProbeTool> RegisterProbeAsync()
    {
        var probe = new ProbeTool();
        // Registers straight into the host's registry; these tests do not need StartToolsAsync.
        Assert.True(await _host.Get<IToolRegistry>().RegisterToolAsync(probe));
        return probe;
    }

    private static ToolCall Call(string tag) => new() { ToolName = "probe", Parameters = new() { ["tag"] = tag } };

    [Fact]
    public async Task Tool_batches_run_in_the_given_order_and_a_cancelled_call_is_not_a_failure()
    {
        var probe = await RegisterProbeAsync();
        var executor = _host.Get<IToolExecutor>();

        // The sequential batch records calls in the given order.
        await executor.ExecuteToolsAsync([Call("a"), Call("b"), Call("c")]);
        Assert.Equal(["a", "b", "c"], probe.Calls);
        // The parallel batch may run in any order, so only the order of the returned results is
        // checked against the input order.
        var parallel = await executor.ExecuteToolsInParallelAsync([Call("a"), Call("b"), Call("c")]);
        Assert.Equal(["a", "b", "c"], parallel.Select(r => r.Data));

        var failed = 0;
        // Subscribed after the batches, so only the cancelled call below can raise it.
        executor.ToolExecutionFailed += (_, _) => failed++;
        // After 200 ms the token cancels the probe's endless wait.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        var cancelled = await executor.ExecuteToolAsync("probe", Input("等一下"), new() { ["tag"] = "wait" }, cancel.Token);
        // A cancelled call comes back as a result with the cancellation message ("execution was
        // cancelled"), without raising the failure event.
        Assert.Equal("执行被取消", cancelled.ErrorMessage);
        Assert.Equal(0, failed);
        // The probe was entered exactly once with the "wait" tag.
        Assert.Single(probe.Calls, "wait");
    }

    [Fact]
    public async Task A_cancelled_multi_step_plan_stops_and_reports_failure()
    {
        var probe = await RegisterProbeAsync();
        // The first step blocks until cancelled; the second step would record "after" if the plan
        // went on.
        var plan = new OrchestrationPlan { Goal = "test", Steps = [new() { ToolName = "probe", Parameters = new() { ["tag"] = "wait" } }, new() { ToolName = "probe", Parameters = new() { ["tag"] = "after" } }] };
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));

        // Built directly over the host's registry, with a logger that drops its lines.
        var result = await new MultiStepPlanner(_host.Get<IToolRegistry>(), new TestLogger()).ExecuteAsync(Input("两步"), plan, new OrchestrationBudget(), cancel.Token);

        // The plan fails on cancellation, and the probe's calls show the second step never ran.
        Assert.False(result.Success);
        Assert.Equal(["wait"], probe.Calls);
    }

    [Fact]
    public async Task Intent_embedding_cancelled_by_its_caller_does_not_stop_later_embeddings()
    {
        // The embedding model has to be installed on the stub before embeddings can be generated.
        Assert.True(await _host.Get<IOllamaService>().DownloadModelAsync(IntentVectorOptions.ModelId));
        var embeddings = _host.Get<IIntentEmbeddingGenerator>();

        // A token that is already cancelled makes this call throw.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => embeddings.EmbedAsync("明天天气", new CancellationToken(true)));

        // A later call without a token still returns an embedding, so the earlier cancellation
        // does not carry over to it.
        Assert.NotNull(await embeddings.EmbedAsync("明天天气"));
    }

    [Fact]
    public async Task Dialogue_history_stored_in_postgres_is_read_back_by_a_restarted_program()
    {
        var user = PostgreSQLFixture.NewUser();
        var session = Guid.NewGuid();
        // Stores one user/assistant turn through the first host's dialogue manager.
        await _host.Get<IContextAwareDialogueManager>().StoreConversationTurnAsync(user, session.ToString(), "我们周末去看樱花吧", "好的，樱花季正合适");
        try
        {
            // The second host has its own temp folder and provider and shares only the database
            // with the first, so the turn can only come back from PostgreSQL.
            using var restarted = new RoutingTestHost(_postgres);
            var context = await restarted.Get<IContextAwareDialogueManager>().GetIntelligentContextAsync(user, session.ToString(), "去哪里看");

            // Exactly one turn comes back, with both its texts intact.
            var turn = Assert.Single(context.ContextTurns);
            Assert.Equal(("我们周末去看樱花吧", "好的，樱花季正合适"), (turn.UserInput, turn.AssistantResponse));
        }
        finally
        {
            // The session Guid is used as the conversation id to delete the stored rows.
            await _host.Get<IPostgreSQLService>().ExecuteNonQueryAsync(PostgreSQLFixture.Database, "DELETE FROM conversations WHERE id = @id", new { id = session });
        }
    }
}
