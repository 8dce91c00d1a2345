namespace Sydario.IntelligentRouting.Models;

/// <summary>
/// 用户偏好的响应风格
/// </summary>
public enum ResponseStyle
{
    Balanced
}
