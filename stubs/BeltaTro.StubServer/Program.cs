// Stand-in for the game's web API and patch server, which can't be had here.
// API (under /api): POST auth/login, POST auth/play-token, GET news, GET events,
// checked against and served from accounts.json, news.json and events.json beside it.
// Patch: GET /patchlist.json, built on each request from the files of the folder named by
// the PatchFolder setting (appsettings.json), and those files under /patch/.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

namespace BeltaTro.StubServer;

public record StubAccount(long Id, string Name, string Password, int Authority, int Language, int LastUsedSp);
public record LoginRequest(string Name, string Password);
public record PlayTokenRequest(string RefreshToken);

public static class StubServer
{
    public static Task Main(string[] args) => Build(args).RunAsync();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var app = builder.Build();
        var root = app.Environment.ContentRootPath;
        var patchFolder = Path.GetFullPath(Path.Combine(root, app.Configuration["PatchFolder"]!));
        var accounts = JsonSerializer.Deserialize<List<StubAccount>>(File.ReadAllText(Path.Combine(root, "accounts.json")), JsonSerializerOptions.Web)!;
        var refreshTokens = new ConcurrentDictionary<string, StubAccount>();

        app.MapPost("/api/auth/login", (LoginRequest request) =>
        {
            var account = accounts.FirstOrDefault(a => a.Name == request.Name && a.Password == request.Password);
            if (account == null)
                return Results.Json(new { success = false, message = "Wrong name or password" }, statusCode: 401);

            var refreshToken = Guid.NewGuid().ToString("N");
            refreshTokens[refreshToken] = account;
            return Results.Json(new
            {
                success = true,
                refreshToken,
                account = new { account.Id, account.Name, account.Authority, account.Language, account.LastUsedSp }
            });
        });

        app.MapPost("/api/auth/play-token", (PlayTokenRequest request) =>
            refreshTokens.TryGetValue(request.RefreshToken, out var account)
                ? Results.Json(new { success = true, playToken = Guid.NewGuid().ToString("N"), accountName = account.Name })
                : Results.Json(new { success = false, message = "Invalid refresh token, please log in again" }, statusCode: 401));

        app.MapGet("/api/news", () => Results.File(Path.Combine(root, "news.json"), "application/json"));
        app.MapGet("/api/events", () => Results.File(Path.Combine(root, "events.json"), "application/json"));

        app.MapGet("/patchlist.json", () => new
        {
            entries = Directory.EnumerateFiles(patchFolder, "*", SearchOption.AllDirectories).Select(file =>
            {
                var relative = Path.GetRelativePath(patchFolder, file).Replace('\\', '/');
                using var stream = File.OpenRead(file);
                return new { file = relative, path = relative, sha1 = Convert.ToHexStringLower(SHA1.HashData(stream)), size = stream.Length, folder = false };
            }).ToList()
        });
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(patchFolder),
            RequestPath = "/patch",
            ServeUnknownFileTypes = true
        });
        return app;
    }
}
