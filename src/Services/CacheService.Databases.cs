/*
 * Sets up and persists the SQLite stores behind the photo cache: a shared global database of
 * profiles, preferences and contacts, and one metadata database plus one thumbnail database per
 * folder. InitializeAsync builds the per-profile cache directory, turns the folder path into a
 * stable key, and maps that key to a disk file through a JSON index. SetupFolderDbAsync then opens
 * the thumbnail store, copies the folder database into an in-memory connection, and later work
 * runs against that in-memory copy. FlushToDiskAsync and FlushToDiskSync write the in-memory copy
 * back only while _isDirty is set, and both hold _dbWriteLock while doing so.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Models;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PhotoOrganizerAI.Services;

public partial class CacheService : IDisposable
{
    /// <summary>
    /// Replaces any open global connection and leaves it open for later use. It creates the schema,
    /// runs the column migrations, seeds profile 1 and removes duplicate profiles, in that order.
    /// </summary>
    private async Task OpenAndSetupGlobalDbAsync(string globalDbPath)
    {
        _globalConnection?.Dispose();
        _globalConnection = new SqliteConnection($"Data Source={globalDbPath}");
        await _globalConnection.OpenAsync();
        
        using var cmd = _globalConnection.CreateCommand();
        // A negative cache_size is read by SQLite as kibibytes, so -20000 asks for about 20 MB of
        // page cache and not 20000 pages.
        cmd.CommandText = @"
                PRAGMA journal_mode = WAL;
                PRAGMA synchronous = NORMAL;
                PRAGMA cache_size = -20000;

                CREATE TABLE IF NOT EXISTS Profiles (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Provider TEXT,
                    ProviderAccountId TEXT,
                    Email TEXT,
                    DisplayName TEXT,
                    FirstName TEXT,
                    LastName TEXT,
                    ProfilePictureUrl TEXT,
                    ProfilePictureBytes BLOB,
                    EncryptedToken BLOB,
                    EncryptedRefreshToken BLOB,
                    TokenExpiry DATETIME,
                    LastActive DATETIME
                );
                
                CREATE TABLE IF NOT EXISTS AppPreferences (
                    ProfileId INTEGER PRIMARY KEY,
                    StrictIsolation INTEGER NOT NULL DEFAULT 0,
                    DatabaseName TEXT
                );

                CREATE TABLE IF NOT EXISTS Contacts (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ProfileId INTEGER DEFAULT 1,
                    Provider TEXT DEFAULT '',
                    ProviderContactId TEXT DEFAULT '',
                    DisplayName TEXT DEFAULT '',
                    FirstName TEXT DEFAULT '',
                    LastName TEXT DEFAULT '',
                    Email TEXT DEFAULT '',
                    PhoneNumber TEXT DEFAULT '',
                    JobTitle TEXT DEFAULT '',
                    Company TEXT DEFAULT '',
                    ProfilePictureUrl TEXT DEFAULT '',
                    ProfilePictureBytes BLOB,
                    FaceEmbedding BLOB,
                    LastSyncedUtc TEXT DEFAULT '',
                    MatchedIdentityId INTEGER DEFAULT NULL,
                    FaceModelVersion INTEGER DEFAULT 0
                );
                CREATE INDEX IF NOT EXISTS idx_contacts_global_profile ON Contacts(ProfileId);
                CREATE INDEX IF NOT EXISTS idx_contacts_global_email ON Contacts(Email);
            ";
        await cmd.ExecuteNonQueryAsync();

        // Migrations for Contacts and Profiles tables (ensure columns exist in older databases)
        await TryExecuteMigrationAsync(_globalConnection, "ALTER TABLE Contacts ADD COLUMN FaceModelVersion INTEGER DEFAULT 0;", _logger);
        // Order matters here. Embeddings and matches are cleared for rows below version 2 before
        // the version is raised, or the first UPDATE would find nothing to clear. After that first
        // run, a run only clears rows whose ProfilePictureBytes is NULL or empty.
        await TryExecuteMigrationAsync(_globalConnection, @"
                UPDATE Contacts 
                SET FaceEmbedding = NULL, MatchedIdentityId = NULL 
                WHERE FaceModelVersion < 2 OR ProfilePictureBytes IS NULL OR LENGTH(ProfilePictureBytes) = 0;
                UPDATE Contacts SET FaceModelVersion = 2 WHERE FaceModelVersion < 2;
            ", _logger);
        await TryExecuteMigrationAsync(_globalConnection, "ALTER TABLE Profiles ADD COLUMN EncryptedRefreshToken BLOB;", _logger);
        await TryExecuteMigrationAsync(_globalConnection, "ALTER TABLE Profiles ADD COLUMN TokenExpiry DATETIME;", _logger);

        // Insert dummy profile 1 if none exists (to keep legacy compatibility / anchor settings)
        using var defaultProfileCmd = _globalConnection.CreateCommand();
        // INSERT OR IGNORE with the fixed Id 1 makes this a no-op when row 1 already exists.
        // Repeated startups therefore never overwrite a profile 1 that was edited later.
        defaultProfileCmd.CommandText = @"
                INSERT OR IGNORE INTO Profiles (Id, Provider, ProviderAccountId, Email, DisplayName, LastActive) 
                VALUES (1, 'Local', 'local', 'local@local', 'Local User', datetime('now'))";
        await defaultProfileCmd.ExecuteNonQueryAsync();

        // Self-healing deduplication: Delete duplicate Profile rows, keeping only MIN(Id) per Provider and Email
        using var dedupeCmd = _globalConnection.CreateCommand();
        // The DELETE must run before the unique index is created, because CREATE UNIQUE INDEX
        // fails while duplicates remain. For example, rows 2 and 5 with the same Provider and
        // Email keep row 2, and row 5's AppPreferences entry is then removed as an orphan.
        dedupeCmd.CommandText = @"
                DELETE FROM Profiles 
                WHERE Id NOT IN (
                    SELECT MIN(Id) 
                    FROM Profiles 
                    GROUP BY Provider, Email
                );
                CREATE UNIQUE INDEX IF NOT EXISTS idx_profiles_provider_email ON Profiles(Provider, Email);
                DELETE FROM AppPreferences 
                WHERE ProfileId NOT IN (SELECT Id FROM Profiles);";
        await dedupeCmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns early when the resolved file already backs the open in-memory connection. Otherwise
    /// it records the new paths and loads the folder, rebuilding the database files once if setup
    /// reports corruption.
    /// </summary>
    public virtual async Task InitializeAsync(string folderPath)
    {
        var activeEmail = await GetActiveProfileEmailAsync();
        var safeEmail = string.IsNullOrWhiteSpace(activeEmail) ? "local@local" : string.Join("_", activeEmail.Split(Path.GetInvalidFileNameChars()));
        var cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhotoOrganizerAI", safeEmail, "Cache");
        Directory.CreateDirectory(cacheDir);

        // Normalizing first means "c:/Photos/" and "C:\PHOTOS" resolve to the same index entry and
        // the same database file.
        var normalizedPath = NormalizeFolderPath(folderPath);
        var newDiskPath = await ResolveDbPathAsync(cacheDir, normalizedPath);

        // Skip re-initialisation if already loaded for this exact folder & profile
        if (newDiskPath == _diskPath && _memConnection != null)
        {
            _logger.LogDebug("InitializeAsync: already loaded for {Folder}, skipping", folderPath);
            return;
        }

        _diskPath = newDiskPath;
        // The folder is registered in the static map before setup runs, so GetFolderDbPath can
        // return this path even if setup then throws.
        s_folderDbPaths[normalizedPath] = newDiskPath;
        // "ABC.db" becomes "ABC.thumbnails.db", so the thumbnail store always sits next to its
        // metadata database.
        _thumbDiskPath = Path.ChangeExtension(_diskPath, ".thumbnails.db");
        _loadedFolderPath = folderPath;

        // ── Database Corruption Self-Heal ──────────────────────────────
        // If setup raises corruption/unprocessable database errors, back up
        // the corrupted databases and create fresh ones.
        try
        {
            // The filter below catches SQLite's corrupt and not-a-database codes, and also any
            // exception whose message mentions corruption. Other failures propagate to the caller
            // unchanged.
            await SetupFolderDbAsync(_diskPath, _thumbDiskPath);
        }
        catch (Exception ex) when (ex is SqliteException { SqliteErrorCode: SQLitePCL.raw.SQLITE_CORRUPT or SQLitePCL.raw.SQLITE_NOTADB } || ex.Message.Contains("corrupt", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("malformed", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("not a database", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogError(ex, "Folder database at {Path} is corrupted. Creating backup and resetting...", _diskPath);
            var corruptedDiskPath = _diskPath;
            var corruptedThumbPath = _thumbDiskPath;
            try
            {
                // The paths are copied before the reset so they are still known afterwards. Pooled
                // connections and finalizers are cleared next so no open handle blocks the
                // File.Move calls.
                await ResetSessionAsync();
                SqliteConnection.ClearAllPools();
                GC.Collect();
                GC.WaitForPendingFinalizers();

                // Move the corrupted folder database aside as a timestamped backup
                if (!string.IsNullOrEmpty(corruptedDiskPath) && File.Exists(corruptedDiskPath))
                {
                    string diskBackup = $"{corruptedDiskPath}.corrupt_backup_{DateTime.UtcNow:yyyyMMdd_HHmmss}";
                    // The backup keeps the original name plus a UTC timestamp suffix. The true
                    // overwrite flag lets a second reset within the same second replace the
                    // earlier backup.
                    File.Move(corruptedDiskPath, diskBackup, true);
                }
                // The WAL and SHM side files are deleted after the move so they cannot be replayed
                // into the fresh database created at the same path.
                if (File.Exists(corruptedDiskPath + "-wal")) File.Delete(corruptedDiskPath + "-wal");
                if (File.Exists(corruptedDiskPath + "-shm")) File.Delete(corruptedDiskPath + "-shm");

                // Same for the thumbnail database
                if (!string.IsNullOrEmpty(corruptedThumbPath) && File.Exists(corruptedThumbPath))
                {
                    string thumbBackup = $"{corruptedThumbPath}.corrupt_backup_{DateTime.UtcNow:yyyyMMdd_HHmmss}";
                    File.Move(corruptedThumbPath, thumbBackup, true);
                }
                if (File.Exists(corruptedThumbPath + "-wal")) File.Delete(corruptedThumbPath + "-wal");
                if (File.Exists(corruptedThumbPath + "-shm")) File.Delete(corruptedThumbPath + "-shm");
            }
            catch (Exception backupEx)
            {
                _logger.LogWarning(backupEx, "Failed to backup corrupted folder db files during reset.");
            }

            // The event fires even when the backup step failed and only logged a warning.
            OnDatabaseCorruptionDetected?.Invoke("Folder database corruption was detected and reset. A backup was created.");
            // The fields are reassigned from the saved copies so the rebuild targets the same
            // files, whatever the reset left in them. If this second setup also fails, the
            // exception reaches the caller.
            _diskPath = corruptedDiskPath; // Rebuild same path
            _thumbDiskPath = corruptedThumbPath;
            await SetupFolderDbAsync(_diskPath, _thumbDiskPath);
        }

        _logger.LogInformation("Cache loaded into memory from {Path} (Thumbnails segregated to {ThumbPath})", _diskPath, _thumbDiskPath);
        _isDirty = false;
    }

    /// <summary>
    /// The thumbnail connection stays open for the life of the session. The main disk connection is
    /// local and is disposed when the method returns, after its contents have been copied into
    /// _memConnection.
    /// </summary>
    private async Task SetupFolderDbAsync(string diskPath, string thumbDiskPath)
    {
        // ── Phase A: Open and validate dedicated thumbnail disk database ────────
        _thumbConnection?.Dispose();

        // Pooled connection
        _thumbConnection = new SqliteConnection($"Data Source={thumbDiskPath};Pooling=True;");
        // The WAL journal together with synchronous=NORMAL lets thumbnail reads run alongside
        // writes, and fsync runs only at checkpoints.
        await _thumbConnection.OpenAsync();

        await ExecAsync(_thumbConnection, "PRAGMA journal_mode=WAL;");
        await ExecAsync(_thumbConnection, "PRAGMA synchronous=NORMAL;");
        await ExecAsync(_thumbConnection, "PRAGMA mmap_size=268435456;");    // 256 MB mmap
        await ExecAsync(_thumbConnection, "PRAGMA cache_size=-32000;");       // 32 MB cache
        await ExecAsync(_thumbConnection, "PRAGMA temp_store=MEMORY;");

        using (var cmdThumbInit = _thumbConnection.CreateCommand())
        {
            cmdThumbInit.CommandText = @"
                    CREATE TABLE IF NOT EXISTS ThumbnailCache_V3 (
                        FilePath TEXT PRIMARY KEY,
                        TargetSize INTEGER,
                        ThumbnailData BLOB,
                        CachedAt TEXT
                    );";
            await cmdThumbInit.ExecuteNonQueryAsync();
        }

        // ── Phase B: Open main disk database ──────────────────────────────
        using var diskConn = new SqliteConnection($"Data Source={diskPath}");
        // cache_size=-65536 gives this connection about 64 MB of page cache for the full backup
        // into memory below.
        await diskConn.OpenAsync();
        await ExecAsync(diskConn, "PRAGMA journal_mode=WAL;");
        await ExecAsync(diskConn, "PRAGMA synchronous=NORMAL;");
        await ExecAsync(diskConn, "PRAGMA cache_size=-65536;");
        await ExecAsync(diskConn, "PRAGMA temp_store=MEMORY;");

        // Ensure tables exist in this physical disk database before loading
        await CreateTablesAsync(diskConn);

        // ── Phase C: Migrate legacy thumbnails from main DB ──────────────────────
        try
        {
            using var cmdThumbInit = diskConn.CreateCommand();
            // A non-zero count means the main database still holds thumbnail tables, which are
            // copied out and then dropped.
            cmdThumbInit.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('ThumbnailCache_V3', 'ThumbnailCache');";
            if (Convert.ToInt32(await cmdThumbInit.ExecuteScalarAsync()) > 0)
            {
                // We have legacy thumbnails! Migrate them to the dedicated thumbDiskPath database
                using var countRowsCmd = diskConn.CreateCommand();
                countRowsCmd.CommandText = "SELECT COUNT(*) FROM ThumbnailCache_V3;";
                var thumbCount = Convert.ToInt32(await countRowsCmd.ExecuteScalarAsync());
                if (thumbCount > 0)
                {
                    _logger.LogInformation("Migrating {Count} thumbnails from legacy DB to separate disk thumbnail store...", thumbCount);
                    using var readOldCmd = diskConn.CreateCommand();
                    readOldCmd.CommandText = "SELECT FilePath, TargetSize, ThumbnailData, CachedAt FROM ThumbnailCache_V3;";
                    using var reader = await readOldCmd.ExecuteReaderAsync();
                    // All copied rows are committed in one transaction on the thumbnail
                    // connection, so a failure part-way leaves none of them in the new store.
                    // INSERT OR REPLACE lets a legacy row overwrite an existing thumbnail with the
                    // same FilePath.
                    using var insertTx = _thumbConnection.BeginTransaction();
                    using var insCmd = _thumbConnection!.CreateCommand();
                    insCmd.Transaction = insertTx;
                    insCmd.CommandText = "INSERT OR REPLACE INTO ThumbnailCache_V3 (FilePath, TargetSize, ThumbnailData, CachedAt) VALUES (@p, @s, @d, @t)";
                    var pP = insCmd.Parameters.Add("@p", SqliteType.Text);
                    var pS = insCmd.Parameters.Add("@s", SqliteType.Integer);
                    var pD = insCmd.Parameters.Add("@d", SqliteType.Blob);
                    var pT = insCmd.Parameters.Add("@t", SqliteType.Text);
                    while (await reader.ReadAsync())
                    {
                        pP.Value = reader.GetString(0);
                        pS.Value = reader.GetInt32(1);
                        pD.Value = reader.GetValue(2);
                        // A missing CachedAt is stored as the current UTC time in round-trip "O"
                        // format, so every migrated row has a timestamp.
                        pT.Value = reader.IsDBNull(3) ? DateTime.UtcNow.ToString("O") : reader.GetString(3);
                        await insCmd.ExecuteNonQueryAsync();
                    }
                    await insertTx.CommitAsync();
                }
                // The reader and transaction live inside the inner block and are disposed before
                // this runs. SQLite refuses to drop a table while a statement is still reading it.
                using var dropOldCmd = diskConn.CreateCommand();
                dropOldCmd.CommandText = "DROP TABLE IF EXISTS ThumbnailCache_V3; DROP TABLE IF EXISTS ThumbnailCache;";
                await dropOldCmd.ExecuteNonQueryAsync();
            }
        }
        catch (Exception ex)
        {
            // Any migration failure is logged at trace level only, and setup continues to load the
            // metadata.
            _logger.LogTrace(ex, "Thumbnail migration check completed");
        }

        // Create fresh in-memory database (NO thumbnails stored in RAM!)
        _memConnection?.Dispose();
        _memConnection = new SqliteConnection("Data Source=:memory:");
        // BackupDatabase is synchronous, so it runs on the thread pool. It copies every table of
        // the disk database into the in-memory database.
        await _memConnection.OpenAsync();

        // Load/backup main metadata from disk into RAM
        await Task.Run(() => diskConn.BackupDatabase(_memConnection));

        // Strip away any legacy BLOB thumbnails that accidentally carried over
        using var stripThumbsCmd = _memConnection.CreateCommand();
        // This drop repeats in memory because the tables can still exist on disk if the migration
        // above was skipped or failed.
        stripThumbsCmd.CommandText = "DROP TABLE IF EXISTS ThumbnailCache_V3; DROP TABLE IF EXISTS ThumbnailCache;";
        await stripThumbsCmd.ExecuteNonQueryAsync();

        // Reassign cached photo records to the active profile
        if (ActiveProfileId > 0)
        {
            using var cleanupCmd = _memConnection.CreateCommand();
            // The explicit IS NULL is needed because "ProfileId != @pid" evaluates to NULL for
            // NULL rows and would skip them. With ActiveProfileId 3, rows holding 1 or NULL become
            // 3.
            cleanupCmd.CommandText = "UPDATE PhotoCache SET ProfileId = @pid WHERE ProfileId != @pid OR ProfileId IS NULL;";
            cleanupCmd.Parameters.AddWithValue("@pid", ActiveProfileId);
            var cleanupRows = await cleanupCmd.ExecuteNonQueryAsync();
            if (cleanupRows > 0)
            {
                _logger.LogInformation("Synchronized {Count} cached photo records to ActiveProfileId {ProfileId}", cleanupRows, ActiveProfileId);
                _isDirty = true;
            }
        }

        _logger.LogInformation("Cache loaded into memory from {Path} (Thumbnails segregated to {ThumbPath})", _diskPath, _thumbDiskPath);
        _isDirty = false;
    }

    // Disk database of each folder opened in this process, for readers without a CacheService instance.
    private static readonly ConcurrentDictionary<string, string> s_folderDbPaths = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Looks up the file recorded by InitializeAsync under the same normalization. It returns null
    /// for folders not opened in this process.
    /// </summary>
    internal static string? GetFolderDbPath(string folderPath)
        => s_folderDbPaths.TryGetValue(NormalizeFolderPath(folderPath), out var path) ? path : null;

    /// <summary>
    /// The folder_index.json mapping takes priority, so a name already recorded for a folder is
    /// reused. Only unmapped folders get a name derived from a hash.
    /// </summary>
    private static async Task<string> ResolveDbPathAsync(string cacheDir, string normalizedPath)
    {
        var indexPath = Path.Combine(cacheDir, "folder_index.json");
        var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (File.Exists(indexPath))
        {
            try
            {
                var json = await File.ReadAllTextAsync(indexPath);
                // A missing or unreadable index is only logged, and resolution continues with
                // whatever entries were loaded.
                var loaded = JsonSerializer.Deserialize(json, CacheServiceJsonContext.Default.DictionaryStringString);
                if (loaded != null)
                {
                    foreach (var kvp in loaded)
                        index[kvp.Key] = kvp.Value;
                }
            }
            catch (Exception ex)
            {
                var logger = PhotoOrganizerAI.App.Logger;
                logger?.LogWarning(ex, "Failed to read database index from {IndexPath}", indexPath);
            }
        }

        if (index.TryGetValue(normalizedPath, out var existingName))
        {
            return Path.Combine(cacheDir, existingName);
        }

        // An MD5 of the UTF-8 path, written as 32 uppercase hex characters plus ".db", gives a
        // name that can always be re-derived from the same normalized path. A later run therefore
        // reaches the same file even if the index write below fails.
        var hashBytes = MD5.HashData(Encoding.UTF8.GetBytes(normalizedPath));
        var hashStr = Convert.ToHexString(hashBytes);
        var dbFileName = hashStr + ".db";

        index[normalizedPath] = dbFileName;
        try
        {
            var updatedJson = JsonSerializer.Serialize(index, CacheServiceJsonContext.Default.DictionaryStringString);
            // A failed write is logged and the computed path is still returned.
            await File.WriteAllTextAsync(indexPath, updatedJson);
        }
        catch (Exception ex)
        {
            var logger = PhotoOrganizerAI.App.Logger;
            logger?.LogWarning(ex, "Failed to persist database index mapping to {IndexPath}", indexPath);
        }

        return Path.Combine(cacheDir, dbFileName);
    }

    /// <summary>
    /// Produces the key used for the index and the static map: trimmed, native separators, repeated
    /// separators collapsed, fully resolved, trailing backslashes removed, upper-cased. For
    /// example, "c:/Photos//2020/" becomes "C:\PHOTOS\2020". Null or blank input gives an empty
    /// string.
    /// </summary>
    private static string NormalizeFolderPath(string? folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath)) return string.Empty;

        var path = folderPath.Trim();

        // Convert forward slashes to the native separator (backslashes on Windows)
        path = path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

        // Collapse double backslashes (must preserve UNC prefix if present)
        var isUncShare = path.StartsWith(@"\\");
        // The loop collapses runs of any length, one pass at a time, and stops when a pass changes
        // nothing. Collapsing also shortens a UNC "\\server" prefix to "\server", which the next
        // step restores.
        string collapsed;
        while (path.Contains(@"\\"))
        {
            collapsed = path.Replace(@"\\", @"\");
            if (collapsed == path) break;
            path = collapsed;
        }
        if (isUncShare && !path.StartsWith(@"\\")) path = @"\" + path;

        // Resolve to full path
        try
        {
            // If both DirectoryInfo and Path.GetFullPath throw, the path continues unresolved and
            // only a debug message is logged.
            path = new DirectoryInfo(path).FullName;
        }
        catch (Exception ex)
        {
            try
            {
                path = Path.GetFullPath(path);
            }
            catch (Exception fallbackEx)
            {
                var bootstrappingLogger = PhotoOrganizerAI.App.Logger;
                bootstrappingLogger?.LogDebug(fallbackEx, "Path resolution fallback in NormalizeFolderPath: {OrigMessage}", ex.Message);
            }
        }

        // Strip trailing backslashes
        path = path.TrimEnd('\\');

        // Final case normalization
        return path.ToUpperInvariant();
    }

    /// <summary>
    /// The copy from memory replaces the contents of the disk file. An error is logged and not
    /// rethrown, and _isDirty stays set so the next call tries again.
    /// </summary>
    public async Task FlushToDiskAsync()
    {
        if (_memConnection == null || string.IsNullOrEmpty(_diskPath) || !_isDirty)
        {
            _logger.LogDebug("FlushToDisk: skipped (clean or not initialised)");
            return;
        }

        // The lock is shared with FlushToDiskSync, so the two never write the file at the same
        // time.
        await _dbWriteLock.WaitAsync();
        try
        {
            using var diskConn = new SqliteConnection($"Data Source={_diskPath}");
            await diskConn.OpenAsync();
            // synchronous=OFF skips fsync during the bulk copy. Durability then rests on the
            // TRUNCATE checkpoint that follows.
            await ExecAsync(diskConn, "PRAGMA synchronous=OFF;");
            await ExecAsync(diskConn, "PRAGMA journal_mode=WAL;");
            await Task.Run(() => _memConnection.BackupDatabase(diskConn));
            // TRUNCATE copies the WAL into the main file and truncates the WAL to zero bytes, so
            // the .db file holds the flushed state by itself.
            await ExecAsync(diskConn, "PRAGMA wal_checkpoint(TRUNCATE);");
            _isDirty = false;
            _logger.LogInformation("Cache flushed to disk: {Path}", _diskPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "FlushToDisk failed");
        }
        finally { _dbWriteLock.Release(); }
    }

    // Synchronous variant of FlushToDiskAsync
    public void FlushToDiskSync()
    {
        // Performs the same steps and skip conditions as FlushToDiskAsync, but blocks the calling
        // thread for both the lock and the copy.
        if (_memConnection == null || string.IsNullOrEmpty(_diskPath) || !_isDirty) return;

        // A blocking Wait on the same semaphore means an async flush already in progress finishes
        // before this one starts.
        _dbWriteLock.Wait();
        try
        {
            using var diskConn = new SqliteConnection($"Data Source={_diskPath}");
            diskConn.Open();
            using (var syncCmd = diskConn.CreateCommand())
            {
                syncCmd.CommandText = "PRAGMA synchronous=OFF; PRAGMA journal_mode=WAL;";
                syncCmd.ExecuteNonQuery();
            }
            _memConnection.BackupDatabase(diskConn);
            using var cpCmd = diskConn.CreateCommand();
            cpCmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
            cpCmd.ExecuteNonQuery();
            _isDirty = false;
            _logger.LogInformation("Cache flushed to disk (sync): {Path}", _diskPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "FlushToDiskSync failed");
        }
        finally { _dbWriteLock.Release(); }
    }
}
