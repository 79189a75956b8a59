/*
 * Shows one voice call, identified by its id, in a small window and mirrors the call's status from
 * VoiceCalls, ringing while an incoming call waits. Once a call this client owns leaves ringing,
 * it hosts a hidden WebView2 that loads the voice page from embedded resources. Commands reach the
 * page as JSON web messages through Send, and the page answers with string messages that
 * OnMediaEvent turns into UI changes before calling UpdateState again. The _ended flag is shared
 * by every handler and async continuation and stops them all once the call is over. Closing the
 * window releases the browser, saves the gain setting and hangs up a call that is still current.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Lumen.UI.Controls;
using VelbeTor.Desktop.Models;
using VelbeTor.Desktop.Services;
using VelbeTor.Desktop.Services.E2E;
using Microsoft.Web.WebView2.Core;

namespace VelbeTor.Desktop.Views;

/// Microphone gain controls and media bridge for active calls.  The WebView2
/// loads only the packaged voice client from a private virtual origin and
/// whitelists only microphone permission for that origin.
sealed class VoiceCallWindow : Window
{
    /// <summary>
    /// Navigation may reach only Page, only requests to Origin are answered from the assembly, and
    /// only Origin may be granted the microphone; the .invalid top-level domain is reserved and
    /// never resolves on a real network.
    /// </summary>
    const string Origin = "daldara-media.invalid", Page = "https://" + Origin + "/voice.html";
    readonly VoiceCalls _voice;
    readonly string _id;
    readonly TextBlock _peer = new() { FontSize = 20 }, _status = new() { TextWrapping = TextWrapping.Wrap };
    readonly TextBlock _security = new()
    {
        TextWrapping = TextWrapping.Wrap, IsVisible = false, Classes = { "caption", "strong" }
    };
    readonly Button _answer = new() { Content = "接听" }, _end = new() { Content = "挂断" },
        _mute = new() { Content = "静音" }, _play = new() { Content = "启用声音", IsVisible = false };
    readonly StackPanel _microphone = new() { Spacing = 6, IsVisible = false };
    /// <summary>
    /// Gain is a percentage from 100 to 300 that snaps to steps of 25, for example 100, 125 or 150;
    /// the slider stays disabled until the page reports "mic-ready".
    /// </summary>
    readonly Slider _gain = new()
    {
        Minimum = 100, Maximum = 300, TickFrequency = 25, IsSnapToTickEnabled = true, IsEnabled = false
    };
    readonly TextBlock _gainLabel = new();
    readonly ProgressBar _micLevel = new() { Maximum = 100, Height = 7 };
    readonly TextBlock _micHint = new() { IsVisible = false, Text = "麦克风增益暂不可用" };
    readonly DispatcherTimer _ring = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Completes when the page posts "loaded" and is cancelled on close. Continuations run
    /// asynchronously, so StartMediaAsync never resumes inline inside the web message handler that
    /// completes it.
    /// </summary>
    readonly TaskCompletionSource _loaded =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    CoreWebView2Controller? _browser;
    /// <summary>
    /// _ended is set once, by Dismiss or by Closed, and is never cleared; every handler checks it
    /// before acting.
    /// </summary>
    bool _ended, _joining, _muted, _reconnecting;
    /// <summary>Set when call audio can't run here: the call still rings, connects and ends, and the
    /// window says that it carries no sound instead of starting media.</summary>
    readonly string? _mediaUnavailable = MediaUnavailableReason();

    [DllImport("user32.dll", ExactSpelling = true)]
    static extern int MessageBeep(uint type);

    /// <summary>The ring tone is the Windows message beep; other systems have no user32 and stay silent.</summary>
    static void Beep()
    {
        if (OperatingSystem.IsWindows()) MessageBeep(0x40);
    }

    public VoiceCallWindow(VoiceCalls voice, VoiceCall call, SettingsStore settings)
    {
        _voice = voice;
        _id = call.Id;
        Title = "语音通话";
        Width = 350;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        CanMinimize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // A stored value outside the slider range is clamped, so a saved 50 becomes 100 and a
        // saved 400 becomes 300.
        _gain.Value = Math.Clamp(settings.Current.MicrophoneGain, _gain.Minimum,
            _gain.Maximum);
        _gainLabel.Text = $"麦克风增益 {_gain.Value:0}%";
        AutomationProperties.SetName(_gain, "麦克风增益");
        AutomationProperties.SetName(_micLevel, "麦克风电平");
        _microphone.Children.Add(_gainLabel);
        _microphone.Children.Add(_gain);
        _microphone.Children.Add(_micLevel);
        _microphone.Children.Add(_micHint);
        _gain.ValueChanged += (_, _) =>
        {
            _gainLabel.Text = $"麦克风增益 {_gain.Value:0}%";
            // Send drops this until the browser exists, so the gain in effect at start reaches the
            // page through the Connect command instead.
            Send(new VoiceBridge("gain", null, null, false, (int)_gain.Value, null));
        };
        Content = new StackPanel
        {
            Margin = new Thickness(22), Spacing = 12,
            Children = {
                _peer, _status, _security, _microphone,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 6, Children = { _play, _mute, _end, _answer }
                }
            }
        };
        _answer.Click += async (_, _) => await _voice.AnswerAsync(_id);
        _end.Click += async (_, _) => await _voice.EndAsync(_id);
        // Sends the opposite of the current state, but _muted only changes when the page confirms
        // with "muted" or "unmuted".
        _mute.Click += (_, _) => Send(new VoiceBridge("mute", null, null, !_muted, 100, null));
        _play.Click += (_, _) => Send(new VoiceBridge("play", null, null, false, 100, null));
        _ring.Tick += (_, _) => Beep();
        Closed += (_, _) =>
        {
            // This is computed before _ended is set. It is true only when the window closes by
            // some route other than Dismiss and its call is still the current one, so closing the
            // window hangs up.
            var endRequested = !_ended && _voice.Call?.Id == _id;
            _ended = true;
            _ring.Stop();
            _loaded.TrySetCanceled();
            ReleaseBrowser();
            // The setting is written only when the gain changed, which avoids a save on every
            // close.
            if (settings.Current.MicrophoneGain != (int)_gain.Value)
            {
                settings.Current.MicrophoneGain = (int)_gain.Value;
                settings.Save();
            }
            if (endRequested) _ = _voice.EndAsync(_id);
        };
        // The warning is shown up front; UpdateState then never starts media because
        // _mediaUnavailable is set.
        if (_mediaUnavailable != null) ShowSecurity("语音组件不可用，本次通话没有声音。" + _mediaUnavailable, "warning");
        // The first render waits for Opened because UpdateState ignores updates while the window
        // is not visible.
        Opened += (_, _) => UpdateState(call);
    }

    /// <summary>Why call audio can't run on this machine, or null when it can.</summary>
    internal static string? MediaUnavailableReason()
    {
        // No dynamic code support: the WebView2 bridge can't run.
        if (!System.Runtime.CompilerServices.RuntimeFeature.IsDynamicCodeSupported)
            return "请使用标准 Windows 版本进行语音通话。";
        try
        {
            // Both the embedded page and an installed WebView2 runtime are required. An empty
            // version string and any of the caught exceptions both fall through to the install
            // message.
            if (typeof(VoiceCallWindow).Assembly.GetManifestResourceInfo(
                    "DaldaRa.Voice.voice.html") != null &&
                !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()))
                return null;
        }
        catch (Exception error) when (error is WebView2RuntimeNotFoundException or COMException
                                          or DllNotFoundException) { }
        return "请使用完整的 DaldaRa 解压包，并安装 Microsoft Edge WebView2 Evergreen Runtime。";
    }

    internal void Dismiss()
    {
        // Setting _ended before Close makes the Closed handler skip EndAsync, so an ended call is
        // not ended twice.
        if (_ended) return;
        _ended = true;
        Close();
    }

    internal void UpdateState(VoiceCall call)
    {
        if (_ended || !IsVisible) return;
        // A call counts as incoming only while it rings and this user is the callee; the caller
        // sees the waiting text instead.
        var incoming = call.Status == "ringing" && call.Callee == _voice.UserId;
        _peer.Text = string.IsNullOrWhiteSpace(call.Peer) ? "对方" : call.Peer;
        // An error from VoiceCalls overrides everything; otherwise incoming wins over
        // reconnecting, which wins over the plain status.
        _status.Text = _voice.Error ?? (incoming ? "邀请你进行语音通话" : _reconnecting ? "正在重连…" :
            call.Status switch { "ringing" => "等待接听…", "active" => "通话中", _ => "正在接通…" });
        _answer.IsVisible = incoming;
        _answer.IsEnabled = !_voice.Busy;
        _end.IsEnabled = !_voice.Busy;
        _end.Content = incoming ? "拒接" : call.Status == "ringing" ? "取消" : "挂断";
        _mute.IsVisible = call.Status == "active";
        _microphone.IsVisible = call.Owns && call.Status == "active";
        // Beeps once at once, then on every tick; checking IsEnabled keeps repeated updates from
        // restarting the timer.
        if (incoming && !_ring.IsEnabled)
        {
            Beep();
            _ring.Start();
        }
        if (!incoming) _ring.Stop();
        // _joining is never reset, so media starts at most once per window. It starts only for a
        // call this client owns, only once the call has left ringing, and only where audio can run.
        if (call.Owns && call.Status != "ringing" && !_joining && _mediaUnavailable == null)
        {
            _joining = true;
            _ = StartMediaAsync();
        }
    }

    async Task StartMediaAsync()
    {
        try
        {
            AppLog.Info("Initializing WebView2 audio");
            var profile = Path.Combine(AppInfo.DataDirectory, "voice-browser");
            var options = new CoreWebView2EnvironmentOptions(
                "--autoplay-policy=no-user-gesture-required --disk-cache-size=33554432");
            var environment = await CoreWebView2Environment.CreateAsync(null, profile, options);
            // The window can close during any await, so each one is followed by an _ended check.
            if (_ended) return;
            var native = TryGetPlatformHandle();
            // Without a native handle media quietly never starts, and because _joining stays true
            // it is not retried.
            if (native == null) return;
            var browser = await environment.CreateCoreWebView2ControllerAsync(native.Handle);
            // ReleaseBrowser already ran with _browser still null, so a controller created after
            // close must be closed here.
            if (_ended)
            {
                browser.Close();
                return;
            }
            _browser = browser;
            browser.IsVisible = false;
            var core = browser.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            // Any navigation other than exactly Page is cancelled, including links and redirects.
            core.NavigationStarting += (_, args) => args.Cancel = args.Uri != Page;
            core.NewWindowRequested += (_, args) => args.Handled = true;
            core.PermissionRequested += (_, args) =>
            {
                args.SavesInProfile = false;
                // Microphone access is allowed only while the call is live and only for an https
                // URL on Origin; every other request is denied and no decision is kept in the
                // profile.
                args.State = !_ended && Uri.TryCreate(args.Uri, UriKind.Absolute, out var parsed) &&
                             parsed.Scheme == Uri.UriSchemeHttps && parsed.Host == Origin &&
                             args.PermissionKind == CoreWebView2PermissionKind.Microphone
                    ? CoreWebView2PermissionState.Allow
                    : CoreWebView2PermissionState.Deny;
            };
            core.WebMessageReceived += OnMediaEvent;
            core.ProcessFailed += (_, _) => _ = FailAsync("语音组件意外退出");
            // The filter routes every request to Origin to WebResourceRequested, so the page and
            // its files come from the assembly and not from the network.
            core.AddWebResourceRequestedFilter($"https://{Origin}/*",
                CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
            core.WebResourceRequested += (_, args) =>
            {
                var path = new Uri(args.Request.Uri).AbsolutePath;
                var stream = OpenMediaResource(path);
                // Rejected or missing paths get a 404. Served files carry their content type and a
                // policy that limits scripts to this origin and connections to wss, https and
                // loopback.
                args.Response = stream == null
                    ? environment.CreateWebResourceResponse(null, 404, "Not Found", "")
                    : environment.CreateWebResourceResponse(stream, 200, "OK",
                        "Content-Type: " + MediaType(path) + "\r\n" +
                        "Content-Security-Policy: default-src 'none'; script-src 'self'; " +
                        "worker-src 'self' blob:; connect-src wss: https: ws://127.0.0.1:* " +
                        "http://127.0.0.1:*; media-src blob:;\r\n");
            };
            core.Navigate(Page);
            // Waits up to 12 seconds for "loaded". A timeout throws and ends the call through the
            // catch below, while a close cancels the wait and the catch stays silent.
            await _loaded.Task.WaitAsync(TimeSpan.FromSeconds(12));
            if (_ended) return;
            var access = await _voice.CredentialsAsync(_id);
            // Credentials and the call key are fetched only after the page loaded; a null key
            // means the connection runs without end-to-end encryption.
            var callKey = await _voice.CallKeyAsync(_id);
            if (_ended) return;
            AppLog.Info("WebView2 audio bridge loaded" + (callKey is null ? "" : " (e2ee)"));
            Send(VoiceBridge.Connect(access.Url, access.Token, (int)_gain.Value, callKey));
        }
        catch (Exception error)
        {
            if (!_ended)
            {
                var typeLoad = error as TypeLoadException;
                // For a TypeLoadException the log line also names the type that failed to load.
                var name = typeLoad is null ? "" : " " + typeLoad.TypeName;
                AppLog.Info($"WebView2 audio initialization failed: {error.GetType().Name} ({error.HResult:X8}){name}");
                await FailAsync("无法启动语音组件，请检查 WebView2 和麦克风权限");
            }
        }
    }

    void Send(VoiceBridge command)
    {
        // Commands sent before the browser exists or after the call ended are dropped silently.
        if (!_ended) _browser?.CoreWebView2.PostWebMessageAsJson(command.ToJson());
    }

    void ShowSecurity(string text, string tone)
    {
        _security.Text = text;
        // Both classes are toggled, so at most one applies; any other tone clears both.
        _security.Classes.Set("success", tone == "success");
        _security.Classes.Set("warning", tone == "warning");
        _security.IsVisible = true;
        AutomationProperties.SetName(_security, text);
    }

    internal static Stream? OpenMediaResource(string path)
    {
        // Only plain relative paths without traversal map onto embedded resources.
        if (path.Length < 2 || path[0] != '/' || path.Contains("..", StringComparison.Ordinal) ||
            !path.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '/' or '_'))
            return null;
        // For example, "/voice.html" maps to "DaldaRa.Voice.voice.html". For "/lib/a.js",
        // "DaldaRa.Voice.lib/a.js" is tried first, then "DaldaRa.Voice.lib\a.js".
        var resource = "DaldaRa.Voice." + path.Substring(1);
        var assembly = typeof(VoiceCallWindow).Assembly;
        return assembly.GetManifestResourceStream(resource) ??
               assembly.GetManifestResourceStream(resource.Replace('/', '\\'));
    }

    /// <summary>
    /// The extension is matched case-insensitively, so "/Voice.HTML" is served as text/html and an
    /// unknown extension as application/octet-stream.
    /// </summary>
    internal static string MediaType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".js" or ".mjs" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" or ".map" => "application/json; charset=utf-8",
        ".wasm" => "application/wasm",
        _ => "application/octet-stream"
    };

    void OnMediaEvent(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        // Messages from any document other than exactly Page are ignored.
        if (_ended || args.Source != Page) return;
        var message = args.TryGetWebMessageAsString();
        if (message.StartsWith("error:", StringComparison.Ordinal))
        {
            AppLog.Info("WebView2 audio connection failed: " + message);
            _ = FailAsync("语音连接失败，请检查麦克风和网络");
            return;
        }
        // Level reports only update the meter and are ignored while muted or reconnecting.
        if (message.StartsWith("mic-level:", StringComparison.Ordinal))
        {
            // "mic-level:" is 10 characters long, so parsing starts just after it; "mic-level:140"
            // shows 100 and "mic-level:x" is ignored.
            if (!_muted && !_reconnecting && int.TryParse(message.AsSpan(10), out var level))
                _micLevel.Value = Math.Clamp(level, 0, 100);
            return;
        }
        switch (message)
        {
            case "e2ee:active": ShowSecurity("通话已端到端加密", "success"); break;
            case "e2ee:error":
                AppLog.Info("WebView2 audio e2ee error");
                ShowSecurity("加密通话密钥不一致，请重拨", "warning"); break;
            // Releases the wait in StartMediaAsync so credentials are fetched only once the page
            // can take commands.
            case "loaded": _loaded.TrySetResult(); break;
            case "ready":
                _reconnecting = false;
                // "ready" and "reconnecting" report media readiness to VoiceCalls in opposite
                // directions.
                _voice.SetMediaReady(true);
                break;
            case "reconnecting":
                _reconnecting = true;
                _micLevel.Value = 0;
                _voice.SetMediaReady(false);
                break;
            case "muted": _muted = true; _micLevel.Value = 0; _mute.Content = "取消静音"; break;
            case "unmuted": _muted = false; _mute.Content = "静音"; break;
            case "mute-error": _status.Text = "无法切换麦克风"; break;
            case "mic-ready": _gain.IsEnabled = true; break;
            case "mic-unavailable": _micHint.IsVisible = true; break;
            case "playback-blocked": _play.IsVisible = true; break;
            case "playback-ready": _play.IsVisible = false; break;
            case "error":
            case "disconnected":
                _ = FailAsync("语音连接已断开，请检查麦克风和网络"); break;
        }
        // Every handled message re-renders from the current call so buttons and status follow the
        // new flags.
        if (_voice.Call is { } current) UpdateState(current);
    }

    async Task FailAsync(string message)
    {
        // After the call ended this does nothing; otherwise it shows the message and asks
        // VoiceCalls to end the call.
        if (_ended) return;
        Toast.Error(message);
        await _voice.EndAsync(_id);
    }

    void ReleaseBrowser()
    {
        if (_browser == null) return;
        try
        {
            // A COMException on close is swallowed so teardown always reaches the reset below.
            _browser.Close();
        }
        catch (COMException) { }
        // Clearing the field makes later Send calls and a second release do nothing.
        _browser = null;
    }
}
