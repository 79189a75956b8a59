// Stand-in for Lumen.UI (Lumen.UI.Controls): InfoBar, a message bar coloured by its severity.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Lumen.UI.Controls;

public enum Severity { Info, Success, Warning, Error, Danger }

/// <summary>A control with a severity, a title and a message; the severity shows as the pseudo-class :info / :success / :warning / :error (Danger looks like Error).</summary>
public abstract class SeverityControl : TemplatedControl
{
    public static readonly StyledProperty<Severity> SeverityProperty =
        AvaloniaProperty.Register<SeverityControl, Severity>(nameof(Severity));

    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<SeverityControl, string?>(nameof(Title));

    public static readonly StyledProperty<string?> MessageProperty =
        AvaloniaProperty.Register<SeverityControl, string?>(nameof(Message));

    protected SeverityControl() => UpdateSeverity();

    public Severity Severity { get => GetValue(SeverityProperty); set => SetValue(SeverityProperty, value); }
    public string? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string? Message { get => GetValue(MessageProperty); set => SetValue(MessageProperty, value); }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == SeverityProperty) UpdateSeverity();
    }

    private void UpdateSeverity()
    {
        PseudoClasses.Set(":info", Severity == Severity.Info);
        PseudoClasses.Set(":success", Severity == Severity.Success);
        PseudoClasses.Set(":warning", Severity == Severity.Warning);
        PseudoClasses.Set(":error", Severity is Severity.Error or Severity.Danger);
    }
}

public class InfoBar : SeverityControl
{
    public static readonly StyledProperty<bool> IsClosableProperty =
        AvaloniaProperty.Register<InfoBar, bool>(nameof(IsClosable), true);

    public static readonly StyledProperty<Control?> ActionsProperty =
        AvaloniaProperty.Register<InfoBar, Control?>(nameof(Actions));

    public bool IsClosable { get => GetValue(IsClosableProperty); set => SetValue(IsClosableProperty, value); }

    /// <summary>Buttons shown at the end of the bar.</summary>
    public Control? Actions { get => GetValue(ActionsProperty); set => SetValue(ActionsProperty, value); }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        if (e.NameScope.Find<Button>("PART_Close") is { } close)
            close.Click += (_, _) => IsVisible = false;
    }
}
