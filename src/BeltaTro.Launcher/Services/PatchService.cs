/*
 * Brings a game folder up to date with a remote patch list. CheckForUpdatesAsync downloads the
 * list, decides per file whether it is stale from the stored manifest or, failing that, a fresh
 * SHA1 of the local file, and keeps the stale entries in _pendingUpdates; DownloadUpdatesAsync
 * must run afterwards to fetch exactly those. Each file is streamed to disk, hashed, recorded in
 * the manifest on a match and retried up to three times otherwise. LastError explains any false or
 * empty result.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using Newtonsoft.Json;
using BeltaTro.Launcher.Models;

namespace BeltaTro.Launcher.Services;

/// <summary>
/// Checks for patch updates and downloads files with progress reporting.
/// </summary>
public class PatchService
{
    private readonly HttpClient _http;
    private readonly StorageService _storage;
    private readonly string _patchlistUrl;
    private readonly string _patchBaseUrl;
    /// <summary>
    /// Set by CancelDownload and polled between files and between chunks; reset at the start of
    /// every download, so a cancel issued before DownloadUpdatesAsync starts has no effect.
    /// </summary>
    private bool _cancelRequested;

    /// <summary>
    /// Stale entries from the last check; cleared only after every one downloads, so a failed or
    /// cancelled run leaves the whole list, including files already fetched, for the next call.
    /// </summary>
    private List<PatchEntry>? _pendingUpdates;
    private Patchlist? _currentPatchlist;

    /// <summary>
    /// Fires with download progress updates (~4 per second).
    /// </summary>
    public event Action<DownloadProgress>? OnProgress;

    /// <summary>
    /// Last error message from a failed download.
    /// </summary>
    public string LastError { get; private set; } = string.Empty;

    public PatchService(StorageService storage, string patchlistUrl, string patchBaseUrl)
    {
        _storage = storage;
        _patchlistUrl = patchlistUrl;
        // Trailing slashes are stripped because download URLs are built as base + "/" + path; a
        // base ending in "patch/" would otherwise give "patch//file".
        _patchBaseUrl = patchBaseUrl.TrimEnd('/');
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
    }

    /// <summary>
    /// Fetches the remote patchlist.json and compares SHA1 hashes against the local manifest.
    /// Falls back to checking local files directly for entries missing from the manifest.
    /// </summary>
    /// <returns>Whether any files need updating, their count and total size.</returns>
    public async Task<(bool hasUpdates, int fileCount, long totalSize)> CheckForUpdatesAsync(string gamePath)
    {
        // A failed check returns the same (false, 0, 0) as an up-to-date folder; only a non-empty
        // LastError tells the two apart.
        LastError = string.Empty;
        try
        {
            var json = await _http.GetStringAsync(_patchlistUrl);
            var patchlist = JsonConvert.DeserializeObject<Patchlist>(json);

            if (patchlist?.Entries == null || patchlist.Entries.Count == 0)
                return (false, 0, 0);

            var manifest = _storage.GetManifest();
            var needsUpdate = new List<PatchEntry>();

            foreach (var entry in patchlist.Entries)
            {
                if (entry.Folder) continue;

                var localPath = ResolveGamePath(gamePath, entry.File);
                // Entries resolving outside the game folder are dropped here, so they never reach
                // the download list.
                if (localPath == null) continue;

                // A manifest hit compares only the stored hash with the remote one, without
                // reading the file, so changes to the file after it was recorded go unseen until
                // the manifest is cleared.
                if (manifest.TryGetValue(entry.File, out var cached))
                {
                    if (!cached.sha1.Equals(entry.Sha1, StringComparison.OrdinalIgnoreCase))
                        needsUpdate.Add(entry);
                    continue;
                }

                // Without a manifest row the file is hashed; a match is written to the manifest so
                // later checks skip hashing, while a missing or different file falls through to
                // the update list.
                if (File.Exists(localPath))
                {
                    var localHash = ComputeSha1(localPath);
                    if (localHash.Equals(entry.Sha1, StringComparison.OrdinalIgnoreCase))
                    {
                        _storage.SaveManifestEntry(entry.File, localHash, new FileInfo(localPath).Length);
                        continue;
                    }
                }

                needsUpdate.Add(entry);
            }

            _pendingUpdates = needsUpdate;
            _currentPatchlist = patchlist;

            // Size is the sum of the remote Size fields, e.g. two stale entries of 100 and 250
            // bytes give (true, 2, 350).
            return (needsUpdate.Count > 0, needsUpdate.Count, needsUpdate.Sum(e => e.Size));
        }
        catch (Exception ex)
        {
            LastError = $"Patch check failed: {ex.Message}";
            return (false, 0, 0);
        }
    }

    public void CancelDownload() => _cancelRequested = true;

    /// <summary>
    /// Downloads all pending updates. Each file is verified by SHA1;
    /// corrupted files are retried up to 3 times.
    /// </summary>
    /// <returns>True if all files downloaded successfully.</returns>
    public async Task<bool> DownloadUpdatesAsync(string gamePath)
    {
        // Nothing pending, including when no check has run yet, counts as success.
        if (_pendingUpdates == null || _pendingUpdates.Count == 0)
            return true;

        _cancelRequested = false;
        LastError = string.Empty;

        var totalBytes = _pendingUpdates.Sum(e => e.Size);
        var downloadedBytes = 0L;
        var totalFiles = _pendingUpdates.Count;
        var filesDone = 0;
        var downloadStart = DateTime.UtcNow;
        var lastReport = DateTime.MinValue;

        foreach (var entry in _pendingUpdates)
        {
            if (_cancelRequested)
            {
                LastError = "Download cancelled";
                return false;
            }

            var destPath = ResolveGamePath(gamePath, entry.File);
            if (destPath == null)
            {
                LastError = $"Invalid file path: {entry.File}";
                return false;
            }

            var destDir = Path.GetDirectoryName(destPath);
            if (destDir != null) Directory.CreateDirectory(destDir);

            var success = false;
            for (int attempt = 0; attempt < 3 && !success; attempt++)
            {
                var fileBytes = 0L;
                try
                {
                    var url = $"{_patchBaseUrl}/{entry.Path}";
                    // ResponseHeadersRead lets the body be streamed to disk in 81920-byte chunks
                    // instead of being buffered whole in memory.
                    using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();

                    await using var stream = await response.Content.ReadAsStreamAsync();
                    // FileMode.Create truncates any earlier copy, so every attempt writes the file
                    // from zero.
                    await using var fileStream = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920);

                    var buffer = new byte[81920];
                    int bytesRead;
                    while ((bytesRead = await stream.ReadAsync(buffer)) > 0)
                    {
                        if (_cancelRequested)
                        {
                            LastError = "Download cancelled";
                            return false;
                        }

                        await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead));
                        fileBytes += bytesRead;
                        downloadedBytes += bytesRead;

                        var now = DateTime.UtcNow;
                        // Reports are throttled to one per 250 ms, and MinValue as the start makes
                        // the first chunk report; speed is the average since the whole download
                        // began, e.g. 10,000,000 bytes after 4 s gives 2,500,000 bytes per second.
                        if ((now - lastReport).TotalMilliseconds >= 250)
                        {
                            lastReport = now;
                            var elapsed = (now - downloadStart).TotalSeconds;
                            var speed = elapsed > 0 ? downloadedBytes / elapsed : 0;

                            // FilesRemaining still counts the current file, and a zero-size entry
                            // shows 100 percent; e.g. 50 of 200 total bytes gives TotalPercent 25.
                            OnProgress?.Invoke(new DownloadProgress
                            {
                                TotalPercent = totalBytes > 0 ? (double)downloadedBytes / totalBytes * 100 : 0,
                                FilePercent = entry.Size > 0 ? (double)fileBytes / entry.Size * 100 : 100,
                                FileName = entry.File,
                                DownloadedBytes = downloadedBytes,
                                TotalBytes = totalBytes,
                                SpeedBytesPerSec = speed,
                                FilesRemaining = totalFiles - filesDone,
                                TotalFiles = totalFiles
                            });
                        }
                    }

                    // The stream is disposed before hashing because it was opened with
                    // FileShare.None and ComputeSha1 must reopen the file for reading; the later
                    // dispose at scope end does nothing more.
                    await fileStream.DisposeAsync();
                    // Verify SHA1
                    var hash = ComputeSha1(destPath);
                    if (hash.Equals(entry.Sha1, StringComparison.OrdinalIgnoreCase))
                    {
                        _storage.SaveManifestEntry(entry.File, hash, entry.Size);
                        success = true;
                        filesDone++;
                    }
                    else
                    {
                        // A mismatch deletes the file and subtracts its bytes so the next attempt
                        // is not counted twice; on the third attempt the whole download stops.
                        File.Delete(destPath);
                        downloadedBytes -= fileBytes;
                        if (attempt == 2)
                        {
                            LastError = $"SHA1 mismatch after 3 retries: {entry.File}";
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Network and disk errors roll back the same way, then wait one second before
                    // the next attempt; LastError records the attempt, e.g. "Failed (2/3)".
                    downloadedBytes -= fileBytes;
                    LastError = $"Failed ({attempt + 1}/3): {entry.File} - {ex.Message}";
                    if (attempt == 2) return false;
                    await Task.Delay(1000);
                }
            }
        }

        _pendingUpdates = null;
        return true;
    }

    private static string? ResolveGamePath(string gamePath, string relativePath)
    {
        // Returns the absolute path only if it stays under the game root, else null; an empty
        // gamePath means the current directory. The root gets a trailing separator so C:\Game does
        // not also accept C:\GameOld, and C:\Game with "..\x.dll" resolves to C:\x.dll and yields
        // null.
        var root = Path.GetFullPath(string.IsNullOrEmpty(gamePath) ? "." : gamePath);
        var rootPrefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(Path.Combine(root, relativePath));
        return fullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
    }

    private static string ComputeSha1(string filePath)
    {
        // Produces 40 lowercase hex characters, the same form that is written to the manifest.
        using var sha1 = SHA1.Create();
        using var stream = File.OpenRead(filePath);
        var hash = sha1.ComputeHash(stream);
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }
}
