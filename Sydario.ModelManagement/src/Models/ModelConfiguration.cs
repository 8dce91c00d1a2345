using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace Sydario.ModelManagement.Models
{
    /// <summary>
    /// 模型配置管理模型
    /// </summary>
    public class ModelConfiguration
    {
        /// <summary>
        /// 模型唯一标识符
        /// </summary>
        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// 模型名称
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Ollama 模型名称
        /// </summary>
        public string OllamaName { get; set; } = string.Empty;

        /// <summary>
        /// 模型标签列表
        /// </summary>
        public List<string> Tags { get; set; } = new();

        /// <summary>
        /// 允许编辑的标签白名单。
        /// 推荐模型（含旧版 source=recommended）：修正能力位时仅在此子集内切换。
        /// 为空时按 <see cref="Tags"/> 中的能力位推导。
        /// </summary>
        public List<string> AllowedTags { get; set; } = new();

        /// <summary>
        /// 是否为 App 内置推荐模型。
        /// 为真时：标签只能在 AllowedTags 与系统保留位范围内。
        /// </summary>
        public bool IsRecommended { get; set; }

        /// <summary>
        /// 是否使用推荐标签白名单：<see cref="IsRecommended"/> 为真，或来源为 recommended。
        /// </summary>
        [JsonIgnore]
        public bool UsesRecommendedTagWhitelist =>
            IsRecommended || string.Equals(Source, ModelSources.Recommended, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// 解析当前允许编辑的能力标签集合（有序、去重）。
        /// 推荐：优先用 <see cref="AllowedTags"/>；为空时按 Tags 中能力位推导。
        /// 非推荐：为全量可调谐集合。
        /// </summary>
        public IReadOnlyList<string> ResolveAllowedTags()
        {
            // Models outside the recommended whitelist may toggle every editable capability tag,
            // so no per-model subset applies.
            if (!UsesRecommendedTagWhitelist)
            {
                return ModelTags.EditableCapabilityTags;
            }

            // An explicit whitelist wins; its stored order and casing are returned as they stand,
            // without deduplication.
            if (AllowedTags != null && AllowedTags.Count > 0)
            {
                return AllowedTags;
            }

            // Fallback for recommended entries with no whitelist: only the editable capability
            // tags the model already carries may be toggled, so such a model can drop a capability
            // but never gain one.
            return Tags
                .Where(t => ModelTags.EditableCapabilityTags.Contains(t, StringComparer.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// 推荐模型：只允许 <see cref="ResolveAllowedTags"/> 中的标签与系统保留位出现在 <see cref="Tags"/>。
        /// 非推荐模型不做收敛。若有调整返回 true。
        /// </summary>
        public bool ClampTagsToAllowed()
        {
            // Non-recommended models keep whatever tags they have; returning false means Tags was
            // not touched.
            if (!UsesRecommendedTagWhitelist)
            {
                return false;
            }

            // Case-insensitive so "Router" and "router" count as the same tag, matching how
            // ResolveAllowedTags filters.
            var allowed = new HashSet<string>(ResolveAllowedTags(), StringComparer.OrdinalIgnoreCase);
            // Blank tags are dropped, allowed and system-reserved tags are kept in their original
            // order, and case-insensitive duplicates collapse to the first occurrence.
            var next = Tags
                .Where(t => !string.IsNullOrWhiteSpace(t)
                            && (allowed.Contains(t) || ModelTags.IsSystemReserved(t)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Tags is only replaced when something changed, so the return value tells callers
            // whether the configuration needs saving.
            if (TagsEqual(Tags, next))
            {
                return false;
            }

            Tags = next;
            return true;
        }

        private static bool TagsEqual(IReadOnlyList<string>? a, IReadOnlyList<string>? b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if (a is null || b is null)
            {
                return false;
            }

            if (a.Count != b.Count)
            {
                return false;
            }

            for (var i = 0; i < a.Count; i++)
            {
                // Comparison is ordinal, case-insensitive and order-sensitive, so the same tags in
                // a different order count as a change.
                if (!string.Equals(a[i], b[i], StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 模型参数配置
        /// </summary>
        public Dictionary<string, object> Parameters { get; set; } = new();

        /// <summary>
        /// 模型文件存储路径
        /// </summary>
        public string StoragePath { get; set; } = string.Empty;

        /// <summary>
        /// 导入方式（如本地 GGUF、本机 Ollama）。
        /// </summary>
        public string ImportKind { get; set; }

        /// <summary>
        /// 是否仅走官方 CDN。
        /// </summary>
        public bool PreferCdnOnly { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// 更新时间
        /// </summary>
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// 模型版本
        /// </summary>
        public string Version { get; set; } = "1.0.0";

        /// <summary>
        /// 模型作者
        /// </summary>
        public string Author { get; set; } = string.Empty;

        /// <summary>
        /// 模型许可证
        /// </summary>
        public string License { get; set; } = string.Empty;

        /// <summary>
        /// 模型描述
        /// </summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// 模型来源 (recommended/imported/personal)
        /// </summary>
        public string Source { get; set; } = "unknown";

        /// <summary>
        /// 是否已下载
        /// </summary>
        [JsonIgnore]
        public bool IsInstalled => !string.IsNullOrEmpty(StoragePath) && File.Exists(StoragePath);

        /// <summary>
        /// 模型是否为系统默认
        /// </summary>
        public bool IsDefault { get; set; }

        /// <summary>
        /// 模型文件摘要 (用于完整性校验)
        /// </summary>
        public string IntegrityDigest { get; set; }

        /// <summary>
        /// 模型完整性状态
        /// </summary>
        public ModelIntegrityStatus IntegrityStatus { get; set; } = ModelIntegrityStatus.Unknown;

        /// <summary>
        /// 最后一次完整性验证时间
        /// </summary>
        public DateTime? LastVerifiedAt { get; set; }

        /// <summary>
        /// 模型文件大小（字节）
        /// </summary>
        public long FileSize { get; set; }

        /// <summary>
        /// 模型大小分类
        /// </summary>
        public string SizeCategory { get; set; } = "medium"; // small, medium, large

        /// <summary>
        /// 最后下载时间
        /// </summary>
        public DateTime? DownloadedAt { get; set; }

        /// <summary>
        /// 获取模型文件大小的格式化字符串
        /// </summary>
        public string GetFormattedFileSize()
        {
            // Zero is returned as a literal because the loop below would format it the same way
            // anyway; negative sizes never enter the loop and print in bytes.
            if (FileSize == 0) return "0 B";

            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double size = FileSize;
            int order = 0;
            // The unit stops at TB, so larger sizes show as a number above 1024 TB. Example:
            // 1,610,612,736 bytes divides twice by 1024 to 1.5 and prints "1.5 GB".
            while (size >= 1024 && order < sizes.Length - 1)
            {
                order++;
                size /= 1024;
            }
            return $"{size:0.##} {sizes[order]}";
        }

        /// <summary>
        /// 检查是否包含指定标签
        /// </summary>
        public bool HasTag(string tag)
        {
            // All tag checks in this class ignore case, so stored casing does not affect matching.
            return Tags.Contains(tag, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 检查是否包含任意一个指定标签
        /// </summary>
        public bool HasAnyTag(IEnumerable<string> tags)
        {
            // False when Tags is empty or when the argument is empty.
            return Tags.Any(tag => tags.Contains(tag, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 检查是否包含所有指定标签
        /// </summary>
        public bool HasAllTags(IEnumerable<string> tags)
        {
            // True when the argument is empty, even if the model has no tags at all.
            return tags.All(tag => Tags.Contains(tag, StringComparer.OrdinalIgnoreCase));
        }
    }
}
