/*
 * Wraps an IOllamaInferenceManager and forwards every member to it unchanged, recording only the
 * prompts of GenerateTextAsync. Each record is added after the inner call returns or throws, under
 * a lock on the list, and Prompts hands back a copy, so tests can search it while background calls
 * of a turn still add entries.
 */
using WslContainerd.Ollama;

namespace Sydario.Tests.Routing;

/// <summary>Hands every call on to the real inference manager and keeps the generate prompts that reach the model.</summary>
internal sealed class RecordingInference(IOllamaInferenceManager inner) : IOllamaInferenceManager
{
    /// <summary>
    /// Guarded by locking on itself; GenerateTextAsync is its only writer.
    /// </summary>
    private readonly List<string> _prompts = new();

    /// <summary>A copy: background work of a turn may still be calling the model.</summary>
    public IReadOnlyList<string> Prompts { get { lock (_prompts) return _prompts.ToList(); } }

    /// <summary>Recorded once the model has answered, as "[scenario] prompt".</summary>
    public async Task<OllamaGenerateResponse> GenerateTextAsync(OllamaGenerateRequest request, CancellationToken? cancellationToken = null)
    {
        try
        {
            // The inner response is returned as is.
            return await inner.GenerateTextAsync(request, cancellationToken);
        }
        finally
        {
            // In finally, so a failed or cancelled call is recorded too; the scenario prefix is
            // what tests match, such as the rolling digest prompt.
            lock (_prompts) _prompts.Add($"[{request.Scenario}] {request.Prompt}");
        }
    }

    /// <summary>
    /// Streaming and chat calls are forwarded without recording, so prompts sent through them never
    /// appear in Prompts.
    /// </summary>
    public Task<OllamaGenerateResponse> GenerateTextStreamAsync(OllamaGenerateRequest request, Action<string>? onThinkingChunk, Action<string>? onChunk, CancellationToken cancellationToken = default)
        => inner.GenerateTextStreamAsync(request, onThinkingChunk, onChunk, cancellationToken);
    public Task StreamGenerateTextAsync(OllamaGenerateRequest request, Action<string> onChunk, CancellationToken cancellationToken = default)
        => inner.StreamGenerateTextAsync(request, onChunk, cancellationToken);
    public Task<OllamaChatResponse> ChatAsync(OllamaChatRequest request, CancellationToken? cancellationToken = null) => inner.ChatAsync(request, cancellationToken);
    public Task StreamChatAsync(OllamaChatRequest request, Action<string> onChunk, CancellationToken cancellationToken = default) => inner.StreamChatAsync(request, onChunk, cancellationToken);
    public Task<string> GenerateSimpleTextAsync(string model, string prompt, float temperature = 0.7f, string? purpose = null) => inner.GenerateSimpleTextAsync(model, prompt, temperature, purpose);
    public Task<float[]?> EmbedAsync(string model, string text, CancellationToken cancellationToken = default) => inner.EmbedAsync(model, text, cancellationToken);
    public Task<IReadOnlyList<OllamaRunningModel>> GetLoadedModelsAsync(CancellationToken cancellationToken = default) => inner.GetLoadedModelsAsync(cancellationToken);
    public Task<bool> UnloadModelAsync(string model, CancellationToken cancellationToken = default) => inner.UnloadModelAsync(model, cancellationToken);
}
