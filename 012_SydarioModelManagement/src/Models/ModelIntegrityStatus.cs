namespace Sydario.ModelManagement.Models;

/// <summary>
/// 模型完整性状态
/// </summary>
public enum ModelIntegrityStatus
{
    /// <summary>
    /// 未知（尚未验证）
    /// </summary>
    Unknown,

    /// <summary>
    /// 验证通过（摘要匹配）
    /// </summary>
    Verified,

    /// <summary>
    /// 摘要不匹配
    /// </summary>
    Mismatch,

    /// <summary>
    /// 文件不存在
    /// </summary>
    NotFound,

    /// <summary>
    /// 正在验证中
    /// </summary>
    Verifying
}
