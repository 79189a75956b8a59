/*
 * The main window hides to the tray instead of closing unless AllowClose is set. It also keeps one
 * voice call window in step with VoiceCalls. BindVoice subscribes to VoiceCalls, and each Changed
 * event opens, updates or dismisses the call window tracked by _callWindow and _callId.
 */
using Avalonia.Controls;
using VelbeTor.Desktop.Services;

namespace VelbeTor.Desktop.Views;

public partial class MainWindow : Window
{
    private VoiceCalls? _voice;
    private SettingsStore? _settings;
    private VoiceCallWindow? _callWindow;
    private string? _callId;

    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>为 true 时关闭窗口真的关闭；否则关闭只是隐藏到托盘（退出和退出登录时由 App 置位）。</summary>
    public bool AllowClose { get; set; }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (!AllowClose)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    /// <summary>跟随语音通话状态打开、刷新和关闭通话窗口。</summary>
    public void BindVoice(VoiceCalls voice, SettingsStore settings)
    {
        _voice = voice;
        _settings = settings;
        voice.Changed += OnVoiceChanged;
        // Unsubscribes when this window closes, so VoiceCalls stops calling into it.
        Closed += (_, _) => voice.Changed -= OnVoiceChanged;
    }

    private void OnVoiceChanged()
    {
        if (_voice is not { } voice || _settings is not { } settings) return;
        if (voice.Call is not { } call)
        {
            _callWindow?.Dismiss();
            return;
        }
        if (_callWindow is null || _callId != call.Id)
        {
            // A different call replaces the window of the one before.
            _callWindow?.Dismiss();
            var window = new VoiceCallWindow(voice, call, settings);
            _callWindow = window;
            _callId = call.Id;
            window.Closed += (_, _) =>
            {
                // An older window that was dismissed may close after its replacement exists, and
                // this check keeps it from clearing the new window's fields.
                if (ReferenceEquals(_callWindow, window))
                {
                    _callWindow = null;
                    _callId = null;
                }
            };
            // While the main window is hidden in the tray, the call window opens without an owner.
            if (IsVisible) App.ShowOwnedWindow(window, this);
            else window.Show();
            return;
        }
        _callWindow.UpdateState(call);
    }

    /// <summary>通话窗口开着时把它带到前台，返回 true。</summary>
    internal bool TryActivateCallWindow()
    {
        if (_callWindow is not { IsVisible: true } window) return false;
        window.Activate();
        return true;
    }
}
