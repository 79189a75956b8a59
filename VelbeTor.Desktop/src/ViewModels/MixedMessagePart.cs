/*
 * Turns the mixed_items of a text-and-image message into an ordered list of display parts, each
 * one a text or an image segment. Text content is unescaped, and image content is kept as given.
 * Thumbnail is an observable bitmap slot that this file never assigns.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using VelbeTor.Desktop.Models;
using VelbeTor.Desktop.Services;

namespace VelbeTor.Desktop.ViewModels;

public sealed partial class MixedMessagePart : ObservableObject
{
    [ObservableProperty] private Avalonia.Media.Imaging.Bitmap? _thumbnail;

    public MixedMessagePart(bool isImage, string value)
    {
        IsImage = isImage;
        Value = value;
    }

    public bool IsImage { get; }
    public bool IsText => !IsImage;
    public string Value { get; }

    /// <summary>
    /// extraType 3 图文混排（{"mixed_items":[{"type":"1|3","content":"..."}]}）→ 文本 / 图片段列表
    /// （type 后端擦洗为字符串常量 "1"/"3"，按旧客户端兼容也认数字）。
    /// </summary>
    internal static IReadOnlyList<MixedMessagePart> From(List<ExtraMixedItem>? items)
    {
        if (items is null)
        {
            return Array.Empty<MixedMessagePart>();
        }
        var parts = new List<MixedMessagePart>(items.Count);
        foreach (var item in items)
        {
            // Null entries and entries with empty content are skipped.
            var content = item?.Content;
            if (string.IsNullOrEmpty(content))
            {
                continue;
            }
            // Type is a JSON element, so both forms are accepted: "1" or "text" gives 1, and "3"
            // or "image" gives 3. Any Int32 number passes through unchanged; other strings and
            // value kinds give 0.
            var kind = item!.Type.ValueKind switch
            {
                System.Text.Json.JsonValueKind.Number when item.Type.TryGetInt32(out var n) => n,
                System.Text.Json.JsonValueKind.String => item.Type.GetString() switch
                {
                    "text" or "1" => 1,
                    "image" or "3" => 3,
                    _ => 0,
                },
                _ => 0,
            };
            // Only kinds 1 and 3 produce parts. A number such as 2 is dropped, so the result can
            // be shorter than items, or even empty.
            switch (kind)
            {
                case 1:
                    parts.Add(new MixedMessagePart(false, MessageText.Unescape(content)));
                    break;
                case 3:
                    parts.Add(new MixedMessagePart(true, content));
                    break;
            }
        }
        return parts;
    }
}
