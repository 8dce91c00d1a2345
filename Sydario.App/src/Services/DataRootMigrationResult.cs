/*
 * Outcome of a data-root migration, built through three factories for success, failure and
 * cancellation.
 */
namespace Sydario.App.Services;

/// <summary>迁移结果。</summary>
public sealed class DataRootMigrationResult
{
    public bool Succeeded { get; init; }
    public bool Cancelled { get; init; }
    public bool ServicesWerePaused { get; init; }
    public string? ErrorMessage { get; init; }
    public int FilesCopied { get; init; }
    public long BytesCopied { get; init; }
    public bool UsedTargetExisting { get; init; }
    public bool ModelsWereMigrated { get; init; }

    /// <summary>
    /// A success result always reports services as paused.
    /// </summary>
    public static DataRootMigrationResult Ok(int files, long bytes, bool usedTargetExisting = false, bool modelsWereMigrated = false) =>
        new()
        {
            Succeeded = true,
            ServicesWerePaused = true,
            FilesCopied = files,
            BytesCopied = bytes,
            UsedTargetExisting = usedTargetExisting,
            ModelsWereMigrated = modelsWereMigrated
        };

    /// <summary>
    /// servicesWerePaused defaults to true; passing false records that services were not paused
    /// when the failure occurred.
    /// </summary>
    public static DataRootMigrationResult Fail(string message, bool servicesWerePaused = true) => new()
    {
        Succeeded = false,
        ServicesWerePaused = servicesWerePaused,
        ErrorMessage = message
    };

    /// <summary>
    /// A cancelled result also has Succeeded false and a fixed message, so check Cancelled to tell
    /// it apart from a failure.
    /// </summary>
    public static DataRootMigrationResult Cancel(bool servicesWerePaused = true) => new()
    {
        Succeeded = false,
        Cancelled = true,
        ServicesWerePaused = servicesWerePaused,
        ErrorMessage = "迁移已取消"
    };
}
