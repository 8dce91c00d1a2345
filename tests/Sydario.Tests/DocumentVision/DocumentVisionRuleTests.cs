/*
 * Checks the rules of document vision through DocumentVisionTestHost. A non-PDF, non-image file is
 * refused at enqueue, repeated content is answered from the page cache, and unreadable images fail
 * the job. The document_ocr tool honours its pages parameter. Cancelling a finished or unknown job
 * returns false.
 */
using Sydario.DocumentVision.Abstractions.Models;
using Sydario.DocumentVision.Tools;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.Tests.PostgreSQL;
using Xunit;

namespace Sydario.Tests.DocumentVision;

/// <summary>The rules of document vision: file types, the page cache, OCR failure, page choice, cancel.</summary>
[Collection("PostgreSQL")]
public sealed class DocumentVisionRuleTests : IClassFixture<PostgreSQLFixture>, IDisposable
{
    private readonly DocumentVisionTestHost _host;

    public DocumentVisionRuleTests(PostgreSQLFixture postgres) => _host = new DocumentVisionTestHost(postgres);

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task A_file_that_is_neither_pdf_nor_image_is_refused()
    {
        // A .txt file throws NotSupportedException from EnqueueAsync rather than producing a
        // failed job.
        var txt = _host.Save("notes.txt", "plain text"u8.ToArray());

        await Assert.ThrowsAsync<NotSupportedException>(() =>
            _host.Vision.EnqueueAsync(new DocumentVisionEnqueueRequest { FilePath = txt }));
    }

    [Fact]
    public async Task The_same_content_again_is_served_from_the_page_cache()
    {
        var n = DocumentVisionTestHost.UniqueNumber();
        var bytes = await _host.TextImageAsync($"Ticket {n} closed");

        // The same bytes are saved under two names, so only content can link the second call to
        // the first.
        var first = await _host.Vision.ExtractDocumentTextAsync(_host.Save("a.png", bytes));
        var again = await _host.Vision.ExtractDocumentTextAsync(_host.Save("b.png", bytes));

        Assert.False(Assert.Single(first.Pages).FromCache);
        Assert.True(Assert.Single(again.Pages).FromCache);
        Assert.Equal(first.Pages[0].Text, again.Pages[0].Text);
        // A cache hit still creates a job of its own, with a new id.
        Assert.NotEqual(first.JobId, again.JobId);
    }

    [Fact]
    public async Task An_image_the_worker_cannot_read_fails_the_job_with_the_worker_error()
    {
        // The bytes are not an image, so the failure comes from OCR and the job is stored as
        // Failed.
        var broken = _host.Save("broken.png", "not a picture at all"u8.ToArray());

        var result = await _host.Vision.ExtractDocumentTextAsync(broken);

        Assert.False(result.Success);
        Assert.Contains("OCR 失败", result.Error);
        var job = await _host.Vision.GetJobAsync(result.JobId!.Value);
        Assert.Equal(DocumentVisionJobStatus.Failed, job!.Status);
    }

    [Fact]
    public async Task Document_ocr_pages_parameter_reads_only_the_pages_named()
    {
        var n = DocumentVisionTestHost.UniqueNumber();
        var pdf = _host.TextPdf("three.pdf",
            $"Page one of manual {n} explains how to unpack the device.",
            $"Page two of manual {n} explains how to charge the battery.",
            $"Page three of manual {n} explains how to clean the lens.");
        // The tool is built directly with a TestLogger instead of being resolved from the
        // container.
        var tool = new DocumentOcrTool(_host.Vision, new TestLogger());

        // The pages parameter "2" limits extraction to the second page, so page_count is 1 and
        // page one's text is absent.
        var result = await tool.ExecuteAsync(new UserInput { Content = "page 2" }, new() { ["file_path"] = pdf, ["pages"] = "2" });

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(1, result.Metadata["page_count"]);
        var text = (string)result.Metadata["message"];
        Assert.Contains("charge the battery", text);
        Assert.DoesNotContain("unpack", text);
    }

    [Fact]
    public async Task A_finished_job_cannot_be_cancelled()
    {
        // The text is long enough to be taken from the text layer, so the job has already
        // Succeeded when the call returns.
        var pdf = _host.TextPdf("done.pdf", $"This finished document {DocumentVisionTestHost.UniqueNumber()} has enough text to skip OCR.");
        var result = await _host.Vision.ExtractDocumentTextAsync(pdf);

        Assert.False(await _host.Vision.CancelAsync(result.JobId!.Value));
        Assert.Equal(DocumentVisionJobStatus.Succeeded, (await _host.Vision.GetJobAsync(result.JobId.Value))!.Status);
        // An id no job has also cancels nothing.
        Assert.False(await _host.Vision.CancelAsync(Guid.NewGuid()));
    }
}
