/*
 * Stores string values by string key in a SQLite file, cache.db, under the user's local
 * application data folder, so they survive restarts. Initialize must run first, since it creates
 * the kv_cache table the other methods use; each method opens and disposes its own connection.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace BOMInventoryClient.Cache;

public sealed class LocalCache
{
    private readonly string _connStr;

    public LocalCache()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BOMInventoryClient");
        // Creating the folder first lets SQLite create cache.db inside it.
        Directory.CreateDirectory(dir);
        _connStr = $"Data Source={Path.Combine(dir, "cache.db")}";
    }

    public void Initialize()
    {
        using var conn = new SqliteConnection(_connStr);
        conn.Execute(@"
            CREATE TABLE IF NOT EXISTS kv_cache (
              k TEXT NOT NULL PRIMARY KEY,
              v TEXT NOT NULL,
              updated_at TEXT NOT NULL
            );
        ");
    }

    public void Set(string key, string value)
    {
        using var conn = new SqliteConnection(_connStr);
        // Upsert: a repeated key overwrites its one row's value and timestamp; the time is local,
        // in round-trip format.
        conn.Execute(@"
            INSERT INTO kv_cache (k, v, updated_at) VALUES (@k, @v, @t)
            ON CONFLICT(k) DO UPDATE SET v = @v, updated_at = @t
        ", new { k = key, v = value, t = DateTimeOffset.Now.ToString("O") });
    }

    public string? Get(string key)
    {
        using var conn = new SqliteConnection(_connStr);
        // Yields null when no row has this key.
        return conn.QueryFirstOrDefault<string>(
            "SELECT v FROM kv_cache WHERE k = @k", new { k = key });
    }

    public void Remove(string key)
    {
        using var conn = new SqliteConnection(_connStr);
        conn.Execute("DELETE FROM kv_cache WHERE k = @k", new { k = key });
    }

    public void Clear()
    {
        using var conn = new SqliteConnection(_connStr);
        conn.Execute("DELETE FROM kv_cache");
    }
}
