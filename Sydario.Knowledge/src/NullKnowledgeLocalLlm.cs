/*
 * Local model with no backend: IsAvailableAsync always yields false and CompleteAsync always
 * yields null, ignoring the prompt, limits and cancellation.
 */
namespace Sydario.Knowledge;

/// <summary>无推理后端时的占位实现。</summary>
public sealed class NullKnowledgeLocalLlm : IKnowledgeLocalLlm
{
    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(false);

    public Task<string?> CompleteAsync(string prompt, int maxTokens = 256, TimeSpan? timeout = null,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<string?>(null);
}
