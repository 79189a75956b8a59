/*
 * Holds the shared serializer settings and lenient single-property readers for parsed response
 * bodies. The readers return null for a missing property, a wrong value kind or a non-object body,
 * while Deserialize turns every failure into an invalid_response error.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BeltaRen.Internal;

internal static class Json
{
    /// <summary>
    /// AllowReadingFromString only affects deserialization; GetInt64 below still returns null for a
    /// number sent as a string.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.General)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = false,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    public static string? GetString(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    public static long? GetInt64(this JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v))
        {
            return null;
        }

        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var l))
        {
            return l;
        }

        // A fractional value such as 3600.5 fails TryGetInt64 and is truncated to 3600 here.
        return v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) ? (long)d : null;
    }

    public static T Deserialize<T>(JsonElement e)
    {
        try
        {
            // A JSON null body deserializes to null and is reported as an empty response.
            return e.Deserialize<T>(Options)
                ?? throw new BeltaRenException(ErrorCodes.InvalidResponse, $"Empty {typeof(T).Name} response.", innerException: null);
        }
        catch (JsonException ex)
        {
            throw new BeltaRenException(ErrorCodes.InvalidResponse, $"Malformed {typeof(T).Name} response.", innerException: ex);
        }
    }
}
