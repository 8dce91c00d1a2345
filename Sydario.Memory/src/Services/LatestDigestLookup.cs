/*
 * Finds the user's newest conversation digest memory and returns a trimmed preview of at most 160
 * characters, or null when none is found or anything fails. Each call opens its own DI scope to
 * resolve IMemoryManager, and the scope is disposed on return.
 */
using Sydario.IntelligentRouting.Prompt;
using Microsoft.Extensions.DependencyInjection;
using Sydario.Memory.Core;
using Sydario.Memory.Models;
using WslContainerd.Logging.Abstractions;

namespace Sydario.Memory.Services;

public sealed class LatestDigestLookup : ILatestDigestLookup
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IWslContainerdLogger _logger;

    public LatestDigestLookup(IServiceScopeFactory scopeFactory, IWslContainerdLogger logger)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<string?> GetLatestDigestPreviewAsync(string userId, CancellationToken cancellationToken = default)
    {
        // Blank ids return null before any scope or query is created.
        if (string.IsNullOrWhiteSpace(userId))
        {
            return null;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            // GetService is used here, so an unregistered manager gives null instead of an
            // exception.
            var memoryManager = scope.ServiceProvider.GetService<IMemoryManager>();
            if (memoryManager == null)
            {
                return null;
            }

            // Fetches only the eight newest memories matching the keyword, so a digest older than
            // those eight is never found.
            var candidates = await memoryManager.RetrieveMemoriesAsync(new MemoryQuery
            {
                UserId = userId,
                Keyword = "摘要",
                MaxResults = 8,
                SortField = MemorySortField.CreatedAt,
                SortDirection = SortDirection.Descending
            }, cancellationToken);

            // Preferred match: the newest memory whose metadata source equals conversation_digest,
            // compared case-insensitively.
            var latestDigest = candidates
                .Select(result => result.Memory)
                .Where(memory => memory != null)
                .Select(memory => memory!)
                .Where(memory => memory.Metadata != null
                    && memory.Metadata.TryGetValue("source", out var sourceObj)
                    && string.Equals(sourceObj?.ToString(), "conversation_digest", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(memory => memory.CreatedAt)
                .FirstOrDefault();

            if (latestDigest == null)
            {
                // Fallback when no tagged digest is present: the newest candidate whose content
                // contains the weekly or daily digest marker.
                latestDigest = candidates
                    .Select(result => result.Memory)
                    .Where(memory => memory != null && !string.IsNullOrWhiteSpace(memory.Content))
                    .Select(memory => memory!)
                    .OrderByDescending(memory => memory.CreatedAt)
                    .FirstOrDefault(memory => (memory.Content?.Contains("周摘要", StringComparison.Ordinal) ?? false)
                        || (memory.Content?.Contains("日摘要", StringComparison.Ordinal) ?? false));
            }

            if (latestDigest == null || string.IsNullOrWhiteSpace(latestDigest.Content))
            {
                return null;
            }

            var preview = latestDigest.Content.Trim();
            // Example: trimmed content of 200 characters gives its first 160 plus an ellipsis, and
            // content of 160 or fewer is returned whole.
            return preview.Length <= 160 ? preview : preview[..160] + "…";
        }
        catch (Exception ex)
        {
            // Errors are logged as warnings and turned into null, so callers never see an
            // exception from this lookup.
            _logger.LogWarning("查找最新 digest 失败: {Error}", ex.Message);
            return null;
        }
    }
}
