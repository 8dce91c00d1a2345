namespace Sydario.IntelligentRouting.Intent;

/// <summary>
/// 情感类型（目前只有默认值，代码未读取其它取值）
/// </summary>
public enum SentimentType
{
    Neutral
}
