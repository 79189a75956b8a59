/*
 * Shapes the JSON bodies for sending, revoking and editing messages, and for a hash-keyed upload
 * handshake that reports chunking and per-part progress. The upload-image result has path, width
 * and height fields that line up with the ones ChatImageRequest sends.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Models;

/// <summary>
/// Width and height fall back to 240 by 180 when a caller omits them, so a request can be built
/// from just the receiver and the path.
/// </summary>
public sealed record SendImageRequest(
    [property: JsonPropertyName("receiver_id")] int ReceiverId,
    [property: JsonPropertyName("receiver_type")] int ReceiverType,
    [property: JsonPropertyName("image_path")] string ImagePath,
    [property: JsonPropertyName("width")] int Width = 240,
    [property: JsonPropertyName("height")] int Height = 180);

public sealed record MessageRevokeRequest(
    [property: JsonPropertyName("record_id")] long RecordId);

public sealed record MessageEditRequest(
    [property: JsonPropertyName("record_id")] long RecordId,
    [property: JsonPropertyName("content")] string Content);

/// <summary>
/// Size is a long, so files past the 2 GiB int limit can still be described.
/// </summary>
public sealed record UploadInitRequest(
    [property: JsonPropertyName("hash")] string Hash,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("size")] long Size);

public sealed record UploadInitResponse(
    [property: JsonPropertyName("hash")] string Hash,
    [property: JsonPropertyName("chunked")] bool Chunked,
    [property: JsonPropertyName("chunk_size")] int ChunkSize,
    [property: JsonPropertyName("total_chunks")] int TotalChunks,
    [property: JsonPropertyName("upload_id")] string UploadId,
    [property: JsonPropertyName("done")] bool Done);

public sealed record UploadPartResponse(
    [property: JsonPropertyName("percent")] int Percent,
    [property: JsonPropertyName("done")] bool Done);

public sealed record UploadImageResponse(
    [property: JsonPropertyName("original_path")] string OriginalPath,
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height);

/// <summary>
/// QuoteId defaults to 0 rather than null, unlike SendTextRequest, so an unquoted image carries 0
/// in quote_id. AtUserIds has no ignore attribute, so whether a null array is written depends on
/// the serializer options.
/// </summary>
public sealed record ChatImageRequest(
    [property: JsonPropertyName("receiver_id")] int ReceiverId,
    [property: JsonPropertyName("receiver_type")] int ReceiverType,
    [property: JsonPropertyName("image_path")] string ImagePath,
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height,
    [property: JsonPropertyName("quote_id")] long QuoteId = 0,
    [property: JsonPropertyName("at_user_ids")] int[]? AtUserIds = null);

public sealed record ChatImageResponse();
