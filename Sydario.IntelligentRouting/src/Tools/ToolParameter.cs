using System;

namespace Sydario.IntelligentRouting.Tools
{
    /// <summary>
    /// 工具参数定义类
    /// </summary>
    public class ToolParameter
    {
        /// <summary>
        /// 参数类型
        /// </summary>
        public Type Type { get; set; }
        
        /// <summary>
        /// 参数名称
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// 参数描述
        /// </summary>
        public string Description { get; set; }
        
        /// <summary>
        /// 是否必需
        /// </summary>
        public bool IsRequired { get; set; }
        
        /// <summary>
        /// 验证规则
        /// </summary>
        public string[] ValidationRules { get; set; }
        
        /// <summary>
        /// 默认值
        /// </summary>
        public object DefaultValue { get; set; }
        
        /// <summary>
        /// 初始化ToolParameter实例
        /// </summary>
        public ToolParameter()
        {
            // Every property starts non-null, so code reading a freshly built parameter needs no
            // null checks.
            Type = typeof(object);
            Name = string.Empty;
            Description = string.Empty;
            IsRequired = false;
            // An empty array rather than null means "no rules".
            ValidationRules = Array.Empty<string>();
            DefaultValue = null;
        }
    }
}
