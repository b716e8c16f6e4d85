/*
 * Connects a WebView2 page to the launcher's auth, patch, storage and game-launch services by
 * exchanging JSON strings of the form {type, payload}. Each incoming message is parsed into a
 * BridgeMessage and routed by its Type to a handler. The handler reads fields from the JObject
 * payload, calls one or more services, and usually answers through SendToFrontend with a matching
 * response type. The "game_path" setting is the shared state that the patching, play,
 * settings-tool and folder handlers all read or write. Attach must run before any message can
 * arrive, and until it does every outgoing message is silently dropped.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using BeltaTro.Launcher.Models;

namespace BeltaTro.Launcher.Services;

/// <summary>
/// Handles communication between C# and the WebView2 frontend.
/// Frontend sends messages via window.chrome.webview.postMessage(JSON).
/// C# sends messages via webView.CoreWebView2.PostWebMessageAsString(JSON).
/// </summary>
public class BridgeService
{
    private readonly AuthService _auth;
    private readonly PatchService _patch;
    private readonly GameLauncherService _gameLauncher;
    private readonly StorageService _storage;
    private CoreWebView2? _webView;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;

    /// <summary>
    /// Serializes every outgoing envelope with camelCase property names, so a model property such
    /// as PlayToken arrives in JavaScript as playToken; anonymous objects already written in
    /// lowercase pass through unchanged.
    /// </summary>
    private static readonly JsonSerializerSettings CamelSettings = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver()
    };

    public BridgeService(
        AuthService auth,
        PatchService patch,
        GameLauncherService gameLauncher,
        StorageService storage,
        System.Windows.Threading.Dispatcher dispatcher)
    {
        _auth = auth;
        _patch = patch;
        _gameLauncher = gameLauncher;
        _storage = storage;
        _dispatcher = dispatcher;

        // Subscribed once in the constructor, so every progress event from the patch service is
        // forwarded as "downloadProgress"; events raised before Attach are lost because
        // SendToFrontend has no view yet.
        _patch.OnProgress += progress =>
        {
            SendToFrontend("downloadProgress", progress);
        };
    }

    public void Attach(CoreWebView2 webView)
    {
        _webView = webView;
        // Only string messages are read, and replies are posted back to this same view.
        _webView.WebMessageReceived += OnMessageReceived;
    }

    /// <summary>
    /// Any exception from parsing or from a handler ends processing of that message with no reply
    /// to the page. Because this handler is async, a second message can start while an awaited
    /// handler such as an update download is still running.
    /// </summary>
    private async void OnMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            var json = e.TryGetWebMessageAsString();
            // Null or empty messages are ignored before deserialization is attempted.
            if (string.IsNullOrEmpty(json)) return;

            var message = JsonConvert.DeserializeObject<BridgeMessage>(json);
            if (message == null) return;

            // Type matching is case-sensitive, and unknown types fall through with no reply.
            switch (message.Type)
            {
                case "login":
                    await HandleLogin(message.Payload);
                    break;

                case "logout":
                    HandleLogout(message.Payload);
                    break;

                case "getPatchInfo":
                    await HandleGetPatchInfo();
                    break;

                case "startUpdate":
                    await HandleStartUpdate();
                    break;

                case "play":
                    await HandlePlay(message.Payload);
                    break;

                case "getNews":
                    await HandleGetNews();
                    break;

                case "getEvents":
                    await HandleGetEvents();
                    break;

                case "getAccounts":
                    HandleGetAccounts();
                    break;

                case "setSetting":
                    HandleSetSetting(message.Payload);
                    break;

                case "getSetting":
                    HandleGetSetting(message.Payload);
                    break;

                case "openSettings":
                    HandleOpenSettings();
                    break;

                case "repair":
                    await HandleRepair();
                    break;

                // Killing the process sends no response message.
                case "killProcess":
                    _gameLauncher.KillGameProcess();
                    break;

                case "selectGamePath":
                    HandleSelectGamePath();
                    break;

                case "setGamePath":
                    HandleSetGamePath(message.Payload);
                    break;

                case "getGamePath":
                    HandleGetGamePath();
                    break;

                case "minimize":
                    Application.Current.MainWindow.WindowState = WindowState.Minimized;
                    break;
            }
        }
        catch (Exception)
        {
        }
    }

    private async Task HandleLogin(JObject? payload)
    {
        if (payload == null) return;

        // Missing fields become empty strings, so the whitespace check below rejects both absent
        // and blank credentials.
        var username = payload["name"]?.ToString() ?? "";
        var password = payload["password"]?.ToString() ?? "";

        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            SendToFrontend("loginResponse", new { success = false, message = "Username and password required" });
            return;
        }

        var result = await _auth.LoginAsync(username, password);
        // The service's result object is forwarded as-is and camelCased on the way out.
        SendToFrontend("loginResponse", result);
    }

    private void HandleLogout(JObject? payload)
    {
        // A missing or non-positive accountId becomes 0, which skips the logout call. The reply
        // still reports success and echoes the id.
        var accountId = payload?["accountId"]?.Value<long>() ?? 0;
        if (accountId > 0)
        {
            _auth.Logout(accountId);
        }
        SendToFrontend("logoutResponse", new { success = true, accountId });
    }

    private async Task HandleGetPatchInfo()
    {
        var gamePath = _storage.GetSetting("game_path") ?? "";
        if (string.IsNullOrEmpty(gamePath))
        {
            // The noGamePath flag lets the page tell "no folder chosen" apart from a failed or
            // empty update check.
            SendToFrontend("patchInfoResponse", new { success = false, count = 0, totalSize = 0L, noGamePath = true });
            return;
        }
        var (hasUpdates, count, totalSize) = await _patch.CheckForUpdatesAsync(gamePath);
        // success mirrors hasUpdates, so it is false both when nothing needs patching and when the
        // check failed. LastError in message is what tells these apart.
        SendToFrontend("patchInfoResponse", new { success = hasUpdates, count, totalSize, noGamePath = false, message = _patch.LastError });
    }

    private async Task HandleStartUpdate()
    {
        var gamePath = _storage.GetSetting("game_path") ?? "";
        if (string.IsNullOrEmpty(gamePath))
        {
            SendToFrontend("updateComplete", new { success = false, message = "Game path not set" });
            return;
        }
        var success = await _patch.DownloadUpdatesAsync(gamePath);
        // An error message is included only when the download failed.
        SendToFrontend("updateComplete", new { success, message = success ? "" : _patch.LastError });
    }

    private async Task HandlePlay(JObject? payload)
    {
        // The checks run in a fixed order: account, then game path, then play token, then launch.
        // The first failure answers with its own message and stops the sequence.
        var accountId = payload?["accountId"]?.Value<long>() ?? 0;
        if (accountId <= 0)
        {
            SendToFrontend("playResponse", new { success = false, message = "No account selected" });
            return;
        }

        var gamePath = _storage.GetSetting("game_path") ?? "";
        if (string.IsNullOrEmpty(gamePath))
        {
            SendToFrontend("playResponse", new { success = false, message = "Game path not set" });
            return;
        }

        var tokenResult = await _auth.GetPlayTokenAsync(accountId);
        if (!tokenResult.Success || string.IsNullOrEmpty(tokenResult.PlayToken))
        {
            SendToFrontend("playResponse", new { success = false, message = tokenResult.Message ?? "Failed to get play token" });
            return;
        }

        var account = _storage.GetAccounts().FirstOrDefault(a => a.Id == accountId);
        // The stored account's Language is used when it is positive, otherwise 2. For example, a
        // null or 0 language gives 2, while 3 stays 3.
        var languageId = account?.Language is > 0 ? account.Language.Value : 2;
        // The name comes from the token reply first, then from the stored account, then falls back
        // to "Player".
        var accountName = tokenResult.AccountName ?? account?.Name ?? "Player";

        var (result, message) = _gameLauncher.LaunchGame(
            gamePath,
            tokenResult.PlayToken,
            accountName,
            languageId,
            accountId);

        SendToFrontend("playResponse", new { success = result, message });
    }

    private async Task HandleGetNews()
    {
        var news = await _auth.GetNewsAsync(4);
        // The list is wrapped under a "news" property rather than sent bare.
        SendToFrontend("newsResponse", new { news });
    }

    private async Task HandleGetEvents()
    {
        var events = await _auth.GetEventsAsync();
        // When the service returns null, no eventsResponse is sent at all, so the page must not
        // wait on one.
        if (events != null)
        {
            SendToFrontend("eventsResponse", events);
        }
    }

    private void HandleGetAccounts()
    {
        var accounts = _storage.GetAccounts();
        SendToFrontend("accountsResponse", new { accounts });
    }

    private void HandleSetSetting(JObject? payload)
    {
        var key = payload?["key"]?.ToString();
        var value = payload?["value"]?.ToString();
        // Both key and value must be present. Any JSON token is stored as its string form. If
        // either is missing, nothing is sent back.
        if (key != null && value != null)
        {
            _storage.SetSetting(key, value);
            SendToFrontend("settingResponse", new { success = true, key, value });
        }
    }

    private void HandleGetSetting(JObject? payload)
    {
        var key = payload?["key"]?.ToString();
        if (key != null)
        {
            var value = _storage.GetSetting(key);
            // A setting that is not stored is reported as an empty string instead of null.
            SendToFrontend("settingResponse", new { key, value = value ?? "" });
        }
    }

    private void HandleOpenSettings()
    {
        var gameDir = _storage.GetSetting("game_path") ?? "";
        var ntConfigPath = Path.Combine(gameDir, "NtConfig.exe");
        // The tool is started only if the file exists in the game folder, and no reply is sent
        // either way.
        if (File.Exists(ntConfigPath))
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = ntConfigPath,
                UseShellExecute = true
            });
        }
    }

    private void HandleSelectGamePath()
    {
        // The folder dialog must be created and shown on the dispatcher's thread. Invoke blocks
        // until the user closes it.
        _dispatcher.Invoke(() =>
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select BeltaTro installation folder",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true
            };

            // Pre-select current path if set
            var current = _storage.GetSetting("game_path");
            if (!string.IsNullOrEmpty(current))
                dialog.SelectedPath = current;

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var path = dialog.SelectedPath;
                _storage.SetSetting("game_path", path);
                // Only a confirmed choice overwrites "game_path"; cancelling leaves the stored
                // path unchanged.
                SendToFrontend("gamePathResponse", new { success = true, path });
            }
            else
            {
                SendToFrontend("gamePathResponse", new { success = false, path = "" });
            }
        });
    }

    private void HandleSetGamePath(JObject? payload)
    {
        var path = payload?["path"]?.ToString() ?? "";
        if (!string.IsNullOrEmpty(path))
        {
            // Creates the folder and any missing parents, and does nothing if it already exists.
            // An invalid path throws here, before the setting is saved, so no reply is sent.
            Directory.CreateDirectory(path);
            _storage.SetSetting("game_path", path);
            SendToFrontend("gamePathResponse", new { success = true, path });
        }
    }

    private void HandleGetGamePath()
    {
        var path = _storage.GetSetting("game_path") ?? "";
        // success only reports whether a path is stored. It does not check that the folder exists.
        SendToFrontend("gamePathResponse", new { success = !string.IsNullOrEmpty(path), path });
    }

    private async Task HandleRepair()
    {
        // The manifest is cleared before the check, and the reply the page receives is the usual
        // patchInfoResponse from HandleGetPatchInfo.
        _storage.ClearManifest();
        await HandleGetPatchInfo();
    }

    /// <summary>
    /// Push a message to the frontend.
    /// </summary>
    public void SendToFrontend(string type, object payload)
    {
        if (_webView == null) return;

        // The JSON is built on the calling thread. Only the post is queued to the dispatcher and
        // is not awaited, so callers such as progress events on background threads return
        // immediately.
        var json = JsonConvert.SerializeObject(new { type, payload }, CamelSettings);
        _dispatcher.InvokeAsync(() =>
        {
            // A failed post is discarded, so one bad send cannot throw back into the dispatcher.
            try { _webView.PostWebMessageAsString(json); }
            catch (Exception) { }
        });
    }
}
