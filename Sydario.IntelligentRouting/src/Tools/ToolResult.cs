namespace Sydario.IntelligentRouting.Tools;

/// <summary>
/// 工具执行结果
/// </summary>
public class ToolResult
{
    /// <summary>
    /// 工具名称
    /// </summary>
    public string ToolName { get; set; } = string.Empty;

    /// <summary>
    /// 是否执行成功
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// 返回数据
    /// </summary>
    public object? Data { get; set; }

    /// <summary>
    /// 错误信息
    /// </summary>
    public string ErrorMessage { get; set; } = string.Empty;

    /// <summary>
    /// 执行时间
    /// </summary>
    public TimeSpan ExecutionTime { get; set; }

    /// <summary>
    /// 时间戳
    /// </summary>
    public DateTime ExecutedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// 是否可缓存
    /// </summary>
    public bool IsCacheable { get; set; } = true;

    /// <summary>
    /// 可选：缓存过期时长
    /// </summary>
    public TimeSpan? CacheExpiration { get; set; }

    /// <summary>
    /// 结果元数据
    /// </summary>
    public Dictionary<string, object?> Metadata { get; set; } = new();

    /// <summary>
    /// 创建成功结果
    /// </summary>
    /// <param name="data">返回数据</param>
    /// <param name="executionTime">执行时间</param>
    /// <returns>成功的工具结果</returns>
    public static ToolResult CreateSuccess(object? data = null, TimeSpan? executionTime = null)
    {
        // A missing execution time is recorded as zero, not as unknown.
        return new ToolResult
        {
            Success = true,
            Data = data,
            ExecutionTime = executionTime ?? TimeSpan.Zero
        };
    }

    /// <summary>
    /// 创建失败结果
    /// </summary>
    /// <param name="errorMessage">错误信息</param>
    /// <param name="executionTime">执行时间</param>
    /// <returns>失败的工具结果</returns>
    public static ToolResult CreateFailure(string errorMessage, TimeSpan? executionTime = null)
    {
        // Failure results keep the default IsCacheable of true unless the caller changes it.
        return new ToolResult
        {
            Success = false,
            ErrorMessage = errorMessage,
            ExecutionTime = executionTime ?? TimeSpan.Zero
        };
    }
}
