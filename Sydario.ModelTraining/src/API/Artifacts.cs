namespace Sydario.ModelTraining.API;

/// <summary>
/// 提交推理模型时物化所需的组件路径（调用方尚未读写任何字段）
/// </summary>
public class Artifacts
{
}
