/*
 * Builds the view for one segment of a mixed text-and-image message, where a single control holds
 * both a text block and an image thumbnail and the IsText and IsImage bindings decide which one
 * shows. The thumbnail shows placeholder text until ImageSource is set, and taps on it go to
 * OnMixedImageTapped.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace VelbeTor.Desktop.Views;

public partial class MessagesPage : UserControl
{
    /// <summary>图文混排消息的分段容器（纵向排列，间距 6）。</summary>
    static Control BuildMixedSegmentsPanel() => new StackPanel { Spacing = 6 };

    /// <summary>图文混排消息的单个分段：文字段，或可点击查看原图的图片缩略图。</summary>
    Control BuildMixedSegment()
    {
        // A Panel stacks its children on top of each other, so the visibility bindings are what
        // keep text and image from overlapping.
        var root = new Panel();

        // 文字段
        var text = new LinkedMessageText
        {
            TextWrapping = TextWrapping.Wrap,
            ContextFlyout = null,
            ContextMenu = null,
        };
        // These bindings have no explicit source, so they read from the segment item set as this
        // control's DataContext.
        text.Bind(Visual.IsVisibleProperty, new Binding("IsText"));
        text.Bind(LinkedMessageText.MessageProperty, new Binding("Text"));
        root.Children.Add(text);

        // 图片段：圆角缩略图，点击查看原图
        var imageFrame = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 80d,
            MinHeight = 50d,
            MaxWidth = 260d,
            MaxHeight = 300d,
            CornerRadius = new CornerRadius(8d),
            ClipToBounds = true,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        imageFrame.Bind(Visual.IsVisibleProperty, new Binding("IsImage"));
        ToolTip.SetTip(imageFrame, "点击查看原图");
        // Listening for both Direct and Bubble routing catches taps on the frame itself and taps
        // that bubble up from the placeholder or image inside it.
        imageFrame.AddHandler(InputElement.TappedEvent, OnMixedImageTapped,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        root.Children.Add(imageFrame);

        var imagePanel = new Panel();
        imageFrame.Child = imagePanel;

        // 图片尚未加载时的占位文字
        var placeholder = new TextBlock
        {
            Text = "查看图片",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // IsNull returns true for a null ImageSource, so the placeholder hides as soon as an image
        // source is assigned.
        placeholder.Bind(Visual.IsVisibleProperty,
            new Binding("ImageSource") { Converter = ObjectConverters.IsNull });
        imagePanel.Children.Add(placeholder);

        // Uniform keeps the picture's aspect ratio inside the frame's 260 by 300 maximum size.
        var image = new Image { Stretch = Stretch.Uniform };
        image.Bind(Image.SourceProperty, new Binding("ImageSource"));
        imagePanel.Children.Add(image);

        return root;
    }
}
