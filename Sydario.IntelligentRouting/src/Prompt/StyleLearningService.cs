/*
 * Learns a user's preferred reply style from feedback and writes it back to the "style.reply"
 * profile layer. A per-user in-memory streak counts consecutive positive feedback. Once the streak
 * reaches two, keywords in the reason and metadata pick a tone or detail level, and the publish
 * gate must accept the fixed confidence. The new values are then merged with the stored layer and
 * upserted. Negative feedback resets the streak.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Sydario.IntelligentRouting.Profile;

namespace Sydario.IntelligentRouting.Prompt;

public sealed class StyleLearningService : IStyleLearningService
{
    private readonly IAgentProfileRepository _profileRepository;
    private readonly IProfilePublishGate _publishGate;
    private readonly WslContainerd.Logging.Abstractions.IWslContainerdLogger _logger;
    private readonly ConcurrentDictionary<string, int> _positiveStreak = new(StringComparer.Ordinal);

    public StyleLearningService(
        IAgentProfileRepository profileRepository,
        IProfilePublishGate publishGate,
        WslContainerd.Logging.Abstractions.IWslContainerdLogger logger)
    {
        _profileRepository = profileRepository ?? throw new ArgumentNullException(nameof(profileRepository));
        _publishGate = publishGate ?? throw new ArgumentNullException(nameof(publishGate));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task TryLearnFromPositiveFeedbackAsync(
        string userId,
        bool isCorrect,
        string? feedbackReason,
        string? metadataJson,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            return;
        }

        if (!isCorrect)
        {
            _positiveStreak[userId] = 0;
            return;
        }

        // Example: two correct calls give streaks 1 then 2, and only the second call proceeds; a
        // false in between resets the count to 0.
        var streak = _positiveStreak.AddOrUpdate(userId, 1, (_, n) => n + 1);
        if (streak < 2)
        {
            return;
        }

        // Null parts concatenate as empty, so with no reason or metadata the signal is a single
        // space and no keyword matches.
        var signal = (feedbackReason + " " + metadataJson).ToLowerInvariant();
        string? suggestedTone = null;
        string? suggestedDetail = null;
        // Checks are ordered, so a signal mentioning both concise and detail counts as concise.
        // Concise sets tone and low detail, warm sets tone only, and detail sets high detail only.
        if (signal.Contains("concise") || signal.Contains("简洁") || signal.Contains("简短"))
        {
            suggestedTone = "helpful_concise";
            suggestedDetail = "low";
        }
        else if (signal.Contains("warm") || signal.Contains("温和") || signal.Contains("亲切"))
        {
            suggestedTone = "warm_concise";
        }
        else if (signal.Contains("detail") || signal.Contains("详细"))
        {
            suggestedDetail = "high";
        }
        else
        {
            // Returns without resetting the streak, so each further positive feedback is checked
            // again.
            return;
        }

        const double confidence = 0.88;
        if (!await _publishGate.CanAutoPublishAsync("style.reply", confidence, cancellationToken))
        {
            // A gate refusal also leaves the streak as it is.
            return;
        }

        try
        {
            await _profileRepository.EnsureUserSeedAsync(userId, cancellationToken);
            var layers = await _profileRepository.GetActiveLayersAsync(userId, "global", cancellationToken);
            var tone = "helpful_concise";
            var detail = "medium";
            // The stored layer's values fill whichever field the feedback did not suggest, so
            // learning a warm tone keeps the current detail level.
            var existing = layers.FirstOrDefault(l => l.LayerKey == "style.reply");
            if (existing != null)
            {
                using var doc = JsonDocument.Parse(existing.ContentJson);
                if (doc.RootElement.TryGetProperty("tone", out var t) && !string.IsNullOrWhiteSpace(t.GetString()))
                {
                    tone = t.GetString()!;
                }

                if (doc.RootElement.TryGetProperty("detail_level", out var d) && !string.IsNullOrWhiteSpace(d.GetString()))
                {
                    detail = d.GetString()!;
                }
            }

            await _profileRepository.UpsertLayerAsync(new AgentProfileLayer
            {
                UserId = userId,
                LayerKey = "style.reply",
                ContentJson = JsonSerializer.Serialize(new { tone = suggestedTone ?? tone, detail_level = suggestedDetail ?? detail }),
                Source = "feedback_style",
                Confidence = confidence,
                Scope = "global"
            }, cancellationToken);

            // The streak resets only after the upsert succeeds; if anything above throws, the
            // warning is logged and the streak keeps counting.
            _positiveStreak[userId] = 0;
            _logger.LogInformation("风格学习写回 style.reply: user={UserId}", userId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("风格学习失败: {Error}", ex.Message);
        }
    }
}
