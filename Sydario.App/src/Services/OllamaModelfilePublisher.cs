using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sydario.ModelTraining.Personal;
using WslContainerd.Logging.Abstractions;

namespace Sydario.App.Services;

/// <summary>
/// Publishes a derived model to Ollama (POST /api/create with from + system): the personal
/// model is the base model with the trained system prompt. The server is the one WslContainerd.Ollama
/// talks to: OLLAMA_HOST when set, otherwise http://127.0.0.1:11434.
/// </summary>
public sealed class OllamaModelfilePublisher : IOllamaModelfilePublisher
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly IWslContainerdLogger _logger;

    public OllamaModelfilePublisher(IWslContainerdLogger logger)
    {
        _logger = logger;
    }

    public async Task CreateDerivedModelAsync(string modelName, string fromModel, string systemPrompt, CancellationToken cancellationToken = default)
    {
        var body = new JsonObject
        {
            ["model"] = modelName,
            ["from"] = fromModel,
            ["system"] = systemPrompt,
            ["stream"] = false
        };
        using var response = await Http.PostAsync(new Uri(BaseUri(), "api/create"),
            new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"), cancellationToken).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        // The answer is one JSON object, or status lines when the server streams anyway; any
        // "error" field or a non-success code fails the publish.
        var error = response.IsSuccessStatusCode ? null : $"HTTP {(int)response.StatusCode}";
        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            try
            {
                using var doc = JsonDocument.Parse(line);
                if (doc.RootElement.TryGetProperty("error", out var e)) error = e.GetString();
            }
            catch (JsonException)
            {
                // Not a JSON line.
            }
        }
        if (error != null)
            throw new InvalidOperationException($"Ollama create {modelName} 失败: {error}");
        _logger.LogInformation("已发布 Ollama 模型 {0}（FROM {1}）", modelName, fromModel);
    }

    private static Uri BaseUri()
    {
        var host = Environment.GetEnvironmentVariable("OLLAMA_HOST")?.Trim().TrimEnd('/');
        if (string.IsNullOrEmpty(host))
            return new Uri("http://127.0.0.1:11434/");
        if (!host.Contains("://", StringComparison.Ordinal))
            host = "http://" + host;
        var builder = new UriBuilder(host);
        if (builder.Uri.IsDefaultPort && !host[(host.IndexOf("://", StringComparison.Ordinal) + 3)..].Contains(':'))
            builder.Port = 11434;
        if (builder.Host == "0.0.0.0")
            builder.Host = "127.0.0.1";
        builder.Path = "/";
        return builder.Uri;
    }
}
