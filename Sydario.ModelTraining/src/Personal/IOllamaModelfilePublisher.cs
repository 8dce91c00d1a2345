namespace Sydario.ModelTraining.Personal;

/// <summary>
/// Ollama Modelfile 发布接口
/// </summary>
public interface IOllamaModelfilePublisher
{
    /// <summary>
    /// 基于已有模型与系统提示创建派生模型
    /// </summary>
    Task CreateDerivedModelAsync(string modelName, string fromModel, string systemPrompt, CancellationToken cancellationToken = default);
}
