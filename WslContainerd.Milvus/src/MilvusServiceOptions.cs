namespace WslContainerd.Milvus;
/// <summary>
/// Milvus服务选项
/// </summary>
public sealed class MilvusServiceOptions
{
    /// <summary>
    /// Milvus镜像名称
    /// </summary>
    public string MilvusImageName { get; set; } = "milvusdb/milvus:v2.3.3";

    /// <summary>
    /// Milvus容器名称
    /// </summary>
    public string MilvusContainerName { get; set; } = "milvus-standalone";

    /// <summary>
    /// Etcd容器名称
    /// </summary>
    public string EtcdContainerName { get; set; } = "milvus-etcd";

    /// <summary>
    /// MinIO容器名称
    /// </summary>
    public string MinioContainerName { get; set; } = "milvus-minio";
}
