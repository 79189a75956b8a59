/*
 * Encrypts attachments chunk by chunk through the native engine and prepares images for sending.
 * Seal gets a fresh key and prefix from the engine, then seals each ChunkSize slice together with
 * its index and a last flag. Open walks the ciphertext in ChunkSize + 16 byte steps and hands each
 * piece to OpenChunk with the same index and flag. PrepareImage decodes an image and builds a
 * thumbnail. It then keeps animations and panoramas as they are, or scales and re-encodes the rest
 * as JPEG, with Render and OrientationMatrix drawing upright pixels in both cases.
 */
using System.Text.Json.Nodes;
using SkiaSharp;

namespace VelbeTor.Desktop.Services.E2E;

/// <summary>
/// Attachments travel sealed by the engine's AEAD in fixed 64 KiB chunks, so the
/// server sees only ciphertext.
/// </summary>
public static class E2EAttachments
{
    /// <summary>
    /// Plaintext size of every chunk but the last; Open expects each full sealed chunk to be this
    /// plus 16 bytes.
    /// </summary>
    public const int ChunkSize = 64 * 1024;

    // Images are scaled down and re-encoded as JPEG, capping the short side at
    // 1440 px and the total at 4M pixels.
    private const int MaxShortSide = 1440;
    /// <summary>
    /// Caps width times height; PrepareImage applies whichever of this and MaxShortSide shrinks the
    /// image more.
    /// </summary>
    private const long MaxPixels = 4_000_000;
    private const int JpegQuality = 78;
    /// <summary>
    /// Applies to the raw JPEG bytes; the base64 string that Thumbnail returns is longer.
    /// </summary>
    private const int MaxThumbBytes = 8 * 1024;

    /// <summary>
    /// Seal a plaintext as a sequence of authenticated chunks. Everything runs
    /// in the engine so no KDF or AEAD code exists on the managed side.
    /// </summary>
    public static (byte[] Cipher, string Key, string Prefix) Seal(ReadOnlySpan<byte> plain)
    {
        // Every call gets new key material from the engine; the caller must keep the returned key
        // and prefix, as Open needs both.
        var material = E2EEngine.Stateless(new JsonObject{["action"] = "attachment_key"})!;
        var key = material["key"]!.GetValue<string>();
        var prefix = material["prefix"]!.GetValue<string>();

        var chunks = E2EPayloads.ChunkCount(plain.Length);
        using var output = new MemoryStream((int)E2EPayloads.CipherSize(plain.Length));
        for (long i = 0; i < chunks; i++)
        {
            var offset = (int)(i * ChunkSize);
            // Only the final slice can be shorter than ChunkSize: 100,000 bytes give slices of
            // 65,536 and 34,464.
            var slice = plain.Slice(offset, Math.Min(ChunkSize, plain.Length - offset));
            var part = E2EEngine.Stateless(new JsonObject
            {
                ["action"] = "attachment_seal_chunk",
                ["key"] = key,
                ["prefix"] = prefix,
                ["index"] = i,
                ["last"] = i == chunks - 1,
                ["data"] = Convert.ToBase64String(slice, Base64FormattingOptions.None),
            })!.GetValue<string>();
            output.Write(Convert.FromBase64String(part));
        }
        return (output.ToArray(), key, prefix);
    }

    public static byte[] Open(ReadOnlySpan<byte> cipher, string key, string prefix, long expectedSize)
    {
        // The length is checked before any chunk is opened, so a wrongly sized blob fails without
        // any engine calls.
        if (cipher.Length != E2EPayloads.CipherSize(expectedSize))
        {
            throw new E2EEngineException("附件密文长度不符");
        }
        using var output = new MemoryStream((int)expectedSize);
        long index = 0;
        int offset = 0;
        while (offset < cipher.Length)
        {
            var part = cipher.Slice(offset, Math.Min(ChunkSize + 16, cipher.Length - offset));
            // A chunk is last when a full-sized step from its start reaches or passes the end: for
            // a 100,032 byte cipher, the first piece is 65,552 bytes and not last, while the
            // second starts at 65,552, and 65,552 + 65,552 passes 100,032.
            output.Write(OpenChunk(part, key, prefix, index, offset + ChunkSize + 16 >= cipher.Length));
            offset += ChunkSize + 16;
            index++;
        }
        if (output.Length != expectedSize)
        {
            throw new E2EEngineException("附件解密后的长度不符");
        }
        return output.ToArray();
    }

