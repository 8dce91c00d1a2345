namespace WslContainerd.Net.Internal;

/// <summary>
/// nerdctl 命令执行器接口
/// </summary>
internal interface INerdctlExecutor
{
    /// <summary>
    /// 执行 nerdctl 命令
    /// </summary>
    /// <param name="arguments">命令参数</param>
    /// <param name="timeout">超时时间</param>
    /// <returns>执行结果</returns>
    Task<NerdctlResult> ExecuteAsync(string arguments, TimeSpan? timeout = null);

    /// <summary>
    /// 执行 nerdctl 命令并实时返回进度
    /// </summary>
    /// <param name="arguments">命令参数</param>
    /// <param name="progressCallback">进度回调</param>
    /// <param name="timeout">超时时间</param>
    /// <returns>执行结果</returns>
    Task<NerdctlResult> ExecuteAsync(string arguments, Action<string> progressCallback, TimeSpan? timeout = null);

    /// <summary>
    /// 检查 nerdctl 是否可用
    /// </summary>
    /// <returns>是否可用</returns>
    Task<bool> IsAvailableAsync();

    /// <summary>
    /// 获取 nerdctl 版本
    /// </summary>
    /// <returns>版本信息</returns>
    Task<string> GetVersionAsync();
}
