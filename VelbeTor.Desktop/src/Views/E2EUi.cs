/*
 * Provides small factory helpers that build dialog pieces for E2E and dev screens in code: text,
 * buttons, a close button, bordered cards and a card for the SAS code. Sas nests its stack inside
 * Panel with the accent-subtle brush, and brushes are looked up by resource key instead of fixed
 * colours.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Lumen.UI.Controls;
using Lumen.UI.Icons;
using VelbeTor.Desktop.ViewModels;

namespace VelbeTor.Desktop.Views;

/// <summary>
/// E2E / Dev 专用的声明式 UI 构件。
/// </summary>
internal static class E2EUi
{
	public static TextBlock Text(string text, params string[] classes)
	{
		var t = new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
		// Each given name is added as a style class, so an empty list leaves the default styling.
		foreach (var c in classes) t.Classes.Add(c);
		return t;
	}

	public static Button Button(string text, System.Action onClick, params string[] classes)
	{
		var b = new Button { Content = text, HorizontalContentAlignment = HorizontalAlignment.Center };
		foreach (var c in classes) b.Classes.Add(c);
		b.Click += (_, _) => onClick();
		return b;
	}

	/// <summary>对话框关闭 ✕ 按钮。</summary>
	public static Button CloseButton(System.Action onClick)
	{
		var b = new Button
		{
			Content = new Icon { Kind = IconKind.Close, Size = 16 },
			HorizontalAlignment = HorizontalAlignment.Right,
			Classes = { "ghost", "icon" }
		};
		ToolTip.SetTip(b, "关闭");
		// The automation name gives screen readers and UI tests a label, since the button shows
		// only an icon.
		AutomationProperties.SetName(b, "关闭对话框");
		b.Click += (_, _) => onClick();
		return b;
	}

	/// <summary>带底色 + 描边的卡片。</summary>
	public static Border Panel(Control child, string brush = "Lumen.Brush.SurfaceSubtle", double padding = 16)
	{
		var b = new Border { Child = child, Padding = new Thickness(padding),
			CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1) };
		// The observable follows the resource as resolved from this border's place in the tree, so
		// the colour updates when the theme swaps that key.
		b.Bind(Border.BackgroundProperty, b.GetResourceObservable(brush, x => x));
		b.Bind(Border.BorderBrushProperty, b.GetResourceObservable("Lumen.Brush.Border", x => x));
		return b;
	}

	/// <summary>SAS 展示卡。</summary>
	public static Border Sas(string caption, string sas, string? note = null)
	{
		// A six-character code is split into two groups of three for reading, so "123456" becomes
		// "123  456". Any other length is shown unchanged.
		var code = new TextBlock { Text = sas.Length == 6 ? sas[..3] + "  " + sas[3..] : sas,
			FontSize = 34, FontWeight = Avalonia.Media.FontWeight.Bold,
			HorizontalAlignment = HorizontalAlignment.Center, LetterSpacing = 4 };
		code.Classes.Add("mono");
		code.Bind(TextBlock.ForegroundProperty, code.GetResourceObservable("Lumen.Brush.Accent", x => x));
		var stack = new StackPanel { Spacing = 6, Children = { Text(caption, "caption", "accent", "strong"), code } };
		if (note != null)
		{
			var n = Text(note, "caption", "secondary");
			n.TextAlignment = Avalonia.Media.TextAlignment.Center;
			stack.Children.Add(n);
		}
		return Panel(stack, "Lumen.Brush.AccentSubtle");
	}

	/// <summary>毫秒时间戳格式化为本地日期，非正数返回空串。</summary>
	public static string FormatDate(long ms) =>
		ms <= 0 ? "" : System.DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime.ToString("M 月 d 日");
}
