using Microsoft.Extensions.DependencyInjection;
using Sydario.App.DependencyInjection;
using Sydario.App.Services;
using Sydario.IntelligentRouting.Bootstrap;
using Sydario.IntelligentRouting.Core;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Tools;
using Sydario.ModelTraining.Services;
using Sydario.Tests.Ollama;
using Sydario.Tests.PostgreSQL;
using Xunit;

namespace Sydario.Tests.App;

/// <summary>
/// The program's start as App.OnStartup runs it, short of the tray and the windows: its own
/// composition root (AddApplicationServices), the hosted services, the tools and routing data, the
/// restore of the user's trained models; then one chat turn, and the stop as App.OnExit does.
/// </summary>
[Collection("PostgreSQL")]
public sealed class AppStartJobTests(PostgreSQLFixture postgres) : IClassFixture<PostgreSQLFixture>
{
    [Fact]
    public async Task Program_starts_registers_every_tool_answers_a_turn_and_stops()
    {
        OllamaTestHost.EnsureStub();
        await postgres.StartedAsync();
        var services = new ServiceCollection();
        services.AddApplicationServices();
        await using var provider = services.BuildServiceProvider();

        await HostedServiceBootstrap.StartAllAsync(provider);
        Assert.True(await provider.GetRequiredService<IToolRegistrationService>().InitializeAllToolsAsync());
        await IntelligentRoutingBootstrap.EnsureRoutingDataAsync(provider);
        var user = provider.GetRequiredService<ILocalUserIdentityService>().UserId;
        await provider.GetRequiredService<ModelDeploymentBootstrapService>().RestoreActiveModelsForUserAsync(user);

        // 006's own image tools are found by the scan of the Sydario.* assemblies, which cannot list
        // Sydario.App's types without the Windows desktop assemblies: on Windows only.
        var registry = provider.GetRequiredService<IToolRegistry>();
        foreach (var tool in new[] { "ollama_inference", "system_datetime", "date_resolve", "conversation_recall", "identity_rename",
                     "shell_command", "model_management", "memory_storage", "memory_retrieval", "memory_context_builder", "memory_compression",
                     "memory_stats", "knowledge_retrieval", "knowledge_stats", Sydario.Knowledge.Tools.ReferencedDocumentsPrepareTool.ToolName,
                     "document_ocr" })
            Assert.True(registry.GetTool(tool) != null, tool);

        var result = await provider.GetRequiredService<IIntelligentRouter>().RouteAsync(
            new UserInput { Content = "现在几点了？", UserId = user, SessionId = Guid.NewGuid().ToString() });
        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.False(string.IsNullOrWhiteSpace(result.Response));

        // As OnExit: the services are asked to stop within 5 seconds, and the exit waits 6.
        using var stopCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        Assert.True(Task.Run(() => HostedServiceBootstrap.StopAllAsync(provider, stopCts.Token)).Wait(TimeSpan.FromSeconds(6)));
    }
}
