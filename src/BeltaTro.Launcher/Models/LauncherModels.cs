/*
 * Plain data classes for the launcher. Newtonsoft.Json maps the camelCase keys of server replies
 * onto LoginResponse, AccountInfo, PlayTokenResponse, NewsItem and the patch list, while Account
 * mirrors a row of the local accounts table. Patchlist and PatchEntry drive the update check and
 * the download, and DownloadProgress carries their running totals outward.
 */
using Newtonsoft.Json;

namespace BeltaTro.Launcher.Models;

/// <summary>
/// Locally stored account, read and written column by column by the storage layer; Id is the
/// primary key, so saving an account with an existing Id replaces that row.
/// </summary>
public class Account
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public int Authority { get; set; }
    /// <summary>
    /// Nullable here although AccountInfo.Language is not, and the accounts column defaults to 0.
    /// </summary>
    public int? Language { get; set; }
    public int LastUsedSp { get; set; }
}

/// <summary>
/// Reply to a login request; the optional fields stay null whenever their key is absent from the
/// JSON, so check Success before using them.
/// </summary>
public class LoginResponse
{
    [JsonPropertyAttribute("success")]
    public bool Success { get; set; }

    [JsonPropertyAttribute("tokenAccess")]
    public string? TokenAccess { get; set; }

    [JsonPropertyAttribute("refreshToken")]
    public string? RefreshToken { get; set; }

    [JsonPropertyAttribute("account")]
    public AccountInfo? Account { get; set; }

    [JsonPropertyAttribute("message")]
    public string? Message { get; set; }
}

public class AccountInfo
{
    [JsonPropertyAttribute("id")]
    public long Id { get; set; }

    [JsonPropertyAttribute("masterAccountId")]
    public string? MasterAccountId { get; set; }

    [JsonPropertyAttribute("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyAttribute("authority")]
    public int Authority { get; set; }

    [JsonPropertyAttribute("language")]
    public int Language { get; set; }

    [JsonPropertyAttribute("lastUsedSp")]
    public int LastUsedSp { get; set; }
}

public class PlayTokenResponse
{
    [JsonPropertyAttribute("success")]
    public bool Success { get; set; }

    [JsonPropertyAttribute("playToken")]
    public string? PlayToken { get; set; }

    [JsonPropertyAttribute("accountName")]
    public string? AccountName { get; set; }

    [JsonPropertyAttribute("message")]
    public string? Message { get; set; }
}

public class NewsItem
{
    [JsonPropertyAttribute("id")]
    public int Id { get; set; }

    [JsonPropertyAttribute("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyAttribute("summary")]
    public string Summary { get; set; } = string.Empty;

    [JsonPropertyAttribute("category")]
    public string Category { get; set; } = string.Empty;

    [JsonPropertyAttribute("isPinned")]
    public bool IsPinned { get; set; }

    [JsonPropertyAttribute("imageUrl")]
    public string ImageUrl { get; set; } = string.Empty;

    [JsonPropertyAttribute("createdAt")]
    public DateTime CreatedAt { get; set; }

    [JsonPropertyAttribute("author")]
    public string Author { get; set; } = string.Empty;
}

public class Patchlist
{
    /// <summary>
    /// Defaults to an empty list, but an explicit JSON null for entries leaves it null, which the
    /// update check treats the same as an empty list.
    /// </summary>
    [JsonPropertyAttribute("entries")]
    public List<PatchEntry> Entries { get; set; } = new();
}

public class PatchEntry
{
    /// <summary>Path inside the game folder.</summary>
    [JsonPropertyAttribute("file")]
    public string File { get; set; } = string.Empty;

    /// <summary>Path under the patch base URL.</summary>
    [JsonPropertyAttribute("path")]
    public string Path { get; set; } = string.Empty;

    /// <summary>
    /// Hex SHA1 of the finished file; compared case-insensitively with the lowercase hex the patch
    /// service computes.
    /// </summary>
    [JsonPropertyAttribute("sha1")]
    public string Sha1 { get; set; } = string.Empty;

    /// <summary>
    /// Expected byte count, summed for the download total and used as the denominator of the
    /// per-file percentage.
    /// </summary>
    [JsonPropertyAttribute("size")]
    public long Size { get; set; }

    /// <summary>
    /// Entries with this set are skipped by the update check and so are never downloaded.
    /// </summary>
    [JsonPropertyAttribute("folder")]
    public bool Folder { get; set; }
}

/// <summary>
/// Envelope of a type string plus a payload kept as a raw JObject for the receiver to read.
/// </summary>
public class BridgeMessage
{
    [JsonPropertyAttribute("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyAttribute("payload")]
    public Newtonsoft.Json.Linq.JObject? Payload { get; set; }
}

/// <summary>
/// Patch download progress. Sent to frontend at ~4 Hz.
/// </summary>
public class DownloadProgress
{
    /// <summary>0-100, overall progress across all files.</summary>
    public double TotalPercent { get; set; }

    /// <summary>0-100, progress within current file.</summary>
    public double FilePercent { get; set; }

    /// <summary>
    /// Running bytes across all files; a file that fails its hash or throws has its bytes taken
    /// back out, so this value can drop.
    /// </summary>
    public long DownloadedBytes { get; set; }
    public long TotalBytes { get; set; }

    /// <summary>Bytes per second.</summary>
    public double SpeedBytesPerSec { get; set; }

    public int FilesRemaining { get; set; }
    public int TotalFiles { get; set; }

    public string FileName { get; set; } = string.Empty;
}
