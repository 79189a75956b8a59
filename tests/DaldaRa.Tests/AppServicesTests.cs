using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using VelbeTor.Desktop.Services;

namespace DaldaRa.Tests;

/// <summary>Files published on the loopback release host (TestEnvironment.ReleaseHost), which also
/// serves as a web origin: path → body, anything else 404.</summary>
public sealed class PublishedFiles : IAsyncLifetime
{
    /// <summary>
    /// Shared by every test in the class. A path absent here is answered with 404, which the update
    /// and web-integrity checks read as nothing published.
    /// </summary>
    public Dictionary<string, byte[]> Files { get; } = [];
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before any test receives the fixture.
    /// </summary>
    private WebApplication _host = null!;

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Keeps the host's own log output out of the test run.
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(TestEnvironment.ReleaseHost.ToString());
        _host = builder.Build();
        // A single terminal handler looks up the exact request path, such as /app.js. A hit writes
        // the bytes with the default 200 status; a miss only sets 404, and Task.FromResult turns
        // that assignment into a completed task.
        _host.Run(ctx => Files.TryGetValue(ctx.Request.Path.Value ?? "", out var body)
            ? ctx.Response.Body.WriteAsync(body).AsTask()
            : Task.FromResult(ctx.Response.StatusCode = StatusCodes.Status404NotFound));
        await _host.StartAsync();
    }

    public async Task DisposeAsync() => await _host.DisposeAsync();
}

