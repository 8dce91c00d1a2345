/*
 * Decides where time separators go between chat messages and formats their labels.
 * ShouldShowSeparator compares neighbouring message times against a five-minute gap. FormatHint
 * converts both the message time and the reference now through ToLocal, then picks a relative
 * label by calendar day.
 */
using System.Globalization;
using Sydario.App.ViewModels;

namespace Sydario.App.Utils;

/// <summary>按快照时间判定是否插入分割行（中文短时间）。</summary>
public static class ChatTimeDisplay
{
    public static readonly TimeSpan SeparatorThreshold = TimeSpan.FromMinutes(5);

    public const string SeparatorElementTag = "chatTimeSeparator";

    /// <summary>
    /// 与上一条消息时间相差至少 <see cref="SeparatorThreshold"/> 时插入分割行（含次日）。
    /// </summary>
    public static bool ShouldShowSeparator(DateTime? previousMessageTime, DateTime messageTime)
    {
        // The first message always gets a separator.
        if (previousMessageTime == null)
            return true;

        var a = previousMessageTime.Value;
        var b = messageTime;
        // The swap makes the gap absolute, so 10:00 and 9:54 give six minutes, which shows a
        // separator.
        if (b < a)
            (a, b) = (b, a);

        return (b - a) >= SeparatorThreshold;
    }

    /// <summary>今天 HH:mm；昨天「昨天 HH:mm」；一周内显示星期；更早含月日，跨年含年月日。</summary>
    public static string FormatHint(DateTime messageTime, DateTime? now = null)
    {
        var local = ToLocal(messageTime);
        var today = ToLocal(now ?? DateTime.Now).Date;
        var msgDay = local.Date;
        var hm = local.ToString("HH:mm", CultureInfo.InvariantCulture);

        if (msgDay == today)
            return hm;
        if (msgDay == today.AddDays(-1))
            return "昨天 " + hm;

        // Today and yesterday are already handled, so 2 to 6 days back show a weekday. A future
        // date gives a negative value and falls through to the date forms.
        var daysAgo = (today - msgDay).TotalDays;
        if (daysAgo > 1 && daysAgo < 7)
            return GetChineseWeekday(local.DayOfWeek) + " " + hm;

        if (msgDay.Year == today.Year)
            return $"{local.Month}月{local.Day}日 {hm}";

        return $"{local.Year}年{local.Month}月{local.Day}日 {hm}";
    }

    /// <summary>
    /// An Unspecified kind is treated as UTC, so a naive value is shifted by the local offset.
    /// </summary>
    public static DateTime ToLocal(DateTime value) =>
        value.Kind switch
        {
            DateTimeKind.Utc => value.ToLocalTime(),
            DateTimeKind.Local => value,
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc).ToLocalTime()
        };

    private static string GetChineseWeekday(DayOfWeek day) => day switch
    {
        DayOfWeek.Monday => "周一",
        DayOfWeek.Tuesday => "周二",
        DayOfWeek.Wednesday => "周三",
        DayOfWeek.Thursday => "周四",
        DayOfWeek.Friday => "周五",
        DayOfWeek.Saturday => "周六",
        _ => "周日"
    };
}
