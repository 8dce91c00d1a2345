/*
 * Builds a disposable knowledge base host for tests, with helpers that write source files, import
 * them and wait for embedding. The constructor wraps a RoutingTestHost whose registrations add the
 * knowledge base, a blob store under the host's temp Root, an embedder bound to a per-host model
 * name, and the knowledge tools. It then downloads that model before any fact runs. Write,
 * WriteDocx and WriteXlsx create files under Root, ImportAsync imports a path as the host's User,
 * and DisposeAsync removes the model, then the provider, then Root.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Extensions.DependencyInjection;
using Sydario.IntelligentRouting.Capability;
using Sydario.Knowledge;
using Sydario.Knowledge.Attached;
using Sydario.Knowledge.DependencyInjection;
using Sydario.Knowledge.Embedding;
using Sydario.Knowledge.Models;
using Sydario.Knowledge.Parsing;
using Sydario.Knowledge.Storage;
using Sydario.Knowledge.Tools;
using Sydario.Tests.Ollama;
using Sydario.Tests.PostgreSQL;
using Sydario.Tests.Routing;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Ollama;
using Xunit;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Sydario.Tests.Knowledge;

/// <summary>
/// The knowledge base as 006's AddApplicationServices joins it: AddKnowledgeBase over the routing
/// host (real PostgreSQL, Ollama stand-in), then 006's own registrations (blob folder, a model-backed
/// embedding generator, the three knowledge tools). Embeddings come from a model of its own on the
/// Ollama stand-in; each host works for a user of its own.
/// </summary>
internal sealed class KnowledgeTestHost : IAsyncDisposable
{
    /// <summary>
    /// Source files and the blob folder both live under this folder, so a single recursive delete
    /// cleans up everything.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("sydario-kb-").FullName;
    /// <summary>
    /// The model is downloaded in the constructor and deleted in DisposeAsync.
    /// </summary>
    public string EmbedModel { get; } = OllamaTestHost.NewModel("kbembed");
    /// <summary>
    /// Every import and rename made through this host uses this user id.
    /// </summary>
    public string User { get; } = PostgreSQLFixture.NewUser();
    public RoutingTestHost Host { get; }

    public KnowledgeTestHost(PostgreSQLFixture postgres)
    {
        var blobs = Path.Combine(Root, "blobs");
        // Property initialisers run before the constructor body, so EmbedModel is already set when
        // the embedder lambda captures it.
        Host = new RoutingTestHost(postgres, s =>
        {
            s.AddKnowledgeBase();
            // Registered as a single instance, so every scope shares the same blob folder.
            s.AddSingleton(new KnowledgeBlobStore(blobs));
            s.AddSingleton<IKnowledgeEmbeddingGenerator>(p => new OllamaKnowledgeEmbedder(p.GetRequiredService<IOllamaInferenceManager>(), EmbedModel));
            // Tools are scoped and built by hand, so each one takes its dependencies from the
            // scope that resolves it.
            s.AddScoped(p => new KnowledgeRetrievalTool(p.GetRequiredService<IKnowledgeBaseService>(), p.GetRequiredService<IWslContainerdLogger>()));
            s.AddScoped(p => new KnowledgeStatsTool(p.GetRequiredService<IKnowledgeRoutingCatalog>(), p.GetRequiredService<IWslContainerdLogger>()));
            // The last three dependencies use GetService, which returns null when a service is not
            // registered, so the tool receives null rather than the resolution failing.
            s.AddScoped(p => new ReferencedDocumentsPrepareTool(
                p.GetRequiredService<SessionAttachedDocumentStore>(),
                p.GetServices<IDocumentTextExtractor>(),
                p.GetRequiredService<IReferencedDocumentPromptProfiles>(),
                p.GetRequiredService<IWslContainerdLogger>(),
                p.GetService<IKnowledgePdfTextProvider>(),
                p.GetService<IReferencedDocumentDigester>(),
                p.GetService<IKnowledgeVisualEnricher>()));
        });
        // Constructors cannot await, so this blocks on the download, and construction fails if the
        // model cannot be fetched.
        Assert.True(Host.Get<IOllamaService>().DownloadModelAsync(EmbedModel).GetAwaiter().GetResult());
    }

    /// <summary>
    /// Resolved on every access rather than kept in a field.
    /// </summary>
    public IKnowledgeBaseService Kb => Host.Get<IKnowledgeBaseService>();

    public string Write(string name, string text)
    {
        var path = Path.Combine(Root, name);
        // WriteAllText overwrites an existing file of the same name, which lets a fact write
        // plan.txt again after its blob was changed.
        File.WriteAllText(path, text);
        return path;
    }

    public string WriteDocx(string name, params string[] paragraphs)
    {
        var path = Path.Combine(Root, name);
        // Disposing the package at the end of the method saves and closes it before the path is
        // returned.
        using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        // Each string becomes one paragraph holding a single run of text.
        doc.AddMainDocumentPart().Document = new W.Document(new W.Body(
            paragraphs.Select(t => new W.Paragraph(new W.Run(new W.Text(t))))));
        return path;
    }

    public string WriteXlsx(string name, string sheetName, params string[][] rows)
    {
        var path = Path.Combine(Root, name);
        using var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var wb = doc.AddWorkbookPart();
        wb.Workbook = new Workbook();
        var ws = wb.AddNewPart<WorksheetPart>();
        // Every cell holds an inline string, so no shared string table part is needed.
        ws.Worksheet = new Worksheet(new SheetData(rows.Select(r => new Row(r.Select(v =>
            new Cell { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(v)) })))));
        // The Sheets element links the workbook to the worksheet part by its relationship id.
        // Without it, the worksheet is not listed in the workbook.
        wb.Workbook.AppendChild(new Sheets(new Sheet { Id = wb.GetIdOfPart(ws), SheetId = 1, Name = sheetName }));
        return path;
    }

    public async Task<Guid> ImportAsync(string path)
    {
        // A failed import fails the assertion with the service's message, so a result that reaches
        // the return line has a DocumentId.
        var result = await Kb.ImportAsync(new KnowledgeImportRequest { SourcePath = path, UserId = User });
        Assert.True(result.Success, result.Message);
        return result.DocumentId!.Value;
    }

    /// <summary>Waits for the background embedding queue to mark the document embed_ready.</summary>
    public async Task WaitEmbeddedAsync(Guid id)
    {
        // 300 polls 100 ms apart give a document about 30 seconds to become embedded.
        for (var i = 0; i < 300; i++)
        {
            // Looks for the quoted status anywhere in the metadata JSON. A missing document or
            // missing metadata counts as not ready.
            if ((await Kb.GetAsync(id))?.MetadataJson?.Contains("\"embed_ready\"") == true) return;
            await Task.Delay(100);
        }
        throw new Xunit.Sdk.XunitException($"document {id} was not embedded");
    }

    public async ValueTask DisposeAsync()
    {
        // The model is deleted while the provider is still alive, because the Ollama service is
        // resolved from it.
        await Host.Get<IOllamaService>().DeleteModelAsync(EmbedModel);
        // The embedding queue is only IAsyncDisposable: the provider goes first, asynchronously.
        await Host.Services.DisposeAsync();
        // The host is disposed only after the provider's asynchronous disposal has finished.
        Host.Dispose();
        // IO errors during the folder delete are swallowed, while other exception types still
        // propagate.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }

    /// <summary>As 006's MemoryKnowledgeEmbeddingAdapter: knowledge embeddings from an Ollama model.</summary>
    private sealed class OllamaKnowledgeEmbedder(IOllamaInferenceManager ollama, string model) : IKnowledgeEmbeddingGenerator
    {
        public string ModelId => model;
        /// <summary>
        /// The dimension is fixed at 768 rather than read from the model.
        /// </summary>
        public int Dim => 768;
        /// <summary>
        /// A null from Ollama becomes an empty vector instead of being passed on.
        /// </summary>
        public async Task<float[]> EmbedAsync(string text, CancellationToken cancellationToken = default) =>
            await ollama.EmbedAsync(model, text, cancellationToken) ?? Array.Empty<float>();
    }
}
