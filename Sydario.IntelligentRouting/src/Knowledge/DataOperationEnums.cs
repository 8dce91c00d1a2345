namespace Sydario.IntelligentRouting.Knowledge;

/// <summary>
/// 可选的数据库
/// </summary>
public enum DatabaseType
{
    PostgreSQL,
    Milvus,
    Hybrid
}

/// <summary>
/// 数据操作类型
/// </summary>
public enum OperationType
{
    CRUD,
    Transaction,
    SimilaritySearch,
    VectorOperation,
    Analytics,
    FullTextSearch,
    Aggregation,
    BatchOperation
}

/// <summary>
/// 操作复杂度
/// </summary>
public enum OperationComplexity
{
    Simple,
    Medium,
    Complex
}

/// <summary>
/// 操作对数据库能力的要求（可组合）
/// </summary>
[Flags]
public enum DatabaseRequirements
{
    Structured = 1,
    ACID = 2,
    Vector = 4,
    Analytics = 8,
    FullText = 16,
    Batch = 32
}

/// <summary>
/// 数据复杂度（按大小比较）
/// </summary>
public enum DataComplexity
{
    Low,
    High
}

/// <summary>
/// 查询复杂度（目前只有默认值）
/// </summary>
public enum QueryComplexity
{
    Simple
}

/// <summary>
/// 复合请求中各操作之间的关系
/// </summary>
public enum OperationRelationship
{
    Sequential,
    Parallel,
    Dependent
}

/// <summary>
/// 性能偏好
/// </summary>
public enum PerformancePreference
{
    Balanced
}

/// <summary>
/// 一致性要求
/// </summary>
public enum ConsistencyRequirement
{
    Eventual
}
