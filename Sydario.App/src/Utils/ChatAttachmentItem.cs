namespace Sydario.App.Utils;

/// <summary>A file shown with a chat bubble (the sealed copy or the original path).</summary>
internal sealed class ChatAttachmentItem
{
    public Guid Id { get; init; }
    public string FilePath { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    /// <summary>With the dot, e.g. ".pdf".</summary>
    public string Extension { get; init; } = string.Empty;
}
