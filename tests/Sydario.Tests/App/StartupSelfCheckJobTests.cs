/*
 * Runs the start-up self-check in one test, in the order the start-up uses it. Leftover runtime
 * assets are deleted first. PublishRuntime writes a version 1.0.0 manifest, a tools zip and a
 * rootfs tar into a temporary folder that LocalCdn serves, and the asset service is pointed at it
 * through an environment variable set before the provider is built. The steps then run in turn:
 * assets, WSL host and environment, containerd and network, PostgreSQL and Ollama readiness, host
 * ports, then the required-models gate. Nested finally blocks restore the preferences, models,
 * variable and temp folder.
 */
using System.Collections.Concurrent;
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Sydario.App.DependencyInjection;
using Sydario.App.Models;
using Sydario.App.Services;
using Sydario.App.Services.HostConnectivity;
using Sydario.App.Utils;
using Sydario.AssetDistribution;
using Sydario.ModelManagement.Interfaces;
using Sydario.PostgreSQL;
using Sydario.Tests.AssetDistribution;
using Sydario.Tests.Ollama;
using Sydario.Tests.PostgreSQL;
using WslContainerd.Net.Abstractions;
using Xunit;

namespace Sydario.Tests.App;

/// <summary>
/// The start-up self-check of StartupViewModel, step by step through the services it calls (the
/// view model holds a DispatcherTimer, so it is not created here): runtime assets from the CDN, the
/// WSL host and environment, containerd and network rows, readiness of PostgreSQL and Ollama, the
/// host port guard, then the required-models gate that the startup window consults.
/// </summary>
[Collection("PostgreSQL")]
public sealed class StartupSelfCheckJobTests(PostgreSQLFixture postgres) : IClassFixture<PostgreSQLFixture>
{
    [Fact]
    public async Task Startup_self_check_brings_up_the_runtime_and_reports_a_missing_required_model_until_pulled()
    {
        // Both backends are brought up before any service is resolved, because steps 4 and 5 talk
        // to PostgreSQL and Ollama.
        OllamaTestHost.EnsureStub();
        await postgres.StartedAsync();
        // EnsureRuntimeAssetsAsync places components under this folder, and the assertion below
        // expects both ids to be acquired in this run.
        var appBase = AppDomain.CurrentDomain.BaseDirectory;
        // What the CDN places this run is fetched afresh (earlier runs left it in the test output).
        foreach (var placed in new[] { "tools", Path.Combine("resources", "container-runtime") })
            if (Directory.Exists(Path.Combine(appBase, placed))) Directory.Delete(Path.Combine(appBase, placed), recursive: true);

        // LocalCdn is disposed at the end of the method. Its folder is deleted in the outer
        // finally, after the provider and the inner finally have finished with it.
        var cdnDir = Directory.CreateTempSubdirectory("sydario-cdn-").FullName;
        using var cdn = new LocalCdn(cdnDir);
        PublishRuntime(cdnDir);
        var previousBaseUrl = Environment.GetEnvironmentVariable("AssetDistribution__Http__BaseUrl");
        // The old value is kept, even if it is null, so the finally block can put the variable
        // back as it was.
        Environment.SetEnvironmentVariable("AssetDistribution__Http__BaseUrl", cdn.BaseUrl);
        // Milvus's stand-in runs in the process: its gRPC port, which the guard probes, is held here.
        var milvusPort = new TcpListener(IPAddress.Loopback, 19530);
        // The listener has to be open before the guard probes the ports in step 4, and it stays
        // open until the outer finally.
        milvusPort.Start();
        try
        {
            await using var provider = new ServiceCollection().AddApplicationServices().BuildServiceProvider();
            var log = new ConcurrentQueue<string>();
            // Holds the latest state and message per display name. The containerd and network
            // initializers report from two tasks at once, so a concurrent dictionary is needed.
            var rows = new ConcurrentDictionary<string, (ServiceState State, string Message)>();
            // Joins every logged line, so a failed assertion shows the whole trace.
            string Trace() => string.Join("\n", log);

            // 1) Runtime assets, as EnsureCdnRuntimeAssetsAsync asks for them.
            var assets = await provider.GetRequiredService<IAssetAcquireService>().EnsureRuntimeAssetsAsync(appBase, null, CancellationToken.None);
            Assert.True(assets.Success, assets.ErrorMessage);
            // Sorting makes the check independent of the order in which the components finished.
            Assert.Equal(new[] { "rootfs", "tools.linux" }, assets.AcquiredComponentIds.Order());

            // 2) WSL host and environment (the consent callback declines: no dialog here).
            var runtime = provider.GetRequiredService<IWslContainerdRuntime>();
            // The consent callback always answers false, so the host must become ready without any
            // prompt being accepted.
            var host = await runtime.EnsureWslHostAsync(log.Enqueue, _ => false);
            Assert.True(host.IsReady, host.Message);
            Assert.True(await runtime.EnsureEnvironmentAsync(log.Enqueue), Trace());

            // 3) Containerd and network rows through ModernServiceInitializer, built as StartupViewModel does.
            var initializer = new ModernServiceInitializer(runtime,
                provider.GetRequiredService<INvidiaContainerService>(), provider.GetRequiredService<IGpuService>(),
                provider.GetRequiredService<INetworkService>(), (name, state, message) => rows[name] = (state, message), log.Enqueue);
            // Task.WhenAll runs both at once and returns their results in argument order. Every
            // entry must be true.
            var infrastructure = await Task.WhenAll(initializer.InitializeContainerdAsync(), initializer.InitializeNetworkAsync());
            Assert.True(infrastructure.All(ok => ok), Trace());
            Assert.Equal(ServiceState.Running, rows[StartupServiceDisplayNames.Runtime].State);
            // The network row may end as Running or Warning. Either one passes.
            Assert.Contains(rows[StartupServiceDisplayNames.Network].State, new[] { ServiceState.Running, ServiceState.Warning });

            // 4) PostgreSQL and Ollama seen ready by the ready checker, and the host ports by the guard.
            var pg = provider.GetRequiredService<IPostgreSQLService>();
            var ollama = provider.GetRequiredService<WslContainerd.Ollama.IOllamaService>();
            // Each health check is polled for up to 30 seconds, starting from a 500 ms interval.
            var checker = new IntelligentServiceReadyChecker(new TestLogger());
            Assert.True(await checker.WaitForMultipleServicesReadyAsync(new[]
            {
                new ServiceReadyConfig { ServiceName = "PostgreSQL", HealthCheck = () => pg.IsDatabaseAvailableAsync(PostgreSQLFixture.Database), MaxTimeoutSeconds = 30, BaseIntervalMs = 500 },
                new ServiceReadyConfig { ServiceName = "Ollama", HealthCheck = ollama.TestConnectionAsync, MaxTimeoutSeconds = 30, BaseIntervalMs = 500 },
            }, log.Enqueue), Trace());
            var ports = await provider.GetRequiredService<IHostConnectivityGuard>().EnsureHostPortsAsync(log.Enqueue, true, CancellationToken.None);
            Assert.Equal(HostConnectivityOutcome.Healthy, ports.Outcome);
            // Healthy is not enough on its own: the guard must also allow the launch.
            Assert.True(ports.CanLaunch);

            // 5) The required-models gate: the deep-reasoning model is bound but absent, then pulled.
            var preferences = provider.GetRequiredService<IUserPreferencesService>();
            var prefs = await preferences.GetUserPreferencesAsync();
            // The current bindings are saved so the finally block can put them back.
            var (oldRouter, oldDeep) = (prefs.DefaultRouterModelId, prefs.DefaultDeepReasoningModelId);
            // The router model is pulled now and the deep-reasoning model only later. In between,
            // the gate must report exactly one missing entry, the deep-reasoning label.
            var (router, deep) = (OllamaTestHost.NewModel("gate-router"), OllamaTestHost.NewModel("gate-deep"));
            try
            {
                Assert.True(await ollama.DownloadModelAsync(router));
                prefs.DefaultRouterModelId = router;
                prefs.DefaultDeepReasoningModelId = deep;
                Assert.True(await preferences.SaveUserPreferencesAsync(prefs));
                var gate = provider.GetRequiredService<IRequiredModelsGate>();

                var missing = await gate.EvaluateAsync();
                Assert.False(missing.IsReady);
                Assert.Equal(new[] { "深度思考模型" }, missing.MissingModels);

                Assert.True(await ollama.DownloadModelAsync(deep));
                var ready = await gate.EvaluateAsync();
                Assert.True(ready.IsReady, ready.SummaryMessage);
                // The gate keeps its last evaluation as LastStatus, and this is the same instance
                // EvaluateAsync returned.
                Assert.Same(ready, gate.LastStatus);
            }
            finally
            {
                // Restores both bindings and removes both models, whether or not the gate
                // assertions passed.
                prefs.DefaultRouterModelId = oldRouter;
                prefs.DefaultDeepReasoningModelId = oldDeep;
                await preferences.SaveUserPreferencesAsync(prefs);
                await ollama.DeleteModelAsync(router);
                await ollama.DeleteModelAsync(deep);
            }
        }
        finally
        {
            milvusPort.Stop();
            Environment.SetEnvironmentVariable("AssetDistribution__Http__BaseUrl", previousBaseUrl);
            Directory.Delete(cdnDir, recursive: true);
        }
    }

