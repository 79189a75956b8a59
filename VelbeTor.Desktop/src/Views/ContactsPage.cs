/*
 * Builds the contact item visuals in code rather than markup. One is a fixed-width tile that
 * stacks an avatar, a name and a subtitle. The other is a check box row that shows the item
 * through the page's DirectoryPerson template. Every binding uses a path relative to the item set
 * as DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lumen.UI.Controls;

namespace VelbeTor.Desktop.Views;

public partial class ContactsPage : UserControl
{
	// 联系人卡片：头像 + 名字 + 副标题，悬停提示名字。
	private Control BuildPersonTile()
	{
		var panel = new StackPanel { Width = 78, Margin = new Thickness(2, 8, 2, 8), Spacing = 3 };
		// The tooltip carries the full name because the label below trims with an ellipsis inside
		// the 78-wide tile.
		panel.Bind(ToolTip.TipProperty, new Binding("DisplayName"));

		var avatar = new Avatar { Size = 38, HorizontalAlignment = HorizontalAlignment.Center };
		avatar.Bind(Avatar.DisplayNameProperty, new Binding("DisplayName"));
		avatar.Bind(Avatar.SourceProperty, new Binding("AvatarImage"));
		panel.Children.Add(avatar);

		var name = new TextBlock();
		name.Classes.Add("caption");
		name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
		name.TextAlignment = TextAlignment.Center;
		name.TextTrimming = TextTrimming.CharacterEllipsis;
		panel.Children.Add(name);

		var sub = new TextBlock();
		sub.Classes.Add("caption");
		sub.Classes.Add("secondary");
		sub.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
		sub.TextAlignment = TextAlignment.Center;
		panel.Children.Add(sub);

		return panel;
	}

	// 可勾选的联系人行：内容为条目本身，用 DirectoryPerson 模板呈现。
	private Control BuildPersonPick()
	{
		var check = new CheckBox();
		check.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
		// A binding with no path yields the DataContext itself, so the check box content is the
		// whole item.
		check.Bind(ContentControl.ContentProperty, new Binding());
		check.ContentTemplate = this.FindResource("DirectoryPerson") as IDataTemplate;
		return check;
	}
}
