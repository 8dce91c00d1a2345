/*
 * Supplies the resolved directories for configuration, the data root and each managed store under
 * it: databases, vector store, object store, models, knowledge blobs, training output, runtime,
 * temp and shell logs. Code that derives anything from these values listens to Changed.
 */
namespace Sydario.App.Configuration
{
    /// <summary>
    /// E:\Sydario\* 三大数据域（DataRoot）路径解析。
    /// Runtime 固定不可变，其余子目录随 DataRoot 变更重算。
    /// </summary>
    public interface ISydarioDataPaths
    {
        string ConfigDir { get; }

        string DataRoot { get; }

        string PostgresDir { get; }

        string MilvusDir { get; }

        string EtcdDir { get; }

        string MinioDir { get; }

        string ModelsDir { get; }

        string KnowledgeBlobsDir { get; }

        string AttachedDir { get; }

        string TrainingModelsDir { get; }

        string TrainingAdaptersDir { get; }

        string TrainingExportsDir { get; }

        string RuntimeWslDir { get; }

        string TempDir { get; }

        string ShellLogsDir { get; }

        /// <summary>DataRoot（或 Models 根目录）变更时触发，订阅方负责重建缓存/路由。</summary>
        event EventHandler? Changed;

        /// <summary>按当前根路径创建缺失目录（含 Library 兼容链接）。</summary>
        void EnsureDirectories();

        /// <summary>
        /// 在已完成用户确认与磁盘迁移后切换数据根（若已做空间校验，overrides 须 <c>skipSpaceCheck: true</c>）。
        /// </summary>
        void ApplyDataRoot(string newDataRoot);

        /// <summary>从文件重新加载路径覆盖（当前实现可为空操作）。</summary>
        void Reload();
    }
}
