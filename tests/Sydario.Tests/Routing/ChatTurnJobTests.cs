/*
 * Drives whole chat turns through IIntelligentRouter.RouteAsync on a RoutingTestHost backed by the
 * PostgreSQL fixture, with a fixed clock so date tools resolve to a known day. Each test installs
 * the router model, queues the model's replies in the order they will be consumed, routes one or
 * two user inputs and checks the result's response, success flag, user-input flag or round count.
 * The host's recording inference keeps the prompts that reached the model, so tests can wait for
 * background calls and look for text inside prompts.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Sydario.IntelligentRouting.Core;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.SystemClock;
using Sydario.Tests.PostgreSQL;
using Xunit;

namespace Sydario.Tests.Routing;

/// <summary>
/// A chat turn as the chat pane runs it: IIntelligentRouter.RouteAsync, the model's decisions
/// queued as the Ollama stand-in's next replies for this host's own router model.
/// </summary>
[Collection("PostgreSQL")]
public sealed class ChatTurnJobTests : IClassFixture<PostgreSQLFixture>, IDisposable
{
    /// <summary>
    /// Built in the constructor and disposed in Dispose, so each test gets its own host.
    /// </summary>
    private readonly RoutingTestHost _host;
    /// <summary>
    /// A new user per test instance; the session id in Input is derived from it.
    /// </summary>
    private readonly string _user = PostgreSQLFixture.NewUser();

    public ChatTurnJobTests(PostgreSQLFixture postgres)
    {
        // With the clock fixed, date_resolve with a one-day offset from today gives a known day,
        // which the tool test's expected date string relies on.
        _host = new RoutingTestHost(postgres, s => s.AddSingleton<ISystemClock>(
            new FixedSystemClock(new DateTimeOffset(2026, 3, 5, 1, 30, 0, TimeSpan.Zero))));
    }

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// The session id is the same for every call in one test, so a follow-up input lands in the
    /// same session as the earlier turn.
    /// </summary>
    private UserInput Input(string text) => new() { Content = text, UserId = _user, SessionId = "chat-" + _user };

    /// <summary>
    /// The optional list collects progress bubbles; the callback returns a completed task, so
    /// collecting never holds up the turn.
    /// </summary>
    private async Task<RoutingResult> RouteAsync(string text, List<string>? progress = null)
        => await _host.Get<IIntelligentRouter>().RouteAsync(Input(text),
            onProgressBubble: s => { progress?.Add(s); return Task.CompletedTask; },
            progressScope: BehaviorProgressScope.MainChat);

    [Fact]
    public async Task Plain_question_gets_the_model_direct_answer()
    {
        var model = await _host.InstallRouterModelAsync();
        await RoutingTestHost.QueueReplyAsync(model, RoutingTestHost.Decision("direct_answer", new { direct_answer = "Paris is the capital of France." }));

        var result = await RouteAsync("What is the capital of France?");

        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.Contains("Paris is the capital of France.", result.Response);
    }

    [Fact]
    public async Task Tool_decision_runs_the_tool_and_its_result_reaches_the_reply()
    {
        var model = await _host.InstallRouterModelAsync();
        // One call_tool decision asking date_resolve for today plus one day.
        await RoutingTestHost.QueueReplyAsync(model, RoutingTestHost.Decision("call_tool", new
        {
            tool_calls = new[] { new { tool = "date_resolve", @params = new { offset = 1, unit = "day", anchor = "today" }, reason = "tomorrow" } }
        }));

        var result = await RouteAsync("帮我安排一下出游的计划");

        Assert.True(result.IsSuccess, result.ErrorMessage);
        // On failure, the message adds the host's log lines without the DBG ones that TestLogger
        // prefixes.
        Assert.True(result.Response.Contains("2026年3月6日"), result.Response + "\n" + string.Join("\n", _host.Log.Where(l => !l.StartsWith("DBG"))));
    }

    [Fact]
    public async Task Question_to_the_user_is_the_reply_and_the_answer_continues_the_turn()
    {
        var model = await _host.InstallRouterModelAsync();
        await RoutingTestHost.QueueReplyAsync(model, RoutingTestHost.Decision("ask_user", new { ask_user = "Which city do you mean?" }));

        var asked = await RouteAsync("Book me a table for dinner.");
        // The ask_user question comes back as the response, with the result flagged as waiting for
        // the user.
        Assert.True(asked.RequiresUserInput);
        Assert.Contains("Which city do you mean?", asked.Response);

        // The turn's rolling digest asks the same model in the background: let it be answered first.
        for (var i = 0; i < 100 && !_host.Inference.Prompts.Any(p => p.StartsWith("[会话滚动摘要]")); i++)
            await Task.Delay(100);
        // Queued only once the digest prompt has been recorded, or after about 10 s (100 polls of
        // 100 ms), so the background digest call cannot take this reply.
        await RoutingTestHost.QueueReplyAsync(model, RoutingTestHost.Decision("direct_answer", new { direct_answer = "A table in Lyon is noted." }));
        var continued = await RouteAsync("Lyon");
        Assert.False(continued.RequiresUserInput);
        Assert.Contains("A table in Lyon is noted.", continued.Response);
        // Two or more rounds show the answer was counted as part of the earlier turn, not as a
        // fresh single-round turn.
        Assert.True(continued.ThinkingRounds >= 2, $"rounds: {continued.ThinkingRounds}");
    }

    [Fact]
    public async Task Model_that_never_decides_stops_at_the_round_limit_with_a_reply()
    {
        await _host.InstallRouterModelAsync();
        // Lowering MaxRounds keeps the loop short; the turn must still end with a reply.
        _host.Get<Sydario.IntelligentRouting.Brain.RouterBrain>().MaxRounds = 3;

        // Unqueued, the stand-in answers with free text, never a decision.
        var result = await RouteAsync("Tell me something about the sea.");

        Assert.False(string.IsNullOrWhiteSpace(result.Response));
        // At most 3 rounds confirms the loop stopped at the limit.
        Assert.True(result.ThinkingRounds <= 3, $"rounds: {result.ThinkingRounds}");
    }

    [Fact]
    public async Task Reply_in_another_language_is_routed_back_to_the_user_language()
    {
        var model = await _host.InstallRouterModelAsync();
        // The first reply is a decision in another language; the second queued reply answers the
        // follow-up call and must be the final response.
        await RoutingTestHost.QueueReplyAsync(model, RoutingTestHost.Decision("direct_answer", new { direct_answer = "巴黎是法国的首都。" }));
        await RoutingTestHost.QueueReplyAsync(model, "Paris is the capital of France.");

        var result = await RouteAsync("What is the capital of France?");

        Assert.Equal("Paris is the capital of France.", result.Response.Trim());
    }

    [Fact]
    public async Task Prompt_override_changes_the_prompt_that_reaches_the_model()
    {
        var model = await _host.InstallRouterModelAsync();
        // Resolves the zh contract-protocol prompt and its active override path under the host's
        // prompt pack root.
        var protocol = Sydario.IntelligentRouting.Prompt.Pack.PromptPackPaths.ContractProtocol("zh");
        var active = Sydario.IntelligentRouting.Prompt.Pack.PromptOverridePaths.ActivePath(_host.PromptPackRoot, protocol);
        Directory.CreateDirectory(Path.GetDirectoryName(active)!);
        var builtIn = Sydario.IntelligentRouting.Prompt.Pack.PromptPackDefaults.Get(protocol);
        // The override is the built-in text plus a marker line that cannot occur otherwise.
        File.WriteAllText(active, builtIn + "\nOVERRIDE-MARKER-7731: 只用 JSON 回答。");
        await RoutingTestHost.QueueReplyAsync(model, RoutingTestHost.Decision("direct_answer", new { direct_answer = "好的。" }));

        await RouteAsync("讲讲大海");

        // The marker inside a recorded prompt shows the override, not the built-in text, was sent.
        Assert.Contains(_host.Inference.Prompts, p => p.Contains("OVERRIDE-MARKER-7731"));
    }

    [Fact]
    public async Task Empty_input_is_refused_with_the_error_result()
    {
        // Whitespace-only input is treated as empty; this test installs no model and queues no
        // reply.
        var result = await RouteAsync("   ");

        Assert.False(result.IsSuccess);
        Assert.Equal("输入不能为空", result.ErrorMessage);
    }
}
