// Stand-in for the parameter and result types of the Milvus.Client package (not served here):
// only the members WslContainerd.Milvus (011) sets or reads.
namespace Milvus.Client;

public sealed class SearchParameters
{
    public IList<string> OutputFields { get; } = new List<string>();

    /// <summary>Index tuning values (nprobe ...); the stand-in searches exhaustively and ignores them.</summary>
    public IDictionary<string, string> ExtraParameters { get; } = new Dictionary<string, string>();

    /// <summary>Boolean filter expression, for example <c>user_id == "u1"</c>.</summary>
    public string? Expression { get; set; }
}

public sealed class QueryParameters
{
    public IList<string> OutputFields { get; } = new List<string>();

    public int? Limit { get; set; }
}

/// <summary>Hits of all query vectors one after another, nearest first within each query.</summary>
public sealed class SearchResults
{
    internal SearchResults(MilvusIds ids, IReadOnlyList<float> scores, IReadOnlyList<FieldData> fieldsData)
        => (Ids, Scores, FieldsData) = (ids, scores, fieldsData);

    public MilvusIds Ids { get; }

    /// <summary>Distance for L2, similarity for Cosine, one per hit.</summary>
    public IReadOnlyList<float> Scores { get; }

    /// <summary>One column per requested output field, one value per hit.</summary>
    public IReadOnlyList<FieldData> FieldsData { get; }
}

/// <summary>Primary keys of the hits: LongIds for an Int64 key, StringIds for a VarChar key.</summary>
public sealed class MilvusIds
{
    public IReadOnlyList<long>? LongIds { get; init; }

    public IReadOnlyList<string>? StringIds { get; init; }
}

public sealed record MilvusHealthState(bool IsHealthy, string Message);

public sealed record MilvusCollectionInfo(string Name);
