using Sydario.PostgreSQL.Models;

namespace Sydario.App.Services.DataInsight;

/// <summary>「数据解读」服务契约：执行整本次交互数据分析、读取数据体量概览与历史记录。
/// 约定（执行无条件）：无论上次分析是何时完成、数据量是否足够触发，每次都应重新扫描并产出一份全新报告、
/// 追加一行 <c>insight_reports</c>；体量/历史仅是报告中的一项观测指标，不会阻止执行。
/// </summary>
public interface IDataInsightService
{
    /// <summary>读取当前用户交互数据体量（对话/附件/知识库/任务-备忘）与最近一次分析结果，供界面摘要区显示。</summary>
    Task<InsightOverview> GetOverviewAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>执行本次分析（扫描多库交互数据、连线多模态模型产出文本与可复用工具三份报告，追加入库 + 导出 .md）并返回刚产出的报告。
    /// 无模型连通/无数据也照常产出（保底报告），不抛因数据少而改变行为。</summary>
    Task<InsightReportRow> RunAnalysisAsync(
        string userId,
        IProgress<InsightProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>「历史记录」：该用户全部已产出报告，新的在前（上限防爆）。</summary>
    Task<IReadOnlyList<InsightReportRow>> ListHistoryAsync(string userId, int limit = 20, CancellationToken cancellationToken = default);
}
