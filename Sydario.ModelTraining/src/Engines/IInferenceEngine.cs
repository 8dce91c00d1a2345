/*
 * Declares the contract for inference engines that are addressed by a string engine id. Engines
 * can be added, initialised, trained on labelled pcap byte data, asked for predictions, saved to
 * or loaded from a model path, and released. Their bound ONNX Runtime session can also be swapped
 * out. Two plain data classes carry engine descriptions and resource usage figures.
 */
using Microsoft.Extensions.Options;
using Microsoft.ML;
using Microsoft.ML.Data;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Concurrent;
using System;

namespace Sydario.ModelTraining.Engines;

/// <summary>
/// 推理引擎接口。
/// </summary>
public interface IInferenceEngine
{
    /// <summary>
    /// Every member except RebindSession takes an engineId, so one implementation can serve several
    /// engines, each named by that string.
    /// </summary>
    Task<bool> InitializeAsync(string engineId, CancellationToken cancellationToken = default);
    Task<AddEngineResult> AddEngineAsync(EngineConfig engineConfig, CancellationToken cancellationToken = default);
    Task<bool> TrainAsync(string engineId, List<PcapWithLabelData<byte>> trainingData, CancellationToken cancellationToken = default);
    /// <summary>
    /// Prediction takes and returns the same PcapWithLabelData&lt;byte&gt; type as training, so the
    /// result comes back as a record, not as a bare label.
    /// </summary>
    Task<PcapWithLabelData<byte>> PredictAsync(string engineId, PcapWithLabelData<byte> inputData, CancellationToken cancellationToken = default);
    Task SaveModelAsync(string engineId, string modelPath, CancellationToken cancellationToken = default);
    Task<bool> LoadModelAsync(string engineId, string modelPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// 完全释放指定引擎占用的所有资源（模型 session、磁盘文件、锁）。
    /// </summary>
    Task ReleaseEngineAsync(string engineId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 用指定 InferenceSession 替换当前引擎内部绑定的 session。
    /// </summary>
    void RebindSession(Microsoft.ML.OnnxRuntime.InferenceSession newSession);
}

/// <summary>
/// This is a plain data holder. Strings and arrays start empty instead of null, and
/// CurrentResourceUsage starts as a fresh ResourceUsage.
/// </summary>
public class InferenceEngineInfo
{
    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string[] SupportedModelFormats { get; set; } = Array.Empty<string>();
    public string[] SupportedDataTypes { get; set; } = Array.Empty<string>();
    public int MaxConcurrentInferences { get; set; }
    public int CurrentConcurrentInferences { get; set; }
    public ResourceUsage CurrentResourceUsage { get; set; } = new ResourceUsage();
}

public class ResourceUsage
{
    public long MemoryUsageMB { get; set; }
    public double CpuUsagePercent { get; set; }
    public long GpuMemoryUsageMB { get; set; }
    public double GpuUtilizationPercent { get; set; }
    /// <summary>
    /// LastUpdated is stamped in UTC when the object is built, not when the figures are later set.
    /// </summary>
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
}
