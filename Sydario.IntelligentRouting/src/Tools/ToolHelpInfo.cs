using System;
using System.Collections.Generic;

namespace Sydario.IntelligentRouting.Tools
{
    /// <summary>
    /// 工具帮助信息类
    /// </summary>
    public class ToolHelpInfo
    {
        /// <summary>
        /// 工具名称
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// 工具描述
        /// </summary>
        public string Description { get; set; }
        
        /// <summary>
        /// 使用示例
        /// </summary>
        public string[] Examples { get; set; }
        
        /// <summary>
        /// 参数说明
        /// </summary>
        public Dictionary<string, string> ParameterDescriptions { get; set; }
        
        /// <summary>
        /// 注意事项
        /// </summary>
        public string[] Notes { get; set; }
        
        /// <summary>
        /// 相关工具
        /// </summary>
        public string[] RelatedTools { get; set; }
        
        /// <summary>
        /// 初始化ToolHelpInfo实例
        /// </summary>
        public ToolHelpInfo()
        {
            // All text is set to empty and all collections to empty, so help can be rendered even
            // when a tool fills in only some fields.
            Name = string.Empty;
            Description = string.Empty;
            Examples = Array.Empty<string>();
            ParameterDescriptions = new Dictionary<string, string>();
            Notes = Array.Empty<string>();
            RelatedTools = Array.Empty<string>();
        }
    }
}
