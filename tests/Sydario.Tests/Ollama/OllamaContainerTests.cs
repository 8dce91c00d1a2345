/*
 * Runs the Ollama container lifecycle end to end on a fresh WslRuntimeFixture. An image tar built
 * inside the test is loaded under the configured image name. The host's service is then driven
 * from stopped to started, healthy and back to stopped, with status checked at each step, so load,
 * start, wait for the API and stop must run in that order. Dispose removes the container by name
 * before disposing the fixture, so a failing assertion does not leave the container behind.
 */
using System.Formats.Tar;
using System.Text;
using Sydario.Tests.WslContainerdNet;
using WslContainerd.Services.Abstractions;
using Xunit;

namespace Sydario.Tests.Ollama;

/// <summary>
/// Status and start of the Ollama container through OllamaContainerManager on the runtime that
/// AddWslContainerdNet gives over the wsl stand-in; behind the container's port the Ollama
/// stand-in answers.
/// </summary>
[Collection("Ollama")]
public sealed class OllamaContainerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own runtime fixture
    /// and directory.
    /// </summary>
    private readonly WslRuntimeFixture _wsl = new();

    public OllamaContainerTests() => OllamaTestHost.EnsureStub();

    [Fact]
    public async Task Service_status_follows_a_start_through_the_container_manager()
    {
        var host = new OllamaTestHost(_wsl.Runtime);
        // The collected log is the assertion message, so a failure shows what the runtime
        // reported.
        Assert.True(await _wsl.Runtime.EnsureEnvironmentAsync(host.Log.Add), string.Join("\n", host.Log));
        var tar = Path.Combine(_wsl.Dir, "ollama-0.32.15.tar");
        // The image carries only a config with "/bin/ollama serve" as its entry point and a
        // manifest with an empty Layers list, so the tar holds no file system at all.
        using (var writer = new TarWriter(File.Create(tar)))
        {
            foreach (var (name, text) in new[]
            {
                ("config.json", """{"architecture":"amd64","os":"linux","config":{"Entrypoint":["/bin/ollama"],"Cmd":["serve"]}}"""),
                ("manifest.json", """[{"Config":"config.json","RepoTags":["ollama/ollama:0.32.15"],"Layers":[]}]""")
            })
                writer.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text)) });
        }
        // The image is loaded under host.Options.ImageName rather than the tag in the manifest,
        // because that is the name the container manager looks for.
        Assert.True(await _wsl.Runtime.LoadImageAsync(tar, host.Options.ImageName, host.Log.Add), string.Join("\n", host.Log));

        Assert.Equal(ServiceState.Stopped, (await host.Service.GetStatusAsync()).State);

        var storage = Path.Combine(_wsl.Dir, "models");
        Assert.True(await host.Service.StartAsync(storage, host.Log.Add), string.Join("\n", host.Log));
        Assert.True(await host.Service.IsRunningAsync());
        // IsRunningAsync only shows that the container runs; health and version come from the API,
        // so the test waits for it before reading status.
        Assert.True(await host.Service.WaitForHostApiReadyAsync(host.Log.Add));

        var status = await host.Service.GetStatusAsync();
        Assert.Equal(ServiceState.Running, status.State);
        Assert.True(status.IsHealthy);
        Assert.Equal("0.12.6", status.Version);

        Assert.True(await host.Service.StopAsync());
        Assert.Equal(ServiceState.Stopped, (await host.Service.GetStatusAsync()).State);
    }

    public void Dispose()
    {
        // The name must match Options.ContainerName in OllamaTestHost. The call blocks because
        // IDisposable.Dispose cannot be awaited.
        _wsl.Runtime.RemoveContainerAsync("sydario-ollama-v1").GetAwaiter().GetResult();
        _wsl.Dispose();
    }
}
