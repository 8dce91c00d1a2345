using Microsoft.Extensions.DependencyInjection;
using Sydario.DocumentVision.Abstractions;
using Sydario.DocumentVision.DependencyInjection;
using Sydario.DocumentVision.Engines;
using Sydario.DocumentVision.Tools;
using Sydario.Tests.PostgreSQL;
using Sydario.Tests.Routing;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using WslContainerd.Logging.Abstractions;

namespace Sydario.Tests.DocumentVision;

/// <summary>
/// The routing host with 006's document vision registrations (AddDocumentVision, the document_ocr
/// tool), the worker stand-in copied where the code looks for it (document-vision-worker/ beside
/// the program), and the test documents it makes in a temp folder.
/// </summary>
internal sealed class DocumentVisionTestHost : IDisposable
{
    public static string WorkerExe => DocumentVisionPaths.ResolveWorkerExePath();

    public RoutingTestHost Routing { get; }
    public string Folder { get; } = Directory.CreateTempSubdirectory("sydario-dv-").FullName;
    public IDocumentVisionService Vision => Routing.Get<IDocumentVisionService>();

    public DocumentVisionTestHost(PostgreSQLFixture postgres)
    {
        InstallWorker();
        Routing = new RoutingTestHost(postgres, services =>
        {
            services.AddDocumentVision();
            services.AddScoped(p => new DocumentOcrTool(p.GetRequiredService<IDocumentVisionService>(), p.GetRequiredService<IWslContainerdLogger>()));
        });
    }

    /// <summary>Copies stubs/document-vision-worker/Sydario.DocumentVision.Worker.exe into the worker folder.</summary>
    public static void InstallWorker()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (root != null && !File.Exists(Path.Combine(root.FullName, "Sydario.slnx"))) root = root.Parent;
        Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "document-vision-worker"));
        File.Copy(Path.Combine(root!.FullName, "stubs", "document-vision-worker", "Sydario.DocumentVision.Worker.exe"), WorkerExe, overwrite: true);
    }

    /// <summary>A PDF with a text layer, one page per text (Helvetica, wrapped at 60 characters).</summary>
    public string TextPdf(string name, params string[] pages)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var text in pages)
        {
            var page = builder.AddPage(600, 200);
            var y = 150.0;
            foreach (var line in text.Chunk(60).Select(c => new string(c)))
            {
                page.AddText(line, 24, new PdfPoint(30, y), font);
                y -= 36;
            }
        }
        return Save(name, builder.Build());
    }

    /// <summary>A picture of printed text: a one-page text PDF rendered to PNG by the registered rasterizer.</summary>
    public async Task<byte[]> TextImageAsync(string text)
    {
        var pdf = TextPdf("source-" + Guid.NewGuid().ToString("N") + ".pdf", text);
        return await Routing.Get<IPageRasterizer>().RasterizePdfPageAsync(pdf, 1, 150);
    }

    /// <summary>A scanned PDF: one page holding only the picture, no text layer.</summary>
    public string ScannedPdf(string name, byte[] png)
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(600, 200);
        page.AddPng(png, new PdfRectangle(0, 0, 600, 200));
        return Save(name, builder.Build());
    }

    public string Save(string name, byte[] bytes)
    {
        var path = Path.Combine(Folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>A number unique to the run, so no page is served from the cache of an earlier run.</summary>
    public static string UniqueNumber() => Random.Shared.Next(100000, 999999).ToString();

    public void Dispose()
    {
        Routing.Dispose();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
