/*
 * Declares the contract for bringing a custom model under management, either by importing a GGUF
 * file set or by registering a model already in a local Ollama install. Naming helpers sit beside
 * both paths, which share one request type.
 */
using Sydario.ModelManagement.Services;

namespace Sydario.ModelManagement.Services;

public interface ICustomModelImportService
{
    /// <summary>
    /// Inspeciona arquivos .gguf para extrair informações da arquitetura e sharding.
    /// </summary>
    Task<GgufShardSet> InspectGgufAsync(string selectedPath, CancellationToken cancellationToken = default);

    string SuggestDisplayName(string ggufPathOrOllamaName);

    string SuggestOllamaName(string displayOrFileName);

    Task<string> EnsureUniqueOllamaNameAsync(string desired, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<string>> ListUnregisteredOllamaModelsAsync(
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Progress is nullable, so callers may omit progress reporting.
    /// </summary>
    Task ImportFromGgufAsync(
        CustomModelImportRequest request,
        IProgress<CustomModelImportProgress>? progress,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same request and progress types as the GGUF import.
    /// </summary>
    Task RegisterLocalOllamaAsync(
        CustomModelImportRequest request,
        IProgress<CustomModelImportProgress>? progress,
        CancellationToken cancellationToken = default);
}
