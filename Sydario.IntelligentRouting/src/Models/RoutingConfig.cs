using System;
using System.Collections.Generic;

namespace Sydario.IntelligentRouting.Models
{
    /// <summary>
    /// 模型配置
    /// </summary>
    public class ModelConfiguration
    {
        /// <summary>
        /// 模型类型
        /// </summary>
        public ModelType Type { get; set; }

        /// <summary>
        /// 模型名称
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Ollama模型ID
        /// </summary>
        public string ModelId { get; set; }

        /// <summary>
        /// 模型参数
        /// </summary>
        public Dictionary<string, object> Parameters { get; set; } = new();

        /// <summary>
        /// 用户ID
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// 是否为反应式模型
        /// </summary>
        public bool IsReflexModel { get; set; }

        /// <summary>
        /// 预估响应时间
        /// </summary>
        public TimeSpan EstimatedResponseTime { get; set; }
    }

    /// <summary>
    /// 用户偏好设置
    /// </summary>
    public class UserPreferences
    {
        /// <summary>
        /// 用户ID
        /// </summary>
        public string UserId { get; set; } = string.Empty;

        /// <summary>
        /// 快速模型配置
        /// </summary>
        public ModelConfiguration FastModel { get; set; } = new();

        /// <summary>
        /// 深度模型配置
        /// </summary>
        public ModelConfiguration DeepModel { get; set; } = new();

        /// <summary>
        /// 代码模型配置
        /// </summary>
        public ModelConfiguration CodeModel { get; set; } = new();

        /// <summary>
        /// 默认模型配置
        /// </summary>
        public ModelConfiguration DefaultModel { get; set; } = new();

        /// <summary>
        /// 首选工具列表
        /// </summary>
        public List<string> PreferredTools { get; set; } = new();

        /// <summary>
        /// 工具特定设置
        /// </summary>
        public Dictionary<string, object> ToolSettings { get; set; } = new();

        /// <summary>
        /// 响应风格
        /// </summary>
        public ResponseStyle ResponseStyle { get; set; } = ResponseStyle.Balanced;

        /// <summary>
        /// 最大响应长度
        /// </summary>
        public int MaxResponseLength { get; set; } = 1000;

        /// <summary>
        /// 是否启用流式响应
        /// </summary>
        public bool EnableStreaming { get; set; } = true;

        /// <summary>
        /// 是否存储对话历史
        /// </summary>
        public bool StoreConversationHistory { get; set; } = true;

        /// <summary>
        /// 是否允许从对话中学习
        /// </summary>
        public bool AllowLearningFromInteractions { get; set; } = true;

        /// <summary>
        /// 自定义设置
        /// </summary>
        public Dictionary<string, object> CustomSettings { get; set; } = new();
    }
}
