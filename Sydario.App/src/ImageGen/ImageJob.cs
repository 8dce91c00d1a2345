/*
 * Carries one image job from submission to the workflow builder. A submit request holds the prompt
 * and sampling settings, and a job wraps it with mutable status, progress, error and output paths.
 * A readiness record gathers model, runtime and acceleration flags with banner text.
 */
namespace Sydario.App.ImageGen;

public sealed class ImageGenSubmitRequest
{
    public ImageGenJobKind Kind { get; init; }
    public string Prompt { get; init; } = "";
    public string AspectRatio { get; init; } = "1:1";
    /// <summary>
    /// Build treats Steps or Cfg at or below zero as 20 and 4, and ignores both when Lightning
    /// acceleration applies.
    /// </summary>
    public int Steps { get; init; } = 20;
    public float Cfg { get; init; } = 4.0f;
    /// <summary>
    /// Negative means Build draws a fresh random seed on each build.
    /// </summary>
    public int Seed { get; init; } = -1;
    /// <summary>
    /// Becomes batch_size for generation only, floored at 1; edits always make one image.
    /// </summary>
    public int Count { get; init; } = 1;
    public float Strength { get; init; } = 0.7f;

    /// <summary>本地参考图路径（图片编辑）</summary>
    public IReadOnlyList<string> SourceImagePaths { get; init; } = Array.Empty<string>();

    /// <summary>生图模型 id</summary>
    public string? ModelId { get; set; }

    /// <summary>是否启用加速（Lightning LoRA）</summary>
    public bool UseLightning { get; set; }
}

public sealed class ImageGenJob
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public ImageGenJobKind Kind { get; init; }
    public ImageGenSubmitRequest Request { get; init; } = new();
    public ImageGenJobStatus Status { get; set; } = ImageGenJobStatus.Queued;
    public int ProgressPct { get; set; }
    public string Stage { get; set; } = "排队";
    public string? Error { get; set; }

    /// <summary>完成后的本地文件路径（png）</summary>
    public List<string> OutputPaths { get; } = new();

    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
}

/// <summary>生图/改图是否就绪</summary>
public sealed class ImageGenReadiness
{
    public bool ImageGenModelReady { get; init; }
    public bool ImageEditModelReady { get; init; }
    public bool RuntimeReady { get; init; }
    public bool AccelerationReady { get; init; }
    public string? ImageGenModelId { get; init; }
    public string? ImageEditModelId { get; init; }
    public string Banner { get; init; } = "";
}