    /// <summary>Opens one sealed chunk; <see cref="Open"/> and the media cache's decrypting stream both use it.</summary>
    public static byte[] OpenChunk(ReadOnlySpan<byte> part, string key, string prefix, long index, bool last)
        => Convert.FromBase64String(E2EEngine.Stateless(new JsonObject
        {
            ["action"] = "attachment_open_chunk",
            ["key"] = key,
            ["prefix"] = prefix,
            ["index"] = index,
            ["last"] = last,
            ["data"] = Convert.ToBase64String(part, Base64FormattingOptions.None),
        })!.GetValue<string>());

    /// <summary>
    /// Re-encode an image, applying its orientation and the size caps.
    /// </summary>
    public static E2EPreparedImage PrepareImage(byte[] original, string fileName)
    {
        using var encoded = SKData.CreateCopy(original);
        using var codec = SKCodec.Create(encoded) ?? throw new InvalidOperationException("无法识别的图片格式");
        var origin = codec.EncodedOrigin;
        // These origins turn the image a quarter turn, so the upright width and height are the
        // decoded ones swapped.
        var transposed = origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop
            or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
        var width = transposed ? codec.Info.Height : codec.Info.Width;
        var height = transposed ? codec.Info.Width : codec.Info.Height;
        if (width <= 0 || height <= 0)
        {
            throw new InvalidOperationException("无法识别的图片格式");
        }
        using var bitmap = SKBitmap.Decode(codec) ?? throw new InvalidOperationException("无法解码图片");

        // Animations and extreme panoramas travel untouched.
        var animated = codec.FrameCount > 1;
        // 3L keeps the product in long; an image whose long side is at least three times its short
        // side counts as a panorama.
        var panorama = Math.Max(width, height) >= 3L * Math.Min(width, height);

        var thumb = Thumbnail(bitmap, origin, width, height);

        if (animated || panorama)
        {
            // The original bytes go out unchanged, so the MIME type follows the decoded format,
            // and any format MimeOf does not list is named image/jpeg.
            return new E2EPreparedImage(original, width, height, MimeOf(codec.EncodedFormat), fileName, thumb);
        }

        // The smaller factor wins and is capped at 1, so small images are re-encoded but never
        // enlarged: 4000 by 3000 gives min(1440/3000 = 0.48, sqrt(4M/12M) ≈ 0.577) = 0.48, so the
        // result is 1920 by 1440.
        var factor = Math.Min(1.0, Math.Min(MaxShortSide / (double)Math.Min(width, height),
            Math.Sqrt(MaxPixels / (double)((long)width * height))));
        var targetWidth = Math.Max(1, (int)Math.Floor(width * factor));
        var targetHeight = Math.Max(1, (int)Math.Floor(height * factor));
        using var prepared = Render(bitmap, origin, width, height, targetWidth, targetHeight);
        using var image = SKImage.FromBitmap(prepared);
        using var jpeg = image.Encode(SKEncodedImageFormat.Jpeg, JpegQuality);
        // The output is always JPEG, so the extension is replaced; a blank name becomes image.jpg.
        var name = Path.ChangeExtension(string.IsNullOrWhiteSpace(fileName) ? "image" : fileName, ".jpg");
        return new E2EPreparedImage(jpeg.ToArray(), targetWidth, targetHeight, "image/jpeg", name, thumb);
    }

