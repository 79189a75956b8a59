using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Models;

/// <summary>
/// 服务器把 extra / quote 当 JSON 对象发来，客户端按原文字符串保存，用时再解析（MessageText.ParseExtra / ParseQuote）。
/// </summary>
public sealed class RawJsonStringConverter : JsonConverter<string>
{
    /// <summary>Lets Read see null too, so the property is "" rather than null.</summary>
    public override bool HandleNull => true;

    /// <summary>
    /// A JSON string is taken as it is and null reads as "". An object or array keeps its raw text,
    /// e.g. {"content":"hi"}.
    /// </summary>
    public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null) return "";
        if (reader.TokenType == JsonTokenType.String) return reader.GetString() ?? "";
        using var document = JsonDocument.ParseValue(ref reader);
        return document.RootElement.GetRawText();
    }

    /// <summary>Written as a JSON string, which Read takes back unchanged.</summary>
    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        => writer.WriteStringValue(value);
}
