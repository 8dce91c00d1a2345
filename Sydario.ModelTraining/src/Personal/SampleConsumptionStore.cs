/*
 * Keeps a ledger of which sample keys each user has already used to train each artifact. Reading
 * returns the distinct keys across all of the user's artifacts. On any query error it falls back
 * to an empty set, so every sample then looks new. Marking removes blank and duplicate keys,
 * inserts the rest in bulk batches, and falls back to one insert per key if a batch fails. ON
 * CONFLICT on user, key and artifact makes repeated marking harmless.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydario.PostgreSQL;
using WslContainerd.Logging.Abstractions;

namespace Sydario.ModelTraining.Personal;

/// <summary>
/// 样本消费账本：同一用户同一样本在同一产物建模成功后只出现一次。
/// 新样本来（轨迹表新增 id）→ 样本 key 未出现 → 进入下一次 Personal 建模。
/// </summary>
public sealed class SampleConsumptionStore : ISampleConsumptionStore
{
    /// <summary>
    /// This is the number of keys per bulk insert. For example, 1,200 keys are sent as three
    /// statements of 500, 500 and 200.
    /// </summary>
    private const int BatchSize = 500;

    private readonly IPostgreSQLService _pg;
    private readonly IWslContainerdLogger _logger;

    public SampleConsumptionStore(IPostgreSQLService pg, IWslContainerdLogger logger)
    {
        _pg = pg;
        _logger = logger;
    }

    public async Task<HashSet<string>> GetConsumedSampleKeysAsync(string userId, CancellationToken ct = default)
    {
        try
        {
            // Keys from every artifact of the user are merged, so a sample used for any artifact
            // counts as consumed.
            var rows = await _pg.ExecuteQueryAsync<dynamic>("sydario", """
                SELECT DISTINCT sample_key
                FROM training_sample_consumption
                WHERE user_id = @UserId;
                """, new { UserId = userId });
            // Ordinal comparison keeps keys that differ only by letter case distinct.
            return rows.Select(r => (string)r.sample_key).ToHashSet(StringComparer.Ordinal);
        }
        catch (Exception ex)
        {
            // Any failure lands here, not only a missing table. The empty set makes every sample
            // appear unconsumed to the caller.
            _logger.LogWarning("读取样本消费标记失败（表可能尚未迁移）: {Error}", ex.Message);
            return new HashSet<string>(StringComparer.Ordinal);
        }
    }

    public async Task MarkConsumedAsync(
        string userId,
        IEnumerable<string> sampleKeys,
        Guid artifactId,
        Guid jobId,
        string productName,
        CancellationToken ct = default)
    {
        // Blank keys are dropped and duplicates removed before sending. For example, [a, a, " ",
        // b] becomes [a, b]; if nothing is left, the method returns without touching the database.
        var keys = sampleKeys.Where(k => !string.IsNullOrWhiteSpace(k)).Distinct(StringComparer.Ordinal).ToList();
        if (keys.Count == 0) return;

        try
        {
            // If a batch fails, the fallback retries every key, not just the failed batch. ON
            // CONFLICT DO NOTHING makes the rows already written harmless.
            for (int offset = 0; offset < keys.Count; offset += BatchSize)
            {
                // A cancellation thrown here is caught by the catch below like any other error.
                // The fallback then throws again at its first check, so the caller still sees
                // cancellation, after a warning has been logged.
                ct.ThrowIfCancellationRequested();
                var batch = keys.Skip(offset).Take(BatchSize).ToList();
                // One fresh Guid per key is paired with the keys by position through unnest, so
                // the two arrays must have the same length and order.
                var ids = batch.Select(_ => Guid.NewGuid()).ToArray();
                await _pg.ExecuteNonQueryAsync("sydario", """
                    INSERT INTO training_sample_consumption
                        (id, user_id, sample_key, artifact_id, job_id, product_name, consumed_at)
                    SELECT u.id, @UserId, u.sample_key, @ArtifactId, @JobId, @ProductName, NOW()
                    FROM unnest(@Ids, @SampleKeys) AS u(id, sample_key)
                    ON CONFLICT (user_id, sample_key, artifact_id) DO NOTHING;
                    """, new
                {
                    Ids = ids,
                    UserId = userId,
                    SampleKeys = batch.ToArray(),
                    ArtifactId = artifactId,
                    JobId = jobId,
                    ProductName = productName
                });
            }
            _logger.LogInformation("已标记样本消费: user={UserId} artifact={ArtifactId} count={Count}",
                userId, artifactId, keys.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("批量标记样本消费失败，回退逐条写入: {Error}", ex.Message);
            await MarkConsumedOneByOneAsync(userId, keys, artifactId, jobId, productName, ct);
        }
    }

    /// <summary>
    /// Each key gets its own insert and its own try, so a failing key is logged and skipped while
    /// the rest continue. The cancellation check sits outside that try and does end the loop.
    /// </summary>
    private async Task MarkConsumedOneByOneAsync(
        string userId,
        IReadOnlyList<string> keys,
        Guid artifactId,
        Guid jobId,
        string productName,
        CancellationToken ct)
    {
        var ok = 0;
        foreach (var key in keys)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await _pg.ExecuteNonQueryAsync("sydario", """
                    INSERT INTO training_sample_consumption
                        (id, user_id, sample_key, artifact_id, job_id, product_name, consumed_at)
                    VALUES
                        (@Id, @UserId, @SampleKey, @ArtifactId, @JobId, @ProductName, NOW())
                    ON CONFLICT (user_id, sample_key, artifact_id) DO NOTHING;
                    """, new
                {
                    Id = Guid.NewGuid(),
                    UserId = userId,
                    SampleKey = key,
                    ArtifactId = artifactId,
                    JobId = jobId,
                    ProductName = productName
                });
                // ok counts statements that ran without error, including keys skipped by ON
                // CONFLICT, so the logged figure is not the number of rows inserted.
                ok++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("标记样本消费失败 key={Key}: {Error}", key, ex.Message);
            }
        }
        _logger.LogInformation("已标记样本消费(逐条): user={UserId} artifact={ArtifactId} count={Count}",
            userId, artifactId, ok);
    }
}
