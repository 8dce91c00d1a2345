/*
 * Advisor that gives no advice: AdviseAsync completes immediately with null, ignoring the request
 * and the cancellation token.
 */
namespace Sydario.Knowledge;

/// <summary>默认占位：不出意见时返回 null，由主程序按纯业务规则选默认。</summary>
public sealed class NoOpKnowledgeConflictAdvisor : IKnowledgeConflictAdvisor
{
    public Task<KnowledgeConflictAdvice?> AdviseAsync(KnowledgeConflictAdviceRequest request,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<KnowledgeConflictAdvice?>(null);
}
