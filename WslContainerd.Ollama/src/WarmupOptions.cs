/*
 * Options and result types for model warmup. WarmupOptions sets tokens, time per model and
 * concurrency, and WarmupResult collects one WarmupModelResult per distinct model name.
 */
namespace WslContainerd.Ollama;

/// <summary>
/// 启动预热选项（配置节 OllamaWarmup）。
/// </summary>
public sealed class WarmupOptions
{
    public bool Enabled { get; set; } = true;

    /// <summary>每个模型预热时生成的 token 数。</summary>
    public int NumPredict { get; set; } = 1;

    /// <summary>
    /// The warmup code raises values below 1 to 1 second.
    /// </summary>
    public int TimeoutSecondsPerModel { get; set; } = 60;

    /// <summary>同时预热的模型数。</summary>
    public int Parallelism { get; set; } = 1;

    /// <summary>调用方是否等预热完成再继续（由调用方读取）。</summary>
    public bool BlockUntilWarm { get; set; } = true;
}

/// <summary>一次预热的总结果：全部模型成功时 Success 为 true。</summary>
public sealed class WarmupResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Wall-clock time for the whole batch. With parallel warmups this can be less than the sum of
    /// the per-model DurationMs values.
    /// </summary>
    public long TotalDurationMs { get; set; }
    public List<WarmupModelResult> ModelResults { get; set; } = new();
}

/// <summary>单个模型的预热结果；LoadDurationNs 为 Ollama 报告的加载耗时（纳秒）。</summary>
public sealed class WarmupModelResult
{
    public string ModelName { get; set; } = string.Empty;
    public bool Success { get; set; }
    public long DurationMs { get; set; }
    /// <summary>
    /// Stays 0 when a warmup fails, because it is set only on success.
    /// </summary>
    public long LoadDurationNs { get; set; }
    public string? ErrorMessage { get; set; }
}
