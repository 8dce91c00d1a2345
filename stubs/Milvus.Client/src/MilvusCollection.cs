// Stand-in for MilvusCollection of the Milvus.Client package (not served here): real insert,
// delete, query and exhaustive nearest-neighbour search over the rows kept in the in-process
// store; flush, index creation and load are state changes on the stored collection.
namespace Milvus.Client;

internal sealed class StoredCollection(string name, CollectionSchema schema)
{
    public string Name { get; } = name;
    public CollectionSchema Schema { get; } = schema;
    public List<Dictionary<string, object>> Rows { get; } = new();
    public Dictionary<string, (string IndexName, IndexType Type, SimilarityMetricType Metric)> Indexes { get; } = new();
    /// <summary>
    /// Auto ids count up from 1 here. Milvus generates large int64 ids of its own instead.
    /// </summary>
    public long NextId { get; set; } = 1;
    public int Unflushed { get; set; }
    public bool Loaded { get; set; }

    public FieldSchema Field(string name) => Schema.Fields.FirstOrDefault(f => f.Name == name)
        ?? throw new InvalidOperationException($"field {name} does not exist in collection {Name}");
}

public sealed class MilvusCollection
{
    private readonly MilvusClient _client;

    internal MilvusCollection(MilvusClient client, string name) => (_client, Name) = (client, name);

    private string Name { get; }

    private StoredCollection Stored => MilvusClient.Store.TryGetValue(_client.Key(Name), out var c)
        ? c : throw new InvalidOperationException($"collection {Name} not found");

    private StoredCollection Loaded()
    {
        var c = Stored;
        return c.Loaded ? c : throw new InvalidOperationException($"collection {Name} not loaded");
    }

    /// <summary>
    /// partitionName is ignored in this stub and every row goes into the one Rows list, unlike
    /// Milvus, which inserts into the named partition.
    /// </summary>
    public Task InsertAsync(IReadOnlyList<FieldData> data, string? partitionName = null, CancellationToken cancellationToken = default)
    {
        var c = Stored;
        lock (c)
        {
            var count = data.Count == 0 ? 0 : data[0].RowCount;
            if (data.Any(d => d.RowCount != count)) throw new InvalidOperationException("field columns differ in length");
            foreach (var f in c.Schema.Fields.Where(f => !f.AutoId && data.All(d => d.Name != f.Name)))
                throw new InvalidOperationException($"field {f.Name} is missing from the insert");
            var rows = Enumerable.Range(0, count).Select(_ => new Dictionary<string, object>()).ToList();
            foreach (var column in data)
            {
                var field = c.Field(column.Name);
                if (field.AutoId) throw new InvalidOperationException($"field {field.Name} is filled automatically");
                for (var i = 0; i < count; i++)
                {
                    var value = column.GetValue(i);
                    if (field.DataType == MilvusDataType.VarChar && ((string)value).Length > field.MaxLength)
                        throw new InvalidOperationException($"{field.Name} longer than {field.MaxLength}");
                    if (field.DataType == MilvusDataType.FloatVector && ((float[])value).Length != field.Dimension)
                        throw new InvalidOperationException($"{field.Name} dimension {((float[])value).Length} != {field.Dimension}");
                    rows[i][field.Name] = value;
                }
            }
            var pk = c.Schema.Fields.First(f => f.IsPrimaryKey);
            if (pk.AutoId) foreach (var row in rows) row[pk.Name] = c.NextId++;
            c.Rows.AddRange(rows);
            c.Unflushed += count;
        }
        return Task.CompletedTask;
    }

    public Task DeleteAsync(string expression, CancellationToken cancellationToken = default)
    {
        var c = Stored;
        lock (c)
        {
            var match = FilterExpression.Parse(expression, c);
            c.Unflushed += c.Rows.RemoveAll(r => match(r));
        }
        return Task.CompletedTask;
    }

    public Task FlushAsync(CancellationToken cancellationToken = default)
    {
        var c = Stored;
        lock (c) c.Unflushed = 0;
        return Task.CompletedTask;
    }

    /// <summary>Returns once no unflushed change is left; without a flush it times out.</summary>
    public async Task WaitForFlushAsync(TimeSpan waitingInterval, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        for (var waited = TimeSpan.Zero; Stored.Unflushed > 0; waited += waitingInterval)
        {
            if (waited >= timeout) throw new TimeoutException($"collection {Name} not flushed within {timeout}");
            await Task.Delay(waitingInterval, cancellationToken);
        }
    }

    /// <summary>One index per vector field; asking again for the same index is a no-op, a different one fails.</summary>
    public Task CreateIndexAsync(string fieldName, IndexType indexType, SimilarityMetricType metricType,
        string indexName, IDictionary<string, string> extraParams, CancellationToken cancellationToken = default)
    {
        // extraParams is ignored and nothing is built here. In Milvus these values set the index's
        // build parameters, such as nlist for IVF_FLAT.
        var c = Stored;
        lock (c)
        {
            if (c.Field(fieldName).DataType != MilvusDataType.FloatVector)
                throw new InvalidOperationException($"field {fieldName} is not a vector field");
            var wanted = (indexName, indexType, metricType);
            if (c.Indexes.TryGetValue(fieldName, out var existing) && existing != wanted)
                throw new InvalidOperationException($"field {fieldName} already has index {existing.IndexName}");
            c.Indexes[fieldName] = wanted;
        }
        return Task.CompletedTask;
    }

