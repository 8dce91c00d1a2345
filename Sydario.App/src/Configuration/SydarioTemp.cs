using System;
using System.IO;

namespace Sydario.App.Configuration;

/// <summary>
/// 统一临时目录入口（默认 {程序目录}/data/temp，环境变量 SYDARIO_TEMP 可覆盖）。
/// </summary>
public static class SydarioTemp
{
    /// <summary>应用临时根目录。</summary>
    public static string Root
    {
        // This is recomputed on every read, so a later change to SYDARIO_TEMP takes effect at
        // once.
        get
        {
            var env = Environment.GetEnvironmentVariable("SYDARIO_TEMP");
            // A whitespace-only value is ignored and the default under the program directory is
            // used.
            if (!string.IsNullOrWhiteSpace(env))
            {
                return Path.GetFullPath(env);
            }

            return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "data", "temp"));
        }
    }

    /// <summary>获取并创建临时子目录（如 screenshots、capture、render）。</summary>
    public static string SubDir(string name)
    {
        var dir = Path.Combine(Root, name);
        // CreateDirectory does nothing if the folder already exists, so repeated calls are
        // harmless.
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>在子目录下生成临时文件路径。</summary>
    public static string NewFile(string subDir, string fileName)
    {
        // Only the folder is created; the file itself is not.
        return Path.Combine(SubDir(subDir), fileName);
    }
}
