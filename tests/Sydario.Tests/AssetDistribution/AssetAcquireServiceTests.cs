/*
 * Checks the asset acquire service as AddAssetDistribution builds it, against a LocalCdn serving
 * files from a per-test temp folder. Each test publishes files with Publish, writes a manifest
 * under v{version}/manifest.json and calls EnsureRuntimeAssetsAsync with AppBase as the install
 * root. It then checks three things: where files were placed, that the staging area under DataRoot
 * is empty, and which requests the CDN logged. Logged requests read "path|range", with an empty
 * range for a whole-file download. The tests pair each product version given to Build with the
 * manifest folder they write, so later versions see fresh manifests.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Sydario.AssetDistribution;
using Xunit;

namespace Sydario.Tests.AssetDistribution;

/// <summary>
/// AssetAcquireService resolved through AddAssetDistribution as the WPF app registers it, against a
/// local folder served over HTTP as the CDN.
/// </summary>
public sealed class AssetAcquireServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own root holding the cdn,
    /// data and app subfolders.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("sydario-asset-").FullName;
    private string CdnRoot => Path.Combine(_dir, "cdn");
    private string DataRoot => Path.Combine(_dir, "data");
    private string AppBase => Path.Combine(_dir, "app");

    /// <summary>
    /// Removes the whole per-test tree, including CDN files, staging and placed assets.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The tests pass a version only when they have written a v{version}/manifest.json for it;
    /// otherwise the default 1.0.0 is used.
    /// </summary>
    private IAssetAcquireService Build(LocalCdn cdn, string version = "1.0.0")
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["AssetDistribution:Http:BaseUrl"] = cdn.BaseUrl,
                ["AssetDistribution:ProductVersion"] = version,
            })
            .Build();
        var services = new ServiceCollection();
        services.AddLogging();
        services.Configure<AssetDistributionOptions>(configuration.GetSection("AssetDistribution"));
        // The data root delegate sends staging to DataRoot/cache/cdn-staging, which the tests
        // inspect directly.
        AssetDistributionServiceExtensions.AddAssetDistribution(services, dataRoot: _ => DataRoot);
        return services.BuildServiceProvider().GetRequiredService<IAssetAcquireService>();
    }

    /// <summary>Puts a file on the CDN and returns its manifest entry (camelCase, as the CDN writes it).</summary>
    private Dictionary<string, object> Publish(string id, string relPath, byte[] content, string? sha256 = null)
    {
        // The sha256 override leaves the bytes correct but publishes a wrong hash; sizeBytes is
        // always the real length.
        var file = Path.Combine(CdnRoot, relPath);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, content);
        return new() { ["id"] = id, ["path"] = relPath, ["sha256"] = sha256 ?? Sha(content), ["sizeBytes"] = content.LongLength };
    }

    private void WriteManifest(string relPath, object manifest)
    {
        var file = Path.Combine(CdnRoot, relPath);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Default serializer settings keep the anonymous property names (components, models) as
        // written, and the dictionary keys are already camelCase.
        File.WriteAllText(file, JsonSerializer.Serialize(manifest));
    }

    /// <summary>
    /// Lowercase hex SHA-256, 64 characters, compared against what the service computes for
    /// downloaded bytes.
    /// </summary>
    private static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

    private static byte[] RandomBytes(int n) => RandomNumberGenerator.GetBytes(n);

    [Fact]
    public async Task Downloads_verifies_and_places_components_and_model_tars()
    {
        using var cdn = new LocalCdn(CdnRoot);
        var postgres = RandomBytes(200_000);
        var zipStream = new MemoryStream();
        // Disposing the archive writes its central directory; leaveOpen keeps zipStream readable
        // for ToArray.
        using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, leaveOpen: true))
        using (var w = new StreamWriter(zip.CreateEntry("tools/linux/bin/nerdctl").Open()))
            w.Write("#!/bin/sh");
        var model = RandomBytes(50_000);
        WriteManifest("v1.0.0/manifest.json", new
        {
            components = new[]
            {
                Publish("image.postgres", "images/postgres-15.tar", postgres),
                Publish("tools.linux", "tools/tools-linux.zip", zipStream.ToArray()),
            }
        });
        // The model goes into models/manifest.json, separately from the runtime components, and
        // ollamaName is what lookups match on.
        var entry = Publish("model.nomic", "models/nomic-embed-text.tar", model);
        entry["ollamaName"] = "nomic-embed-text";
        WriteManifest("models/manifest.json", new { models = new[] { entry } });
        var service = Build(cdn);

        var result = await service.EnsureRuntimeAssetsAsync(AppBase);

        Assert.True(result.Success, result.ErrorMessage);
        // Acquired ids come back in manifest order.
        Assert.Equal(new[] { "image.postgres", "tools.linux" }, result.AcquiredComponentIds);
        // The postgres tar is expected twice: under resources/postgresql and under postgresql
        // directly beside the app.
        var primary = Path.Combine(AppBase, "resources", "postgresql", "postgres-15.tar");
        var copy = Path.Combine(AppBase, "postgresql", "postgres-15.tar");
        Assert.Equal(postgres, File.ReadAllBytes(primary));
        Assert.Equal(postgres, File.ReadAllBytes(copy));
        // The zip's entry paths are extracted relative to AppBase.
        Assert.True(File.Exists(Path.Combine(AppBase, "tools", "linux", "bin", "nerdctl")));
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(DataRoot, "cache", "cdn-staging"), "*", SearchOption.AllDirectories));

        // A second run skips what is present and restores a missing second copy without downloading.
        File.Delete(copy);
        // Both components now count as skipped, yet the deleted copy is back; the CDN log still
        // shows a single download of the postgres tar, so the copy came from the primary.
        var again = await service.EnsureRuntimeAssetsAsync(AppBase);
        Assert.True(again.Success, again.ErrorMessage);
        Assert.Equal(new[] { "image.postgres", "tools.linux" }, again.SkippedComponentIds);
        Assert.Equal(postgres, File.ReadAllBytes(copy));
        Assert.Single(cdn.Requests, r => r.StartsWith("images/postgres-15.tar|"));

        // Model tars are found by Ollama name in models/manifest.json and verified the same way.
        Assert.Equal(model.LongLength, (await service.TryFindModelArtifactAsync("NOMIC-embed-text"))!.SizeBytes);
        var tar = await service.DownloadModelTarAsync("nomic-embed-text", Path.Combine(DataRoot, "cache", "cdn-models"));
        Assert.Equal(model, File.ReadAllBytes(tar));
        Assert.Null(await service.TryFindModelArtifactAsync("not-listed"));
    }

    [Fact]
    public async Task Resumes_a_partial_file_left_by_an_earlier_run_and_by_a_dropped_connection()
    {
        using var cdn = new LocalCdn(CdnRoot);
        var rootfs = RandomBytes(300_000);
        var milvus = RandomBytes(400_000);
        WriteManifest("v1.0.0/manifest.json", new
        {
            components = new[]
            {
                Publish("rootfs", "rootfs/rootfs.tar", rootfs),
                Publish("milvus", "images/milvus.tar", milvus),
            }
        });
        // rootfs: an earlier run left the first 100 000 bytes in staging.
        var partial = Path.Combine(DataRoot, "cache", "cdn-staging", "rootfs", "rootfs.tar.partial");
        Directory.CreateDirectory(Path.GetDirectoryName(partial)!);
        // Leaves a staging file named after the component id and file, holding the first 100 000
        // bytes, as an interrupted run would.
        File.WriteAllBytes(partial, rootfs[..100_000]);
        // milvus: the first answer breaks off after 150 000 bytes.
        cdn.CutOnce["images/milvus.tar"] = 150_000;

        var result = await Build(cdn).EnsureRuntimeAssetsAsync(AppBase);

        Assert.True(result.Success, result.ErrorMessage);
        // Targets follow the component id rather than the CDN path: rootfs and milvus land under
        // resource folders with their own file names.
        Assert.Equal(rootfs, File.ReadAllBytes(Path.Combine(AppBase, "resources", "container-runtime", "custom-distro", "rootfs.tar")));
        Assert.Equal(milvus, File.ReadAllBytes(Path.Combine(AppBase, "resources", "milvus", "milvus-v2.3.3.tar")));
        // Exactly one rootfs request, a Range from byte 100000, so the partial was reused and
        // nothing was fetched twice.
        Assert.Equal(new[] { "rootfs/rootfs.tar|bytes=100000-" }, cdn.Requests.Where(r => r.StartsWith("rootfs/")));
        var milvusRequests = cdn.Requests.Where(r => r.StartsWith("images/milvus.tar")).ToList();
        Assert.Equal(2, milvusRequests.Count);
        Assert.Equal("images/milvus.tar|", milvusRequests[0]);
        // The second milvus request resumes; the pattern only requires a positive start offset.
        Assert.Matches(@"\|bytes=[1-9]\d*-$", milvusRequests[1]);
    }

    [Fact]
    public async Task Refuses_files_whose_sha256_does_not_match()
    {
        using var cdn = new LocalCdn(CdnRoot);
        var milvus = RandomBytes(100_000);
        var stagingMilvus = Path.Combine(DataRoot, "cache", "cdn-staging", "milvus");
        var target = Path.Combine(AppBase, "resources", "milvus", "milvus-v2.3.3.tar");

        // A required component with the wrong hash fails the run and leaves nothing behind.
        WriteManifest("v1.0.0/manifest.json", new
        {
            components = new[] { Publish("milvus", "images/milvus.tar", milvus, sha256: Sha(RandomBytes(8))) }
        });
        var failed = await Build(cdn).EnsureRuntimeAssetsAsync(AppBase);
        Assert.False(failed.Success);
        Assert.Contains("SHA256", failed.ErrorMessage);
        Assert.False(File.Exists(target));
        // The milvus staging folder exists but holds no files, so the rejected download was
        // removed.
        Assert.Empty(Directory.EnumerateFiles(stagingMilvus));

        // A corrupt partial is resumed, refused and dropped; the next run downloads the whole file.
        WriteManifest("v2.0.0/manifest.json", new { components = new[] { Publish("milvus", "images/milvus.tar", milvus) } });
        // 30 000 random bytes as a partial: resuming appends the real tail and the combined hash
        // fails.
        File.WriteAllBytes(Path.Combine(stagingMilvus, "milvus.tar.partial"), RandomBytes(30_000));
        var service = Build(cdn, "2.0.0");
        // The first run fails on the corrupt resume and drops the partial; the second run on the
        // same service downloads from zero and succeeds.
        Assert.False((await service.EnsureRuntimeAssetsAsync(AppBase)).Success);
        Assert.True((await service.EnsureRuntimeAssetsAsync(AppBase)).Success);
        Assert.Equal(milvus, File.ReadAllBytes(target));

        // An optional (soft-fail) component with the wrong hash is skipped; the run still succeeds.
        var ollama = RandomBytes(10_000);
        WriteManifest("v3.0.0/manifest.json", new
        {
            components = new[]
            {
                Publish("document-vision", "dv/document-vision.zip", RandomBytes(1_000), sha256: Sha(RandomBytes(8))),
                Publish("image.ollama", "images/ollama.tar", ollama),
            }
        });
        var soft = await Build(cdn, "3.0.0").EnsureRuntimeAssetsAsync(AppBase);
        Assert.True(soft.Success, soft.ErrorMessage);
        // document-vision is absent from the acquired ids while image.ollama is present, so only
        // the bad optional component was dropped.
        Assert.Equal(new[] { "image.ollama" }, soft.AcquiredComponentIds);
        Assert.False(Directory.Exists(Path.Combine(AppBase, "resources", "document-vision")));
    }
}
