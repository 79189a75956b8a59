/*
 * Builds, entirely in code, the visual tree for one chat message row, with every visible value and
 * flag bound to the row's data context and not set directly. Reusable menu items for copy and chat
 * commands come from two local helpers, and command bindings reach the page-level chat commands
 * through the control named "Root". Content views are composed inside out: the bubble holds one
 * overlay panel of per-kind views, the bubble sits in a column beside the avatar, and the row
 * stacks a date divider, a system notice and that body. Pointer and menu events go to page
 * handlers declared outside this method.
 */
namespace VelbeTor.Desktop.Views;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using VelbeTor.Desktop.ViewModels;
using Lumen.UI.Controls;
using Lumen.UI.Icons;

public partial class MessagesPage : UserControl
{
    /// <summary>
    /// Returns a fresh tree on each call; bindings without an explicit Source resolve against
    /// whatever data context the returned row inherits, so one call produces a row usable for any
    /// message object.
    /// </summary>
    private Control BuildMessageItem()
    {
        // Looked up once and captured by CommandItem, so every command binding reads through the
        // page's own DataContext rather than the message's.
        var root = this.FindControl<Control>("Root");

        // A new MenuItem per call is needed because a control can have only one parent, and both
        // the system notice menu and the bubble menu need their own copy.
        MenuItem CopyItem()
        {
            var copy = new MenuItem
            {
                Header = "复制",
                [!Visual.IsVisibleProperty] = new Binding("CanCopy"),
            };
            copy.Click += OnCopyMessage;
            return copy;
        }

        // The command comes from the page's Chat object, found by walking
        // "DataContext.Chat.<command>" from root, while the empty Binding for CommandParameter
        // passes the message itself, so one shared command knows which message it acts on.
        MenuItem CommandItem(string header, string? visibleWhen, string command)
        {
            var menuItem = new MenuItem
            {
                Header = header,
                [!MenuItem.CommandProperty] = new Binding($"DataContext.Chat.{command}") { Source = root },
                [!MenuItem.CommandParameterProperty] = new Binding(),
            };
            // A null visibleWhen leaves the item always visible, which is how the delete-for-me
            // entry appears on every message.
            if (visibleWhen != null)
                menuItem[!Visual.IsVisibleProperty] = new Binding(visibleWhen);
            return menuItem;
        }

        // Shown only when the row's ShowDateDivider is true; its text comes from DateDividerText.
        var divider = new Border
        {
            Classes = { "divider" },
            [!Visual.IsVisibleProperty] = new Binding("ShowDateDivider"),
            Child = new TextBlock
            {
                Classes = { "caption", "tertiary" },
                [!TextBlock.TextProperty] = new Binding("DateDividerText"),
            },
        };

        // System messages use this centred pill instead of the bubble, and its menu offers only
        // copy and delete-for-me.
        var systemNotice = new Border
        {
            [!Visual.IsVisibleProperty] = new Binding("IsSystem"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 4),
            BorderThickness = new Thickness(1),
            ContextMenu = new ContextMenu
            {
                Items =
                {
                    CopyItem(),
                    CommandItem("仅为我删除", null, "DeleteForMeCommand"),
                },
            },
            Child = new TextBlock
            {
                Classes = { "caption", "secondary" },
                [!TextBlock.TextProperty] = new Binding("Content"),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 480,
                TextAlignment = TextAlignment.Center,
            },
        };
        // Binding to the resource observable instead of assigning a brush lets the colours follow
        // later resource changes, such as a theme switch, resolved from the notice's place in the
        // tree.
        systemNotice.Bind(Border.BackgroundProperty, systemNotice.GetResourceObservable("Lumen.Brush.Surface"));
        systemNotice.Bind(Border.BorderBrushProperty, systemNotice.GetResourceObservable("Lumen.Brush.Border"));

        // The column stays 36 wide plus a 12 right margin whenever ShowAvatarColumn is true, even
        // when the avatar inside is hidden, so later messages in a group line up under the first.
        var avatarColumn = new Panel
        {
            Width = 36,
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Top,
            [!Visual.IsVisibleProperty] = new Binding("ShowAvatarColumn"),
            Children =
            {
                new Avatar
                {
                    // Drawn only on the first message of a group; DisplayName and Source both bind
                    // per message.
                    Size = 36,
                    [!Visual.IsVisibleProperty] = new Binding("IsGroupStart"),
                    [!Avatar.DisplayNameProperty] = new Binding("SenderName"),
                    [!Avatar.SourceProperty] = new Binding("SenderAvatar"),
                },
            },
        };

        // The body grid's flow direction follows IsMine through a converter; fixing LeftToRight
        // here keeps the name text itself from being mirrored when that direction flips.
        var senderName = new TextBlock
        {
            Classes = { "caption", "strong" },
            FlowDirection = FlowDirection.LeftToRight,
            HorizontalAlignment = HorizontalAlignment.Left,
            FontSize = 12.5,
            [!TextBlock.TextProperty] = new Binding("SenderName"),
            [!Visual.IsVisibleProperty] = new Binding("ShowSenderName"),
        };

        // Built once rather than through a helper because it appears only in the bubble menu;
        // visibility follows CanFavorite.
        var favoriteItem = new MenuItem
        {
            Header = "收藏消息",
            [!Visual.IsVisibleProperty] = new Binding("CanFavorite"),
        };
        favoriteItem.Click += OnFavoriteMessage;

        // Shares OnFileClick with the file button below, so menu download and clicking the file
        // tile run the same handler.
        var downloadItem = new MenuItem
        {
            Header = "下载",
            [!Visual.IsVisibleProperty] = new Binding("IsFile"),
        };
        downloadItem.Click += OnFileClick;

        // The negative margin lets this layer reach 15 past the panel on each side and 10 above
        // and below, so it can cover more than the content area.
        var sheen = new Border
        {
            Classes = { "sheen" },
            Margin = new Thickness(-15, -10, -15, -10),
        };
        // The accent sheen brush is resource-bound like the notice colours, so it tracks resource
        // changes.
        sheen.Bind(Border.BackgroundProperty, sheen.GetResourceObservable("DaldaRa.Brush.AccentSheen"));

        // The quote preview is trimmed to three wrapped lines with an ellipsis, so a long quoted
        // message cannot grow the bubble without limit.
        var quote = new Border
        {
            [!Visual.IsVisibleProperty] = new Binding("HasQuote"),
            Classes = { "quote" },
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Classes = { "caption", "strong" },
                        [!TextBlock.TextProperty] = new Binding("QuoteSenderName"),
                    },
                    new TextBlock
                    {
                        Classes = { "caption" },
                        [!TextBlock.TextProperty] = new Binding("QuoteText"),
                        TextWrapping = TextWrapping.Wrap,
                        MaxLines = 3,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    },
                },
            },
        };
        // Tapping the quote goes to OnQuoteTapped, whose behaviour is defined outside this method.
        quote.Tapped += OnQuoteTapped;

        // Clearing the control's own context menu and flyout leaves right-clicks to the bubble's
        // menu, so text messages get the same actions as every other kind.
        var messageText = new LinkedMessageText
        {
            ContextFlyout = null,
            ContextMenu = null,
            [!LinkedMessageText.MessageProperty] = new Binding("Content"),
            TextWrapping = TextWrapping.Wrap,
            [!Visual.IsVisibleProperty] = new Binding("IsText"),
        };

        // Each mixed part gets its panel from BuildMixedPartsPanel and its tree from
        // BuildMixedPartItem; the template ignores both arguments and relies on each item's data
        // context to fill the bindings.
        var mixedParts = new ItemsControl
        {
            [!Visual.IsVisibleProperty] = new Binding("IsMixed"),
            [!ItemsControl.ItemsSourceProperty] = new Binding("MixedParts"),
            ItemsPanel = new FuncTemplate<Panel?>(() => BuildMixedPartsPanel()),
            ItemTemplate = new FuncDataTemplate<MixedMessagePart>((_, _) => BuildMixedPartItem()),
        };

        // The frame's size comes from ImageWidth and ImageHeight, so the layout is reserved before
        // the thumbnail arrives.
        var imageFrame = new Panel
        {
            [!Visual.IsVisibleProperty] = new Binding("IsImage"),
            [!Layoutable.WidthProperty] = new Binding("ImageWidth"),
            [!Layoutable.HeightProperty] = new Binding("ImageHeight"),
            Cursor = new Cursor(StandardCursorType.Hand),
            Children =
            {
                new Skeleton
                {
                    // The IsNull converter shows this placeholder only while Thumbnail is null;
                    // the image border drawn after it covers the same area once a thumbnail is
                    // set.
                    CornerRadius = new CornerRadius(8),
                    [!Visual.IsVisibleProperty] = new Binding("Thumbnail") { Converter = ObjectConverters.IsNull },
                },
                new Border
                {
                    CornerRadius = new CornerRadius(8),
                    ClipToBounds = true,
                    Child = new Image
                    {
                        [!Image.SourceProperty] = new Binding("Thumbnail"),
                        Stretch = Stretch.UniformToFill,
                    },
                },
                new Border
                {
                    [!Visual.IsVisibleProperty] = new Binding("HasImageBadge"),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(8),
                    Padding = new Thickness(10, 3),
                    CornerRadius = new CornerRadius(10),
                    Background = new ImmutableSolidColorBrush(0xB3141826),
                    Child = new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("ImageBadgeText"),
                        FontSize = 11,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                    },
                },
            },
        };
        // Tap opens the full image through OnImageTapped, and the tooltip advertises that action.
        imageFrame.Tapped += OnImageTapped;
        ToolTip.SetTip(imageFrame, "点击查看原图");

        // Foreground is bound to the accent resource on the next line, the same way as the other
        // resource brushes.
        var fileIcon = new Icon
        {
            NameKey = "file-down",
            Width = 20,
            Height = 20,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        fileIcon.Bind(Icon.ForegroundProperty, fileIcon.GetResourceObservable("Lumen.Brush.Accent"));

        // The file name is capped at 260 wide with an ellipsis, keeping the size text beside the
        // icon visible for long names.
        var fileButton = new Button
        {
            [!Visual.IsVisibleProperty] = new Binding("IsFile"),
            Classes = { "ghost" },
            Padding = new Thickness(2),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Children =
                {
                    new Border
                    {
                        Classes = { "file-tile" },
                        Child = fileIcon,
                    },
                    new StackPanel
                    {
                        Children =
                        {
                            new TextBlock
                            {
                                Classes = { "body", "strong" },
                                [!TextBlock.TextProperty] = new Binding("FileName"),
                                TextTrimming = TextTrimming.CharacterEllipsis,
                                MaxWidth = 260,
                            },
                            new TextBlock
                            {
                                Classes = { "caption" },
                                Opacity = 0.75,
                                [!TextBlock.TextProperty] = new Binding("FileSizeText"),
                            },
                        },
                    },
                },
            },
        };
        // Same handler as the download menu item.
        fileButton.Click += OnFileClick;
        ToolTip.SetTip(fileButton, "下载文件");

        // The language label sits above the code text; the selectable text drops its own menus, as
        // messageText does, so right-click reaches the bubble menu.
        var codeBlock = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("IsCode"),
            Spacing = 4,
            Children =
            {
                new TextBlock
                {
                    Classes = { "caption" },
                    Opacity = 0.75,
                    [!TextBlock.TextProperty] = new Binding("CodeLanguage"),
                },
                new SelectableTextBlock
                {
                    Classes = { "mono" },
                    ContextFlyout = null,
                    ContextMenu = null,
                    [!TextBlock.TextProperty] = new Binding("Content"),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12.5,
                },
            },
        };

        // The label text comes from MediaLabel and clicks go to OnMediaClick.
        var mediaButton = new Button
        {
            [!Visual.IsVisibleProperty] = new Binding("IsMedia"),
            Classes = { "ghost" },
            [!ContentControl.ContentProperty] = new Binding("MediaLabel"),
        };
        mediaButton.Click += OnMediaClick;

        // Menu order is copy, reply, favourite, download, edit, recall and delete-for-me; each
        // gated item hides itself through its own flag. The six content views share one Panel, so
        // they overlap in place and only those whose kind flag is true render.
        var bubble = new Border
        {
            Classes = { "bubble" },
            [!Border.CornerRadiusProperty] = new Binding("BubbleCornerRadius"),
            FlowDirection = FlowDirection.LeftToRight,
            HorizontalAlignment = HorizontalAlignment.Left,
            ContextMenu = new ContextMenu
            {
                Items =
                {
                    CopyItem(),
                    CommandItem("回复", "CanReply", "ReplyCommand"),
                    favoriteItem,
                    downloadItem,
                    CommandItem("编辑", "CanEdit", "EditCommand"),
                    CommandItem("撤回", "CanRecall", "RecallCommand"),
                    CommandItem("仅为我删除", null, "DeleteForMeCommand"),
                },
            },
            Child = new Panel
            {
                Children =
                {
                    sheen,
                    new StackPanel
                    {
                        Spacing = 5,
                        Children =
                        {
                            quote,
                            new Panel
                            {
                                Children = { messageText, mixedParts, imageFrame, fileButton, codeBlock, mediaButton },
                            },
                            new TextBlock
                            {
                                Classes = { "caption" },
                                FontSize = 11,
                                [!TextBlock.TextProperty] = new Binding("TimeText"),
                                Opacity = 0.7,
                                HorizontalAlignment = HorizontalAlignment.Right,
                            },
                        },
                    },
                },
            },
        };
        // The "mine" and "image" classes switch on and off with IsMine and IsImage, letting styles
        // restyle the bubble without rebuilding it.
        bubble.BindClass("mine", new Binding("IsMine"), null);
        bubble.BindClass("image", new Binding("IsImage"), null);

        // Shown only when IsFailed is true, with FailureText as the message; its direction is
        // fixed like the sender name's.
        var failedStatus = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            [!Visual.IsVisibleProperty] = new Binding("IsFailed"),
            FlowDirection = FlowDirection.LeftToRight,
            HorizontalAlignment = HorizontalAlignment.Left,
            Children =
            {
                new Icon
                {
                    Kind = IconKind.AlertCircle,
                    Width = 12,
                    Height = 12,
                    Foreground = new ImmutableSolidColorBrush(0xFFDC2626),
                    VerticalAlignment = VerticalAlignment.Center,
                },
                new TextBlock
                {
                    Classes = { "caption" },
                    Foreground = new ImmutableSolidColorBrush(0xFFDC2626),
                    [!TextBlock.TextProperty] = new Binding("FailureText"),
                },
            },
        };

        // The text is fixed, not bound; only its visibility depends on IsImported.
        var importedNote = new TextBlock
        {
            Classes = { "caption", "tertiary" },
            FontSize = 11,
            Text = "从其他设备导入",
            [!Visual.IsVisibleProperty] = new Binding("IsImported"),
        };
        // Gives assistive tools the same label that is shown on screen.
        AutomationProperties.SetName(importedNote, "从其他设备导入");

        // Capped at 560 wide so long messages wrap rather than stretch across the page.
        var content = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Spacing = 5,
            MaxWidth = 560,
            Children = { senderName, bubble, failedStatus, importedNote },
        };
        // Column 1 is the star column of the "Auto,*" grid below, with the avatar in the
        // auto-sized column 0.
        Grid.SetColumn(content, 1);

        // Flow direction bound from IsMine through MineFlow lets one grid serve both own and
        // others' messages: when it flips, the grid's columns and the content's Left alignment
        // mirror with it.
        var body = new Grid
        {
            [!Visual.IsVisibleProperty] = new Binding("IsChatMessage"),
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            [!Visual.FlowDirectionProperty] = new Binding("IsMine") { Converter = ViewModels.Converters.MineFlow },
            Children = { avatarColumn, content },
        };

        // "!IsHidden" negates the flag, so hidden messages take no space; the notice and the chat
        // body are each gated by their own flags.
        var item = new StackPanel
        {
            Classes = { "msg" },
            [!Visual.IsVisibleProperty] = new Binding("!IsHidden"),
            Children = { divider, systemNotice, body },
        };
        // Classes bound here let row-level styles, such as spacing before a new group or a
        // highlight for the notification target, react to data without code.
        item.BindClass("groupStart", new Binding("IsGroupStart"), null);
        item.BindClass("notificationTarget", new Binding("IsNotificationTarget"), null);
        return item;
    }
}
