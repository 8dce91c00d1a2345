/*
 * Declares the knowledge base's operations: readiness, listing, import, deletion, renaming,
 * search, tags and aliases, opening files, marking documents unsearchable, sealing blobs,
 * re-embedding and legacy-user migration. Every per-document call except GetAsync takes a user ID.
 * ReembedDocumentAsync lists the user ID before the document ID, the reverse of the other calls.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Sydario.Knowledge.Models;

namespace Sydario.Knowledge;

public interface IKnowledgeBaseService
{
    Task EnsureReadyAsync(CancellationToken cancellationToken = default);

    Task<KnowledgePagedResult> QueryAsync(KnowledgeListQuery query, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the other async members, this one takes no cancellation token.
    /// </summary>
    Task<KnowledgeImportResult> ImportAsync(KnowledgeImportRequest request);

    Task<bool> DeleteAsync(Guid documentId, string userId, CancellationToken cancellationToken = default);

    /// <summary>改原始标题。若 SHA256 相同的兄弟已被改为该名，自动软删本记录（不新建文档）。</summary>
    Task<KnowledgeRenameResult> RenameAsync(Guid documentId, string userId, string newOriginalFilename, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a query object and returns hits as a read-only list; the reranker port works on the
    /// same hit type.
    /// </summary>
    Task<IReadOnlyList<KnowledgeSearchHit>> SearchAsync(KnowledgeSearchQuery query, CancellationToken cancellationToken = default);

    Task MigrateLegacyLocalUserAsync(string realUserId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, and the lookup takes only the document ID.
    /// </summary>
    Task<KnowledgeDocument?> GetAsync(Guid documentId, CancellationToken cancellationToken = default);

    /// <summary>设置文档标签（Normalize + 去重 + 排序）；会刷新搜索向量。</summary>
    Task SetTagsAsync(Guid documentId, string userId, IReadOnlyList<string> tags, CancellationToken cancellationToken = default);

    /// <summary>设置文档别名（Normalize + 去重 + 排序）；会刷新搜索向量。</summary>
    Task SetAliasesAsync(Guid documentId, string userId, IReadOnlyList<string> aliases, CancellationToken cancellationToken = default);

    /// <summary>返回可用于流式传输给前端的临时文件路径（解密后写临时目录）。原件不会修改。</summary>
    Task<string?> OpenDocumentAsync(Guid documentId, string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 标记为"仅原始文件"：保留 Blob 文件，但从搜索结果与查询中移除，并删除已生成的切块与向量。
    /// 已处于 pending / processing 的文档抛 <see cref="KnowledgeDocumentBusyException"/>，
    /// 调用方需先取消解析任务。
    /// </summary>
    Task MarkNotSearchableAsync(Guid documentId, string userId, CancellationToken cancellationToken = default);

    /// <summary>启动时补救：将所有非 .md 且 is_sealed=false 的 Blob 加密，并清空其 blob_read_path。</summary>
    Task<int> SealAllBlobsAsync(CancellationToken cancellationToken = default);

    /// <summary>重新生成单个文档所有切块的向量（换模型后必跑）。</summary>
    Task ReembedDocumentAsync(string userId, Guid documentId, CancellationToken cancellationToken = default);

    /// <summary>重新生成该用户名下所有可搜索文档的向量。</summary>
    Task ReembedAllAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>当前支持导入的扩展名（全小写、含点），用于文件选择器 filter。</summary>
    IReadOnlyList<string> SupportedExtensions { get; }
}
