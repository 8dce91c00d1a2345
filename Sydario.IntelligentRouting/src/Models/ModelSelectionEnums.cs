namespace Sydario.IntelligentRouting.Models;

/// <summary>
/// 选模所针对的任务类型
/// </summary>
public enum TaskType
{
    QuickResponse,
    DeepThinking,
    CodeGeneration,
    Analysis,
    Creative,
    Translation,
    Summarization
}

/// <summary>
/// 任务复杂度（决定预估耗时与 token 上限）
/// </summary>
public enum ComplexityLevel
{
    Low,
    Medium,
    High,
    VeryHigh
}
