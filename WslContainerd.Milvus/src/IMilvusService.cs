using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WslContainerd.Milvus.Models;
using WslContainerd.Services.Abstractions;

namespace WslContainerd.Milvus;
/// <summary>
/// Milvus向量数据库服务模块接口
/// </summary>
public interface IMilvusService : IServiceModule
{
    /// <summary>
    /// 启动Milvus及其依赖项（Etcd和MinIO）
    /// </summary>
    /// <param name="logCallback">日志回调函数</param>
    /// <returns>是否启动成功</returns>
    Task<bool> StartMilvusWithDependenciesAsync(Action<string>? logCallback = null);
    
    /// <summary>
    /// 停止Milvus及其依赖项
    /// </summary>
    /// <returns>是否停止成功</returns>
    Task<bool> StopMilvusWithDependenciesAsync();
    
    /// <summary>
    /// 检查Milvus是否健康可用
    /// </summary>
    /// <returns>是否健康可用</returns>
    Task<bool> CheckVectorDatabaseHealthAsync();

    /// <summary>
    /// 自检
    /// </summary>
    Task<bool> SelfCheckAsync(Action<string>? logCallback = null);
    
    /// <summary>
    /// 获取集群状态信息
    /// </summary>
    /// <returns>集群状态JSON字符串</returns>
    Task<string> GetClusterStatusAsync();
    
    /// <summary>
    /// 列出所有集合
    /// </summary>
    /// <returns>集合名称列表</returns>
    Task<string[]> ListCollectionsAsync();
    
    /// <summary>
    /// 创建集合
    /// </summary>
    /// <param name="collectionName">集合名称</param>
    /// <param name="dimension">向量维度</param>
    /// <param name="logCallback">日志回调函数</param>
    /// <returns>是否创建成功</returns>
    Task<bool> CreateCollectionAsync(string collectionName, int dimension, Action<string>? logCallback = null);
    
    /// <summary>
    /// 删除集合
    /// </summary>
    /// <param name="collectionName">集合名称</param>
    /// <returns>是否删除成功</returns>
    Task<bool> DropCollectionAsync(string collectionName);
    
    /// <summary>
    /// 获取集合统计信息
    /// </summary>
    /// <returns>统计信息JSON字符串</returns>
    Task<string> GetStatisticsAsync();
    
    /// <summary>
    /// 插入向量数据
    /// </summary>
    /// <param name="collectionName">集合名称</param>
    /// <param name="vectors">向量数据</param>
    /// <param name="metadata">元数据</param>
    /// <returns>是否插入成功</returns>
    Task<bool> InsertVectorsAsync(string collectionName, float[][] vectors, Dictionary<string, object>[]? metadata = null);
    
    /// <summary>
    /// 搜索相似向量
    /// </summary>
    /// <param name="collectionName">集合名称</param>
    /// <param name="queryVector">查询向量</param>
    /// <param name="topK">返回最相似的K个结果</param>
    /// <param name="filter">过滤条件</param>
    /// <returns>搜索结果</returns>
    Task<VectorSearchResult[]> SearchVectorsAsync(string collectionName, float[] queryVector, int topK = 10, string? filter = null);
    
    /// <summary>
    /// 获取集合信息
    /// </summary>
    /// <param name="collectionName">集合名称</param>
    /// <returns>集合信息</returns>
    Task<CollectionInfo?> GetCollectionInfoAsync(string collectionName);
    
    /// <summary>
    /// 创建索引
    /// </summary>
    /// <param name="collectionName">集合名称</param>
    /// <param name="fieldName">字段名称</param>
    /// <param name="indexType">索引类型</param>
    /// <returns>是否创建成功</returns>
    Task<bool> CreateIndexAsync(string collectionName, string fieldName, string indexType = "IVF_FLAT");
    
    /// <summary>
    /// 加载集合到内存
    /// </summary>
    /// <param name="collectionName">集合名称</param>
    /// <returns>是否加载成功</returns>
    Task<bool> LoadCollectionAsync(string collectionName);
    
    /// <summary>
    /// 释放集合
    /// </summary>
    /// <param name="collectionName">集合名称</param>
    /// <returns>是否释放成功</returns>
    Task<bool> ReleaseCollectionAsync(string collectionName);

    /// <summary>
    /// 清理旧数据
    /// </summary>
    Task<bool> CleanupOldDataAsync(Action<string>? logCallback = null);

    /// <summary>
    /// 按 memory_id 删除向量数据
    /// </summary>
    Task<bool> DeleteByMemoryIdsAsync(IEnumerable<string> memoryIds, Action<string>? logCallback = null);

    /// <summary>
    /// 按 memory_id 删除指定集合内向量数据
    /// </summary>
    Task<bool> DeleteInCollectionByMemoryIdAsync(string collectionName, string memoryId);

    /// <summary>
    /// 预扫描并清理旧 hex 格式 memory_id
    /// </summary>
    Task<bool> PrescanAndPurgeHexAsync(string collectionName = "memory_vectors", int sampleTopK = 5, Action<string>? logCallback = null);

    /// <summary>
    /// 确保 UUID 样本数据就绪
    /// </summary>
    Task<bool> EnsureUuidSampleReadyAsync(
        string collectionName = "memory_vectors",
        int sampleTopK = 10,
        Action<string>? logCallback = null);

    /// <summary>
    /// 确保知识块向量集合存在
    /// </summary>
    Task<bool> EnsureKnowledgeCollectionAsync(string collectionName, int dimension, Action<string>? logCallback = null);

    /// <summary>
    /// Writes a batch of knowledge-chunk rows into the named collection. The rows arrive as a
    /// read-only list, so an implementation cannot add to or remove from the caller's batch. Unlike
    /// the other collection methods, this one has no dimension parameter, so
    /// EnsureKnowledgeCollectionAsync is the place where the collection's vector dimension is set.
    /// The optional callback receives progress text, and the boolean result reports success.
    /// </summary>
    Task<bool> UpsertKnowledgeChunksAsync(string collectionName, IReadOnlyList<KnowledgeChunkVectorRow> rows, Action<string>? logCallback = null);

    /// <summary>
    /// Searches knowledge chunks for the vectors closest to queryVector. userId is a required,
    /// non-nullable argument, which ties every query to one tenant; there is no overload that
    /// searches across users. topK has no default here, unlike the 10 in SearchVectorsAsync, so
    /// each caller must choose the hit count. The result is a KnowledgeChunkSearchHit array, not
    /// the VectorSearchResult array used for general vectors.
    /// </summary>
    Task<KnowledgeChunkSearchHit[]> SearchKnowledgeChunksAsync(
        string collectionName,
        float[] queryVector,
        int topK,
        string userId,
        Action<string>? logCallback = null);

    /// <summary>
    /// Removes the chunks that belong to one document, identified by documentId, within the named
    /// collection. Unlike the search method, it takes no userId, so the document id alone selects
    /// what is deleted. The boolean result reports whether the delete succeeded.
    /// </summary>
    Task<bool> DeleteKnowledgeChunksByDocumentAsync(string collectionName, string documentId, Action<string>? logCallback = null);
}
