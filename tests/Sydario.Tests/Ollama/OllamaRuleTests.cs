using System.Net;
using System.Net.Sockets;
using WslContainerd.Ollama;
using Xunit;

namespace Sydario.Tests.Ollama;

/// <summary>Rules and error paths the Ollama jobs rest on.</summary>
[Collection("Ollama")]
public sealed class OllamaRuleTests
{
    private readonly OllamaTestHost _host;

    public OllamaRuleTests()
    {
        OllamaTestHost.EnsureStub();
        _host = new OllamaTestHost();
    }

    [Fact]
    public async Task Server_errors_reach_the_callers_as_their_fallback_expects()
    {
        // Generation callers (memory, summaries, tools) catch and fall back; the message says why.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _host.Inference.GenerateTextAsync(new OllamaGenerateRequest { Model = OllamaTestHost.NewModel(), Prompt = "x" }));
        Assert.Contains("not found", ex.Message);

        // Download callers read a bool and the last progress report.
        var progress = new List<DownloadProgressInfo>();
        Assert.False(await _host.Service.DownloadModelAsync("Bad Name!", progress.Add));
        Assert.True(progress[^1].IsFailed);
        Assert.Contains("invalid model name", progress[^1].ErrorMessage);
    }

    [Theory]
    [InlineData(0L, 2)]  // size unknown: every unprotected model is swapped out
    [InlineData(1L, 1)]  // 1 MB needed: the largest unprotected model is enough
    public async Task EnsureCapacity_swaps_out_unprotected_models_until_the_estimate_fits(long estimatedVramMb, int expectedUnloaded)
    {
        var kept = OllamaTestHost.NewModel();
        var a = OllamaTestHost.NewModel();
        var b = OllamaTestHost.NewModel();
        var target = OllamaTestHost.NewModel();
        try
        {
            foreach (var m in new[] { kept, a, b, target })
                Assert.True(await _host.Service.DownloadModelAsync(m));
            foreach (var m in new[] { kept, a, b })
                await _host.Inference.GenerateTextAsync(new OllamaGenerateRequest { Model = m, Prompt = "load" });

            var before = await _host.Inference.GetLoadedModelsAsync();
            // Models loaded by anything else on the stand-in stay out of this test's way.
            _host.Resident.ProtectModels(before.Select(m => m.Name).Where(n => n != a && n != b).ToArray());

            // Already loaded: nothing moves.
            await _host.Resident.EnsureCapacityAsync(a, estimatedVramMb);
            Assert.Equal(before.Count, (await _host.Inference.GetLoadedModelsAsync()).Count);

            await _host.Resident.EnsureCapacityAsync(target, estimatedVramMb);
            var after = (await _host.Inference.GetLoadedModelsAsync()).Select(m => m.Name).ToList();
            Assert.Contains(kept, after);
            var unloaded = new[] { a, b }.Where(m => !after.Contains(m)).ToList();
            Assert.Equal(expectedUnloaded, unloaded.Count);
            var larger = before.Where(m => m.Name == a || m.Name == b).MaxBy(m => m.SizeVram)!.Name;
            Assert.Contains(larger, unloaded);
        }
        finally
        {
            foreach (var m in new[] { kept, a, b, target })
                await _host.Service.DeleteModelAsync(m);
        }
    }
}

[CollectionDefinition("OllamaNoServer", DisableParallelization = true)]
public sealed class OllamaNoServerCollection;

/// <summary>
/// The library pointed (through OLLAMA_HOST, read when the managers are built) at a port where
/// nothing listens. Runs alone, so no other test builds a manager while the variable is set.
/// </summary>
[Collection("OllamaNoServer")]
public sealed class OllamaNoServerTests
{
    [Fact]
    public async Task A_server_that_does_not_answer_is_reported_as_results_where_callers_read_results()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var previous = Environment.GetEnvironmentVariable("OLLAMA_HOST");
        Environment.SetEnvironmentVariable("OLLAMA_HOST", $"127.0.0.1:{port}");
        OllamaTestHost host;
        try { host = new OllamaTestHost(); }
        finally { Environment.SetEnvironmentVariable("OLLAMA_HOST", previous); }
        var s = host.Service;

        Assert.False(await s.TestConnectionAsync());
        Assert.Equal("Unknown", await s.GetVersionAsync());
        Assert.Equal(string.Empty, await s.ListModelsAsync());
        Assert.Empty(await s.GetDownloadedModelsAsync());
        Assert.False(await s.IsModelDownloadedAsync("qwen3:4b"));
        Assert.Null(await s.GetModelInfoAsync("qwen3:4b"));
        Assert.False(await s.DeleteModelAsync("qwen3:4b"));
        var progress = new List<DownloadProgressInfo>();
        Assert.False(await s.DownloadModelAsync("qwen3:4b", progress.Add));
        Assert.True(Assert.Single(progress).IsFailed);
        Assert.Equal(string.Empty, await s.GenerateSimpleTextAsync("qwen3:4b", "hi", 0.3f, "语言翻译"));
        Assert.Equal(string.Empty, await s.ChatSimpleAsync("qwen3:4b", "hi"));

        var warmup = await s.WarmupAsync(["qwen3:4b"], new WarmupOptions());
        Assert.False(warmup.Success);
        Assert.False(string.IsNullOrEmpty(Assert.Single(warmup.ModelResults).ErrorMessage));

        // Generation itself throws; its callers catch and fall back.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            host.Inference.GenerateTextAsync(new OllamaGenerateRequest { Model = "qwen3:4b", Prompt = "hi" }));
    }
}
