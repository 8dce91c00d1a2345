/*
 * Follow-up user message queued for a running intent: ID, text, UTC arrival time, referenced
 * message IDs.
 */
namespace Sydario.IntelligentRouting.Orchestration;

public sealed class MailboxItem
{
    public Guid MessageId { get; set; }

    public string Content { get; set; } = string.Empty;

    public DateTime UtcAt { get; set; } = DateTime.UtcNow;

    public IReadOnlyList<Guid> ReferencedMessageIds { get; set; } = Array.Empty<Guid>();
}
