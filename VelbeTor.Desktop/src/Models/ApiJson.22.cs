using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Models;

/// <summary>
/// 与 HTTP API 1:1 的 JSON 序列化上下文。
/// 字段命名统一为 snake_case。
/// </summary>
public sealed partial class ApiJson : JsonSerializerContext
{
}
