namespace Sydario.App.Utils;

/// <summary>The message references an assistant bubble shows.</summary>
internal static class AssistantMessageReferenceResolver
{
    /// <summary>A reply refers to the user message that triggered it.</summary>
    public static IReadOnlyList<MessageReferenceItem> ForTriggeringUserMessage(Guid userMessageId, string userMessage)
    {
        if (userMessageId == Guid.Empty)
            return Array.Empty<MessageReferenceItem>();
        return new[]
        {
            new MessageReferenceItem
            {
                MessageId = userMessageId,
                Content = userMessage ?? string.Empty,
                IsUser = true,
                SourceKind = MessageReferenceSourceKind.TriggeringUserMessage
            }
        };
    }

    /// <summary>
    /// The references with an id, each id once (first kept); when none remain, <paramref name="fallback"/>
    /// (or none).
    /// </summary>
    public static IReadOnlyList<MessageReferenceItem> Resolve(
        IReadOnlyList<MessageReferenceItem>? references,
        IReadOnlyList<MessageReferenceItem>? fallback = null)
    {
        var seen = new HashSet<Guid>();
        var list = (references ?? Array.Empty<MessageReferenceItem>())
            .Where(r => r is not null && r.MessageId != Guid.Empty && seen.Add(r.MessageId))
            .ToList();
        if (list.Count > 0)
            return list;
        return fallback ?? Array.Empty<MessageReferenceItem>();
    }
}
