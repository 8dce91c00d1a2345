/*
 * Builds the full application service collection with AddApplicationServices in each test and
 * drives the panes' services directly, without opening any window. The calendar test relies on one
 * object being both the day-content provider and the aggregator, so providers registered on it
 * show up in the month's marker lookup. The performance test downloads a model and subscribes to
 * the inference manager's static call-completed event, then detaches the handler and deletes the
 * model in its finally block. The tools test starts PostgreSQL before building the provider and
 * runs tool registration before reading the registry.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Sydario.App.DependencyInjection;
using Sydario.App.ImageGen;
using Sydario.App.Services;
using Sydario.App.Workspace.Panes.Calendar;
using Sydario.IntelligentRouting.Shell;
using Sydario.IntelligentRouting.Tools;
using Sydario.Knowledge;
using Sydario.Tests.Ollama;
using Sydario.Tests.PostgreSQL;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Net.Abstractions;
using WslContainerd.Ollama;
using Xunit;

namespace Sydario.Tests.App;

/// <summary>
/// The workspace panes followed through the code: the calendar month pane over the registered
/// day-content provider, the performance pane's PerformanceMonitoringService built as
/// PerfMonitorPane builds it, the quick tools pane's window entries and the system internal tools
/// pane's tool list, all from AddApplicationServices.
/// </summary>
[Collection("PostgreSQL")]
public sealed class WorkspacePanesJobTests(PostgreSQLFixture postgres) : IClassFixture<PostgreSQLFixture>
{
    [Fact]
    public async Task Calendar_month_pane_shows_the_markers_a_registered_provider_feeds()
    {
        // A fresh provider per test; await using disposes it and the singletons it created when
        // the test ends.
        await using var provider = new ServiceCollection().AddApplicationServices().BuildServiceProvider();
        var content = provider.GetRequiredService<ICalendarDayContentProvider>();
        var aggregator = provider.GetRequiredService<ICalendarDayContentAggregator>();
        // Same instance: the aggregator is what callers get as ICalendarDayContentProvider, so
        // calling Register on it changes what GetMarkersAsync returns.
        Assert.Same(aggregator, content);

        // Empty until a business pane registers its provider; then the grid carries its markers.
        var (start, end) = CalendarMonthGridBuilder.GetDisplayRange(2026, 2);
        // With no provider registered, the lookup for the whole displayed range is an empty
        // dictionary, not null.
        Assert.Empty(await content.GetMarkersAsync(start, end));
        var day = new DateOnly(2026, 2, 10);
        // Two providers answer for the same day; the assertions below show that the aggregator
        // appends their markers in registration order rather than letting the second replace the
        // first.
        aggregator.Register(new FixedProvider(day, new CalendarDayMarker { Title = "Harbor inspection" }));
        aggregator.Register(new FixedProvider(day, new CalendarDayMarker { Title = "Pier review" }));

        // Build takes the 12th as today and the 10th as the selected day, plus the merged markers
        // for the displayed range.
        var cells = CalendarMonthGridBuilder.Build(2026, 2, new DateOnly(2026, 2, 12), day, await content.GetMarkersAsync(start, end));
        // 42 cells is six rows of seven days, so the grid spans days outside the month as well.
        Assert.Equal(42, cells.Count);
        Assert.Equal(new DateOnly(2026, 2, 1), cells[0].Date); // February 2026 starts on a Sunday
        var tenth = Assert.Single(cells, c => c.Date == day);
        Assert.Equal(new[] { "Harbor inspection", "Pier review" }, tenth.Markers.Select(m => m.Title));
        // Selected because it was passed as the selected day, and past because it comes before the
        // 12th passed as today.
        Assert.True(tenth.IsSelected && tenth.IsPast && !tenth.IsToday);
        // Only the day the providers named carries markers; every other cell, inside or outside
        // the month, has none.
        Assert.All(cells.Where(c => c.Date != day), c => Assert.Empty(c.Markers));
    }

    [Fact]
    public async Task Performance_pane_samples_runs_the_benchmark_and_takes_in_the_call_timings()
    {
        OllamaTestHost.EnsureStub();
        await using var provider = new ServiceCollection().AddApplicationServices().BuildServiceProvider();
        var ollama = provider.GetRequiredService<WslContainerd.Ollama.IOllamaService>();
        var model = OllamaTestHost.NewModel("perf");
        // The benchmark needs a model present; it is deleted again in the finally block.
        Assert.True(await ollama.DownloadModelAsync(model));
        // A ConcurrentQueue because the event may be raised from whichever thread finishes a call.
        var calls = new ConcurrentQueue<ModelCallTimingSnapshot>();
        void Seen(ModelCallTimingSnapshot s) => calls.Enqueue(s);
        // CallCompleted is static, so the handler stays attached across tests until it is removed
        // in the finally block.
        OllamaInferenceManager.CallCompleted += Seen;
        using var perf = new PerformanceMonitoringService(ollama,
            provider.GetRequiredService<IWslContainerdRuntime>(), provider.GetRequiredService<IWslContainerdLogger>());
        try
        {
            // The toggle: sampling every 2 s, the first sample at once.
            var first = new TaskCompletionSource<PerformanceMetrics>(TaskCreationOptions.RunContinuationsAsynchronously);
            // TrySetResult rather than SetResult, because sampling keeps raising MetricsUpdated
            // until StopMonitoring and only the first sample is kept;
            // RunContinuationsAsynchronously keeps the test's continuation off the thread that
            // raises the event.
            perf.MetricsUpdated += (_, m) => first.TrySetResult(m);
            perf.StartMonitoring(2000);
            // Bounded at 30 seconds, so a sampler that never fires fails the test instead of
            // hanging it.
            var sample = await first.Task.WaitAsync(TimeSpan.FromSeconds(30));
            perf.StopMonitoring();
            // Any machine reports some total memory, so zero would mean the sample read nothing.
            Assert.True(sample.SystemMemoryTotal > 0);
            // The nvidia-smi stand-in answers as a machine without a device.
            Assert.Equal((0d, "-"), (sample.GpuMemoryTotal, sample.GpuTemperature));
            // With no GPU reported, the suggestions still include at least one in the GPU
            // category.
            Assert.Contains(perf.GetOptimizationSuggestions(sample), s => s.Category == "GPU");

            // The benchmark button (empty model name): timed through the inference manager.
            var bench = await perf.RunBenchmarkAsync("");
            // ErrorMessage is passed so that a failed benchmark shows why it failed.
            Assert.True(bench.Success, bench.ErrorMessage);
            Assert.True(bench.TokensGenerated > 0);
            // The service picks the model because none was given; that name must appear among the
            // timings the inference manager published, which shows the run went through it.
            Assert.Contains(calls, c => c.Model == bench.ModelName);

            var after = await perf.CollectMetricsAsync();
            // Metrics collected after the benchmark report its tokens-per-second figure as the
            // processing speed.
            Assert.Equal(bench.TokensPerSecond, after.ProcessingSpeed);
            Assert.True(after.AverageLatency >= 0);
        }
        finally
        {
            // Detached before the model is deleted, so the handler cannot outlive this test even
            // when an assertion fails.
            OllamaInferenceManager.CallCompleted -= Seen;
            await ollama.DeleteModelAsync(model);
        }
    }

    [Fact]
    public async Task Quick_tools_and_system_internal_tools_panes_reach_their_services_and_list_the_tools()
    {
        OllamaTestHost.EnsureStub();
        // PostgreSQL is started before the provider is built and before any registered service is
        // resolved.
        await postgres.StartedAsync();
        await using var provider = new ServiceCollection().AddApplicationServices().BuildServiceProvider();

        // Quick tools: each button opens a window whose services are registered.
        foreach (var type in new[] { typeof(IKnowledgeBaseService), typeof(IImageGenerationService), typeof(IShellRiskClassifier),
                     typeof(IShellCommandConsentService), typeof(IShellCommandExecutor), typeof(IShellCommandRunStore) })
            Assert.True(provider.GetService(type) != null, type.Name);

        // System internal tools: the registry's tools by priority then name, as the list shows them.
        Assert.True(await provider.GetRequiredService<IToolRegistrationService>().InitializeAllToolsAsync());
        var tools = provider.GetRequiredService<IToolRegistry>().GetAllTools()
            .OrderBy(t => t.Priority).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // The number of distinct names, compared ignoring case, equals the tool count, so no two
        // registered tools share a name.
        Assert.Equal(tools.Select(t => t.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count(), tools.Count);
        foreach (var name in new[] { "shell_command", "knowledge_retrieval", "memory_stats", "system_datetime" })
            Assert.Contains(tools, t => t.Name == name && t.IsAvailable);
    }

    /// <summary>
    /// Answers every range with the same single day and marker, ignoring the requested month;
    /// merging its result with the other provider's is left to the aggregator.
    /// </summary>
    private sealed class FixedProvider(DateOnly day, CalendarDayMarker marker) : ICalendarDayContentProvider
    {
        public Task<IReadOnlyDictionary<DateOnly, IReadOnlyList<CalendarDayMarker>>> GetMarkersAsync(
            DateOnly monthStart, DateOnly monthEnd, CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyDictionary<DateOnly, IReadOnlyList<CalendarDayMarker>>>(
                new Dictionary<DateOnly, IReadOnlyList<CalendarDayMarker>> { [day] = [marker] });
    }
}
