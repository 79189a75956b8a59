/*
 * Builds the message composer's attachment UI in code: a horizontal strip container, a fixed-width
 * attachment card, and a message text block. The card and text block get their content only
 * through bindings on paths under ConvertedInput, so they show whatever the inherited DataContext
 * holds once they are placed in the visual tree. Background brushes use dynamic resource keys, so
 * they follow theme changes. The card's remove button sends clicks to the page's
 * OnRemoveAttachment handler.
 */
using System.IO;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;

namespace VelbeTor.Desktop.Views;

public partial class MessagesPage : UserControl
{
    /// <summary>附件条容器：横向排列，间距 6。</summary>
    private Avalonia.Controls.StackPanel BuildAttachmentStrip()
    {
        // The strip is returned empty and shows nothing until cards are added as children.
        return new Avalonia.Controls.StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 6,
        };
    }

    /// <summary>附件缩略卡片：左 32px 方形图标位 + 中间两行文字 + 右侧移除按钮。</summary>
    private Avalonia.Controls.Border BuildAttachmentCard()
    {
        var card = new Avalonia.Controls.Border
        {
            Width = 224,
            Padding = new Avalonia.Thickness(7, 4),
            CornerRadius = new Avalonia.CornerRadius(8),
        };
        // This is a dynamic resource binding rather than a fixed brush, so the card repaints when
        // the brush resource changes.
        card.Bind(Avalonia.Controls.Border.BackgroundProperty,
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Lumen.Brush.SurfaceSubtle"));

        var grid = new Avalonia.Controls.Grid
        {
            ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("36,*,Auto"),
            ColumnSpacing = 6,
        };
        card.Child = grid;

        // 32×32 圆角色块：底层为文件图标，图片缩略图覆盖其上。
        var thumb = new Avalonia.Controls.Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new Avalonia.CornerRadius(5),
            ClipToBounds = true,
        };
        thumb.Bind(Avalonia.Controls.Border.BackgroundProperty,
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Lumen.Brush.Surface"));

        var thumbGrid = new Avalonia.Controls.Grid();
        thumb.Child = thumbGrid;

        thumbGrid.Children.Add(new Lumen.UI.Controls.Icon
        {
            Kind = Lumen.UI.Icons.IconKind.File,
            Width = 16,
            Height = 16,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        });

        var leftImage = new Avalonia.Controls.Image
        {
            Stretch = Avalonia.Media.Stretch.UniformToFill,
        };
        leftImage.Bind(Avalonia.Controls.Image.SourceProperty, new Avalonia.Data.Binding("ConvertedInput.AttachmentPreview"));
        // The image is added after the icon, so it draws on top. When AttachmentPreview is null,
        // the image renders nothing and the file icon stays visible.
        thumbGrid.Children.Add(leftImage);
        grid.Children.Add(thumb);

        var texts = new Avalonia.Controls.StackPanel
        {
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        Avalonia.Controls.Grid.SetColumn(texts, 1);

        // 标题绑当前附件展示名，过长时省略并以提示显示全名。
        var title = new Avalonia.Controls.TextBlock
        {
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        };
        title.Bind(Avalonia.Controls.TextBlock.TextProperty, new Avalonia.Data.Binding("ConvertedInput.AttachmentLabel"));
        // The same label is bound as the tooltip, so the full name can still be read after
        // ellipsis trimming.
        title.Bind(Avalonia.Controls.ToolTip.TipProperty, new Avalonia.Data.Binding("ConvertedInput.AttachmentLabel"));
        texts.Children.Add(title);

        var sub = new Avalonia.Controls.TextBlock
        {
            Classes = { "caption", "secondary" },
        };
        sub.Bind(Avalonia.Controls.TextBlock.TextProperty, new Avalonia.Data.Binding("ConvertedInput.AttachmentDetail"));
        texts.Children.Add(sub);
        grid.Children.Add(texts);

        var remove = new Avalonia.Controls.Button
        {
            Content = "×",
            Classes = { "ghost", "sm" },
        };
        Avalonia.Controls.Grid.SetColumn(remove, 2);
        remove.Click += OnRemoveAttachment;
        // The button only shows "×", so the automation name is built from the label, for example
        // "移除 report.pdf".
        remove.Bind(Avalonia.Automation.AutomationProperties.NameProperty,
            new Avalonia.Data.Binding("ConvertedInput.AttachmentLabel") { StringFormat = "移除 {0}" });
        grid.Children.Add(remove);

        return card;
    }

    /// <summary>消息正文文本。</summary>
    private Avalonia.Controls.TextBlock BuildMessageText()
    {
        // The text is not trimmed or wrapped, so long content extends on a single line.
        var content = new Avalonia.Controls.TextBlock
        {
            Margin = new Avalonia.Thickness(6, 4),
        };
        content.Bind(Avalonia.Controls.TextBlock.TextProperty,
            new Avalonia.Data.Binding("ConvertedInput.ContentDisplay"));
        return content;
    }
}
