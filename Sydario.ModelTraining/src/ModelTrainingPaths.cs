/*
 * Holds the three storage roots for trained models, adapters and exports. Configure resolves each
 * root to an absolute path, stores it in static state and creates the directory. Until Configure
 * is called, each getter returns a folder under the application base directory's data/training
 * instead, and that fallback folder is not created here.
 */
namespace Sydario.ModelTraining;

using System;
using System.IO;

/// <summary>
/// 训练相关存储根路径（模型、适配器、导出）
/// </summary>
public static class ModelTrainingPaths
{
    private static string? _modelsRoot;
    private static string? _adaptersRoot;
    private static string? _exportsRoot;

    public static void Configure(string modelsRoot, string adaptersRoot, string exportsRoot)
    {
        // Arguments are checked and assigned one at a time, so if a later argument is blank, the
        // earlier roots are already replaced and no directory has been created yet.
        _modelsRoot = Require(modelsRoot, nameof(modelsRoot));
        _adaptersRoot = Require(adaptersRoot, nameof(adaptersRoot));
        _exportsRoot = Require(exportsRoot, nameof(exportsRoot));

        Directory.CreateDirectory(_modelsRoot);
        Directory.CreateDirectory(_adaptersRoot);
        Directory.CreateDirectory(_exportsRoot);
    }

    public static string ModelsRoot => _modelsRoot ?? Path.Combine(AppContext.BaseDirectory, "data", "training", "models");
    public static string AdaptersRoot => _adaptersRoot ?? Path.Combine(AppContext.BaseDirectory, "data", "training", "adapters");
    /// <summary>
    /// PERSONAL 建模所需最低显存（GB），与 PersonalLoraOptions.MinVramGb 的默认值一致。
    /// </summary>
    public const double PersonalMinVramGb = 8.0;

    public static string ExportsRoot => _exportsRoot ?? Path.Combine(AppContext.BaseDirectory, "data", "training", "exports");

    private static string Require(string path, string name)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("path required", name);
        }

        // Relative paths resolve against the current working directory, not the application base
        // directory that the fallbacks use.
        return Path.GetFullPath(path);
    }
}
