/*
 * Turns a test file into messages of one existing session. The text is parsed into conversations,
 * the session's conversation row is upserted, and messages left by earlier imports with the same
 * origin ids are deleted. Each message is then written with metadata naming its origin. A linked
 * token caps the whole run, and digests for the span of timestamps are rebuilt at the end when a
 * digest service exists. Expected problems return a failed result; a caller's cancellation
 * escapes.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Sydario.Memory.Services;
using Sydario.PostgreSQL;
using Sydario.PostgreSQL.Models;
using WslContainerd.Logging.Abstractions;

namespace Sydario.App.Services.TestDataImport;

/// <summary>Limits of one test-data import.</summary>
public static class ConversationTestDataImportRuntime
{
    /// <summary>Upper bound of a whole import, whatever token the caller passes.</summary>
    public static readonly TimeSpan TotalDeadline = TimeSpan.FromMinutes(10);

    /// <summary>Most messages of the session read back when replacing earlier imports.</summary>
    public const int MaxExistingMessages = 20000;
}

/// <summary>
/// Imports test conversations into the current session. The file is JSON, or Markdown whose
/// first ```json block holds it: an array (or {"conversations": [...]}) of
/// {"originId", "title", "messages": [{"role": "user|assistant", "content", "createdAt"}]}.
/// Messages of an earlier import with the same originId are deleted first; then the day digests
/// of the imported range are rebuilt when the digest service is there.
/// </summary>
public sealed class ConversationTestDataImportService : IConversationTestDataImportService
{
    /// <summary>
    /// Written into each message's metadata and read back by RemoveEarlierImportsAsync to find what
    /// a new import replaces.
    /// </summary>
    private const string OriginKey = "test_origin_id";

    private readonly IPostgreSQLService _pg;
    private readonly IWslContainerdLogger _logger;
    /// <summary>
    /// Optional; when null, messages are still written but no digests are built.
    /// </summary>
    private readonly IConversationDigestService? _digests;

    public ConversationTestDataImportService(IPostgreSQLService pg, IWslContainerdLogger logger, IConversationDigestService? digests = null)
    {
        _pg = pg;
        _logger = logger;
        _digests = digests;
    }

    public async Task<ConversationTestDataImportResult> ImportToCurrentSessionAsync(
        string filePath, string sessionId, string userId, CancellationToken cancellationToken = default)
    {
        // The session id becomes the conversation id, so it has to parse as a GUID.
        if (!Guid.TryParse(sessionId, out var conversationId))
            return Fail("当前会话 id 不是 GUID，无法导入。");
        if (!File.Exists(filePath))
            return Fail("文件不存在：" + filePath);

        // Cancels on the caller's token or after the total deadline, whichever comes first.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(ConversationTestDataImportRuntime.TotalDeadline);
        var ct = cts.Token;

        List<ImportedConversation> conversations;
        try
        {
            // Reading and parsing sit outside the later try, so only a JsonException here becomes
            // a failed result.
            conversations = Parse(await File.ReadAllTextAsync(filePath, ct).ConfigureAwait(false));
        }
        catch (JsonException ex)
        {
            return Fail("文件内容不是可识别的会话 JSON：" + ex.Message);
        }
        // An array whose conversations all lack usable messages ends up empty here.
        if (conversations.Count == 0)
            return Fail("文件中没有会话。");

        try
        {
            await _pg.UpsertConversationAsync(conversationId, userId, $"对话-{sessionId[..Math.Min(8, sessionId.Length)]}").ConfigureAwait(false);
            var origins = conversations.Select(c => c.OriginId).ToHashSet(StringComparer.Ordinal);
            // Deleting before writing keeps this run's own messages from matching the origin ids
            // and being removed.
            var removed = await RemoveEarlierImportsAsync(conversationId, origins, ct).ConfigureAwait(false);

            int messages = 0;
            DateTime? first = null, last = null;
            foreach (var conversation in conversations)
            {
                // A fresh turn id per conversation, so replies that come before the first user
                // message still share one turn.
                var turnId = Guid.NewGuid();
                // Undated messages get this clock plus one second each: three of them at 12:00:00
                // become 12:00:01, 12:00:02 and 12:00:03. Dated messages do not move the clock,
                // and it restarts for each conversation.
                var clock = DateTime.UtcNow;
                foreach (var m in conversation.Messages)
                {
                    // Message writes take no token, so this check is where the loop stops on the
                    // deadline or on cancellation.
                    ct.ThrowIfCancellationRequested();
                    // A user message opens a new turn; the replies after it share that turn.
                    if (m.Role == MessageRole.User) turnId = Guid.NewGuid();
                    var at = m.CreatedAt ?? (clock = clock.AddSeconds(1));
                    await _pg.AddConversationMessageAsync(Guid.NewGuid(), conversationId, turnId, m.Role, m.Content, at,
                        metadata: new Dictionary<string, object?>
                        {
                            ["user_id"] = userId,
                            ["session_id"] = sessionId,
                            [OriginKey] = conversation.OriginId,
                            ["test_title"] = conversation.Title
                        }).ConfigureAwait(false);
                    messages++;
                    // These hold the smallest and largest timestamps over all conversations, not
                    // the first and last written.
                    first = first is null || at < first ? at : first;
                    last = last is null || at > last ? at : last;
                }
            }

            var digests = 0;
            // The end is the day after the last message's date, so the range reaches past that
            // whole day.
            if (_digests != null && first != null)
                digests = await _digests.BuildDigestsForUserAsync(userId, first.Value.Date, last!.Value.Date.AddDays(1), ct).ConfigureAwait(false);

            _logger.LogInformation("测试会话导入: {0} 个会话, {1} 条消息 (替换 {2} 条), {3} 条摘要", conversations.Count, messages, removed, digests);
            return new ConversationTestDataImportResult(true, conversations.Count, messages, digests,
                $"已导入 {conversations.Count} 个会话、{messages} 条消息" + (removed > 0 ? $"（替换旧导入 {removed} 条）" : "") +
                (digests > 0 ? $"，生成 {digests} 条摘要。" : "。"));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The linked token fired while the caller's did not, which means the deadline passed;
            // messages already written are not rolled back.
            return Fail("导入超时，已中止（已写入的消息保留）。");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A cancellation by the caller matches neither catch and propagates.
            _logger.LogError(ex, "测试会话导入失败");
            return Fail("导入失败：" + ex.Message);
        }
    }

    private async Task<int> RemoveEarlierImportsAsync(Guid conversationId, HashSet<string> origins, CancellationToken ct)
    {
        // Only the messages this query returns, at most MaxExistingMessages, are checked for an
        // earlier origin.
        var existing = await _pg.GetConversationMessagesAsync(conversationId, ConversationTestDataImportRuntime.MaxExistingMessages, ct)
            .ConfigureAwait(false);
        var removed = 0;
        foreach (var m in existing)
        {
            if (string.IsNullOrWhiteSpace(m.MetadataJson)) continue;
            try
            {
                using var doc = JsonDocument.Parse(m.MetadataJson);
                // A message is counted only when its origin string is in this import's set and the
                // delete reports success.
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty(OriginKey, out var o) && o.ValueKind == JsonValueKind.String
                    && origins.Contains(o.GetString()!)
                    && await _pg.DeleteConversationMessageAsync(m.Id, ct).ConfigureAwait(false))
                    removed++;
            }
            catch (JsonException)
            {
                // Metadata that is not JSON belongs to no import.
            }
        }
        return removed;
    }

    /// <summary>Reads the conversations; a Markdown file gives its first ```json block.</summary>
    internal static List<ImportedConversation> Parse(string text)
    {
        // The lazy match takes the text between the first ```json line and the next fence; without
        // such a block, the whole text is parsed.
        var fenced = Regex.Match(text, "```json\\s*\\n([\\s\\S]*?)```");
        using var doc = JsonDocument.Parse(fenced.Success ? fenced.Groups[1].Value : text);
        var root = doc.RootElement;
        // An object with a conversations key is unwrapped; any other object is read as one
        // conversation with index 0.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("conversations", out var list))
            root = list;
        if (root.ValueKind == JsonValueKind.Object)
            return new List<ImportedConversation> { ReadConversation(root, 0) };
        if (root.ValueKind != JsonValueKind.Array)
            throw new JsonException("根节点应为会话数组");
        // Select passes each element's array index, so default origins follow file position; for
        // example, the third entry becomes import-2. Conversations with no messages are dropped
        // afterwards.
        return root.EnumerateArray().Select(ReadConversation).Where(c => c.Messages.Count > 0).ToList();
    }

    private static ImportedConversation ReadConversation(JsonElement e, int index)
    {
        // Key order decides the origin: originId, then origin_id, then id. A non-string id such as
        // 7 yields null from Str and is skipped.
        var origin = Str(e, "originId") ?? Str(e, "origin_id") ?? Str(e, "id") ?? $"import-{index}";
        var messages = new List<ImportedMessage>();
        if (e.TryGetProperty("messages", out var ms) && ms.ValueKind == JsonValueKind.Array)
            foreach (var m in ms.EnumerateArray())
            {
                var content = Str(m, "content");
                if (string.IsNullOrWhiteSpace(content)) continue;
                // A missing role counts as user; any role other than the listed ones maps to 2.
                var role = (Str(m, "role") ?? "user").Trim().ToLowerInvariant() switch
                {
                    "assistant" or "助手" => MessageRole.Assistant,
                    "user" or "用户" => MessageRole.User,
                    _ => (short)2
                };
                // Times without a zone are taken as UTC, and all times are converted to UTC. A
                // missing or unparseable time leaves null for the clock to fill.
                DateTime? at = DateTime.TryParse(Str(m, "createdAt") ?? Str(m, "created_at"), null,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var t) ? t : null;
                messages.Add(new ImportedMessage(role, content, at));
            }
        return new ImportedConversation(origin, Str(e, "title") ?? origin, messages);
    }

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static ConversationTestDataImportResult Fail(string message) => new(false, 0, 0, 0, message);

    internal sealed record ImportedMessage(short Role, string Content, DateTime? CreatedAt);

    internal sealed record ImportedConversation(string OriginId, string Title, List<ImportedMessage> Messages);
}
