using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Sydario.App.Configuration;
using Sydario.App.DependencyInjection;
using Sydario.App.Services;
using Sydario.IntelligentRouting.Shell;
using Sydario.Tests.PostgreSQL;
using Xunit;

namespace Sydario.Tests.App;

/// <summary>
/// The shell windows followed through the code: ShellCommandExecuteWindow (classify, consent,
/// run with the quick tool's 60 s timeout), ShellCommandHistoryWindow (the user's last 100 runs)
/// and ShellCommandDetailWindow (one run with its output), over the services AddApplicationServices
/// registers, with 006's ShellCommandConsentService as the consent.
/// </summary>
[Collection("PostgreSQL")]
public sealed class ShellCommandJobTests(PostgreSQLFixture postgres) : IClassFixture<PostgreSQLFixture>
{
    [Fact]
    public async Task Quick_tool_runs_a_command_listed_in_history_with_its_detail_and_log()
    {
        await postgres.StartedAsync();
        await using var provider = new ServiceCollection().AddApplicationServices().BuildServiceProvider();
        var classifier = provider.GetRequiredService<IShellRiskClassifier>();
        var consent = provider.GetRequiredService<IShellCommandConsentService>();
        Assert.IsType<ShellCommandConsentService>(consent);
        var executor = provider.GetRequiredService<IShellCommandExecutor>();
        var user = provider.GetRequiredService<ILocalUserIdentityService>().UserId;

        // Execute_Click: classify and ask; a safe command is approved with no dialog.
        var token = Guid.NewGuid().ToString("N")[..10];
        var command = $"echo quick-{token}";
        var cwd = Directory.CreateTempSubdirectory("sydario-shell-").FullName;
        var risk = classifier.Classify(command, cwd);
        Assert.Equal(ShellRiskLevel.Safe, risk);
        Assert.True(await consent.ConfirmAsync(risk, command, cwd, classifier.BuildRiskWarning(risk, command, cwd)));

        var progress = new ConcurrentQueue<ShellCommandProgress>();
        var result = await executor.ExecuteAsync(new ShellCommandRequest
        {
            Command = command, WorkingDirectory = cwd, Timeout = TimeSpan.FromSeconds(60),
            UserId = user, TriggerSource = "quick_tool", SkipConsent = true
        }, progress.Enqueue, CancellationToken.None);
        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(("completed", 0), (result.Status, result.ExitCode));
        Assert.NotEmpty(progress);

        // History: the user's runs, newest first, this one among them from the quick tool.
        var history = await provider.GetRequiredService<IShellCommandRunStore>().ListByUserAsync(user, 100);
        var listed = Assert.Single(history, r => r.Id == result.RunId);
        Assert.Equal(("quick_tool", command), (listed.TriggerSource, listed.Command));

        // Detail: the run's output, and its full log written under the program's ShellLogsDir.
        var detail = (await provider.GetRequiredService<IShellCommandRunStore>().GetAsync(result.RunId))!;
        Assert.Equal((cwd, "completed", 0), (detail.Cwd, detail.Status, detail.ExitCode));
        Assert.Contains($"quick-{token}", detail.Stdout);
        Assert.StartsWith(provider.GetRequiredService<ISydarioDataPaths>().ShellLogsDir, detail.FullLogPath);
        Assert.Contains($"quick-{token}", await File.ReadAllTextAsync(detail.FullLogPath!));
    }
}
