namespace Sydario.IntelligentRouting;

/// <summary>
/// 输入 / 执行 / 数据操作的优先级
/// </summary>
public enum Priority
{
    Normal
}
