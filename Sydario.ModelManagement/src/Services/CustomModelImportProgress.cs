namespace Sydario.ModelManagement.Services;

/// <summary>
/// 自定义模型导入进度。
/// </summary>
public sealed class CustomModelImportProgress
{
    /// <summary>阶段标识（inspect / modelfile / create / verify / config / done）。</summary>
    public string? Stage { get; set; }

    /// <summary>显示给用户的进度说明。</summary>
    public string? Message { get; set; }

    /// <summary>大致进度百分比（0-100）；为空表示不确定。</summary>
    public int? PercentHint { get; set; }
}
