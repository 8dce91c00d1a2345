namespace Sydario.Memory.Models;

// MemoryItem.2.cs and MemoryQuery.2.cs stay out of the build (older copies of MemoryItem and
// MemoryQuery); the enums they held are kept here.

/// <summary>
/// 记忆类型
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
/// 记忆重要性
/// </summary>
public enum MemoryImportance
{
    Low = 1,
    Medium = 2,
    High = 3,
    Critical = 4
}

/// <summary>
/// 记忆排序字段（Relevance 为 MemoryQuery 的默认值）
/// </summary>
public enum MemorySortField
{
    CreatedAt,
    LastAccessedAt,
    AccessCount,
    Importance,
    Type,
    Relevance
}

/// <summary>
/// 排序方向
/// </summary>
public enum SortDirection
{
    Ascending,
    Descending
}
