namespace WslContainerd.Milvus.Models;

/// <summary>
/// 集合信息
/// </summary>
public class CollectionInfo
{
    public string Name { get; set; } = string.Empty;
    public int Dimension { get; set; }
    public long VectorCount { get; set; }
    public string IndexType { get; set; } = string.Empty;
    public bool IsLoaded { get; set; }
    /// <summary>
    /// Stays DateTime.MinValue unless a caller sets it.
    /// </summary>
    public DateTime CreatedAt { get; set; }
}
