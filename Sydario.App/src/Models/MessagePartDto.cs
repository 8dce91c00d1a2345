/*
 * Immutable send-side model for one part of an outgoing message; its init-only properties carry
 * text, audio with duration and transcript, a file with its MIME type, or a knowledge-base
 * document reference.
 */
namespace Sydario.App.Utils;

/// <summary>会话 / 后台发送管线使用的<b>发送模型</b>（Part + MIME）。</summary>
public sealed class MessagePartDto
{
    /// <summary>
    /// Each new instance gets a fresh id unless an object initializer sets one.
    /// </summary>
    public Guid PartId { get; init; } = Guid.NewGuid();
    public MessagePartKind Kind { get; init; }
    /// <summary>发送顺序。</summary>
    public int Order { get; init; }
    public string? Text { get; init; }
    public string? AudioPath { get; init; }
    public int? DurationMs { get; init; }
    public string? Transcript { get; init; }
    public string? TranscriptStatus { get; init; }
    public string? FilePath { get; init; }
    public string? Mime { get; init; }
    /// <summary>[K] 引用的知识库文档 ID。</summary>
    public Guid? KbDocId { get; init; }
    /// <summary>[K] 引用文档的显示文件名。</summary>
    public string? KbFilename { get; init; }
}
