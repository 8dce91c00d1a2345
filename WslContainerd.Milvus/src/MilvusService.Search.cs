/*
 * Runs a vector similarity search on a Milvus collection and turns whatever the client library
 * returns into VectorSearchResult records keyed by memory_id, with text where it can be found. It
 * first makes sure the collection exists and obtains a client. It then searches the "vector" field
 * with the L2 metric and reads the returned object by reflection, trying several candidate
 * property names at each step. String ids are returned as soon as they are read. Integer ids are
 * resolved through a follow-up Query that is parsed in a fixed order of layouts, and then through
 * one query per id. Failing that, the result's own hits are mapped, and as a last resort an
 * unranked filtered Query is used; any uncaught exception yields an empty array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Milvus.Client;
using System.Collections;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Reflection;
using Grpc.Core;
using Grpc.Net.Client;
using WslContainerd.Milvus.Models;
using WslContainerd.Logging;
using WslContainerd.Services.Abstractions;
using WslContainerd.Net;

namespace WslContainerd.Milvus
{
    public partial class MilvusService : IMilvusService, WslContainerd.Services.Abstractions.IServiceModule
    {
        /// <summary>
        /// Gets its result from the first stage below that produces rows, in this order: string
        /// ids, integer ids resolved by Query, reflected hits, then the filtered Query fallback.
        /// Only the last two stages pass through the final score sort. The other stages return
        /// early and keep the order in which ids were read. The filter string is used as-is, both
        /// as the search expression and inside the fallback query expression.
        /// </summary>
        public async Task<WslContainerd.Milvus.Models.VectorSearchResult[]> SearchAsync(string collectionName, float[] queryVector, int topK, string? filter = null)
        {
            try
            {
                _logger.LogInformation("搜索相似向量: {0}, TopK: {1}", collectionName, topK);

                // The dimension only matters when the collection has to be created. A null or
                // empty query vector still lets the existence check run, using 1536 in place of a
                // real length. For example, a 768-float vector passes 768.
                var queryDim = queryVector != null && queryVector.Length > 0 ? queryVector.Length : 1536;
                // Returns before any client is created when the collection cannot be confirmed.
                // The caller then gets an empty array, the same value it gets for a search with no
                // matches.
                if (!await EnsureCollectionExistsAsync(collectionName, queryDim).ConfigureAwait(false))
                {
                    _logger.LogWarning("无法确保集合存在，跳过搜索: {0}", collectionName);
                    return Array.Empty<WslContainerd.Milvus.Models.VectorSearchResult>();
                }

                // A null client is treated like a missing collection: a warning is logged and an
                // empty array is returned instead of an exception being thrown.
                var milvusClient = await CreateMilvusClientAsync();
                if (milvusClient == null)
                {
                    _logger.LogWarning("无法创建Milvus客户端，无法搜索向量");
                    return Array.Empty<WslContainerd.Milvus.Models.VectorSearchResult>();
                }

                var collection = milvusClient.GetCollection(collectionName);
                // Loading is best effort. A failed load is ignored here, and if the collection
                // really is not loaded, the search call below throws into the outer catch, which
                // returns an empty array.
                try { await collection.LoadAsync(); } catch { }

                // A single query vector is sent, so the search result describes one query, and
                // every id read below belongs to that query.
                var searchVectors = new List<ReadOnlyMemory<float>>
                {
                    new ReadOnlyMemory<float>(queryVector)
                };

                // Asks the search itself for memory_id and text. The later stages still look for
                // these two fields under several names and layouts, because they read the result
                // only through reflection.
                var searchParams = new SearchParameters();
                // 强制请求需要的输出字段
                searchParams.OutputFields.Add("memory_id");
                searchParams.OutputFields.Add("text");
                // A null, empty or whitespace filter leaves the search unfiltered. Any other value
                // is passed through unchanged as the boolean expression.
                if (!string.IsNullOrWhiteSpace(filter))
                {
                    searchParams.Expression = filter;
                }
                // 搜索精度调优（如需修改可改为配置项）
                searchParams.ExtraParameters["nprobe"] = "8";

                // With the L2 metric, a smaller distance means a closer match. Keep this in mind
                // at the final sort, which orders by Score ascending.
                var results = await collection.SearchAsync("vector", searchVectors, SimilarityMetricType.L2, topK, searchParams);
                // The runtime type logged here is what decides which of the reflected property
                // names tried below exist on the result.
                _logger.LogInformation("Milvus 搜索返回对象: {0}", results.GetType().FullName ?? results.GetType().Name);

                // 尝试反射读取结果类型的 IDs（排除 Entities/Fields 等无用名称）
                bool hadHits = false;
                // Everything from reading the ids to the integer-id lookups sits inside this try.
                // A reflection error at any point is only logged, and control then drops to the
                // hit-mapping stage further down.
                try
                {
                    // When the result type has no Ids property, or its value is null, hadHits
                    // stays false. The last-resort Query fallback further down depends on that
                    // flag, so it can then never run.
                    var idsProp = results.GetType().GetProperty("Ids");
                    if (idsProp != null)
                    {
                        var idsObj = idsProp.GetValue(results);
                        if (idsObj != null)
                        {
                            // Because the third candidate name is Ids, an ids object exposing only
                            // that property has its values collected as strings, numeric ones
                            // included, and they take the string-id path.
                            var idsType = idsObj.GetType();
                            // 优先 StringIds / VarcharIds，其次（显式避免）原始 Ids 容器再按类型过滤
                            var stringIdsProp = idsType.GetProperty("StringIds") ?? idsType.GetProperty("VarcharIds") ?? idsType.GetProperty("Ids");
                            // 兼容多种命名：IntIds/LongIds
                            var intIdsProp = idsType.GetProperty("IntIds") ?? idsType.GetProperty("LongIds");

                            var stringIds = new List<string>();
                            var intIds = new List<long>();

                            if (stringIdsProp != null)
                            {
                                // Each element is turned into text with ToString, so any element
                                // type is accepted. Null or empty entries are skipped, and reading
                                // stops after topK values: with topK 3 and ids a, b, c, d, only a,
                                // b and c are kept.
                                if (stringIdsProp.GetValue(idsObj) is IEnumerable stringEnum)
                                {
                                    foreach (var sid in stringEnum)
                                    {
                                        var s = sid?.ToString();
                                        if (!string.IsNullOrEmpty(s)) stringIds.Add(s);
                                        if (stringIds.Count >= topK) break;
                                    }
                                }
                            }
                            // Integer ids are read only when no string id was collected, so the
                            // two lists are never both filled.
                            if (intIdsProp != null && stringIds.Count == 0)
                            {
                                if (intIdsProp.GetValue(idsObj) is IEnumerable intEnum)
                                {
                                    foreach (var iid in intEnum)
                                    {
                                        // Values that do not parse as long are dropped, and the
                                        // list stops growing at topK.
                                        if (long.TryParse(iid?.ToString(), out var iv)) intIds.Add(iv);
                                        if (intIds.Count >= topK) break;
                                    }
                                }
                            }

                            // Records whether the search produced any usable id. This flag is what
                            // later allows the unranked Query fallback when nothing else could be
                            // mapped.
                            hadHits = stringIds.Count > 0 || intIds.Count > 0;
                            if (stringIds.Count > 0)
                            {
                                // String-id results carry only memory_id, with no text, and a zero
                                // Id and Score. They are returned in the order the ids were read
                                // and skip the final sort.
                                var stringResults = stringIds.Select(id => new WslContainerd.Milvus.Models.VectorSearchResult
                                {
                                    Id = 0,
                                    Score = 0,
                                    Vector = Array.Empty<float>(),
                                    Metadata = new Dictionary<string, object>
                                    {
                                        ["memory_id"] = id
                                    }
                                }).ToList();
                                _logger.LogInformation("Milvus 通过 StringIds 命中: {0}", stringResults.Count);
                                return stringResults.Take(topK).ToArray();
                            }

                            // Integer ids identify rows but carry no memory_id or text, so the
                            // rows are fetched again with a Query on the id field.
                            if (intIds.Count > 0)
                            {
                                // Builds the Milvus membership expression from the collected ids.
                                // For example, ids 5, 9 and 12 give "id in [5,9,12]".
                                var idsExpr = string.Join(",", intIds);
                                var queryExpr = $"id in [{idsExpr}]";

                                // 优先尝试直接 Query 拉取输出字段（部分 SDK 版本 SearchResults.Fields 为空）
                                try { await collection.LoadAsync(); } catch { }
                                var qp = new QueryParameters();
                                qp.OutputFields.Add("memory_id");
                                qp.OutputFields.Add("text");
                                // Requests at least ten rows and otherwise three times topK. For
                                // example, topK 2 gives 10 and topK 5 gives 15. Each stage below
                                // still cuts its output back to topK.
                                qp.Limit = Math.Max(10, topK * 3);
                                // The shape of this result is not assumed. The numbered stages
                                // below try, in turn, column lists, row collections, a Fields
                                // dictionary and FieldsData, and stop at the first one that yields
                                // rows.
                                var rows = await collection.QueryAsync(queryExpr, qp);

                                // 强健解析：兼容不同版本的列方向返回 (rows x fields / fields x rows)
                                var rt = rows.GetType();
                                // Stages 2 through 5 all append to this shared list, so a later
                                // stage runs only when the earlier ones left it empty, or adds to
                                // what is already there.
                                var listResults = new List<WslContainerd.Milvus.Models.VectorSearchResult>();

                                // 1) fieldsData (IReadOnlyList<FieldData>) 直接读取
                                try
                                {
                                    // Stage 1 treats the query result itself as a sequence of
                                    // columns. Each element is expected to expose a name (Name or
                                    // FieldName) and its values (Data, Values or a GetValues
                                    // method).
                                    if (rows is System.Collections.IEnumerable fields)
                                    {
                                        var named = new Dictionary<string, List<string>>();
                                        foreach (var fd in fields)
                                        {
                                            var ft = fd.GetType();
                                            var fname = ft.GetProperty("Name")?.GetValue(fd)?.ToString()
                                                        ?? ft.GetProperty("FieldName")?.GetValue(fd)?.ToString()
                                                        ?? string.Empty;
                                            if (string.IsNullOrEmpty(fname)) continue;

                                            var fdata = ft.GetProperty("Data")?.GetValue(fd) ?? ft.GetProperty("Values")?.GetValue(fd);
                                            // 尝试 GetValues() 方法（某些版本 FieldData 提供）
                                            if (fdata == null)
                                            {
                                                var getVals = ft.GetMethod("GetValues");
                                                if (getVals != null)
                                                {
                                                    // A GetValues call that throws leaves the column's
                                                    // data null, so the column is kept with an empty
                                                    // value list.
                                                    try { fdata = getVals.Invoke(fd, null); } catch { /* ignore */ }
                                                }
                                            }
                                            var arr = new List<string>();
                                            if (fdata is IEnumerable enum1)
                                            {
                                                foreach (var item in enum1)
                                                    arr.Add(item?.ToString() ?? string.Empty);
                                            }
                                            // Keeps only letters and digits and lowercases them,
                                            // so "memory_id", "Memory_ID" and "MemoryId" all
                                            // become "memoryid". If two columns normalize to the
                                            // same name, the later one wins.
                                            var normalizedName = new string((fname ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
                                            named[normalizedName] = arr;
                                        }

                                        if (named.Count > 0)
                                        {
                                            var idList = named.TryGetValue("memoryid", out var listIds) ? listIds : new List<string>();
                                            var textList = named.TryGetValue("text", out var listTexts) ? listTexts : new List<string>();
                                            if (idList.Count > 0)
                                            {
                                                // Caps this stage at three times topK, but at least
                                                // one row. For example, topK 4 with 20 ids reads 12
                                                // rows, and topK 0 still reads 1. The early return
                                                // then trims the output to topK.
                                                var count = Math.Min(idList.Count, Math.Max(1, topK * 3));
                                                for (int t = 0; t < count; t++)
                                                {
                                                    var id = idList[t]?.Trim();
                                                    if (string.IsNullOrEmpty(id)) continue;
                                                    // Text is matched to an id by position. An id with
                                                    // no text at the same index gets an empty string.
                                                    var text = t < textList.Count ? (textList[t]?.Trim() ?? string.Empty) : string.Empty;
                                                    listResults.Add(new WslContainerd.Milvus.Models.VectorSearchResult
                                                    {
                                                        Id = 0, Score = 0, Vector = Array.Empty<float>(),
                                                        Metadata = new Dictionary<string, object> { ["memory_id"] = id, ["text"] = text }
                                                    });
                                                }
                                                if (listResults.Count > 0)
                                                {
                                                    _logger.LogInformation("Milvus 通过 IntIds+List<FieldData> 列式回表命中: {0}", listResults.Count);
                                                    // Logs up to two memory_id values as a sample,
                                                    // alongside the hit count.
                                                    var preview = listResults.Take(2).Select(v => v.Metadata["memory_id"]?.ToString()).Where(s => !string.IsNullOrEmpty(s)).ToList();
                                                    if (preview.Count > 0)
                                                    {
                                                        _logger.LogInformation("Milvus 命中 memory_id 列: {0} 个，样本: {1}", listResults.Count, string.Join(", ", preview));
                                                    }
                                                    return listResults.Take(topK).ToArray();
                                                }
                                            }
                                            else
                                            {
                                                // Logged when columns were found but none normalizes
                                                // to memoryid. The listed keys are the normalized
                                                // names, not the raw ones.
                                                _logger.LogWarning("Milvus 回表查询未找到 memory_id 字段，可用字段: {0}", string.Join(", ", named.Keys));
                                            }
                                        }
                                    }
                                }
                                catch { }

                                // 2) 回退到 Results/Entities/Rows/RowRecords 表达
                                var resultsProp = rt.GetProperty("Results")
                                                  ?? rt.GetProperty("Entities")
                                                  ?? rt.GetProperty("Rows")
                                                  ?? rt.GetProperty("RowRecords");

                                // Stage 2 runs whatever stage 1 did, because any error in stage 1
                                // was swallowed. It looks for a row collection under Results,
                                // Entities, Rows or RowRecords and reads one row at a time.
                                if (resultsProp?.GetValue(rows) is IEnumerable rowsColl)
                                {
                                    foreach (var r in rowsColl)
                                    {
                                        string memId = string.Empty, text2 = string.Empty;
                                        var rt2 = r.GetType();
                                        var fieldsProp = rt2.GetProperty("Fields")
                                                         ?? rt2.GetProperty("OutputFields")
                                                         ?? rt2.GetProperty("Entity");
                                        // A row without a Fields, OutputFields or Entity property
                                        // is handed over whole, so the extraction can search the
                                        // row object itself.
                                        var fields = fieldsProp?.GetValue(r) ?? r;
                                        // ExtractMemoryIdAndTextDeep fills memId and text2 through
                                        // ref. A row is kept only if memId comes back non-empty,
                                        // and text2 may stay empty.
                                        ExtractMemoryIdAndTextDeep(fields, ref memId, ref text2);
                                        if (!string.IsNullOrEmpty(memId))
                                        {
                                            listResults.Add(new WslContainerd.Milvus.Models.VectorSearchResult
                                            {
                                                Id = 0,
                                                Score = 0,
                                                Vector = Array.Empty<float>(),
                                                Metadata = new Dictionary<string, object> { ["memory_id"] = memId, ["text"] = text2 }
                                            });
                                        }
                                    }
                                }
                                else
                                {
                                    // 3) 按列形：rows.Fields[name].Data[ith]
                                    var colFields = rt.GetProperty("Fields")?.GetValue(rows) as System.Collections.IDictionary;
                                    // Stage 3 runs only when no enumerable row collection was
                                    // found. It expects a Fields dictionary that maps column names
                                    // to value sequences.
                                    if (colFields != null)
                                    {
                                        System.Collections.IEnumerable? idList = null;
                                        System.Collections.IEnumerable? textList = null;
                                        foreach (var key in colFields.Keys)
                                        {
                                            // The same letters-and-digits normalization as stage
                                            // 1, so "memory_id" and "MemoryId" both match here.
                                            var k = new string((key?.ToString() ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
                                            if (k == "memoryid") idList = colFields[key!] as System.Collections.IEnumerable;
                                            if (k == "text") textList = colFields[key!] as System.Collections.IEnumerable;
                                        }
                                        // Needs both columns. A result that has memory_id but no
                                        // text column yields nothing from this stage.
                                        if (idList != null && textList != null)
                                        {
                                            var idEnum = idList.GetEnumerator();
                                            var txtEnum = textList.GetEnumerator();
                                            int count2 = 0;
                                            // Advances both columns in lockstep and stops at the
                                            // shorter column or after topK rows. An empty id is
                                            // skipped without counting toward topK.
                                            while (idEnum.MoveNext() && txtEnum.MoveNext() && count2 < topK)
                                            {
                                                var id = idEnum.Current?.ToString() ?? string.Empty;
                                                var t = txtEnum.Current?.ToString() ?? string.Empty;
                                                if (string.IsNullOrEmpty(id)) continue;
                                                listResults.Add(new WslContainerd.Milvus.Models.VectorSearchResult
                                                {
                                                    Id = 0,
                                                    Score = 0,
                                                    Vector = Array.Empty<float>(),
                                                    Metadata = new Dictionary<string, object> { ["memory_id"] = id, ["text"] = t }
                                                });
                                                count2++;
                                            }
                                        }
                                    }
                                }

                                // 4) FieldsData (IReadOnlyList<FieldData>) 形
                                if (listResults.Count == 0)
                                {
                                    // Stage 4 runs only if stages 2 and 3 added nothing. It reads
                                    // a FieldsData property with the same column parsing as stage
                                    // 1, but without stage 1's three-times-topK cap.
                                    var arr = rt.GetProperty("FieldsData")?.GetValue(rows) as System.Collections.IEnumerable;
                                    if (arr != null)
                                    {
                                        var named = new Dictionary<string, List<string>>();
                                        foreach (var fd in arr)
                                        {
                                            var ft = fd.GetType();
                                            var fname = (ft.GetProperty("Name") ?? ft.GetProperty("FieldName"))?.GetValue(fd)?.ToString()
                                                        ?? string.Empty;
                                            if (string.IsNullOrEmpty(fname)) continue;
                                            var fdata = ft.GetProperty("Data")?.GetValue(fd) ?? ft.GetProperty("Values")?.GetValue(fd);
                                            if (fdata == null)
                                            {
                                                var getVals = ft.GetMethod("GetValues");
                                                if (getVals != null)
                                                {
                                                    try { fdata = getVals.Invoke(fd, null); } catch { }
                                                }
                                            }
                                            var arr2 = new System.Collections.Generic.List<string>();
                                            if (fdata is System.Collections.IEnumerable e3)
                                            {
                                                foreach (var it in e3) arr2.Add(it?.ToString() ?? string.Empty);
                                            }
                                            var normalized = new string((fname ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
                                            named[normalized] = arr2;
                                        }

                                        var idList2 = named.TryGetValue("memoryid", out var li) ? li : new List<string>();
                                        var textList2 = named.TryGetValue("text", out var lt) ? lt : new List<string>();
                                        if (idList2.Count == 0)
                                        {
                                            // Warns with the normalized column names when memoryid
                                            // is missing. The loop below then adds nothing.
                                            _logger.LogWarning("Milvus 回表查询未找到 memory_id 字段，可用字段: {0}", string.Join(", ", named.Keys));
                                        }

                                        int count2 = 0;
                                        // Stops after topK accepted rows, so empty ids do not use
                                        // up the limit.
                                        for (int t = 0; t < idList2.Count && count2 < topK; t++)
                                        {
                                            var id = idList2[t];
                                            var text = t < textList2.Count ? textList2[t] : string.Empty;
                                            if (string.IsNullOrEmpty(id)) continue;
                                            listResults.Add(new WslContainerd.Milvus.Models.VectorSearchResult
                                            {
                                                Id = 0,
                                                Score = 0,
                                                Vector = Array.Empty<float>(),
                                                Metadata = new Dictionary<string, object> { ["memory_id"] = id, ["text"] = text }
                                            });
                                            count2++;
                                        }
                                    }
                                }

                                // Returns rows from stages 2 to 4, trimmed to topK. Stage 5 below
                                // is reached only when they all came back empty.
                                if (listResults.Count > 0)
                                {
                                    _logger.LogInformation("Milvus 通过 IntIds+Query 命中: {0}", listResults.Count);
                                    return listResults.Take(topK).ToArray();
                                }

                                // 5) Fields.Contains(name) 访问形式
                                var fdict = rt.GetProperty("Fields")?.GetValue(rows) as System.Collections.IDictionary;
                                // Stage 5 reads the Fields dictionary with exact keys "memory_id"
                                // and "text" and no normalization. Stage 3 reads the same
                                // dictionary only when no row collection was found, so this stage
                                // also covers results where a row collection existed but yielded
                                // no memory_id.
                                if (fdict != null)
                                {
                                    System.Collections.IEnumerable? idList = null; System.Collections.IEnumerable? textList = null;
                                    if (fdict.Contains("memory_id")) idList = fdict["memory_id"] as System.Collections.IEnumerable;
                                    if (fdict.Contains("text")) textList = fdict["text"] as System.Collections.IEnumerable;
                                    // As in stage 3, both columns must exist. Rows are paired by
                                    // position and capped at topK.
                                    if (idList != null && textList != null)
                                    {
                                        var ie = idList.GetEnumerator();
                                        var te = textList.GetEnumerator();
                                        int count2 = 0;
                                        while (ie.MoveNext() && te.MoveNext() && count2 < topK)
                                        {
                                            var id = ie.Current?.ToString() ?? string.Empty;
                                            var txt = te.Current?.ToString() ?? string.Empty;
                                            if (string.IsNullOrEmpty(id)) continue;
                                            listResults.Add(new WslContainerd.Milvus.Models.VectorSearchResult
                                            {
                                                Id = 0,
                                                Score = 0,
                                                Vector = Array.Empty<float>(),
                                                Metadata = new Dictionary<string, object> { ["memory_id"] = id, ["text"] = txt }
                                            });
                                            count2++;
                                        }
                                    }
                                }

                                // 6) FieldsData 按原始字段名读取
                                if (listResults.Count == 0)
                                {
                                    // Stage 6 runs only if stage 5 added nothing. It reads
                                    // FieldsData again, but this time matches the raw column names
                                    // exactly instead of normalized ones.
                                    var rawArr = rt.GetProperty("FieldsData")?.GetValue(rows) as System.Collections.IEnumerable;
                                    if (rawArr != null)
                                    {
                                        var rawNamed = new Dictionary<string, List<string>>();
                                        foreach (var fd in rawArr)
                                        {
                                            var ft = fd.GetType();
                                            var fname = (ft.GetProperty("Name") ?? ft.GetProperty("FieldName"))?.GetValue(fd)?.ToString()
                                                        ?? string.Empty;
                                            if (string.IsNullOrEmpty(fname)) continue;
                                            var fdata = ft.GetProperty("Data")?.GetValue(fd) ?? ft.GetProperty("Values")?.GetValue(fd);
                                            if (fdata == null)
                                            {
                                                var getVals = ft.GetMethod("GetValues");
                                                if (getVals != null)
                                                {
                                                    try { fdata = getVals.Invoke(fd, null); } catch { }
                                                }
                                            }
                                            var values = new List<string>();
                                            if (fdata is System.Collections.IEnumerable valueEnum)
                                            {
                                                foreach (var it in valueEnum) values.Add(it?.ToString() ?? string.Empty);
                                            }
                                            // Raw names are used as keys, so "memory_id" and
                                            // "Memory_Id" are kept as separate entries. A repeated
                                            // name overwrites the earlier one.
                                            rawNamed[fname] = values;
                                        }

                                        var rawIds = rawNamed.TryGetValue("memory_id", out var ri) ? ri : new List<string>();
                                        var rawTexts = rawNamed.TryGetValue("text", out var rtx) ? rtx : new List<string>();
                                        if (rawIds.Count == 0)
                                        {
                                            _logger.LogWarning("Milvus 回表查询未找到 memory_id 字段，可用字段: {0}", string.Join(", ", rawNamed.Keys));
                                        }

                                        // Stops after topK rows with a non-empty id. Text is again
                                        // matched to an id by position.
                                        int count3 = 0;
                                        for (int t = 0; t < rawIds.Count && count3 < topK; t++)
                                        {
                                            var id = rawIds[t];
                                            var text = t < rawTexts.Count ? rawTexts[t] : string.Empty;
                                            if (string.IsNullOrEmpty(id)) continue;
                                            listResults.Add(new WslContainerd.Milvus.Models.VectorSearchResult
                                            {
                                                Id = 0,
                                                Score = 0,
                                                Vector = Array.Empty<float>(),
                                                Metadata = new Dictionary<string, object> { ["memory_id"] = id, ["text"] = text }
                                            });
                                            count3++;
                                        }

                                        if (listResults.Count > 0)
                                        {
                                            _logger.LogInformation("Milvus 通过 IntIds+FieldsData 列式回表命中: {0}", listResults.Count);
                                            return listResults.Take(topK).ToArray();
                                        }
                                    }
                                }

                                // Returns rows that stage 5 produced when stage 6 was skipped.
                                if (listResults.Count > 0)
                                {
                                    _logger.LogInformation("Milvus 通过 IntIds+Fields 列式回表命中: {0}", listResults.Count);
                                    return listResults.Take(topK).ToArray();
                                }

                                // 如果批量回表解析仍为空，则退回逐条查询
                                try
                                {
                                    // Last attempt for integer ids: one Query per id with a limit
                                    // of one, which costs up to topK round trips. An exception in
                                    // any single query abandons the whole pass, and the rows
                                    // already read are discarded.
                                    var rows2 = new List<WslContainerd.Milvus.Models.VectorSearchResult>();
                                    foreach (var singleId in intIds)
                                    {
                                        // Builds the same membership expression with a single id,
                                        // for example "id in [9]".
                                        var singleQueryExpr = $"id in [{singleId}]";
                                        var perOne = new QueryParameters();
                                        perOne.OutputFields.Add("memory_id");
                                        perOne.OutputFields.Add("text");
                                        perOne.Limit = 1;
                                        var oneRow = await collection.QueryAsync(singleQueryExpr, perOne);
                                        var rt3 = oneRow.GetType();
                                        string memId = string.Empty, text3 = string.Empty;
                                        // fields-of-list-of-values
                                        var colFields = rt3.GetProperty("Fields")?.GetValue(oneRow) as System.Collections.IDictionary;
                                        // Takes the first value of the memoryid and text columns
                                        // from the Fields dictionary, using normalized key names.
                                        if (colFields != null)
                                        {
                                            foreach (var key in colFields.Keys)
                                            {
                                                var k = new string((key?.ToString() ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
                                                if (k == "memoryid")
                                                {
                                                    var idList = colFields[key!] as System.Collections.IEnumerable;
                                                    memId = idList?.Cast<object>().FirstOrDefault()?.ToString() ?? string.Empty;
                                                }
                                                else if (k == "text")
                                                {
                                                    var txtList = colFields[key!] as System.Collections.IEnumerable;
                                                    text3 = txtList?.Cast<object>().FirstOrDefault()?.ToString() ?? string.Empty;
                                                }
                                            }
                                        }
                                        // fields array/list-of-names
                                        if (string.IsNullOrEmpty(memId))
                                        {
                                            // Consulted only when the dictionary gave no
                                            // memory_id. FieldsData is then parsed column by
                                            // column in the same way as stage 1.
                                            if (rt3.GetProperty("FieldsData")?.GetValue(oneRow) is System.Collections.IEnumerable arr2)
                                            {
                                                var named2 = new Dictionary<string, List<string>>();
                                                foreach (var fd2 in arr2)
                                                {
                                                    var ft2 = fd2.GetType();
                                                    var fname2 = ft2.GetProperty("Name")?.GetValue(fd2)?.ToString()
                                                                 ?? ft2.GetProperty("FieldName")?.GetValue(fd2)?.ToString()
                                                                 ?? string.Empty;
                                                    if (string.IsNullOrEmpty(fname2)) continue;
                                                    var fdata2 = ft2.GetProperty("Data")?.GetValue(fd2) ?? ft2.GetProperty("Values")?.GetValue(fd2);
                                                    if (fdata2 == null)
                                                    {
                                                        var getVals2 = ft2.GetMethod("GetValues");
                                                        if (getVals2 != null)
                                                        {
                                                            try { fdata2 = getVals2.Invoke(fd2, null); } catch { }
                                                        }
                                                    }
                                                    var list2 = new System.Collections.Generic.List<string>();
                                                    if (fdata2 is System.Collections.IEnumerable e3)
                                                    {
                                                        foreach (var it in e3) list2.Add(it?.ToString() ?? string.Empty);
                                                    }
                                                    var normalized2 = new string(fname2.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
                                                    named2[normalized2] = list2;
                                                }
                                                // A column that exists but is empty leaves memId
                                                // empty, and the row is then dropped below.
                                                if (named2.TryGetValue("memoryid", out var idList1)) memId = idList1.FirstOrDefault() ?? string.Empty;
                                                if (named2.TryGetValue("text", out var textList1)) text3 = textList1.FirstOrDefault() ?? string.Empty;
                                                if (string.IsNullOrEmpty(memId))
                                                {
                                                    _logger.LogWarning("Milvus 回表查询未找到 memory_id 字段，可用字段: {0}", string.Join(", ", named2.Keys));
                                                }
                                            }
                                        }

                                        if (!string.IsNullOrEmpty(memId))
                                        {
                                            // This is the only stage that fills Id, here with the
                                            // integer id the row was queried by. Every other stage
                                            // sets Id to 0.
                                            rows2.Add(new WslContainerd.Milvus.Models.VectorSearchResult
                                            {
                                                Id = singleId,
                                                Score = 0,
                                                Vector = Array.Empty<float>(),
                                                Metadata = new Dictionary<string, object> { ["memory_id"] = memId, ["text"] = text3 }
                                            });
                                        }
                                    }

                                    if (rows2.Count > 0)
                                    {
                                        _logger.LogInformation("Milvus 通过 IntIds+逐条回表命中: {0}", rows2.Count);
                                        return rows2.Take(topK).ToArray();
                                    }
                                }
                                catch { }

                                // 如果仍然解析失败，打印一次字段样本用于排查（不要在正常路径频繁出现）
                                try
                                {
                                    // When every way of resolving integer ids has failed, the
                                    // visible column names and the first value of each are logged
                                    // to help diagnose the layout. Errors while collecting this
                                    // sample are ignored.
                                    var sampleCols = new List<string>();
                                    var sampleVals = new List<string>();
                                    if (rows.GetType().GetProperty("Fields")?.GetValue(rows) is System.Collections.IDictionary sampleFieldsDict)
                                    {
                                        foreach (var key in sampleFieldsDict.Keys)
                                        {
                                            var k = key?.ToString() ?? string.Empty;
                                            sampleCols.Add(k);
                                            try
                                            {
                                                var vArr = sampleFieldsDict[key!] as System.Collections.IEnumerable;
                                                if (vArr != null)
                                                {
                                                    var first = vArr.Cast<object>().FirstOrDefault();
                                                    if (first != null)
                                                        sampleVals.Add($"{k}={first}");
                                                }
                                            }
                                            catch { }
                                        }
                                    }
                                    // also check FieldsData style
                                    if (rows.GetType().GetProperty("FieldsData")?.GetValue(rows) is System.Collections.IEnumerable fds)
                                    {
                                        foreach (var fd3 in fds)
                                        {
                                            var ft3 = fd3.GetType();
                                            var nm = ft3.GetProperty("Name")?.GetValue(fd3)?.ToString() ?? ft3.GetProperty("FieldName")?.GetValue(fd3)?.ToString() ?? string.Empty;
                                            if (!string.IsNullOrEmpty(nm)) sampleCols.Add(nm);
                                            try
                                            {
                                                var data = ft3.GetProperty("Data")?.GetValue(fd3) ?? ft3.GetProperty("Values")?.GetValue(fd3);
                                                if (data == null)
                                                {
                                                    var getVals5 = ft3.GetMethod("GetValues");
                                                    if (getVals5 != null)
                                                    {
                                                        try { data = getVals5.Invoke(fd3, null); } catch { }
                                                    }
                                                }
                                                if (data is System.Collections.IEnumerable dataArr)
                                                {
                                                    var first = dataArr.Cast<object>().FirstOrDefault();
                                                    if (first != null) sampleVals.Add($"{nm}={first}");
                                                }
                                            }
                                            catch {}
                                        }
                                    }
                                    if (sampleCols.Count > 0)
                                    {
                                        // Column names are de-duplicated, because the same column
                                        // can appear both in Fields and in FieldsData.
                                        _logger.LogWarning("Milvus 回表调试：可见列名[{0}]，样例[{1}]", string.Join(",", sampleCols.Distinct()), string.Join(";", sampleVals));
                                    }
                                }
                                catch {}

                                // After this warning, control leaves the integer-id branch and
                                // continues to the hit-mapping stage below, with hadHits still
                                // true.
                                _logger.LogWarning("Milvus IntIds 回表未解析到 memory_id/text，expr={0}", queryExpr);
                            }
                        }
                    }
                }
                catch (Exception idsEx)
                {
                    // Only the exception message is logged, and processing continues to the
                    // hit-mapping stage below.
                    _logger.LogWarning("读取搜索 Ids 失败: {0}", idsEx.Message);
                }

                // 回退：尝试从搜索结果读取 Results/Hits
                var mapped = new List<WslContainerd.Milvus.Models.VectorSearchResult>();
                // Hit-mapping stage: reads per-hit objects directly from the search result and
                // takes the score and fields from each hit. Its output, together with the Query
                // fallback, is the only output that goes through the final sort.
                try
                {
                    var resultsType = results.GetType();
                    // 尝试 PropertyInfo "Results" 为 IEnumerable
                    IEnumerable<object>? resultsEnumerable = null;
                    var resultsProp = resultsType.GetProperty("Results") ?? resultsType.GetProperty("Hits");
                    if (resultsProp != null)
                    {
                        // The is-check against IEnumerable<object> succeeds only for sequences
                        // whose elements are reference types. A sequence of value types leaves
                        // resultsEnumerable null, and the enumerator path below is tried instead.
                        if (resultsProp.GetValue(results) is IEnumerable<object> rpEnum)
                            resultsEnumerable = rpEnum;
                    }
                    // 尝试 IEnumerable 接口
                    if (resultsEnumerable == null)
                    {
                        // Looks only for a non-public enumerator, either the explicit IEnumerable
                        // implementation or a private GetEnumerator method. A public GetEnumerator
                        // is not found with these binding flags.
                        var enumerableMethod = resultsType.GetMethod("System.Collections.IEnumerable.GetEnumerator", BindingFlags.NonPublic | BindingFlags.Instance) ?? resultsType.GetMethod("GetEnumerator", BindingFlags.NonPublic | BindingFlags.Instance);
                        if (enumerableMethod != null)
                        {
                            var enumerator = enumerableMethod.Invoke(results, null) as System.Collections.IEnumerator;
                            var collected = new List<object>();
                            // Collects at most 64 non-null items; MoveNext runs before the guard
                            // is checked, so the 65th call ends the loop.
                            int guard = 64;
                            while (enumerator != null && enumerator.MoveNext() && guard-- > 0)
                            {
                                if (enumerator.Current != null) collected.Add(enumerator.Current);
                            }
                            if (collected.Count > 0) resultsEnumerable = collected;
                        }
                    }

                    if (resultsEnumerable != null)
                    {
                        foreach (var r in resultsEnumerable)
                        {
                            var type = r.GetType();
                            float score = 0;
                            // Score or Distance is converted to float through text. When the value
                            // cannot be parsed, TryParse leaves score at 0.
                            var scoreProp = type.GetProperty("Score") ?? type.GetProperty("Distance");
                            if (scoreProp != null)
                            {
                                var sVal = scoreProp.GetValue(r);
                                if (sVal != null)
                                    float.TryParse(sVal.ToString(), out score);
                            }

                            string memId = string.Empty; string text = string.Empty;
                            // 优先字典 Fields
                            var fieldsProp = type.GetProperty("Fields") ?? type.GetProperty("OutputFields") ?? type.GetProperty("Entity");
                            var fieldsObj = fieldsProp?.GetValue(r);
                            var dict = fieldsObj as System.Collections.IDictionary;
                            // When fields form a dictionary, memory_id and text keys are matched
                            // ignoring case. A null value keeps the value read so far.
                            if (dict != null)
                            {
                                foreach (System.Collections.DictionaryEntry de in dict)
                                {
                                    var k = de.Key?.ToString();
                                    if (string.Equals(k, "memory_id", StringComparison.OrdinalIgnoreCase)) memId = de.Value?.ToString() ?? memId;
                                    if (string.Equals(k, "text", StringComparison.OrdinalIgnoreCase)) text = de.Value?.ToString() ?? text;
                                }
                            }
                            else if (fieldsObj != null)
                            {
                                // 反射读取具体属性
                                var ft = fieldsObj.GetType();
                                // When fields form a plain object, three spellings of each
                                // property name are tried in order.
                                var memProp = ft.GetProperty("memory_id") ?? ft.GetProperty("MemoryId") ?? ft.GetProperty("MEMORY_ID");
                                var textProp = ft.GetProperty("text") ?? ft.GetProperty("Text") ?? ft.GetProperty("TEXT");
                                if (memProp != null) memId = memProp.GetValue(fieldsObj)?.ToString() ?? memId;
                                if (textProp != null) text = textProp.GetValue(fieldsObj)?.ToString() ?? text;
                                // 兜底：匹配包含 memory 和 id 的属性
                                if (string.IsNullOrEmpty(memId))
                                {
                                    // If no named property matched, the first public property
                                    // whose lowercased name contains both "memory" and "id" and
                                    // has a non-empty value supplies memId.
                                    foreach (var p in ft.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                                    {
                                        var pn = p.Name.ToLowerInvariant();
                                        if (pn.Contains("memory") && pn.Contains("id"))
                                        {
                                            var val = p.GetValue(fieldsObj)?.ToString();
                                            if (!string.IsNullOrEmpty(val)) { memId = val; break; }
                                        }
                                    }
                                }
                            }

                            // Every enumerated hit is added, even when no memory_id was found, so
                            // a hit with an empty memory_id still counts and prevents the Query
                            // fallback from running.
                            mapped.Add(new WslContainerd.Milvus.Models.VectorSearchResult
                            {
                                Id = 0,
                                Score = score,
                                Vector = Array.Empty<float>(),
                                Metadata = new Dictionary<string, object>
                                {
                                    ["memory_id"] = memId,
                                    ["text"] = text
                                }
                            });
                        }
                    }
                }
                catch (Exception exMap)
                {
                    // Rows mapped before the exception stay in the list, and the method continues
                    // with them.
                    _logger.LogWarning("Milvus 搜索结果解析失败，返回空结果以避免中断: {0}", exMap.Message);
                }

                // If the search returned hits but none could be mapped, the method falls back to
                // returning up to topK rows that have a non-empty memory_id and match the search
                // filter. These rows are not ranked by similarity.
                if (mapped.Count == 0 && hadHits)
                {
                    // 如果搜索解析失败，尝试通过 Query 回退拉取少量记录
                    try
                    {
                        // Runs only when ids were read but no hit could be mapped. It returns rows
                        // that merely match the filter and have a memory_id, not nearest
                        // neighbours.
                        var queryParams = new QueryParameters();
                        queryParams.OutputFields.Add("memory_id");
                        queryParams.OutputFields.Add("text");
                        // The same limit formula as the id lookup: at least ten rows, otherwise
                        // three times topK.
                        queryParams.Limit = Math.Max(10, topK * 3);
                        // Wraps a caller filter in parentheses after the non-empty memory_id test.
                        // For example, "score > 1" becomes "memory_id != '' && (score > 1)".
                        var qrows = await collection.QueryAsync(string.IsNullOrWhiteSpace(filter) ? "memory_id != ''" : $"memory_id != '' && ({filter})", queryParams);
                        // Only a Results property and dictionary-shaped fields are understood
                        // here. Any other layout leaves the result empty, without a warning.
                        var rowsProp = qrows.GetType().GetProperty("Results");
                        if (rowsProp != null && rowsProp.GetValue(qrows) is System.Collections.IEnumerable qresults)
                        {
                            int total = 0; int added = 0;
                            foreach (var r in qresults)
                            {
                                total++;
                                var rt = r.GetType();
                                var fields = (rt.GetProperty("Fields") ?? rt.GetProperty("OutputFields") ?? rt.GetProperty("Entity"))?.GetValue(r);
                                string memId = string.Empty, text = string.Empty;
                                if (fields is System.Collections.IDictionary d)
                                {
                                    foreach (System.Collections.DictionaryEntry de in d)
                                    {
                                        var k = de.Key?.ToString();
                                        if (string.Equals(k, "memory_id", StringComparison.OrdinalIgnoreCase)) memId = de.Value?.ToString() ?? memId;
                                        if (string.Equals(k, "text", StringComparison.OrdinalIgnoreCase)) text = de.Value?.ToString() ?? text;
                                    }
                                }
                                if (!string.IsNullOrEmpty(memId))
                                {
                                    mapped.Add(new WslContainerd.Milvus.Models.VectorSearchResult
                                    {
                                        Id = 0,
                                        Score = 0,
                                        Vector = Array.Empty<float>(),
                                        Metadata = new Dictionary<string, object> { ["memory_id"] = memId, ["text"] = text }
                                    });
                                    // Stops once topK rows have been added. Rows without a
                                    // memory_id are counted in total but not added.
                                    if (++added >= topK) break;
                                }
                            }
                            // Logs how many rows the query returned against how many were taken.
                            _logger.LogInformation("Milvus Query 回退行数: {0}, 取用: {1}", total, mapped.Count);
                        }
                    }
                    catch (Exception qex)
                    {
                        _logger.LogWarning("Milvus Query 回退失败: {0}", qex.Message);
                    }
                }

                // Results are sorted by Score from lowest to highest. Rows from the query fallback
                // all have a score of 0, so their relative order follows the stable sort.
                var finalResults = mapped
                    .OrderBy(r => r.Score)
                    .Take(topK)
                    .ToList();
                // Only the first five non-empty memory_id values go into the log line.
                var memIdPreview = string.Join(",", finalResults
                    .Select(r => r.Metadata.TryGetValue("memory_id", out var m) ? (m?.ToString() ?? "") : "")
                    .Where(s => !string.IsNullOrEmpty(s))
                    .Take(5));
                _logger.LogInformation("向量搜索完成: {0}, 命中: {1}, memory_ids: [{2}]", collectionName, finalResults.Count, memIdPreview);
                // Take limits the output to topK rows, so a topK of zero or less returns an empty
                // array here even when hits were mapped.
                return finalResults.ToArray();
            }
            catch (Exception ex)
            {
                // Callers get an empty array both when nothing matched and when the search failed.
                // Only this error log tells the two apart.
                _logger.LogError(ex, "搜索向量时发生异常: {CollectionName}", collectionName);
                return Array.Empty<WslContainerd.Milvus.Models.VectorSearchResult>();
            }
        }
    }
}
