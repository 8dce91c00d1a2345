// Stand-in for MilvusClient of the Milvus.Client package (not served here) and for the Milvus
// server behind it: collections live in a static in-process store keyed by the channel's address
// and the collection name, so every client built for the same address sees the same data.
using System.Collections.Concurrent;
using Grpc.Net.Client;

namespace Milvus.Client;

public sealed class MilvusClient
{
    internal static readonly ConcurrentDictionary<string, StoredCollection> Store = new();

    private readonly string _address;

    public MilvusClient(GrpcChannel channel) => _address = channel.Target;

    internal string Key(string collectionName) => _address + "/" + collectionName;

    /// <summary>The in-process server is up whenever this process runs.</summary>
    public Task<MilvusHealthState> HealthAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(new MilvusHealthState(true, "in-process store at " + _address));

    public Task<IReadOnlyList<MilvusCollectionInfo>> ListCollectionsAsync(CancellationToken cancellationToken = default)
    {
        var prefix = _address + "/";
        IReadOnlyList<MilvusCollectionInfo> list = Store.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal))
            .Select(k => new MilvusCollectionInfo(k[prefix.Length..])).ToList();
        return Task.FromResult(list);
    }

    public Task<bool> HasCollectionAsync(string collectionName, CancellationToken cancellationToken = default)
        => Task.FromResult(Store.ContainsKey(Key(collectionName)));

    public Task<MilvusCollection> CreateCollectionAsync(string collectionName, CollectionSchema schema,
        ConsistencyLevel consistencyLevel = ConsistencyLevel.Session, int shardsNum = 1, CancellationToken cancellationToken = default)
    {
        if (schema.Fields.Count(f => f.IsPrimaryKey) != 1)
            throw new InvalidOperationException($"collection {collectionName}: schema needs exactly one primary key field");
        if (!Store.TryAdd(Key(collectionName), new StoredCollection(collectionName, schema)))
            throw new InvalidOperationException($"collection {collectionName} already exists");
        return Task.FromResult(GetCollection(collectionName));
    }

    public MilvusCollection GetCollection(string collectionName) => new(this, collectionName);
}
