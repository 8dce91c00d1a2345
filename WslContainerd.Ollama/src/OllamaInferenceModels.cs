namespace WslContainerd.Ollama;

/// <summary>
/// /api/generate 请求。Stream 由所调用的方法决定（GenerateTextAsync 不流式，*Stream* 方法流式）；
/// Scenario 只用于耗时快照与日志，不发给服务。
/// </summary>
public class OllamaGenerateRequest
{
    public string Model { get; set; } = string.Empty;
    public string Prompt { get; set; } = string.Empty;
    public bool Stream { get; set; }
    public float? Temperature { get; set; }
    public float? TopP { get; set; }
    public int? TopK { get; set; }
    public int? NumPredict { get; set; }
    public bool? Think { get; set; }
    public string? KeepAlive { get; set; }
    /// <summary>多模态输入（base64）。</summary>
    public List<string>? Images { get; set; }
    public string? Scenario { get; set; }
}

/// <summary>/api/generate 应答（流式时为累计结果）。时长单位为纳秒。</summary>
public class OllamaGenerateResponse
{
    public string Response { get; set; } = string.Empty;
    public string? Thinking { get; set; }
    public string? DoneReason { get; set; }
    public long LoadDuration { get; set; }
    public long PromptEvalDuration { get; set; }
    public long EvalDuration { get; set; }
}

/// <summary>对话消息；Role 为 "system" / "user" / "assistant" / "tool"。</summary>
public class OllamaChatMessage
{
    public string Role { get; set; } = "user";
    public string Content { get; set; } = string.Empty;
    public string? Thinking { get; set; }
    public List<string>? Images { get; set; }
}

/// <summary>/api/chat 请求。</summary>
public class OllamaChatRequest
{
    public string Model { get; set; } = string.Empty;
    public List<OllamaChatMessage> Messages { get; set; } = new();
    public bool Stream { get; set; }
    public float? Temperature { get; set; }
    public int? NumPredict { get; set; }
    public bool? Think { get; set; }
    public string? KeepAlive { get; set; }
    public string? Scenario { get; set; }
}

/// <summary>/api/chat 应答。</summary>
public class OllamaChatResponse
{
    public OllamaChatMessage? Message { get; set; }
}

/// <summary>
/// 库内部对话消息角色码（与会话存储的 role 列一致：0=user, 1=assistant, 2=system, 3=tool）。
/// </summary>
public static class OllamaInternalMessageRole
{
    public const short User = 0;
    public const short Assistant = 1;
    public const short Tool = 3;
}

/// <summary>一次模型调用的耗时快照（由 OllamaInferenceManager.CallCompleted 发出）。</summary>
public sealed class ModelCallTimingSnapshot
{
    public string Scenario { get; init; } = string.Empty;
    public string Model { get; init; } = string.Empty;
    public double LoadMs { get; init; }
    public double PrefillMs { get; init; }
    public double DecodeMs { get; init; }
    public long WallClockMs { get; init; }
    public string KeepAlive { get; init; } = string.Empty;
}

/// <summary>/api/ps 中一个已载入的模型。</summary>
public sealed record OllamaRunningModel(string Name, long SizeVram);
