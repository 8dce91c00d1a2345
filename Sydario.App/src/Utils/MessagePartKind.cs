/*
 * Kinds of message part. Explicit values keep each kind's number fixed even if members are
 * reordered.
 */
namespace Sydario.App.Utils;

/// <summary>消息片段类型。</summary>
public enum MessagePartKind
{
    Text = 0,
    Audio = 1,
    Image = 2,
    File = 3,
    KbCite = 4,
}
