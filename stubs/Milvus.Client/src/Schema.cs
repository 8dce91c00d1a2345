// Stand-in for the schema types of the Milvus.Client package (not served here): only what
// WslContainerd.Milvus (011) calls, written from those calls.
namespace Milvus.Client;

/// <summary>
/// Only three of Milvus's data types exist here; Bool, Float, Json and others are missing.
/// </summary>
public enum MilvusDataType { Int64, VarChar, FloatVector }

public enum ConsistencyLevel { Strong, Session }

public enum IndexType { IvfFlat }

/// <summary>How search distances are computed: L2 (smaller is nearer), Cosine (larger is nearer).</summary>
public enum SimilarityMetricType { L2, Cosine }

public sealed class FieldSchema
{
    public string Name { get; private init; } = string.Empty;
    public MilvusDataType DataType { get; private init; }
    public bool IsPrimaryKey { get; private init; }
    public bool AutoId { get; private init; }
    public long MaxLength { get; private init; }
    public long Dimension { get; private init; }

    /// <summary>
    /// isPartitionKey and description are dropped in this stub; the package's FieldSchema keeps
    /// both.
    /// </summary>
    public static FieldSchema Create(string name, MilvusDataType dataType, bool isPrimaryKey = false,
        bool autoId = false, bool isPartitionKey = false, string? description = null)
        => new() { Name = name, DataType = dataType, IsPrimaryKey = isPrimaryKey, AutoId = autoId };

    public static FieldSchema CreateVarchar(string name, long maxLength, bool isPrimaryKey = false,
        bool autoId = false, bool isPartitionKey = false, string? description = null)
        => new() { Name = name, DataType = MilvusDataType.VarChar, MaxLength = maxLength, IsPrimaryKey = isPrimaryKey, AutoId = autoId };

    public static FieldSchema CreateFloatVector(string name, long dimension, string? description = null)
        => new() { Name = name, DataType = MilvusDataType.FloatVector, Dimension = dimension };
}

public sealed class CollectionSchema
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool EnableDynamicFields { get; set; }
    public IList<FieldSchema> Fields { get; } = new List<FieldSchema>();
}
