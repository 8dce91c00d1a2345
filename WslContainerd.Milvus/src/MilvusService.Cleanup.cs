/*
 * Removes leftover records from the Milvus collection "wslcontainerd_e2e_check", reporting each
 * step both to an optional caller callback and to the service logger. CleanupMilvusDataAsync
 * connects, returns early if the collection is absent, then reads up to 1000 "memory_id" values
 * and sorts them by length and hyphen into 36-character and 32-character groups. If any
 * 32-character ids were found, each is deleted by its own expression and the collection is flushed
 * once. If none were found but 36-character ids exist, every record with a non-empty memory_id is
 * deleted instead. QueryAllMemoryIdsAsync is a separate helper that collects memory_id strings,
 * first by query and then, if that yields nothing, by a vector search.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Milvus.Client;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.Logging.Abstractions;
using System.Linq;
using Microsoft.Extensions.Logging;
using WslContainerd.Logging;
using WslContainerd.Services.Abstractions;

namespace WslContainerd.Milvus
{
    /// <summary>
    /// 服务提供者
    /// </summary>
    public partial class MilvusService : IMilvusService, IServiceModule
    {
        /// <summary>
        /// Returns true when the collection is missing, when cleanup finishes, or when only per-id
        /// deletes or the preventive cleanup failed, since those errors are caught and only counted
        /// or logged. Returns false when no client is obtained or any other step throws.
        /// logCallback may be null; every message to it goes through ?.Invoke, so passing null only
        /// silences progress text.
        /// </summary>
        public async Task<bool> CleanupMilvusDataAsync(Action<string>? logCallback)
        {
            try
            {
                // 第一步：清理Milvus数据
                logCallback?.Invoke("🧹 开始清理Milvus中的旧数据...");
                _logger.LogInformation("开始清理Milvus中的旧数据");

                // 检查集合是否存在
                logCallback?.Invoke("📊 正在检查Milvus集合状态...");

                // 直接创建Milvus客户端进行清理
                logCallback?.Invoke("🔌 正在创建Milvus客户端连接...");
                // The connection is made fresh on each call through CreateMilvusClientAsync, and a
                // null result ends the method with false before any collection is touched.
                MilvusClient milvusClient = await CreateMilvusClientAsync();
                if (milvusClient == null)
                {
                    logCallback?.Invoke("❌ 无法创建Milvus客户端连接");
                    _logger.LogError("无法创建Milvus客户端连接");
                    return false;
                }

                logCallback?.Invoke("✅ Milvus客户端连接成功");

                // 检查集合是否存在
                logCallback?.Invoke("📋 正在检查集合是否存在...");
                IReadOnlyList<MilvusCollectionInfo> collections = await milvusClient.ListCollectionsAsync();
                logCallback?.Invoke($"📋 发现 {collections.Count()} 个集合");

                // 检查是否存在目标集合
                if (!collections.Any((MilvusCollectionInfo c) => c.Name == "wslcontainerd_e2e_check"))
                {
                    logCallback?.Invoke("✅ 集合 wslcontainerd_e2e_check 不存在，无需清理");
                    _logger.LogInformation("集合 {CollectionName} 不存在，无需清理", "wslcontainerd_e2e_check");
                    return true;
                }

                logCallback?.Invoke("🔍 找到目标集合: wslcontainerd_e2e_check");
                _logger.LogInformation("找到目标集合: {CollectionName}", "wslcontainerd_e2e_check");

                // 获取集合对象
                logCallback?.Invoke("📊 正在获取集合对象...");
                // GetCollection makes no server call here; a later failure, such as an unloaded
                // collection, surfaces at QueryAsync and lands in the outer catch.
                MilvusCollection collection = milvusClient.GetCollection("wslcontainerd_e2e_check");
                logCallback?.Invoke("✅ 集合对象获取成功");

                // 查询所有数据
                logCallback?.Invoke("🔍 正在查询所有数据...");
                // Only memory_id is requested, so each returned row carries just that field, which
                // is all the classification below needs.
                QueryParameters queryOptions = new QueryParameters();
                queryOptions.OutputFields.Add("memory_id");
                // The query reads at most 1000 rows per call, so at most 1000 ids are classified
                // and deleted per run; any further records stay until the method is called again.
                queryOptions.Limit = 1000;

                logCallback?.Invoke("📊 执行Milvus查询...");
                // The filter "memory_id != ''" matches every record with a non-empty id. The same
                // expression is reused for the preventive delete further down.
                IReadOnlyList<FieldData> dataTable = await collection.QueryAsync("memory_id != ''", queryOptions);
                logCallback?.Invoke("✅ Milvus查询完成");
                _logger.LogInformation("Milvus查询完成，开始分析结果");
                logCallback?.Invoke("🔍 开始分析ID格式...");
                int uuidCount = 0;
                int hexCount = 0;
                List<string> hexIds = new List<string>();
                // The result is examined through reflection, so parsing adapts to whichever shape
                // the runtime object exposes instead of relying on one fixed type.
                Type resultsType = dataTable.GetType();
                // The first branch runs only if the runtime list type has a public "Results"
                // property whose value is enumerable. Otherwise control goes to the else branch,
                // which reads the columns directly.
                IEnumerable? customProperty = resultsType.GetProperty("Results")?.GetValue(dataTable) as IEnumerable;
                if (customProperty != null)
                {
                    logCallback?.Invoke("📊 开始解析查询结果...");
                    int totalRecords = 0;
                    foreach (object record in customProperty)
                    {
                        totalRecords++;

                        // 获取字段数据
                        Type type = record.GetType();
                        // Each row is expected to hold its fields under one of three property
                        // names, tried in order: Fields, then OutputFields, then Entity. A row
                        // with none of them, or whose value is not an IDictionary, leaves memoryId
                        // empty and is counted in totalRecords only.
                        object? fieldsObj = (type.GetProperty("Fields") ?? type.GetProperty("OutputFields") ?? type.GetProperty("Entity"))?.GetValue(record);

                        string memoryId = string.Empty;
                        if (fieldsObj is IDictionary dictionary)
                        {
                            foreach (DictionaryEntry entry in dictionary)
                            {
                                // The key match ignores case, so "Memory_ID" is accepted. The
                                // first matching entry wins and the loop stops.
                                if (string.Equals(entry.Key?.ToString(), "memory_id", StringComparison.OrdinalIgnoreCase))
                                {
                                    memoryId = entry.Value?.ToString() ?? string.Empty;
                                    break;
                                }
                            }
                        }

                        if (!string.IsNullOrEmpty(memoryId))
                        {
                            // The classification checks only length and hyphens, not characters. A
                            // 36-character string with a hyphen, such as the 8-4-4-4-12 grouped
                            // form of a 32-digit value, counts as UUID. A 32-character string with
                            // no hyphen counts as hex and is queued for deletion. Any other length
                            // falls into neither group and is left alone.
                            if (memoryId.Length == 36 && memoryId.Contains("-"))
                            {
                                uuidCount++;
                            }
                            else if (memoryId.Length == 32 && !memoryId.Contains("-"))
                            {
                                hexCount++;
                                hexIds.Add(memoryId);
                            }
                        }
                    }

                    logCallback?.Invoke($"📊 查询结果解析完成，总记录数: {totalRecords}");
                }
                else
                {
                    // found records whether either column-based source was located. If neither was
                    // found, a warning is emitted, and the counts stay zero unless some values
                    // were already counted before an exception.
                    bool found = false;
                    try
                    {
                        // This handles a result object that exposes its columns as a dictionary
                        // from field name to a sequence of values. Each sequence is walked value
                        // by value.
                        var fieldsDictionary = resultsType.GetProperty("Fields")?.GetValue(dataTable) as IDictionary;
                        if (fieldsDictionary != null)
                        {
                            found = true;
                            foreach (var key in fieldsDictionary.Keys)
                            {
                                // Names are normalized by dropping every non-letter, non-digit
                                // character and lowercasing. For example, "Memory_Id", "memoryId"
                                // and "memory-id" all become "memoryid" and match.
                                var normalized = new string((key?.ToString() ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
                                if (normalized != "memoryid" && normalized != "memory_id")
                                    continue;

                                // A matching key whose value is not enumerable, such as a single
                                // scalar, is skipped rather than counted.
                                if (fieldsDictionary[key ?? string.Empty] is not System.Collections.IEnumerable values)
                                    continue;

                                foreach (var value in values)
                                {
                                    var memoryId = value?.ToString();
                                    if (string.IsNullOrEmpty(memoryId))
                                        continue;

                                    if (memoryId.Length == 36 && memoryId.Contains('-'))
                                    {
                                        uuidCount++;
                                    }
                                    else if (memoryId.Length == 32 && !memoryId.Contains('-'))
                                    {
                                        hexCount++;
                                        hexIds.Add(memoryId);
                                    }
                                }
                            }
                        }

                        // If neither FieldsData nor OutputFieldsData exists, the returned list
                        // itself is enumerated. For the IReadOnlyList<FieldData> that QueryAsync
                        // returns, each element is one column.
                        var fieldsDataProperty = resultsType.GetProperty("FieldsData") ?? resultsType.GetProperty("OutputFieldsData");
                        var fieldsData = (fieldsDataProperty?.GetValue(dataTable) ?? dataTable) as System.Collections.IEnumerable;
                        if (fieldsData != null)
                        {
                            found = true;
                            foreach (var fieldData in fieldsData)
                            {
                                var fieldDataType = fieldData.GetType();
                                // The column name is taken from Name, falling back to FieldName.
                                // If neither exists, the empty name normalizes to "" and the
                                // column is skipped.
                                var fieldName = fieldDataType.GetProperty("Name")?.GetValue(fieldData)?.ToString()
                                    ?? fieldDataType.GetProperty("FieldName")?.GetValue(fieldData)?.ToString()
                                    ?? string.Empty;
                                var normalized = new string(fieldName.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
                                if (normalized != "memoryid" && normalized != "memory_id")
                                    continue;

                                // Values are looked for in a Data property, then in a Values
                                // property. A method named GetValues is invoked only when both are
                                // missing or null.
                                var dataValue = fieldDataType.GetProperty("Data")?.GetValue(fieldData)
                                    ?? fieldDataType.GetProperty("Values")?.GetValue(fieldData);
                                if (dataValue == null)
                                {
                                    var getValuesMethod = fieldDataType.GetMethod("GetValues");
                                    if (getValuesMethod != null)
                                    {
                                        try
                                        {
                                            // An exception from GetValues leaves dataValue null,
                                            // so only this column is skipped and the remaining
                                            // columns are still read.
                                            dataValue = getValuesMethod.Invoke(fieldData, null);
                                        }
                                        catch
                                        {
                                            // 忽略单个字段解析异常，继续后续字段
                                        }
                                    }
                                }

                                if (dataValue is not System.Collections.IEnumerable typedValues)
                                    continue;

                                foreach (var value in typedValues)
                                {
                                    var memoryId = value?.ToString();
                                    if (string.IsNullOrEmpty(memoryId))
                                        continue;

                                    if (memoryId.Length == 36 && memoryId.Contains('-'))
                                    {
                                        uuidCount++;
                                    }
                                    else if (memoryId.Length == 32 && !memoryId.Contains('-'))
                                    {
                                        hexCount++;
                                        hexIds.Add(memoryId);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure during reflection parsing is only logged as a warning. The
                        // counts gathered up to that point are kept and used for the deletion
                        // decision below.
                        _logger.LogWarning("Milvus 查询结果增强解析失败: {0}", ex.Message);
                    }

                    if (!found)
                    {
                        logCallback?.Invoke("⚠️ 无法解析查询结果，可能查询失败");
                        _logger.LogWarning("无法解析Milvus查询结果");
                    }
                }

                logCallback?.Invoke("📊 ID格式分析完成:");
                logCallback?.Invoke($"  UUID格式 (36位): {uuidCount}");
                logCallback?.Invoke($"  十六进制格式 (32位): {hexCount}");
                _logger.LogInformation("ID格式分析完成 - UUID格式: {UuidCount}, 十六进制格式: {HexCount}", uuidCount, hexCount);

                // Only the first three hex ids are shown as a sample, so large batches do not
                // flood the callback or the log.
                if (hexCount > 0)
                {
                    logCallback?.Invoke("🔍 发现的十六进制ID样本: " + string.Join(", ", hexIds.Take(3)));
                    _logger.LogInformation("发现的十六进制ID样本: {SampleIds}", string.Join(", ", hexIds.Take(3)));
                }

                // 如果发现十六进制格式的记录，删除它们
                if (hexCount > 0)
                {
                    logCallback?.Invoke($"⚠️  发现 {hexCount} 条十六进制格式的记录，开始清理...");
                    _logger.LogInformation("发现 {HexCount} 条十六进制格式的记录，开始清理", hexCount);

                    int deletedCount = 0;
                    int failedCount = 0;

                    // Each id is deleted with its own request and its own try/catch. One failed
                    // delete increments failedCount and the loop continues with the next id.
                    foreach (string hexId in hexIds)
                    {
                        try
                        {
                            logCallback?.Invoke("🗑️ 正在删除: " + hexId);

                            // 使用删除表达式删除记录
                            string escapedId = hexId.Replace("\\", "\\\\").Replace("\"", "\\\"");
                            // Backslashes are escaped before quotes; reversing the order would
                            // double the backslash added in front of each quote. For example, a"b
                            // becomes a\"b, and the result sits inside a double-quoted string
                            // literal in the Milvus expression.
                            string deleteExpr = $"memory_id == \"{escapedId}\"";
                            await collection.DeleteAsync(deleteExpr);

                            deletedCount++;
                            logCallback?.Invoke("✅ 已删除: " + hexId);
                            _logger.LogDebug("成功删除十六进制ID: {HexId}", hexId);
                        }
                        catch (Exception ex2)
                        {
                            failedCount++;
                            logCallback?.Invoke("❌ 删除失败 " + hexId + ": " + ex2.Message);
                            _logger.LogWarning("删除十六进制ID失败: {HexId}, 错误: {Error}", hexId, ex2.Message);
                        }
                    }

                    logCallback?.Invoke($"🎉 删除完成，成功删除 {deletedCount} 条记录，失败 {failedCount} 条");
                    _logger.LogInformation("删除完成，成功删除 {DeletedCount} 条记录，失败 {FailedCount} 条", deletedCount, failedCount);

                    // 刷新集合
                    logCallback?.Invoke("🔄 正在刷新集合...");
                    // The flush runs once after the whole loop, even if every delete failed. An
                    // exception here is not caught locally and turns the result into false through
                    // the outer catch.
                    await collection.FlushAsync();
                    logCallback?.Invoke("✅ 集合已刷新");
                    _logger.LogInformation("集合已刷新");
                }
                else
                {
                    logCallback?.Invoke("✅ 没有发现需要清理的十六进制格式记录");
                    _logger.LogInformation("没有发现需要清理的十六进制格式记录");

                    // 强制执行一次数据清理，确保数据一致性
                    if (uuidCount > 0)
                    {
                        logCallback?.Invoke("🔧 执行预防性清理，确保数据一致性...");
                        _logger.LogInformation("执行预防性清理，确保数据一致性");

                        // This branch runs only when no 32-character ids were seen and at least
                        // one 36-character id was. The single expression then deletes every record
                        // with a non-empty memory_id, not just those that were classified.
                        try
                        {
                            logCallback?.Invoke("🗑️ 正在执行预防性清理...");
                            await collection.DeleteAsync("memory_id != ''");

                            logCallback?.Invoke("✅ 预防性清理完成");
                            _logger.LogInformation("预防性清理完成");

                            // 刷新集合
                            logCallback?.Invoke("🔄 正在刷新集合...");
                            await collection.FlushAsync();
                            logCallback?.Invoke("✅ 集合已刷新");
                            _logger.LogInformation("集合已刷新");
                        }
                        catch (Exception ex3)
                        {
                            // A failure of the preventive delete or its flush is reported but not
                            // rethrown, so the method still reaches the success message and
                            // returns true.
                            logCallback?.Invoke("⚠️ 预防性清理失败: " + ex3.Message);
                            _logger.LogError(ex3, "预防性清理失败");
                        }
                    }
                }

                logCallback?.Invoke("🎉 Milvus数据清理完成");
                _logger.LogInformation("Milvus数据清理完成");
                return true;
            }
            catch (Exception ex4)
            {
                // The exception is logged with its stack, while the callback receives its type
                // name and message, plus the inner message when one exists, because the callback
                // takes plain text only.
                _logger.LogError(ex4, "清理Milvus数据时发生异常");
                logCallback?.Invoke("❌ 清理过程中发生错误: " + ex4.Message);
                logCallback?.Invoke("❌ 错误详情: " + ex4.GetType().Name + ": " + ex4.Message);
                if (ex4.InnerException != null)
                {
                    logCallback?.Invoke("❌ 内部错误: " + ex4.InnerException.Message);
                }

                return false;
            }
        }

        /// <summary>
        /// Collects non-empty memory_id strings as text, without classifying them. Any exception in
        /// either stage is swallowed, so an empty list means nothing could be read, not that an
        /// error was raised.
        /// </summary>
        private static async Task<List<string>> QueryAllMemoryIdsAsync(MilvusCollection collection, int topK = 500)
        {
            var ids = new List<string>();
            try
            {
                var q = new QueryParameters();
                q.OutputFields.Add("memory_id");
                // topK is clamped to at least 1, so zero or a negative value still requests one
                // row.
                q.Limit = Math.Max(1, topK);
                var res = await collection.QueryAsync("memory_id != ''", q);
                // The query returns one column per output field; each is read by its name.
                System.Collections.IDictionary fields = res.ToDictionary(f => f.Name, f => f.GetType().GetProperty("Data")?.GetValue(f));
                // The dictionary is built from column names, so two columns with the same name
                // make ToDictionary throw. The empty catch below then leaves ids empty and the
                // search fallback runs.
                if (fields != null)
                {
                    foreach (var key in fields.Keys)
                    {
                        // The same normalization as in the cleanup method is used, so any spelling
                        // that reduces to "memoryid" is accepted.
                        var normalized = new string((key?.ToString() ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
                        if (normalized != "memoryid" && normalized != "memory_id") continue;
                        if (fields[key ?? string.Empty] is not System.Collections.IEnumerable col) continue;
                        foreach (var item in col)
                        {
                            var s = item?.ToString();
                            if (!string.IsNullOrEmpty(s)) ids.Add(s);
                        }
                    }
                }
            }
            catch { }
            // The search fallback runs only when the query produced no ids, whether because it
            // threw or because it returned nothing usable.
            if (ids.Count == 0)
            {
                try
                {
                    // The probe is a constant vector with 1536 elements, each 0.001. Its length
                    // has to match the dimension of the collection's "vector" field, otherwise the
                    // search throws and the empty catch leaves ids empty.
                    var vec = Enumerable.Repeat(0.001f, 1536).ToArray();
                    var searchVectors = new List<ReadOnlyMemory<float>> { new ReadOnlyMemory<float>(vec) };
                    var sp = new SearchParameters();
                    sp.OutputFields.Add("memory_id");
                    var limit = Math.Max(1, topK);
                    // nprobe is passed as an extra search parameter with the value "8".
                    sp.ExtraParameters["nprobe"] = "8";
                    // The search asks for the limit nearest rows under L2 distance, so the
                    // fallback returns at most max(1, topK) ids, chosen by distance to the probe
                    // rather than listed in full.
                    var results = await collection.SearchAsync("vector", searchVectors, SimilarityMetricType.L2, limit, sp);
                    var typ = results.GetType();
                    // Hits are looked for under Results, then Hits. Each row is then read the same
                    // way as in the cleanup method, through Fields, OutputFields or Entity.
                    var container = typ.GetProperty("Results") ?? typ.GetProperty("Hits");
                    var rows = container?.GetValue(results) as System.Collections.IEnumerable;
                    if (rows != null)
                    {
                        foreach (var row in rows)
                        {
                            var rowType = row.GetType();
                            var fieldsProp = rowType.GetProperty("Fields") ?? rowType.GetProperty("OutputFields") ?? rowType.GetProperty("Entity");
                            var dict = fieldsProp?.GetValue(row) as System.Collections.IDictionary;
                            if (dict != null)
                            {
                                foreach (System.Collections.DictionaryEntry kv in dict)
                                {
                                    // Keys here are only lowercased, without stripping characters,
                                    // so exactly "memory_id" or "memoryid" in any case matches and
                                    // "memory-id" does not.
                                    var key = kv.Key?.ToString()?.ToLowerInvariant();
                                    if (key == "memory_id" || key == "memoryid")
                                    {
                                        var s = kv.Value?.ToString();
                                        if (!string.IsNullOrEmpty(s)) ids.Add(s);
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }
            }
            // Ids are returned in the order they were read. Duplicates are not removed, and the
            // list is empty when both the query and the search yielded nothing.
            return ids;
        }
    }
}
