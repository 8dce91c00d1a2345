/*
 * Defines the contract for producing an attached document's digest for a user query and a prompt
 * profile; the result may be null.
 */
using Sydario.Knowledge.Attached;

namespace Sydario.Knowledge.Tools;

public interface IReferencedDocumentDigester
{
    Task<ReferencedDocumentDigest?> DigestAsync(
        SessionAttachedDocument document,
        string userQuery,
        string promptProfile,
        IReferencedDocumentPromptProfiles prompts,
        CancellationToken cancellationToken = default);
}
