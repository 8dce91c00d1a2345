/*
 * Declares a port that turns a conflict-advice request into advice asynchronously.
 */
using Sydario.Knowledge.Models;

namespace Sydario.Knowledge;

public interface IKnowledgeConflictAdvisor
{
    Task<KnowledgeConflictAdvice> AdviseAsync(KnowledgeConflictAdviceRequest request, CancellationToken cancellationToken = default);
}
