using System.Collections.Generic;

namespace Sydario.ModelTraining.API;

#if false // older duplicate of TrainingData in CreateTrainingTaskRequest.cs, the fuller copy, which builds
/// <summary>
/// 训练数据
/// </summary>
public class TrainingData
{
    /// <summary>
    /// 输入数据
    /// </summary>
    public string[] Inputs { get; set; } = new string[0];
    
    /// <summary>
    /// 标签数据
    /// </summary>
    public string[] Labels { get; set; } = new string[0];
    
    /// <summary>
    /// 特征数据（用于数值型模型）
    /// </summary>
    public float[][] Features { get; set; } = new float[0][];
    
    /// <summary>
    /// 数据源类型
    /// </summary>
    public DataSourceType SourceType { get; set; } = DataSourceType.InMemory;
    
    /// <summary>
    /// 数据格式
    /// </summary>
    public DataFormat Format { get; set; } = DataFormat.Json;
    
    /// <summary>
    /// 数据元数据
    /// </summary>
    public Dictionary<string, object> Metadata { get; set; } = new();
}
#endif

/// <summary>
/// 验证数据
/// </summary>
public class ValidationData
{
    /// <summary>
    /// 输入数据
    /// </summary>
    public string[] Inputs { get; set; } = new string[0];
    
    /// <summary>
    /// 期望输出
    /// </summary>
    public string[] ExpectedOutputs { get; set; } = new string[0];
    
    /// <summary>
    /// 特征数据
    /// </summary>
    public float[][] Features { get; set; } = new float[0][];
}

/// <summary>
/// 数据源类型
/// </summary>
public enum DataSourceType
{
    /// <summary>
    /// 内存数据
    /// </summary>
    InMemory,
    
    /// <summary>
    /// 文件
    /// </summary>
    File,
    
    /// <summary>
    /// 数据库
    /// </summary>
    Database,
    
    /// <summary>
    /// URL
    /// </summary>
    Url,
    
    /// <summary>
    /// 流
    /// </summary>
    Stream,

    /// <summary>
    /// 用户上传
    /// </summary>
    UserUploaded
}

/// <summary>
/// 数据格式
/// </summary>
public enum DataFormat
{
    /// <summary>
    /// JSON格式
    /// </summary>
    Json,
    
    /// <summary>
    /// CSV格式
    /// </summary>
    Csv,
    
    /// <summary>
    /// TSV格式
    /// </summary>
    Tsv,
    
    /// <summary>
    /// XML格式
    /// </summary>
    Xml,
    
    /// <summary>
    /// 纯文本格式
    /// </summary>
    Text,
    
    /// <summary>
    /// 二进制格式
    /// </summary>
    Binary
}
