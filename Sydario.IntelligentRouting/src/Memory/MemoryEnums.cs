namespace Sydario.IntelligentRouting.Memory;

/// <summary>
/// 记忆类型（取值与 Sydario.Memory.Models.MemoryType 一致，按名称与数值互转）
/// </summary>
public enum MemoryType
{
    ShortTerm = 1,
    LongTerm = 2,
    Episodic = 3,
    Semantic = 4,
    Procedural = 5
}

/// <summary>
/// 记忆重要性（取值与 Sydario.Memory.Models.MemoryImportance 一致）
/// </summary>
public enum MemoryImportance
{
    Low = 1,
    Medium = 2,
    High = 3,
    Critical = 4
}
