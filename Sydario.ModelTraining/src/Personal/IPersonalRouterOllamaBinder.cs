namespace Sydario.ModelTraining.Personal;

/// <summary>
/// 个人路由与 Ollama 模型绑定接口
/// </summary>
public interface IPersonalRouterOllamaBinder
{
    /// <summary>
    /// 绑定 Ollama 模型
    /// </summary>
    Task BindAsync(string ollamaModelName, string? fallbackBaseModel = null, CancellationToken ct = default);
}
