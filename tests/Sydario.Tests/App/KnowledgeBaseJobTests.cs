using Microsoft.Extensions.DependencyInjection;
using Sydario.App.DependencyInjection;
using Sydario.App.Services;
using Sydario.Knowledge;
using Sydario.Knowledge.Embedding;
using Sydario.Knowledge.Models;
using Sydario.Knowledge.Routing;
using Sydario.Tests.DocumentVision;
using Sydario.Tests.Ollama;
using Sydario.Tests.PostgreSQL;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace Sydario.Tests.App;

/// <summary>
/// The knowledge windows (KnowledgeBaseManageWindow with its edit dialog, KnowledgeCiteDialog)
/// followed through the code: IKnowledgeBaseService as AddApplicationServices registers it, over
/// the composite of the Milvus store (in-process stand-in) and the in-memory store, PDFs read by
/// the document-vision provider. Calls as the windows make them, for the identity's user.
/// </summary>
[Collection("PostgreSQL")]
public sealed class KnowledgeBaseJobTests(PostgreSQLFixture postgres) : IClassFixture<PostgreSQLFixture>
{
    [Fact]
    public async Task Pdf_is_imported_listed_edited_cited_and_deleted_with_its_milvus_vectors()
    {
        OllamaTestHost.EnsureStub();
        DocumentVisionTestHost.InstallWorker();
        await postgres.StartedAsync();
        await using var provider = new ServiceCollection().AddApplicationServices().BuildServiceProvider();
        // The knowledge vectors come from the memory embedder, Ollama's nomic-embed-text (IntentEmbeddingModelBootstrap installs it).
        Assert.True(await provider.GetRequiredService<WslContainerd.Ollama.IOllamaService>().DownloadModelAsync("nomic-embed-text"));
        var kb = provider.GetRequiredService<IKnowledgeBaseService>();
        var user = provider.GetRequiredService<ILocalUserIdentityService>().UserId;
        Assert.IsType<DocumentVisionKnowledgePdfProvider>(provider.GetRequiredService<IKnowledgePdfTextProvider>());
        Assert.IsType<CompositeKnowledgeVectorStore>(provider.GetRequiredService<IKnowledgeVectorStore>());

        // Window loaded: legacy migration, then the first reload.
        await kb.MigrateLegacyLocalUserAsync(user);
        await kb.EnsureReadyAsync();

        // Import as ImportButton does (PDF options from the window's boxes).
        var token = Guid.NewGuid().ToString("N")[..12];
        var pdf = TextPdf($"harbor-{token}.pdf", $"Harbor {token} inspection is every Tuesday at the north pier.");
        var messages = new List<string>();
        var result = await Task.Run(() => kb.ImportAsync(new KnowledgeImportRequest
        {
            SourcePath = pdf, UserId = user, Progress = new Progress<string>(messages.Add),
            PdfAllowOcr = false, PdfEnableStructure = false, PdfMaxPages = 50,
            OnConflictAsync = _ => Task.FromResult(KnowledgeImportDecision.KeepBoth)
        }));
        Assert.True(result.Success, result.Message);
        var id = result.DocumentId!.Value;
        await WaitEmbeddedAsync(kb, id);

        // Listing with the filename filter and the PDF type box.
        var page = await kb.QueryAsync(new KnowledgeListQuery { UserId = user, FilenameKeyword = token, Extensions = [".pdf"], Page = 1, PageSize = 20 });
        var row = Assert.Single(page.Items);
        Assert.Equal((id, "ready"), (row.Id, row.Status));

        // The chunks reached Milvus (the composite's primary), for this user.
        var embedder = provider.GetRequiredService<IKnowledgeEmbeddingGenerator>();
        var query = Normalize(await embedder.EmbedAsync($"Harbor {token} inspection is every Tuesday at the north pier."));
        var milvus = provider.GetRequiredService<WslContainerd.Milvus.IMilvusService>();
        var hits = await milvus.SearchKnowledgeChunksAsync(MilvusKnowledgeVectorStore.DefaultCollectionName, query, 10, user);
        Assert.Contains(hits, h => h.DocumentId == id.ToString("D"));

        // Edit dialog: rename without extension (kept), tags and aliases, as Edit_Click applies them.
        var renamed = await kb.RenameAsync(id, user, $"pier-{token}");
        Assert.True(renamed.Success, renamed.Message);
        await kb.SetTagsAsync(id, user, ["harbor", "schedule"]);
        await kb.SetAliasesAsync(id, user, ["north pier"]);
        var doc = (await kb.GetAsync(id))!;
        Assert.Equal($"pier-{token}.pdf", doc.OriginalFilename);
        Assert.Equal(new[] { "harbor", "schedule" }, KnowledgeTags.ReadTags(doc.MetadataJson).Order());
        Assert.Contains("north pier", KnowledgeRoutingMetadata.TryRead(doc.MetadataJson, doc.OriginalFilename)!.Aliases);

        // Cite dialog: page 1 of 100, ready documents only; the opened original is the PDF.
        var cite = await kb.QueryAsync(new KnowledgeListQuery { UserId = user, FilenameKeyword = token, Page = 1, PageSize = 100 });
        Assert.Contains(cite.Items, i => i.Id == id && i.Status == "ready" && i.ChunkCount > 0);
        Assert.Equal(await File.ReadAllBytesAsync(pdf), await File.ReadAllBytesAsync((await kb.OpenDocumentAsync(id, user))!));

        // Delete: gone from the list, from Milvus, and not deletable twice.
        Assert.True(await kb.DeleteAsync(id, user));
        Assert.Empty((await kb.QueryAsync(new KnowledgeListQuery { UserId = user, FilenameKeyword = token })).Items);
        hits = await milvus.SearchKnowledgeChunksAsync(MilvusKnowledgeVectorStore.DefaultCollectionName, query, 10, user);
        Assert.DoesNotContain(hits, h => h.DocumentId == id.ToString("D"));
        Assert.False(await kb.DeleteAsync(id, "someone-else"));
    }

    private static string TextPdf(string name, string text)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(700, 200);
        var y = 150.0;
        foreach (var line in text.Chunk(50).Select(c => new string(c)))
        {
            page.AddText(line, 18, new PdfPoint(20, y), font);
            y -= 30;
        }
        var path = Path.Combine(Directory.CreateTempSubdirectory("sydario-kbapp-").FullName, name);
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    private static float[] Normalize(float[] v)
    {
        var n = Math.Sqrt(v.Sum(x => (double)x * x));
        return n > 0 ? v.Select(x => (float)(x / n)).ToArray() : v;
    }

    internal static async Task WaitEmbeddedAsync(IKnowledgeBaseService kb, Guid id)
    {
        string? metadata = null;
        for (var i = 0; i < 300; i++)
        {
            metadata = (await kb.GetAsync(id))?.MetadataJson;
            if (metadata?.Contains("\"embed_ready\"") == true) return;
            await Task.Delay(100);
        }
        throw new Xunit.Sdk.XunitException($"document {id} was not embedded: {metadata}");
    }
}
