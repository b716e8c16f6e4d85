/*
 * When the window loads, it reads the server URLs from launcher.json beside the exe and builds one
 * StorageService that the patch, auth and bridge services share. It then initialises WebView2,
 * attaches the bridge and serves the page from the local wwwroot folder. The storage is kept in a
 * field so the window can dispose it on close.
 */
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using BeltaTro.Launcher.Services;

namespace BeltaTro.Launcher;

/// <summary>
/// Hosts the launcher page in WebView2 and wires it to the services through BridgeService.
/// </summary>
public partial class MainWindow : Window
{
    private StorageService? _storage;

    public MainWindow()
    {
        InitializeComponent();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Server URLs, shipped beside the exe
        var settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "launcher.json")));

        _storage = new StorageService();
        var patch = new PatchService(_storage, (string)settings["patchlistUrl"]!, (string)settings["patchBaseUrl"]!);
        var auth = new AuthService(_storage, (string)settings["apiUrl"]!);
        var bridge = new BridgeService(auth, patch, new GameLauncherService(), _storage, Dispatcher);

        // CoreWebView2 stays null until this initialisation finishes, so attaching and navigating
        // must come after it.
        await WebView.EnsureCoreWebView2Async();
        bridge.Attach(WebView.CoreWebView2);
        WebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
            "launcher.local", Path.Combine(AppContext.BaseDirectory, "wwwroot"), CoreWebView2HostResourceAccessKind.Allow);
        WebView.CoreWebView2.Navigate("https://launcher.local/index.html");
    }

    /// <summary>
    /// The storage is null if the window closes before OnLoaded has created it.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e) => _storage?.Dispose();
}
