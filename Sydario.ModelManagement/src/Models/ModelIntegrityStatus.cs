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
    Verifying,

    /// <summary>
    /// 界面（006 ModelDataMappingService）使用的别名：校验失败 = 摘要不匹配
    /// </summary>
    CheckFailed = Mismatch,

    /// <summary>
    /// 别名：文件缺失 = 文件不存在
    /// </summary>
    FileCorrupted = NotFound,

    /// <summary>
    /// 别名：验证中 = 正在验证中
    /// </summary>
    Checking = Verifying
}
