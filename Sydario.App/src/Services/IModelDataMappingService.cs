using WslContainerd.Ollama;



namespace Sydario.App.Services
{
    /// <summary>
    /// 模型数据映射服务接口
    /// 提供Evolux.Core.Models与App.Models.ModelManagement之间的转换功能
    /// </summary>
    public interface IModelDataMappingService
    {
        /// <summary>
        /// 将Evolux.Core.Models.ModelConfiguration转换为App.Models.ModelManagement.ModelInfo
        /// </summary>
        /// <param name="config">Core层模型配置</param>
        /// <returns>App层模型信息</returns>
        Components.ModelManagement.ModelInfo ConvertToModelInfo(Sydario.ModelManagement.Models.ModelConfiguration config);

        /// <summary>
        /// 将App.Models.ModelManagement.ModelInfo转换为Evolux.Core.Models.ModelConfiguration
        /// </summary>
        /// <param name="modelInfo">App层模型信息</param>
        /// <returns>Core层模型配置</returns>
        Sydario.ModelManagement.Models.ModelConfiguration ConvertToModelConfiguration(Components.ModelManagement.ModelInfo modelInfo);

        /// <summary>
        /// 将Evolux.Core.Models.ModelConfiguration集合转换为App.Models.ModelManagement.ModelInfo集合
        /// </summary>
        /// <param name="configs">Core层模型配置集合</param>
        /// <returns>App层模型信息集合</returns>
        List<Components.ModelManagement.ModelInfo> ConvertToModelInfoList(IEnumerable<Sydario.ModelManagement.Models.ModelConfiguration> configs);

        /// <summary>
        /// 将Evolux.Core.Interfaces.IntegrityVerificationResult转换为App.Models.ModelManagement.ValidationResult
        /// </summary>
        /// <param name="verificationResult">Core层验证结果</param>
        /// <returns>App层验证结果</returns>
        Components.ModelManagement.ValidationResult ConvertToValidationResult(Sydario.ModelManagement.Interfaces.IntegrityVerificationResult verificationResult);

        /// <summary>
        /// 将Evolux.Core.Interfaces.IntegrityVerificationResult集合转换为App.Models.ModelManagement.ValidationResult集合
        /// </summary>
        /// <param name="verificationResults">Core层验证结果集合</param>
        /// <returns>App层验证结果集合</returns>
        List<Components.ModelManagement.ValidationResult> ConvertToValidationResultList(IEnumerable<Sydario.ModelManagement.Interfaces.IntegrityVerificationResult> verificationResults);
    }
}
