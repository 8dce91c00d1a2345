/*
 * Holds the string values for a knowledge document's states; Pending and Processing are the busy
 * states that MarkNotSearchableAsync refuses.
 */
namespace Sydario.Knowledge.Models;

public static class KnowledgeDocumentStatus
{
    public const string Pending = "pending";
    public const string Processing = "processing";
    public const string Ready = "ready";
    public const string Failed = "failed";
    public const string Replaced = "replaced";
    public const string Deleted = "deleted";
    public const string Tampered = "tampered";
}
