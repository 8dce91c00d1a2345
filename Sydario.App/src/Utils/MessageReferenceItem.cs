namespace Sydario.App.Utils;

/// <summary>An earlier chat message that a message refers to: its id, its text and who wrote it.</summary>
internal sealed class MessageReferenceItem
{
    public Guid MessageId { get; init; }
    public string Content { get; init; } = string.Empty;
    public bool IsUser { get; init; }
    public MessageReferenceSourceKind SourceKind { get; init; }
}
