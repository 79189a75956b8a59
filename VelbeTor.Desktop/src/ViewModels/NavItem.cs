/*
 * Pairs a sidebar title and icon with a page factory; Page calls the factory once, on first
 * access, and then returns that same control.
 */
using Avalonia.Controls;
using Lumen.UI.Icons;

namespace VelbeTor.Desktop.ViewModels;

/// <summary>侧栏的一项导航；页面第一次显示时才创建，之后一直复用，切回来时保留原状态。</summary>
public sealed class NavItem(string title, IconKind icon, Func<Control> create)
{
    private Control? _page;

    public string Title { get; } = title;
    public IconKind Icon { get; } = icon;
    public Control Page => _page ??= create();
}
