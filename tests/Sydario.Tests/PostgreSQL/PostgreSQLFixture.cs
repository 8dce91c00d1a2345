using Sydario.PostgreSQL;
using Sydario.Tests.WslContainerdNet;
using WslContainerd.Logging.Abstractions;
using WslContainerd.PostgreSQL;
using Xunit;

namespace Sydario.Tests.PostgreSQL;

/// <summary>
/// SydarioPostgreSQLService built as 006's AddSydarioServices registers it (same options), over the
/// runtime AddWslContainerdNet gives on the wsl stand-in, with the image loaded as the app loads it.
/// Behind the stand-in's container the real PostgreSQL on 127.0.0.1:5432 answers.
/// </summary>
public sealed class PostgreSQLFixture : IAsyncLifetime
{
    public const string Database = "sydario";

    private Task<bool>? _started;

    public WslRuntimeFixture Wsl { get; } = new();
    public List<string> Log => Wsl.Log;

    public PostgreSQLServiceOptions Options { get; } = new()
    {
        ImageName = "sydario/postgres:15",
        ContainerName = "sydario-postgresql-v1",
        DefaultUser = "sydario",
        DefaultPassword = "change-me",
        DefaultDatabase = "sydario",
        ApplicationDatabase = "sydario"
    };

    public IPostgreSQLService Service { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Assert.True(await Wsl.Runtime.EnsureEnvironmentAsync(Log.Add), string.Join("\n", Log));
        Assert.True(await Wsl.Runtime.LoadImageAsync(Wsl.ImageTar, Options.ImageName, Log.Add), string.Join("\n", Log));
        Service = CreateService(Options);
    }

    public IPostgreSQLService CreateService(PostgreSQLServiceOptions options)
        => new SydarioPostgreSQLService(new TestLogger(Log), Wsl.Runtime, options);

    /// <summary>Starts once for the tests that only need the schema.</summary>
    public async Task StartedAsync()
    {
        _started ??= Service.StartAsync(Log.Add);
        Assert.True(await _started, string.Join("\n", Log));
    }

    public async Task DisposeAsync()
    {
        await Wsl.Runtime.RemoveContainerAsync(Options.ContainerName);
        Wsl.Dispose();
    }

    public static string NewUser() => "pgtest-" + Guid.NewGuid().ToString("N")[..10];
}
