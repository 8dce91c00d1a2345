/*
 * Builds paths for the module's temporary files under a single root, with SYDARIO_TEMP taking
 * priority over data/temp under the base directory.
 */
namespace Sydario.DocumentVision.Engines;

/// <summary>文档识别模块的临时文件路径约定。</summary>
internal static class SydarioTempPaths
{
    /// <summary>模块临时根：可用 SYDARIO_TEMP 覆盖，默认为相对模块目录的 data/temp。</summary>
    public static string Root
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("SYDARIO_TEMP");
            if (!string.IsNullOrWhiteSpace(env))
                return Path.GetFullPath(env);
            return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "data", "temp"));
        }
    }

    public static string NewFile(string subDir, string fileName)
    {
        var dir = Path.Combine(Root, subDir);
        // Creates the subfolder but not the file itself, and re-reads Root on every call.
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, fileName);
    }
}
