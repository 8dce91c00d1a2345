/*
 * Exercises the knowledge base through KnowledgeTestHost, which IAsyncLifetime creates fresh
 * before each test and disposes asynchronously after it. Documents are written into the host's
 * folder and imported. Tests that check chunks, vectors or search first wait for embedding to
 * finish. The checks cover chunking per file kind and sealed storage, listing and filtering,
 * rename, delete, vector search with the retrieval and stats tools, import conflicts handled by a
 * callback, and the tool that digests files attached to a session.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.Knowledge.Attached;
using Sydario.Knowledge.Embedding;
using Sydario.Knowledge.Models;
using Sydario.Knowledge.Storage;
using Sydario.Knowledge.Tools;
using Sydario.Tests.PostgreSQL;
using Xunit;

namespace Sydario.Tests.Knowledge;

/// <summary>The knowledge base's jobs through AddKnowledgeBase as 006 registers it (real PostgreSQL, Ollama stand-in).</summary>
[Collection("PostgreSQL")]
public sealed class KnowledgeJobTests(PostgreSQLFixture postgres) : IClassFixture<PostgreSQLFixture>, IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync before any test body runs.
    /// </summary>
    private KnowledgeTestHost _kb = null!;

    public Task InitializeAsync()
    {
        _kb = new KnowledgeTestHost(postgres);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync() => await _kb.DisposeAsync();

    [Fact]
    public async Task Import_extracts_chunks_embeds_and_seals_each_kind_and_refuses_empty_or_unsupported_files()
    {
        // Each file is paired with text that must appear in some chunk: JSON keys are flattened to
        // dotted paths, and spreadsheet cells in a row are joined by a tab.
        var files = new (string Path, string Expected)[]
        {
            (_kb.Write("notes.txt", "Harbor inspection happens every Tuesday at the north pier."), "north pier"),
            (_kb.Write("config.json", """{"server":{"region":"eu-west","replicas":3}}"""), "server.region: eu-west"),
            (_kb.WriteDocx("handbook.docx", "Onboarding handbook", "Badges are issued by the security desk."), "security desk"),
            (_kb.WriteXlsx("prices.xlsx", "Prices", ["Item", "Price"], ["Walnut table", "420"]), "Walnut table\t420")
        };
        var repo = _kb.Host.Get<KnowledgeRepository>();
        var embedder = _kb.Host.Get<IKnowledgeEmbeddingGenerator>();
        foreach (var (path, expected) in files)
        {
            var id = await _kb.ImportAsync(path);
            // Status, chunks and vectors are only checked once embedding has finished.
            await _kb.WaitEmbeddedAsync(id);
            var doc = (await _kb.Kb.GetAsync(id))!;
            Assert.Equal("ready", doc.Status);
            var chunks = await repo.GetChunksForDocumentAsync(id);
            Assert.Contains(chunks, c => c.Content.Contains(expected));
            Assert.All(chunks, c => Assert.Equal(embedder.ModelId, c.EmbeddingModel));
            // Searching with the first chunk's own embedding, top 50, must return that chunk tied
            // to this document.
            var vectors = await _kb.Host.Get<IKnowledgeVectorStore>().SearchAsync(_kb.User, await embedder.EmbedAsync(chunks[0].Content), 50);
            Assert.Contains(vectors, v => v.ChunkId == chunks[0].Id && v.DocumentId == id);

            // Sealed at rest (magic header, no plain bytes), opened again to the same bytes.
            var original = await File.ReadAllBytesAsync(path);
            var stored = await File.ReadAllBytesAsync(doc.StoredPath);
            // The stored file starts with a fixed six-byte header and must not contain the
            // original's first 16 bytes.
            Assert.Equal("EVKB1\0"u8.ToArray(), stored[..6]);
            Assert.False(stored.AsSpan().IndexOf(original.AsSpan(0, 16)) >= 0);
            // Opening returns a path whose file holds exactly the original bytes.
            var opened = await _kb.Kb.OpenDocumentAsync(id, _kb.User);
            Assert.Equal(original, await File.ReadAllBytesAsync(opened!));
        }

        // Both imports return Success false with a message and no exception: an empty file, and an
        // .exe whose extension is named in the message.
        var empty = await _kb.Kb.ImportAsync(new KnowledgeImportRequest { SourcePath = _kb.Write("empty.txt", ""), UserId = _kb.User });
        Assert.Equal((false, "文件为空"), (empty.Success, empty.Message));
        var unsupported = await _kb.Kb.ImportAsync(new KnowledgeImportRequest { SourcePath = _kb.Write("tool.exe", "MZ"), UserId = _kb.User });
        Assert.Equal((false, "不支持的文件类型：.exe"), (unsupported.Success, unsupported.Message));
    }

    [Fact]
    public async Task Documents_are_listed_paged_and_filtered_got_renamed_and_deleted_with_their_chunks()
    {
        var ids = new List<Guid>();
        for (var i = 0; i < 11; i++)
            ids.Add(await _kb.ImportAsync(_kb.Write($"memo{i:00}.txt", $"memo {Guid.NewGuid():N} {Guid.NewGuid():N} {Guid.NewGuid():N}")));
        var md = await _kb.ImportAsync(_kb.Write("readme.md", "# Release checklist\nTag the build and publish the notes."));
        // "Finance" and " finance " collapse to one tag, so the display shows two tags joined by
        // '、'.
        await _kb.Kb.SetTagsAsync(ids[3], _kb.User, ["Finance", " finance ", "2026"]);

        var page1 = await _kb.Kb.QueryAsync(new KnowledgeListQuery { UserId = _kb.User, Page = 1, PageSize = 10 });
        var page2 = await _kb.Kb.QueryAsync(new KnowledgeListQuery { UserId = _kb.User, Page = 2, PageSize = 10 });
        // Twelve documents with a page size of 10 give 2 pages: 10 items on page one and 2 on page
        // two.
        Assert.Equal((12, 2, 10, 2), (page1.TotalCount, page1.TotalPages, page1.Items.Count, page2.Items.Count));
        // The extension filter "MD" matches .md regardless of case.
        Assert.Equal(md, Assert.Single((await _kb.Kb.QueryAsync(new KnowledgeListQuery { UserId = _kb.User, Extensions = ["MD"] })).Items).Id);
        Assert.Equal(ids[7], Assert.Single((await _kb.Kb.QueryAsync(new KnowledgeListQuery { UserId = _kb.User, FilenameKeyword = "memo07" })).Items).Id);
        // The tag filter "finance" matches the tag stored as "Finance".
        var tagged = Assert.Single((await _kb.Kb.QueryAsync(new KnowledgeListQuery { UserId = _kb.User, Tag = "finance" })).Items);
        Assert.Equal((ids[3], "2026、Finance"), (tagged.Id, tagged.TagsDisplay));

        // The new name has no extension; the stored filename keeps .md.
        var renamed = await _kb.Kb.RenameAsync(md, _kb.User, "Release checklist");
        Assert.True(renamed.Success, renamed.Message);
        Assert.Equal("Release checklist.md", (await _kb.Kb.GetAsync(md))!.OriginalFilename);

        var storedPath = (await _kb.Kb.GetAsync(md))!.StoredPath;
        // The record stays with status "deleted", while its chunks and stored file are removed and
        // it drops out of listings: 12 minus 1 gives 11.
        Assert.True(await _kb.Kb.DeleteAsync(md, _kb.User));
        Assert.Equal("deleted", (await _kb.Kb.GetAsync(md))!.Status);
        Assert.Empty(await _kb.Host.Get<KnowledgeRepository>().GetChunksForDocumentAsync(md));
        Assert.False(File.Exists(storedPath));
        Assert.Equal(11, (await _kb.Kb.QueryAsync(new KnowledgeListQuery { UserId = _kb.User })).TotalCount);
    }

    [Fact]
    public async Task Search_by_meaning_puts_the_answering_document_first_and_the_tools_cite_and_count()
    {
        var drone = await _kb.ImportAsync(_kb.Write("猎鹰无人机.txt", "猎鹰无人机的电池续航为四十二分钟，充满电需要九十分钟。"));
        var recipe = await _kb.ImportAsync(_kb.Write("红烧肉.txt", "红烧肉做法：五花肉切块焯水，加冰糖炒色，再用酱油慢炖一小时。"));
        var tax = await _kb.ImportAsync(_kb.Write("个税.txt", "个人所得税年度汇算在每年三月至六月办理，可在线提交。"));
        foreach (var id in new[] { drone, recipe, tax }) await _kb.WaitEmbeddedAsync(id);

        // The question's words do not stand in any document as a phrase: the vector search finds it.
        var hits = await _kb.Kb.SearchAsync(new KnowledgeSearchQuery { UserId = _kb.User, Query = "电池续航多久？" });
        Assert.Equal(drone, hits[0].DocumentId);
        Assert.True(hits.Count > 1 && hits.Skip(1).All(h => h.Score < hits[0].Score));

        // The tools are resolved from a scope.
        using var scope = _kb.Host.Services.CreateScope();
        var input = new UserInput { UserId = _kb.User, SessionId = "s1", Content = "电池续航多久？" };
        var retrieval = await scope.ServiceProvider.GetRequiredService<KnowledgeRetrievalTool>().ExecuteAsync(input, new());
        Assert.True(retrieval.Success, retrieval.ErrorMessage);
        // The first citation names the file and the document id in "N" format, 32 hex digits
        // without hyphens.
        var citations = JsonDocument.Parse((string)retrieval.Metadata["citations_json"]).RootElement;
        Assert.Equal("猎鹰无人机.txt", citations[0].GetProperty("file").GetString());
        Assert.Equal(drone.ToString("N"), citations[0].GetProperty("documentId").GetString());
        Assert.Contains("【引用】", (string)retrieval.Metadata["message"]);

        var stats = await scope.ServiceProvider.GetRequiredService<KnowledgeStatsTool>().ExecuteAsync(input, new());
        // Three, because each test's fresh host starts with no documents for this user.
        Assert.Equal(3, ((Dictionary<string, object>)stats.Data!)["document_count"]);
    }

    [Fact]
    public async Task A_document_that_conflicts_with_a_stored_one_is_reported_with_the_advisors_advice()
    {
        const string policy = "Travel policy: economy class for flights under six hours, hotel budget 180 euros per night, receipts within 30 days.";
        var first = await _kb.ImportAsync(_kb.Write("travel-policy.txt", policy));

        KnowledgeImportConflict? seen = null;
        // The second text repeats the first and adds one sentence; the callback records the
        // conflict and answers Cancel.
        var result = await _kb.Kb.ImportAsync(new KnowledgeImportRequest
        {
            SourcePath = _kb.Write("travel policy 2026.txt", policy + " Taxis need approval."),
            UserId = _kb.User,
            OnConflictAsync = c => { seen = c; return Task.FromResult(KnowledgeImportDecision.Cancel); }
        });

        Assert.True(result.Cancelled);
        Assert.Equal((first, "travel-policy.txt"), (seen!.ExistingDocumentId, seen.ExistingOriginalFilename));
        // The conflict carries the matched document, a similarity between 0.5 and 1, and an
        // advisor recommendation with a reason.
        Assert.InRange(seen.SimilarityScore, 0.5, 1.0);
        Assert.Equal("keep_both", seen.AdviceRecommend);
        Assert.False(string.IsNullOrWhiteSpace(seen.AdviceReason));
        // After the cancel, only the first document is listed.
        Assert.Equal(1, (await _kb.Kb.QueryAsync(new KnowledgeListQuery { UserId = _kb.User })).TotalCount);
    }

    [Fact]
    public async Task Referenced_documents_prepare_digests_the_files_attached_to_a_session()
    {
        var txt = _kb.Write("meeting.txt", "Meeting notes\nThe launch moves to 14 May because the supplier is late.");
        var docx = _kb.WriteDocx("contract.docx", "Service contract", "The notice period is 60 days.");
        using var scope = _kb.Host.Services.CreateScope();
        // files_json is a JSON array of path and filename pairs, given in the order meeting then
        // contract.
        var files = JsonSerializer.Serialize(new[] { new { path = txt, filename = "meeting.txt" }, new { path = docx, filename = "contract.docx" } });
        var input = new UserInput { UserId = _kb.User, SessionId = "sess-1", Content = "When is the launch?" };

        var result = await scope.ServiceProvider.GetRequiredService<ReferencedDocumentsPrepareTool>()
            .ExecuteAsync(input, new() { ["files_json"] = files });

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(2, result.Metadata["count"]);
        var message = (string)result.Metadata["message"];
        // The digest message has a "## filename" heading per file and carries facts from both
        // files.
        Assert.Contains("## meeting.txt", message);
        Assert.Contains("14 May", message);
        Assert.Contains("60 days", message);
        var attached = _kb.Host.Get<SessionAttachedDocumentStore>().List(_kb.User, "sess-1");
        // The session store lists contract.docx first, not in input order, and each entry holds a
        // digest.
        Assert.Equal(["contract.docx", "meeting.txt"], attached.Select(d => d.FileName));
        Assert.All(attached, d => Assert.NotNull(d.Digest));
    }
}
