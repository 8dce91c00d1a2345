/*
 * Runs document vision end to end through DocumentVisionTestHost, which wires the service and the
 * document_ocr tool into the routing host over the shared PostgreSQL fixture. Each test writes its
 * own PDFs or PNGs into the host's temp folder. UniqueNumber puts fresh text into pages so they
 * are not answered from the page cache and can be matched in the output. The cases cover the
 * worker self-check, text-layer PDFs, OCR of images and scanned pages, the tool, and the queued
 * job path with a read-back from a second host.
 */
using Sydario.DocumentVision.Abstractions.Models;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Tools;
using Sydario.Tests.PostgreSQL;
using Xunit;

namespace Sydario.Tests.DocumentVision;

/// <summary>
/// Document vision as 006 registers it: the service over the real PostgreSQL, OCR through the
/// worker stand-in (tesseract), PDF text layers by PdfPig and scanned pages by PDFtoImage.
/// </summary>
[Collection("PostgreSQL")]
public sealed class DocumentVisionJobTests : IClassFixture<PostgreSQLFixture>, IDisposable
{
    private readonly PostgreSQLFixture _postgres;
    private readonly DocumentVisionTestHost _host;

    public DocumentVisionJobTests(PostgreSQLFixture postgres)
    {
        _postgres = postgres;
        // The host constructor copies the worker executable into place, so every test starts with
        // it installed.
        _host = new DocumentVisionTestHost(postgres);
    }

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task Self_check_reports_the_worker_ready_and_without_it_what_is_missing()
    {
        // probeEngine: true also tries to create the engines; Details is joined into the failure
        // message.
        var ready = await _host.Vision.SelfCheckAsync(probeEngine: true);
        Assert.True(ready.OcrEngineCreatable, string.Join("\n", ready.Details));
        Assert.True(ready.StructureEngineCreatable, string.Join("\n", ready.Details));

        // The worker is removed to provoke the missing-worker report; finally reinstalls it so
        // later tests in this class still find it.
        File.Delete(DocumentVisionTestHost.WorkerExe);
        try
        {
            var missing = await _host.Vision.SelfCheckAsync();
            Assert.False(missing.Ok);
            Assert.Contains(missing.Details, d => d.Contains("缺少 Sydario.DocumentVision.Worker.exe"));
            // The report must also name the full path where the worker was looked for.
            Assert.Contains(missing.Details, d => d.Contains(DocumentVisionTestHost.WorkerExe));
        }
        finally
        {
            DocumentVisionTestHost.InstallWorker();
        }
    }

    [Fact]
    public async Task Pdf_text_layer_comes_back_page_by_page_without_ocr()
    {
        var n = DocumentVisionTestHost.UniqueNumber();
        var first = $"First page of the quarterly report number {n} with plenty of text.";
        var second = $"Second page lists the open questions for report {n} in detail.";
        // Both texts exceed 60 characters, so each page has two wrapped lines in its text layer.
        var pdf = _host.TextPdf("report.pdf", first, second);

        var result = await _host.Vision.ExtractDocumentTextAsync(pdf);

        Assert.True(result.Success, result.Error);
        // Page indexes are 1-based, and no page went through OCR.
        Assert.Equal(new[] { 1, 2 }, result.Pages.Select(p => p.PageIndex));
        Assert.All(result.Pages, p => Assert.Equal(PageExtractionMode.TextLayer, p.ExtractionMode));
        Assert.Contains("quarterly report", result.Pages[0].Text);
        Assert.Contains("open questions", result.Pages[1].Text);
    }

    [Fact]
    public async Task Image_with_printed_text_is_read_by_the_worker()
    {
        var n = DocumentVisionTestHost.UniqueNumber();
        // The PNG is rendered from a text PDF, so it holds only pixels and must go through OCR.
        var png = _host.Save("note.png", await _host.TextImageAsync($"Invoice {n} total amount due"));

        var result = await _host.Vision.ExtractDocumentTextAsync(png);

        Assert.True(result.Success, result.Error);
        var page = Assert.Single(result.Pages);
        Assert.Equal(PageExtractionMode.Ocr, page.ExtractionMode);
        Assert.Contains($"Invoice {n}", page.Text);
        // OCR output is expected to carry text blocks as well as plain text.
        Assert.NotEmpty(page.Blocks);
    }

    [Fact]
    public async Task Scanned_pdf_page_is_rasterised_and_read_by_the_worker()
    {
        var n = DocumentVisionTestHost.UniqueNumber();
        // The page holds only the image, so it must be rasterised and then read by OCR.
        var pdf = _host.ScannedPdf("scan.pdf", await _host.TextImageAsync($"Delivery note {n} received"));

        var result = await _host.Vision.ExtractDocumentTextAsync(pdf);

        Assert.True(result.Success, result.Error);
        var page = Assert.Single(result.Pages);
        Assert.Equal(PageExtractionMode.Ocr, page.ExtractionMode);
        Assert.Contains($"Delivery note {n}", page.Text);
    }

    [Fact]
    public async Task Document_ocr_tool_returns_the_text_and_refuses_a_missing_file()
    {
        // document_ocr is only listed in the registry after the tools are started.
        await _host.Routing.StartToolsAsync();
        var tool = _host.Routing.Get<IToolRegistry>().GetTool("document_ocr");
        Assert.NotNull(tool);
        var n = DocumentVisionTestHost.UniqueNumber();
        var png = _host.Save("receipt.png", await _host.TextImageAsync($"Receipt {n} paid in full"));

        // The file goes in the file_path parameter, and the extracted text comes back in
        // Metadata["message"].
        var read = await tool.ExecuteAsync(new UserInput { Content = "read this" }, new() { ["file_path"] = png });
        var missing = await tool.ExecuteAsync(new UserInput { Content = "read this" }, new() { ["file_path"] = Path.Combine(_host.Folder, "gone.pdf") });

        Assert.True(read.Success, read.ErrorMessage);
        Assert.Contains($"Receipt {n}", (string)read.Metadata["message"]);
        Assert.False(missing.Success);
        Assert.Contains("文件不存在", missing.ErrorMessage);
    }

    [Fact]
    public async Task Enqueued_job_is_stored_and_reaches_succeeded_with_the_page_text()
    {
        var n = DocumentVisionTestHost.UniqueNumber();
        var pdf = _host.ScannedPdf("queued.pdf", await _host.TextImageAsync($"Purchase order {n} approved"));

        // EnqueueAsync returns the id without waiting; the loop polls every 200 ms, up to 600
        // times, while the job is Queued or Running.
        var id = await _host.Vision.EnqueueAsync(new DocumentVisionEnqueueRequest { FilePath = pdf, UserId = "dv-test" });
        var job = await _host.Vision.GetJobAsync(id);
        for (var i = 0; i < 600 && job!.Status is DocumentVisionJobStatus.Queued or DocumentVisionJobStatus.Running; i++)
        {
            await Task.Delay(200);
            job = await _host.Vision.GetJobAsync(id);
        }

        // Read back through a second host: the job and its pages come from PostgreSQL.
        using var other = new DocumentVisionTestHost(_postgres);
        var stored = await other.Vision.GetJobAsync(id);
        Assert.NotNull(stored);
        Assert.Equal(DocumentVisionJobStatus.Succeeded, stored.Status);
        Assert.Equal("dv-test", stored.UserId);
        Assert.Equal(1, stored.Progress);
        Assert.Contains($"Purchase order {n}", Assert.Single(stored.Pages).Text);
    }
}
