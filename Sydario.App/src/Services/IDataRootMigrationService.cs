namespace Sydario.App.Services
{
    /// <summary>
    /// 变更 Sydario 数据根时的磁盘迁移、引导指针更新与可选目录重建。
    /// </summary>
    public interface IDataRootMigrationService
    {
        /// <summary>比较旧根与新根下的受管子目录；有条件时逐项迁移到新根。</summary>
        Task<DataRootMigrationResult> MigrateDataRootAsync(
            string oldRoot,
            string newRoot,
            DataRootMigrationOptions? options = null,
            IProgress<DataRootMigrationProgress>? progress = null,
            CancellationToken cancellationToken = default);
    }
}
