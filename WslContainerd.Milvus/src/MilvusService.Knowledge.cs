/*
 * Works with two Milvus collections. A startup check samples memory_id values from an existing
 * collection and may delete some of them, and a knowledge store holds document chunk vectors. Each
 * public method gets a client from CreateMilvusClientAsync and catches its own exceptions,
 * reporting failure as false or an empty array and sending progress to an optional log callback.
 * Knowledge chunks go through a fixed cycle: EnsureKnowledgeCollectionAsync creates the schema,
 * builds the IVF_FLAT/L2 index and loads the collection; UpsertKnowledgeChunksAsync inserts and
 * flushes rows; SearchKnowledgeChunksAsync runs an L2 search limited to one user_id;
 * DeleteKnowledgeChunksByDocumentAsync removes a document's rows. Search results are read by
 * reflection in ParseKnowledgeSearchHits, with ExtractKnowledgeFieldsDeep as a recursive fallback,
 * so parsing relies on property names rather than on a concrete result type.
 */
using System.Net.Sockets;
using Grpc.Net.Client;
using Grpc.Core;
using Milvus.Client;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Services.Abstractions;
using WslContainerd.Milvus.Models;
using System.Text.RegularExpressions;

namespace WslContainerd.Milvus;

/// <summary>
/// Milvus 向量数据库服务模块
/// 提供 Milvus 容器的创建、启动、停止和向量集合管理功能
/// </summary>
public partial class MilvusService : IMilvusService, IServiceModule
{
    /// <summary>
    /// 启动期 Milvus 就绪保障：若集合存在但样本缺少 UUID，执行标准清理并做可读性复检
    /// 返回 true 表示可视为“UUID样本已具备或集合为空（可继续）”
    /// 返回 false 表示未能产出可用 UUID 样本（交由更高层重建/重试）
    /// </summary>
    public async Task<bool> EnsureUuidSampleReadyAsync(string collectionName = "memory_vectors", int sampleTopK = 10, Action<string>? logCallback = null)
    {
        // Any exception in the steps below, including the search inside the local sampler, is
        // caught at the end and turned into false, so false covers both "not ready" and "could not
        // be checked".
        try
        {
            logCallback?.Invoke("🔒 启动期 Milvus 就绪保障：验证可采样 UUID 样本...");
            // A null client means no connection could be made; false hands the decision to rebuild
            // or retry to the caller.
            var client = await CreateMilvusClientAsync();
            if (client == null)
            {
                logCallback?.Invoke("❌ 无法创建Milvus客户端");
                return false;
            }

            // 1) 集合是否存在
            var collections = await client.ListCollectionsAsync();
            // A missing collection holds no rows, so there is nothing to sample or clean and the
            // check passes.
            if (!collections.Any(c => c.Name == collectionName))
            {
                logCallback?.Invoke($"✅ 集合 {collectionName} 不存在，视为就绪（无数据无干扰）");
                return true;
            }
            var coll = client.GetCollection(collectionName);
            // Load errors are ignored here; if the collection really cannot be searched, the
            // search in the sampler throws and the outer catch returns false.
            try { await coll.LoadAsync(); } catch { }

            // 2) 采样 memory_id（带标准清洗：UUID 优先）
            async Task<List<string>> SampleNormalizedMemoryIdsAsync(int topK)
            {
                // The query vector is all zeros and fixed at 768 dimensions; a collection whose
                // vector field has a different dimension makes the search throw, which the
                // outer catch turns into false.
                ReadOnlyMemory<float> qv = new float[768];
                // One query vector, so every returned column holds the rows of this single query.
                var vectors = new List<ReadOnlyMemory<float>> { qv };
                // memory_id is the value being sampled; vector is requested as well because the
                // INT64 branch below uses each row's vector to tell real hits from empty rows.
                var parameters = new SearchParameters();
                parameters.OutputFields.Add("memory_id");
                parameters.OutputFields.Add("vector");
                // 👇 关键：设置 param 等价于在命令里的 --param "{...}"
                parameters.ExtraParameters["nprobe"] = "256";
                parameters.ExtraParameters["search_k"] = "1000";

                // Cosine search for at most topK rows; FieldsData holds one column per output
                // field, each column with one value per returned row.
                var results = await coll.SearchAsync("vector", vectors, SimilarityMetricType.Cosine, topK, parameters);

                const int dim = 768;
                // A set, so values read more than once are kept once; the INT64 branch re-reads
                // every INT64 column each time it meets one.
                var ids = new HashSet<string>();
                foreach (var idsData in results.FieldsData)
                {
                    // 场景1：VARCHAR（mem0_xxxx 或普通字符串）
                    if (idsData is FieldData<string> sids)
                    {
                        foreach (var s in sids.Data)
                        {
                            if (!string.IsNullOrWhiteSpace(s)) ids.Add(s);
                        }
                        continue;
                    }

                    // 场景2：INT64 被混入（数值ID）— 用每行对应的768维 "no data" 判定是否为真实命中
                    if (idsData is FieldData<long> lids)
                    {
                        // All INT64 columns are scanned here, not only lids, and each id is paired
                        // with the vector at the same row index i.
                        var longFields = results.FieldsData.OfType<FieldData<long>>().ToList();
                        if (longFields.Count > 0)
                        {
                            for (int fieldIdx = 0; fieldIdx < longFields.Count; fieldIdx++)
                            {
                                var f = longFields[fieldIdx];
                                var vecs = results.FieldsData.OfType<FloatVectorFieldData>().FirstOrDefault()?.Data;
                                // If there are fewer vectors than ids, rows cannot be paired, so
                                // the column is skipped rather than read out of range.
                                if (vecs == null || vecs.Count < f.Data.Count) continue;
                                for (int i = 0; i < f.Data.Count; i++)
                                {
                                    // Each row is judged by its own vector.
                                    var vecArr = vecs[i];
                                    // A vector whose length is not 768 counts as empty and its id
                                    // is dropped; a 768-length vector counts as empty only if
                                    // every component is below 1e-20 in magnitude. Example: a
                                    // 768-length vector with one component of 0.02 is a real hit,
                                    // so its id is kept.
                                    var isAllZero = vecArr.Length == dim ? vecArr.Span.ToArray().All(x => Math.Abs(x) < 1e-20) : true;
                                    if (!isAllZero)
                                    {
                                        // 采集 INT64 样本，用于后续决定是否需要补删
                                        ids.Add(f.Data[i].ToString());
                                    }
                                }
                            }
                        }
                        else
                        {
                            foreach (var v in lids.Data) ids.Add(v.ToString());
                        }
                        continue;
                    }

                    // 场景3：其他类型回退为ToString
                    if (idsData is IEnumerable<object>)
                    {
                        // Any other column that enumerates as objects is stringified; nulls become
                        // empty strings, which the filter below discards.
                        foreach (var v in (IEnumerable<object>)idsData)
                        {
                            ids.Add(v?.ToString() ?? "");
                        }
                    }
                }

                // 仅保留真实 memory_id（>= 10 位数字），排除索引序号（0/1/2）等噪声
                var realIds = ids.Where(s => !string.IsNullOrEmpty(s) && System.Text.RegularExpressions.Regex.IsMatch(s, @"^\d{10,}$")).ToList();
                // Example: "1234567890" passes the rule of digits only and at least ten
                // characters, while "42", "mem0_ab" and "" are dropped. The list has no duplicates
                // because it comes from the set.
                return realIds;
            }

            // The sample is taken once; every classification below works only on these values.
            var sample = await SampleNormalizedMemoryIdsAsync(sampleTopK);

            // An empty sample returns true without any cleanup, so a collection whose rows all
            // fail the filter is treated like an empty one.
            if (sample.Count == 0)
            {
                logCallback?.Invoke("✅ 集合为空或不可见样本为0，视为就绪");
                return true; // 空集合不影响功能
            }

            // Values are classified by shape only, with no check of the characters: 36 characters
            // containing a hyphen counts as UUID, 32 characters without a hyphen counts as 32-hex.
            // Example: a 12-character value sets neither flag; both branches are then skipped and
            // the method returns true at the end.
            bool hasUuid = sample.Any(mid => mid.Length == 36 && mid.Contains('-'));
            bool hasHex32 = sample.Any(mid => mid.Length == 32 && !mid.Contains('-'));

            // 3) 如果已有 UUID 样本，直接通过
            if (hasUuid && !hasHex32)
            {
                logCallback?.Invoke("✅ 可采样到 UUID 样本，Milvus 就绪");
                return true;
            }

            // 4) 仅 32-hex 存在，执行标准清理与复检
            if (hasHex32 && !hasUuid)
            {
                logCallback?.Invoke("⚠️ 仅观察到 32-hex 样本，执行定向清理...");

                // 先按值集合删除该32-hex字符串样本
                var hexIds = sample.Where(s => s.Length == 32 && !s.Contains('-')).ToList();
                // Only the 32-character values from this sample are deleted, not every such row in
                // the collection; DeleteByMemoryIdsAsync receives the same log callback.
                await DeleteByMemoryIdsAsync(hexIds, logCallback);

                // 主动刷新与加载，促使可读性收敛
                try { await coll.FlushAsync(); } catch { }
                try { await coll.LoadAsync(); } catch { }
                await Task.Delay(150);

                // 再次采样复检
                var sampleAfter = await SampleNormalizedMemoryIdsAsync(sampleTopK);
                // Only the UUID flag is rechecked; 32-hex values that are still present do not
                // make the result false.
                bool hasUuidAfter = sampleAfter.Any(mid => mid.Length == 36 && mid.Contains('-'));
                logCallback?.Invoke(hasUuidAfter ? "✅ 复检通过，存在 UUID 样本" : "❌ 复检仍无 UUID 样本");
                return hasUuidAfter;
            }

            // 既有 32-hex 又有 UUID 的极端场景：不阻塞
            logCallback?.Invoke("✅ 既有 UUID 也有 32-hex，但已具备 UUID 样本，视为就绪");
            // Reached when both flags are set, or when neither is.
            return true;
        }
        catch (Exception ex)
        {
            // Only the message is logged, not the stack trace, and the log callback is not told of
            // the failure.
            _logger.LogWarning("EnsureUuidSampleReadyAsync 异常: {0}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// 确保 Sydario Knowledge 集合存在（创建或加载）
    /// </summary>
    public async Task<bool> EnsureKnowledgeCollectionAsync(
        string collectionName,
        int dimension,
        Action<string>? logCallback = null)
    {
        try
        {
            // Invalid arguments return false before any connection is attempted.
            if (string.IsNullOrWhiteSpace(collectionName))
            {
                logCallback?.Invoke("❌ Knowledge 集合名为空");
                return false;
            }
            if (dimension <= 0)
            {
                logCallback?.Invoke($"❌ Knowledge 向量维度无效: {dimension}");
                return false;
            }

            var client = await CreateMilvusClientAsync();
            if (client == null)
            {
                logCallback?.Invoke("❌ 无法创建Milvus客户端，无法确保 Knowledge 集合");
                return false;
            }

            // An existing collection is reused as it is; its schema and vector dimension are not
            // compared with the dimension argument.
            if (!await client.HasCollectionAsync(collectionName))
            {
                logCallback?.Invoke($"📝 创建 Knowledge 集合 {collectionName} (dim={dimension})...");
                // id is an Int64 primary key with server-generated values, which is why
                // UpsertKnowledgeChunksAsync sends no id column.
                var fieldId = FieldSchema.Create("id", MilvusDataType.Int64, true, true, false, "pk");
                // The four scalar fields are VARCHAR with a maximum length of 64, so longer chunk,
                // user, document or model strings do not fit this schema.
                var fieldChunkId = FieldSchema.CreateVarchar("chunk_id", 64, false, false, false, "chunk id");
                var fieldUserId = FieldSchema.CreateVarchar("user_id", 64, false, false, false, "user id");
                var fieldDocumentId = FieldSchema.CreateVarchar("document_id", 64, false, false, false, "document id");
                var fieldEmbeddingModel = FieldSchema.CreateVarchar("embedding_model", 64, false, false, false, "embedding model");
                var fieldVector = FieldSchema.CreateFloatVector("vector", dimension, "embedding");

                // Dynamic fields are off, so only the declared fields can be written; the insert
                // in UpsertKnowledgeChunksAsync supplies the five non-id fields under exactly
                // these names.
                var schema = new CollectionSchema
                {
                    Name = collectionName,
                    Description = "Sydario knowledge base chunk vectors",
                    EnableDynamicFields = false
                };
                schema.Fields.Add(fieldId);
                schema.Fields.Add(fieldChunkId);
                schema.Fields.Add(fieldUserId);
                schema.Fields.Add(fieldDocumentId);
                schema.Fields.Add(fieldEmbeddingModel);
                schema.Fields.Add(fieldVector);

                // Strong consistency makes reads see earlier writes; the collection uses a single
                // shard.
                await client.CreateCollectionAsync(collectionName, schema, ConsistencyLevel.Strong, shardsNum: 1);
                logCallback?.Invoke($"✅ Knowledge 集合 {collectionName} 已创建");
            }
            else
            {
                logCallback?.Invoke($"✅ Knowledge 集合 {collectionName} 已存在");
            }

            var coll = client.GetCollection(collectionName);

            // 为 vector 字段建索引（幂等，重复创建会抛异常，忽略）
            try
            {
                // The L2 metric here matches the one SearchKnowledgeChunksAsync searches with;
                // nlist 128 splits the vectors into 128 lists, of which a search probes nprobe.
                await coll.CreateIndexAsync(
                    "vector",
                    IndexType.IvfFlat,
                    SimilarityMetricType.L2,
                    "kb_vec_idx",
                    new Dictionary<string, string> { { "nlist", "128" } });
                // 等首建 IVF_FLAT 索引结构级就绪再 Load
                await coll.WaitForIndexBuildAsync("vector", "kb_vec_idx", TimeSpan.FromMilliseconds(200), TimeSpan.FromSeconds(30), null, default);
            }
            catch (Exception ex)
            {
                // Reached on a later run when the index already exists. Because the wait shares
                // this try with CreateIndexAsync, it is skipped whenever index creation throws; it
                // polls every 200 ms for up to 30 s.
                _logger.LogDebug("Knowledge CreateIndex (may already exist): {0}", ex.Message);
            }
            try
            {
                // A load failure returns false even though the collection and index exist, because
                // searches need a loaded collection.
                await coll.LoadAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Knowledge LoadCollection 失败: {0}", ex.Message);
                logCallback?.Invoke($"⚠️ Knowledge 集合加载失败: {ex.Message}");
                return false;
            }

            logCallback?.Invoke($"✅ Knowledge 集合 {collectionName} 已就绪");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "EnsureKnowledgeCollectionAsync 失败: {0}", collectionName);
            logCallback?.Invoke($"❌ EnsureKnowledgeCollectionAsync 失败: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 批量写入 Knowledge chunk 向量
    /// </summary>
    public async Task<bool> UpsertKnowledgeChunksAsync(
        string collectionName,
        IReadOnlyList<KnowledgeChunkVectorRow> rows,
        Action<string>? logCallback = null)
    {
        try
        {
            // Null or empty input counts as success and makes no connection.
            if (rows == null || rows.Count == 0) return true;

            var client = await CreateMilvusClientAsync();
            if (client == null)
            {
                logCallback?.Invoke("❌ 无法创建Milvus客户端，无法写入 Knowledge 向量");
                return false;
            }

            // Columnar layout: all five lists get one entry per kept row in the same step, so
            // index i in each list describes the same row.
            var chunkIds = new List<string>(rows.Count);
            var userIds = new List<string>(rows.Count);
            var documentIds = new List<string>(rows.Count);
            var embeddingModels = new List<string>(rows.Count);
            var vectors = new List<ReadOnlyMemory<float>>(rows.Count);
            foreach (var r in rows)
            {
                // Rows without a vector are dropped whole, so their scalar values never enter the
                // other lists. Example: three rows where the second has an empty vector insert two
                // rows.
                if (r.Vector == null || r.Vector.Length == 0) continue;
                // Null strings become empty strings so every column keeps the same length.
                chunkIds.Add(r.ChunkId ?? string.Empty);
                userIds.Add(r.UserId ?? string.Empty);
                documentIds.Add(r.DocumentId ?? string.Empty);
                embeddingModels.Add(r.EmbeddingModel ?? string.Empty);
                vectors.Add(new ReadOnlyMemory<float>(r.Vector));
            }
            // If every row was dropped, nothing is sent and the call still succeeds.
            if (vectors.Count == 0) return true;

            // The vector lengths are not checked here against the collection's dimension; the
            // collection is expected to have the schema from EnsureKnowledgeCollectionAsync.
            var coll = client.GetCollection(collectionName);

            // id(自增) + chunk_id/user_id/document_id/embedding_model 标量 + vector
            var fields = new List<FieldData>
            {
                new FieldData<string>("chunk_id", chunkIds),
                new FieldData<string>("user_id", userIds),
                new FieldData<string>("document_id", documentIds),
                new FieldData<string>("embedding_model", embeddingModels),
                new FloatVectorFieldData("vector", vectors)
            };

            // Insert, then flush, then poll every 200 ms for up to 10 s until the flush completes.
            // An error or timeout in any step goes to the catch and returns false, though the
            // insert may already have been accepted.
            await coll.InsertAsync(fields);
            await coll.FlushAsync();
            await coll.WaitForFlushAsync(TimeSpan.FromMilliseconds(200), TimeSpan.FromSeconds(10));

            _logger.LogInformation("Knowledge 向量写入成功: {0}, count={1}", collectionName, vectors.Count);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "UpsertKnowledgeChunksAsync 失败: {0}", collectionName);
            logCallback?.Invoke($"❌ UpsertKnowledgeChunksAsync 失败: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 搜索 Knowledge chunk 向量
    /// </summary>
    public async Task<KnowledgeChunkSearchHit[]> SearchKnowledgeChunksAsync(
        string collectionName,
        float[] queryVector,
        int topK,
        string userId,
        Action<string>? logCallback = null)
    {
        try
        {
            // A missing query vector or user id returns no hits; requiring a user id keeps every
            // search limited to one user's rows.
            if (queryVector == null || queryVector.Length == 0 || string.IsNullOrWhiteSpace(userId))
            {
                return Array.Empty<KnowledgeChunkSearchHit>();
            }

            // Example: 0 or -3 becomes 8, 100 becomes 50, and 20 stays 20.
            topK = Math.Clamp(topK <= 0 ? 8 : topK, 1, 50);

            var client = await CreateMilvusClientAsync();
            if (client == null)
            {
                logCallback?.Invoke("❌ 无法创建Milvus客户端，无法搜索 Knowledge 向量");
                return Array.Empty<KnowledgeChunkSearchHit>();
            }

            var coll = client.GetCollection(collectionName);
            // Load errors are ignored; if the collection cannot be searched, the search throws and
            // the catch returns an empty array.
            try { await coll.LoadAsync(); } catch { }

            IReadOnlyList<ReadOnlyMemory<float>> queryVectors = new List<ReadOnlyMemory<float>> { new ReadOnlyMemory<float>(queryVector) };

            var parameters = new SearchParameters();
            parameters.OutputFields.Add("chunk_id");
            parameters.OutputFields.Add("document_id");
            parameters.OutputFields.Add("user_id");
            // Example: the user id a"b gives the filter user_id == "a\"b", so the quote cannot
            // close the string literal early.
            parameters.Expression = $"user_id == \"{EscapeMilvusString(userId)}\"";
            // Probes 8 of the 128 lists set when the index was built; a larger value searches more
            // lists at more cost.
            parameters.ExtraParameters["nprobe"] = "8";

            // With L2, a smaller distance means a closer vector.
            var res = await coll.SearchAsync(
                "vector",
                queryVectors,
                SimilarityMetricType.L2,
                topK,
                parameters);

            // The parser never returns more than topK hits.
            var hits = ParseKnowledgeSearchHits(res, topK);

            _logger.LogInformation("Knowledge 搜索命中: {0}, topK={1}, hits={2}", collectionName, topK, hits.Length);
            return hits;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SearchKnowledgeChunksAsync 失败: {0}", collectionName);
            logCallback?.Invoke($"❌ SearchKnowledgeChunksAsync 失败: {ex.Message}");
            return Array.Empty<KnowledgeChunkSearchHit>();
        }
    }

    /// <summary>
    /// 按 document_id 删除某文档的所有 chunk 向量（用于删除文档时的级联清理）
    /// </summary>
    public async Task<bool> DeleteKnowledgeChunksByDocumentAsync(
        string collectionName,
        string documentId,
        Action<string>? logCallback = null)
    {
        try
        {
            // A blank id is treated as nothing to delete and returns true without connecting.
            if (string.IsNullOrWhiteSpace(documentId))
            {
                return true;
            }

            var client = await CreateMilvusClientAsync();
            if (client == null)
            {
                logCallback?.Invoke("❌ 无法创建Milvus客户端，无法删除 Knowledge 向量");
                return false;
            }

            var coll = client.GetCollection(collectionName);

            // 按表达式删除，并刷新使可读性收敛
            var expr = $"document_id == \"{EscapeMilvusString(documentId)}\"";
            await coll.DeleteAsync(expr);

            // Flush errors are ignored because the delete has already been sent, so the method
            // still reports true.
            try { await coll.FlushAsync(); } catch { }
            _logger.LogInformation("Knowledge 按 document_id 删除完成: {0}, documentId={1}", collectionName, documentId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("DeleteKnowledgeChunksByDocumentAsync 失败: {0}", ex.Message);
            logCallback?.Invoke($"⚠️ DeleteKnowledgeChunksByDocumentAsync 失败: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 转义 Milvus 表达式中的双引号
    /// </summary>
    private static string EscapeMilvusString(string value) =>
        (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");

    /// <summary>
    /// 解析 Knowledge 集合的搜索结果为 KnowledgeChunkSearchHit[]
    /// </summary>
    private KnowledgeChunkSearchHit[] ParseKnowledgeSearchHits(object? res, int topK)
    {
        // Parallel lists: index i in each list forms one hit, paired with distances[i].
        List<string> chunkIds = new();
        List<string> documentIds = new();
        List<string> userIds = new();

        // Reads a sequence of field-data objects by reflection: the name comes from Name or
        // FieldName, the values from Data, Values or a GetValues() method, and each value is
        // stringified.
        void IngestFieldDataList(System.Collections.IEnumerable fdList)
        {
            foreach (var fd in fdList)
            {
                var t = fd.GetType();
                var fieldName = t.GetProperty("Name")?.GetValue(fd)?.ToString()
                             ?? t.GetProperty("FieldName")?.GetValue(fd)?.ToString()
                             ?? string.Empty;
                // Unnamed entries cannot be matched to a field, so they are skipped.
                if (string.IsNullOrEmpty(fieldName)) continue;

                var dataObj = t.GetProperty("Data")?.GetValue(fd)
                           ?? t.GetProperty("Values")?.GetValue(fd);
                if (dataObj == null)
                {
                    var m = t.GetMethod("GetValues");
                    if (m != null)
                    {
                        // If GetValues throws, dataObj stays null and the field yields an empty
                        // list.
                        try { dataObj = m.Invoke(fd, null); } catch { }
                    }
                }
                var strList = new List<string>();
                if (dataObj is System.Collections.IEnumerable enumerableData)
                {
                    foreach (var it in enumerableData) strList.Add(it?.ToString() ?? string.Empty);
                }

                // Example: "chunk_id", "ChunkId" and "CHUNK-ID" all normalize to chunkid. A match
                // replaces the whole list instead of appending, so a field that turns up again in
                // a later step overwrites the earlier values rather than doubling them.
                var key = new string(fieldName.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
                if (key == "chunkid") chunkIds = strList;
                else if (key == "documentid") documentIds = strList;
                else if (key == "userid") userIds = strList;
            }
        }

        var distances = new List<float>();

        try
        {
            // A null res throws here; the catch below logs it and the method returns an empty
            // array.
            var t = res!.GetType();

            // 1) 距离/分数
            var scoreProp = t.GetProperty("Scores") ?? t.GetProperty("Distances");
            // Scores are parsed with the invariant culture so a decimal point reads the same in
            // every locale, and at most topK are kept.
            if (scoreProp?.GetValue(res) is System.Collections.IEnumerable sc)
            {
                foreach (var v in sc)
                {
                    if (float.TryParse(v?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var sv))
                        distances.Add(sv);
                    if (distances.Count >= topK) break;
                }
            }

            // 2) 针对 res 作为 IEnumerable 的情形（FieldsData 直接枚举）
            if (res is System.Collections.IEnumerable resIEnum && res is not string)
            {
                // Errors from reading res as a list are ignored so the property-based steps below
                // still run.
                try { IngestFieldDataList(resIEnum); } catch { }
            }

            // 3) SearchResults 常见容器
            if ((t.GetProperty("FieldsData") ?? t.GetProperty("OutputFieldsData") ?? t.GetProperty("Fields"))?.GetValue(res) is System.Collections.IEnumerable fdList)
            {
                // When res enumerates its fields and also exposes them as a property, this step
                // overwrites the lists from step 2 with the same columns.
                IngestFieldDataList(fdList);
            }

            // 4) 结果实体列表
            if ((t.GetProperty("Results") ?? t.GetProperty("Entities"))?.GetValue(res) is System.Collections.IEnumerable entities)
            {
                foreach (var entity in entities)
                {
                    if (entity == null) continue;
                    var et = entity.GetType();

                    // Per-entity scores are used only when no top-level score list was found, so
                    // the two sources are never mixed.
                    if (distances.Count == 0)
                    {
                        var sp = et.GetProperty("Score") ?? et.GetProperty("Distance");
                        if (sp?.GetValue(entity) != null && float.TryParse(sp.GetValue(entity)?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var sv))
                            distances.Add(sv);
                    }

                    var fdProp = et.GetProperty("FieldsData") ?? et.GetProperty("Fields") ?? et.GetProperty("OutputFields");
                    if (fdProp?.GetValue(entity) is System.Collections.IEnumerable ef)
                    {
                        // Field columns from an entity replace the lists, just as in the steps
                        // above.
                        IngestFieldDataList(ef);
                    }

                    string? chunkId = null, documentId = null, userId = null;
                    // Deep fallback for entities that carry the values as plain properties or
                    // dictionary entries; these are appended one hit at a time.
                    ExtractKnowledgeFieldsDeep(entity, ref chunkId, ref documentId, ref userId);
                    if (!string.IsNullOrEmpty(chunkId))
                    {
                        chunkIds.Add(chunkId);
                        documentIds.Add(documentId ?? string.Empty);
                        userIds.Add(userId ?? string.Empty);
                    }

                    // Stops once topK chunk ids have been gathered.
                    if (chunkIds.Count >= topK) break;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("ParseKnowledgeSearchHits 异常: {0}", ex.Message);
        }

        // Example: topK 5 with 3 chunk ids, 3 document ids and no user ids gives count 3, and each
        // hit gets an empty UserId.
        var count = Math.Min(topK, Math.Max(chunkIds.Count, Math.Max(documentIds.Count, userIds.Count)));
        if (count == 0)
        {
            return Array.Empty<KnowledgeChunkSearchHit>();
        }

        var result = new List<KnowledgeChunkSearchHit>(count);
        for (int i = 0; i < count; i++)
        {
            var chunkId = i < chunkIds.Count ? chunkIds[i] : string.Empty;
            // A hit with no chunk id is skipped, so the result can be shorter than count; the
            // other lists are still read at the same i, so later hits stay aligned.
            if (string.IsNullOrWhiteSpace(chunkId)) continue;

            // A missing distance becomes 0f.
            result.Add(new KnowledgeChunkSearchHit
            {
                ChunkId = chunkId,
                DocumentId = i < documentIds.Count ? documentIds[i] : string.Empty,
                UserId = i < userIds.Count ? userIds[i] : string.Empty,
                Distance = i < distances.Count ? distances[i] : 0f
            });
        }

        return result.ToArray();
    }

    /// <summary>
    /// 递归提取含 chunk_id/document_id/user_id 的字符串字段
    /// </summary>
    private static void ExtractKnowledgeFieldsDeep(object? node, ref string? chunkId, ref string? documentId, ref string? userId, int depth = 0)
    {
        // Depths 0 through 6 are visited, which also bounds the walk on object graphs that refer
        // back to themselves.
        if (node == null || depth > 6) return;
        // Strings and value types have no nested fields to search, so they end this branch.
        if (node is string || node is ValueType) return;

        // Any exception outside a single property read ends the walk of this node silently,
        // keeping whatever values were already found.
        try
        {
            // Dictionary entries are not properties, so they are read by key before falling back
            // to reflection.
            if (node is System.Collections.IDictionary dict)
            {
                foreach (var key in dict.Keys)
                {
                    var name = (key?.ToString() ?? string.Empty);
                    var keyNorm = new string(name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
                    var val = dict[key]?.ToString() ?? string.Empty;

                    // A value is stored only while the slot is still null or empty, so the first
                    // non-empty match wins; keys that match nothing are searched recursively.
                    if (keyNorm == "chunkid" && string.IsNullOrEmpty(chunkId)) chunkId = val;
                    else if (keyNorm == "documentid" && string.IsNullOrEmpty(documentId)) documentId = val;
                    else if (keyNorm == "userid" && string.IsNullOrEmpty(userId)) userId = val;
                    else ExtractKnowledgeFieldsDeep(dict[key], ref chunkId, ref documentId, ref userId, depth + 1);
                }
                return;
            }

            var nt = node.GetType();
            foreach (var p in nt.GetProperties())
            {
                object? pv = null;
                // A getter that throws skips only that property; this includes indexers, which
                // cannot be read without an index argument.
                try { pv = p.GetValue(node); } catch { continue; }

                var keyNorm = new string(p.Name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
                // A matching property is stringified whatever its type, while all other properties
                // are searched only if they are non-null reference values other than strings.
                if (keyNorm == "chunkid" || keyNorm == "documentid" || keyNorm == "userid")
                {
                    var val = pv?.ToString() ?? string.Empty;
                    if (keyNorm == "chunkid" && string.IsNullOrEmpty(chunkId)) chunkId = val;
                    else if (keyNorm == "documentid" && string.IsNullOrEmpty(documentId)) documentId = val;
                    else if (keyNorm == "userid" && string.IsNullOrEmpty(userId)) userId = val;
                }
                else if (pv != null && pv is not string && pv is not ValueType)
                {
                    // The depth counter grows by one per level, so a nested graph is searched at
                    // most seven levels deep.
                    ExtractKnowledgeFieldsDeep(pv, ref chunkId, ref documentId, ref userId, depth + 1);
                }
            }
        }
        catch { }
    }
}
