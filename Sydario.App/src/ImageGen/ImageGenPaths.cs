/*
 * Derives every image-tool location from ISydarioDataPaths.DataRoot and probes the file system to
 * decide whether the runtime, the acceleration files and a given model are present. ModelDirReady
 * relies on ResolveModelDir, and the lora checks build on LoraDir, which lies under Root, so
 * changing a path helper moves every check that uses it.
 */
using System.IO;
using Sydario.App.Configuration;

namespace Sydario.App.ImageGen;

/// <summary>图片工具链路径（位于 DataRoot 下）。</summary>
public static class ImageGenPaths
{
    /// <summary>图片模型根目录（DataRoot\image-gen）。</summary>
    public static string Root(ISydarioDataPaths paths) =>
        Path.Combine(paths.DataRoot, "image-gen");

    /// <summary>工具运行时：DataRoot\tools\image-gen。</summary>
    public static string RuntimeDir(ISydarioDataPaths paths) =>
        Path.Combine(paths.DataRoot, "tools", "image-gen");

    /// <summary>
    /// Output folder for generated files, outside the image-gen model root.
    /// </summary>
    public static string GeneratedDir(ISydarioDataPaths paths) =>
        Path.Combine(paths.DataRoot, "generated", "quick-tools");

    public static string LoraDir(ISydarioDataPaths paths) =>
        Path.Combine(Root(paths), "loras");

    /// <summary>是否已安装可探测的 ComfyUI 运行时。</summary>
    public static bool RuntimeLooksReady(ISydarioDataPaths paths)
    {
        var dir = RuntimeDir(paths);
        if (!Directory.Exists(dir)) return false;
        // main.py and ComfyUI.exe are searched in all subfolders, the two start scripts only at
        // the top of the runtime folder; finding any one of the four counts as ready.
        return Directory.EnumerateFiles(dir, "main.py", SearchOption.AllDirectories).Any()
               || Directory.EnumerateFiles(dir, "ComfyUI.exe", SearchOption.AllDirectories).Any()
               || File.Exists(Path.Combine(dir, "sydario-start.cmd"))
               || File.Exists(Path.Combine(dir, "sydario-start.ps1"));
    }

    public static bool AccelerationReady(ISydarioDataPaths paths)
    {
        var lora = LoraDir(paths);
        if (!Directory.Exists(lora)) return false;
        // Any file whose name contains Lightning at any depth, or any .safetensors file at the top
        // level of the lora folder, counts as ready.
        return Directory.EnumerateFiles(lora, "*Lightning*", SearchOption.AllDirectories).Any()
               || Directory.EnumerateFiles(lora, "*.safetensors", SearchOption.TopDirectoryOnly).Any();
    }

    public static bool ModelDirReady(ISydarioDataPaths paths, string modelId)
    {
        var dir = ResolveModelDir(paths, modelId);
        return !string.IsNullOrWhiteSpace(dir);
    }

    /// <summary>解析图片模型目录（含 folder 别名与包含匹配）。</summary>
    public static string? ResolveModelDir(ISydarioDataPaths paths, string? modelId)
    {
        if (string.IsNullOrWhiteSpace(modelId)) return null;
        var id = modelId.Trim();

        // Tries the id as given, then with the "image." prefix toggled: "image.foo" checks
        // Root\image.foo then Root\foo, while "foo" checks Root\foo then Root\image.foo. The [6..]
        // slice drops exactly the six characters of "image.".
        var candidates = new[]
        {
            Path.Combine(Root(paths), id),
            Path.Combine(Root(paths), id.StartsWith("image.", StringComparison.OrdinalIgnoreCase) ? id[6..] : $"image.{id}")
        };
        foreach (var c in candidates)
        {
            // An existing but empty folder does not count, so the next candidate or the fallback
            // search is tried.
            if (Directory.Exists(c) && Directory.EnumerateFileSystemEntries(c).Any())
                return c;
        }

        var root = Root(paths);
        if (!Directory.Exists(root)) return null;
        // Fallback: the first non-empty subfolder whose name contains the id without its "image."
        // prefix, compared case-insensitively, in the order GetDirectories returns them.
        var needle = id.StartsWith("image.", StringComparison.OrdinalIgnoreCase) ? id[6..] : id;
        return Directory.GetDirectories(root)
            .FirstOrDefault(d =>
                Path.GetFileName(d).Contains(needle, StringComparison.OrdinalIgnoreCase)
                && Directory.EnumerateFileSystemEntries(d).Any());
    }

    public static string? FindLightningLoraFileName(ISydarioDataPaths paths)
    {
        var dir = LoraDir(paths);
        if (!Directory.Exists(dir)) return null;
        // OrderByDescending on a bool puts paths containing "2512" first; among those tied, the
        // shortest full path wins, and only its file name is returned.
        var file = Directory.EnumerateFiles(dir, "*Lightning*", SearchOption.AllDirectories)
            .OrderByDescending(f => f.Contains("2512", StringComparison.OrdinalIgnoreCase))
            .ThenBy(f => f.Length)
            .FirstOrDefault();
        return file == null ? null : Path.GetFileName(file);
    }
}
