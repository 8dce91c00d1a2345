/*
 * Enumerates the forms a user's input can arrive in for one turn.
 */
namespace Sydario.IntelligentRouting.Core.Models;

/// <summary>
/// 用户输入类型
/// </summary>
public enum InputType
{
    Text,
    Command,
    Voice,
    VoiceNote,
    Audio,
    Mixed
}
