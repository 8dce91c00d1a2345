/*
 * Declares an optional local language-model port with an availability check and prompt completion.
 */
namespace Sydario.Knowledge;

/// <summary>可选的本地 LLM 端口（小模型或 Ollama）。</summary>
public interface IKnowledgeLocalLlm
{
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// maxTokens defaults to 256, and the result is nullable.
    /// </summary>
    Task<string?> CompleteAsync(string prompt, int maxTokens = 256, TimeSpan? timeout = null, CancellationToken cancellationToken = default);
}
