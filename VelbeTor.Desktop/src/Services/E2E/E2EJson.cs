using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Services.E2E;

[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    PropertyNameCaseInsensitive = true,
    NumberHandling = JsonNumberHandling.AllowReadingFromString)]
[JsonSerializable(typeof(E2EPayload))]
[JsonSerializable(typeof(E2EMessageRecord))]
[JsonSerializable(typeof(E2EPendingRequest))]
[JsonSerializable(typeof(E2EOutboxItem))]
[JsonSerializable(typeof(E2EConversationMeta))]
[JsonSerializable(typeof(E2ENoticeList))]
[JsonSerializable(typeof(E2EDeviceDates))]
[JsonSerializable(typeof(E2EPreview))]
[JsonSerializable(typeof(E2EPlaceholderExtra))]
[JsonSerializable(typeof(WsE2EEventPayload))]
[JsonSerializable(typeof(WsE2ELogPayload))]
public sealed partial class E2EJson : JsonSerializerContext
{
}
