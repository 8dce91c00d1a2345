/*
 * Image reference and container name for the Ollama container, with defaults.
 */
namespace WslContainerd.Ollama;

/// <summary>
/// Ollama 容器选项（镜像与容器名）。
/// </summary>
public sealed class OllamaServiceOptions
{
    public string ImageName { get; set; } = "ollama/ollama:latest";

    public string ContainerName { get; set; } = "ollama";
}
