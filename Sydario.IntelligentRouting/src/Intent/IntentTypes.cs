using System;
using System.Collections.Generic;

namespace Sydario.IntelligentRouting.Intent;

/// <summary>
/// 意图分析结果
/// </summary>
public class IntentAnalysisResult
{
    /// <summary>
    /// 主要意图类型
    /// </summary>
    public IntentType PrimaryIntent { get; set; }
    
    /// <summary>
    /// 次要意图类型
    /// </summary>
    public IntentType[] SecondaryIntents { get; set; } = Array.Empty<IntentType>();
    
    /// <summary>
    /// 置信度 (0.0 - 1.0)
    /// </summary>
    public float Confidence { get; set; }
    
    /// <summary>
    /// 提取的实体
    /// </summary>
    public Dictionary<string, object> ExtractedEntities { get; set; } = new();
    
    /// <summary>
    /// 是否需要进一步分析
    /// </summary>
    public bool RequiresFurtherAnalysis { get; set; }
    
    /// <summary>
    /// 分析推理过程
    /// </summary>
    public string Reasoning { get; set; } = string.Empty;
}

/// <summary>
/// 提取的信息
/// </summary>
public class ExtractedInformation
{
    /// <summary>
    /// 情感分析
    /// </summary>
    public SentimentAnalysis? Sentiment { get; set; }
    
    /// <summary>
    /// 实体识别
    /// </summary>
    public Dictionary<string, object> Entities { get; set; } = new();
    
    /// <summary>
    /// 关键词
    /// </summary>
    public string[] Keywords { get; set; } = Array.Empty<string>();
    
    /// <summary>
    /// 检测到的语言
    /// </summary>
    public string DetectedLanguage { get; set; } = "zh-CN";
    
    /// <summary>
    /// 意图相关的参数
    /// </summary>
    public Dictionary<string, object> IntentParameters { get; set; } = new();
}

/// <summary>
/// 情感分析结果
/// </summary>
public class SentimentAnalysis
{
    /// <summary>
    /// 情感类型
    /// </summary>
    public SentimentType Type { get; set; }
    
    /// <summary>
    /// 情感强度 (0.0 - 1.0)
    /// </summary>
    public float Intensity { get; set; }
    
    /// <summary>
    /// 情感置信度
    /// </summary>
    public float Confidence { get; set; }
}
