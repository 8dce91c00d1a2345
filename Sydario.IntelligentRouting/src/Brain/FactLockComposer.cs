/*
 * Turns successful tool results into locked facts, lists them in a prompt block, and rewrites
 * router answers and final model text so dates and weekdays match the date_resolve locks.
 * ExtractLocks parses each result into a LockedFact, and BuildPromptLockSection renders all of
 * them. ApplyToDecision and ApplyToFinalContent keep only the date locks and hand them to
 * AlignWithDateLocks. That method strips echoed marker text and then takes one of three paths:
 * range mode, a fully rebuilt answer, or a chain of in-place weekday and date corrections. The
 * only shared state is the static compiled regexes, so calls need no particular order.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Sydario.IntelligentRouting.Brain
{
    /// <summary>
    /// Fact lock: carry trusted tool outputs (date_resolve, system_datetime, memory_retrieval, …) through
    /// RouterDecision and final reply so the model cannot override clock facts or drop recalled slots.
    /// </summary>
    public static class FactLockComposer
    {
        /// <summary>
        /// Matches yyyy-MM-dd only for years 2000–2099, bounded by word breaks; month and day are
        /// not range-checked here, so callers re-parse each match with TryParseExact and drop
        /// impossible dates such as 2025-13-40.
        /// </summary>
        private static readonly Regex IsoDatePattern = new(
            @"\b(20\d{2})-(\d{2})-(\d{2})\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Chinese year-month-day form allowing spaces between parts and one- or two-digit month
        /// and day, e.g. "2025 年 3 月 7 日"; it has no word-boundary anchors.
        /// </summary>
        private static readonly Regex ZhDatePattern = new(
            @"(20\d{2})\s*年\s*(\d{1,2})\s*月\s*(\d{1,2})\s*日",
            RegexOptions.Compiled);

        /// <summary>
        /// English "Month d, yyyy" form with an optional comma, case-insensitive; matches are later
        /// parsed with DateTime.TryParse under the invariant culture.
        /// </summary>
        private static readonly Regex EnMonthDatePattern = new(
            @"\b(January|February|March|April|May|June|July|August|September|October|November|December)\s+(\d{1,2}),?\s+(20\d{2})\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches a locked_range, locked_iso, locked_range_start, locked_range_end or
        /// locked_weekday annotation, optionally wrapped in ASCII or full-width parentheses,
        /// running up to a closing parenthesis or a newline; leading whitespace is consumed with
        /// it.
        /// </summary>
        private static readonly Regex InternalLockMarkerPattern = new(
            @"\s*[（(]?locked_(?:range|iso|range_start|range_end|weekday)=[^）)\n]*[）)]?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Any Chinese weekday claim: a 星期, 礼拜 or 周 prefix followed by one day character, where
        /// both 日 and 天 are accepted for Sunday.
        /// </summary>
        private static readonly Regex ZhWeekdayClaimPattern = new(
            @"(?:星期|礼拜|周)[一二三四五六日天]",
            RegexOptions.Compiled);

        /// <summary>
        /// Detects a weekday question in the user's text, either in Chinese or as English "what
        /// day" with an optional "of the week".
        /// </summary>
        private static readonly Regex AsksWeekdayPattern = new(
            @"礼拜几|星期几|周几|what\s+day(?:\s+of\s+the\s+week)?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Removes a parenthesised "区间 [...]" note, which has the same shape as the range suffix
        /// that ExtractLocks builds into Display.
        /// </summary>
        private static readonly Regex RangeAppendPattern = new(
            @"\s*[（(]\s*区间\s*\[[^\]]+\][）)]?",
            RegexOptions.Compiled);

        /// <summary>
        /// Group 1 is the relative-day word and group 2 is the claimed weekday; an optional 是 or 为
        /// and whitespace may sit between them.
        /// </summary>
        private static readonly Regex ZhRelativeDayWeekdayPattern = new(
            @"(明天|昨天|后天|前天|今日|今天)(?:是|为)?\s*((?:星期|礼拜|周)[一二三四五六日天])",
            RegexOptions.Compiled);

        /// <summary>
        /// Only tomorrow and yesterday followed by a literal "is" and a weekday name are handled in
        /// English.
        /// </summary>
        private static readonly Regex EnRelativeDayWeekdayPattern = new(
            @"\b(tomorrow|yesterday)\s+is\s+(Monday|Tuesday|Wednesday|Thursday|Friday|Saturday|Sunday)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// One extracted fact. date_resolve locks fill the date, range, weekday, display and offset
        /// fields; every other tool sets only Tool and Display.
        /// </summary>
        private sealed class LockedFact
        {
            public string Tool { get; set; } = string.Empty;
            /// <summary>
            /// For date_resolve this is the Chinese display text plus the range suffix when a range
            /// exists; for other tools it is the tool's readable text.
            /// </summary>
            public string Display { get; set; } = string.Empty;
            public string? IsoDate { get; set; }
            public string? RangeStart { get; set; }
            public string? RangeEnd { get; set; }
            public string? WeekdayZh { get; set; }
            public string? WeekdayEn { get; set; }
            public string? DisplayZh { get; set; }
            public string? DisplayEn { get; set; }
            /// <summary>
            /// Offset and Unit come straight from the tool data; ResolveLockForRelativeDay matches
            /// Offset against relative-day words only when Unit is empty or "day".
            /// </summary>
            public int? Offset { get; set; }
            public string? Unit { get; set; }
        }

        /// <summary>Append user message block so the model copies locked facts verbatim.</summary>
        public static string? BuildPromptLockSection(ThinkingContext context, string locale)
        {
            // Every fact kind is included here, not only dates; returning null lets the caller
            // skip the whole section when nothing was locked.
            var facts = ExtractLocks(context.ToolResults).ToList();
            if (facts.Count == 0)
                return null;

            var sb = new StringBuilder();
            // Only the exact locale string "zh" gets the Chinese header; every other value falls
            // back to English.
            if (locale == "zh")
            {
                sb.AppendLine("## 事实锁定（不可改写）");
                sb.AppendLine("以下字段来自工具，必须原样用于回复；禁止另算日期、星期或编造时间。多条日期锁分别对应各自锚点，勿混用。");
            }
            else
            {
                sb.AppendLine("## Fact Lock (immutable)");
                sb.AppendLine("These fields come from tools. Use them verbatim. Do NOT invent another date/weekday/time. Multiple date locks map to distinct anchors — do not mix them.");
            }

            foreach (var f in facts)
            {
                // Each fact becomes one bullet. The indented locked_* lines are the markers that
                // StripInternalLockMarkers later removes if the model echoes them back.
                sb.AppendLine($"- {f.Tool}: {f.Display}");
                if (!string.IsNullOrEmpty(f.IsoDate))
                    sb.AppendLine($"  locked_iso={f.IsoDate}");
                if (!string.IsNullOrEmpty(f.WeekdayZh))
                    sb.AppendLine($"  locked_weekday={f.WeekdayZh}");
                if (f.Offset.HasValue)
                {
                    // Unit is printed only alongside an offset, never on its own.
                    sb.AppendLine($"  locked_offset={f.Offset.Value}");
                    if (!string.IsNullOrEmpty(f.Unit))
                        sb.AppendLine($"  locked_unit={f.Unit}");
                }

                // Range bounds are printed only as a pair, matching how ExtractLocks sets them.
                if (!string.IsNullOrEmpty(f.RangeStart) && !string.IsNullOrEmpty(f.RangeEnd))
                {
                    sb.AppendLine($"  locked_range_start={f.RangeStart}");
                    sb.AppendLine($"  locked_range_end={f.RangeEnd}");
                }
            }

            return sb.ToString();
        }

        /// <summary>Apply locks to direct_answer before router returns.</summary>
        public static RouterDecision ApplyToDecision(RouterDecision decision, ThinkingContext context, string locale)
        {
            // A null decision is passed back unchanged.
            if (decision == null)
                return decision;

            // Only date_resolve locks drive rewriting; without any, the decision goes to
            // ApplyClockSoftHint, which returns it unchanged.
            var dateLocks = ExtractDateLocks(context.ToolResults).ToList();
            if (dateLocks.Count == 0)
                return ApplyClockSoftHint(decision, context, locale);

            var userInput = context.UserInput?.Content ?? string.Empty;
            // Only direct_answer and call_model actions, compared case-insensitively, are patched;
            // any other action is returned untouched.
            if (!string.Equals(decision.NextAction, "direct_answer", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(decision.NextAction, "call_model", StringComparison.OrdinalIgnoreCase))
                return decision;

            if (!string.IsNullOrWhiteSpace(decision.DirectAnswer))
            {
                var original = decision.DirectAnswer!;
                var patched = AlignWithDateLocks(original, dateLocks, userInput, locale);
                decision.DirectAnswer = patched;
                // Confidence is raised only when the user asked for a weekday and the text
                // actually changed. A missing value counts as 0.9 and the result is at least 0.98,
                // so 0.95 becomes 0.98 while 0.99 stays.
                if (AsksWeekday(userInput) && !string.Equals(original, patched, StringComparison.Ordinal))
                    decision.Confidence = Math.Max(decision.Confidence ?? 0.9, 0.98);
            }

            return decision;
        }

        /// <summary>Apply locks to final model text.</summary>
        public static string ApplyToFinalContent(string? content, ThinkingContext context, string locale)
        {
            // Null or blank content is returned as-is; the null-forgiving operator lets null flow
            // back to the caller.
            if (string.IsNullOrWhiteSpace(content))
                return content!;

            var dateLocks = ExtractDateLocks(context.ToolResults).ToList();
            // Even without date locks, echoed marker text is still stripped from the reply.
            if (dateLocks.Count == 0)
                return StripInternalLockMarkers(content);

            var userInput = context.UserInput?.Content ?? string.Empty;
            return AlignWithDateLocks(content, dateLocks, userInput, locale);
        }

        private static RouterDecision ApplyClockSoftHint(RouterDecision decision, ThinkingContext context, string locale)
        {
            return decision;
        }

        private static string AlignWithDateLocks(string text, IReadOnlyList<LockedFact> dateLocks, string userInput, string locale)
        {
            // Markers and range notes are removed first so the date scans below do not count the
            // locked dates inside them as mentions.
            text = StripInternalLockMarkers(text);
            text = RangeAppendPattern.Replace(text, string.Empty).Trim();

            // Only locks whose IsoDate parses exactly as yyyy-MM-dd are used; ExtractLocks
            // requires a non-blank resolved_date but does not check its format.
            var parsed = dateLocks
                .Where(f => !string.IsNullOrEmpty(f.IsoDate)
                    && DateTime.TryParseExact(f.IsoDate!, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                .ToList();
            if (parsed.Count == 0)
                return text;

            // Range mode needs exactly one usable lock with both bounds parsing and no weekday
            // question; it returns early and skips every weekday correction below.
            if (parsed.Count == 1 && !string.IsNullOrEmpty(parsed[0].RangeStart) && !string.IsNullOrEmpty(parsed[0].RangeEnd)
                && !AsksWeekday(userInput)
                && DateTime.TryParseExact(parsed[0].RangeStart!, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var rangeStart)
                && DateTime.TryParseExact(parsed[0].RangeEnd!, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var rangeEnd))
            {
                return AlignDatesInRangeMode(text, rangeStart.Date, rangeEnd.Date, parsed[0], locale);
            }

            // For a pure relative-date weekday question whose text contradicts the lock, the whole
            // reply is replaced by a sentence built only from the lock.
            if (AsksWeekday(userInput) && SystemClock.RelativeDateIntent.IsPureRelativeDateCalculation(userInput))
            {
                var pick = PickPrimaryLockForUserQuestion(parsed, userInput);
                if (pick != null && CalendarNarrativeContradictsLock(text, pick, parsed, userInput))
                {
                    Capability.GateGrowthRecorder.TryRecord(
                        "RelativeCalendar",
                        "fact_align",
                        "weekday_compose_from_lock",
                        "date_resolve");
                    return BuildCleanRelativeWeekdayAnswer(pick, userInput, locale);
                }
            }

            // Otherwise the reply is corrected in place: first weekdays next to dates that match a
            // lock, then weekday claims attached to relative-day words.
            text = AlignWeekdaysNearMatchingDates(text, parsed, locale);
            text = AlignRelativeDayWeekdayClaims(text, parsed, userInput, locale);

            // 方案 B：多 date_resolve 锚点时只校正与锁一致的近邻段落，禁止强制改成一条日期。
            if (parsed.Count == 1 && string.IsNullOrEmpty(parsed[0].RangeStart)
                && !AsksWeekday(userInput))
            {
                // Range locks are excluded because RangeStart must be empty, and weekday questions
                // are left to EnsureWeekdayConclusion instead.
                text = AlignMismatchedDatesToSingleLock(text, parsed[0], locale);
            }

            // Runs last, so its check sees the weekdays already corrected by the steps above.
            if (AsksWeekday(userInput))
                text = EnsureWeekdayConclusion(text, parsed, userInput, locale);

            // Reached on every path except the early returns for no usable lock, range mode and
            // the rebuilt answer; the tag tells multi-lock from single-lock alignment.
            Capability.GateGrowthRecorder.TryRecord(
                "RelativeCalendar",
                "fact_align",
                parsed.Count > 1 ? "multi_lock_pairwise" : "single_lock_align",
                "date_resolve");

            return text;
        }

        /// <summary>Fix weekday claims in the sentence around a date that matches a lock.</summary>
        private static string AlignWeekdaysNearMatchingDates(string text, IReadOnlyList<LockedFact> dayLocks, string locale)
        {
            // Blank text or no locks returns unchanged. Otherwise only dates that equal a lock's
            // IsoDate are used, and the weekday claims in the sentence around each are rewritten
            // to that lock's weekday.
            if (string.IsNullOrEmpty(text) || dayLocks.Count == 0)
                return text;

            // Locks sharing an IsoDate collapse to the first one.
            var byIso = dayLocks
                .Where(l => !string.IsNullOrEmpty(l.IsoDate))
                .GroupBy(l => l.IsoDate!, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

            var mentions = CollectDateMentions(text);
            // Mentions are walked from last to first because a fixed snippet can change length
            // (for example Monday to Wednesday), which would shift the indexes of later mentions
            // but not of earlier ones.
            for (var i = mentions.Count - 1; i >= 0; i--)
            {
                var (index, length, iso) = mentions[i];
                if (!byIso.TryGetValue(iso, out var lk))
                    continue;
                if (!DateTime.TryParseExact(lk.IsoDate!, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var locked))
                    continue;

                // The window runs from 8 characters before the date to 28 after its end and is
                // then cut at the nearest newline or sentence mark. Example: a 10-character date
                // at index 20 gives [12, 58), and a 。 at 40 ends it at 41.
                var lineStart = Math.Max(0, index - 8);
                var lineEnd = Math.Min(text.Length, index + length + 28);
                for (var c = index + length; c < lineEnd; c++)
                {
                    if (text[c] is '\n' or '。' or '！' or '？' or '!' or '?')
                    {
                        lineEnd = c + 1;
                        break;
                    }
                }

                for (var c = index - 1; c >= lineStart; c--)
                {
                    if (text[c] is '\n' or '。' or '！' or '？' or '!' or '?')
                    {
                        lineStart = c + 1;
                        break;
                    }
                }

                var snippet = text.Substring(lineStart, lineEnd - lineStart);
                // Snippets with no weekday claim are skipped; English weekday names count only
                // when the locale is not "zh".
                if (!ZhWeekdayClaimPattern.IsMatch(snippet) && (locale == "zh"
                    || !Regex.IsMatch(snippet, @"\b(Monday|Tuesday|Wednesday|Thursday|Friday|Saturday|Sunday)\b", RegexOptions.IgnoreCase)))
                    continue;

                // CorrectWeekdayClaims rewrites every weekday in the snippet, so all claims near
                // the date take the lock's weekday.
                var fixedSnippet = CorrectWeekdayClaims(snippet, locked, locale);
                if (!string.Equals(snippet, fixedSnippet, StringComparison.Ordinal))
                    text = text.Substring(0, lineStart) + fixedSnippet + text.Substring(lineEnd);
            }

            return text;
        }

        /// <summary>
        /// Collects the date mentions in all three formats, normalised to yyyy-MM-dd and sorted by
        /// position. Impossible dates are dropped: TryParseExact rejects bad ISO text, and the
        /// DateTime constructor throws for cases like 2025年2月30日, which the empty catch swallows.
        /// </summary>
        private static List<(int Index, int Length, string Iso)> CollectDateMentions(string text)
        {
            var list = new List<(int Index, int Length, string Iso)>();
            foreach (Match m in IsoDatePattern.Matches(text))
            {
                if (DateTime.TryParseExact(m.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                    list.Add((m.Index, m.Length, d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
            }

            foreach (Match m in ZhDatePattern.Matches(text))
            {
                if (int.TryParse(m.Groups[1].Value, out var y) && int.TryParse(m.Groups[2].Value, out var mo) && int.TryParse(m.Groups[3].Value, out var day))
                {
                    try
                    {
                        var d = new DateTime(y, mo, day);
                        list.Add((m.Index, m.Length, d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
                    }
                    catch
                    {
                    }
                }
            }

            foreach (Match m in EnMonthDatePattern.Matches(text))
            {
                // English matches such as "March 7, 2025" are parsed with the invariant culture.
                if (DateTime.TryParse(m.Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                    list.Add((m.Index, m.Length, d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
            }

            return list.OrderBy(x => x.Index).ToList();
        }

        /// <summary>
        /// Fixes weekdays stated right after relative-day words, using the lock chosen for each
        /// word. Chinese claims are always checked; English "tomorrow/yesterday is X" only outside
        /// the zh locale.
        /// </summary>
        private static string AlignRelativeDayWeekdayClaims(string text, IReadOnlyList<LockedFact> dayLocks, string userInput, string locale)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            text = ZhRelativeDayWeekdayPattern.Replace(text, m =>
            {
                var dayWord = m.Groups[1].Value;
                // With no matching lock, or a lock date that does not parse, the original match is
                // kept.
                var lk = ResolveLockForRelativeDay(dayWord, dayLocks, userInput);
                if (lk == null || !DateTime.TryParseExact(lk.IsoDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                    return m.Value;

                var weekday = lk.WeekdayZh ?? GetWeekdayZh(d);
                var claimed = m.Groups[2].Value;
                // Keeps the model's prefix style: 礼拜 and 周 keep their prefix plus the correct day
                // character, while 星期 is replaced by the full weekday name. Example: with a
                // Saturday lock, "明天是周五" becomes "明天是周六".
                var claimedPrefix = claimed.StartsWith("礼拜", StringComparison.Ordinal)
                    ? "礼拜"
                    : (claimed.StartsWith("周", StringComparison.Ordinal) && !claimed.StartsWith("星期", StringComparison.Ordinal)
                        ? "周"
                        : "星期");
                var fixedWeekday = claimedPrefix + GetWeekdayChar(d);
                if (claimedPrefix == "星期")
                    fixedWeekday = weekday;
                return m.Value.Replace(claimed, fixedWeekday, StringComparison.Ordinal);
            });

            if (locale != "zh")
            {
                text = EnRelativeDayWeekdayPattern.Replace(text, m =>
                {
                    var dayWord = m.Groups[1].Value;
                    var lk = ResolveLockForRelativeDay(dayWord, dayLocks, userInput);
                    if (lk == null || !DateTime.TryParseExact(lk.IsoDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                        return m.Value;
                    var correct = lk.WeekdayEn ?? d.ToString("dddd", CultureInfo.InvariantCulture);
                    // The match is rebuilt with single spaces and a lowercase "is", but the day
                    // word keeps its original casing.
                    return m.Groups[1].Value + " is " + correct;
                });
            }

            return text;
        }

        private static LockedFact? ResolveLockForRelativeDay(
            string dayWord,
            IReadOnlyList<LockedFact> dayLocks,
            string userInput)
        {
            // Maps the word to a day offset; any other word gives no offset and falls straight to
            // the single-lock fallback.
            var wantOffset = dayWord switch
            {
                "明天" or "tomorrow" => 1,
                "昨天" or "yesterday" => -1,
                "后天" => 2,
                "前天" => -2,
                "今天" or "今日" or "today" => 0,
                _ => (int?)null
            };

            if (wantOffset.HasValue)
            {
                // Picks the first lock whose Offset equals the wanted one and whose Unit is empty
                // or "day". Example: with locks at offsets 1 and -1, 昨天 selects the -1 lock.
                var byOffset = dayLocks.FirstOrDefault(l =>
                    l.Offset.HasValue && l.Offset.Value == wantOffset.Value
                    && (string.IsNullOrEmpty(l.Unit) || string.Equals(l.Unit, "day", StringComparison.OrdinalIgnoreCase)));
                if (byOffset != null)
                    return byOffset;
            }

            // With no offset match, a lone lock is assumed to be the one meant; with several, null
            // is returned and the caller decides.
            if (dayLocks.Count == 1)
                return dayLocks[0];
            return null;
        }

        /// <summary>When exactly one date_resolve day lock exists, force other calendar dates to that anchor.</summary>
        private static string AlignMismatchedDatesToSingleLock(string text, LockedFact dateLock, string locale)
        {
            // Rewrites every date that differs from the lock to the lock's date, then appends the
            // locked date if it is still missing. An empty or unparsable IsoDate leaves the text
            // unchanged.
            var iso = dateLock.IsoDate!;
            if (string.IsNullOrEmpty(iso) || !DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var locked))
                return text;

            // Prefers the locale-specific display and falls back to Display, which for date locks
            // is the Chinese text plus any range suffix.
            var preferred = locale == "zh"
                ? (dateLock.DisplayZh ?? dateLock.Display)
                : (dateLock.DisplayEn ?? dateLock.Display);

            text = IsoDatePattern.Replace(text, m =>
                DateTime.TryParseExact(m.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var found)
                    && found.Date != locked.Date
                        ? iso
                        : m.Value);

            text = ZhDatePattern.Replace(text, m =>
            {
                if (!int.TryParse(m.Groups[1].Value, out var y) || !int.TryParse(m.Groups[2].Value, out var mo) || !int.TryParse(m.Groups[3].Value, out var day))
                    return m.Value;
                try
                {
                    var found = new DateTime(y, mo, day);
                    if (found.Date == locked.Date)
                        return m.Value;
                    // If the display contains 年, any trailing weekday and everything after it is
                    // cut, so "2025年3月7日 星期五" yields "2025年3月7日"; otherwise the date is formatted
                    // as yyyy年M月d日.
                    return preferred.Contains('年') ? Regex.Replace(preferred, @"\s*(?:星期|礼拜|周)[一二三四五六日天].*$", string.Empty).Trim() : $"{locked:yyyy年M月d日}";
                }
                catch
                {
                    return m.Value;
                }
            });

            // English dates that differ from the lock are replaced wholesale by the preferred
            // display text.
            text = EnMonthDatePattern.Replace(text, m =>
                DateTime.TryParse(m.Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var found)
                    && found.Date != locked.Date
                        ? preferred
                        : m.Value);

            // The note is appended only when the text has neither the ISO form nor either Chinese
            // form (unpadded or zero-padded) of the lock date.
            if (!text.Contains(iso, StringComparison.Ordinal))
            {
                if (!text.Contains($"{locked.Year}年{locked.Month}月{locked.Day}日", StringComparison.Ordinal)
                    && !text.Contains($"{locked.Year}年{locked.Month:00}月{locked.Day:00}日", StringComparison.Ordinal))
                {
                    text = locale == "zh"
                        ? text.TrimEnd() + $"（日期：{preferred}）"
                        : text.TrimEnd() + $" (date: {preferred})";
                }
            }

            return text;
        }

        private static string EnsureWeekdayConclusion(string text, IReadOnlyList<LockedFact> dayLocks, string userInput, string locale)
        {
            // If the reply already names the lock's weekday, it is returned as-is; otherwise a
            // lead sentence stating the weekday is put in front of it.
            var dayLock = PickPrimaryLockForUserQuestion(dayLocks, userInput);
            if (dayLock == null || !DateTime.TryParseExact(dayLock.IsoDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var locked))
                return text;

            var weekdayZh = dayLock.WeekdayZh ?? GetWeekdayZh(locked);
            var weekdayEn = dayLock.WeekdayEn ?? locked.ToString("dddd", CultureInfo.InvariantCulture);

            if (locale == "zh")
            {
                // The Chinese check accepts the weekday in any of its three prefix forms, so a
                // correct "周五" counts as present.
                if (text.Contains(weekdayZh, StringComparison.Ordinal)
                    || text.Contains("礼拜" + GetWeekdayChar(locked), StringComparison.Ordinal)
                    || text.Contains("周" + GetWeekdayChar(locked), StringComparison.Ordinal))
                    return text;

                var lead = BuildWeekdayLead(userInput, locked, dayLock, locale);
                if (string.IsNullOrWhiteSpace(text))
                    return lead;
                return lead + text.TrimStart();
            }

            // The English check is case-insensitive; the English lead ends with a space, so it
            // joins the trimmed text without extra spacing.
            if (text.Contains(weekdayEn, StringComparison.OrdinalIgnoreCase))
                return text;

            var leadEn = BuildWeekdayLead(userInput, locked, dayLock, locale);
            return !string.IsNullOrWhiteSpace(text) ? leadEn + text.TrimStart() : leadEn;
        }

        private static LockedFact? PickPrimaryLockForUserQuestion(IReadOnlyList<LockedFact> dayLocks, string userInput)
        {
            // A single lock is always primary. Otherwise the first relative word found in the user
            // text picks the lock, checked in the order tomorrow, yesterday, 后天, 前天; with no word
            // or no offset match, the first lock is used.
            if (dayLocks.Count == 0)
                return null;
            if (dayLocks.Count == 1)
                return dayLocks[0];

            if (userInput.Contains("明天", StringComparison.Ordinal)
                || userInput.Contains("tomorrow", StringComparison.OrdinalIgnoreCase))
                return ResolveLockForRelativeDay("明天", dayLocks, userInput) ?? dayLocks[0];
            if (userInput.Contains("昨天", StringComparison.Ordinal)
                || userInput.Contains("yesterday", StringComparison.OrdinalIgnoreCase))
                return ResolveLockForRelativeDay("昨天", dayLocks, userInput) ?? dayLocks[0];
            if (userInput.Contains("后天", StringComparison.Ordinal))
                return ResolveLockForRelativeDay("后天", dayLocks, userInput) ?? dayLocks[0];
            if (userInput.Contains("前天", StringComparison.Ordinal))
                return ResolveLockForRelativeDay("前天", dayLocks, userInput) ?? dayLocks[0];

            return dayLocks[0];
        }

        /// <summary>Model body disagrees with lock (multi-anchor narrative with contradictory "今天"/wrong dates).</summary>
        private static bool CalendarNarrativeContradictsLock(
            string text,
            LockedFact primary,
            IReadOnlyList<LockedFact> allLocks,
            string userInput)
        {
            // Returns true if any date in the reply is not one of the lock dates, or if a tomorrow
            // or yesterday question gets a reply that labels the primary lock's date as today.
            // Example: "明天星期几" answered with "今天是2025-03-07", where 2025-03-07 is the lock,
            // returns true.
            if (string.IsNullOrEmpty(primary.IsoDate))
                return false;

            var lockIsos = new HashSet<string>(
                allLocks.Where(l => !string.IsNullOrEmpty(l.IsoDate)).Select(l => l.IsoDate!),
                StringComparer.Ordinal);

            var mentions = CollectDateMentions(text);
            if (mentions.Any(m => !lockIsos.Contains(m.Iso)))
                return true;

            if (userInput.Contains("明天", StringComparison.Ordinal)
                || userInput.Contains("tomorrow", StringComparison.OrdinalIgnoreCase))
            {
                if (RelativeDayClaimsIso(text, "今天", primary.IsoDate))
                    return true;
            }

            if (userInput.Contains("昨天", StringComparison.Ordinal)
                || userInput.Contains("yesterday", StringComparison.OrdinalIgnoreCase))
            {
                if (RelativeDayClaimsIso(text, "今天", primary.IsoDate))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Looks only at mentions equal to iso and searches the 12 characters before each for the
        /// day word; 今日 is accepted as well only when the word is 今天.
        /// </summary>
        private static bool RelativeDayClaimsIso(string text, string dayWord, string iso)
        {
            foreach (var m in CollectDateMentions(text))
            {
                if (!string.Equals(m.Iso, iso, StringComparison.Ordinal))
                    continue;
                var start = Math.Max(0, m.Index - 12);
                var prefix = text.Substring(start, m.Index - start);
                if (prefix.Contains(dayWord, StringComparison.Ordinal)
                    || (dayWord == "今天" && prefix.Contains("今日", StringComparison.Ordinal)))
                    return true;
            }

            return false;
        }

        private static string BuildCleanRelativeWeekdayAnswer(LockedFact primary, string userInput, string locale)
        {
            // If the lock date does not parse, the reply falls back to a lead sentence built from
            // today's local date.
            if (!DateTime.TryParseExact(primary.IsoDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var locked))
                return BuildWeekdayLead(userInput, DateTime.Today, primary, locale);

            var weekdayZh = primary.WeekdayZh ?? GetWeekdayZh(locked);
            var weekdayEn = primary.WeekdayEn ?? locked.ToString("dddd", CultureInfo.InvariantCulture);
            var dateZh = $"{locked:yyyy年M月d日}";

            // Chinese replies name the relative word, the date and the weekday, e.g.
            // "明天是2025年3月7日，星期五。"; English handles only tomorrow and yesterday and otherwise gives
            // weekday and date.
            if (locale == "zh")
            {
                if (userInput.Contains("明天", StringComparison.Ordinal))
                    return $"明天是{dateZh}，{weekdayZh}。";
                if (userInput.Contains("昨天", StringComparison.Ordinal))
                    return $"昨天是{dateZh}，{weekdayZh}。";
                if (userInput.Contains("后天", StringComparison.Ordinal))
                    return $"后天是{dateZh}，{weekdayZh}。";
                if (userInput.Contains("前天", StringComparison.Ordinal))
                    return $"前天是{dateZh}，{weekdayZh}。";
                return $"{dateZh} {weekdayZh}。";
            }

            if (userInput.Contains("tomorrow", StringComparison.OrdinalIgnoreCase))
                return $"Tomorrow is {weekdayEn}, {locked:MMMM d, yyyy}.";
            if (userInput.Contains("yesterday", StringComparison.OrdinalIgnoreCase))
                return $"Yesterday was {weekdayEn}, {locked:MMMM d, yyyy}.";
            return $"{weekdayEn}, {locked:MMMM d, yyyy}.";
        }

        /// <summary>Single-day mode: append the locked date when neither range bound is mentioned.</summary>
        private static string AlignDatesInRangeMode(string text, DateTime rangeStart, DateTime rangeEnd, LockedFact dateLock, string locale)
        {
            // Appends the preferred display in parentheses only when the reply mentions neither
            // range bound, in ISO or unpadded Chinese form, and the display is not blank;
            // otherwise the text is left as it is.
            var preferred = locale == "zh"
                ? (dateLock.DisplayZh ?? dateLock.Display)
                : (dateLock.DisplayEn ?? dateLock.Display);

            var hasCorrectStart = text.Contains(rangeStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), StringComparison.Ordinal)
                || text.Contains($"{rangeStart:yyyy年M月d日}", StringComparison.Ordinal);
            var hasBadEnd = text.Contains(rangeEnd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), StringComparison.Ordinal)
                || text.Contains($"{rangeEnd:yyyy年M月d日}", StringComparison.Ordinal);

            if (!hasCorrectStart && !hasBadEnd && !string.IsNullOrWhiteSpace(preferred))
            {
                return locale == "zh"
                    ? text.TrimEnd() + $"（{preferred}）"
                    : text.TrimEnd() + $" ({preferred})";
            }

            return text;
        }

        private static string BuildWeekdayLead(string userInput, DateTime locked, LockedFact dateLock, string locale)
        {
            // Chinese leads check relative words in a fixed order; with none, DisplayZh is used
            // as-is, without added punctuation. English leads always end with ". " so they can be
            // prepended directly.
            var weekdayZh = dateLock.WeekdayZh ?? GetWeekdayZh(locked);
            var weekdayEn = dateLock.WeekdayEn ?? locked.ToString("dddd", CultureInfo.InvariantCulture);

            if (locale == "zh")
            {
                if (userInput.Contains("明天", StringComparison.Ordinal))
                    return $"明天是{weekdayZh}。";
                if (userInput.Contains("昨天", StringComparison.Ordinal))
                    return $"昨天是{weekdayZh}。";
                if (userInput.Contains("后天", StringComparison.Ordinal))
                    return $"后天是{weekdayZh}。";
                if (userInput.Contains("前天", StringComparison.Ordinal))
                    return $"前天是{weekdayZh}。";
                return dateLock.DisplayZh ?? $"{locked:yyyy年M月d日} {weekdayZh}。";
            }

            if (userInput.Contains("tomorrow", StringComparison.OrdinalIgnoreCase))
                return $"Tomorrow is {weekdayEn}. ";
            if (userInput.Contains("yesterday", StringComparison.OrdinalIgnoreCase))
                return $"Yesterday was {weekdayEn}. ";
            return $"{dateLock.DisplayEn ?? $"{weekdayEn}, {locked:MMMM d, yyyy}"}. ";
        }

        public static string AlignWeekdayClaimsToLocalDate(string text, DateTime localDate, string locale = "zh")
        {
            // Null becomes an empty string and whitespace-only text is returned as-is. The default
            // locale "zh" leaves English weekday names untouched.
            if (string.IsNullOrWhiteSpace(text))
                return text ?? string.Empty;
            return CorrectWeekdayClaims(text, localDate.Date, locale);
        }

        private static string CorrectWeekdayClaims(string text, DateTime locked, string locale)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // Every weekday claim is rewritten to the given date's weekday, whatever it said
            // before.
            var correctZh = GetWeekdayZh(locked);
            var correctChar = GetWeekdayChar(locked);
            var correctEn = locked.ToString("dddd", CultureInfo.InvariantCulture);

            var patched = ZhWeekdayClaimPattern.Replace(text, m =>
            {
                var claimed = m.Value;
                if (claimed.StartsWith("礼拜", StringComparison.Ordinal))
                    return "礼拜" + correctChar;
                if (claimed.StartsWith("周", StringComparison.Ordinal) && !claimed.StartsWith("星期", StringComparison.Ordinal))
                    return "周" + correctChar;
                // 星期 claims, including a "周" that starts with 星期, get the full zh-CN weekday name.
                return correctZh;
            });

            if (locale != "zh")
            {
                // English names are replaced only outside the zh locale, always in the invariant
                // culture's capitalised form.
                patched = Regex.Replace(
                    patched,
                    @"\b(Monday|Tuesday|Wednesday|Thursday|Friday|Saturday|Sunday)\b",
                    correctEn,
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }

            return patched;
        }

        private static bool AsksWeekday(string userInput)
        {
            return AsksWeekdayPattern.IsMatch(userInput ?? string.Empty);
        }

        private static string GetWeekdayZh(DateTime date)
        {
            // Builds a zh-CN culture on each call and returns its full weekday name, which carries
            // the 星期 prefix.
            return date.ToString("dddd", new CultureInfo("zh-CN"));
        }

        private static string GetWeekdayChar(DateTime date)
        {
            // Every day other than Monday to Saturday falls to the default, so Sunday maps to 日.
            return date.DayOfWeek switch
            {
                DayOfWeek.Monday => "一",
                DayOfWeek.Tuesday => "二",
                DayOfWeek.Wednesday => "三",
                DayOfWeek.Thursday => "四",
                DayOfWeek.Friday => "五",
                DayOfWeek.Saturday => "六",
                _ => "日"
            };
        }

        private static string StripInternalLockMarkers(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            // Trim also removes leading and trailing whitespace from the whole text, not just
            // around the markers.
            return InternalLockMarkerPattern.Replace(text, string.Empty).Trim();
        }

        private static IEnumerable<LockedFact> ExtractDateLocks(IEnumerable<ToolExecutionResult> results)
        {
            // Filters by the Tool value that ExtractLocks sets, so only date_resolve facts pass.
            return ExtractLocks(results).Where(f => f.Tool.Equals("date_resolve", StringComparison.OrdinalIgnoreCase));
        }

        private static IEnumerable<LockedFact> ExtractLocks(IEnumerable<ToolExecutionResult> results)
        {
            // Lazy iterator that yields facts in the order of the results. Failed results and
            // unrecognised tool names produce nothing.
            if (results == null)
                yield break;

            foreach (var r in results.Where(x => x.Success))
            {
                if (string.Equals(r.ToolName, "date_resolve", StringComparison.OrdinalIgnoreCase))
                {
                    // A date_resolve result without a non-blank resolved_date is skipped; AsMap
                    // makes key lookups case-insensitive.
                    var data = AsMap(r.Data);
                    if (data == null || !data.TryGetValue("resolved_date", out var iso) || string.IsNullOrWhiteSpace(iso))
                        continue;
                    data.TryGetValue("formatted_zh", out var zh);
                    data.TryGetValue("formatted_en", out var en);
                    data.TryGetValue("range_start_date", out var rs);
                    data.TryGetValue("range_end_date", out var re);
                    // The *_date keys are preferred, with range_start and range_end as fallbacks;
                    // a range counts only when both bounds are present after normalisation.
                    if (string.IsNullOrWhiteSpace(rs))
                        data.TryGetValue("range_start", out rs);
                    if (string.IsNullOrWhiteSpace(re))
                        data.TryGetValue("range_end", out re);
                    rs = NormalizeDateKey(rs);
                    re = NormalizeDateKey(re);
                    var hasRange = !string.IsNullOrWhiteSpace(rs) && !string.IsNullOrWhiteSpace(re);

                    var isoTrim = iso.Trim();
                    string? weekdayZh = null;
                    string? weekdayEn = null;
                    // Weekdays are derived only when the trimmed date parses exactly; otherwise
                    // both stay null and later steps compute them from the parsed date.
                    if (DateTime.TryParseExact(isoTrim, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                    {
                        weekdayZh = GetWeekdayZh(d);
                        weekdayEn = d.ToString("dddd", CultureInfo.InvariantCulture);
                    }

                    int? lockOffset = null;
                    // A non-integer offset is ignored, leaving Offset null.
                    if (data.TryGetValue("offset", out var offText) && int.TryParse(offText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var off))
                        lockOffset = off;

                    data.TryGetValue("unit", out var lockUnit);

                    // Missing formatted texts fall back to the ISO date itself.
                    var zhText = string.IsNullOrWhiteSpace(zh) ? isoTrim : zh.Trim();
                    var enText = string.IsNullOrWhiteSpace(en) ? isoTrim : en.Trim();
                    // Example Display: "2025年3月7日；区间 [2025-03-07, 2025-03-08)".
                    var rangeSuffix = hasRange ? $"；区间 [{rs}, {re})" : string.Empty;
                    var display = zhText + rangeSuffix;

                    yield return new LockedFact
                    {
                        Tool = "date_resolve",
                        IsoDate = isoTrim,
                        RangeStart = hasRange ? rs : null,
                        RangeEnd = hasRange ? re : null,
                        WeekdayZh = weekdayZh,
                        WeekdayEn = weekdayEn,
                        DisplayZh = zhText,
                        DisplayEn = enText,
                        Display = display,
                        Offset = lockOffset,
                        Unit = string.IsNullOrWhiteSpace(lockUnit) ? null : lockUnit.Trim()
                    };
                }
                else if (string.Equals(r.ToolName, "system_datetime", StringComparison.OrdinalIgnoreCase))
                {
                    // Summary is preferred over Content. Text starting with "System.Collections."
                    // is the default ToString of a collection, not a readable value, so it is
                    // skipped.
                    var text = string.IsNullOrWhiteSpace(r.Summary) ? r.Content ?? string.Empty : r.Summary;
                    if (!string.IsNullOrWhiteSpace(text) && !text.StartsWith("System.Collections.", StringComparison.Ordinal))
                    {
                        yield return new LockedFact
                        {
                            Tool = "system_datetime",
                            Display = text.Trim()
                        };
                    }
                }
                else if (string.Equals(r.ToolName, "memory_retrieval", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(r.ToolName, "conversation_recall", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(r.ToolName, "memory_stats", StringComparison.OrdinalIgnoreCase))
                {
                    var text = PreferReadableSummary(r);
                    // Results reporting no_memory_found or no_conversation_found yield nothing.
                    if (!string.IsNullOrWhiteSpace(text)
                        && !text.Contains("no_memory_found", StringComparison.OrdinalIgnoreCase)
                        && !text.Contains("no_conversation_found", StringComparison.OrdinalIgnoreCase))
                    {
                        // Text is cut to 800 characters plus an ellipsis, and Tool keeps the
                        // result's own name casing.
                        var display = text.Length > 800 ? text.Substring(0, 800) + "…" : text;
                        yield return new LockedFact
                        {
                            Tool = r.ToolName,
                            Display = display.Trim()
                        };
                    }
                }
            }
        }

        private static string PreferReadableSummary(ToolExecutionResult r)
        {
            // Order of preference: a non-blank digest_text from an object dictionary, then
            // Summary, then Content, skipping collection type-name strings; otherwise an empty
            // string.
            if (r.Data is Dictionary<string, object?> map && map.TryGetValue("digest_text", out var digest) && digest != null && !string.IsNullOrWhiteSpace(digest.ToString()))
                return digest.ToString()!;
            if (!string.IsNullOrWhiteSpace(r.Summary) && !r.Summary.StartsWith("System.Collections.", StringComparison.Ordinal))
                return r.Summary;
            if (!string.IsNullOrWhiteSpace(r.Content) && !r.Content.StartsWith("System.Collections.", StringComparison.Ordinal))
                return r.Content;
            return string.Empty;
        }

        private static string? NormalizeDateKey(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            raw = raw.Trim();
            // Text of at least 10 characters that starts with a digit is cut to its first 10
            // characters without validation, e.g. "2025-03-07T00:00:00Z" becomes "2025-03-07".
            // Other text is parsed and reformatted, or returned trimmed if parsing fails.
            if (raw.Length >= 10 && char.IsDigit(raw[0]))
                return raw[..10];
            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt))
                return dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return raw;
        }

        private static Dictionary<string, string>? AsMap(object? data)
        {
            // Every map returned uses case-insensitive keys. Object dictionaries turn null values
            // into empty strings, and JsonElement values are flattened with ToString, so nested
            // objects become JSON text.
            if (data == null)
                return null;
            if (data is Dictionary<string, object?> dict)
                return dict.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString() ?? string.Empty, StringComparer.OrdinalIgnoreCase);
            if (data is Dictionary<string, string> sdict)
                return new Dictionary<string, string>(sdict, StringComparer.OrdinalIgnoreCase);
            if (data is JsonElement je && je.ValueKind == JsonValueKind.Object)
            {
                var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in je.EnumerateObject())
                    d[p.Name] = p.Value.ToString();
                return d;
            }
            // Fall back to parsing the value's JSON text.
            try
            {
                var text = data.ToString();
                // Only text starting with '{' is parsed; anything else, or a parse failure caught
                // below, yields null.
                if (string.IsNullOrWhiteSpace(text) || text[0] != '{')
                    return null;
                using var doc = JsonDocument.Parse(text);
                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in doc.RootElement.EnumerateObject())
                    map[p.Name] = p.Value.ToString();
                return map;
            }
            catch
            {
                return null;
            }
        }
    }
}
