namespace Sydario.App.Models
{
    /// <summary>
    /// 模型类别枚举
    /// </summary>
    public enum ModelCategory
    {
        /// <summary>路由模型（向量检索、模型路由）</summary>
        Routing,
        /// <summary>功能模型（Chat、CodeGen、Translation、ImageGen）</summary>
        Functional
    }
}

namespace Sydario.App.Services
{
    /// <summary>
    /// 模型类型枚举
    /// </summary>
    public enum ModelType
    {
        /// <summary>
        /// Used with ModelCapability and ModelSizeRange to classify and filter models.
        /// </summary>
        Chat,
        Code,
        Image,
        Embedding,
        Multimodal
    }

    /// <summary>
    /// 模型能力枚举
    /// </summary>
    public enum ModelCapability
    {
        TextGeneration,
        CodeGeneration,
        ImageGeneration,
        Translation,
        Summarization,
        QuestionAnswering,
        ChatCompletion
    }

    /// <summary>
    /// 模型大小范围枚举
    /// </summary>
    public enum ModelSizeRange
    {
        /// <summary>
        /// Size ranges are in GB. For example, a 6GB model falls in Medium and a 20GB model in
        /// ExtraLarge.
        /// </summary>
        Small,      // < 4GB
        Medium,     // 4GB - 8GB
        Large,      // 8GB - 16GB
        /// <summary>
        /// The shown bounds leave exactly 4, 8 and 16GB ambiguous. Check the classifier before
        /// relying on them.
        /// </summary>
        ExtraLarge  // > 16GB
    }
}
