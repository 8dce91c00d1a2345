/*
 * Chooses what a data-root migration does when the target already holds data: overwrite it, or
 * keep and use it.
 */
namespace Sydario.App.Services
{
    /// <summary>
    /// 迁移数据根时目标位置已有数据的处理方式
    /// </summary>
    public enum DataRootConflictResolution
    {
        OverwriteTarget = 0,
        UseTargetExisting = 1
    }
}
