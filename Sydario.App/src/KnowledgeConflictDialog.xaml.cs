/*
 * Asks the user whether a near-duplicate import should overwrite the existing document, keep both,
 * or be cancelled. Static Show builds the dialog from the existing filename, similarity score and
 * optional AI advice, shows it modally and returns Decision. Decision starts as Cancel, so closing
 * the window without a button also yields Cancel.
 */
namespace Sydario.App;

using System.Windows;
using Sydario.Knowledge.Models;

/// <summary>近似重复导入时让用户选择覆盖 / 保留两者 / 取消。</summary>
public partial class KnowledgeConflictDialog : Window
{
    public KnowledgeImportDecision Decision { get; private set; } = KnowledgeImportDecision.Cancel;

    public KnowledgeConflictDialog(
        string existingFilename,
        double similarityScore,
        string? adviceRecommend = null,
        string? adviceReason = null)
    {
        InitializeComponent();
        // P0 formats the fraction as a whole percent, so 0.873 shows as about 87%; exact spacing
        // and sign follow the current culture.
        var pct = similarityScore.ToString("P0");
        MessageText.Text =
            $"新文件与已有文档「{existingFilename}」内容相似度约 {pct}（超过阈值）。\n\n" +
            "• 覆盖：删除旧文档分块与原文，以新文件为准\n" +
            "• 保留两者：并存两个版本（不同内容指纹）\n" +
            "• 取消：不导入新文件";
        // The advice panel appears only if a recommendation or a reason is given. A missing
        // recommendation shows as "—", and a missing reason drops that line.
        if (!string.IsNullOrWhiteSpace(adviceRecommend) || !string.IsNullOrWhiteSpace(adviceReason))
        {
            AdvicePanel.Visibility = Visibility.Visible;
            var r = string.IsNullOrWhiteSpace(adviceRecommend) ? "—" : adviceRecommend!;
            AdviceText.Text =
                $"AI 建议：{MapRecommend(r)}" +
                (string.IsNullOrWhiteSpace(adviceReason) ? "" : $"\n理由：{adviceReason}") +
                "\n（仅供参考，需你手动选择，不会自动写入。）";
        }
    }

    public static KnowledgeImportDecision Show(Window? owner, string existingFilename, double similarityScore,
        string? adviceRecommend = null, string? adviceReason = null)
    {
        var dlg = new KnowledgeConflictDialog(existingFilename, similarityScore, adviceRecommend, adviceReason)
        {
            Owner = owner
        };
        dlg.ShowDialog();
        return dlg.Decision;
    }

    /// <summary>
    /// Known codes are trimmed and lowercased before matching, so " Keep_Both " shows 保留两者.
    /// Anything else is returned unchanged, untrimmed.
    /// </summary>
    private static string MapRecommend(string r) => r.Trim().ToLowerInvariant() switch
    {
        "overwrite" => "覆盖",
        "keep_both" => "保留两者",
        "cancel" => "取消",
        _ => r
    };

    private void Overwrite_Click(object sender, RoutedEventArgs e)
    {
        Decision = KnowledgeImportDecision.Overwrite;
        DialogResult = true;
        Close();
    }

    private void KeepBoth_Click(object sender, RoutedEventArgs e)
    {
        Decision = KnowledgeImportDecision.KeepBoth;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Decision = KnowledgeImportDecision.Cancel;
        DialogResult = false;
        Close();
    }
}
