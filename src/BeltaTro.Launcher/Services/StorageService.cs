/*
 * Keeps accounts, the patch manifest and key/value settings in one SQLite file under the user's
 * local application data folder. The constructor opens a single connection that stays open until
 * Dispose and creates any missing tables, so every other method can run at once; each call builds
 * its own parameterized command. Writes are upserts keyed on the table's primary key.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Windows;
using Microsoft.Data.Sqlite;
using BeltaTro.Launcher.Models;

namespace BeltaTro.Launcher.Services;

/// <summary>
/// SQLite persistence for accounts, patch manifest, and launcher settings.
/// Database stored at %LOCALAPPDATA%\NosAscension Launcher\.
/// </summary>
public class StorageService : IDisposable
{
    private readonly SqliteConnection _db;
    private readonly string _dbPath;

    public StorageService()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BeltaTro Launcher");
        // CreateDirectory does nothing when the folder already exists, so first and later runs
        // take the same path.
        Directory.CreateDirectory(dir);
        _dbPath = Path.Combine(dir, "launcher.db");

        _db = new SqliteConnection($"Data Source={_dbPath}");
        _db.Open();
        Initialize();
    }

    private void Initialize()
    {
        // CREATE TABLE IF NOT EXISTS makes this idempotent: existing tables and rows are kept, and
        // columns are never added to a table that already exists.
        using var cmd = _db.CreateCommand();
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS accounts (
                id INTEGER PRIMARY KEY,
                name TEXT NOT NULL,
                refresh_token TEXT NOT NULL,
                authority INTEGER DEFAULT 0,
                language INTEGER DEFAULT 0,
                last_used_sp INTEGER DEFAULT 0
            );
            CREATE TABLE IF NOT EXISTS manifest (
                file_path TEXT PRIMARY KEY,
                sha1 TEXT NOT NULL,
                size INTEGER NOT NULL
            );
            CREATE TABLE IF NOT EXISTS settings (
                key TEXT PRIMARY KEY,
                value TEXT NOT NULL
            );
        ";
        cmd.ExecuteNonQuery();
    }

    // --- Accounts ---

    public List<Account> GetAccounts()
    {
        // Returns an empty list when there are no rows; the column order in the SELECT must match
        // the ordinal reads below.
        var accounts = new List<Account>();
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT id, name, refresh_token, authority, language, last_used_sp FROM accounts";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            accounts.Add(new Account
            {
                Id = reader.GetInt64(0),
                Name = reader.GetString(1),
                RefreshToken = reader.GetString(2),
                Authority = reader.GetInt32(3),
                Language = reader.GetInt32(4),
                LastUsedSp = reader.GetInt32(5)
            });
        }
        return accounts;
    }

    public void SaveAccount(Account account)
    {
        using var cmd = _db.CreateCommand();
        // INSERT OR REPLACE removes any row with the same id and inserts the new values, so this
        // both adds and updates an account.
        cmd.CommandText = @"
            INSERT OR REPLACE INTO accounts (id, name, refresh_token, authority, language, last_used_sp)
            VALUES ($id, $name, $token, $auth, $lang, $sp)";
        cmd.Parameters.AddWithValue("$id", account.Id);
        cmd.Parameters.AddWithValue("$name", account.Name);
        cmd.Parameters.AddWithValue("$token", account.RefreshToken);
        cmd.Parameters.AddWithValue("$auth", account.Authority);
        cmd.Parameters.AddWithValue("$lang", account.Language);
        cmd.Parameters.AddWithValue("$sp", account.LastUsedSp);
        cmd.ExecuteNonQuery();
    }

    public void RemoveAccount(long accountId)
    {
        using var cmd = _db.CreateCommand();
        // Deleting an id that is not stored affects no rows and raises no error.
        cmd.CommandText = "DELETE FROM accounts WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", accountId);
        cmd.ExecuteNonQuery();
    }

    // --- Patch Manifest ---

    /// <summary>
    /// Returns all manifest entries (filePath -> (sha1, size)).
    /// </summary>
    public Dictionary<string, (string sha1, long size)> GetManifest()
    {
        // Lookups ignore case, so a patch entry "Data\A.bin" finds a row stored as "data\a.bin";
        // two rows differing only in case collapse into one entry, the later one read winning.
        var dict = new Dictionary<string, (string sha1, long size)>(StringComparer.OrdinalIgnoreCase);
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT file_path, sha1, size FROM manifest";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            dict[reader.GetString(0)] = (reader.GetString(1), reader.GetInt64(2));
        }
        return dict;
    }

    public void SaveManifestEntry(string filePath, string sha1, long size)
    {
        using var cmd = _db.CreateCommand();
        // Replacing by file_path keeps one row per path, so a re-downloaded file overwrites its
        // old hash.
        cmd.CommandText = @"
            INSERT OR REPLACE INTO manifest (file_path, sha1, size)
            VALUES ($path, $sha1, $size)";
        cmd.Parameters.AddWithValue("$path", filePath);
        cmd.Parameters.AddWithValue("$sha1", sha1);
        cmd.Parameters.AddWithValue("$size", size);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Clears the entire manifest so all files get checked on next launch.
    /// </summary>
    public void ClearManifest()
    {
        // With the table empty, the update check falls back to hashing every local file and
        // rewrites rows for the ones that match.
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "DELETE FROM manifest";
        cmd.ExecuteNonQuery();
    }

    // --- Settings ---

    public string? GetSetting(string key)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT value FROM settings WHERE key = $key";
        cmd.Parameters.AddWithValue("$key", key);
        // ExecuteScalar gives null when no row matches and "as string" passes that through, so a
        // missing key reads as null rather than throwing.
        return cmd.ExecuteScalar() as string;
    }

    public void SetSetting(string key, string value)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "INSERT OR REPLACE INTO settings (key, value) VALUES ($key, $value)";
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$value", value);
        cmd.ExecuteNonQuery();
    }

    public void Dispose()
    {
        // Closes the connection that all methods share, which releases the database file.
        _db.Close();
        _db.Dispose();
    }
}
