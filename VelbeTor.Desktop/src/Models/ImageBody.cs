/*
 * Image URL, width, height and a long size; with no attributes, JSON names follow the serializer
 * options.
 */
namespace VelbeTor.Desktop.Models;

/// <summary>图片消息 JSON body。</summary>
public sealed class ImageBody
{
    public string Url { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public long Size { get; set; }
}
