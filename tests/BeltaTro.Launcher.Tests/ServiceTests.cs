/*
 * These tests run the services for real: against temporary folders, the stub server on a free
 * loopback port, and a copied client exe. Each test builds a Sandbox and disposes it at the end.
 * Parallel runs are disabled because Sandbox sets the process-wide XDG_DATA_HOME, so two tests
 * running at once would redirect each other's storage. The patch tests start the server on their
 * own small patch folder, so file counts and sizes can be asserted exactly.
 */
using System.Diagnostics;
using BeltaTro.Launcher.Models;
using BeltaTro.Launcher.Services;
using BeltaTro.StubServer;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeltaTro.Launcher.Tests;

/// <summary>
/// A temporary folder, StorageService's data folder pointed into it, and the stand-in server when asked for.
/// </summary>
public sealed class Sandbox : IAsyncDisposable
{
    /// <summary>
    /// Each sandbox gets a fresh uniquely named folder, which DisposeAsync deletes.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("beltatro-").FullName;
    public StorageService Storage { get; }
    public WebApplication? Server { get; private set; }
    /// <summary>
    /// This is only valid after StartServerAsync. With port 0, Urls reports the port actually bound
    /// once the server has started.
    /// </summary>
    public string Url => Server!.Urls.First();

    public Sandbox()
    {
        // The variable must be set before StorageService is constructed, so its data lands in this
        // sandbox.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir);
        Storage = new StorageService();
    }

    public string Folder(string name) => Directory.CreateDirectory(Path.Combine(Dir, name)).FullName;

    public async Task StartServerAsync(params string[] args)
    {
        Server = StubServer.StubServer.Build(["--urls", "http://127.0.0.1:0", .. args]);
        await Server.StartAsync();
    }

    public async ValueTask DisposeAsync()
    {
        // The server and storage are disposed before the folder holding their data is deleted.
        if (Server != null) await Server.DisposeAsync();
        Storage.Dispose();
        Directory.Delete(Dir, true);
    }
}

public class StorageServiceTests
{
    [Fact]
    public async Task SettingIsReadBackReplacedAndUnknownKeyIsNull()
    {
        await using var sandbox = new Sandbox();
        sandbox.Storage.SetSetting("game_path", "C:/Games/BeltaTro");
        Assert.Equal("C:/Games/BeltaTro", sandbox.Storage.GetSetting("game_path"));
        sandbox.Storage.SetSetting("game_path", "D:/BeltaTro");
        Assert.Equal("D:/BeltaTro", sandbox.Storage.GetSetting("game_path"));
        Assert.Null(sandbox.Storage.GetSetting("unknown"));
    }
}

public class AuthServiceTests
{
    [Fact]
    public async Task LoginStoresAccountAndWrongPasswordStoresNone()
    {
        await using var sandbox = new Sandbox();
        await sandbox.StartServerAsync();
        var auth = new AuthService(sandbox.Storage, sandbox.Url + "/api");

        // The stub answers 401, but AuthService still reads the body, so the server's message
        // comes through and nothing is stored.
        var wrong = await auth.LoginAsync("tester", "wrong");
        Assert.False(wrong.Success);
        Assert.Equal("Wrong name or password", wrong.Message);
        Assert.Empty(sandbox.Storage.GetAccounts());

        var login = await auth.LoginAsync("tester", "secret");
        Assert.True(login.Success);
        var account = Assert.Single(sandbox.Storage.GetAccounts());
        // The stored refresh token must be the very one the login returned, since play tokens are
        // later issued against it.
        Assert.Equal((1L, "tester", 2, login.RefreshToken), (account.Id, account.Name, account.Language, account.RefreshToken));
    }

    [Fact]
    public async Task PlayTokenOnlyForStoredAccountWithIssuedTokenUntilLogout()
    {
        await using var sandbox = new Sandbox();
        await sandbox.StartServerAsync();
        var auth = new AuthService(sandbox.Storage, sandbox.Url + "/api");
        await auth.LoginAsync("tester", "secret");

        var token = await auth.GetPlayTokenAsync(1);
        Assert.True(token.Success);
        Assert.False(string.IsNullOrEmpty(token.PlayToken));
        Assert.Equal("tester", token.AccountName);

        // Id 99 was never stored, so this fails without reaching the server.
        var unknown = await auth.GetPlayTokenAsync(99);
        Assert.False(unknown.Success);
        Assert.NotNull(unknown.Message);

        // The account is stored locally, but its token was never issued, so the server refuses it
        // with 401.
        sandbox.Storage.SaveAccount(new Account { Id = 7, Name = "forged", RefreshToken = "not-issued", Language = 2 });
        var refused = await auth.GetPlayTokenAsync(7);
        Assert.False(refused.Success);
        Assert.NotNull(refused.Message);

        auth.Logout(1);
        Assert.DoesNotContain(sandbox.Storage.GetAccounts(), a => a.Id == 1);
        Assert.False((await auth.GetPlayTokenAsync(1)).Success);
    }

    [Fact]
    public async Task NewsGivesNewestAtMostCountAndEventsComeAsServed()
    {
        await using var sandbox = new Sandbox();
        await sandbox.StartServerAsync();
        var auth = new AuthService(sandbox.Storage, sandbox.Url + "/api");

        var news = await auth.GetNewsAsync(2);
        // Expecting ids 2 then 3 checks the order by CreatedAt, newest first, and the cut to two
        // items.
        Assert.Equal(new[] { 2, 3 }, news.Select(n => n.Id));

        var events = await auth.GetEventsAsync();
        Assert.Equal("Double XP weekend", (string?)events?[0]?["title"]);
    }

