namespace WslContainerd.Logging.Abstractions;

/// <summary>
/// 日志级别枚举
/// </summary>
public enum WslContainerdLogLevel
{
    /// <summary>调试信息</summary>
    Debug = 0,
    /// <summary>一般信息</summary>
    Information = 1,
    /// <summary>警告信息</summary>
    Warning = 2,
    /// <summary>错误信息</summary>
    Error = 3,
    /// <summary>严重错误</summary>
    Critical = 4
}
