/*
 * Outcome of a rename, with a message for display.
 */
namespace Sydario.Knowledge.Models;

public sealed class KnowledgeRenameResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
}
