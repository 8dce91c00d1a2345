/*
 * Exercises the IWslContainerdRuntime that WslRuntimeFixture builds against the wsl stub, with one
 * fixture instance shared by every test in the class. Tests prepare the environment themselves, so
 * each can run alone; image tests load the fixture's archive, tagged postgres:15, under the alias
 * sydario/postgres:15. The container test runs, inspects, stops and removes containers under
 * random names, and the theory checks that unusable images fail. Because the fixture is shared,
 * files and images one test changes stay changed for later tests.
 */
using WslContainerd.Net.Abstractions;
using Xunit;

namespace Sydario.Tests.WslContainerdNet;

public sealed class WslContainerdRuntimeTests(WslRuntimeFixture fx) : IClassFixture<WslRuntimeFixture>
{
    private IWslContainerdRuntime Runtime => fx.Runtime;

    /// <summary>
    /// Prepares the environment and loads the archive under the alias; either step failing shows
    /// the fixture's log as the message.
    /// </summary>
    private async Task EnsureImageAsync()
    {
        Assert.True(await Runtime.EnsureEnvironmentAsync(fx.Log.Add), string.Join("\n", fx.Log));
        Assert.True(await Runtime.LoadImageAsync(fx.ImageTar, "sydario/postgres:15", fx.Log.Add), string.Join("\n", fx.Log));
    }

    [Fact]
    public async Task Host_check_reports_ready_when_wsl_answers()
    {
        // Only the host check is done; the environment is not prepared here.
        var result = await Runtime.EnsureWslHostAsync(fx.Log.Add, _ => false);

        Assert.Equal(WslHostEnsureStatus.Ready, result.Status);
        // The message is "WSL feature available".
        Assert.Equal("WSL 功能可用", result.Message);
    }

    [Fact]
    public async Task Environment_starts_containerd_and_loaded_image_carries_the_alias_name()
    {
        Assert.True(await Runtime.EnsureEnvironmentAsync(fx.Log.Add), string.Join("\n", fx.Log));
        // The archive lies in a folder whose name has a space, as under Program Files.
        var tar = Path.Combine(fx.Dir, "image archives", Path.GetFileName(fx.ImageTar));
        Directory.CreateDirectory(Path.GetDirectoryName(tar)!);
        File.Copy(fx.ImageTar, tar, true);
        Assert.True(await Runtime.LoadImageAsync(tar, "sydario/postgres:15", fx.Log.Add), string.Join("\n", fx.Log));

        Assert.True(await Runtime.IsAvailableAsync());
        Assert.StartsWith("v", await Runtime.GetVersionAsync());
        var images = await Runtime.ListImagesAsync();
        // The size is a human-readable text ending in a byte unit.
        Assert.Contains(images, i => i.Repository == "sydario/postgres" && i.Tag == "15" && i.Size.EndsWith("B"));
        // The archive's own repository name is not listed, so only the alias tag is left after
        // loading.
        Assert.DoesNotContain(images, i => i.Repository == "postgres");
        Assert.True(await Runtime.ImageExistsAsync("sydario/postgres:15"));
    }

    [Fact]
    public async Task Archive_already_named_as_the_target_keeps_its_image()
    {
        Assert.True(await Runtime.EnsureEnvironmentAsync(fx.Log.Add), string.Join("\n", fx.Log));
        // The target name matches the archive's own tag.
        Assert.True(await Runtime.LoadImageAsync(fx.ImageTar, "postgres:15", fx.Log.Add), string.Join("\n", fx.Log));

        Assert.True(await Runtime.ImageExistsAsync("postgres:15"));
        // The other tests of this class expect the image under its alias name only.
        Assert.True(await Runtime.RemoveImageAsync("postgres:15"));
    }

    [Fact]
    public async Task Container_runs_logs_stops_and_is_removed()
    {
        await EnsureImageAsync();
        // Six hex characters from a new Guid keep container names apart between runs.
        var name = "sydario-pg-" + Guid.NewGuid().ToString("N")[..6];
        // Maps port 15432 to the container's 5432; the environment variable and the volume path,
        // which contains a space, go in alongside.
        var ports = new Dictionary<string, string> { ["15432"] = "5432" };
        var env = new Dictionary<string, string> { ["POSTGRES_PASSWORD"] = "change me" };
        var volumes = new Dictionary<string, string> { [Path.Combine(fx.Dir, "pg data")] = "/var/lib/postgresql/data" };

        Assert.True(await Runtime.RunContainerAsync("sydario/postgres:15", name, ports, env, volumes, fx.Log.Add));
        Assert.True(await Runtime.IsContainerRunningAsync(name));
        // The log must show the server running.
        Assert.Contains("is running", await Runtime.GetContainerLogsAsync(name));

        // A second run of the same name keeps the existing container (CreateContainerAsync counts it as created).
        Assert.True(await Runtime.RunContainerAsync("sydario/postgres:15", name, ports, env, volumes));
        Assert.Single(await Runtime.ListContainersAsync(), c => c.Name == name);

        // A running container whose name starts with this one does not stand in for it.
        Assert.True(await Runtime.RunContainerAsync("sydario/postgres:15", name + "-b"));
        Assert.True(await Runtime.StopContainerAsync(name));
        Assert.False(await Runtime.IsContainerRunningAsync(name));
        Assert.True(await Runtime.RemoveContainerAsync(name));
        Assert.False(await Runtime.ContainerExistsAsync(name));
        Assert.True(await Runtime.StopContainerAsync(name + "-b"));
        Assert.True(await Runtime.RemoveContainerAsync(name + "-b"));
    }

    [Fact]
    public async Task Port_proxy_reports_helper_missing_when_the_helper_exe_is_gone()
    {
        Assert.True(await Runtime.EnsureEnvironmentAsync(fx.Log.Add)); // the distribution answers hostname -I
        // The fixture is shared, so the helper stays deleted for any test in this class that runs
        // afterwards.
        File.Delete(fx.HelperPath);

        // One mapping of 15432 to 5432 on the loopback address.
        var result = await Runtime.EnsurePortMappingsBatchAsync(new[] { new PortProxyMap(15432, 5432) }, "127.0.0.1");

        Assert.Equal(PortProxyElevationStatus.HelperMissing, result.Status);
        Assert.False(result.IsSuccess);
    }

    [Theory]
    [InlineData("sydario/missing:1")] // not loaded, and no registry answers the pull
    [InlineData("bad;name:1")]        // shell metacharacters are refused before any command
    public async Task Running_an_image_that_cannot_be_had_fails(string image)
    {
        await EnsureImageAsync();

        // Each image must make the run return false.
        Assert.False(await Runtime.RunContainerAsync(image, "sydario-none-" + Guid.NewGuid().ToString("N")[..6]));
    }
}
