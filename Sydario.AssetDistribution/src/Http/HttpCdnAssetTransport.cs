/*
 * Downloads one file from the configured CDN base URL into destinationFile, writing the bytes to a
 * ".partial" file next to it and renaming that file only at the end. If an existing destination
 * already matches the expected SHA256, the download is skipped. Otherwise a delegate run by
 * CdnHttpRetry.ExecuteAsync works out the resume offset from the partial file and sends a GET,
 * with a Range header when resuming. A 416 reply, or a full reply to a range request, restarts the
 * download from byte zero. WriteBodyAsync streams the body to disk with throttled progress, then
 * the file is hash-checked, moved into place and reported complete.
 */
using System.Buffers;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Sydario.AssetDistribution.Models;

namespace Sydario.AssetDistribution.Http;

/// <summary>
/// 通过 HTTP CDN 拉取单文件资源；支持流式下载、断点续传、SHA256 校验与进度回调。
/// </summary>
public sealed class HttpCdnAssetTransport : IAssetTransport
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly AssetDistributionOptions _options;
    private readonly ILogger<HttpCdnAssetTransport> _logger;

    /// <summary>
    /// Client name passed to CreateClient, so requests use whatever client configuration is
    /// registered under this name.
    /// </summary>
    public const string HttpClientName = "Sydario.AssetDistribution.Cdn";

    public HttpCdnAssetTransport(
        IHttpClientFactory httpClientFactory,
        IOptions<AssetDistributionOptions> options,
        ILogger<HttpCdnAssetTransport> logger)
    {
        _httpClientFactory = httpClientFactory;
        // Options.Value is read once here, so this instance keeps the settings it was built with.
        _options = options.Value;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task DownloadToFileAsync(
        string relativeUrlPath,
        string destinationFile,
        string? expectedSha256,
        long? expectedSizeBytes,
        IProgress<AcquireProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Both arguments must be non-blank: whitespace or empty throws ArgumentException, and null
        // throws ArgumentNullException.
        ArgumentException.ThrowIfNullOrWhiteSpace(relativeUrlPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationFile);

        // The base URL is made to end in one slash and the leading slashes of the path are
        // trimmed, so base "cdn/assets" and path "/x.bin" give "cdn/assets/x.bin".
        var baseUrl = NormalizeBaseUrl(_options.Http.BaseUrl);
        var url = baseUrl + relativeUrlPath.TrimStart('/');

        // GetDirectoryName gives an empty or null result for a bare file name, and then no
        // directory is created.
        var directory = Path.GetDirectoryName(destinationFile);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The downloaded bytes live here until they are complete and verified, so a failed run
        // never overwrites a good destination file.
        var partialPath = destinationFile + ".partial";
        var fileName = Path.GetFileName(destinationFile);

        // A file can only be skipped when a hash is given; without expectedSha256 an existing file
        // is always downloaded again.
        if (File.Exists(destinationFile) && !string.IsNullOrWhiteSpace(expectedSha256))
        {
            var existingSha = await ComputeSha256HexAsync(destinationFile, cancellationToken).ConfigureAwait(false);
            if (ShaEquals(existingSha, expectedSha256))
            {
                // With no expected size, the skip report carries 0 received bytes.
                progress?.Report(new AcquireProgress
                {
                    Phase = "skip",
                    FileName = fileName,
                    BytesReceived = expectedSizeBytes ?? 0,
                    TotalBytes = expectedSizeBytes,
                    Message = $"已存在且校验通过: {fileName}"
                });
                return;
            }
        }

        var client = _httpClientFactory.CreateClient(HttpClientName);
        // The configured attempt count is clamped to 1..8: 0 becomes 1, 20 becomes 8.
        var maxAttempts = Math.Clamp(_options.Http.MaxAttempts, 1, 8);

        await CdnHttpRetry.ExecuteAsync(
            async ct =>
            {
                // Every run of the delegate re-reads the partial file's length, so a later run
                // resumes from whatever an earlier one wrote.
                var startAt = 0L;
                if (_options.Http.SupportRange && File.Exists(partialPath))
                {
                    startAt = new FileInfo(partialPath).Length;
                    // A partial file at or beyond the expected size cannot be resumed: for an
                    // expected 1000 bytes with 1000 on disk, it is deleted and startAt goes back
                    // to 0. Without an expected size, any length on disk is used as the offset.
                    if (expectedSizeBytes.HasValue && expectedSizeBytes.Value > 0
                        && startAt >= expectedSizeBytes.Value)
                    {
                        File.Delete(partialPath);
                        startAt = 0;
                    }
                }
                else if (File.Exists(partialPath) && !_options.Http.SupportRange)
                {
                    // With range support turned off, leftover partial bytes cannot be continued,
                    // so they are dropped and the download starts over.
                    File.Delete(partialPath);
                }

                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                if (startAt > 0)
                {
                    // Open-ended range "bytes=startAt-" asks for everything from the offset to the
                    // end.
                    request.Headers.Range = new RangeHeaderValue(startAt, null);
                }

                progress?.Report(new AcquireProgress
                {
                    Phase = "download",
                    FileName = fileName,
                    BytesReceived = startAt,
                    TotalBytes = expectedSizeBytes,
                    Message = startAt > 0
                        ? $"断点续传 {fileName}（已有 {startAt} 字节）"
                        : $"开始下载 {fileName}"
                });

                // ResponseHeadersRead returns once the headers arrive, so the body is streamed to
                // disk rather than buffered in memory.
                using var response = await client
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                    .ConfigureAwait(false);

                // 416 means the server rejects the resume offset, so the partial file is discarded
                // and the whole file is fetched again in the same run.
                if (startAt > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    File.Delete(partialPath);
                    startAt = 0;
                    using var retry = new HttpRequestMessage(HttpMethod.Get, url);
                    using var retryResponse = await client
                        .SendAsync(retry, HttpCompletionOption.ResponseHeadersRead, ct)
                        .ConfigureAwait(false);
                    retryResponse.EnsureSuccessStatusCode();
                    await WriteBodyAsync(
                        retryResponse,
                        partialPath,
                        append: false,
                        startAt: 0,
                        totalBytes: expectedSizeBytes,
                        fileName,
                        progress,
                        ct).ConfigureAwait(false);
                    return;
                }

                // A success other than 206 means the server ignored the Range header and is
                // sending the whole file. Appending that body would repeat the first startAt
                // bytes, so the download restarts from zero instead.
                if (startAt > 0 && response.IsSuccessStatusCode
                    && response.StatusCode != HttpStatusCode.PartialContent)
                {
                    File.Delete(partialPath);
                    startAt = 0;
                    using var retry = new HttpRequestMessage(HttpMethod.Get, url);
                    using var retryResponse = await client
                        .SendAsync(retry, HttpCompletionOption.ResponseHeadersRead, ct)
                        .ConfigureAwait(false);
                    retryResponse.EnsureSuccessStatusCode();
                    await WriteBodyAsync(
                        retryResponse,
                        partialPath,
                        append: false,
                        startAt: 0,
                        totalBytes: expectedSizeBytes,
                        fileName,
                        progress,
                        ct).ConfigureAwait(false);
                    return;
                }

                // Any other failure status throws here and ends this run of the delegate.
                response.EnsureSuccessStatusCode();

                // The expected size wins when known. Otherwise a resumed reply's Content-Length
                // counts only the remaining bytes, so startAt is added: startAt 400 plus
                // Content-Length 600 gives 1000.
                var totalBytes = expectedSizeBytes
                    ?? (response.Content.Headers.ContentLength.HasValue
                        ? (startAt > 0 ? startAt + response.Content.Headers.ContentLength.Value : response.Content.Headers.ContentLength.Value)
                        : (long?)null);

                await WriteBodyAsync(
                    response,
                    partialPath,
                    append: startAt > 0,
                    startAt: startAt,
                    totalBytes: totalBytes,
                    fileName,
                    progress,
                    ct).ConfigureAwait(false);
            },
            maxAttempts,
            progress,
            $"下载 {fileName}",
            cancellationToken).ConfigureAwait(false);

        // Without a hash there is no check, and the partial file is moved into place as received.
        if (!string.IsNullOrWhiteSpace(expectedSha256))
        {
            progress?.Report(new AcquireProgress
            {
                Phase = "verify",
                FileName = fileName,
                Message = $"校验 SHA256: {fileName}"
            });

            var actualSha = await ComputeSha256HexAsync(partialPath, cancellationToken).ConfigureAwait(false);
            if (!ShaEquals(actualSha, expectedSha256))
            {
                // A mismatched partial file is deleted so the next call starts from zero instead
                // of resuming corrupt bytes. Errors from the delete are swallowed, so the caller
                // sees the hash mismatch.
                try
                {
                    File.Delete(partialPath);
                }
                catch
                {
                    // ignored
                }

                throw new InvalidDataException(
                    $"SHA256 不匹配: {fileName} expected={expectedSha256} actual={actualSha}");
            }
        }

        // File.Move without overwrite throws when the target exists, so the old destination is
        // removed first.
        if (File.Exists(destinationFile))
        {
            File.Delete(destinationFile);
        }

        File.Move(partialPath, destinationFile);

        progress?.Report(new AcquireProgress
        {
            Phase = "complete",
            FileName = fileName,
            BytesReceived = expectedSizeBytes ?? new FileInfo(destinationFile).Length,
            TotalBytes = expectedSizeBytes,
            Message = $"下载完成: {fileName}"
        });

        _logger.LogInformation("CDN downloaded {File} from {Url}", fileName, url);
    }

    /// <summary>
    /// Copies the response body into the partial file, counting from startAt so that progress
    /// includes bytes already on disk from earlier runs.
    /// </summary>
    private static async Task WriteBodyAsync(
        HttpResponseMessage response,
        string partialPath,
        bool append,
        long startAt,
        long? totalBytes,
        string fileName,
        IProgress<AcquireProgress>? progress,
        CancellationToken cancellationToken)
    {
        await using var httpStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // Append keeps the bytes already written, while Create truncates. FileShare.None keeps
        // other writers out while the body is written.
        await using var fileStream = new FileStream(
            partialPath,
            append ? FileMode.Append : FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 128 * 1024,
            options: FileOptions.SequentialScan | FileOptions.Asynchronous);

        // The pool may return a buffer larger than 128 KiB; reads use its full length, and the
        // buffer goes back to the pool in finally even when reading throws.
        var buffer = ArrayPool<byte>.Shared.Rent(128 * 1024);
        try
        {
            var received = startAt;
            var lastReport = DateTime.UtcNow;
            var speedMarkTime = lastReport;
            var speedMarkBytes = received;
            var bytesPerSecond = 0L;

            int read;
            while ((read = await httpStream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)
                       .ConfigureAwait(false)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                received += read;

                var now = DateTime.UtcNow;
                // Speed is measured over windows of at least 0.4 s: 2,000,000 bytes in 0.5 s gives
                // 4,000,000 B/s. It stays 0 until the first window closes and keeps its last value
                // between windows.
                var elapsed = (now - speedMarkTime).TotalSeconds;
                if (elapsed >= 0.4)
                {
                    bytesPerSecond = (long)Math.Max(0, (received - speedMarkBytes) / elapsed);
                    speedMarkTime = now;
                    speedMarkBytes = received;
                }

                // Progress is reported at most once every 200 ms, however many chunks arrive.
                if ((now - lastReport).TotalMilliseconds >= 200)
                {
                    lastReport = now;
                    progress?.Report(new AcquireProgress
                    {
                        Phase = "download",
                        FileName = fileName,
                        BytesReceived = received,
                        TotalBytes = totalBytes,
                        BytesPerSecond = bytesPerSecond,
                        Message = FormatBytes(received, totalBytes)
                    });
                }
            }

            // A final report after the loop makes sure the last bytes show up even if they fell
            // inside a throttle window.
            progress?.Report(new AcquireProgress
            {
                Phase = "download",
                FileName = fileName,
                BytesReceived = received,
                TotalBytes = totalBytes,
                BytesPerSecond = bytesPerSecond,
                Message = FormatBytes(received, totalBytes)
            });
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Streams the whole file through SHA256 and returns the hash as lowercase hex; the file is
    /// opened with FileShare.Read.
    /// </summary>
    internal static async Task<string> ComputeSha256HexAsync(string filePath, CancellationToken ct)
    {
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 128 * 1024, options: FileOptions.SequentialScan | FileOptions.Asynchronous);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Trimming and case-insensitive comparison let an expected hash with uppercase letters or
    /// stray spaces still match the lowercase computed one.
    /// </summary>
    private static bool ShaEquals(string a, string b) =>
        string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    private static string NormalizeBaseUrl(string? baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new InvalidOperationException("AssetDistribution:Http:BaseUrl 未配置");
        }

        // A blank base URL throws InvalidOperationException; otherwise a single trailing slash is
        // ensured.
        return baseUrl.EndsWith('/') ? baseUrl : $"{baseUrl}/";
    }

    private static string FormatBytes(long received, long? total)
    {
        // Sizes are shown in units of 1,048,576 bytes: 5242880 of 10485760 gives "5.0 / 10.0 MB".
        // A null or non-positive total shows only the received amount.
        if (total is null or <= 0)
        {
            return $"{received / 1048576.0:F1} MB";
        }

        return $"{received / 1048576.0:F1} / {total.Value / 1048576.0:F1} MB";
    }
}