    /// <summary>Indexes build at once here, so this only checks that the index exists.</summary>
    public Task WaitForIndexBuildAsync(string fieldName, string indexName, TimeSpan waitingInterval, TimeSpan timeout,
        IProgress<double>? progress = null, CancellationToken cancellationToken = default)
        => Stored.Indexes.TryGetValue(fieldName, out var index) && index.IndexName == indexName
            ? Task.CompletedTask
            : throw new InvalidOperationException($"index {indexName} on {fieldName} not found");

    /// <summary>Loading needs an index on every vector field; search and query need a loaded collection.</summary>
    public Task LoadAsync(CancellationToken cancellationToken = default)
    {
        var c = Stored;
        lock (c)
        {
            var unindexed = c.Schema.Fields.FirstOrDefault(f => f.DataType == MilvusDataType.FloatVector && !c.Indexes.ContainsKey(f.Name));
            if (unindexed != null) throw new InvalidOperationException($"index not found on {unindexed.Name}, cannot load {Name}");
            c.Loaded = true;
        }
        return Task.CompletedTask;
    }

    public Task DropAsync(CancellationToken cancellationToken = default)
    {
        if (!MilvusClient.Store.TryRemove(_client.Key(Name), out _)) throw new InvalidOperationException($"collection {Name} not found");
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<FieldData>> QueryAsync(string expression, QueryParameters? parameters = null, CancellationToken cancellationToken = default)
    {
        var c = Loaded();
        lock (c)
        {
            var match = FilterExpression.Parse(expression, c);
            var rows = c.Rows.Where(match).Take(parameters?.Limit ?? int.MaxValue).ToList();
            // Only the named output fields come back here, so an empty list gives no columns.
            // Milvus also returns the primary key field with query results.
            return Task.FromResult(Columns(c, parameters?.OutputFields ?? new List<string>(), rows));
        }
    }

    public Task<SearchResults> SearchAsync<T>(string vectorFieldName, IReadOnlyList<ReadOnlyMemory<T>> vectors,
        SimilarityMetricType metricType, int limit, SearchParameters? parameters = null, CancellationToken cancellationToken = default)
    {
        if (typeof(T) != typeof(float)) throw new NotSupportedException("only float vectors are stored");
        var c = Loaded();
        lock (c)
        {
            var field = c.Field(vectorFieldName);
            if (field.DataType != MilvusDataType.FloatVector) throw new InvalidOperationException($"field {vectorFieldName} is not a vector field");
            var match = FilterExpression.Parse(parameters?.Expression, c);
            var candidates = c.Rows.Where(match).ToList();
            var hits = new List<(Dictionary<string, object> Row, float Score)>();
            foreach (var query in vectors.Select(v => ((ReadOnlyMemory<float>)(object)v).ToArray()))
            {
                if (query.Length != field.Dimension) throw new InvalidOperationException($"query dimension {query.Length} != {field.Dimension}");
                var scored = candidates.Select(r => (Row: r, Score: Score(metricType, query, (float[])r[field.Name])));
                hits.AddRange((metricType == SimilarityMetricType.L2 ? scored.OrderBy(h => h.Score) : scored.OrderByDescending(h => h.Score)).Take(limit));
            }
            var pk = c.Schema.Fields.First(f => f.IsPrimaryKey);
            var ids = pk.DataType == MilvusDataType.Int64
                ? new MilvusIds { LongIds = hits.Select(h => (long)h.Row[pk.Name]).ToList() }
                : new MilvusIds { StringIds = hits.Select(h => (string)h.Row[pk.Name]).ToList() };
            var columns = Columns(c, parameters?.OutputFields ?? new List<string>(), hits.Select(h => h.Row).ToList());
            return Task.FromResult(new SearchResults(ids, hits.Select(h => h.Score).ToList(), columns));
        }
    }

    private static float Score(SimilarityMetricType metric, float[] a, float[] b)
    {
        double dot = 0, na = 0, nb = 0, l2 = 0;
        for (var i = 0; i < a.Length; i++)
        {
            dot += a[i] * b[i]; na += a[i] * a[i]; nb += b[i] * b[i]; l2 += (a[i] - b[i]) * (a[i] - b[i]);
        }
        // For L2 the stub takes the square root of the summed squared differences. Milvus reports
        // L2 without that root, so the numbers differ, though the order of hits does not.
        return metric switch
        {
            SimilarityMetricType.L2 => (float)Math.Sqrt(l2),
            _ => na == 0 || nb == 0 ? 0f : (float)(dot / Math.Sqrt(na * nb)),
        };
    }

    private static IReadOnlyList<FieldData> Columns(StoredCollection c, IEnumerable<string> names, List<Dictionary<string, object>> rows)
        => names.Select(name => c.Field(name) switch
        {
            { DataType: MilvusDataType.Int64 } => (FieldData)new FieldData<long>(name, rows.Select(r => (long)r[name]).ToList()),
            { DataType: MilvusDataType.VarChar } => new FieldData<string>(name, rows.Select(r => (string)r[name]).ToList()),
            _ => new FloatVectorFieldData(name, rows.Select(r => new ReadOnlyMemory<float>((float[])r[name])).ToList()),
        }).ToList();
}
