// Stands in for the DaldaRa chat server (the app's backend, which can't be had here): start-up,
// options and the JSON/error conventions shared by every endpoint.
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace DaldaRaServer;

internal static class Program
{
    private static async Task Main(string[] args)
    {
        var app = await ChatServer.StartAsync(args);
        Console.WriteLine("DaldaRaServer listening on " + ChatServer.BaseAddress(app));
        await app.WaitForShutdownAsync();
    }
}

/// <summary>Builds and starts the stand-in. Options: --port N (0 = any free port, default 5080),
/// --host (default 127.0.0.1), --seed FILE, --key FILE (default seed.json / rsa_private.pem beside
/// the assembly), --access-ttl SECONDS (default 7200), --voice true|false (default true),
/// --refresh-grace SECONDS (how long a rotated refresh token answers 409 before 401; default 10);
/// --moon true|false (default false; true = api/v1/auth/sso/* offers sign-in with the Moon account
/// service below, Endpoints.Sso.cs); --moon-* options: see <see cref="MoonServer"/>.</summary>
public static class ChatServer
{
    /// <summary>snake_case keys, case-insensitive reads, numbers accepted as strings.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static async Task<WebApplication> StartAsync(string[] args, CancellationToken ct = default)
    {
        var opt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i + 1 < args.Length; i += 2)
            opt[args[i].TrimStart('-')] = args[i + 1];
        string Opt(string name, string fallback) => opt.TryGetValue(name, out var v) ? v : fallback;

        var dir = AppContext.BaseDirectory;
        var store = new Store(File.ReadAllText(Opt("key", Path.Combine(dir, "rsa_private.pem"))),
            int.Parse(Opt("access-ttl", "7200")), bool.Parse(Opt("voice", "true")))
            { RotationGrace = TimeSpan.FromSeconds(int.Parse(Opt("refresh-grace", "10"))) };
        var seed = Opt("seed", Path.Combine(dir, "seed.json"));
        if (seed.Length > 0) store.LoadSeed(seed);

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [], ContentRootPath = dir });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Parse(Opt("host", "127.0.0.1")), int.Parse(Opt("port", "5080"))));
        var app = builder.Build();
        app.UseWebSockets();
        var moon = MoonServer.Map(app, Opt);

        var api = new Api(app, store);
        store.MapAuth(api);
        store.MapSso(api, bool.Parse(Opt("moon", "false")) ? moon : null);
        store.MapTalk(api);
        store.MapSocial(api);
        store.MapFiles(api);
        store.MapVoice(api);
        store.MapE2E(api);
        SocketHub.Map(app, store);

        var timer = new Timer(_ => store.VoiceTick(), null, 1000, 1000);
        app.Lifetime.ApplicationStopping.Register(() => { timer.Dispose(); store.Stopping.Cancel(); });
        await app.StartAsync(ct);
        return app;
    }

    /// <summary>The bound base address, e.g. http://127.0.0.1:5080 (the real port when 0 was asked).</summary>
    public static string BaseAddress(WebApplication app) => app.Urls.First();
}

/// <summary>A refusal: sent as a non-2xx status with body {code, message}.</summary>
public sealed class ApiError(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

/// <summary>Route helper: every business call is a POST under api/v1 with a JSON body, answered
/// with a bare JSON object; the handler runs under the store's lock.</summary>
sealed class Api(WebApplication app, Store store)
{
    public readonly WebApplication App = app;
    public readonly Store Store = store;
    public static readonly object Empty = new();

    public void Post<T>(string path, Func<int, T, object> handler, bool anonymous = false) =>
        App.MapPost("/api/v1/" + path, async (HttpContext ctx) =>
        {
            var text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            T? body;
            try { body = JsonSerializer.Deserialize<T>(string.IsNullOrWhiteSpace(text) ? "{}" : text, ChatServer.Json); }
            catch (JsonException) { body = default; }
            if (body is null)
            {
                await Write(ctx, 400, new { Code = 400, Message = "请求格式错误" });
                return;
            }
            await Run(ctx, anonymous, uid => handler(uid, body));
        });

    /// <summary>Authenticates (unless anonymous), runs the handler under the lock and writes its
    /// result or refusal.</summary>
    public async Task Run(HttpContext ctx, bool anonymous, Func<int, object> handler)
    {
        int status = 200;
        object result;
        byte[] bytes;
        lock (Store.Gate)
        {
            try
            {
                int uid = anonymous ? 0 : Store.Authenticate(ctx.Request.Headers.Authorization);
                result = handler(uid);
            }
            catch (ApiError e)
            {
                status = e.Status;
                result = new { Code = e.Status, e.Message };
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                status = 500;
                result = new { Code = 500, Message = "服务器内部错误" };
            }
            // Serialized under the lock: records share mutable extras with the store.
            bytes = JsonSerializer.SerializeToUtf8Bytes(result, result.GetType(), ChatServer.Json);
        }
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        await ctx.Response.Body.WriteAsync(bytes);
    }

    public static Task Write(HttpContext ctx, int status, object body)
    {
        ctx.Response.StatusCode = status;
        return ctx.Response.WriteAsJsonAsync(body, body.GetType(), ChatServer.Json);
    }
}
