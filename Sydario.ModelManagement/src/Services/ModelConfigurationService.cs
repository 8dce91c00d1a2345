/*
 * Keeps a catalog of model configurations in memory and mirrors it to a JSON file. The catalog is
 * keyed by OllamaName and every read or write goes through one lock. The constructor loads the
 * file, aligns it with a built-in factory list of recommended entries, and rewrites old storage
 * paths that pointed at .bin files. Public async methods run synchronously inside the lock and
 * hand back shared configuration objects. Any change made through them calls SaveConfigurations,
 * which rewrites the whole file. The factory sync runs again from GetRecommendedModelsAsync and
 * InitializeDefaultConfigurationsAsync, so deleted or demoted factory entries come back on those
 * calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using WslContainerd.Logging.Abstractions;
using Sydario.ModelManagement.Interfaces;
using Sydario.ModelManagement.Models;

namespace Sydario.ModelManagement.Services
{
    /// <summary>
    /// 模型配置管理服务实现
    /// </summary>
    public class ModelConfigurationService : IModelConfigurationService
    {
        /// <summary>
        /// Full path of the JSON file that SaveConfigurations overwrites as a whole and
        /// LoadConfigurations reads once at construction.
        /// </summary>
        private readonly string _configFilePath;
        /// <summary>
        /// Keyed by OllamaName with the default comparer, which is ordinal and case-sensitive. The
        /// values are the same instances that callers receive, so a caller's edits change the
        /// catalog directly even before any save.
        /// </summary>
        private readonly Dictionary<string, ModelConfiguration> _configurations;
        private readonly IWslContainerdLogger _logger;
        /// <summary>
        /// Guards _configurations and the changes this class makes to the stored objects.
        /// SaveConfigurations expects to be called with this lock already held, because it
        /// enumerates the dictionary while serializing.
        /// </summary>
        private readonly object _lockObject = new();

        /// <summary>
        /// With no configDirectory the file goes under
        /// AppContext.BaseDirectory/config/model-management. A null logger throws before any file
        /// work starts.
        /// </summary>
        public ModelConfigurationService(IWslContainerdLogger logger, string? configDirectory = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // 构建配置文件路径
            var baseDirectory = configDirectory ?? Path.Combine(AppContext.BaseDirectory, "config", "model-management");
            // CreateDirectory does nothing when the folder already exists. A failure here is not
            // caught, so the constructor throws.
            Directory.CreateDirectory(baseDirectory);
            _configFilePath = Path.Combine(baseDirectory, "model_configurations.json");

            // The order matters. The factory sync needs the loaded entries so it can merge with
            // them instead of overwriting them, and the path repair then sees both the loaded and
            // the newly added entries. Each of the two steps saves only when it changed something.
            _configurations = LoadConfigurations();
            EnsureFactoryRecommendedCatalog();
            FixExistingStoragePaths();
        }

        /// <inheritdoc />
        public async Task<List<ModelConfiguration>> GetAllConfigurationsAsync()
        {
            // C# does not allow await inside a lock block, so every method in this class awaits
            // either before taking _lockObject or after releasing it.
            await Task.CompletedTask; // 保持异步接口
            lock (_lockObject)
            {
                // ToList copies only the list. The configuration objects in it are still the live
                // catalog entries.
                return _configurations.Values.ToList();
            }
        }

        /// <inheritdoc />
        public async Task<ModelConfiguration?> GetConfigurationAsync(string modelName)
        {
            await Task.CompletedTask;
            if (string.IsNullOrWhiteSpace(modelName))
                return null;
                
            lock (_lockObject)
            {
                // First tries an exact, case-sensitive key match. If that fails, it scans the
                // values case-insensitively against OllamaName, Name and Id, and returns the first
                // hit in dictionary order. For example, "Demo:7B" misses the key "demo:7b" but
                // still matches through the OllamaName comparison.
                if (_configurations.TryGetValue(modelName, out var config))
                {
                    return config;
                }
                
                // 尝试匹配OllamaName
                return _configurations.Values.FirstOrDefault(c => 
                    string.Equals(c.OllamaName, modelName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(c.Name, modelName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(c.Id, modelName, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <inheritdoc />
        public async Task<bool> SaveConfigurationAsync(ModelConfiguration configuration)
        {
            try
            {
                lock (_lockObject)
                {
                    // Tags are trimmed to AllowedTags before storing.
                    // BatchUpdateConfigurationsAsync does not take this step.
                    configuration.ClampTagsToAllowed();
                    configuration.UpdatedAt = DateTime.UtcNow;
                    // The entry is stored under its OllamaName, so saving an object whose
                    // OllamaName is different adds a second entry rather than renaming the first.
                    // A null OllamaName throws and lands in the catch below.
                    _configurations[configuration.OllamaName] = configuration;
                    SaveConfigurations();
                }
                
                await Task.CompletedTask;
                // SaveConfigurations logs write errors itself and does not rethrow them, so true
                // means the in-memory update succeeded. It does not confirm that the file was
                // written.
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "保存模型配置失败");
                return false;
            }
        }

        /// <inheritdoc />
        public async Task<bool> DeleteConfigurationAsync(string modelName)
        {
            try
            {
                var removed = false;
                lock (_lockObject)
                {
                    // Only an exact, case-sensitive key removes an entry; unlike
                    // GetConfigurationAsync, there is no fallback match. A removed factory entry
                    // is added again the next time EnsureFactoryRecommendedCatalog runs.
                    removed = _configurations.Remove(modelName);
                    if (removed)
                    {
                        SaveConfigurations();
                    }
                }
                
                if (removed)
                {
                    await Task.CompletedTask;
                    return true;
                }
                
                await Task.CompletedTask;
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "删除模型配置失败");
                return false;
            }
        }

        /// <inheritdoc />
        public async Task<List<ModelConfiguration>> GetModelsByTagsAsync(List<string> tags, bool matchAll = false)
        {
            await Task.CompletedTask;
            lock (_lockObject)
            {
                // With matchAll and an empty tags list, All is true for every model, so the whole
                // catalog is returned.
                if (matchAll)
                {
                    return _configurations.Values
                        .Where(model => tags.All(tag => model.HasTag(tag)))
                        .ToList();
                }

                return _configurations.Values
                    .Where(model => model.HasAnyTag(tags))
                    .ToList();
            }
        }

        /// <inheritdoc />
        public async Task<List<string>> GetAllTagsAsync()
        {
            await Task.CompletedTask;
            // Returns the fixed tag vocabulary from ModelTags, not the tags actually found on
            // stored configurations.
            return ModelTags.GetAllTags();
        }

        /// <inheritdoc />
        public async Task<List<ModelConfiguration>> GetRecommendedModelsAsync()
        {
            // Runs the factory sync first, outside this method's lock because the sync takes the
            // lock itself. Factory entries that were deleted or un-recommended therefore reappear
            // in the result, and the file may be rewritten.
            EnsureFactoryRecommendedCatalog();
            await Task.CompletedTask;
            lock (_lockObject)
            {
                return _configurations.Values
                    .Where(model => model.IsRecommended)
                    .OrderByDescending(model => model.CreatedAt)
                    .ToList();
            }
        }

        /// <inheritdoc />
        public async Task<bool> SetRecommendedAsync(string modelName, bool isRecommended)
        {
            try
            {
                var updated = false;
                lock (_lockObject)
                {
                    // Exact-key lookup only. Setting false on a factory entry lasts only until the
                    // next factory sync, which treats a non-recommended factory entry as needing
                    // an update and sets IsRecommended back to true.
                    if (_configurations.TryGetValue(modelName, out var config))
                    {
                        config.IsRecommended = isRecommended;
                        config.UpdatedAt = DateTime.UtcNow;
                        SaveConfigurations();
                        updated = true;
                    }
                }

                if (updated)
                {
                    await Task.CompletedTask;
                    return true;
                }

                await Task.CompletedTask;
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "设置模型推荐状态失败");
                return false;
            }
        }

        /// <inheritdoc />
        public async Task<List<ModelConfiguration>> SearchModelsAsync(string? searchTerm, List<string>? tags = null, bool onlyInstalled = false)
        {
            await Task.CompletedTask;
            lock (_lockObject)
            {
                // AsQueryable over an in-memory collection still runs every filter as ordinary
                // LINQ to Objects while the lock is held.
                var query = _configurations.Values.AsQueryable();

                if (!string.IsNullOrWhiteSpace(searchTerm))
                {
                    query = query.Where(model => 
                        model.Name.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ||
                        model.Description.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ||
                        model.OllamaName.Contains(searchTerm, StringComparison.OrdinalIgnoreCase));
                }

                // A null or empty tags list means no tag filter here, unlike GetModelsByTagsAsync,
                // where an empty list with matchAll false goes through HasAnyTag.
                if (tags != null && tags.Count > 0)
                {
                    query = query.Where(model => model.HasAnyTag(tags));
                }

                if (onlyInstalled)
                {
                    query = query.Where(model => model.IsInstalled);
                }

                // Recommended entries come first because true sorts after false and the order is
                // descending. Ties are then ordered by Name using the default string comparer.
                return query.OrderByDescending(model => model.IsRecommended)
                           .ThenBy(model => model.Name)
                           .ToList();
            }
        }

        /// <inheritdoc />
        public async Task<ModelStatistics> GetModelStatisticsAsync()
        {
            await Task.CompletedTask;
            lock (_lockObject)
            {
                var models = _configurations.Values.ToList();
                // TotalStorageUsed adds FileSize only for installed models. Entries that are not
                // installed count toward TotalModels but add no storage.
                var statistics = new ModelStatistics
                {
                    TotalModels = models.Count,
                    InstalledModels = models.Count(m => m.IsInstalled),
                    RecommendedModels = models.Count(m => m.IsRecommended),
                    TotalStorageUsed = models.Where(m => m.IsInstalled).Sum(m => m.FileSize)
                };

                // 按标签统计
                foreach (var tag in ModelTags.GetAllTags())
                {
                    // Every tag from ModelTags gets a key, even with a count of zero. A tag that
                    // is not in that list is never counted.
                    statistics.ModelsByTag[tag] = models.Count(m => m.HasTag(tag));
                }

                // 按大小类别统计
                statistics.ModelsBySize["small"] = models.Count(m => m.SizeCategory == "small");
                // SizeCategory is compared exactly and case-sensitively against four fixed values.
                // An entry with any other value, a different case, or null is left out, so the
                // four counts can add up to less than TotalModels.
                statistics.ModelsBySize["medium"] = models.Count(m => m.SizeCategory == "medium");
                statistics.ModelsBySize["large"] = models.Count(m => m.SizeCategory == "large");
                statistics.ModelsBySize["xlarge"] = models.Count(m => m.SizeCategory == "xlarge");

                return statistics;
            }
        }

        /// <inheritdoc />
        public async Task<bool> BatchUpdateConfigurationsAsync(List<ModelConfiguration> configurations)
        {
            try
            {
                lock (_lockObject)
                {
                    // If two entries in the list share an OllamaName, the later one wins. If an
                    // exception is thrown partway through, the entries already applied stay in
                    // memory but are not written to the file.
                    foreach (var config in configurations)
                    {
                        config.UpdatedAt = DateTime.UtcNow;
                        _configurations[config.OllamaName] = config;
                    }
                    // Saves once after the whole batch instead of once per entry.
                    SaveConfigurations();
                }
                
                await Task.CompletedTask;
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "批量更新模型配置失败");
                return false;
            }
        }

        /// <inheritdoc />
        public async Task InitializeDefaultConfigurationsAsync()
        {
            // This only runs the factory sync, so calling it repeatedly is harmless and changes
            // nothing once the catalog matches.
            EnsureFactoryRecommendedCatalog();
            await Task.CompletedTask;
        }

        /// <summary>
        /// 将磁盘上的配置与出厂推荐清单对齐。
        /// </summary>
        private void EnsureFactoryRecommendedCatalog()
        {
            // The factory list is rebuilt on every call with new Guids. Those Ids only take effect
            // for entries that are inserted, so existing entries keep their stored Ids.
            var factoryList = BuildFactoryRecommendedConfigurations();
            var factoryNames = new HashSet<string>(
                factoryList.Select(c => c.OllamaName),
                StringComparer.OrdinalIgnoreCase);

            // These entries are not deleted. When they are absent from the factory list, they lose
            // their recommended and default flags but stay in the catalog.
            var legacyRemoveNames = new[]
            {
                "qwen2.5:3b", "qwen2.5:7b", "qwen2.5:14b"
            };

            lock (_lockObject)
            {
                var changed = false;

                foreach (var rec in factoryList)
                {
                    // The lookup uses the dictionary's case-sensitive key. A stored entry whose
                    // OllamaName differs from a factory name only by case is not matched, and the
                    // factory entry is inserted next to it.
                    if (_configurations.TryGetValue(rec.OllamaName, out var existing))
                    {
                        // TagsEqual compares position by position, so the same tags in a different
                        // order count as drift and trigger a full update.
                        var tagsDrift = !TagsEqual(existing.AllowedTags, rec.AllowedTags);
                        // Author and License are not checked here. They are only overwritten when
                        // some other field triggers the update. A FileSize that is already
                        // positive never counts as a difference.
                        var needsUpdate =
                            existing.Name != rec.Name ||
                            existing.Description != rec.Description ||
                            existing.Version != rec.Version ||
                            existing.SizeCategory != rec.SizeCategory ||
                            !existing.IsRecommended ||
                            existing.IsDefault != rec.IsDefault ||
                            existing.PreferCdnOnly != rec.PreferCdnOnly ||
                            existing.Source != "recommended" ||
                            (existing.FileSize <= 0 && rec.FileSize > 0) ||
                            tagsDrift;

                        if (needsUpdate)
                        {
                            existing.Name = rec.Name;
                            existing.Description = rec.Description;
                            existing.IsRecommended = true;
                            existing.PreferCdnOnly = rec.PreferCdnOnly;
                            existing.Source = "recommended";
                            existing.IsDefault = rec.IsDefault;
                            existing.Version = rec.Version;
                            existing.Author = rec.Author;
                            existing.License = rec.License;
                            existing.SizeCategory = rec.SizeCategory;
                            existing.AllowedTags = rec.AllowedTags.ToList();
                            // A known positive FileSize is kept, and the factory size is used only
                            // to fill in a missing or non-positive value.
                            if (existing.FileSize <= 0 && rec.FileSize > 0)
                            {
                                existing.FileSize = rec.FileSize;
                            }
                            // The user's own tags are kept unless they are missing or empty. In
                            // that case the factory defaults are used.
                            if (existing.Tags is null || existing.Tags.Count == 0)
                            {
                                existing.Tags = rec.Tags.ToList();
                            }
                            else
                            {
                                // This clamps against the AllowedTags just copied from the
                                // factory. If no tag survives, the factory defaults are used
                                // instead of leaving the entry untagged.
                                existing.ClampTagsToAllowed();
                                if (existing.Tags.Count == 0)
                                {
                                    existing.Tags = rec.Tags.ToList();
                                }
                            }
                            existing.UpdatedAt = DateTime.UtcNow;
                            changed = true;
                        }
                        else if (existing.AllowedTags is null || existing.AllowedTags.Count == 0)
                        {
                            existing.AllowedTags = rec.AllowedTags.ToList();
                            existing.ClampTagsToAllowed();
                            if (existing.Tags.Count == 0)
                            {
                                existing.Tags = rec.Tags.ToList();
                            }
                            existing.UpdatedAt = DateTime.UtcNow;
                            changed = true;
                        }
                    }
                    else
                    {
                        // The factory object itself becomes the stored entry, with the Guid and
                        // timestamps it was built with.
                        _configurations[rec.OllamaName] = rec;
                        changed = true;
                    }
                }

                foreach (var legacy in legacyRemoveNames)
                {
                    // Skips a legacy name once it is back on the factory list, so the demotion
                    // below can never undo that entry's recommendation.
                    if (factoryNames.Contains(legacy))
                    {
                        continue;
                    }

                    if (_configurations.TryGetValue(legacy, out var old))
                    {
                        // Writes only when a flag actually changes, so a sync over an unchanged
                        // catalog does not touch the file.
                        if (old.IsRecommended || old.IsDefault)
                        {
                            old.IsRecommended = false;
                            old.IsDefault = false;
                            old.UpdatedAt = DateTime.UtcNow;
                            changed = true;
                        }
                    }
                }

                // First throws if no factory entry has IsDefault set, so the factory list must
                // always mark exactly one entry as the default.
                var defaultOllama = factoryList.First(c => c.IsDefault).OllamaName;
                foreach (var cfg in _configurations.Values)
                {
                    // Applies to every stored entry, including user-added ones. The one whose
                    // OllamaName matches the factory default, ignoring case, is marked as default,
                    // and all others are cleared.
                    var shouldBeDefault = string.Equals(cfg.OllamaName, defaultOllama, StringComparison.OrdinalIgnoreCase);
                    if (cfg.IsDefault != shouldBeDefault)
                    {
                        cfg.IsDefault = shouldBeDefault;
                        cfg.UpdatedAt = DateTime.UtcNow;
                        changed = true;
                    }
                }

                // The file is saved once at the end, and only when something changed or the
                // catalog is empty.
                if (changed || _configurations.Count == 0)
                {
                    SaveConfigurations();
                    _logger.LogInformation("出厂推荐目录已同步为 Qwen3.5（4B/9B/27B/35B-A3B）+ Qwen2.5-Omni-3B，共 {Count} 条配置", _configurations.Count);
                }
            }
        }

        /// <summary>
        /// Two nulls, or the same list instance, count as equal. One null counts as not equal.
        /// Otherwise the lists must have the same count and match element by element, ignoring
        /// case.
        /// </summary>
        private static bool TagsEqual(IReadOnlyList<string>? a, IReadOnlyList<string>? b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a is null || b is null) return false;
            if (a.Count != b.Count) return false;
            for (var i = 0; i < a.Count; i++)
            {
                if (!string.Equals(a[i], b[i], StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }

        /// <summary>
        /// 出厂推荐清单：文本 Qwen3.5（4B / 9B / 27B / 35B-A3B）、Qwen2.5-Omni-3B 与 Qwen-Image 图片模型。
        /// </summary>
        private static List<ModelConfiguration> BuildFactoryRecommendedConfigurations()
        {
            // These constants are used only as the FileSize values of the entries below.
            const long GB35_4B = 3389997056;
            const long GB35_9B = 6594488320;
            const long GB35_27B = 17420447232;
            const long GB35_35BA3B = 23869206016;

            // All entries built in one call share a single timestamp for CreatedAt and UpdatedAt.
            var now = DateTime.UtcNow;
            return new List<ModelConfiguration>
            {
                new()
                {
                    // The Id is freshly generated on each call, so it stays stable only because
                    // existing entries are never replaced by a rebuilt one.
                    Id = Guid.NewGuid().ToString(),
                    Name = "Qwen3.5 4B - 轻量路由",
                    OllamaName = "qwen3.5:4b",
                    Tags = new List<string> { "router", "text" },
                    AllowedTags = new List<string> { "router", "deep_reasoning" },
                    Description = "轻量文本模型，适合低延迟路由与轻量问答",
                    IsRecommended = true,
                    Source = "recommended",
                    IsDefault = false,
                    Version = "3.5.0",
                    Author = "Alibaba",
                    License = "Apache 2.0",
                    SizeCategory = "small",
                    FileSize = GB35_4B,
                    CreatedAt = now,
                    UpdatedAt = now
                },
                new()
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = "Qwen3.5 9B - 智能路由",
                    OllamaName = "qwen3.5:9b",
                    Tags = new List<string> { "router", "text", "assistant" },
                    AllowedTags = new List<string> { "router", "deep_reasoning" },
                    Description = "默认推荐：兼顾工具调用、中文对话与多模态能力",
                    IsRecommended = true,
                    Source = "recommended",
                    IsDefault = true,
                    Version = "3.5.0",
                    Author = "Alibaba",
                    License = "Apache 2.0",
                    SizeCategory = "medium",
                    FileSize = GB35_9B,
                    CreatedAt = now,
                    UpdatedAt = now
                },
                new()
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = "Qwen3.5 27B - 深度推理",
                    OllamaName = "qwen3.5:27b",
                    Tags = new List<string> { "router", "text", "deep_reasoning" },
                    AllowedTags = new List<string> { "router", "deep_reasoning" },
                    Description = "稠密大模型，适合复杂编排与深度分析",
                    IsRecommended = true,
                    Source = "recommended",
                    IsDefault = false,
                    Version = "3.5.0",
                    Author = "Alibaba",
                    License = "Apache 2.0",
                    SizeCategory = "large",
                    FileSize = GB35_27B,
                    CreatedAt = now,
                    UpdatedAt = now
                },
                new()
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = "Qwen3.5 35B-A3B - 高效 MoE",
                    OllamaName = "qwen3.5:35b-a3b",
                    Tags = new List<string> { "router", "text", "deep_reasoning" },
                    AllowedTags = new List<string> { "router", "deep_reasoning" },
                    Description = "MoE（约 3B 激活）：速度与能力折中，适合本机较高配推理",
                    IsRecommended = true,
                    Source = "recommended",
                    IsDefault = false,
                    Version = "3.5.0",
                    Author = "Alibaba",
                    License = "Apache 2.0",
                    SizeCategory = "large",
                    FileSize = GB35_35BA3B,
                    CreatedAt = now,
                    UpdatedAt = now
                },
                new()
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = "Qwen2.5-Omni 3B - 多模态",
                    OllamaName = "qwen2.5-omni:3b",
                    Tags = new List<string> { "multimodal", "text", "audio_video" },
                    AllowedTags = new List<string> { "multimodal" },
                    Description = "本机语音/图像理解备选（HF GGUF 经 CDN 分发，非 Ollama 官方库）。用于语音转写 / 看图等；请在功能模型中绑定为「语音/图像理解模型」。",
                    IsRecommended = true,
                    PreferCdnOnly = true,
                    Source = "recommended",
                    IsDefault = false,
                    Version = "2.5.0",
                    Author = "Alibaba",
                    License = "Apache 2.0",
                    SizeCategory = "small",
                    FileSize = 6833864704,
                    CreatedAt = now,
                    UpdatedAt = now
                },
                new()
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = "Qwen-Image-2512 Q4 — 图片输出（推荐）",
                    OllamaName = "image.qwen-image-2512-q4",
                    Tags = new List<string> { "image" },
                    AllowedTags = new List<string> { "image" },
                    Description = "文生图默认推荐（GGUF Q4_K_M）。仅 CDN/OSS 分发，不进安装包。建议 ≥12GB 显存。",
                    IsRecommended = true,
                    PreferCdnOnly = true,
                    Source = "recommended",
                    Version = "2512",
                    Author = "Alibaba",
                    License = "Apache 2.0",
                    SizeCategory = "large",
                    FileSize = 21474836480,
                    CreatedAt = now,
                    UpdatedAt = now
                },
                new()
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = "Qwen-Image-2512 FP8 — 图片输出高配",
                    OllamaName = "image.qwen-image-2512-fp8",
                    Tags = new List<string> { "image" },
                    AllowedTags = new List<string> { "image" },
                    Description = "同基座更高画质 FP8。仅 OSS。建议 ≥16GB 显存。",
                    IsRecommended = true,
                    PreferCdnOnly = true,
                    Source = "recommended",
                    Version = "2512",
                    Author = "Alibaba",
                    License = "Apache 2.0",
                    SizeCategory = "large",
                    FileSize = 30064771072,
                    CreatedAt = now,
                    UpdatedAt = now
                },
                new()
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = "Qwen-Image-2512 BF16 — 图片输出最高配",
                    OllamaName = "image.qwen-image-2512-bf16",
                    Tags = new List<string> { "image" },
                    AllowedTags = new List<string> { "image" },
                    Description = "最高画质档 BF16。仅 OSS。建议 ≥24GB 显存。",
                    IsRecommended = true,
                    PreferCdnOnly = true,
                    Source = "recommended",
                    Version = "2512",
                    Author = "Alibaba",
                    License = "Apache 2.0",
                    SizeCategory = "large",
                    FileSize = 42949672960,
                    CreatedAt = now,
                    UpdatedAt = now
                },
                new()
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = "Qwen-Image-Edit-2512 Q4 — 图片编辑",
                    OllamaName = "image.qwen-image-edit-2512-q4",
                    Tags = new List<string> { "image_edit" },
                    AllowedTags = new List<string> { "image_edit" },
                    Description = "图生图 / 局部编辑 / 多图合成。仅 CDN/OSS。请绑定到「图片编辑模型」槽。",
                    IsRecommended = true,
                    PreferCdnOnly = true,
                    Source = "recommended",
                    Version = "2512",
                    Author = "Alibaba",
                    License = "Apache 2.0",
                    SizeCategory = "large",
                    FileSize = 21474836480,
                    CreatedAt = now,
                    UpdatedAt = now
                },
            };
        }

        /// <summary>
        /// 修复现有配置的存储路径问题
        /// </summary>
        private void FixExistingStoragePaths()
        {
            // Any exception is logged and swallowed so that construction can finish. Changes made
            // to the entries before the failure stay in memory.
            try
            {
                var needsFix = false;
                
                lock (_lockObject)
                {
                    // An entry is rewritten only when StoragePath ends in ".bin". Because the
                    // rewritten path no longer ends that way, each entry is fixed at most once
                    // across restarts.
                    foreach (var config in _configurations.Values)
                    {
                        // 如果存储路径指向文件而不是清单目录，修复它
                        if (!string.IsNullOrEmpty(config.StoragePath) && config.StoragePath.EndsWith(".bin"))
                        {
                            // 从文件路径推导出清单路径
                            var fileDirectory = Path.GetDirectoryName(config.StoragePath) ?? "";
                            // Example: StoragePath "/m/blobs/x.bin" with OllamaName "demo:7b"
                            // gives "/m/blobs/manifests/…/library/demo/7b", because the colon
                            // becomes a directory separator.
                            var manifestPath = Path.Combine(fileDirectory, "manifests", "registry.ollama.ai", "library", 
                                config.OllamaName.Replace(":", Path.DirectorySeparatorChar.ToString()));
                            
                            config.StoragePath = manifestPath;
                            config.UpdatedAt = DateTime.UtcNow;
                            needsFix = true;
                            
                            // One log line is written per repaired entry, giving the new path.
                            _logger.LogInformation($"修复模型 {config.Name} 的存储路径: {manifestPath}");
                        }
                    }
                    
                    // Saves once after all entries are repaired, and only if at least one changed.
                    if (needsFix)
                    {
                        SaveConfigurations();
                        _logger.LogInformation("已修复现有配置的存储路径");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "修复现有配置存储路径失败");
            }
        }

        /// <summary>
        /// 加载配置文件
        /// </summary>
        private Dictionary<string, ModelConfiguration> LoadConfigurations()
        {
            // A missing file is not an error, and the code returns an empty catalog without
            // logging. A file containing JSON null also gives an empty catalog.
            try
            {
                if (File.Exists(_configFilePath))
                {
                    var json = File.ReadAllText(_configFilePath);
                    var configurations = JsonSerializer.Deserialize<List<ModelConfiguration>>(json);
                    // ToDictionary throws on two entries with the same OllamaName (exact case) or
                    // on a null name. That sends loading into the catch, so none of the file's
                    // entries are kept.
                    return configurations?.ToDictionary(c => c.OllamaName, c => c) ?? new Dictionary<string, ModelConfiguration>();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "加载模型配置失败");
                // Keep a copy of the unreadable file before the factory sync rewrites it.
                try
                {
                    // The backup name gets a UTC timestamp suffix in yyyyMMddHHmmss form. Because
                    // overwrite is false, a second failure within the same second cannot replace
                    // the first backup and is logged instead.
                    File.Copy(_configFilePath, _configFilePath + ".bak-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"), false);
                }
                catch (Exception copyEx)
                {
                    _logger.LogError(copyEx, "备份模型配置失败");
                }
            }

            // Every failure path ends here with an empty catalog, which the factory sync then
            // fills and saves.
            return new Dictionary<string, ModelConfiguration>();
        }

        /// <summary>
        /// 保存配置文件
        /// </summary>
        private void SaveConfigurations()
        {
            try
            {
                // Serializes every value as an indented JSON array in dictionary order. The
                // dictionary keys are not written, so loading rebuilds them from each OllamaName.
                var json = JsonSerializer.Serialize(_configurations.Values, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                // Replaces the whole file. An error is only logged, so callers cannot tell that
                // the write failed.
                File.WriteAllText(_configFilePath, json);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "保存模型配置失败");
            }
        }
    }
}
