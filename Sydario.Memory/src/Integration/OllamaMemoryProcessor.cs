/*
 * Compresses, summarizes and extracts key information from memory text by sending built prompts to
 * Ollama text generation, and falls back to the injected DefaultMemoryProcessor whenever a call or
 * its parsing throws. Each prompt comes from PromptPackLocalReader, which prefers an on-disk
 * template and otherwise uses the built-in text passed as factoryFallback. Key-information output
 * is expected to be a JSON array. The first-to-last bracket span is cut out and deserialized
 * case-insensitively. Conflict detection is handed to the fallback processor directly.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using WslContainerd.Ollama;
using Sydario.Memory.Models;

namespace Sydario.Memory.Integration;

/// <summary>
/// 基于 Ollama 的记忆处理器（真实实现）。
/// 通过调用本地/远程 Ollama 进行内容压缩、摘要与关键信息提取。
/// 如遇异常，将回退到默认内存处理器，保证功能可用。
/// </summary>
public class OllamaMemoryProcessor : IMemoryProcessor
{
    private readonly IOllamaInferenceManager _inference;
    private readonly ILogger<OllamaMemoryProcessor> _logger;
    private readonly DefaultMemoryProcessor _fallback;

    public OllamaMemoryProcessor(
        IOllamaInferenceManager inference,
        ILogger<OllamaMemoryProcessor> logger,
        DefaultMemoryProcessor fallback)
    {
        _inference = inference ?? throw new ArgumentNullException(nameof(inference));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));
    }

    public async Task<string> CompressContentAsync(string content, CompressionOptions options, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(content)) return string.Empty;

        // A null ModelName falls back to llama3.
        var modelName = options.ModelName ?? "llama3"; // 默认模型
        var prompt = BuildCompressionPrompt(content, options);

        try
        {
            // The token budget is twice MaxLength, with a floor of 64. MaxLength 500 allows 1000,
            // and MaxLength 10 still allows 64. The low temperature keeps compressions close to
            // the source text.
            var req = new OllamaGenerateRequest
            {
                Model = modelName,
                Prompt = prompt,
                Stream = false,
                Temperature = 0.2f,
                TopP = 0.9f,
                TopK = 40,
                NumPredict = Math.Max(64, options.MaxLength * 2),
                Scenario = "记忆压缩"
            };

            var resp = await _inference.GenerateTextAsync(req);
            // A null response becomes an empty string, so only an exception triggers the fallback,
            // not an empty reply.
            return resp.Response?.Trim() ?? string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ollama 压缩失败，使用本地回退实现");
            // The fallback receives the original content and options, not the prompt.
            return await _fallback.CompressContentAsync(content, options, cancellationToken);
        }
    }

    public async Task<string> GenerateSummaryAsync(string content, SummaryOptions options, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(content)) return string.Empty;

        var modelName = options.ModelName ?? "llama3";
        var prompt = BuildSummaryPrompt(content, options);

        try
        {
            var req = new OllamaGenerateRequest
            {
                Model = modelName,
                Prompt = prompt,
                Stream = false,
                Temperature = 0.3f,
                TopP = 0.9f,
                TopK = 40,
                NumPredict = Math.Max(64, options.MaxLength * 2),
                Scenario = "记忆摘要"
            };
            // Same request shape as compression, with a slightly higher temperature of 0.3.
            var resp = await _inference.GenerateTextAsync(req);
            return resp.Response?.Trim() ?? string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ollama 摘要失败，使用本地回退实现");
            return await _fallback.GenerateSummaryAsync(content, options, cancellationToken);
        }
    }

    public async Task<KeyInformation[]> ExtractKeyInformationAsync(string content, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(content)) return Array.Empty<KeyInformation>();

        var prompt = BuildKeyInfoPrompt(content);

        try
        {
            // Key information always uses llama3 with a fixed 512-token budget, since this method
            // takes no options.
            var req = new OllamaGenerateRequest
            {
                Model = "llama3",
                Prompt = prompt,
                Stream = false,
                Temperature = 0.1f,
                TopP = 0.9f,
                TopK = 40,
                NumPredict = 512,
                Scenario = "记忆关键信息提取"
            };

            var resp = await _inference.GenerateTextAsync(req);
            var text = resp.Response?.Trim();
            // A blank reply returns an empty array without using the fallback.
            if (string.IsNullOrWhiteSpace(text)) return Array.Empty<KeyInformation>();

            // 尝试按 JSON 解析模型输出
            var jsonBlock = ExtractJsonBlock(text);
            // Case-insensitive matching lets the lowercase type, content and importance keys in
            // the prompt bind to the properties. Malformed JSON throws and is handled by the
            // fallback below, while a literal null reply becomes an empty array on the next line.
            var items = JsonSerializer.Deserialize<KeyInformation[]>(jsonBlock, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            return items ?? Array.Empty<KeyInformation>();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ollama 关键信息提取失败，使用本地回退实现");
            return await _fallback.ExtractKeyInformationAsync(content, cancellationToken);
        }
    }

    /// <summary>
    /// Ollama is not used here. The call returns the fallback's task directly.
    /// </summary>
    public Task<MemoryConflict[]> DetectConflictsAsync(MemoryItem[] memories, CancellationToken cancellationToken = default)
    {
        // 复用本地回退实现
        return _fallback.DetectConflictsAsync(memories, cancellationToken);
    }

    private static string BuildCompressionPrompt(string content, CompressionOptions options)
    {
        // A floor of 32 applies, so MaxLength 10 becomes 32 in the prompt text.
        var maxLen = Math.Max(32, options.MaxLength);
        var keepInfo = options.PreserveKeyInformation ? "必须保留关键信息；" : string.Empty;
        var factoryFallback =
            $"请将以下内容压缩为不超过 {maxLen} 字的摘要，{keepInfo}要求语言精炼、语义完整、避免重复：\n\n=== 内容开始 ===\n{content}\n=== 内容结束 ===";
        // A template file can use the {MaxLength} and {Content} placeholders.
        return PromptPackLocalReader.Format(
            "memory_compress",
            new Dictionary<string, string> { ["MaxLength"] = maxLen.ToString(), ["Content"] = content },
            factoryFallback);
    }

    private static string BuildSummaryPrompt(string content, SummaryOptions options)
    {
        var maxLen = Math.Max(32, options.MaxLength);
        // The summary type is inserted by its enum member name.
        var typeHint = options.Type.ToString();
        var kw = options.IncludeKeyInformation ? "并包含关键信息；" : string.Empty;
        var factoryFallback =
            $"生成{typeHint}摘要，长度不超过 {maxLen} 字，{kw}语言清晰、结构化：\n\n=== 内容开始 ===\n{content}\n=== 内容结束 ===";
        // Only {SummaryType} and {Content} are substituted. The length limit appears only in the
        // built-in text.
        return PromptPackLocalReader.Format(
            "memory_summary",
            new Dictionary<string, string> { ["SummaryType"] = typeHint, ["Content"] = content },
            factoryFallback);
    }

    private static string BuildKeyInfoPrompt(string content)
    {
        var factoryFallback =
            "请从以下文本中提取关键信息，输出 JSON 数组，每个元素包含字段: type, content, importance (0-1)，示例: [{\"type\":\"日期\",\"content\":\"2024-01-01\",\"importance\":0.8}]。只输出 JSON：\n\n" + content;
        // Only {Content} is substituted. The built-in text ends with the raw content.
        return PromptPackLocalReader.Format(
            "memory_keyinfo",
            new Dictionary<string, string> { ["Content"] = content },
            factoryFallback);
    }

    /// <summary>
    /// Returns the span from the first '[' to the last ']'. For example, "Result: [{...}] done"
    /// becomes "[{...}]", which removes text the model writes around the JSON.
    /// </summary>
    private static string ExtractJsonBlock(string text)
    {
        // 尝试从模型输出中提取 JSON 数组块
        var start = text.IndexOf('[');
        var end = text.LastIndexOf(']');
        // If there is no '[' or the last ']' comes before it, the whole text is returned and
        // deserialization decides whether it fails.
        if (start >= 0 && end >= start)
        {
            return text[start..(end + 1)];
        }
        return text;
    }
}
