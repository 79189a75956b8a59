#nullable disable

using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Services
{
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
    [JsonSerializable(typeof(ReleaseCheckResponse))]
    [JsonSerializable(typeof(ReleaseManifest))]
    public sealed partial class ReleaseJson : JsonSerializerContext
    {
    }
}