    [Fact]
    public async Task UnreachableServerFailsWithMessageAndStoresNothing()
    {
        await using var sandbox = new Sandbox();
        // Nothing listens on port 1, so each call fails fast and returns its failure value.
        var auth = new AuthService(sandbox.Storage, "http://127.0.0.1:1/api");

        var login = await auth.LoginAsync("tester", "secret");
        Assert.False(login.Success);
        Assert.NotNull(login.Message);
        Assert.Empty(sandbox.Storage.GetAccounts());
        Assert.Empty(await auth.GetNewsAsync(4));
        Assert.Null(await auth.GetEventsAsync());
    }
}

public class GameLauncherServiceTests
{
    [Fact]
    public async Task LaunchPassesArgumentsAndKillEndsTheClient()
    {
        await using var sandbox = new Sandbox();
        var game = sandbox.Folder("game");
        // The test expects the copied client to write its arguments, one per line, to
        // client-args.txt and its process id to client.pid. It writes them in its working folder,
        // which is the game folder.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "NostaleClientX.exe"), Path.Combine(game, "NostaleClientX.exe"));
        var launcher = new GameLauncherService();

        var (success, message) = launcher.LaunchGame(game, "play-token", "tester", 2, 1);
        Assert.True(success, message);
        var argsFile = Path.Combine(game, "client-args.txt");
        // The client writes asynchronously after starting, so this polls for up to 5 seconds until
        // all four lines are present.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(argsFile) && File.ReadAllLines(argsFile).Length == 4, 5000));
        Assert.Equal(new[] { "play-token", "tester", "2", "1" }, File.ReadAllLines(argsFile));

        // The process is opened before the kill so that WaitForExit can confirm the kill ended it.
        using var client = Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(game, "client.pid"))));
        launcher.KillGameProcess();
        Assert.True(client.WaitForExit(5000));
    }

    [Fact]
    public async Task LaunchWithoutClientFailsWithMessage()
    {
        await using var sandbox = new Sandbox();
        var (success, message) = new GameLauncherService().LaunchGame(sandbox.Folder("empty"), "play-token", "tester", 2, 1);
        Assert.False(success);
        Assert.Contains("NostaleClientX.exe", message);
    }
}

public class PatchServiceTests
{
    private static async Task<(string patchDir, string game, PatchService patch)> StartAsync(Sandbox sandbox)
    {
        // The patch folder holds two files: version.txt with "1.1" (3 bytes) and data/items.dat
        // with "sample items" (12 bytes).
        var patchDir = sandbox.Folder("patch");
        Directory.CreateDirectory(Path.Combine(patchDir, "data"));
        File.WriteAllText(Path.Combine(patchDir, "version.txt"), "1.1");
        File.WriteAllText(Path.Combine(patchDir, "data", "items.dat"), "sample items");
        await sandbox.StartServerAsync("--PatchFolder", patchDir);
        return (patchDir, sandbox.Folder("game"), new PatchService(sandbox.Storage, sandbox.Url + "/patchlist.json", sandbox.Url + "/patch"));
    }

    [Fact]
    public async Task UpdateWritesAndRecordsFilesAndRepairFindsChangedFile()
    {
        await using var sandbox = new Sandbox();
        var (_, game, patch) = await StartAsync(sandbox);
        var progress = new List<DownloadProgress>();
        patch.OnProgress += progress.Add;

        // The result is (has updates, file count, bytes): both files are missing locally, 2 files,
        // 3 + 12 = 15 bytes.
        Assert.Equal((true, 2, 15L), await patch.CheckForUpdatesAsync(game));
        Assert.True(await patch.DownloadUpdatesAsync(game), patch.LastError);
        Assert.Equal("1.1", File.ReadAllText(Path.Combine(game, "version.txt")));
        Assert.Equal("sample items", File.ReadAllText(Path.Combine(game, "data", "items.dat")));
        // Manifest keys are the relative paths with forward slashes, as in the patch list.
        Assert.Equal(new[] { "data/items.dat", "version.txt" }, sandbox.Storage.GetManifest().Keys.Order());
        Assert.NotEmpty(progress);
        Assert.Equal((false, 0, 0L), await patch.CheckForUpdatesAsync(game));

        // With the manifest cleared, the check must compare the files themselves. The unchanged
        // items.dat matches, and only version.txt counts: 1 file of 3 bytes.
        File.WriteAllText(Path.Combine(game, "version.txt"), "1.0");
        sandbox.Storage.ClearManifest();
        Assert.Equal((true, 1, 3L), await patch.CheckForUpdatesAsync(game));
    }

    [Fact]
    public async Task FileChangedOnServerAfterCheckFailsWithSha1Mismatch()
    {
        await using var sandbox = new Sandbox();
        var (patchDir, game, patch) = await StartAsync(sandbox);

        await patch.CheckForUpdatesAsync(game);
        // The list fetched by the check still holds the old SHA1, so the new content downloaded
        // here fails verification on every retry.
        File.WriteAllText(Path.Combine(patchDir, "version.txt"), "1.2");
        Assert.False(await patch.DownloadUpdatesAsync(game));
        Assert.Equal("SHA1 mismatch after 3 retries: version.txt", patch.LastError);
        Assert.DoesNotContain("version.txt", sandbox.Storage.GetManifest().Keys);
        // The failed file was not recorded, so a fresh check still finds it, and starting the
        // check resets LastError to empty.
        Assert.True((await patch.CheckForUpdatesAsync(game)).hasUpdates);
        Assert.Equal("", patch.LastError);
    }
}
