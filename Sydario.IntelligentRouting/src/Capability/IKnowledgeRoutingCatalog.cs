namespace Sydario.IntelligentRouting.Capability;

/// <summary>
/// 知识库路由目录：按用户给出其知识库文档概貌快照，供路由判断是否该查知识库。
/// </summary>
public interface IKnowledgeRoutingCatalog
{
    /// <summary>The user's current knowledge-base snapshot (empty when the user has no documents).</summary>
    Task<KnowledgeRoutingSnapshot> GetSnapshotAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>Drops the user's cached snapshot after the knowledge base changed.</summary>
    void Invalidate(string userId);
}
