/*
 * Builds one Milvus service that every test class in the "Milvus" collection shares.
 * InitializeAsync writes a small image tarball into the WSL fixture's folder: a config and a
 * manifest with no layers. It then readies the runtime environment, loads the tarball under the
 * configured image name, and only after that constructs the service over the same runtime. Each
 * step appends to one shared log, which failing assertions print. Teardown removes the Milvus
 * container first and then disposes the WSL fixture that owns the runtime.
 */
using System.Formats.Tar;
using System.Text;
using Sydario.Tests.WslContainerdNet;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Milvus;
using Xunit;

namespace Sydario.Tests.Milvus;

/// <summary>
/// MilvusService built as 006's AddSydarioServices registers it (same options), over the runtime
/// AddWslContainerdNet gives on the wsl stand-in, with the Milvus image loaded as LocalImageManager
/// loads it. Behind the client stands the in-process stand-in stubs/Milvus.Client.
/// </summary>
public sealed class MilvusFixture : IAsyncLifetime
{
    /// <summary>
    /// The WSL fixture owns the runtime, the working folder and the log list. Log only exposes that
    /// list, so the fixture, the service and the tests all write to one place.
    /// </summary>
    public WslRuntimeFixture Wsl { get; } = new();
    public List<string> Log => Wsl.Log;

    /// <summary>
    /// The tarball is loaded under MilvusImageName, and DisposeAsync removes MilvusContainerName.
    /// Tests also build a second service from these same options, so changing a name changes what
    /// all of them act on.
    /// </summary>
    public MilvusServiceOptions Options { get; } = new()
    {
        MilvusImageName = "sydario/milvus:v2.3.3",
        MilvusContainerName = "sydario-milvus-v1",
        EtcdContainerName = "sydario-etcd",
        MinioContainerName = "sydario-minio"
    };

    /// <summary>
    /// Assigned only at the end of InitializeAsync, so it is null until xUnit has finished
    /// initializing the fixture.
    /// </summary>
    public IMilvusService Service { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var tar = Path.Combine(Wsl.Dir, "milvus-v2.3.3.tar");
        // Disposing the writer at the end of this block finishes and closes the archive file
        // before LoadImageAsync reads it.
        using (var writer = new TarWriter(File.Create(tar)))
        {
            // The manifest points at config.json, has no layers and carries its own repo tag.
            // LoadImageAsync is given the target image name separately.
            foreach (var (name, text) in new[]
            {
                ("config.json", """{"architecture":"amd64","os":"linux","config":{"Cmd":["milvus","run","standalone"]}}"""),
                ("manifest.json", """[{"Config":"config.json","RepoTags":["milvusdb/milvus:v2.3.3"],"Layers":[]}]""")
            })
                writer.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text)) });
        }
        // The environment must be ready before the image is loaded. The assertion message is the
        // whole log, so a failure shows the runtime's own output.
        Assert.True(await Wsl.Runtime.EnsureEnvironmentAsync(Log.Add), string.Join("\n", Log));
        Assert.True(await Wsl.Runtime.LoadImageAsync(tar, Options.MilvusImageName, Log.Add), string.Join("\n", Log));
        Service = new MilvusService(new TestLogger(Log), Wsl.Runtime, Options);
    }

    public async Task DisposeAsync()
    {
        // The container the tests started is removed while the runtime is still usable, which is
        // before Wsl.Dispose.
        await Wsl.Runtime.RemoveContainerAsync(Options.MilvusContainerName);
        Wsl.Dispose();
    }

}

/// <summary>
/// xUnit creates one MilvusFixture for every class marked [Collection("Milvus")] and runs those
/// classes one after another, so they share one service and one container.
/// </summary>
[CollectionDefinition("Milvus")]
public sealed class MilvusCollection : ICollectionFixture<MilvusFixture>;
