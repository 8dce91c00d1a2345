namespace Sydario.IntelligentRouting.Tools;

/// <summary>
/// 工具分类枚举
/// </summary>
public enum ToolCategory
{
    /// <summary>
    /// 模型管理工具
    /// </summary>
    ModelManagement,
    
    /// <summary>
    /// 系统管理工具
    /// </summary>
    SystemManagement,
    
    /// <summary>
    /// 推理工具
    /// </summary>
    Inference,
    
    /// <summary>
    /// 数据库工具
    /// </summary>
    Database,
    
    /// <summary>
    /// 文件操作工具
    /// </summary>
    FileOperation,
    
    /// <summary>
    /// 网络工具
    /// </summary>
    Network,
    
    /// <summary>
    /// 配置工具
    /// </summary>
    Configuration,
    
    /// <summary>
    /// 监控工具
    /// </summary>
    Monitoring,
    
    /// <summary>
    /// 数据处理工具（文档识别等）
    /// </summary>
    DataProcessing,
    
    /// <summary>
    /// 记忆工具
    /// </summary>
    Memory,
    
    /// <summary>
    /// 核心工具（上下文构建等）
    /// </summary>
    Core,
    
    /// <summary>
    /// 数据检索工具
    /// </summary>
    Data,
    
    /// <summary>
    /// 知识库检索与统计工具
    /// </summary>
    DataSearch,
    
    /// <summary>
    /// 媒体工具（图片生成）
    /// </summary>
    Media,

    /// <summary>
    /// 系统工具（图片编辑）
    /// </summary>
    SystemTools,

    /// <summary>
    /// 其他
    /// </summary>
    Other
}
