/*
 * Filters recall noise out of a list of conversation messages and renders the remainder as a text
 * digest in one of three layouts. IsMetaRecallQuery flags user questions about what was discussed,
 * IsRecallEcho flags text that repeats an earlier recall reply, and IsNoise combines the two.
 * BuildDigest drops noise, writes a header with the window, the caller's total estimate, the
 * excluded count and a truncation note, then hands the rest to AppendDetail, AppendSummary or
 * AppendOverview. The summary and overview layouts group messages into turns keyed by TurnId, or
 * by the message Id when TurnId is empty, and FormatTurnOverview turns each group into one line.
 */
using System.Text.RegularExpressions;
using System.Text;
using System.Globalization;
using Sydario.PostgreSQL.Models;

namespace Sydario.IntelligentRouting.Tools;

/// <summary>用户实质对话 vs 回忆类查询 / 助手回顾回声。</summary>
public static class ConversationRecallFormatter
{
    /// <summary>
    /// Matches recall questions in three ways: a relative-day word at the very start followed
    /// within 20 characters by a recall phrase, a few fixed phrases anywhere in the text, or the
    /// English "what did we talk/chat/discuss".
    /// </summary>
    private static readonly Regex MetaRecallPattern = new(
        @"^(这周|这周一|上周|上周[一二三四五六日天]|昨天|前天|今天).{0,20}(聊过什么|说过什么|做了哪些|对话内容|汇总|概要)|详细列出具体聊过的对话内容|汇总一下概要|what\s+did\s+we\s+(talk|chat|discuss)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Several alternatives are phrases BuildDigest itself writes, such as the "共约 N 条消息" header,
    /// "已排除 N 条回忆" and "详细对话：". A stored assistant reply that repeated an earlier digest is
    /// therefore treated as noise on the next recall.
    /// </summary>
    private static readonly Regex RecallEchoPattern = new(
        @"对话回顾|已排除\s*\d+\s*条回忆|详细对话：|locked_range|\[具体这周一的对话内容\]|共约\s*\d+\s*条消息|如果您需要查看更详细的信息，请提供具体的日期范围",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool IsMetaRecallQuery(string content)
    {
        if (string.IsNullOrWhiteSpace(content)) return false;
        // Trimming matters because the first alternative is anchored with ^, so leading whitespace
        // would stop a day-word question from matching.
        var t = content.Trim();
        return MetaRecallPattern.IsMatch(t) || t == "这周聊过什么" || t == "这周一的信息";
    }

    public static bool IsRecallEcho(string content)
    {
        if (string.IsNullOrWhiteSpace(content)) return false;
        // The match is unanchored and runs on untrimmed text, so one echo phrase anywhere flags
        // the whole message.
        return RecallEchoPattern.IsMatch(content);
    }

    public static bool IsNoise(string content) => IsMetaRecallQuery(content) || IsRecallEcho(content);

    /// <summary>兼容旧布尔参数：true=展示逐条正文。</summary>
    public static string BuildDigest(
        IReadOnlyList<MessageInfo> messages,
        int total,
        bool truncated,
        DateTime after,
        DateTime before,
        bool detail)
        => BuildDigest(
            messages,
            total,
            truncated,
            after,
            before,
            detail ? ConversationRecallPresentMode.Detail : ConversationRecallPresentMode.Overview);

    public static string BuildDigest(
        IReadOnlyList<MessageInfo> messages,
        int total,
        bool truncated,
        DateTime after,
        DateTime before,
        ConversationRecallPresentMode mode)
    {
        // Noise is removed before any layout runs, and the excluded count is the difference. For
        // example, 10 messages with 3 noise messages give 7 in source and "已排除 3 条".
        var source = messages.Where(m => !IsNoise(m.Content)).ToList();
        var filteredOnly = source.Count < messages.Count;
        var excluded = messages.Count - source.Count;

        var sb = new StringBuilder();
        // The header uses the caller's total rather than messages.Count, so it can report more
        // messages than are listed when retrieval was capped. The window is printed half-open as
        // [after, before).
        sb.Append($"时间段 [{after:yyyy-MM-dd}, {before:yyyy-MM-dd}) 共约 {total} 条消息");
        if (filteredOnly)
            sb.Append($"，已排除 {excluded} 条回忆提问/回顾回声");
        if (truncated)
            sb.Append("（检索已截断）");
        sb.Append('。');

        // When nothing survives filtering, a truly empty window gets a different message from a
        // window that held only noise.
        if (source.Count == 0)
        {
            sb.AppendLine();
            sb.Append(messages.Count == 0
                ? "该时间段没有找到对话记录。"
                : "本时间窗内没有可展示的实质主题对话（多为回忆类提问或其回顾回复）。" +
                  "若刚导入测试包，请确认消息时间戳落在本周。");
            return sb.ToString().TrimEnd();
        }

        // Overview and any other unlisted mode value fall through to AppendOverview.
        switch (mode)
        {
            case ConversationRecallPresentMode.Detail:
                AppendDetail(sb, source);
                break;
            case ConversationRecallPresentMode.Summary:
                AppendSummary(sb, source);
                break;
            default:
                AppendOverview(sb, source);
                break;
        }

        return sb.ToString().TrimEnd();
    }

    private static void AppendSummary(StringBuilder sb, List<MessageInfo> source)
    {
        sb.AppendLine();
        sb.AppendLine("本周对话概要：");
        // Takes up to 12 distinct trimmed user texts, compared ordinally, in the order they first
        // appear. Non-user messages are ignored here.
        var userQuestions = source
            .Where(m => m.Role == MessageRole.User)
            .Select(m => m.Content?.Trim() ?? string.Empty)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.Ordinal)
            .Take(12)
            .ToList();

        if (userQuestions.Count > 0)
        {
            foreach (var q in userQuestions)
                sb.Append("- ").AppendLine(Truncate(q, 80));
            // Days are counted by local date across all substantive messages, not only the user
            // ones listed above.
            var days = source.Select(m => LocalDate(m.CreatedAt)).Distinct().Count();
            sb.Append($"（覆盖约 {days} 天、{source.Count} 条实质消息）");
            return;
        }

        // This path runs only when no non-blank user text survives. It lists up to 10 turns,
        // ordered by each turn's earliest message.
        var topicLines = source
            .GroupBy(m => m.TurnId == Guid.Empty ? m.Id : m.TurnId)
            .OrderBy(g => g.Min(x => x.CreatedAt))
            .Select(FormatTurnOverview)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Take(10)
            .ToList();

        foreach (var line in topicLines)
            sb.Append("- ").AppendLine(line);
    }

    private static void AppendDetail(StringBuilder sb, List<MessageInfo> source)
    {
        sb.AppendLine();
        sb.AppendLine("详细对话：");
        // Ordering by Id after CreatedAt keeps messages with equal timestamps in a stable order.
        // Any role other than User or Assistant is labelled as a tool, and content is capped at
        // 500 characters.
        foreach (var m in source.OrderBy(x => x.CreatedAt).ThenBy(x => x.Id))
        {
            var role = m.Role == MessageRole.User ? "用户" : m.Role == MessageRole.Assistant ? "助手" : "工具";
            var time = LocalTime(m.CreatedAt);
            sb.Append('[').Append(time.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append("] ")
                .Append(role).Append('：').AppendLine(Truncate(m.Content?.Trim() ?? string.Empty, 500));
        }
    }

    private static void AppendOverview(StringBuilder sb, List<MessageInfo> source)
    {
        // Writes one line per local date in ascending order, with turns joined by "；". Take(8)
        // runs before formatting, so a turn that formats to empty still uses one of the 8 slots.
        foreach (var byDay in source.GroupBy(m => LocalDate(m.CreatedAt)).OrderBy(g => g.Key))
        {
            sb.AppendLine();
            sb.Append(byDay.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append('：');
            var topics = byDay
                .GroupBy(m => m.TurnId == Guid.Empty ? m.Id : m.TurnId)
                .OrderBy(g => g.Min(x => x.CreatedAt))
                .Take(8)
                .Select(FormatTurnOverview)
                .Where(s => !string.IsNullOrWhiteSpace(s));
            sb.Append(string.Join("；", topics));
        }
    }

    private static string FormatTurnOverview(IGrouping<Guid, MessageInfo> turn)
    {
        // Only the first user message and the first assistant message of a turn are used; later
        // ones in the same turn are ignored.
        var user = turn.FirstOrDefault(m => m.Role == MessageRole.User)?.Content?.Trim();
        var assist = turn.FirstOrDefault(m => m.Role == MessageRole.Assistant)?.Content?.Trim();
        if (string.IsNullOrWhiteSpace(user) && string.IsNullOrWhiteSpace(assist))
            return string.Empty;
        if (string.IsNullOrWhiteSpace(assist))
            return Truncate(user!, 60);
        if (string.IsNullOrWhiteSpace(user))
            return "助手：" + Truncate(assist, 60);
        // When both sides exist, each gets 40 characters. For example, a 100-character question
        // and a 100-character answer each become 40 characters plus "…".
        return Truncate(user, 40) + " → " + Truncate(assist, 40);
    }

    /// <summary>
    /// Only values whose Kind is Utc are converted; Local and Unspecified values pass through
    /// unchanged.
    /// </summary>
    private static DateTime LocalTime(DateTime dt) =>
        dt.Kind == DateTimeKind.Utc ? dt.ToLocalTime() : dt;

    private static DateTime LocalDate(DateTime dt) => LocalTime(dt).Date;

    /// <summary>
    /// A cut result is max characters plus the ellipsis, so for example ("abcdef", 3) gives "abc…".
    /// </summary>
    private static string Truncate(string s, int max) =>
        string.IsNullOrEmpty(s) ? string.Empty : s.Length <= max ? s : s[..max] + "…";
}
