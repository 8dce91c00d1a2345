namespace Sydario.IntelligentRouting.Tools
{
    /// <summary>
    /// 工具参数验证结果类
    /// </summary>
    public class ToolParameterValidationResult
    {
        /// <summary>
        /// 验证是否成功
        /// </summary>
        public bool IsValid { get; set; }
        
        /// <summary>
        /// 错误消息
        /// </summary>
        public string ErrorMessage { get; set; }
        
        /// <summary>
        /// 初始化ToolParameterValidationResult实例
        /// </summary>
        public ToolParameterValidationResult()
        {
            // Defaults to failure with an empty message, so an unfilled result never reads as
            // valid.
            IsValid = false;
            ErrorMessage = string.Empty;
        }
    }
}
