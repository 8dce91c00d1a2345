/*
 * Turns a user's stored chat messages from PostgreSQL into episodic memory items that summarize
 * each calendar day and each Monday-based week. The public method normalizes a UTC date window and
 * fetches the messages once. It then groups them twice, first by day and then by week start, and
 * passes each group to the upsert helper. The helper turns up to twelve distinct, truncated user
 * lines into a bullet list and builds a memory item whose id is a hash of user, period kind and
 * period start. It deletes any item with that id and then stores the new one, so the result is a
 * count of digests written.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Sydario.IntelligentRouting.SystemClock;
using Sydario.Memory.Models;
using Sydario.Memory.Core;
using Sydario.PostgreSQL;
using Sydario.PostgreSQL.Models;
using WslContainerd.Logging.Abstractions;

namespace Sydario.Memory.Services;

/// <summary>
/// 将 PostgreSQL <c>messages</c> 中的原文按 <b>日历日 / ISO 周（周一起算）</b> 聚合为摘要写入 Memory（Episodic）。
/// </summary>
public interface IConversationDigestService
{
    /// <summary>
    /// 为指定用户按 [from .. to) UTC 半开区间生成日 / 周摘要记忆。
    /// </summary>
    Task<int> BuildDigestsForUserAsync(
        string userId,
        DateTime? fromInclusive = null,
        DateTime? toExclusive = null,
        CancellationToken cancellationToken = default);
}

/// <inheritdoc cref="IConversationDigestService" />
public sealed class ConversationDigestService : IConversationDigestService
{
    /// <summary>统一的元数据标记，后续检索 / 清理可按此字段识别本服务产物。</summary>
    public const string SourceMetadata = "conversation_digest";

    private readonly IPostgreSQLService _pg;
    private readonly IMemoryManager _memoryManager;
    private readonly IWslContainerdLogger _logger;

    /// <summary>构造。</summary>
    public ConversationDigestService(
        IPostgreSQLService pg,
        IMemoryManager memoryManager,
        IWslContainerdLogger logger)
    {
        _pg = pg ?? throw new ArgumentNullException(nameof(pg));
        _memoryManager = memoryManager ?? throw new ArgumentNullException(nameof(memoryManager));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public async Task<int> BuildDigestsForUserAsync(
        string userId,
        DateTime? fromInclusive = null,
        DateTime? toExclusive = null,
        CancellationToken cancellationToken = default)
    {
        // A blank user id returns 0 before any database query is made.
        if (string.IsNullOrWhiteSpace(userId))
        {
            return 0;
        }

        // Both bounds are truncated to midnight. By default the window ends at the start of
        // tomorrow and begins 21 days earlier, so it covers today and the 20 days before it.
        var to = (toExclusive ?? DateTime.UtcNow.Date.AddDays(1)).Date;
        var from = (fromInclusive ?? to.AddDays(-21)).Date;
        // An empty or inverted window, such as a from that equals to after truncation, writes
        // nothing.
        if (to <= from)
        {
            return 0;
        }

        // Only the message list from the returned tuple is used. The query is capped at 200
        // messages, so a busy window can yield digests built from part of its messages.
        var (messages, _, _) = await _pg.QueryMessagesByUserTimeRangeAsync(
            userId, from, to, limit: 200, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (messages.Count == 0)
        {
            return 0;
        }

        // Counts digests actually stored; a period whose group has no usable user lines adds 0.
        var written = 0;
        // 日摘要：跨整天聚合。
        foreach (var dayGroup in messages.GroupBy(m => m.CreatedAt.Date).OrderBy(g => g.Key))
        {
            // Day groups are keyed by the date part of CreatedAt and processed in date order, each
            // covering [day, day + 1).
            written += await UpsertDigestAsync(
                userId, dayGroup.Key, dayGroup.Key.AddDays(1), "day", dayGroup.ToList(), cancellationToken).ConfigureAwait(false);
        }

        // 周摘要：以周一为起点（ISO 周），在日摘要之后补一次周级聚合。
        foreach (var weekGroup in messages.GroupBy(m => TemporalRangeResolver.StartOfWeekMonday(m.CreatedAt.Date)))
        {
            // A week group can start before the window or end after it. Its digest then holds only
            // the fetched messages, and because the id depends only on the week start, it replaces
            // the week's earlier digest.
            var weekStart = weekGroup.Key;
            written += await UpsertDigestAsync(
                userId, weekStart, weekStart.AddDays(7), "week", weekGroup.ToList(), cancellationToken).ConfigureAwait(false);
        }

        _logger.LogInformation("ConversationDigest 用户={User} 写入={Count}", userId, written);
        return written;
    }

    /// <summary>
    /// 聚合用户消息并写入一条摘要记忆（ID 由用户、周期类型与起始日算出，重跑时替换同一周期的摘要）。
    /// </summary>
    private async Task<int> UpsertDigestAsync(
        string userId,
        DateTime periodStart,
        DateTime periodEnd,
        string periodKind,
        IReadOnlyList<MessageInfo> messages,
        CancellationToken cancellationToken)
    {
        // Only user-role lines become themes. Each is cut to 60 characters before Distinct, so two
        // messages with the same first 60 characters collapse into one bullet, and at most 12
        // bullets are kept.
        var themes = messages
            .Where(m => m.Role == Sydario.PostgreSQL.Models.MessageRole.User)
            .Select(m => Truncate(m.Content, 60))
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct()
            .Take(12)
            .ToList();

        // When a period has no user text, nothing is written and any digest already stored for
        // that period stays in place.
        if (themes.Count == 0)
        {
            return 0;
        }

        var digest = new StringBuilder();
        // The header names the digest kind, followed by the period start formatted as
        // year-month-day with the invariant culture, so the text does not depend on the server
        // locale.
        digest.Append(periodKind == "week" ? "周摘要" : "日摘要");
        digest.Append(' ');
        digest.Append(periodStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        if (periodKind == "week")
        {
            digest.Append(" ~ ");
            // periodEnd is exclusive, so one day is taken off to show the last day. A week
            // starting on a Monday is shown as that Monday through the following Sunday.
            digest.Append(periodEnd.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        digest.AppendLine("：");
        foreach (var t in themes)
        {
            digest.Append("- ").AppendLine(t);
        }

        // The id is derived from user, period kind and start, so running again over the same range
        // replaces that period's digest instead of storing another copy.
        var item = new MemoryItem
        {
            Id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(
                $"{userId}|{periodKind}|{periodStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}"))).ToString(),
            UserId = userId,
            Content = digest.ToString(),
            Type = MemoryType.Episodic,
            Importance = MemoryImportance.Medium,
            Tags = new[] { SourceMetadata, periodKind },
            CreatedAt = DateTime.SpecifyKind(periodStart, DateTimeKind.Utc),
            // Counted from CreatedAt, the digest lives until its period ends.
            ExpirationTime = periodEnd - periodStart,
            Metadata = new Dictionary<string, object>
            {
                ["source"] = SourceMetadata,
                ["period_kind"] = periodKind,
                ["period_start"] = periodStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["period_end"] = periodEnd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["message_count"] = messages.Count
            }
        };

        // The delete makes the store act as a replace for the same deterministic id. If storing
        // then fails, the period has no digest until the next run.
        await _memoryManager.DeleteMemoryAsync(item.Id, cancellationToken).ConfigureAwait(false);
        await _memoryManager.StoreMemoryAsync(item, cancellationToken).ConfigureAwait(false);
        return 1;
    }

    private static string Truncate(string s, int max)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        // Strings longer than the limit are cut and given an ellipsis. With max 60, a
        // 100-character message becomes its first 60 characters plus "…", and null or empty input
        // becomes an empty string.
        return s.Length <= max ? s : s[..max] + "…";
    }
}
