using WslContainerd.Logging.Abstractions;
using WslContainerd.Ollama;

namespace Sydario.Tests.ModelManagement;

/// <summary>
/// IOllamaService built as 006 composes it. The model-management jobs use only its HTTP side (the
/// stand-in on 127.0.0.1:11434), so the container runtime that only Start/Stop use is left out.
/// </summary>
internal static class OllamaForTests
{
    /// <summary>The stand-in's models folder (OLLAMA_MODELS, else &lt;repo&gt;/.state/ollama/models), in Ollama's layout.</summary>
    public static string ModelsDir { get; } = ResolveModelsDir();

    public static IOllamaService Create(IWslContainerdLogger logger) => new OllamaService(
        logger,
        new OllamaContainerManager(logger, null!, new OllamaServiceOptions
        {
            ImageName = "sydario/ollama:0.32.15",
            ContainerName = "sydario-ollama-v1"
        }),
        new OllamaModelManager(logger),
        new OllamaInferenceManager(logger),
        new OllamaGpuManager(logger),
        new OllamaNetworkManager(logger, null!));

    private static string ResolveModelsDir()
    {
        var env = Environment.GetEnvironmentVariable("OLLAMA_MODELS");
        if (!string.IsNullOrWhiteSpace(env))
            return Path.GetFullPath(env);
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Sydario.slnx")))
            dir = dir.Parent;
        return Path.Combine(dir!.FullName, ".state", "ollama", "models");
    }
}
