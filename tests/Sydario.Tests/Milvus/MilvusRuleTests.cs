/*
 * Pins down edge rules of the shared Milvus service. Deleting by memory_id must match ids
 * containing quotes and backslashes exactly, knowledge search clamps topK and needs a non-blank
 * user, and the UUID sample check works on a 768-dimension memory collection. Every test uses its
 * own GUID-named collection and drops it at the end.
 */
using WslContainerd.Milvus;
using WslContainerd.Milvus.Models;
using Xunit;

namespace Sydario.Tests.Milvus;

[Collection("Milvus")]
public class MilvusRuleTests(MilvusFixture fx)
{
    private IMilvusService Milvus => fx.Service;

    [Theory]
    [InlineData("a\"b")]
    [InlineData("a\\b")]
    [InlineData("a\\\"b")]
    public async Task DeleteByMemoryId_EscapesQuotesAndBackslashes_RemovesExactlyThatRow(string target)
    {
        // The collection is not created first, and the test expects InsertVectorsAsync to succeed
        // as it is.
        var collection = "esc_" + Guid.NewGuid().ToString("N");
        // Each target sits beside near-identical ids. A delete that mishandled escaping would
        // remove the wrong row, more than one row, or nothing.
        string[] ids = ["a\"b", "a\\b", "a\\\"b", "ab"];
        // Every row gets the same vector [1,0], so a search returns all remaining rows regardless
        // of distance.
        Assert.True(await Milvus.InsertVectorsAsync(collection, ids.Select(_ => new float[] { 1, 0 }).ToArray(),
            ids.Select(id => new Dictionary<string, object> { ["memory_id"] = id }).ToArray()));

        Assert.True(await Milvus.DeleteInCollectionByMemoryIdAsync(collection, target));

        var left = await Milvus.SearchVectorsAsync(collection, [1, 0], topK: 10);
        // Both sides are sorted because rows with equal scores come back in no defined order.
        Assert.Equal(ids.Where(id => id != target).Order(), left.Select(h => (string)h.Metadata["memory_id"]).Order());
        Assert.True(await Milvus.DropCollectionAsync(collection));
    }

    /// <summary>
    /// The collection holds 60 rows for u1. topK 0 gives 8, so zero falls back to a default. topK 3
    /// gives 3, topK 200 is capped at 50, and a blank user " " gives no hits at all.
    /// </summary>
    [Theory]
    [InlineData(0, "u1", 8)]
    [InlineData(3, "u1", 3)]
    [InlineData(200, "u1", 50)]
    [InlineData(5, " ", 0)]
    public async Task SearchKnowledgeChunks_ClampsTopKAndNeedsUser(int topK, string userId, int expected)
    {
        var collection = "kbk_" + Guid.NewGuid().ToString("N");
        Assert.True(await Milvus.EnsureKnowledgeCollectionAsync(collection, 2));
        // Sixty rows exceed the cap of 50, so the upper clamp becomes visible.
        Assert.True(await Milvus.UpsertKnowledgeChunksAsync(collection, Enumerable.Range(0, 60)
            .Select(i => new KnowledgeChunkVectorRow { ChunkId = "c" + i, UserId = "u1", DocumentId = "d", Vector = [i, 1] }).ToList()));

        Assert.Equal(expected, (await Milvus.SearchKnowledgeChunksAsync(collection, [0, 1], topK, userId)).Length);
        Assert.True(await Milvus.DropCollectionAsync(collection));
    }

    [Fact]
    public async Task UuidSampleCheck_SearchesTheVectorFieldOfTheMemoryCollection()
    {
        var collection = "uuid_" + Guid.NewGuid().ToString("N");
        Assert.True(await Milvus.CreateCollectionAsync(collection, 768));
        // A 768-length vector with a single 1 in its first slot, matching the collection's
        // dimension.
        var vector = new float[768];
        vector[0] = 1;
        Assert.True(await Milvus.InsertVectorsAsync(collection, [vector],
            [new Dictionary<string, object> { ["memory_id"] = Guid.NewGuid().ToString() }]));

        var log = new List<string>();
        // The log gathered by the check is the failure message.
        Assert.True(await Milvus.EnsureUuidSampleReadyAsync(collection, logCallback: log.Add), string.Join("\n", log));
        Assert.True(await Milvus.DropCollectionAsync(collection));
    }
}
