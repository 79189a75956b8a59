using System.Runtime.CompilerServices;

namespace DaldaRa.Tests;

/// <summary>Points the app's data folders (and the DPAPI stand-in's key) at a fresh temp folder
/// before any test touches AppInfo, so tests never read or write a real profile.</summary>
internal static class TestEnvironment
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "daldara-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>The release host UpdateService asks (DALDARA_RELEASE_URL, read once): a loopback port free
    /// at start, served by the PublishedFiles fixture, so no test reaches the built-in address.</summary>
    public static Uri ReleaseHost { get; } = FreeLoopback();

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("DALDARA_INSTANCE", null);
        Environment.SetEnvironmentVariable("DALDARA_RELEASE_URL", ReleaseHost.ToString());
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Root, recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        };
    }

    /// <summary>The repository root: the first parent of the test assembly that holds DaldaRa.sln.</summary>
    public static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "DaldaRa.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("DaldaRa.sln not found above the test assembly");
    }

    private static Uri FreeLoopback()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return new Uri($"http://127.0.0.1:{port}/");
    }

    public static string NewDirectory() => Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;
}
