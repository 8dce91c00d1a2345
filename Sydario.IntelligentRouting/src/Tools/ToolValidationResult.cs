/*
 * Holds the outcome of a tool's parameter validation; EnhancedToolExecutor runs a tool only when
 * IsValid is true, and then passes it ValidatedParameters.
 */
using System;
using System.Collections.Generic;

namespace Sydario.IntelligentRouting.Tools
{
    /// <summary>
    /// 工具参数验证结果类
    /// </summary>
    public class ToolValidationResult
    {
        /// <summary>
        /// 验证是否成功
        /// </summary>
        public bool IsValid { get; set; }
        
        /// <summary>
        /// 错误消息数组
        /// </summary>
        public string[] ErrorMessages { get; set; }
        
        /// <summary>
        /// 警告消息数组
        /// </summary>
        public string[] WarningMessages { get; set; }
        
        /// <summary>
        /// 验证后的参数
        /// </summary>
        public Dictionary<string, object> ValidatedParameters { get; set; }
        
        /// <summary>
        /// 初始化ToolValidationResult实例
        /// </summary>
        public ToolValidationResult()
        {
            // Starts invalid, so a validator must set IsValid explicitly for the call to proceed.
            IsValid = false;
            ErrorMessages = Array.Empty<string>();
            WarningMessages = Array.Empty<string>();
            // The empty default means a validator that never sets this passes no parameters to the
            // tool.
            ValidatedParameters = new Dictionary<string, object>();
        }
    }
}
