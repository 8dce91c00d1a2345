/*
 * Turns a user's knowledge-base documents into chat training samples. After the schema is ensured,
 * each chunk of each document listed as ready becomes one record until the cap is reached. The
 * user turn names the file, with a page hint when the chunk locator has one, and the assistant
 * turn is the chunk text.
 */
using Sydario.Knowledge.Storage;
using Sydario.ModelTraining.Personal;

namespace Sydario.App.Services;

/// <summary>
/// 知识库文档 → ChatML 语料（每分块一条，用于看图人/知识问答示范）
/// </summary>
public sealed class KnowledgeBaseCorpusSource : ITrainingCorpusSource
{
    private readonly KnowledgeRepository _repo;

    public KnowledgeBaseCorpusSource(KnowledgeRepository repo)
    {
        _repo = repo;
    }

    public TrainingCorpusKind Kind => TrainingCorpusKind.KnowledgeBase;

    public bool IsImplemented => true;

    public string DisplayName => "知识库文档分块";

    public async Task<IReadOnlyList<TrajectoryRecord>> LoadAsync(string userId, CorpusLoadOptions options, CancellationToken cancellationToken = default)
    {
        await _repo.EnsureSchemaAsync(cancellationToken);

        // A MaxRecords of zero or less means 200,000, and other values are clamped to 1..200,000.
        // For example, 500 stays 500 and 300,000 becomes 200,000.
        var max = Math.Clamp(options.MaxRecords <= 0 ? 200_000 : options.MaxRecords, 1, 200_000);
        // The document count is limited to min(cap, 2,000), so with a cap of 500 at most 500
        // documents are read.
        var docs = await _repo.ListReadyForTrainingAsync(userId, limit: Math.Min(max, 2000));
        var results = new List<TrajectoryRecord>();

        foreach (var doc in docs)
        {
            // Cancellation is checked once per document, not per chunk.
            cancellationToken.ThrowIfCancellationRequested();
            if (results.Count >= max)
                break;

            var chunks = await _repo.GetChunksForDocumentAsync(doc.Id);
            foreach (var ch in chunks)
            {
                if (results.Count >= max)
                    break;

                var page = KnowledgeRepository.TryReadPage(ch.LocatorJson);
                var pageHint = page is int p ? $"（第 {p} 页）" : "";
                var user = $"请根据知识库文档「{doc.OriginalFilename}」{pageHint}总结或使用以下内容。";
                var assistant = ch.Content;
                // Timestamp falls back to the document's creation time when the chunk's CreatedAt
                // is default.
                results.Add(new TrajectoryRecord
                {
                    SampleKey = $"kb_chunk:{ch.Id:N}",
                    UserId = userId,
                    UserInput = user,
                    AssistantResponse = assistant,
                    SourceKind = "knowledge_base",
                    Timestamp = ch.CreatedAt == default ? doc.CreatedAt : ch.CreatedAt,
                    Messages = new List<ChatMessageRow>
                    {
                        new() { Role = "user", Content = user },
                        new() { Role = "assistant", Content = assistant }
                    }
                });
            }
        }

        return results;
    }
}