/// <summary>The jobs App.cs joins beside the chat: self-update, toasts, single instance and
/// autostart, the web-client check, sign-out's local wipe and the group description.</summary>
public sealed class AppServicesTests(ChatServerFixture server, PublishedFiles published)
    : IClassFixture<ChatServerFixture>, IClassFixture<PublishedFiles>
{
    [Fact]
    public async Task UpdateCheckSaysNoUpdateOnA404AndRefusesAnUnsignedManifest()
    {
        // The three delegates do nothing or return null, so only Status is observed.
        var updates = new UpdateManager(new UpdateService(new HttpClient()), () => null, (_, _) => { }, () => { });

        // No check entry is published yet, so this request gets the fixture's 404.
        await updates.CheckAsync(interactive: false);
        Assert.StartsWith("已是最新版本", updates.Status);

        // A newer release whose signature the built-in key does not verify.
        published.Files["/v1/apps/daldara/check"] = Encoding.UTF8.GetBytes($$"""
            {"manifest":{"app":"daldara","platform":"win-x64","channel":"stable","versionCode":{{UpdateService.CurrentVersionCode + 1}},
             "versionName":"9.9.9","file":"d.zip","sha256":"{{new string('a', 64)}}","size":10,"signature":"{{Convert.ToBase64String(new byte[64])}}"},
             "downloadPath":"d.zip"}
            """);
        // The finally block removes the entry so later tests sharing the fixture still get the
        // 404.
        try
        {
            await updates.CheckAsync(interactive: false);
            Assert.Equal("更新信息签名无效，已忽略", updates.Status);
        }
        finally
        {
            published.Files.Remove("/v1/apps/daldara/check");
        }
    }

    [Fact]
    public void AfterAnUpdateTheNewCopyWaitsForTheOldOneAndDropsTheDownloads()
    {
        // This leftover download is what FinishPendingUpdate is expected to delete.
        var downloads = Directory.CreateDirectory(Path.Combine(AppInfo.LocalDirectory, "updates")).FullName;
        File.WriteAllText(Path.Combine(downloads, "daldara-9.9.9-win-x64.zip"), "zip");
        // A one-second sleep process plays the old copy. HasExited being true right after the call
        // shows that the call waited for that pid.
        using var old = Process.Start("sleep", "1");

        // As ApplyAndRestart starts the new copy.
        UpdateService.FinishPendingUpdate(["--wait-pid", old.Id.ToString(), "--updated", "9.9.9"]);

        Assert.True(old.HasExited);
        Assert.Empty(Directory.GetFiles(downloads));
    }

    [Fact]
    public void ToastsAreOffWithoutWindowsAndTheirXmlCarriesTheClickTarget()
    {
        // Only the unavailable path is exercised off Windows; BuildXml below runs on every
        // platform.
        if (!OperatingSystem.IsWindows())
        {
            // As App starts it: no registry, no WinRT toasts; Show then does nothing.
            var notifications = new NotificationService();
            notifications.Initialize("icon.png");
            Assert.False(notifications.IsAvailable);
            notifications.Show("title", "body", 1, 2, "m1", 7);
        }

        var plain = XElement.Parse(NotificationService.BuildXml("A & <B>", "\"hi\"", 2, 15, "a/b"));
        // The launch value is a query string with percent-encoded values, so a/b becomes a%2Fb.
        Assert.Equal("talk_mode=2&to_from_id=15&msg_id=a%2Fb", plain.Attribute("launch")!.Value);
        Assert.Null(plain.Attribute("activationType"));
        // XElement.Parse would reject a raw & or <, so parsing at all shows BuildXml escaped them,
        // and Value gives them back unescaped.
        Assert.Equal(["A & <B>", "\"hi\""], plain.Descendants("text").Select(t => t.Value));

        var uri = new NotificationTarget(7, 2, 15, "m1").ToUri();
        // When a target URI is given, launch holds that URI and activationType is protocol;
        // without one, as above, activationType is absent.
        var protocol = XElement.Parse(NotificationService.BuildXml("t", "b", 2, 15, "m1", uri));
        Assert.Equal((uri, "protocol"), (protocol.Attribute("launch")!.Value, protocol.Attribute("activationType")!.Value));
    }

    [Fact]
    public async Task ASecondLaunchHandsItsTargetOrAnActivationToTheFirst()
    {
        using var first = new SingleInstance();
        Assert.True(first.IsFirstInstance);
        // RunContinuationsAsynchronously stops the awaiting test code from running inline on the
        // listener's thread when a result is set.
        var activated = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var opened = new TaskCompletionSource<NotificationTarget>(TaskCreationOptions.RunContinuationsAsynchronously);
        first.ListenForActivation(() => activated.TrySetResult());
        // The listening task is discarded, not awaited; its results arrive through the
        // TaskCompletionSource.
        _ = first.ListenForNotificationsAsync(t => opened.TrySetResult(t));

        using var second = new SingleInstance();
        Assert.False(second.IsFirstInstance);
        var target = NotificationTarget.Parse("daldara-notification://message/1/1/2/")!;
        // A target is delivered to the notification listener, while the null below goes to the
        // plain activation callback.
        second.ForwardActivation(target);
        // WaitAsync caps each wait at ten seconds, so a lost handoff fails the test instead of
        // hanging it.
        Assert.Equal(target, await opened.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        second.ForwardActivation(null);
        await activated.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void AutoStartTogglesTheXdgEntry()
    {
        if (OperatingSystem.IsWindows()) return;
        // The null-forgiving operator assumes the test environment sets XDG_CONFIG_HOME.
        var entry = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "autostart", "daldara.desktop");
        AutoStart.Set(true);
        Assert.True(AutoStart.IsEnabled);
        // The Exec line quotes the process path and adds --minimized.
        Assert.Contains($"Exec=\"{AppInfo.ProcessPath}\" --minimized\n", File.ReadAllText(entry));
        AutoStart.Set(false);
        // Disabling must both report off and delete the file.
        Assert.False(AutoStart.IsEnabled || File.Exists(entry));
    }

    [Fact]
    public async Task WebIntegrityComparesTheSignedManifestWithTheServedFiles()
    {
        using var http = new HttpClient();
        // The chat stand-in publishes no web manifest: Settings shows that it can't be checked.
        var none = await WebIntegrity.CheckAsync(http, server.BaseUri, default, Convert.ToBase64String(new byte[32]));
        Assert.Equal((WebIntegrity.State.Unavailable, "网页版没有提供发布清单（404）"), (none.State, none.Detail));

        // A fresh Ed25519 key is made each run; only its public key, passed to CheckAsync, can
        // verify the manifest.
        var key = new Ed25519PrivateKeyParameters(new Org.BouncyCastle.Security.SecureRandom());
        var publicKey = Convert.ToBase64String(key.GeneratePublicKey().GetEncoded());
        byte[] app = Encoding.UTF8.GetBytes("console.log(1)");
        // Each file name maps to the lowercase hex SHA-256 of the bytes served under that name.
        var files = new JsonObject { ["app.js"] = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(app)) };
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        // The signature covers SignedPayload of the version and the file map, not the JSON text
        // published below.
        var payload = WebIntegrity.SignedPayload("1.0", files);
        signer.BlockUpdate(payload, 0, payload.Length);
        published.Files["/web-manifest.json"] = Encoding.UTF8.GetBytes(new JsonObject
        {
            ["version"] = "1.0", ["files"] = files, ["signature"] = Convert.ToBase64String(signer.GenerateSignature()),
        }.ToJsonString());
        published.Files["/app.js"] = app;
        var checkedResults = new List<WebIntegrity.Result>();
        // Checked is static, so the handler is removed in finally to keep it from collecting other
        // tests' checks.
        WebIntegrity.Checked += checkedResults.Add;
        try
        {
            var intact = await WebIntegrity.CheckAsync(http, TestEnvironment.ReleaseHost, default, publicKey);
            Assert.Equal((WebIntegrity.State.Verified, "1.0"), (intact.State, intact.Version));

            // Only the served file changes while the manifest and signature stay valid, so the
            // result is Mismatch naming app.js.
            published.Files["/app.js"] = Encoding.UTF8.GetBytes("console.log(2)");
            var tampered = await WebIntegrity.CheckAsync(http, TestEnvironment.ReleaseHost, default, publicKey);
            Assert.Equal((WebIntegrity.State.Mismatch, "（不一致的文件：app.js）"), (tampered.State, tampered.Detail));
            // Each CheckAsync raises Checked with its result, and TakeLast(2) compares the two
            // made here, in order.
            Assert.Equal([intact, tampered], checkedResults.TakeLast(2));
        }
        finally
        {
            WebIntegrity.Checked -= checkedResults.Add;
            published.Files.Remove("/web-manifest.json");
            published.Files.Remove("/app.js");
        }
    }

    [Fact]
    public void SignOutWipesOnlyThatAccountsLocalData()
    {
        const int uid = 4343;
        // These local helpers give each account its own outbox folder and cursor file, so 4343 and
        // 4344 sit side by side.
        string Outbox(int id) => Path.Combine(AppInfo.DataDirectory, "outbox", id.ToString());
        string Cursor(int id) => Path.Combine(AppInfo.DataDirectory, $"message-cursor-{id}.txt");
        foreach (var id in new[] { uid, uid + 1 })
        {
            Directory.CreateDirectory(Outbox(id));
            Directory.CreateDirectory(Path.Combine(AppInfo.MediaDirectory, id.ToString()));
            File.WriteAllText(Cursor(id), "c");
        }

        // Only 4343 is cleared; the entries for 4344 serve as the control that nothing else is
        // removed.
        new StorageManager(new SettingsStore()).ClearAccount(uid);

        Assert.False(Directory.Exists(Outbox(uid)) || Directory.Exists(Path.Combine(AppInfo.MediaDirectory, uid.ToString())) || File.Exists(Cursor(uid)));
        Assert.True(Directory.Exists(Outbox(uid + 1)) && File.Exists(Cursor(uid + 1)));
    }

    [Fact]
    public async Task AGroupsDescriptionReachesTheContactsPage()
    {
        using var alice = await server.LoginAsync("alice");
        // Group 10 is the seeded Demo group.
        var detail = await alice.GroupDetailAsync(10);
        Assert.Equal(("Demo", "演示用的群聊：Alice、Bob 和 Carol 都在这里。"), (detail.GroupName, detail.GroupProfile));
    }
}
