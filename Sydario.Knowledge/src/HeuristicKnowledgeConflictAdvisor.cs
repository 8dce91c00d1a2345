/*
 * Suggests overwrite, keep_both or cancel for a similarity conflict using only the score and
 * whether both filenames share a stem, without any network call; Stem normalizes the names for
 * that check.
 */
using System.IO;

namespace Sydario.Knowledge;

/// <summary>
/// 纯启发式（无网络）：结合相似度阈值与文件名主体提示；与熵测无关。
/// </summary>
public sealed class HeuristicKnowledgeConflictAdvisor : IKnowledgeConflictAdvisor
{
    public Task<KnowledgeConflictAdvice> AdviseAsync(KnowledgeConflictAdviceRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        double s = request.SimilarityScore;
        bool stemSame = SameFilenameStem(request.NewFilename, request.ExistingFilename);

        string recommend;
        string reason;

        // Order matters: the hint, or a score strictly between 0.5 and 0.92 with differing stems,
        // wins first, so 0.95 with the hint gives keep_both, while 0.8 with the same stem falls
        // through to overwrite.
        if (request.PreferKeepBothHint == true || (s > 0.5 && s < 0.92 && !stemSame))
        {
            recommend = "keep_both";
            reason = stemSame
                ? "内容高度相似但文件名不同，更宜保留两者作版本对照。"
                : $"相似度约 {s:P0}，更像修订稿或变体，建议保留两者。";
        }
        else if (s >= 0.92 || (stemSame && s >= 0.70))
        {
            recommend = "overwrite";
            reason = stemSame
                ? "文件名主体相同且内容高度重合，更宜覆盖旧版。"
                : $"相似度约 {s:P0}，接近同一文档，建议覆盖旧版。";
        }
        else if (s > 0.5)
        {
            recommend = "keep_both";
            reason = $"相似度约 {s:P0}，存在重叠但未必可替代，建议保留两者或取消后核对。";
        }
        else
        {
            recommend = "cancel";
            reason = "相似度未到强冲突阈值，若误报可取消后检查筛选条件。";
        }

        return Task.FromResult(new KnowledgeConflictAdvice { Recommend = recommend, Reason = reason });
    }

    static bool SameFilenameStem(string a, string b)
    {
        string x = Stem(a);
        string y = Stem(b);
        // Empty stems never match, so two blank names are not treated as the same file.
        return x.Length > 0 && string.Equals(x, y, StringComparison.Ordinal);
    }

    internal static string Stem(string name)
    {
        string n = (name ?? "").Trim();
        if (n.Length == 0)
            return "";
        try
        {
            // This also drops any directory part; if it throws, the trimmed input is kept
            // unchanged.
            n = Path.GetFileNameWithoutExtension(n);
        }
        catch
        {
            // ignore
        }

        return n.Trim().ToLowerInvariant();
    }
}
