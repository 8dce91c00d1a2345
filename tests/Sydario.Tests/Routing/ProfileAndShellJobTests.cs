/*
 * Checks the profile, style, feedback, A/B and shell services that the routing host registers,
 * against the PostgreSQL fixture. Each test builds a RoutingTestHost, resolves a service with Get,
 * and confirms its effect through another service, a direct SQL query or a file the service
 * writes. Two tests also route a full chat turn with a queued model decision: one to see a stored
 * name reach the prompt, one to see a shell command run inside a turn. The consent test builds a
 * second host with NullShellCommandConsentService registered, under which the refused command goes
 * through.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Sydario.IntelligentRouting.AB;
using Sydario.IntelligentRouting.Core;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Evolution;
using Sydario.IntelligentRouting.Feedback;
using Sydario.IntelligentRouting.Profile;
using Sydario.IntelligentRouting.Prompt;
using Sydario.IntelligentRouting.Shell;
using Sydario.IntelligentRouting.Tools;
using Sydario.PostgreSQL;
using Sydario.Tests.PostgreSQL;
using Xunit;

namespace Sydario.Tests.Routing;

/// <summary>
/// Identity, style, feedback and shell commands through the services AddIntelligentRouting registers
/// (real PostgreSQL, the Ollama stand-in, cmd.exe handed on to sh by stubs/cmd).
/// </summary>
[Collection("PostgreSQL")]
public sealed class ProfileAndShellJobTests : IClassFixture<PostgreSQLFixture>, IDisposable
{
    /// <summary>
    /// Kept so the consent test can build a second host on the same database.
    /// </summary>
    private readonly PostgreSQLFixture _postgres;
    private readonly RoutingTestHost _host;
    private readonly string _user = PostgreSQLFixture.NewUser();

    public ProfileAndShellJobTests(PostgreSQLFixture postgres)
    {
        _postgres = postgres;
        // One host per test instance, disposed in Dispose.
        _host = new RoutingTestHost(postgres);
    }

    public void Dispose() => _host.Dispose();

    private UserInput Input(string text) => new() { Content = text, UserId = _user, SessionId = "s-" + _user };

    [Fact]
    public async Task Rename_is_proposed_by_identity_rename_stored_on_confirm_and_used_by_the_next_prompt()
    {
        // Tools are started before the registry lookup; the null-forgiving GetTool assumes
        // identity_rename is registered.
        await _host.StartToolsAsync();
        var tool = _host.Get<IToolRegistry>().GetTool("identity_rename")!;

        // A whitespace-only new name fails.
        var blank = await tool.ExecuteAsync(Input("你叫 吧"), new() { ["target"] = "agent_name", ["new_name"] = " " });
        Assert.False(blank.Success);

        var proposed = await tool.ExecuteAsync(Input("以后你就叫小阳吧"), new() { ["target"] = "agent_name", ["new_name"] = "小阳" });
        Assert.True(proposed.Success, proposed.ErrorMessage);
        var data = (Dictionary<string, object>)proposed.Data!;
        // A valid name comes back flagged pending_rename and carrying the name as new_value.
        Assert.Equal(true, data["pending_rename"]);

        // The chat pane's confirm button stores the proposed name.
        var identity = _host.Get<IAgentIdentityService>();
        // Stores the name that the tool proposed, taken from its data.
        await identity.SetAgentNameAsync(_user, (string)data["new_value"]);
        Assert.Equal("小阳", (await identity.GetIdentityAsync(_user)).AgentName);

        var model = await _host.InstallRouterModelAsync();
        await RoutingTestHost.QueueReplyAsync(model, RoutingTestHost.Decision("direct_answer", new { direct_answer = "好的。" }));
        await _host.Get<IIntelligentRouter>().RouteAsync(Input("讲讲大海"));
        // The stored name reaching a prompt of the next turn shows the identity feeds prompt
        // building.
        Assert.Contains(_host.Inference.Prompts, p => p.Contains("小阳"));
    }

    [Fact]
    public async Task Style_learnt_from_positive_feedback_shows_in_the_persona_context()
    {
        var style = _host.Get<IStyleLearningService>();
        var persona = _host.Get<IPersonaContextBuilder>();
        // The baseline tone differs, so the later equality shows a change.
        Assert.NotEqual("warm_concise", (await persona.BuildAsync(_user)).Tone);

        await style.TryLearnFromPositiveFeedbackAsync(_user, isPositive: true, reason: "回答很温和", metadataJson: null);
        // The same positive feedback is given twice before the tone is checked.
        await style.TryLearnFromPositiveFeedbackAsync(_user, isPositive: true, reason: "回答很温和", metadataJson: null);

        Assert.Equal("warm_concise", (await persona.BuildAsync(_user)).Tone);
    }

    [Fact]
    public async Task Feedback_chip_and_evolution_signal_are_recorded_and_ab_variant_is_stable()
    {
        // Rooted under the host's root, where the catalog writes its usage file.
        var chips = new FeedbackChipCatalog(new TestLogger(), Path.Combine(_host.Root, "feedback-chips"));
        var chip = chips.GetChips().First();
        chips.RecordSelection(new[] { chip });
        // The usage file maps each chip to its selection count; one RecordSelection gives 1.
        var usage = JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(Path.Combine(_host.Root, "feedback-chips", FeedbackChipCatalog.UsageFileName)));
        Assert.Equal(1, usage![chip]);

        var pg = _host.Get<IPostgreSQLService>();
        await _host.Get<IRoutingEvolutionService>().RecordSignalAsync(_user, "routing_feedback_incorrect", new { turnId = Guid.NewGuid() });
        // Exactly one row for this user and signal type shows the signal was stored once.
        Assert.Equal(1L, await pg.ExecuteScalarAsync<long>(PostgreSQLFixture.Database,
            "SELECT COUNT(*) FROM routing_evolution_signals WHERE user_id = @u AND signal_type = 'routing_feedback_incorrect'", new { u = _user }));

        var experiment = Guid.NewGuid();
        // Inserted as stopped and switched to running inside the try, so the finally cleanup runs
        // even if the update fails.
        await pg.ExecuteNonQueryAsync(PostgreSQLFixture.Database,
            "INSERT INTO ab_experiments (id, name, model_a, model_b, traffic_split_a, status) VALUES (@id, 'test', 'a-model', 'b-model', 0.5, 'stopped')", new { id = experiment });
        try
        {
            await pg.ExecuteNonQueryAsync(PostgreSQLFixture.Database, "UPDATE ab_experiments SET status = 'running' WHERE id = @id", new { id = experiment });
            var ab = _host.Get<AbTestManager>();
            var variant = await ab.SelectVariantAsync(experiment, _user);
            // A second selection for the same user and experiment must give the same variant.
            Assert.Equal(variant, await ab.SelectVariantAsync(experiment, _user));
            await ab.RecordSampleAsync(experiment, _user, variant, "q1", "a1", 100, userFeedback: 1);
            // Two samples for the chosen variant, one with positive and one with negative
            // feedback.
            await ab.RecordSampleAsync(experiment, _user, variant, "q2", "a2", 120, userFeedback: -1);

            var stats = await ab.GetExperimentStatsAsync(experiment);
            // Stats are split by variant; "a" picks VariantA, anything else VariantB.
            var counted = variant == "a" ? stats!.VariantA : stats!.VariantB;
            // Both samples count whatever their feedback sign.
            Assert.Equal(2, counted!.TotalSamples);
        }
        finally
        {
            // Samples are deleted before the experiment, both in one command.
            await pg.ExecuteNonQueryAsync(PostgreSQLFixture.Database, "DELETE FROM ab_samples WHERE experiment_id = @id; DELETE FROM ab_experiments WHERE id = @id", new { id = experiment });
        }
    }

    [Fact]
    public async Task Harmless_command_runs_and_is_kept_in_the_run_store()
    {
        // A plain echo is rated Safe and runs without asking for consent.
        var result = await _host.Get<IShellCommandExecutor>().ExecuteAsync(new ShellCommandRequest { Command = "echo hello-shell", UserId = _user });

        Assert.Equal(ShellRiskLevel.Safe, result.RiskLevel);
        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(0, result.ExitCode);
        // The output reaches both the full log file and the stored run record.
        Assert.Contains("hello-shell", File.ReadAllText(result.FullLogPath!));
        var run = await _host.Get<IShellCommandRunStore>().GetAsync(result.RunId);
        Assert.Contains("hello-shell", run!.Stdout);
        Assert.Equal(0, run.ExitCode);
    }

    [Fact]
    public async Task Dangerous_command_runs_only_with_consent()
    {
        // Creates tree/inner and targets tree, so the command would remove a non-empty directory.
        var target = Directory.CreateDirectory(Path.Combine(_host.Root, "tree", "inner")).Parent!.FullName;
        var request = new ShellCommandRequest { Command = $"rm -rf {target}", UserId = _user };

        var refused = await _host.Get<IShellCommandExecutor>().ExecuteAsync(request);
        Assert.Equal(ShellRiskLevel.High, refused.RiskLevel);
        Assert.False(refused.Success);
        // The directory still exists, so the refused command never ran.
        Assert.True(Directory.Exists(target));
        // The refused run is still stored, with status rejected.
        Assert.Equal("rejected", (await _host.Get<IShellCommandRunStore>().GetAsync(refused.RunId))!.Status);

        // The second host is disposed by using at the end of the test.
        using var consenting = new RoutingTestHost(_postgres, s =>
            s.AddSingleton<IShellCommandConsentService, NullShellCommandConsentService>());
        var allowed = await consenting.Get<IShellCommandExecutor>().ExecuteAsync(request);
        Assert.True(allowed.Success, allowed.ErrorMessage);
        // With the consent service in place the same request succeeds and the tree is gone.
        Assert.False(Directory.Exists(target));
    }

    [Fact]
    public async Task Chat_turn_deciding_on_shell_command_runs_it_and_reports_progress()
    {
        var model = await _host.InstallRouterModelAsync();
        await RoutingTestHost.QueueReplyAsync(model, RoutingTestHost.Decision("call_tool", new
        {
            tool_calls = new[] { new { tool = "shell_command", @params = new { command = "echo turn-shell-ok" }, reason = "run it" } }
        }));
        // Progress callbacks may come from other threads, so additions are taken under a lock.
        var progress = new List<string>();

        var result = await _host.Get<IIntelligentRouter>().RouteAsync(Input("帮我在终端里打印一行字"),
            onProgressBubble: s => { lock (progress) progress.Add(s); return Task.CompletedTask; });

        var runs = await _host.Get<IShellCommandRunStore>().ListByUserAsync(_user);
        // The turn's command is found among the user's stored runs, together with its output.
        Assert.Contains(runs, r => r.Command == "echo turn-shell-ok" && r.Stdout!.Contains("turn-shell-ok"));
        Assert.NotEmpty(progress);
    }
}