    /// <summary>
    /// Scales the long side to each edge in turn: 4000 by 3000 at edge 160 gives factor 0.04 and a
    /// 160 by 120 image. Returns null when even the 64 px, quality 40 try is too big or every
    /// encode fails.
    /// </summary>
    private static string? Thumbnail(SKBitmap source, SKEncodedOrigin origin, int width, int height)
    {
        // Stays under the 8 KiB cap, stepping down size and quality until it fits.
        foreach (var (edge, quality) in new[] { (160, 60), (128, 50), (96, 45), (64, 40) })
        {
            var factor = Math.Min(1.0, edge / (double)Math.Max(width, height));
            using var small = Render(source, origin, width, height,
                Math.Max(1, (int)(width * factor)), Math.Max(1, (int)(height * factor)));
            using var image = SKImage.FromBitmap(small);
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, quality);
            if (data is not null && data.Size <= MaxThumbBytes)
            {
                return Convert.ToBase64String(data.AsSpan());
            }
        }
        return null;
    }

    // Bakes the EXIF orientation into the pixels.
    private static SKBitmap Render(SKBitmap source, SKEncodedOrigin origin, int width, int height, int targetWidth, int targetHeight)
    {
        // The target is opaque and cleared to white first, so transparent parts of the source come
        // out white.
        var target = new SKBitmap(new SKImageInfo(targetWidth, targetHeight, SKColorType.Rgba8888, SKAlphaType.Opaque));
        using var canvas = new SKCanvas(target);
        canvas.Clear(SKColors.White);
        // Transforms apply in reverse order of these calls: a source point is first moved upright
        // by the orientation matrix, then scaled from width by height down to the target size.
        canvas.Scale((float)targetWidth / width, (float)targetHeight / height);
        var matrix = OrientationMatrix(origin, width, height);
        canvas.Concat(ref matrix);
        using var image = SKImage.FromBitmap(source);
        canvas.DrawImage(image, 0f, 0f, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), null);
        canvas.Flush();
        return target;
    }

    /// <summary>
    /// EXIF orientation as an affine matrix from source image space onto the
    /// upright output of the given size.
    /// </summary>
    internal static SKMatrix OrientationMatrix(SKEncodedOrigin origin, int width, int height) => origin switch
    {
        SKEncodedOrigin.TopRight => new SKMatrix(-1f, 0f, width, 0f, 1f, 0f, 0f, 0f, 1f),
        SKEncodedOrigin.BottomRight => new SKMatrix(-1f, 0f, width, 0f, -1f, height, 0f, 0f, 1f),
        SKEncodedOrigin.BottomLeft => new SKMatrix(1f, 0f, 0f, 0f, -1f, height, 0f, 0f, 1f),
        SKEncodedOrigin.LeftTop => new SKMatrix(0f, 1f, 0f, 1f, 0f, 0f, 0f, 0f, 1f),
        SKEncodedOrigin.RightTop => new SKMatrix(0f, -1f, width, 1f, 0f, 0f, 0f, 0f, 1f),
        SKEncodedOrigin.RightBottom => new SKMatrix(0f, -1f, width, -1f, 0f, height, 0f, 0f, 1f),
        SKEncodedOrigin.LeftBottom => new SKMatrix(0f, 1f, 0f, -1f, 0f, height, 0f, 0f, 1f),
        _ => SKMatrix.Identity,
    };

    private static string MimeOf(SKEncodedImageFormat format) => format switch
    {
        SKEncodedImageFormat.Png => "image/png",
        SKEncodedImageFormat.Gif => "image/gif",
        SKEncodedImageFormat.Webp => "image/webp",
        SKEncodedImageFormat.Bmp => "image/bmp",
        _ => "image/jpeg",
    };

    /// <summary>
    /// Goes by the lowercased extension alone; a missing or unlisted extension gives
    /// application/octet-stream.
    /// </summary>
    public static string GuessMime(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".mp4" => "video/mp4",
        ".mp3" => "audio/mpeg",
        ".m4a" => "audio/mp4",
        ".pdf" => "application/pdf",
        ".doc" => "application/msword",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xls" => "application/vnd.ms-excel",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".txt" => "text/plain",
        ".zip" => "application/zip",
        _ => "application/octet-stream",
    };
}

/// <summary>An image after re-encoding, ready to seal as an attachment.</summary>
public sealed record E2EPreparedImage(byte[] Data, int Width, int Height, string Mime, string Name, string? Thumb);
