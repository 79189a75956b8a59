namespace BeltaRen.Desktop;

/// <summary>Default token store for the current desktop OS.</summary>
public static class DesktopTokenStore
{
    public static ITokenStore CreateDefault(string appId, Action<BeltaRenLogLevel, string>? logger = null)
    {
        var dir = GetDataDirectory(appId);
        // For example, appId "my-app" gives the keyring service name "beltaren.my-app".
        var service = "beltaren." + appId;
        if (OperatingSystem.IsWindows())
        {
            return new DpapiTokenStore(Path.Combine(dir, "session.dat"));
        }

        if (OperatingSystem.IsMacOS())
        {
            return new KeyWrappedFileTokenStore(Path.Combine(dir, "session.dat"), new KeychainKeyProvider(service));
        }

        return new LinuxTokenStore(dir, service, logger);
    }

    /// <summary>Per-user directory for the given app id ({LocalAppData}/BeltaRen/{appId} on Windows, XDG data home on Linux/BSD, Application Support on macOS).</summary>
    public static string GetDataDirectory(string appId)
    {
        ValidateAppId(appId);
        if (OperatingSystem.IsWindows())
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "BeltaRen", appId);
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsMacOS())
        {
            return Path.Combine(home, "Library", "Application Support", "BeltaRen", appId);
        }

        var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // An empty or relative XDG_DATA_HOME is ignored, giving for example
        // ~/.local/share/beltaren/my-app.
        var dataHome = string.IsNullOrEmpty(xdg) || !Path.IsPathRooted(xdg) ? Path.Combine(home, ".local", "share") : xdg;
        return Path.Combine(dataHome, "beltaren", appId);
    }

    internal static void ValidateAppId(string appId)
    {
        ArgumentException.ThrowIfNullOrEmpty(appId);
        // These rules keep appId a single path segment: no separators, no leading dot (so neither
        // ".." nor a hidden name), and at most 100 characters.
        if (appId.Length > 100 || appId.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')) || appId.StartsWith('.'))
        {
            throw new ArgumentException("appId may only contain letters, digits, '.', '-' and '_'.", nameof(appId));
        }
    }
}
