/*
 * Applies resolved data-root paths to process state: it creates the directories, sets environment
 * variables that this process and any child processes it starts will see, and passes the
 * attachment and training folders to their subsystems.
 */
using System;
using System.IO;
using Sydario.ModelTraining;

namespace Sydario.App.Configuration;

/// <summary>把已解析的数据根应用到子系统与环境变量。</summary>
public static class SydarioPathBootstrap
{
    /// <summary>将解析结果应用到全局状态（配置前应已完成 DataRoot 解析）。</summary>
    public static void Apply(ISydarioDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // Runs before any path is published through the environment or to the subsystems.
        paths.EnsureDirectories();

        // SYDARIO_TEMP set here overrides the default that SydarioTemp.Root would otherwise use.
        Environment.SetEnvironmentVariable("SYDARIO_TEMP", paths.TempDir);
        Environment.SetEnvironmentVariable("SYDARIO_DATA_ROOT", paths.DataRoot);
        Environment.SetEnvironmentVariable("SYDARIO_CONFIG_DIR", paths.ConfigDir);
        Environment.SetEnvironmentVariable("SYDARIO_MODELS_DIR", paths.ModelsDir);
        // This path is not taken from paths but derived as a fixed document-vision subfolder of
        // ModelsDir.
        Environment.SetEnvironmentVariable("SYDARIO_DV_MODELS_DIR", Path.Combine(paths.ModelsDir, "document-vision"));
        Environment.SetEnvironmentVariable("POSTGRES_DATA_PATH", paths.PostgresDir);

        Sydario.App.Services.ReferencedFileSealHelper.ConfigureRoot(paths.AttachedDir);
        ModelTrainingPaths.Configure(paths.TrainingModelsDir, paths.TrainingAdaptersDir, paths.TrainingExportsDir);
    }
}
