/*
 * Settings for moving the data root, including conflict handling and whether the models folder
 * moves too.
 */
namespace Sydario.App.Services;

/// <summary>迁移选项。</summary>
public sealed class DataRootMigrationOptions
{
    public DataRootConflictResolution ConflictResolution { get; init; }
    public bool MigrateModelsDirectory { get; init; }
    public bool ModelsPathIsUnderDataRoot { get; init; }
}
