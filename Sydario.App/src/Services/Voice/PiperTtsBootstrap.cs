/*
 * Makes sure the Piper text-to-speech engine and a voice model exist under the data root's
 * tts/piper folder. EnsureAsync first checks IsPresent. If they are missing, it downloads the
 * tts.piper asset as a zip into a temp cache, deletes the old files, extracts the zip, removes it
 * and checks again. Every outcome is returned as a PiperTtsEnsureResult rather than thrown,
 * including download, extraction and cancellation errors. A false Ready comes with a message
 * saying system speech is used instead.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydario.App.Configuration;
using Sydario.AssetDistribution;
using Sydario.AssetDistribution.Models;
using Microsoft.Extensions.Logging;

namespace Sydario.App.Services.Voice;

/// <summary>
/// Ready tells whether Piper can be used; Message is the user-facing status text.
/// </summary>
public sealed record PiperTtsEnsureResult(bool Ready, string Message);

public sealed class PiperTtsBootstrap : IPiperTtsBootstrap
{
    public const string ManifestId = "tts.piper";
    public const string RelativeInstallDir = "tts/piper";
    private readonly IAssetAcquireService _acquire;
    private readonly ISydarioDataPaths _paths;
    private readonly ILogger<PiperTtsBootstrap> _logger;

    public PiperTtsBootstrap(
        IAssetAcquireService acquire,
        ISydarioDataPaths paths,
        ILogger<PiperTtsBootstrap> logger)
    {
        _acquire = acquire;
        _paths = paths;
        _logger = logger;
    }

    public static string ResolveInstallDir(ISydarioDataPaths paths)
        => Path.Combine(paths.DataRoot, "tts", "piper");

    /// <summary>
    /// Counts as present only when some piper.exe has an espeak-ng-data folder beside it and at
    /// least one .onnx file exists anywhere below the folder; a missing or blank path gives false.
    /// </summary>
    public static bool IsPresent(string installDir)
    {
        if (string.IsNullOrWhiteSpace(installDir) || !Directory.Exists(installDir))
        {
            return false;
        }

        var exe = Directory.EnumerateFiles(installDir, "piper.exe", SearchOption.AllDirectories)
            .FirstOrDefault(p =>
            {
                var dir = Path.GetDirectoryName(p);
                return !string.IsNullOrWhiteSpace(dir) && Directory.Exists(Path.Combine(dir, "espeak-ng-data"));
            });
        var onnx = Directory.EnumerateFiles(installDir, "*.onnx", SearchOption.AllDirectories)
            .FirstOrDefault(p => !p.EndsWith(".json", StringComparison.OrdinalIgnoreCase));
        return !string.IsNullOrWhiteSpace(exe) && !string.IsNullOrWhiteSpace(onnx);
    }

    public async Task<PiperTtsEnsureResult> EnsureAsync(
        IProgress<AcquireProgress> progress = null,
        CancellationToken cancellationToken = default)
    {
        var installDir = ResolveInstallDir(_paths);
        if (IsPresent(installDir))
        {
            _logger.LogInformation("Piper TTS already present at {Dir}", installDir);
            return new PiperTtsEnsureResult(true, "已在本地，用于神经语音播报");
        }

        try
        {
            Directory.CreateDirectory(installDir);
            progress?.Report(new AcquireProgress { Phase = "download", Message = "正在下载 Piper 语音引擎…" });

            var cacheDir = Path.Combine(_paths.TempDir, "cdn-piper");
            Directory.CreateDirectory(cacheDir);
            // The zip lands in the cdn-piper cache under the temp dir and its path is returned;
            // progress is forwarded so the caller also sees the download stages.
            var zip = await _acquire.DownloadModelTarAsync(ManifestId, cacheDir, progress, cancellationToken)
                .ConfigureAwait(false);

            progress?.Report(new AcquireProgress { Phase = "extract", Message = "正在解压 Piper…" });
            // 清空旧文件后解压（避免脏数据残留）
            foreach (var f in Directory.EnumerateFiles(installDir, "*", SearchOption.AllDirectories))
            {
                try { File.Delete(f); } catch { /* ignore */ }
            }

            // Extraction overwrites any file that survived the delete loop, since individual
            // delete failures are ignored; subfolders themselves are never removed.
            ZipFile.ExtractToDirectory(zip, installDir, overwriteFiles: true);
            try { File.Delete(zip); } catch { /* ignore */ }

            // Rechecks after extraction in case the archive lacks the expected layout; that case
            // reports not ready instead of throwing.
            if (!IsPresent(installDir))
            {
                _logger.LogWarning("Piper zip extracted but piper.exe/.onnx missing under {Dir}", installDir);
                return new PiperTtsEnsureResult(false, "Piper 解压后缺可执行文件或音色，将回退系统语音");
            }

            _logger.LogInformation("Piper TTS ready at {Dir}", installDir);
            return new PiperTtsEnsureResult(true, "已从 CDN 准备 Piper 神经语音");
        }
        catch (Exception ex)
        {
            // OperationCanceledException is caught here as well, so cancellation is also reported
            // as a not-ready result.
            _logger.LogWarning(ex, "Piper TTS CDN 准备失败，将回退 System.Speech");
            return new PiperTtsEnsureResult(false, "Piper 暂不可用，已回退系统语音：" + ex.Message);
        }
    }
}
