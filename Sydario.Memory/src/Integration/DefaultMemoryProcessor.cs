/*
 * Processes memory text with plain string heuristics. Compression keeps the first and last
 * sentence, and summaries take leading sentences up to a length limit. Key information is pulled
 * from numeric, date-like and capitalised words, and conflicts are found by comparing memories
 * pairwise. Each public method logs, delegates to a private helper and rethrows any exception
 * after logging it. Helpers await a one-millisecond delay and then do synchronous work. Conflict
 * detection runs the time check before the factual check and concatenates both results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydario.Memory.Models;
using WslContainerd.Logging.Abstractions;

namespace Sydario.Memory.Integration
{
    /// <summary>
    /// 默认的记忆处理器实现
    /// </summary>
    public class DefaultMemoryProcessor : IMemoryProcessor
    {
        private readonly IWslContainerdLogger _logger;

        public DefaultMemoryProcessor(IWslContainerdLogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// 压缩记忆内容
        /// </summary>
        public async Task<string> CompressContentAsync(string content, CompressionOptions options, CancellationToken cancellationToken = default)
        {
            try
            {
                // content and options are dereferenced here, so a null for either throws inside
                // the try and is logged and rethrown.
                _logger.LogDebug("开始压缩记忆内容，原始长度: {0}, 目标比例: {1}", content.Length, options.TargetRatio);

                // 简化的文本压缩实现
                var compressed = await CompressTextAsync(content, options);

                _logger.LogInformation("记忆内容压缩完成，原始长度: {0}, 压缩后长度: {1}, 压缩比例: {2}",
                    content.Length, compressed.Length, (float)compressed.Length / content.Length);

                return compressed;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "记忆内容压缩失败");
                throw;
            }
        }

        /// <summary>
        /// 生成记忆摘要
        /// </summary>
        public async Task<string> GenerateSummaryAsync(string content, SummaryOptions options, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogDebug("开始生成记忆摘要，原始长度: {0}, 类型: {1}", content.Length, options.Type);

                // 根据摘要类型生成不同长度的摘要
                var summary = await GenerateTextSummaryAsync(content, options);

                _logger.LogInformation("记忆摘要生成完成，原始长度: {0}, 摘要长度: {1}", content.Length, summary.Length);
                return summary;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "记忆摘要生成失败");
                throw;
            }
        }

        /// <summary>
        /// 提取关键信息
        /// </summary>
        public async Task<KeyInformation[]> ExtractKeyInformationAsync(string content, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogDebug("开始提取关键信息，内容长度: {0}", content.Length);

                // 简化的关键信息提取实现
                var keyInfo = await ExtractKeyInfoAsync(content);

                _logger.LogInformation("关键信息提取完成，提取数量: {0}", keyInfo.Length);
                return keyInfo;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "关键信息提取失败");
                throw;
            }
        }

        /// <summary>
        /// 检测记忆冲突
        /// </summary>
        public async Task<MemoryConflict[]> DetectConflictsAsync(MemoryItem[] memories, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogDebug("开始检测记忆冲突，记忆数量: {0}", memories.Length);

                // 简化的冲突检测实现
                var conflicts = await DetectMemoryConflictsAsync(memories);

                _logger.LogInformation("记忆冲突检测完成，冲突数量: {0}", conflicts.Length);
                return conflicts;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "记忆冲突检测失败");
                throw;
            }
        }

        /// <summary>
        /// 压缩文本内容
        /// </summary>
        private async Task<string> CompressTextAsync(string content, CompressionOptions options)
        {
            await Task.Delay(1); // 模拟异步操作

            // Worked example: 1000 characters with TargetRatio 0.3 and MaxLength 200 give
            // targetLength 300 and maxLength 200, and content of 200 characters or fewer is
            // returned unchanged. The cast truncates, so 7 × 0.3 = 2.1 becomes 2.
            var targetLength = (int)(content.Length * options.TargetRatio);
            var maxLength = Math.Min(targetLength, options.MaxLength);

            if (content.Length <= maxLength)
            {
                return content;
            }

            // 简化的压缩算法：保留开头和结尾的关键信息
            var sentences = content.Split(new[] { '.', '!', '?' }, StringSplitOptions.RemoveEmptyEntries);
            // With one or two sentences there is no middle to drop, so the content is simply cut
            // to maxLength characters and no ellipsis is added.
            if (sentences.Length <= 2)
            {
                return content.Substring(0, Math.Min(maxLength, content.Length));
            }

            // 保留开头和结尾的关键句子
            var compressedSentences = new List<string>();
            var currentLength = 0;

            // 添加开头
            if (sentences.Length > 0)
            {
                var startSentence = sentences[0].Trim() + ".";
                compressedSentences.Add(startSentence);
                currentLength += startSentence.Length;
            }

            // 添加结尾
            if (sentences.Length > 1 && currentLength < maxLength)
            {
                var endSentence = sentences[sentences.Length - 1].Trim() + ".";
                // This room check ignores the "..." marker and the two joining spaces, five
                // characters in all. The final truncation absorbs any overflow, so the result can
                // reach maxLength + 3 characters. If the last sentence does not fit, only the
                // first sentence is kept.
                if (currentLength + endSentence.Length <= maxLength)
                {
                    compressedSentences.Add("...");
                    compressedSentences.Add(endSentence);
                }
            }

            var compressed = string.Join(" ", compressedSentences);
            // If the first sentence alone exceeds maxLength, it is cut and "..." is appended. For
            // example, maxLength 10 and "A long opening line." give "A long ope...".
            return compressed.Length > maxLength ? compressed.Substring(0, maxLength) + "..." : compressed;
        }

        /// <summary>
        /// 生成文本摘要
        /// </summary>
        private async Task<string> GenerateTextSummaryAsync(string content, SummaryOptions options)
        {
            await Task.Delay(1); // 模拟异步操作

            // Unlike compression, only MaxLength bounds the summary; options.Type is logged but
            // does not change the result.
            var maxLength = options.MaxLength;
            if (content.Length <= maxLength)
            {
                return content;
            }

            // 简化的摘要生成：提取核心观点
            var sentences = content.Split(new[] { '.', '!', '?' }, StringSplitOptions.RemoveEmptyEntries);
            var summarySentences = new List<string>();
            var currentLength = 0;

            foreach (var sentence in sentences)
            {
                var trimmed = sentence.Trim();
                if (string.IsNullOrEmpty(trimmed)) continue;

                // Each sentence is counted with its restored '.', but the join spaces are not. For
                // example, maxLength 16 with content "Hello world. Bye." counts 12 + 4 = 16, which
                // fits. The joined text is 17 characters, though, and is cut to "Hello world. Bye"
                // plus "...".
                var sentenceWithPunctuation = trimmed + ".";
                // Stops at the first sentence that does not fit, so later short sentences are not
                // used to fill the remaining space; if even the first sentence is too long, the
                // content itself is cut to the limit below.
                if (currentLength + sentenceWithPunctuation.Length > maxLength)
                {
                    break;
                }

                summarySentences.Add(sentenceWithPunctuation);
                currentLength += sentenceWithPunctuation.Length;
            }

            var summary = string.Join(" ", summarySentences);
            // When no sentence fits, or the content holds only terminators, the original content
            // is used and cut to maxLength with "..." appended.
            if (summary.Length == 0) summary = content;
            return summary.Length > maxLength ? summary.Substring(0, maxLength) + "..." : summary;
        }

        /// <summary>
        /// 提取关键信息
        /// </summary>
        private async Task<KeyInformation[]> ExtractKeyInfoAsync(string content)
        {
            await Task.Delay(1); // 模拟异步操作

            // Entries are later grouped by exact Content, and the highest-importance one per group
            // is kept. They are then sorted by importance, with ties in first-seen order, and
            // capped at 10. Example: "Paris had 3 visitors on 2024-01-05, Paris said." yields the
            // date (0.8), then 3 (0.7), then one Paris (0.6), in a culture that parses that date
            // form.
            var keyInfo = new List<KeyInformation>();

            // 提取数字信息
            var words = content.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var word in words)
            {
                // Leading and trailing sentence punctuation is stripped so "42," parses as a
                // number; quotes, brackets and other characters stay.
                var cleanWord = word.Trim(new[] { '.', ',', '!', '?', ';', ':' });
                // The checks are ordered, so anything double.TryParse accepts under the current
                // culture is a number and "2024" is never taken as a date. DateTime.TryParse also
                // follows the current culture, and it only sees single whitespace-free tokens, so
                // "January 5" is never tried whole.
                if (double.TryParse(cleanWord, out _))
                {
                    // SourceMemoryId is left empty because this helper receives only raw text,
                    // with no memory id.
                    keyInfo.Add(new KeyInformation
                    {
                        Type = "数字",
                        Content = cleanWord,
                        Importance = 0.7f,
                        SourceMemoryId = ""
                    });
                }
                else if (DateTime.TryParse(cleanWord, out _))
                {
                    keyInfo.Add(new KeyInformation
                    {
                        Type = "日期",
                        Content = cleanWord,
                        Importance = 0.8f,
                        SourceMemoryId = ""
                    });
                }
                else if (cleanWord.Length > 2 && char.IsUpper(cleanWord[0]))
                {
                    // 可能是专有名词
                    keyInfo.Add(new KeyInformation
                    {
                        Type = "专有名词",
                        Content = cleanWord,
                        Importance = 0.6f,
                        SourceMemoryId = ""
                    });
                }
            }

            // 按重要性排序，去重
            return keyInfo
                .GroupBy(ki => ki.Content)
                .Select(g => g.OrderByDescending(ki => ki.Importance).First())
                .OrderByDescending(ki => ki.Importance)
                .Take(10)
                .ToArray();
        }

        /// <summary>
        /// 检测记忆冲突
        /// </summary>
        private async Task<MemoryConflict[]> DetectMemoryConflictsAsync(MemoryItem[] memories)
        {
            await Task.Delay(1); // 模拟异步操作

            // Time conflicts come first in the result, then factual ones. A pair of Semantic
            // memories can appear in both, once with each ConflictType.
            var conflicts = new List<MemoryConflict>();

            // 检测时间冲突
            var timeConflicts = DetectTimeConflicts(memories);
            conflicts.AddRange(timeConflicts);

            // 检测事实冲突（简化实现）
            var factConflicts = DetectFactualConflicts(memories);
            conflicts.AddRange(factConflicts);

            return conflicts.ToArray();
        }

        /// <summary>
        /// 检测时间冲突
        /// </summary>
        private MemoryConflict[] DetectTimeConflicts(MemoryItem[] memories)
        {
            // Memories are bucketed by the calendar day of CreatedAt as stored (UTC by default),
            // so two memories a minute apart across midnight are never compared. Within a day each
            // unordered pair is examined once, which is n(n-1)/2 comparisons for n memories.
            var conflicts = new List<MemoryConflict>();

            // 检测在相近时间创建的冲突记忆
            var recentConflicts = memories
                .GroupBy(m => m.CreatedAt.Date)
                .Where(g => g.Count() > 1); // 同一天有多个记忆

            foreach (var group in recentConflicts)
            {
                var memoryArray = group.ToArray();
                for (int i = 0; i < memoryArray.Length; i++)
                {
                    for (int j = i + 1; j < memoryArray.Length; j++)
                    {
                        // A same-type pair is flagged when similarity is below 0.3. For example,
                        // "buy milk today" and "buy bread" share 1 word out of 5, giving 0.2.
                        // Empty content scores 0, so two same-type empty memories from one day are
                        // always flagged.
                        var m1 = memoryArray[i];
                        var m2 = memoryArray[j];

                        // 如果内容差异很大，可能是冲突
                        if (m1.Type == m2.Type && CalculateContentSimilarity(m1.Content, m2.Content) < 0.3f)
                        {
                            conflicts.Add(new MemoryConflict
                            {
                                Type = ConflictType.Temporal,
                                ConflictingMemoryIds = new[] { m1.Id, m2.Id },
                                Description = $"时间相近但内容差异较大的{m1.Type}记忆",
                                Severity = 0.6f,
                                SuggestedResolution = "请检查记忆内容是否准确，考虑合并或删除重复记忆"
                            });
                        }
                    }
                }
            }

            return conflicts.ToArray();
        }

        /// <summary>
        /// 检测事实冲突（简化实现）
        /// </summary>
        private MemoryConflict[] DetectFactualConflicts(MemoryItem[] memories)
        {
            // Only Semantic memories are compared, each pair once, and every contradicting pair
            // yields one conflict with severity 0.8.
            var conflicts = new List<MemoryConflict>();

            // 简化的冲突检测：查找相同关键词但陈述相反的记忆
            var factualMemories = memories.Where(m => m.Type == MemoryType.Semantic).ToArray();

            for (int i = 0; i < factualMemories.Length; i++)
            {
                for (int j = i + 1; j < factualMemories.Length; j++)
                {
                    var m1 = factualMemories[i];
                    var m2 = factualMemories[j];

                    // 检测是否有对立的陈述
                    if (HasContradictoryKeywords(m1.Content, m2.Content))
                    {
                        conflicts.Add(new MemoryConflict
                        {
                            Type = ConflictType.Factual,
                            ConflictingMemoryIds = new[] { m1.Id, m2.Id },
                            Description = "检测到可能的事实冲突",
                            Severity = 0.8f,
                            SuggestedResolution = "请验证记忆内容的准确性，可能需要更新或删除错误信息"
                        });
                    }
                }
            }

            return conflicts.ToArray();
        }

        /// <summary>
        /// 计算内容相似性（简化实现）
        /// </summary>
        private float CalculateContentSimilarity(string content1, string content2)
        {
            // Null or empty input returns 0, the lowest score, so such a pair always falls below
            // the 0.3 conflict threshold.
            if (string.IsNullOrEmpty(content1) || string.IsNullOrEmpty(content2))
                return 0f;

            var words1 = content1.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            var words2 = content2.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

            // Distinct shared words, compared case-insensitively, are divided by the total word
            // count of both texts including repeats. Identical texts therefore score at most 0.5;
            // for example, "a b" against "a b" gives 2 / 4.
            var commonWords = words1.Intersect(words2, StringComparer.OrdinalIgnoreCase).Count();
            var totalWords = words1.Length + words2.Length;

            return totalWords > 0 ? (float)commonWords / totalWords : 0f;
        }

        /// <summary>
        /// 检测是否有对立关键词
        /// </summary>
        private bool HasContradictoryKeywords(string content1, string content2)
        {
            // 简化的对立关键词检测
            var contradictoryPairs = new[]
            {
                ("是", "不是"),
                ("有", "没有"),
                ("存在", "不存在"),
                ("正确", "错误"),
                ("成功", "失败"),
                ("好", "坏"),
                ("大", "小"),
                ("高", "低"),
                ("快", "慢")
            };

            // Pairs are tried in order, and the first match returns true. Example: for "天是蓝的"
            // against "天不是蓝的", removing 不是 from the first still leaves 是 and the second contains
            // 不是, so the first branch matches. The second branch catches the same texts with the
            // arguments swapped.
            foreach (var (positive, negative) in contradictoryPairs)
            {
                // Contains is a plain substring match; occurrences of the negative term are removed
                // before looking for the positive term, but any pair containing characters like 大
                // inside longer words still counts as a conflict.
                if ((content1.Replace(negative, "").Contains(positive) && content2.Contains(negative)) ||
                    (content1.Contains(negative) && content2.Replace(negative, "").Contains(positive)))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
