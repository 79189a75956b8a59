/*
 * Shows Windows toast notifications for chat messages and lets them be removed per conversation or
 * all at once. Initialize must run first: it registers the app id in the current user's registry,
 * binds it to the process, creates the notifier and, for the release executable only, registers a
 * URL protocol. Show builds toast XML through BuildXml. When the protocol is registered and the
 * arguments name a valid chat, a click opens a NotificationTarget URI; otherwise the toast raises
 * Activated. If Initialize fails, Show, Clear and ClearAll do nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using Microsoft.Win32;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace VelbeTor.Desktop.Services;

/// <summary>Windows toast notifications via the WinRT API.</summary>
public sealed class NotificationService
{
    /// <summary>
    /// Every toast shares this group, so Clear can find one conversation's toasts by tag plus
    /// group.
    /// </summary>
    private const string Group = "chat";
    /// <summary>
    /// Fixed when the instance is created, so the environment variable is read only once per
    /// service.
    /// </summary>
    private readonly string _appId = IsolatedAppId();
    private ToastNotifier? _notifier;
    /// <summary>
    /// Set only after the protocol keys are written, so Show never produces a protocol toast whose
    /// URI would have no handler.
    /// </summary>
    private bool _protocolRegistered;

    /// <summary>Plain toasts only: a toast carrying a protocol target activates its URI instead.</summary>
    public event Action<int /* talkMode */, int /* toFromId */, string? /* msgId */>? Activated;

    /// <summary>
    /// False before Initialize runs and after it fails.
    /// </summary>
    public bool IsAvailable => _notifier is not null;

    /// <summary>Registers the AppUserModelID so unpackaged toasts show our name and icon.</summary>
    public void Initialize(string iconPath)
    {
        try
        {
            // The registry key name must equal the id passed to the notifier below, or toasts
            // would not pick up this display name and icon.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\" + _appId))
            {
                key.SetValue("DisplayName", "DaldaRa");
                key.SetValue("IconUri", iconPath);
                key.SetValue("IconBackgroundColor", "FF4F46E5");
            }

            // The process id and the notifier id are the same string, which ties shown toasts to
            // the registry entry written above.
            Win32.SetAppUserModelId(_appId);
            _notifier = ToastNotificationManager.CreateToastNotifier(_appId);
            // Runs last and catches its own errors, so a failed protocol registration leaves
            // toasts working in plain activation mode.
            RegisterProtocol();
        }
        catch (Exception e)
        {
            Trace.WriteLine("Toast init failed: " + e);
            // Any failure in the steps above leaves the service unavailable rather than half set
            // up.
            _notifier = null;
        }
    }

    // A dev instance shows its own identity on toasts, so both builds can run side by side.
    private static string IsolatedAppId()
    {
        // Without the variable every run shares the release id.
        string? instance = Environment.GetEnvironmentVariable("DALDARA_INSTANCE");
        if (string.IsNullOrEmpty(instance))
            return "cloud.garnonor.daldara";
        // The suffix is the first 8 bytes of the SHA-256 hash, written as 16 hex characters, so
        // the same instance value maps to the same id on every run.
        byte[] hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(instance));
        return "cloud.garnonor.daldara.Dev." + Convert.ToHexString(hash.AsSpan(0, 8));
    }

    /// <summary>Per-user protocol→exe binding so a toast click reaches the running program.</summary>
    private void RegisterProtocol()
    {
        string? exe = Environment.ProcessPath;
        // Skipped when there is no process path, when the executable has another file name or when
        // the instance variable is set; _protocolRegistered then stays false.
        if (exe is null
            || Path.GetFileName(exe).Equals("DaldaRa.exe", StringComparison.OrdinalIgnoreCase) is false
            || string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DALDARA_INSTANCE")) is false)
            return; // release exe only: a dev build must not steal the shared protocol binding
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + NotificationTarget.Scheme);
            key.SetValue("", "URL:DaldaRa notification");
            // The empty "URL Protocol" value marks the key as a URL protocol handler for the
            // shell.
            key.SetValue("URL Protocol", "");
            using var cmd = key.CreateSubKey(@"shell\open\command");
            // The shell replaces %1 with the clicked URI, so the executable receives it as its
            // first argument; the quotes keep paths with spaces intact.
            cmd.SetValue("", $"\"{exe}\" \"%1\"");
            _protocolRegistered = true;
        }
        catch (Exception e)
        {
            Trace.WriteLine("Toast protocol registration failed: " + e);
        }
    }

    public void Show(string title, string body, int talkMode = 0, int toFromId = 0, string? msgId = null, int userId = 0)
    {
        if (_notifier is null) return;
        try
        {
            var doc = new XmlDocument();
            // A protocol toast needs both a registered handler and a known user id.
            bool activationAvailable = _protocolRegistered && userId > 0;
            // Example: userId 7, talkMode Private, toFromId 42, msgId null gives a target with an
            // empty message id; talkMode 0 or toFromId 0 gives null and a plain toast.
            NotificationTarget? target = activationAvailable && talkMode is Models.TalkMode.Private or Models.TalkMode.Group && toFromId > 0
                ? new NotificationTarget(userId, talkMode, toFromId, msgId ?? "") : null;
            // With a target, its URI becomes the launch value; without one, BuildXml falls back to
            // the query-string launch.
            doc.LoadXml(BuildXml(title, body, talkMode, toFromId, msgId, target?.ToUri()));
            var note = new ToastNotification(doc)
            {
                Tag = Tag(talkMode, toFromId),
                Group = Group,
                ExpirationTime = DateTimeOffset.Now.AddDays(1),
            };
            // Only plain toasts get this handler, because a protocol toast reaches the app through
            // its URI instead.
            if (target == null)
                note.Activated += (_, _) => Activated?.Invoke(talkMode, toFromId, msgId);
            _notifier.Show(note);
        }
        catch (Exception e)
        {
            Trace.WriteLine("Toast show failed: " + e);
        }
    }

    /// <summary>
    /// Removes the toasts of one conversation from the notification history; errors are ignored.
    /// </summary>
    public void Clear(int talkMode, int toFromId)
    {
        if (_notifier is null) return;
        try { ToastNotificationManager.History.Remove(Tag(talkMode, toFromId), Group, _appId); }
        catch (Exception) { }
    }

    public void ClearAll()
    {
        if (_notifier is null) return;
        try { ToastNotificationManager.History.Clear(_appId); }
        catch (Exception) { }
    }

    /// <summary>
    /// Example: talkMode 2 and toFromId 42 give "2-42".
    /// </summary>
    internal static string Tag(int talkMode, int toFromId) => $"{talkMode}-{toFromId}";

    internal static string BuildXml(string title, string body, int talkMode, int toFromId, string? msgId = null,
        string? protocolUri = null)
    {
        // Example: talkMode 1, toFromId 42, msgId "a/b" gives
        // "talk_mode=1&to_from_id=42&msg_id=a%2Fb". The & then becomes &amp; inside the attribute.
        var launch = $"talk_mode={talkMode}&to_from_id={toFromId}" +
            (string.IsNullOrEmpty(msgId) ? "" : "&msg_id=" + Uri.EscapeDataString(msgId));
        // The protocol activation type is added only when a URI is given.
        string activation = protocolUri == null ? "" : " activationType=\"protocol\"";
        // SecurityElement.Escape turns XML special characters into entities, so the launch value,
        // title and body cannot break the document.
        return $"""
            <toast launch="{SecurityElement.Escape(protocolUri ?? launch)}"{activation}>
              <visual>
                <binding template="ToastGeneric">
                  <text hint-maxLines="1">{SecurityElement.Escape(title)}</text>
                  <text>{SecurityElement.Escape(body)}</text>
                </binding>
              </visual>
              <audio src="ms-winsoundevent:Notification.IM" />
            </toast>
            """;
    }
}
