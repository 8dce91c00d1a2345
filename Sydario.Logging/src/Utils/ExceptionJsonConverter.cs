using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sydario.Logging.Utils;

/// <summary>
/// 日志导出时把异常写成文本（类型、消息与堆栈），因为 System.Text.Json 无法序列化异常的 TargetSite。
/// </summary>
public sealed class ExceptionJsonConverter : JsonConverter<Exception>
{
    public override Exception? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.GetString() is { } text ? new Exception(text) : null;

    public override void Write(Utf8JsonWriter writer, Exception value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}
