namespace Sydario.App.Services;

/// <summary>
/// 本地用户数据重置结果
/// </summary>
public sealed class LocalUserDataResetResult
{
    /// <summary>
    /// 已完成的步骤
    /// </summary>
    public IReadOnlyList<string> CompletedSteps { get; init; } = Array.Empty<string>();

    /// <summary>
    /// 失败的步骤
    /// </summary>
    public IReadOnlyList<string> FailedSteps { get; init; } = Array.Empty<string>();

    /// <summary>
    /// 是否成功
    /// </summary>
    public bool Succeeded { get; init; }

    /// <summary>
    /// 错误消息
    /// </summary>
    public string? ErrorMessage { get; init; }
}
