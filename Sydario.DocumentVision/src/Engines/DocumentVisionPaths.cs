/*
 * Resolves where OCR model DLLs and the worker executable live by probing an ordered list of
 * candidate directories and returning the first one that qualifies, or the first candidate when
 * none does. The model root can be overridden by an environment variable; the worker directory is
 * probed only under the application base directory. HarvestModelDllsIntoWorkerDirectory builds on
 * the worker-directory lookup to copy missing model DLLs into that folder. Nothing is cached, so
 * every call re-reads the environment and the file system.
 */
using System.Diagnostics;
using System.Linq;

namespace Sydario.DocumentVision.Engines;

/// <summary>OCR 模型 DLL 与 Worker 进程路径的唯一解析入口。</summary>
public static class DocumentVisionPaths
{
    /// <summary>官方 OCR 模型 DLL 文件名（<c>Sdcb.PaddleOCR.Models.LocalV4/V5/V3</c>）。</summary>
    public static readonly string[] OcrModelDllNames =
    [
        "Sdcb.PaddleOCR.Models.LocalV4.dll",
        "Sdcb.PaddleOCR.Models.LocalV5.dll",
        "Sdcb.PaddleOCR.Models.LocalV3.dll",
    ];

    /// <summary>模型根目录。</summary>
    public static string ResolveModelsRoot()
    {
        // When the override is set it becomes the first candidate, so it wins whenever it is
        // non-empty and is also the fallback return value.
        var env = Environment.GetEnvironmentVariable("SYDARIO_DV_MODELS_DIR");
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(env))
            candidates.Add(Path.GetFullPath(env));
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "resources", "document-vision", "models"));
        // Climbs four directory levels above the base directory before descending into resources.
        candidates.Add(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "resources", "document-vision", "models")));
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "data", "models", "document-vision"));

        foreach (var dir in candidates)
        {
            // A directory qualifies only if it exists and holds at least one file or subdirectory;
            // an existing but empty folder is skipped so a later candidate can win.
            if (Directory.Exists(dir) && Directory.EnumerateFileSystemEntries(dir).Any())
                return dir;
        }

        // With no qualifying candidate, the first one is returned even though it may not exist:
        // the override path if set, otherwise resources/document-vision/models under the base
        // directory.
        return candidates[0];
    }

    /// <summary>Worker 输出目录。</summary>
    public static string ResolveWorkerDirectory()
    {
        // The packaged document-vision-worker folder comes first, then the worker project's Debug
        // and Release outputs for two target frameworks.
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "document-vision-worker"),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "Sydario.DocumentVision.Worker", "bin", "Debug", "net9.0-windows10.0.19041.0", "win-x64")),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "Sydario.DocumentVision.Worker", "bin", "Release", "net9.0-windows10.0.19041.0", "win-x64")),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "Sydario.DocumentVision.Worker", "bin", "Debug", "net9.0", "win-x64")),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "Sydario.DocumentVision.Worker", "bin", "Release", "net9.0", "win-x64")),
        };

        foreach (var dir in candidates)
        {
            // A candidate qualifies only when the executable itself is present; an existing folder
            // without it does not count.
            if (File.Exists(Path.Combine(dir, "Sydario.DocumentVision.Worker.exe")))
                return dir;
        }

        // Falls back to the packaged folder, which may not exist yet;
        // HarvestModelDllsIntoWorkerDirectory creates it.
        return candidates[0];
    }

    public static string ResolveWorkerExePath() => Path.Combine(ResolveWorkerDirectory(), "Sydario.DocumentVision.Worker.exe");

    /// <summary>目录内已存在非空的官方 OCR 模型 DLL。</summary>
    public static bool HasOcrModelDll(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            return false;
        try
        {
            // The wildcard matches any LocalV* DLL, not only the names in OcrModelDllNames, and
            // subfolders are searched too; a zero-length file does not count, and any exception
            // while enumerating yields false.
            return Directory.EnumerateFiles(directory, "Sdcb.PaddleOCR.Models.LocalV*.dll", SearchOption.AllDirectories)
                .Any(p => new FileInfo(p).Length > 0);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>将已下载的 OCR 模型 DLL 补齐到 Worker 输出目录；返回补齐数量。</summary>
    public static int HarvestModelDllsIntoWorkerDirectory()
    {
        var worker = ResolveWorkerDirectory();
        Directory.CreateDirectory(worker);
        // The worker directory is searched first, so a DLL sitting in one of its subfolders can be
        // copied up to its root.
        var sources = new[]
        {
            worker,
            Path.Combine(AppContext.BaseDirectory, "resources", "document-vision"),
            Path.Combine(AppContext.BaseDirectory, "cache", "cdn-downloads"),
        };

        var copied = 0;
        // The unversioned Local.dll is handled alongside the three versioned names, four files in
        // all.
        foreach (var name in OcrModelDllNames.Concat(["Sdcb.PaddleOCR.Models.Local.dll"]))
        {
            var dest = Path.Combine(worker, name);
            // A non-empty destination is kept; a zero-length one is treated as missing and
            // overwritten below.
            if (File.Exists(dest) && new FileInfo(dest).Length > 0)
                continue;
            string? src = null;
            foreach (var root in sources)
            {
                if (!Directory.Exists(root))
                    continue;
                try
                {
                    // Within one root the largest match wins, excluding the destination itself;
                    // the first root that yields any match ends the search, and an enumeration
                    // error just moves on to the next root.
                    src = Directory.EnumerateFiles(root, name, SearchOption.AllDirectories)
                        .Where(p => !string.Equals(p, dest, StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(p => new FileInfo(p).Length)
                        .FirstOrDefault();
                }
                catch
                {
                    src = null;
                }
                if (!string.IsNullOrEmpty(src))
                    break;
            }
            if (string.IsNullOrEmpty(src))
                continue;
            try
            {
                // Only successful copies are counted, so the result is 0 when every DLL was
                // already present or no source was found.
                File.Copy(src, dest, true);
                copied++;
            }
            catch
            {
                // 复制失败则跳过该文件
            }
        }

        return copied;
    }

    /// <summary>Paddle 设备探测顺序：首选 device 为 auto 时全探测，否则只用该设备。</summary>
    public static IReadOnlyList<string> DeviceProbeOrder
    {
        get
        {
            var preference = ResolvePaddleDevicePreference();
            // An empty value counts as auto: SYDARIO_PADDLE_DEVICE set to spaces trims to "" and
            // probes blas, default, gpu, mkldnn in that order, while "GPU" yields just ["gpu"];
            // any other value, recognised or not, becomes a one-entry list.
            return preference is "auto" or "fallback" or ""
                ? new[] { "blas", "default", "gpu", "mkldnn" }
                : new[] { preference };
        }
    }

    /// <summary>进程级首选 device（环境变量 SYDARIO_PADDLE_DEVICE，默认 auto）。</summary>
    public static string ResolvePaddleDevicePreference()
    {
        // Unset means "auto"; the value is trimmed and lowercased, so " MKLDNN " becomes "mkldnn".
        return (Environment.GetEnvironmentVariable("SYDARIO_PADDLE_DEVICE") ?? "auto").Trim().ToLowerInvariant();
    }
}
