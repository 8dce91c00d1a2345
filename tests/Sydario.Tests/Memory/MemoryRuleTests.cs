using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Sydario.Memory.Cache;
using Sydario.Memory.DependencyInjection;
using Sydario.Memory.Monitoring;
using Sydario.Memory.Performance;
using WslContainerd.Logging.Abstractions;
using Xunit;

namespace Sydario.Tests.Memory;

/// <summary>Rules of the caches, the performance monitor and the alert manager, as AddMemorySystem registers them.</summary>
public sealed class MemoryRuleTests
{
    private static ServiceProvider Provider(Dictionary<string, string?> settings)
    {
        var services = new ServiceCollection();
        services.AddSingleton<IWslContainerdLogger>(new TestLogger());
        services.AddSingleton(typeof(ILogger<>), typeof(NullLogger<>));
        services.AddMemorySystem(new ConfigurationBuilder().AddInMemoryCollection(settings).Build());
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task Local_cache_evicts_the_least_recently_used_item_and_drops_expired_ones()
    {
        using var provider = Provider(new() { ["MemorySystem:Cache:MaxSize"] = "2" });
        var cache = provider.CreateScope().ServiceProvider.GetRequiredService<IMemoryCache>();

        await cache.SetAsync("a", "A");
        await cache.SetAsync("b", "B");
        Assert.Equal("A", await cache.GetAsync<string>("a"));
        await cache.SetAsync("c", "C");

        Assert.Null(await cache.GetAsync<string>("b"));
        Assert.Equal("A", await cache.GetAsync<string>("a"));
        await cache.SetAsync("d", "D", TimeSpan.FromMilliseconds(1));
        await Task.Delay(20);
        Assert.False(await cache.ContainsAsync("d"));
        var stats = await cache.GetStatisticsAsync();
        Assert.Equal((2L, 1L), (stats.HitCount, stats.MissCount));
        Assert.Equal(1, stats.TotalItems);
    }

    [Fact]
    public async Task Redis_cache_takes_its_database_and_default_expiry_from_the_options_and_clears_only_its_database()
    {
        var settings = new Dictionary<string, string?>
        {
            ["ConnectionStrings:Redis"] = MemoryTestHost.RedisConnection,
            ["MemorySystem:RedisCache:Database"] = "7",
            ["MemorySystem:RedisCache:ExpirationTime"] = "00:10:00"
        };
        using var provider = Provider(settings);
        settings["MemorySystem:RedisCache:Database"] = "8";
        using var otherProvider = Provider(settings);
        var redis = provider.CreateScope().ServiceProvider.GetRequiredService<IRedisCache>();
        var other = otherProvider.CreateScope().ServiceProvider.GetRequiredService<IRedisCache>();
        await redis.ClearAsync();
        await other.SetAsync("kept", "x");

        await redis.SetAsync("k1", "v1");
        await redis.SetAsync("k2", "v2");
        var ttl = await redis.GetTimeToLiveAsync("k1");
        Assert.InRange(ttl!.Value, TimeSpan.FromMinutes(9), TimeSpan.FromMinutes(10));
        Assert.False(await other.ExistsAsync("k1"));

        Assert.Equal(2, await redis.ClearAsync());
        Assert.Empty(await redis.GetKeysAsync("*"));
        Assert.Equal("x", await other.GetAsync<string>("kept"));
        await other.RemoveAsync("kept");
    }

    [Fact]
    public async Task Performance_report_warns_of_a_high_error_rate_and_the_optimizer_plans_a_cleanup()
    {
        using var provider = Provider(new());
        var scope = provider.CreateScope().ServiceProvider;
        var monitor = scope.GetRequiredService<IMemoryPerformanceMonitor>();
        for (var i = 0; i < 10; i++)
            monitor.RecordOperation("store", TimeSpan.FromMilliseconds(5), success: i >= 2);

        var report = await monitor.GetPerformanceReportAsync();

        Assert.Equal(0.8, report.OperationStatistics["store"].SuccessRate, 3);
        var warning = Assert.Single(report.Warnings);
        Assert.Equal(("HighErrorRate", PerformanceSeverity.Error), (warning.Type, warning.Severity));
        Assert.Contains(report.Recommendations, r => r.Type == "SuccessRate" && r.Priority == PerformancePriority.Critical);
        var plan = await scope.GetRequiredService<IMemoryPerformanceOptimizer>().AnalyzeAndOptimizeAsync(report);
        Assert.Contains(plan.Strategies, s => s.Type == OptimizationStrategyType.Cleanup && s.Enabled);
        Assert.Equal((OptimizationPriority.Medium, OptimizationRisk.Medium), (plan.Priority, plan.Risk));
    }

    [Fact]
    public async Task Alert_manager_keeps_one_active_alert_per_rule_until_it_is_resolved()
    {
        using var provider = Provider(new());
        var alerts = provider.CreateScope().ServiceProvider.GetRequiredService<IMemoryAlertManager>();
        var first = new Alert { RuleId = "r1", Type = AlertType.Performance, Severity = AlertSeverity.Warning };

        Assert.True(await alerts.TriggerAlertAsync(first));
        Assert.True(await alerts.TriggerAlertAsync(new Alert { RuleId = "r1" }));
        Assert.Single(await alerts.GetAlertHistoryAsync(new AlertFilter()));

        Assert.True(await alerts.ResolveAlertAsync(first.Id, "tester", "fixed"));
        Assert.False(await alerts.ResolveAlertAsync(first.Id, "tester", "again"));
        var stats = await alerts.GetAlertStatisticsAsync();
        Assert.Equal((1L, 0L, 1L), (stats.TotalAlerts, stats.ActiveAlerts, stats.ResolvedAlerts));
        Assert.Empty(await alerts.GetAlertHistoryAsync(new AlertFilter { Statuses = [AlertStatus.Active] }));
    }
}
