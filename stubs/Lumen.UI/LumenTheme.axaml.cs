// Stand-in for Lumen.UI (Lumen.UI namespace): the theme class and the AppBuilder hook.
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace Lumen.UI;

/// <summary>Put in Application.Styles: FluentTheme plus the Lumen brushes, control looks and style classes.</summary>
public partial class LumenTheme : Styles
{
    public LumenTheme() => AvaloniaXamlLoader.Load(this);
}

public static class LumenAppBuilderExtensions
{
    /// <summary>Lumen needs nothing set up at start-up (the theme does all); the app's builder chain calls it.</summary>
    public static AppBuilder UseLumen(this AppBuilder builder) => builder;
}
