using Sydario.IntelligentRouting.Orchestration;

namespace Sydario.IntelligentRouting.Core.Models;

/// <summary>
/// 单轮路由可选参数（010-001）。
/// </summary>
public sealed class RoutingTurnOptions
{
    /// <summary>
    /// 用户可见意图句柄；为空则由 ADE 用 message_id 派生。
    /// </summary>
    public Guid? IntentId { get; set; }

    /// <summary>
    /// 《》引用的历史 message_id（ADE 解析）。
    /// </summary>
    public IReadOnlyList<Guid>? ReferencedMessageIds { get; set; }

    /// <summary>
    /// 整轮开始时注入的初始信箱项（与 <see cref="MailboxPull"/> 配合使用）。
    /// </summary>
    public IReadOnlyList<MailboxItem>? InitialMailbox { get; set; }

    /// <summary>
    /// 多阶段编排在每阶段开始前拉取 fencepost 之后的新信箱项。
    /// </summary>
    public Func<IReadOnlyList<MailboxItem>>? MailboxPull { get; set; }

    /// <summary>
    /// 将用户可见的阶段文本并入下一子轮推送；实现方不负责额外 UI 节奏。
    /// </summary>
    public Func<string, Task>? OnUserVisibleProgress { get; set; }
}
