/*
 * Init-only view of one file attachment before the message is stored; its string members default
 * to empty rather than null.
 */
namespace Sydario.App.Models;

/// <summary>轻量附件视图（消息落库前）。</summary>
public sealed class ReferencedFileAttachmentDto
{
    public Guid Id { get; init; }
    public string FilePath { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    /// <summary>含点，小写，如 .txt、.cs</summary>
    public string Extension { get; init; } = string.Empty;
}