    /// <summary>The runtime manifest of version 1.0.0: the Linux tools (with the containerd start script) and the rootfs.</summary>
    private static void PublishRuntime(string cdnDir)
    {
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, which is when the
        // zip's central directory is written, so ToArray sees a complete zip.
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            // The three tool binaries are empty entries. Only the start script has content.
            foreach (var tool in new[] { "nerdctl", "ctr", "containerd" })
                Entry(archive, $"tools/linux/bin/{tool}", "");
            Entry(archive, "scripts/start-containerd.sh",
                "#!/bin/sh\r\n\"$WSL_CONTAINERD_TOOLS_DIR/containerd\" --config /etc/containerd/config.toml > /var/log/containerd.log 2>&1 &\r\n");
        }

        var rootfs = new MemoryStream();
        // Disposing the TarWriter finishes the archive, and leaveOpen keeps rootfs readable for
        // ToArray.
        using (var tar = new TarWriter(rootfs, leaveOpen: true))
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "etc/os-release") { DataStream = new MemoryStream("ID=sydario\n"u8.ToArray()) });

        // Each component is written under cdnDir at its relative path. Its manifest entry carries
        // the id, that path, the lowercase hex SHA-256 of the exact bytes written, and their
        // length.
        var components = new[] { ("tools.linux", "tools/tools-linux.zip", zip.ToArray()), ("rootfs", "rootfs/rootfs.tar", rootfs.ToArray()) }
            .Select(c =>
            {
                var file = Path.Combine(cdnDir, c.Item2);
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllBytes(file, c.Item3);
                return new { id = c.Item1, path = c.Item2, sha256 = Convert.ToHexString(SHA256.HashData(c.Item3)).ToLowerInvariant(), sizeBytes = c.Item3.LongLength };
            })
            .ToArray();
        Directory.CreateDirectory(Path.Combine(cdnDir, "v1.0.0"));
        // The manifest goes under v1.0.0 as an object with one components array. The property
        // names are taken as declared in the anonymous type, for example id and sha256.
        File.WriteAllText(Path.Combine(cdnDir, "v1.0.0", "manifest.json"), JsonSerializer.Serialize(new { components }));
    }

    private static void Entry(ZipArchive archive, string name, string text)
    {
        // UTF8Encoding(false) writes no byte-order mark, so an empty tool entry stays zero bytes
        // and the script starts with its shebang.
        using var w = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false));
        w.Write(text);
    }
}
