namespace Sydario.IntelligentRouting.Knowledge;

/// <summary>
/// 数据操作请求
/// </summary>
public class DataOperationRequest
{
    /// <summary>
    /// 操作类型
    /// </summary>
    public OperationType OperationType { get; set; }

    /// <summary>
    /// 数据特征
    /// </summary>
    public DataCharacteristics DataCharacteristics { get; set; } = new();

    /// <summary>
    /// 用户偏好
    /// </summary>
    public UserPreferences UserPreferences { get; set; } = new();

    /// <summary>
    /// 操作上下文（额外参数）
    /// </summary>
    public Dictionary<string, object> Context { get; set; } = new();

    /// <summary>
    /// 请求时间戳
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// 复杂数据操作请求（多操作协同）
/// </summary>
public class ComplexDataOperationRequest
{
    /// <summary>
    /// 操作列表
    /// </summary>
    public DataOperationRequest[] Operations { get; set; } = Array.Empty<DataOperationRequest>();

    /// <summary>
    /// 操作间关系
    /// </summary>
    public OperationRelationship Relationship { get; set; }

    /// <summary>
    /// 优先级
    /// </summary>
    public Priority Priority { get; set; } = Priority.Normal;
}

/// <summary>
/// 数据特征
/// </summary>
public class DataCharacteristics
{
    /// <summary>
    /// 是否为结构化数据
    /// </summary>
    public bool IsStructured { get; set; }

    /// <summary>
    /// 是否为向量数据
    /// </summary>
    public bool IsVectorData { get; set; }

    /// <summary>
    /// 数据大小（字节）
    /// </summary>
    public long DataSize { get; set; }

    /// <summary>
    /// 向量维度（如果有）
    /// </summary>
    public int VectorDimension { get; set; }

    /// <summary>
    /// 数据复杂度
    /// </summary>
    public DataComplexity Complexity { get; set; }

    /// <summary>
    /// 查询复杂度
    /// </summary>
    public QueryComplexity QueryComplexity { get; set; }
}

/// <summary>
/// 用户偏好
/// </summary>
public class UserPreferences
{
    /// <summary>
    /// 倾向的数据库类型
    /// </summary>
    public DatabaseType? PreferredDatabase { get; set; }

    /// <summary>
    /// 性能偏好（高吞吐/低延迟）
    /// </summary>
    public PerformancePreference PerformancePreference { get; set; } = PerformancePreference.Balanced;

    /// <summary>
    /// 一致性要求
    /// </summary>
    public ConsistencyRequirement ConsistencyRequirement { get; set; } = ConsistencyRequirement.Eventual;

    /// <summary>
    /// 是否允许混合使用多种数据库
    /// </summary>
    public bool AllowHybrid { get; set; } = true;
}

/// <summary>
/// 数据库选择策略
/// </summary>
public class DatabaseSelectionStrategy
{
    /// <summary>
    /// 策略名称
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// 描述
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// 默认数据库
    /// </summary>
    public DatabaseType DefaultDatabase { get; set; }

    /// <summary>
    /// 规则列表
    /// </summary>
    public List<SelectionRule> Rules { get; set; } = new();

    /// <summary>
    /// 是否启用智能选择
    /// </summary>
    public bool EnableIntelligentSelection { get; set; } = true;
}

/// <summary>
/// 选择规则
/// </summary>
public class SelectionRule
{
    /// <summary>
    /// 规则名称
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// 匹配条件
    /// </summary>
    public RuleCondition Condition { get; set; } = new();

    /// <summary>
    /// 应选择的数据库
    /// </summary>
    public DatabaseType SelectedDatabase { get; set; }

    /// <summary>
    /// 规则优先级
    /// </summary>
    public int Priority { get; set; }

    /// <summary>
    /// 是否启用
    /// </summary>
    public bool IsEnabled { get; set; } = true;
}

/// <summary>
/// 规则条件
/// </summary>
public class RuleCondition
{
    /// <summary>
    /// 操作类型匹配
    /// </summary>
    public OperationType[]? OperationTypes { get; set; }

    /// <summary>
    /// 数据特征匹配
    /// </summary>
    public DataCharacteristicsCondition? DataCharacteristics { get; set; }

    /// <summary>
    /// 数据大小范围匹配
    /// </summary>
    public SizeRange? DataSizeRange { get; set; }

    /// <summary>
    /// 向量维度范围匹配
    /// </summary>
    public DimensionRange? VectorDimensionRange { get; set; }
}

/// <summary>
/// 数据特征条件
/// </summary>
public class DataCharacteristicsCondition
{
    /// <summary>
    /// Null means no constraint; true or false requires that exact value.
    /// </summary>
    public bool? MustBeStructured { get; set; }
    public bool? MustBeVectorData { get; set; }
    public DataComplexity? MinComplexity { get; set; }
    public DataComplexity? MaxComplexity { get; set; }
}

/// <summary>
/// 大小范围
/// </summary>
public class SizeRange
{
    /// <summary>
    /// Min 0 with Max at long.MaxValue matches every non-negative size by default.
    /// </summary>
    public long Min { get; set; }
    public long Max { get; set; } = long.MaxValue;
}

/// <summary>
/// 维度范围
/// </summary>
public class DimensionRange
{
    /// <summary>
    /// The default range from 0 to int.MaxValue covers every non-negative dimension, including 0
    /// for non-vector data.
    /// </summary>
    public int Min { get; set; }
    public int Max { get; set; } = int.MaxValue;
}
