using System.Diagnostics;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Net.Abstractions;
using WslContainerd.Ollama;
using Xunit;

namespace Sydario.Tests.Ollama;

/// <summary>
/// The Ollama library built as 006's AddSydarioServices registers it (same options, one manager of
/// each kind composed by OllamaService), against the stand-in stubs/ollama on 127.0.0.1:11434.
/// </summary>
internal sealed class OllamaTestHost
{
    private static readonly string RepoRoot = FindRepoRoot();

    /// <summary>The stand-in's models folder (OLLAMA_MODELS, else &lt;repo&gt;/.state/ollama/models), in Ollama's layout.</summary>
    public static string ModelsDir { get; } = Environment.GetEnvironmentVariable("OLLAMA_MODELS") is { Length: > 0 } env
        ? Path.GetFullPath(env)
        : Path.Combine(RepoRoot, ".state", "ollama", "models");

    public List<string> Log { get; } = new();
    public OllamaServiceOptions Options { get; } = new() { ImageName = "sydario/ollama:0.32.15", ContainerName = "sydario-ollama-v1" };
    public IOllamaInferenceManager Inference { get; }
    public IOllamaService Service { get; }
    public OllamaModelResidentService Resident { get; }

    public OllamaTestHost(IWslContainerdRuntime? runtime = null)
    {
        var logger = new TestLogger(Log);
        Inference = new OllamaInferenceManager(logger);
        Resident = new OllamaModelResidentService(Inference, logger);
        Service = new OllamaService(
            logger,
            new OllamaContainerManager(logger, runtime!, Options),
            new OllamaModelManager(logger),
            Inference,
            new OllamaGpuManager(logger),
            new OllamaNetworkManager(logger, runtime!));
    }

    /// <summary>Starts the stand-in (idempotent) so the tests also run outside scripts/test.sh.</summary>
    public static void EnsureStub()
    {
        using var p = Process.Start(new ProcessStartInfo("bash", Path.Combine(RepoRoot, "stubs", "ollama", "start.sh"))
        {
            Environment = { ["OLLAMA_HOST"] = "127.0.0.1:11434" }
        })!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    public static string NewModel(string prefix = "sydtest") => $"{prefix}-{Guid.NewGuid():N}"[..20] + ":latest";

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Sydario.slnx"))) dir = dir.Parent;
        return dir!.FullName;
    }
}
