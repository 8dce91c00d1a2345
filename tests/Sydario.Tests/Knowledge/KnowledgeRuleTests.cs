/*
 * Checks the knowledge base service's rules on import, integrity, rename and search, using the
 * shared PostgreSQL fixture. xUnit creates a new class instance for each fact, so InitializeAsync
 * builds a fresh KnowledgeTestHost for every fact, with its own temp folder, embedding model and
 * user, and DisposeAsync tears it down. Each fact imports files through that host and then checks
 * what IKnowledgeBaseService or the repository reports.
 */
using Sydario.Knowledge.Models;
using Sydario.Knowledge.Storage;
using Sydario.Tests.PostgreSQL;
using Xunit;

namespace Sydario.Tests.Knowledge;

/// <summary>The knowledge base's rules: duplicates, tampering, unconfirmed conflicts, renames, search filters.</summary>
[Collection("PostgreSQL")]
public sealed class KnowledgeRuleTests(PostgreSQLFixture postgres) : IClassFixture<PostgreSQLFixture>, IAsyncLifetime
{
    /// <summary>
    /// Stays null until InitializeAsync runs, which xUnit calls before each fact.
    /// </summary>
    private KnowledgeTestHost _kb = null!;

    public Task InitializeAsync()
    {
        _kb = new KnowledgeTestHost(postgres);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Deletes the embedding model, disposes the service provider and removes the temp folder, in
    /// that order.
    /// </summary>
    public async Task DisposeAsync() => await _kb.DisposeAsync();

    [Fact]
    public async Task The_same_bytes_under_another_name_are_skipped_as_a_duplicate()
    {
        var id = await _kb.ImportAsync(_kb.Write("a.txt", "Quarterly goals: ship the mobile app."));
        // Calls the service directly instead of the host helper, because that helper asserts
        // Success and this import is expected not to succeed.
        var again = await _kb.Kb.ImportAsync(new KnowledgeImportRequest { SourcePath = _kb.Write("b.txt", "Quarterly goals: ship the mobile app."), UserId = _kb.User });
        // The same text under b.txt is recognised by its content. The import is not a success, it
        // is flagged as skipped, and the returned id points at the document already stored.
        Assert.Equal((false, true, (Guid?)id), (again.Success, again.SkippedDuplicate, again.DocumentId));
    }

    [Fact]
    public async Task A_blob_changed_on_disk_marks_the_document_tampered_and_drops_its_chunks()
    {
        var id = await _kb.ImportAsync(_kb.Write("plan.txt", "Migration plan: move the archive to cold storage in June."));
        // StoredPath is the copy in the blob store, not the source file written under Root.
        var path = (await _kb.Kb.GetAsync(id))!.StoredPath;
        var bytes = await File.ReadAllBytesAsync(path);
        // XOR with 0xFF flips every bit of the last byte, so the stored bytes differ from the
        // imported ones while the length stays the same.
        bytes[^1] ^= 0xFF;
        // Resets attributes such as read-only on the stored blob so that the write below can
        // succeed.
        File.SetAttributes(path, FileAttributes.Normal);
        await File.WriteAllBytesAsync(path, bytes);

        // The document is read again after its blob changed, and the assertions below expect the
        // changed status.
        var doc = (await _kb.Kb.GetAsync(id))!;
        Assert.Equal(("tampered", false), (doc.Status, doc.TrainingEligible));
        // The chunks are checked through the repository itself, so the service layer does not
        // stand between the check and the stored rows.
        Assert.Empty(await _kb.Host.Get<KnowledgeRepository>().GetChunksForDocumentAsync(id));

        // Importing the clean file again makes a new document; the tampered copy is no duplicate.
        Assert.NotEqual(id, await _kb.ImportAsync(_kb.Write("plan.txt", "Migration plan: move the archive to cold storage in June.")));
    }

    [Fact]
    public async Task A_similar_file_without_a_conflict_callback_is_refused()
    {
        // The second file is this text plus one sentence, close enough to be judged similar to the
        // first.
        const string text = "Security rules: lock the screen, rotate passwords every ninety days, report phishing to the desk.";
        await _kb.ImportAsync(_kb.Write("security.txt", text));
        // The request sets no conflict callback, so there is no way to confirm going ahead with
        // the similar file.
        var result = await _kb.Kb.ImportAsync(new KnowledgeImportRequest { SourcePath = _kb.Write("security-v2.txt", text + " Use a hardware key."), UserId = _kb.User });
        // Being refused means the result is neither a success nor a cancellation.
        Assert.False(result.Success || result.Cancelled);
        // The message begins with a fixed prefix that names the existing file security.txt, before
        // the similarity figure.
        Assert.StartsWith("与已有文档「security.txt」相似度约", result.Message);
    }

    [Fact]
    public async Task A_rename_keeps_the_extension_and_refuses_another_one()
    {
        var id = await _kb.ImportAsync(_kb.Write("draft.txt", "Draft of the annual letter to shareholders."));
        // A name with a different extension is refused, with a message that names the required
        // .txt extension.
        var refused = await _kb.Kb.RenameAsync(id, _kb.User, "letter.pdf");
        Assert.Equal((false, "扩展名必须保持为 .txt。"), (refused.Success, refused.Message));
        // A different user id cannot rename the document, even with a valid name.
        Assert.False((await _kb.Kb.RenameAsync(id, "someone-else", "letter")).Success);
        // A name without an extension is accepted, and .txt is appended, as the next assertion
        // shows.
        Assert.True((await _kb.Kb.RenameAsync(id, _kb.User, "letter")).Success);
        Assert.Equal("letter.txt", (await _kb.Kb.GetAsync(id))!.OriginalFilename);
    }

    [Fact]
    public async Task A_search_whose_words_match_nothing_keeps_its_document_filter_in_the_fallback()
    {
        var lighthouse = await _kb.ImportAsync(_kb.Write("lighthouse.txt", "The lighthouse on the north cape was lit in 1871 and automated in 1986."));
        var orchard = await _kb.ImportAsync(_kb.Write("orchard.txt", "The orchard grows twelve apple varieties and is pruned every February."));

        // The query's words appear in neither document. Hits still come back, and every one of
        // them belongs to the single document listed in DocumentIds.
        var cited = await _kb.Kb.SearchAsync(new KnowledgeSearchQuery { UserId = _kb.User, Query = "灯塔是哪一年建成的？", DocumentIds = [lighthouse] });
        Assert.NotEmpty(cited);
        Assert.All(cited, h => Assert.Equal(lighthouse, h.DocumentId));

        // A filter whose only id matches no document returns nothing, instead of dropping the
        // filter.
        Assert.Empty(await _kb.Kb.SearchAsync(new KnowledgeSearchQuery { UserId = _kb.User, Query = "灯塔是哪一年建成的？", DocumentIds = [Guid.NewGuid()] }));

        // A filename keyword that matches no file, with no document filter, returns hits from each
        // of the user's documents.
        var unfiltered = await _kb.Kb.SearchAsync(new KnowledgeSearchQuery { UserId = _kb.User, FilenameKeyword = "volcano" });
        // Distinct keeps the order in which ids first appear, so this also fixes the ranking:
        // orchard, imported second, comes before lighthouse.
        Assert.Equal(new[] { orchard, lighthouse }, unfiltered.Select(h => h.DocumentId).Distinct());
        // Every hit from this path carries the same score of 0.5.
        Assert.All(unfiltered, h => Assert.Equal(0.5, h.Score));
    }
}
