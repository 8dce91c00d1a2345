/*
 * Drives the shared Milvus service through its main jobs. The first test starts the container and
 * its dependencies, then runs the self-check and the old-data cleanup, and finally confirms that a
 * newly built service also sees the running container. The other two tests each work in a
 * throwaway collection named with a fresh GUID, so tests in the shared fixture never see each
 * other's rows. Each one inserts or upserts small 4-dimensional vectors, searches, deletes by
 * memory id or by document, and drops the collection. The drop is reached only if every earlier
 * assertion passed.
 */
using WslContainerd.Milvus;
using WslContainerd.Milvus.Models;
using Xunit;

namespace Sydario.Tests.Milvus;

[Collection("Milvus")]
public class MilvusJobTests(MilvusFixture fx)
{
    private IMilvusService Milvus => fx.Service;

    [Fact]
    public async Task Start_WithDependenciesOnWslStandIn_PassesSelfCheck()
    {
        // StartAsync has to succeed before IsRunningAsync and SelfCheckAsync can mean anything.
        // The log is passed as the failure message.
        Assert.True(await Milvus.StartAsync(fx.Log.Add), string.Join("\n", fx.Log));
        Assert.True(await Milvus.IsRunningAsync());
        Assert.True(await Milvus.SelfCheckAsync(fx.Log.Add), string.Join("\n", fx.Log));
        // The log must contain this exact line, which names the diagnostic collection
        // wslcontainerd_e2e_check.
        Assert.Contains("✅ 诊断集合 wslcontainerd_e2e_check 读写探测通过", fx.Log);
        // 006 cleans old data next: the probe's 32-hex memory_id rows are found and deleted.
        Assert.True(await Milvus.CleanupOldDataAsync(fx.Log.Add));
        // The cleanup summary line is matched by its prefix and its suffix only, so the counts
        // between them can vary while the failure count must be zero.
        Assert.True(fx.Log.Any(l => l.StartsWith("🎉 删除完成") && l.EndsWith("失败 0 条")), string.Join("\n", fx.Log));

        // A service built after the program restarts sees the running container, so it can also stop it.
        Assert.True(await new MilvusService(new TestLogger(fx.Log), fx.Wsl.Runtime, fx.Options).IsRunningAsync());
    }

    [Fact]
    public async Task MemoryVectors_InsertSearchNearestFirst_DeleteByMemoryIdRemovesOne()
    {
        // The "N" format gives 32 hex digits with no hyphens, so the name holds only letters,
        // digits and an underscore.
        var collection = "mem_" + Guid.NewGuid().ToString("N");
        // The dimension 4 must match the length of every vector inserted below.
        Assert.True(await Milvus.CreateCollectionAsync(collection, 4));
        Assert.True(await Milvus.LoadCollectionAsync(collection));
        var ids = new[] { Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), Guid.NewGuid().ToString() };
        // Against the query [0,1,0,0], the second vector is an exact match, the third lies close
        // to the same axis, and the first is orthogonal. That gives the nearest-first order
        // ids[1], ids[2], ids[0].
        Assert.True(await Milvus.InsertVectorsAsync(collection,
            [[1, 0, 0, 0], [0, 1, 0, 0], [0, 0.9f, 0.1f, 0]],
            ids.Select((id, i) => new Dictionary<string, object> { ["memory_id"] = id, ["text"] = "t" + i }).ToArray()));

        // With topK 2, only the two nearest rows come back.
        var hits = await Milvus.SearchVectorsAsync(collection, [0, 1, 0, 0], topK: 2);
        Assert.Equal([ids[1], ids[2]], hits.Select(h => h.Metadata["memory_id"]));
        Assert.Equal("t1", hits[0].Metadata["text"]);
        // An exact match scores 1, and the next assertion requires higher scores first. For
        // example, inner products with the query would be 1, 0.9 and 0.
        Assert.Equal(1f, hits[0].Score);
        // Id is the row key returned by the search and must be positive. memory_id is read from
        // Metadata, not from Id.
        Assert.True(hits[0].Score > hits[1].Score && hits.All(h => h.Id > 0));

        Assert.True(await Milvus.DeleteInCollectionByMemoryIdAsync(collection, ids[1]));
        // After the delete only two rows remain, so topK 5 returns two: ids[2] and then the
        // orthogonal ids[0].
        hits = await Milvus.SearchVectorsAsync(collection, [0, 1, 0, 0], topK: 5);
        Assert.Equal([ids[2], ids[0]], hits.Select(h => h.Metadata["memory_id"]));
        Assert.True(await Milvus.DropCollectionAsync(collection));
    }

    [Fact]
    public async Task KnowledgeChunks_UpsertSearchPerUser_DeleteLimitedToOneDocument()
    {
        var collection = "kb_" + Guid.NewGuid().ToString("N");
        Assert.True(await Milvus.EnsureKnowledgeCollectionAsync(collection, 4));
        string docA = Guid.NewGuid().ToString(), docB = Guid.NewGuid().ToString();
        KnowledgeChunkVectorRow Row(string chunk, string user, string doc, params float[] v)
            => new() { ChunkId = chunk, UserId = user, DocumentId = doc, EmbeddingModel = "m", Vector = v };
        // User u1 owns a1 and a2 in docA and b1 in docB. User u2's c1 also sits in docB and equals
        // the query vector exactly.
        Assert.True(await Milvus.UpsertKnowledgeChunksAsync(collection,
        [
            Row("a1", "u1", docA, 1, 0, 0, 0), Row("a2", "u1", docA, 0, 1, 0, 0),
            Row("b1", "u1", docB, 0, 0, 1, 0), Row("c1", "u2", docB, 0, 1, 0, 0),
        ]));

        // Filtering by u1 leaves out c1 even though it is an exact match. The result is a2 at
        // distance 0, followed by the two orthogonal chunks a1 and b1.
        var hits = await Milvus.SearchKnowledgeChunksAsync(collection, [0, 1, 0, 0], 5, "u1");
        Assert.Equal(["a2", "a1", "b1"], hits.Select(h => h.ChunkId));
        Assert.Equal(docA, hits[0].DocumentId);
        // Knowledge hits report Distance rather than Score, so lower means nearer and an exact
        // match is 0.
        Assert.Equal(0f, hits[0].Distance);

        // Deleting docA removes a1 and a2 only. b1 in docB stays, and so does u2's c1.
        Assert.True(await Milvus.DeleteKnowledgeChunksByDocumentAsync(collection, docA));
        hits = await Milvus.SearchKnowledgeChunksAsync(collection, [0, 1, 0, 0], 5, "u1");
        Assert.Equal(["b1"], hits.Select(h => h.ChunkId));
        Assert.True(await Milvus.DropCollectionAsync(collection));
    }
}
