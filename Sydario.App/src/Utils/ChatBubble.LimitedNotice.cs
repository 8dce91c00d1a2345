
/*
 * Holds the display data for one chat bubble. Most members are init-only and fixed when the bubble
 * is created, while Content and Parts have setters so they can be replaced later. The collections
 * default to empty arrays rather than null, and AllowActions defaults to true.
 */
namespace Sydario.App.Utils;

/// <summary>展示用元数据（按需扩展，勿替代完整 MessageDto）。</summary>
internal sealed class ChatBubbleMeta
{
    public string Content { get; set; } = string.Empty;
    public DateTime LocalTime { get; init; }
    public bool IsUser { get; init; }
    public bool AllowActions { get; init; } = true;
    public IReadOnlyList<MessageReferenceItem> References { get; init; } = Array.Empty<MessageReferenceItem>();
    public IReadOnlyList<ChatAttachmentItem> Attachments { get; init; } = Array.Empty<ChatAttachmentItem>();
    public Guid? MessageId { get; init; }
    public Guid? TurnId { get; init; }
    public IReadOnlyList<MessagePartDto> Parts { get; set; } = Array.Empty<MessagePartDto>();
    public IReadOnlyList<(Guid Id, string Title)> KnowledgeCitations { get; init; } = Array.Empty<(Guid, string)>();
    public string? RoutingOutputJson { get; init; }
    public string? UserInputForTurn { get; init; }
    public bool IsRefreshRevision { get; init; }
    public bool IsSuperseded { get; init; }
}
