namespace Sydario.ModelTraining.Configuration;

/// <summary>
/// 路径 B（个人 LoRA）运行配置，绑定 appsettings.json 的 <c>PersonalLora</c> 节点。
/// </summary>
public sealed class PersonalLoraOptions
{
    /// <summary>
    /// 配置节点名称。
    /// </summary>
    public const string SectionName = "PersonalLora";

    /// <summary>
    /// 是否强制走 Bootstrap 模式（云微调）。为 <c>true</c> 时即使有匹配 GPU 也走 Bootstrap，
    /// 用于验证或测试用途。默认 <c>false</c>。
    /// </summary>
    public bool ForceBootstrapMode { get; set; }

    /// <summary>
    /// 最低 VRAM GB。本机可用 VRAM 大于等于它时走 Personal 模式；小于它时走 Bootstrap。
    /// 默认 <c>8 GB</c>。
    /// </summary>
    public double MinVramGb { get; set; } = ModelTrainingPaths.PersonalMinVramGb;

    /// <summary>
    /// Personal 模式下的最小训练样本数。
    /// </summary>
    public int MinTrainSamples { get; set; } = 4;

    /// <summary>
    /// 单次训练最大样本数，超过会截断。默认 2000。
    /// </summary>
    public int MaxTrainSamples { get; set; } = 2000;

    /// <summary>
    /// 默认回放比例 0~1。
    /// </summary>
    public float DefaultReplayRatio { get; set; } = 0.15f;

    /// <summary>
    /// 训练进程启动程序，默认 <c>python</c>（要求在 PATH）。可改绝对路径。
    /// </summary>
    public string PythonExecutable { get; set; } = "python";

    /// <summary>
    /// 训练脚本相对路径（相对 <c>AppContext.BaseDirectory</c>）。默认
    /// <c>tools/personal_lora/train_personal_lora.py</c>。
    /// </summary>
    public string WorkerScriptRelativePath { get; set; } = "tools/personal_lora/train_personal_lora.py";
}
