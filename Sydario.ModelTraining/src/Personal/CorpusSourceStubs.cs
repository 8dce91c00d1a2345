/*
 * Three training corpus sources cover the knowledge-base, 24-hour behavior and multimodal kinds.
 * Each reports itself as not implemented, carries a fixed display label, and yields no trajectory
 * records whatever user or options are passed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Sydario.ModelTraining.Personal;

/// <summary>知识库调优式语料（本期预留）。</summary>
public sealed class KnowledgeBaseCorpusSourceStub : ITrainingCorpusSource
{
    public TrainingCorpusKind Kind => TrainingCorpusKind.KnowledgeBase;

    /// <summary>
    /// Always false, so callers can tell this source apart from ones that actually supply records.
    /// </summary>
    public bool IsImplemented => false;

    public string DisplayName => "知识库（预留，本期不进权重）";

    /// <summary>
    /// Returns an already-completed task wrapping an empty array, so awaiting gives zero records at
    /// once. The user id, options and token are never read, so a cancelled token does not throw.
    /// </summary>
    public Task<IReadOnlyList<TrajectoryRecord>> LoadAsync(
        string userId, CorpusLoadOptions options, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<TrajectoryRecord>>(Array.Empty<TrajectoryRecord>());
}

/// <summary>24h 行为监控（本期预留）。</summary>
public sealed class Behavior24hCorpusSourceStub : ITrainingCorpusSource
{
    public TrainingCorpusKind Kind => TrainingCorpusKind.Behavior24h;

    public bool IsImplemented => false;

    public string DisplayName => "24h 行为监控（预留）";

    /// <summary>
    /// Same empty, completed result as the knowledge-base source.
    /// </summary>
    public Task<IReadOnlyList<TrajectoryRecord>> LoadAsync(
        string userId, CorpusLoadOptions options, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<TrajectoryRecord>>(Array.Empty<TrajectoryRecord>());
}

/// <summary>多模态语料（本期预留）。</summary>
public sealed class MultimodalCorpusSourceStub : ITrainingCorpusSource
{
    public TrainingCorpusKind Kind => TrainingCorpusKind.Multimodal;

    public bool IsImplemented => false;

    public string DisplayName => "多模态（预留）";

    /// <summary>
    /// Same empty, completed result; no input is read.
    /// </summary>
    public Task<IReadOnlyList<TrajectoryRecord>> LoadAsync(
        string userId, CorpusLoadOptions options, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<TrajectoryRecord>>(Array.Empty<TrajectoryRecord>());
}
