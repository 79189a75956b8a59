/*
 * Builds the contacts screen entirely in code: a fixed 290-pixel list column and a detail column,
 * with every visible state and action bound by name to the page's data context. The left column
 * switches between friend sections, groups and friend requests through tab flags. The right column
 * stacks several detail panels, each shown by its own flag: person, group, request, add-friend and
 * create-group. The page registers itself as "Root" in a name scope, so bindings inside the
 * search-result card can reach past their rebound data context. Two handlers go beyond plain
 * bindings: Enter in the username box runs the user search, and the encryption button asks the
 * window's main view model to show group encryption status.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Lumen.UI.Controls;
using Lumen.UI.Icons;
using VelbeTor.Desktop.ViewModels;

namespace VelbeTor.Desktop.Views;

public partial class ContactsPage : UserControl
{
    /// <summary>
    /// The whole tree is built in code from the constructor, so each new page instance gets its own
    /// controls, name scope and resource entry.
    /// </summary>
    public ContactsPage()
    {
        // Runs once per instance. Resources.Add throws if the key already exists, so running it a
        // second time on the same page would fail at the resource step.
        InitializeLayout();
    }

    /// <summary>
    /// Builds the two columns as local trees (listBorder and detailPanel), places them in a grid,
    /// and only then attaches the name scope. Named lookups are therefore complete before the page
    /// is shown. The steps that depend on each other are the registration of "Root", the
    /// ElementName bindings that use it, and the SetNameScope/Complete pair at the end.
    /// </summary>
    private void InitializeLayout()
    {
        // Gives the page the same name it is registered under below. Bindings with ElementName =
        // "Root" look up this name to reach the page's own DataContext from inside a subtree whose
        // DataContext was replaced.
        Name = "Root";
        // The scope is created here so the page can register itself straight away, but it is
        // attached to the control only at the end of the method, after all children exist.
        var nameScope = new NameScope();
        // Without this registration, the two ElementName = "Root" bindings in the search-result
        // card would find no element, and the verify-message box and send-request button would
        // stay unbound.
        nameScope.Register("Root", this);

        // Stores the built object under the key "DirectoryPerson" in this page's resources, where
        // lookups from descendant controls can find it. Add throws on a duplicate key, which is
        // one reason the layout must be built only once.
        Resources.Add("DirectoryPerson", BuildDirectoryPersonResource());

        // The left column. Its right-edge-only border (0,0,1,0) draws the divider between list and
        // detail. Inside, a dock panel puts the search and tab header at the top, and the
        // remaining space goes to the overlaid list panel, because a DockPanel fills the rest with
        // its last child by default.
        var listBorder = new Border
        {
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = new DockPanel
            {
                Margin = new Thickness(12),
                Children =
                {
                    new StackPanel
                    {
                        // Docked to the top, so the header keeps its natural height and the list
                        // area below takes whatever height is left.
                        [DockPanel.DockProperty] = Dock.Top,
                        Spacing = 8,
                        Margin = new Thickness(0, 0, 0, 8),
                        Children =
                        {
                            new SearchBox
                            {
                                // The search text is bound to SearchText. Avalonia's TextBox Text
                                // binding defaults to two-way, so each keystroke reaches the view
                                // model, and that is where any filtering of the lists happens. The
                                // SegmentedControl below maps item order to SelectedTabIndex: 0
                                // for friends, 1 for groups, 2 for new friends. The badge uses the
                                // "!!" binding negation pair to turn the count into a boolean, so
                                // a count of 0 gives false and hides it, and a count of 3 gives
                                // true and shows "3".
                                PlaceholderText = "搜索好友和群聊",
                                [!TextBox.TextProperty] = new Binding("SearchText")
                            },
                            new SegmentedControl
                            {
                                [!SelectingItemsControl.SelectedIndexProperty] = new Binding("SelectedTabIndex"),
                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                Items =
                                {
                                    new SegmentedItem { Content = "好友" },
                                    new SegmentedItem { Content = "我的群聊" },
                                    new SegmentedItem
                                    {
                                        Content = new StackPanel
                                        {
                                            Orientation = Orientation.Horizontal,
                                            Spacing = 4,
                                            Children =
                                            {
                                                new TextBlock { Text = "新朋友" },
                                                new Badge
                                                {
                                                    Classes = { "danger" },
                                                    [!Badge.ContentProperty] = new Binding("PendingRequests.Count"),
                                                    [!Visual.IsVisibleProperty] = new Binding("!!PendingRequests.Count"),
                                                    Padding = new Thickness(5, 0, 5, 1)
                                                }
                                            }
                                        }
                                    }
                                }
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 6,
                                Children =
                                {
                                    new Button
                                    {
                                        // Action buttons for the detail column's add-friend and
                                        // create-group modes, plus refresh. The refresh button
                                        // carries only an icon, so the tooltip and the automation
                                        // name are its only text for mouse and screen-reader
                                        // users.
                                        Classes = { "ghost", "sm" },
                                        Content = "添加好友",
                                        [!Button.CommandProperty] = new Binding("PrepareAddFriendCommand")
                                    },
                                    new Button
                                    {
                                        Classes = { "ghost", "sm" },
                                        Content = "创建群聊",
                                        [!Button.CommandProperty] = new Binding("PrepareCreateGroupCommand")
                                    },
                                    new Button
                                    {
                                        Classes = { "ghost", "icon", "sm" },
                                        [ToolTip.TipProperty] = "刷新",
                                        [AutomationProperties.NameProperty] = "刷新",
                                        [!Button.CommandProperty] = new Binding("RefreshCommand"),
                                        Content = new Icon { Kind = IconKind.Refresh }
                                    }
                                }
                            }
                        }
                    },
                    new Panel
                    {
                        Children =
                        {
                            new ScrollViewer
                            {
                                // The three list views and the spinner share one Panel, so they
                                // all occupy the same space. Which view shows depends only on the
                                // IsFriendsTab, IsGroupsTab and IsRequestsTab flags; nothing in
                                // the layout keeps them exclusive. Horizontal scrolling is
                                // disabled so content is measured at the viewport width rather
                                // than growing sideways. The spinner is the last child, so it
                                // draws above whichever list is visible while IsLoading is true.
                                [!Visual.IsVisibleProperty] = new Binding("IsFriendsTab"),
                                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                Content = new StackPanel
                                {
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // "!FriendSections.Count" shows the empty-state
                                            // caption only when the count is zero: !0 is true,
                                            // while !4 is false and hides it. The ItemsControl
                                            // below renders each FriendSection through
                                            // BuildFriendSectionItem, and both controls are built
                                            // fresh for every item the template creates.
                                            Classes = { "caption", "secondary" },
                                            Text = "没有匹配的好友",
                                            [!Visual.IsVisibleProperty] = new Binding("!FriendSections.Count"),
                                            Margin = new Thickness(8)
                                        },
                                        new ItemsControl
                                        {
                                            [!ItemsControl.ItemsSourceProperty] = new Binding("FriendSections"),
                                            ItemTemplate = new FuncDataTemplate<ContactsViewModel.FriendSection>((_, _) => BuildFriendSectionItem())
                                        }
                                    }
                                }
                            },
                            new ScrollViewer
                            {
                                [!Visual.IsVisibleProperty] = new Binding("IsGroupsTab"),
                                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                Content = new StackPanel
                                {
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // Same empty-caption rule for groups: it is visible
                                            // only when Groups.Count is 0. Each group item is a
                                            // PersonViewModel rendered by BuildGroupItem.
                                            Classes = { "caption", "secondary" },
                                            Text = "没有匹配的群聊",
                                            [!Visual.IsVisibleProperty] = new Binding("!Groups.Count"),
                                            Margin = new Thickness(8)
                                        },
                                        new ItemsControl
                                        {
                                            [!ItemsControl.ItemsSourceProperty] = new Binding("Groups"),
                                            ItemTemplate = new FuncDataTemplate<PersonViewModel>((_, _) => BuildGroupItem())
                                        }
                                    }
                                }
                            },
                            new ScrollViewer
                            {
                                [!Visual.IsVisibleProperty] = new Binding("IsRequestsTab"),
                                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                Content = new StackPanel
                                {
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // Same rule for the requests tab, keyed on
                                            // FriendRequests.Count. This is a separate binding
                                            // from the PendingRequests.Count that drives the tab
                                            // badge, so the badge and this caption can follow
                                            // different collections.
                                            Classes = { "caption", "secondary" },
                                            Text = "没有新的好友申请",
                                            [!Visual.IsVisibleProperty] = new Binding("!FriendRequests.Count"),
                                            Margin = new Thickness(8)
                                        },
                                        new ItemsControl
                                        {
                                            [!ItemsControl.ItemsSourceProperty] = new Binding("FriendRequests"),
                                            ItemTemplate = new FuncDataTemplate<PersonViewModel>((_, _) => BuildRequestItem())
                                        }
                                    }
                                }
                            },
                            new Spinner
                            {
                                Size = 28,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center,
                                [!Visual.IsVisibleProperty] = new Binding("IsLoading")
                            }
                        }
                    }
                }
            }
        };
        // Binds the brush to an observable of the resource instead of reading it once, so the
        // divider updates whenever the resource changes, for example on a theme switch, and
        // resolves once the border joins a tree that defines the key.
        listBorder.Bind(Border.BorderBrushProperty, listBorder.GetResourceObservable("Lumen.Brush.BorderSubtle"));

        // Built outside the tree so its click handler can be attached before it is placed in the
        // group-detail encryption card. It has no Command, so the click handler is its only
        // action. The automation name gives assistive tools a fuller label than the short visible
        // text.
        var encryptionButton = new Button
        {
            Classes = { "outline", "sm" },
            [AutomationProperties.NameProperty] = "群聊端到端加密",
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new Icon
                    {
                        // This icon is chosen by string key through NameKey, unlike the other
                        // icons in the page, which use an IconKind value.
                        NameKey = "shield-check",
                        Width = 14,
                        Height = 14,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new TextBlock
                    {
                        Text = "查看加密状态",
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            }
        };
        // Handles Click for both direct and bubbling routes on this button. Because
        // handledEventsToo is not passed, the handler runs only while the event is still
        // unhandled.
        encryptionButton.AddHandler(Button.ClickEvent, OnGroupEncryption, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Kept in a variable so the Enter-key handler can be attached; it is then placed in column
        // 0 of the add-friend search grid. The text is bound two-way to SearchUsername, so the
        // view model already holds the typed value when Enter runs the search.
        var usernameBox = new TextBox
        {
            PlaceholderText = "用户名",
            [!TextBox.TextProperty] = new Binding("SearchUsername")
        };
        // Listens for KeyDown as it bubbles up from the box. Keys that the TextBox itself marks as
        // handled never reach OnSearchKeyDown, because handledEventsToo is not set.
        usernameBox.AddHandler(KeyDownEvent, OnSearchKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // The right column, placed in grid column 1. Its two children overlap: the empty state,
        // shown by HasNoSelection, and a scroll viewer whose stack holds every detail mode. Within
        // that stack each panel has its own visibility flag, so the order here only decides
        // top-to-bottom placement when more than one flag is true.
        var detailPanel = new Panel
        {
            [Grid.ColumnProperty] = 1,
            Children =
            {
                new EmptyState
                {
                    // Shown only while HasNoSelection is true. It sits under the scroll viewer,
                    // which is declared later and drawn above it.
                    Icon = IconKind.Contacts,
                    Title = "选择联系人或群聊",
                    VerticalAlignment = VerticalAlignment.Center,
                    [!Visual.IsVisibleProperty] = new Binding("HasNoSelection")
                },
                new ScrollViewer
                {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = new StackPanel
                    {
                        Margin = new Thickness(28, 24, 28, 24),
                        Spacing = 16,
                        Children =
                        {
                            new Spinner
                            {
                                // The detail spinner and the error block sit above the detail
                                // panels in the stack. They appear together with whatever panel
                                // flags are set, not instead of them. The error block uses
                                // StringConverters.IsNotNullOrEmpty, so both a null DetailError
                                // and an empty DetailError hide it.
                                Size = 22,
                                HorizontalAlignment = HorizontalAlignment.Left,
                                [!Visual.IsVisibleProperty] = new Binding("IsDetailLoading")
                            },
                            new StackPanel
                            {
                                Spacing = 8,
                                [!Visual.IsVisibleProperty] = new Binding("DetailError") { Converter = StringConverters.IsNotNullOrEmpty },
                                Children =
                                {
                                    new InfoBar
                                    {
                                        // The InfoBar message binds the same DetailError text that
                                        // controls visibility. The retry button below runs
                                        // RetryDetailCommand with no parameter.
                                        Severity = Severity.Error,
                                        Title = "资料加载失败",
                                        [!SeverityControl.MessageProperty] = new Binding("DetailError")
                                    },
                                    new Button
                                    {
                                        Content = "重试",
                                        [!Button.CommandProperty] = new Binding("RetryDetailCommand")
                                    }
                                }
                            },
                            new StackPanel
                            {
                                [!Visual.IsVisibleProperty] = new Binding("IsPersonDetailVisible"),
                                Spacing = 14,
                                Children =
                                {
                                    new StackPanel
                                    {
                                        // Person header. Avatar and name both come from
                                        // SelectedPerson, while the username line and the bio come
                                        // from Profile. The two objects are bound independently,
                                        // so one can update before the other.
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 12,
                                        Children =
                                        {
                                            new Avatar
                                            {
                                                // The avatar's DisplayName and Source are both
                                                // bound. The control receives the name even when
                                                // Source is set, and a null Avatar path simply
                                                // yields no image source.
                                                Size = 56,
                                                [!Avatar.DisplayNameProperty] = new Binding("SelectedPerson.DisplayName"),
                                                [!Avatar.SourceProperty] = new Binding("SelectedPerson.Avatar")
                                            },
                                            new StackPanel
                                            {
                                                VerticalAlignment = VerticalAlignment.Center,
                                                Children =
                                                {
                                                    new TextBlock
                                                    {
                                                        // The "subtitle", "caption" and "secondary" entries
                                                        // are style classes, so the text appearance comes
                                                        // from styles matching these class names, not from
                                                        // properties set here.
                                                        Classes = { "subtitle" },
                                                        [!TextBlock.TextProperty] = new Binding("SelectedPerson.DisplayName")
                                                    },
                                                    new TextBlock
                                                    {
                                                        Classes = { "caption", "secondary" },
                                                        [!TextBlock.TextProperty] = new Binding("Profile.UserName")
                                                    }
                                                }
                                            }
                                        }
                                    },
                                    new TextBlock
                                    {
                                        Classes = { "body", "secondary" },
                                        [!TextBlock.TextProperty] = new Binding("Profile.Bio"),
                                        TextWrapping = TextWrapping.Wrap
                                    },
                                    new StackPanel
                                    {
                                        [!Visual.IsVisibleProperty] = new Binding("IsFriend"),
                                        Spacing = 8,
                                        Children =
                                        {
                                            new FormField
                                            {
                                                // Friend-only section, shown while IsFriend is true.
                                                // The remark box writes RemarkText two-way. The
                                                // "保存备注" button sends SaveRemarkCommand without a
                                                // parameter, unlike the send-message button, which
                                                // passes SelectedPerson as its CommandParameter.
                                                Label = "备注",
                                                Content = new TextBox
                                                {
                                                    [!TextBox.TextProperty] = new Binding("RemarkText")
                                                }
                                            },
                                            new WrapPanel
                                            {
                                                Orientation = Orientation.Horizontal,
                                                Children =
                                                {
                                                    new Button
                                                    {
                                                        // The WrapPanel lets the three buttons flow onto a
                                                        // new row when the column is narrow. The right and
                                                        // bottom margins of 8 give the spacing horizontally
                                                        // and between wrapped rows.
                                                        Classes = { "primary" },
                                                        Content = "发消息",
                                                        Margin = new Thickness(0, 0, 8, 8),
                                                        [!Button.CommandProperty] = new Binding("SendMessageCommand"),
                                                        [!Button.CommandParameterProperty] = new Binding("SelectedPerson")
                                                    },
                                                    new Button
                                                    {
                                                        Classes = { "outline" },
                                                        Content = "保存备注",
                                                        Margin = new Thickness(0, 0, 8, 8),
                                                        [!Button.CommandProperty] = new Binding("SaveRemarkCommand")
                                                    },
                                                    new Button
                                                    {
                                                        Classes = { "ghost" },
                                                        Content = "删除好友",
                                                        Margin = new Thickness(0, 0, 8, 8),
                                                        [!Button.CommandProperty] = new Binding("DeleteFriendCommand")
                                                    }
                                                }
                                            }
                                        }
                                    },
                                    new StackPanel
                                    {
                                        [!Visual.IsVisibleProperty] = new Binding("CanAddFriend"),
                                        Spacing = 8,
                                        Children =
                                        {
                                            new TextBox
                                            {
                                                // Shown while CanAddFriend is true. This box and the
                                                // one in the search-result card both bind
                                                // VerifyMessage on the page's view model, so text
                                                // typed in one appears in the other.
                                                [!TextBox.TextProperty] = new Binding("VerifyMessage"),
                                                PlaceholderText = "验证消息"
                                            },
                                            new Button
                                            {
                                                Classes = { "primary" },
                                                Content = "加为好友",
                                                [!Button.CommandProperty] = new Binding("AddFriendCommand")
                                            }
                                        }
                                    }
                                }
                            },
                            new StackPanel
                            {
                                [!Visual.IsVisibleProperty] = new Binding("IsGroupDetailVisible"),
                                Spacing = 14,
                                Children =
                                {
                                    new StackPanel
                                    {
                                        // Group header. It reuses SelectedPerson for the name and
                                        // avatar; the "square" class on the Avatar is the only
                                        // visual difference from the person header.
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 12,
                                        Children =
                                        {
                                            new Avatar
                                            {
                                                // Header fields come from SelectedPerson, while
                                                // everything below comes from GroupDetail. That is
                                                // why the body has its own "!!GroupDetail"
                                                // visibility test and the header does not.
                                                Classes = { "square" },
                                                Size = 56,
                                                [!Avatar.DisplayNameProperty] = new Binding("SelectedPerson.DisplayName"),
                                                [!Avatar.SourceProperty] = new Binding("SelectedPerson.Avatar")
                                            },
                                            new TextBlock
                                            {
                                                Classes = { "subtitle" },
                                                [!TextBlock.TextProperty] = new Binding("SelectedPerson.DisplayName"),
                                                VerticalAlignment = VerticalAlignment.Center
                                            }
                                        }
                                    },
                                    new StackPanel
                                    {
                                        [!Visual.IsVisibleProperty] = new Binding("!!GroupDetail"),
                                        Spacing = 14,
                                        Children =
                                        {
                                            new Card
                                            {
                                                // The body shows only when GroupDetail is non-null,
                                                // since "!!" turns null into false. FallbackValue
                                                // covers a path that cannot be resolved, such as a
                                                // null GroupDetail or Notice. TargetNullValue covers
                                                // a path that resolves to null. The introduction
                                                // uses "" for both, and the notice uses "暂无公告" for
                                                // both. The members header uses StringFormat, so a
                                                // count of 5 shows "成员（5）". Members are laid out in
                                                // the panel returned by BuildMemberItemsPanel.
                                                Header = "简介",
                                                Content = new TextBlock
                                                {
                                                    Classes = { "body", "secondary" },
                                                    [!TextBlock.TextProperty] = new Binding("GroupDetail.Introduction")
                                                    {
                                                        FallbackValue = "",
                                                        TargetNullValue = ""
                                                    },
                                                    TextWrapping = TextWrapping.Wrap
                                                }
                                            },
                                            new Card
                                            {
                                                Header = "群公告",
                                                Content = new SelectableTextBlock
                                                {
                                                    [!TextBlock.TextProperty] = new Binding("GroupDetail.Notice.Content")
                                                    {
                                                        FallbackValue = "暂无公告",
                                                        TargetNullValue = "暂无公告"
                                                    },
                                                    TextWrapping = TextWrapping.Wrap
                                                }
                                            },
                                            new Card
                                            {
                                                [!Card.HeaderProperty] = new Binding("GroupMembers.Count") { StringFormat = "成员（{0}）" },
                                                Content = new ItemsControl
                                                {
                                                    [!ItemsControl.ItemsSourceProperty] = new Binding("GroupMembers"),
                                                    ItemsPanel = new FuncTemplate<Panel?>(BuildMemberItemsPanel),
                                                    ItemTemplate = new FuncDataTemplate<PersonViewModel>((_, _) => BuildMemberItem())
                                                }
                                            },
                                            new Card
                                            {
                                                Header = "端到端加密",
                                                Description = "群主可以开启或结束；开启后只有群成员的设备能读取消息",
                                                Content = encryptionButton
                                            },
                                            new StackPanel
                                            {
                                                Spacing = 5,
                                                [!InputElement.IsEnabledProperty] = new Binding("!IsGroupSettingsBusy"),
                                                Children =
                                                {
                                                    new ToggleSwitch
                                                    {
                                                        // The switches are disabled while
                                                        // IsGroupSettingsBusy is true. IsChecked is bound
                                                        // OneWay, so the toggle never writes into IsMuted or
                                                        // IsPinned; a click runs ToggleMuteCommand or
                                                        // TogglePinCommand. The same text is used for On and
                                                        // Off content, so the label stays fixed and only the
                                                        // switch position shows the state.
                                                        [!ToggleButton.IsCheckedProperty] = new Binding("IsMuted") { Mode = BindingMode.OneWay },
                                                        OnContent = "消息免打扰",
                                                        OffContent = "消息免打扰",
                                                        [!Button.CommandProperty] = new Binding("ToggleMuteCommand")
                                                    },
                                                    new ToggleSwitch
                                                    {
                                                        [!ToggleButton.IsCheckedProperty] = new Binding("IsPinned") { Mode = BindingMode.OneWay },
                                                        OnContent = "置顶会话",
                                                        OffContent = "置顶会话",
                                                        [!Button.CommandProperty] = new Binding("TogglePinCommand")
                                                    }
                                                }
                                            },
                                            new WrapPanel
                                            {
                                                Children =
                                                {
                                                    new Button
                                                    {
                                                        // Group actions. Send-message passes SelectedPerson
                                                        // as its parameter, the same way as the person
                                                        // panel. Leave runs LeaveGroupCommand with no
                                                        // parameter.
                                                        Classes = { "primary" },
                                                        Content = "发消息",
                                                        Margin = new Thickness(0, 0, 8, 8),
                                                        [!Button.CommandProperty] = new Binding("SendGroupMessageCommand"),
                                                        [!Button.CommandParameterProperty] = new Binding("SelectedPerson")
                                                    },
                                                    new Button
                                                    {
                                                        Classes = { "ghost" },
                                                        Content = "退出群聊",
                                                        Margin = new Thickness(0, 0, 8, 8),
                                                        [!Button.CommandProperty] = new Binding("LeaveGroupCommand")
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            },
                            new StackPanel
                            {
                                [!Visual.IsVisibleProperty] = new Binding("IsRequestDetailVisible"),
                                Spacing = 12,
                                Children =
                                {
                                    new Avatar
                                    {
                                        // Request detail, shown while IsRequestDetailVisible is
                                        // true. SelectedPerson.Subtitle holds the request text
                                        // here, and it wraps because the scroll viewer above has
                                        // horizontal scrolling disabled.
                                        Size = 52,
                                        [!Avatar.DisplayNameProperty] = new Binding("SelectedPerson.DisplayName"),
                                        [!Avatar.SourceProperty] = new Binding("SelectedPerson.Avatar")
                                    },
                                    new TextBlock
                                    {
                                        Classes = { "subtitle" },
                                        [!TextBlock.TextProperty] = new Binding("SelectedPerson.DisplayName")
                                    },
                                    new TextBlock
                                    {
                                        Classes = { "body", "secondary" },
                                        [!TextBlock.TextProperty] = new Binding("SelectedPerson.Subtitle"),
                                        TextWrapping = TextWrapping.Wrap
                                    },
                                    new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 8,
                                        Children =
                                        {
                                            new Button
                                            {
                                                // Both buttons pass SelectedPerson as
                                                // CommandParameter, so the request to accept or
                                                // reject travels with the button press rather than
                                                // being left for the command to look up.
                                                Classes = { "primary" },
                                                Content = "同意",
                                                [!Button.CommandProperty] = new Binding("AcceptRequestCommand"),
                                                [!Button.CommandParameterProperty] = new Binding("SelectedPerson")
                                            },
                                            new Button
                                            {
                                                Classes = { "outline" },
                                                Content = "拒绝",
                                                [!Button.CommandProperty] = new Binding("RejectRequestCommand"),
                                                [!Button.CommandParameterProperty] = new Binding("SelectedPerson")
                                            }
                                        }
                                    }
                                }
                            },
                            new StackPanel
                            {
                                [!Visual.IsVisibleProperty] = new Binding("IsAddFriendVisible"),
                                Spacing = 12,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // Add-friend mode. The grid puts the username box in the
                                        // star column and the search button in the Auto column.
                                        // The box is the one built earlier with the Enter handler,
                                        // so pressing Enter and clicking "查找" both lead to
                                        // SearchUserCommand.
                                        Classes = { "subtitle" },
                                        Text = "添加好友"
                                    },
                                    new Grid
                                    {
                                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                        Children =
                                        {
                                            usernameBox,
                                            new Button
                                            {
                                                [Grid.ColumnProperty] = 1,
                                                Classes = { "primary" },
                                                Margin = new Thickness(8, 0, 0, 0),
                                                Content = "查找",
                                                [!Button.CommandProperty] = new Binding("SearchUserCommand")
                                            }
                                        }
                                    },
                                    new Card
                                    {
                                        [!Visual.IsVisibleProperty] = new Binding("HasSearchResult"),
                                        Content = new StackPanel
                                        {
                                            Spacing = 12,
                                            [!StyledElement.DataContextProperty] = new Binding("SearchResult"),
                                            Children =
                                            {
                                                new StackPanel
                                                {
                                                    // The card shows only while HasSearchResult is true.
                                                    // Its inner stack rebinds DataContext to
                                                    // SearchResult, so the plain paths DisplayName,
                                                    // Avatar and Subtitle resolve against the search
                                                    // result. The verify-message box and send button use
                                                    // ElementName "Root" with a "DataContext." prefix to
                                                    // step back to the page's view model.
                                                    Orientation = Orientation.Horizontal,
                                                    Spacing = 12,
                                                    Children =
                                                    {
                                                        new Avatar
                                                        {
                                                            // This path resolves against SearchResult, not the
                                                            // page view model, because the enclosing stack's
                                                            // DataContext binding replaces the inherited
                                                            // context.
                                                            Size = 44,
                                                            [!Avatar.DisplayNameProperty] = new Binding("DisplayName"),
                                                            [!Avatar.SourceProperty] = new Binding("Avatar")
                                                        },
                                                        new StackPanel
                                                        {
                                                            VerticalAlignment = VerticalAlignment.Center,
                                                            Children =
                                                            {
                                                                new TextBlock
                                                                {
                                                                    // The "body" and "strong" style classes are the only
                                                                    // visual difference between this name line and the
                                                                    // caption line below it.
                                                                    Classes = { "body", "strong" },
                                                                    [!TextBlock.TextProperty] = new Binding("DisplayName")
                                                                },
                                                                new TextBlock
                                                                {
                                                                    Classes = { "caption", "secondary" },
                                                                    [!TextBlock.TextProperty] = new Binding("Subtitle")
                                                                }
                                                            }
                                                        }
                                                    }
                                                },
                                                new TextBox
                                                {
                                                    PlaceholderText = "验证消息",
                                                    [!TextBox.TextProperty] = new Binding("DataContext.VerifyMessage") { ElementName = "Root" }
                                                },
                                                new Button
                                                {
                                                    Classes = { "primary" },
                                                    Content = "发送好友申请",
                                                    [!Button.CommandProperty] = new Binding("DataContext.SendFriendRequestCommand") { ElementName = "Root" }
                                                }
                                            }
                                        }
                                    }
                                }
                            },
                            new StackPanel
                            {
                                [!Visual.IsVisibleProperty] = new Binding("IsCreateGroupVisible"),
                                Spacing = 12,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // Create-group mode. The name box writes NewGroupName,
                                        // each entry of GroupCandidates is rendered by
                                        // BuildGroupCandidateItem, and the final button runs
                                        // CreateGroupCommand with no parameter. The caption tells
                                        // the user that one friend plus themselves is the minimum
                                        // group.
                                        Classes = { "subtitle" },
                                        Text = "创建群聊"
                                    },
                                    new TextBox
                                    {
                                        [!TextBox.TextProperty] = new Binding("NewGroupName"),
                                        PlaceholderText = "群名称"
                                    },
                                    new TextBlock
                                    {
                                        Classes = { "caption", "secondary" },
                                        Text = "选一位好友即可建群（含你至少两人）"
                                    },
                                    new ItemsControl
                                    {
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("GroupCandidates"),
                                        ItemTemplate = new FuncDataTemplate<PersonViewModel>((_, _) => BuildGroupCandidateItem())
                                    },
                                    new Button
                                    {
                                        Classes = { "primary" },
                                        Content = "创建群聊",
                                        [!Button.CommandProperty] = new Binding("CreateGroupCommand")
                                    }
                                }
                            }
                        }
                    }
                }
            }
        };

        // The first column is fixed at 290 pixels and the detail column takes the remaining width.
        // listBorder has no Grid.Column set, so it takes the default column 0.
        Content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("290,*"),
            Children =
            {
                listBorder,
                detailPanel
            }
        };

        // The scope is attached only after the whole tree is built and assigned to Content. The
        // "Root" lookup is then available when ElementName bindings resolve.
        NameScope.SetNameScope(this, nameScope);
        // Completing the scope marks that no more names will be registered, so lookups waiting on
        // "Root" can settle instead of waiting for a later registration.
        nameScope.Complete();
    }

    /// <summary>
    /// Lets Enter in the username box start the same search as the "查找" button.
    /// </summary>
    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        // Both conditions are needed. Any other key passes through untouched, and when the
        // DataContext is not a ContactsViewModel, Enter is also left unhandled.
        if (e.Key == Key.Enter && DataContext is ContactsViewModel vm)
        {
            // Calls Execute directly with a null parameter, matching the button, which binds the
            // same command without a CommandParameter.
            vm.SearchUserCommand.Execute(null);
            // Marking the event handled stops Enter from bubbling on to ancestors after the search
            // has run.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Async void, because it is an event handler, so the event system does not wait for the
    /// returned task.
    /// </summary>
    private async void OnGroupEncryption(object? sender, RoutedEventArgs e)
    {
        // Climbs to the visual root and needs both a Window and a MainViewModel DataContext. If
        // the page is detached, hosted in a non-Window root, or the window has a different
        // DataContext, the click does nothing.
        if ((VisualRoot as Window)?.DataContext is MainViewModel main)
            await main.ShowGroupEncryptionStatusAsync();
    }
}
