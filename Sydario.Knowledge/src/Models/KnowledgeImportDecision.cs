/*
 * Lists the choices for an import: proceed, cancel, overwrite, or keep both copies.
 */
namespace Sydario.Knowledge.Models;

public enum KnowledgeImportDecision
{
    Proceed,
    Cancel,
    Overwrite,
    KeepBoth
}
