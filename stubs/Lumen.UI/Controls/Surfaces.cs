// Stand-in for Lumen.UI (Lumen.UI.Controls): the plain templated pieces; their looks are in LumenTheme.axaml.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Lumen.UI.Icons;

namespace Lumen.UI.Controls;

/// <summary>A small pill; the classes success / danger / warning / accent / neutral colour it.</summary>
public class Badge : ContentControl { }

/// <summary>A bordered surface with a header, a secondary description and content.</summary>
public class Card : ContentControl
{
    public static readonly StyledProperty<object?> HeaderProperty =
        AvaloniaProperty.Register<Card, object?>(nameof(Header));

    public static readonly StyledProperty<string?> DescriptionProperty =
        AvaloniaProperty.Register<Card, string?>(nameof(Description));

    public object? Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
    public string? Description { get => GetValue(DescriptionProperty); set => SetValue(DescriptionProperty, value); }
}

/// <summary>A label above its input, with an optional hint below.</summary>
public class FormField : ContentControl
{
    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<FormField, string?>(nameof(Label));

    public static readonly StyledProperty<string?> HintProperty =
        AvaloniaProperty.Register<FormField, string?>(nameof(Hint));

    public string? Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public string? Hint { get => GetValue(HintProperty); set => SetValue(HintProperty, value); }
}

/// <summary>A page title with a secondary line.</summary>
public class SectionHeader : TemplatedControl
{
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<SectionHeader, string?>(nameof(Title));

    public static readonly StyledProperty<string?> DescriptionProperty =
        AvaloniaProperty.Register<SectionHeader, string?>(nameof(Description));

    public string? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string? Description { get => GetValue(DescriptionProperty); set => SetValue(DescriptionProperty, value); }
}

/// <summary>A centred icon and text for an empty area.</summary>
public class EmptyState : TemplatedControl
{
    public static readonly StyledProperty<IconKind> IconProperty =
        AvaloniaProperty.Register<EmptyState, IconKind>(nameof(Icon));

    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<EmptyState, string?>(nameof(Title));

    public IconKind Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }
    public string? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
}

/// <summary>A TextBox for search fields.</summary>
public class SearchBox : TextBox
{
    protected override Type StyleKeyOverride => typeof(TextBox);
}

/// <summary>Horizontal pill tabs; its items are <see cref="SegmentedItem"/>s.</summary>
public class SegmentedControl : ListBox { }

public class SegmentedItem : ListBoxItem { }

/// <summary>A pulsing placeholder block.</summary>
public class Skeleton : Border { }
