using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Sydario.IntelligentRouting.Models;
using Sydario.Knowledge.Attached;
using Sydario.Knowledge.Tools;
using Sydario.ModelManagement.Interfaces;
using WslContainerd.Ollama;

namespace Sydario.App.Services;

/// <summary>
/// Digest of a referenced file (summary, contents, key points, relevance to the question) written
/// by the installed chat model through Ollama. Null when no model resolves or the reply is not the
/// JSON the prompt asks for; the tool then uses its heuristic digest.
/// </summary>
public sealed class OllamaReferencedDocumentDigester : IReferencedDocumentDigester
{
    /// <summary>Characters of the document's text sent to the model.</summary>
    private const int MaxBodyChars = 6000;
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(90);

    private readonly IOllamaInferenceManager _inference;
    private readonly ILogger<OllamaReferencedDocumentDigester>? _logger;
    private readonly IUserPreferencesService? _preferences;
    private readonly IModelConfigurationService? _configurations;

    public OllamaReferencedDocumentDigester(
        IOllamaInferenceManager inference,
        ILogger<OllamaReferencedDocumentDigester>? logger,
        IUserPreferencesService? userPreferencesService = null,
        IModelConfigurationService? modelConfigurationService = null)
    {
        _inference = inference;
        _logger = logger;
        _preferences = userPreferencesService;
        _configurations = modelConfigurationService;
    }

    public async Task<ReferencedDocumentDigest?> DigestAsync(
        SessionAttachedDocument document,
        string userQuery,
        string promptProfile,
        IReferencedDocumentPromptProfiles prompts,
        CancellationToken cancellationToken = default)
    {
        if (document.Chunks.Count == 0)
            return null;
        var model = await OllamaModelResolver.TryResolveInstalledAsync(_preferences, _configurations, null, cancellationToken)
            .ConfigureAwait(false);
        if (model == null)
            return null;

        var body = new StringBuilder();
        foreach (var chunk in document.Chunks.OrderBy(c => c.ChunkIndex))
        {
            if (body.Length >= MaxBodyChars) break;
            if (chunk.Page is int page) body.Append("[第").Append(page).Append("页] ");
            body.AppendLine(chunk.Content);
        }
        var text = body.Length > MaxBodyChars ? body.ToString(0, MaxBodyChars) + "…" : body.ToString();
        var user = $"文件名：{document.FileName}\n用户问题：{(string.IsNullOrWhiteSpace(userQuery) ? "（无）" : userQuery.Trim())}\n正文：\n{text}";

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(Timeout);
        string? reply;
        try
        {
            var response = await _inference.ChatAsync(new OllamaChatRequest
            {
                Model = model,
                Messages =
                {
                    new OllamaChatMessage { Role = "system", Content = prompts.GetDigestSystemPrompt(promptProfile) },
                    new OllamaChatMessage { Role = "user", Content = user }
                },
                Temperature = 0.2f,
                Think = false,
                Scenario = "attachment_digest"
            }, cts.Token).ConfigureAwait(false);
            reply = response.Message?.Content;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            _logger?.LogWarning("引用文件摘要超时: {File}", document.FileName);
            return null;
        }

        var digest = Parse(reply, document, userQuery, promptProfile);
        if (digest == null)
            _logger?.LogDebug("引用文件摘要应答不是预期 JSON: {File}", document.FileName);
        return digest;
    }

    private static ReferencedDocumentDigest? Parse(string? reply, SessionAttachedDocument doc, string query, string profile)
    {
        if (string.IsNullOrWhiteSpace(reply)) return null;
        var m = Regex.Match(reply, @"\{[\s\S]*\}");
        if (!m.Success) return null;
        try
        {
            using var json = JsonDocument.Parse(m.Value);
            var root = json.RootElement;
            var summary = Str(root, "summary");
            if (string.IsNullOrWhiteSpace(summary)) return null;

            var toc = new List<ReferencedDocumentTocEntry>();
            if (root.TryGetProperty("toc", out var tocEl) && tocEl.ValueKind == JsonValueKind.Array)
                foreach (var e in tocEl.EnumerateArray())
                {
                    var title = e.ValueKind == JsonValueKind.Object ? Str(e, "title") : e.ValueKind == JsonValueKind.String ? e.GetString() : null;
                    if (string.IsNullOrWhiteSpace(title)) continue;
                    int? page = e.ValueKind == JsonValueKind.Object && e.TryGetProperty("page", out var p) && p.TryGetInt32(out var n) ? n : null;
                    toc.Add(new ReferencedDocumentTocEntry { Title = title.Trim(), Page = page });
                }

            var points = new List<string>();
            if (root.TryGetProperty("key_points", out var kp) && kp.ValueKind == JsonValueKind.Array)
                points.AddRange(kp.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                    .Select(x => x.GetString()!.Trim()).Where(s => s.Length > 0));

            // Evidence chunks are chosen as the heuristic digest chooses them (overlap with the question).
            var heuristic = ReferencedDocumentsPrepareTool.HeuristicDigest(doc, query, profile);
            return new ReferencedDocumentDigest
            {
                SessionDocumentId = doc.DocumentId,
                FileName = doc.FileName,
                Summary = summary.Trim(),
                Toc = toc,
                KeyPoints = points,
                QueryRelevance = Str(root, "query_relevance")?.Trim() ?? "",
                EvidenceChunkIds = heuristic.EvidenceChunkIds,
                PromptProfile = profile
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
