/*
 * Keeps photo analysis results in a SQLite database and mirrors them into three case-insensitive
 * dictionaries keyed by file path, so scan code can look up scores, keep flags and modification
 * times without querying the database. CreateTablesAsync builds and upgrades the schema through
 * TryExecuteMigrationAsync, which catches every error so startup continues on any existing layout.
 * LoadAllCachedScoresAsync fills the dictionaries from PhotoCache under _dbWriteLock, and
 * TryGetCachedScore accepts a hit only while size and timestamp still match the file. Saves go
 * through a bounded channel read by one background task that StartWriteQueue launches and
 * FlushAndStopWriteQueueAsync closes and drains.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PhotoOrganizerAI.Models;

namespace PhotoOrganizerAI.Services;

/// <summary>
/// Persists PhotoScore metadata to a local SQLite database
/// so subsequent scans skip already-analyzed images instantly.
/// Cache validity is driven by FileSize + LastModifiedUtc — if either changes
/// the image is re-scored automatically.
///
/// Write safety: a single background drain loop reads queued scores from the Channel.
/// SemaphoreSlim prevents concurrent SQLite access (SQLITE_BUSY guard).
/// </summary>
public partial class CacheService : IDisposable
{
    /// <summary>
    /// Creates every table and index with IF NOT EXISTS, then applies forward migrations one
    /// statement per call. On a fresh database most ALTERs fail as duplicate columns and are
    /// skipped; on an older database they add the columns the CREATE statements would have
    /// included.
    /// </summary>
    private async Task CreateTablesAsync(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // One command text holding many statements, which Microsoft.Data.Sqlite runs in order; the
        // three ThumbnailCache tables are dropped on every start, and PhotoCache here does not
        // list ProfileId, which a migration further down adds.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS PhotoCache (
                FilePath TEXT PRIMARY KEY,
                FileSize INTEGER,
                LastModified TEXT,
                OverallScore REAL,
                SharpnessScore REAL,
                FocusScore REAL,
                ExposureScore REAL,
                CompositionScore REAL,
                FaceQualityScore REAL,
                EyeOpenScore REAL,
                SmileScore REAL,
                HasFaces INTEGER,
                FaceCount INTEGER,
                Status INTEGER,
                PerceptualHash INTEGER,
                AverageHash INTEGER,
                DiffHash INTEGER,
                DuplicateGroupId TEXT,
                IsBestInGroup INTEGER,
                Width INTEGER,
                Height INTEGER,
                DateTaken TEXT,
                ScannedAt TEXT,
                IsUserKeep INTEGER DEFAULT 0,
                IsLowResolution INTEGER DEFAULT 0,
                IsGrainy INTEGER DEFAULT 0,
                SceneType INTEGER DEFAULT 0,
                HasRedEye INTEGER DEFAULT 0,
                DetectedSubject TEXT DEFAULT '',
                CameraMake TEXT,
                CameraModel TEXT,
                Aperture TEXT,
                FocalLength TEXT,
                ShutterSpeed TEXT,
                ISO INTEGER,
                Latitude REAL,
                Longitude REAL,
                LocationName TEXT DEFAULT ''
            );
            DROP TABLE IF EXISTS ThumbnailCache_V3;
            DROP TABLE IF EXISTS ThumbnailCache_V2;
            DROP TABLE IF EXISTS ThumbnailCache;
            CREATE TABLE IF NOT EXISTS EventAlbums (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ScanFolder TEXT,
                AlbumName TEXT,
                DateRangeText TEXT,
                DestinationFolderPath TEXT,
                AlbumGuid TEXT DEFAULT '',
                ParentAlbumId INTEGER DEFAULT NULL,
                PhotosJson TEXT DEFAULT '',
                IsExpanded INTEGER DEFAULT 1,
                ProfileId INTEGER DEFAULT 1,
                CentroidLatitude REAL DEFAULT NULL,
                CentroidLongitude REAL DEFAULT NULL,
                GeoFenceRadiusMeters REAL DEFAULT NULL,
                DominantLocationName TEXT DEFAULT '',
                ClusterEventName TEXT DEFAULT '',
                IsSpatiotemporalEvent INTEGER DEFAULT 1
            );
            CREATE TABLE IF NOT EXISTS AlbumPhotos (
                AlbumId INTEGER,
                PhotoPath TEXT,
                PRIMARY KEY (AlbumId, PhotoPath)
            );
            CREATE TABLE IF NOT EXISTS Identities (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT DEFAULT 'Unknown Person',
                EmailAddress TEXT DEFAULT '',
                PhoneNumber TEXT DEFAULT '',
                IsUserVerified INTEGER DEFAULT 0,
                BestFaceCrop BLOB,
                RepresentativeEmbedding BLOB
            );
            CREATE TABLE IF NOT EXISTS Faces (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                IdentityId INTEGER NULL,
                PhotoPath TEXT,
                BoundingBox TEXT,
                Embedding BLOB,
                FaceCrop BLOB,
                QualityScore REAL,
                EmotionLabel TEXT,
                AgeGroup TEXT,
                FOREIGN KEY (IdentityId) REFERENCES Identities(Id) ON DELETE SET NULL
            );
            CREATE TABLE IF NOT EXISTS IgnoredFaceSuggestions (
                IdentityId INTEGER,
                FaceId INTEGER,
                PRIMARY KEY (IdentityId, FaceId)
            );
            CREATE TABLE IF NOT EXISTS GeocodeMismatches (
                FilePath TEXT PRIMARY KEY,
                Latitude REAL,
                Longitude REAL,
                StoredLocation TEXT,
                ResolvedLocation TEXT,
                DetectedAt TEXT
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
            CREATE INDEX IF NOT EXISTS idx_contacts_profile ON Contacts(ProfileId);
            CREATE INDEX IF NOT EXISTS idx_contacts_email ON Contacts(Email);
            CREATE INDEX IF NOT EXISTS idx_score ON PhotoCache(OverallScore);
            CREATE INDEX IF NOT EXISTS idx_hash  ON PhotoCache(PerceptualHash);
            CREATE INDEX IF NOT EXISTS idx_group ON PhotoCache(DuplicateGroupId);
            ";
        // An exception here propagates to the caller, unlike the migrations below, which are
        // wrapped and logged.
        await cmd.ExecuteNonQueryAsync();

        // Forward migration: add missing columns to existing tables if absent
        await TryExecuteMigrationAsync(conn, @"CREATE TABLE IF NOT EXISTS Contacts (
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
            );", _logger);

        // Adds FaceModelVersion to a Contacts table created before that column existed; it must
        // precede the legacy cleanup that follows, whose WHERE clauses read it. That cleanup
        // resets identities first because its subquery reads MatchedIdentityId, which the second
        // statement sets to NULL; the third raises every version to 2 so later starts match no
        // rows.
        await TryExecuteMigrationAsync(conn, "ALTER TABLE Contacts ADD COLUMN FaceModelVersion INTEGER DEFAULT 0;", _logger);

        // Safe migration: delete stale legacy embeddings and cached contact links to prevent reuse of old noise vectors
        await TryExecuteMigrationAsync(conn, @"
                -- 1. Revert identities matched to legacy contacts without verified faces
                UPDATE Identities 
                SET Name = 'Unknown Person', EmailAddress = '', PhoneNumber = '', IsUserVerified = 0 
                WHERE Id IN (
                    SELECT MatchedIdentityId FROM Contacts 
                    WHERE MatchedIdentityId IS NOT NULL AND FaceModelVersion < 2
                );

                -- 2. Clear legacy stale embeddings and matched links
                UPDATE Contacts 
                SET FaceEmbedding = NULL, MatchedIdentityId = NULL 
                WHERE FaceModelVersion < 2;

                -- 3. Upgrade version so migration only runs once
                UPDATE Contacts SET FaceModelVersion = 2 WHERE FaceModelVersion < 2;
            ", _logger);
        // Ensures an Identities row with Id 0 exists; INSERT OR IGNORE leaves an existing row with
        // that Id untouched.
        await TryExecuteMigrationAsync(conn, "INSERT OR IGNORE INTO Identities (Id, Name) VALUES (0, 'Unknown Person');", _logger);

        await TryExecuteMigrationAsync(conn, @"CREATE TABLE IF NOT EXISTS GeocodeMismatches (
                FilePath TEXT PRIMARY KEY,
                Latitude REAL,
                Longitude REAL,
                StoredLocation TEXT,
                ResolvedLocation TEXT,
                DetectedAt TEXT
            );", _logger);

        // Each column is added in its own call, so a failure because the column already exists is
        // logged and skipped without affecting the next one. SQLite fills existing rows with the
        // DEFAULT value, which is why the loader can read these flags with GetInt32 without a null
        // check.
        await TryExecuteMigrationAsync(conn, "ALTER TABLE PhotoCache ADD COLUMN IsUserKeep INTEGER DEFAULT 0", _logger);
        await TryExecuteMigrationAsync(conn, "ALTER TABLE PhotoCache ADD COLUMN IsLowResolution INTEGER DEFAULT 0", _logger);
        await TryExecuteMigrationAsync(conn, "ALTER TABLE Identities ADD COLUMN PhoneNumber TEXT DEFAULT ''", _logger);
        await TryExecuteMigrationAsync(conn, "ALTER TABLE PhotoCache ADD COLUMN IsGrainy INTEGER DEFAULT 0", _logger);
        await TryExecuteMigrationAsync(conn, "ALTER TABLE PhotoCache ADD COLUMN SceneType INTEGER DEFAULT 0", _logger);
        await TryExecuteMigrationAsync(conn, "ALTER TABLE EventAlbums ADD COLUMN ProfileId INTEGER DEFAULT 1", _logger);
        await TryExecuteMigrationAsync(conn, "ALTER TABLE PhotoCache ADD COLUMN HasRedEye INTEGER DEFAULT 0", _logger);
        await TryExecuteMigrationAsync(conn, "ALTER TABLE PhotoCache ADD COLUMN DetectedSubject TEXT DEFAULT ''", _logger);
        await TryExecuteMigrationAsync(conn, "ALTER TABLE EventAlbums ADD COLUMN ParentAlbumId INTEGER DEFAULT NULL", _logger);
        await TryExecuteMigrationAsync(conn, "ALTER TABLE EventAlbums ADD COLUMN IsExpanded INTEGER DEFAULT 1", _logger);

        // Apart from LocationName these columns have no default, so rows that predate them hold
        // NULL; the loader guards each with IsDBNull.
        string[] exifColumns = ["CameraMake TEXT", "CameraModel TEXT", "Aperture TEXT", "FocalLength TEXT", "ShutterSpeed TEXT", "ISO INTEGER", "Latitude REAL", "Longitude REAL", "LocationName TEXT DEFAULT ''"];
        foreach (var col in exifColumns)
        {
            await TryExecuteMigrationAsync(conn, $"ALTER TABLE PhotoCache ADD COLUMN {col}", _logger);
        }

        // AlbumGuid and PhotosJson are added here, followed by ProfileId on PhotoCache, which its
        // CREATE TABLE does not list, so even a fresh database gets that column only through this
        // migration; the StrictIsolation filters in the readers below depend on it, and existing
        // rows receive 1.
        await TryExecuteMigrationAsync(conn, "ALTER TABLE EventAlbums ADD COLUMN AlbumGuid TEXT DEFAULT ''", _logger);
        await TryExecuteMigrationAsync(conn, "ALTER TABLE EventAlbums ADD COLUMN PhotosJson TEXT DEFAULT ''", _logger);

        // Per-profile cache isolation columns
        await TryExecuteMigrationAsync(conn, "ALTER TABLE PhotoCache ADD COLUMN ProfileId INTEGER DEFAULT 1", _logger);
        await TryExecuteMigrationAsync(conn, "ALTER TABLE EventAlbums ADD COLUMN ProfileId INTEGER DEFAULT 1", _logger);
        
        // Album geo fields default to NULL or empty text, so older albums carry no centroid or
        // radius until something writes them.
        await TryExecuteMigrationAsync(conn, "ALTER TABLE EventAlbums ADD COLUMN CentroidLatitude REAL DEFAULT NULL", _logger);
        await TryExecuteMigrationAsync(conn, "ALTER TABLE EventAlbums ADD COLUMN CentroidLongitude REAL DEFAULT NULL", _logger);
        await TryExecuteMigrationAsync(conn, "ALTER TABLE EventAlbums ADD COLUMN GeoFenceRadiusMeters REAL DEFAULT NULL", _logger);
        await TryExecuteMigrationAsync(conn, "ALTER TABLE EventAlbums ADD COLUMN DominantLocationName TEXT DEFAULT ''", _logger);
        await TryExecuteMigrationAsync(conn, "ALTER TABLE EventAlbums ADD COLUMN ClusterEventName TEXT DEFAULT ''", _logger);
        await TryExecuteMigrationAsync(conn, "ALTER TABLE EventAlbums ADD COLUMN IsSpatiotemporalEvent INTEGER DEFAULT 1", _logger);

        // --- Profile identity columns ---
        await TryExecuteMigrationAsync(conn, "ALTER TABLE Profiles ADD COLUMN FirstName TEXT", _logger);
        // Profiles is altered and seeded here but not created in this method; if the table or a
        // column is missing, the error is caught by TryExecuteMigrationAsync and startup
        // continues. The seed row below uses Id 1, matching the ProfileId DEFAULT 1 of the other
        // tables.
        await TryExecuteMigrationAsync(conn, "ALTER TABLE Profiles ADD COLUMN LastName TEXT", _logger);
        await TryExecuteMigrationAsync(conn, "ALTER TABLE Profiles ADD COLUMN ProfilePictureUrl TEXT", _logger);
        await TryExecuteMigrationAsync(conn, "ALTER TABLE Profiles ADD COLUMN ProfilePictureBytes BLOB", _logger);

        // Ensure root local user profile exists
        await TryExecuteMigrationAsync(conn, @"
                INSERT OR IGNORE INTO Profiles (Id, Provider, ProviderAccountId, Email, DisplayName, LastActive) 
                VALUES (1, 'Local', 'local', 'local@device', 'Local User', datetime('now'))", _logger);
    }

    /// <summary>
    /// Runs one SQL text and catches every exception: SQLite error code 1 (the generic
    /// SQLITE_ERROR, which covers duplicate columns and also other failures such as a missing
    /// table) or a "duplicate column" message is logged at trace level, anything else at warning
    /// level.
    /// </summary>
    private static async Task TryExecuteMigrationAsync(SqliteConnection conn, string sql, ILogger? logger = null)
    {
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            await cmd.ExecuteNonQueryAsync();
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 1 || ex.Message.Contains("duplicate column", StringComparison.OrdinalIgnoreCase))
        {
            // Column already exists — normal on subsequent runs, ignore silently.
            logger?.LogTrace("Schema migration skipped (already present): {Sql}", sql);
        }
        catch (Exception ex)
        {
            // Unexpected error but don't crash on migration
            logger?.LogWarning(ex, "Schema migration warning for SQL: {Sql}", sql);
        }
    }

    /// <summary>
    /// Rebuilds the three lookup dictionaries from PhotoCache and swaps them in; returns with
    /// nothing changed when _memConnection is null. A COUNT query runs only when a progress sink is
    /// given, so progress can be reported as a percentage of rows read.
    /// </summary>
    public async Task LoadAllCachedScoresAsync(IProgress<double>? progress = null)
    {
        if (_memConnection == null) return;
        var dict = new ConcurrentDictionary<string, PhotoOrganizerAI.Models.PhotoScore>(StringComparer.OrdinalIgnoreCase);
        var keeps = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var lastMods = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        // Held for the whole read so other holders of _dbWriteLock cannot use the connection
        // meanwhile; released in finally even if a read throws.
        await _dbWriteLock.WaitAsync();
        try
        {
            int totalRows = 0;
            if (progress != null)
            {
                using var countCmd = _memConnection.CreateCommand();
                // With StrictIsolation, rows of the active profile plus rows whose ProfileId is
                // NULL or 0 are counted; the SELECT below uses the same filter so the count
                // matches the rows read.
                countCmd.CommandText = "SELECT COUNT(*) FROM PhotoCache" + (StrictIsolation ? " WHERE (ProfileId = @pid OR ProfileId IS NULL OR ProfileId = 0)" : "");
                if (StrictIsolation)
                {
                    countCmd.Parameters.AddWithValue("@pid", ActiveProfileId);
                }
                totalRows = Convert.ToInt32(await countCmd.ExecuteScalarAsync());
            }

            using var cmd = _memConnection.CreateCommand();
            cmd.CommandText = @"
                    SELECT FilePath, FileSize, LastModified,
                           OverallScore, SharpnessScore, FocusScore, ExposureScore, CompositionScore,
                           FaceQualityScore, EyeOpenScore, SmileScore,
                           HasFaces, FaceCount, Status, PerceptualHash,
                           DuplicateGroupId, IsBestInGroup, Width, Height,
                           IsUserKeep, IsLowResolution, IsGrainy, SceneType, HasRedEye,
                           DateTaken, DetectedSubject,
                           CameraMake, CameraModel, Aperture, FocalLength, ShutterSpeed,
                           ISO, Latitude, Longitude, LocationName
                    FROM PhotoCache" + (StrictIsolation ? " WHERE (ProfileId = @pid OR ProfileId IS NULL OR ProfileId = 0)" : "");
            if (StrictIsolation)
            {
                cmd.Parameters.AddWithValue("@pid", ActiveProfileId);
            }
            using var reader = await cmd.ExecuteReaderAsync();
            int currentRow = 0;
            // Reports fire once the percentage has moved 2 points since the last one, plus at the
            // final row. Example with 500 rows (0.2% each): starting from -1 the first report is
            // at row 5 (1%), then row 15 (3%), row 25 (5%) and so on to 99%, and row 500 reports
            // 100%. With zero counted rows nothing is reported.
            double lastReportedPct = -1.0;
            while (await reader.ReadAsync())
            {
                currentRow++;
                if (progress != null && totalRows > 0)
                {
                    double pct = currentRow * 100.0 / totalRows;
                    if (pct - lastReportedPct >= 2.0 || currentRow == totalRows)
                    {
                        lastReportedPct = pct;
                        progress.Report(pct);
                    }
                }
                // Reader indexes follow the column order of the SELECT above; adding or moving a
                // column there means shifting every index after it.
                var path = reader.GetString(0);
                var isKeep = reader.GetInt32(19) == 1;
                keeps[path] = isKeep;
                // An unparsable LastModified becomes DateTime.MinValue, which lies far outside
                // TryGetCachedScore's 2-second tolerance, so that file is treated as changed.
                var lastModUtc = DateTime.TryParse(reader.GetString(2), out var dt) ? dt : DateTime.MinValue;
                lastMods[path] = lastModUtc;
                string detectedSubj = (reader.FieldCount > 25 && !reader.IsDBNull(25)) ? reader.GetString(25) : string.Empty;

                // Paths differing only in case overwrite each other because the dictionaries
                // ignore case. The PerceptualHash cast reinterprets the signed 64-bit INTEGER as
                // unsigned, and DateTaken falls back to the modification time when NULL or
                // unparsable.
                dict[path] = new PhotoOrganizerAI.Models.PhotoScore
                {
                    FilePath = path,
                    FileSizeBytes = reader.GetInt64(1),
                    LastModifiedUtc = lastModUtc,
                    OverallScore = reader.GetDouble(3),
                    SharpnessScore = reader.GetDouble(4),
                    FocusScore = reader.GetDouble(5),
                    ExposureScore = reader.GetDouble(6),
                    CompositionScore = reader.GetDouble(7),
                    FaceQualityScore = reader.GetDouble(8),
                    EyeOpenScore = reader.GetDouble(9),
                    SmileScore = reader.GetDouble(10),
                    HasFaces = reader.GetInt32(11) == 1,
                    FaceCount = reader.GetInt32(12),
                    Status = (PhotoStatus)reader.GetInt32(13),
                    PerceptualHash = (ulong)reader.GetInt64(14),
                    DuplicateGroupId = reader.IsDBNull(15) ? null : reader.GetString(15),
                    IsBestInGroup = reader.GetInt32(16) == 1,
                    Width = reader.GetInt32(17),
                    Height = reader.GetInt32(18),
                    IsUserKeep = isKeep,
                    IsLowResolution = reader.GetInt32(20) == 1,
                    IsGrainy = reader.GetInt32(21) == 1,
                    SceneType = (SceneType)reader.GetInt32(22),
                    HasRedEye = reader.GetInt32(23) == 1,
                    DateTaken = (reader.FieldCount > 24 && !reader.IsDBNull(24) && DateTime.TryParse(reader.GetString(24), out var dtk)) ? dtk : lastModUtc,
                    DetectedSubject = detectedSubj,
                    CameraMake = reader.FieldCount > 26 && !reader.IsDBNull(26) ? reader.GetString(26) : null,
                    CameraModel = reader.FieldCount > 27 && !reader.IsDBNull(27) ? reader.GetString(27) : null,
                    Aperture = reader.FieldCount > 28 && !reader.IsDBNull(28) ? reader.GetString(28) : null,
                    FocalLength = reader.FieldCount > 29 && !reader.IsDBNull(29) ? reader.GetString(29) : null,
                    ShutterSpeed = reader.FieldCount > 30 && !reader.IsDBNull(30) ? reader.GetString(30) : null,
                    ISO = reader.FieldCount > 31 && !reader.IsDBNull(31) ? reader.GetInt32(31) : null,
                    Latitude = reader.FieldCount > 32 && !reader.IsDBNull(32) ? reader.GetDouble(32) : null,
                    Longitude = reader.FieldCount > 33 && !reader.IsDBNull(33) ? reader.GetDouble(33) : null,
                    LocationName = reader.FieldCount > 34 && !reader.IsDBNull(34) ? reader.GetString(34) : null,
                };
            }
        }
        finally
        {
            _dbWriteLock.Release();
        }

        // Atomically publish so GetAllCachedScores() and parallel scan code always sees a complete snapshot
        _cachedScores = dict;
        // The keep-flag and timestamp dictionaries are replaced by reference after the scores,
        // each fully built before assignment; the logged count is the number of distinct paths.
        _userKeepFlags = keeps;
        _cachedLastModified = lastMods;
        _logger.LogInformation("Bulk dict load: {Count} entries", dict.Count);
    }

    // ──────────────────────────────────────────────────────────────────────────────────
    //  IN-MEMORY CACHE READ (no SQLite lock — zero contention during parallel scoring)
    // ──────────────────────────────────────────────────────────────────────────────────

    /// <summary>Returns a snapshot of every cached score entry.</summary>
    public List<PhotoScore> GetAllCachedScores()
        => new List<PhotoScore>(_cachedScores.Values);

    /// <summary>
    /// Unlike the dictionary lookups, reads paths straight from the database under _dbWriteLock, so
    /// it includes rows written since the last load; uses the same StrictIsolation filter and
    /// returns an empty set when _memConnection is null.
    /// </summary>
    public async Task<HashSet<string>> GetCachedPathsAsync()
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (_memConnection == null) return paths;

        await _dbWriteLock.WaitAsync();
        try
        {
            using var cmd = _memConnection.CreateCommand();
            cmd.CommandText = "SELECT FilePath FROM PhotoCache" + (StrictIsolation ? " WHERE (ProfileId = @pid OR ProfileId IS NULL OR ProfileId = 0)" : "");
            if (StrictIsolation)
            {
                cmd.Parameters.AddWithValue("@pid", ActiveProfileId);
            }
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                if (!reader.IsDBNull(0))
                    paths.Add(reader.GetString(0));
            }
        }
        finally
        {
            _dbWriteLock.Release();
        }
        return paths;
    }

    /// <summary>
    /// Returns the cached score only when its size equals fi.Length and, if a modification time was
    /// loaded for the path, that time is within 2 seconds of fi.LastWriteTimeUtc; otherwise null.
    /// Example: cached 10:00:00 UTC and file at 10:00:01.5 gives 1.5 s and a hit; file at 10:00:03
    /// gives 3 s and null. Without a timestamp entry only the size is compared.
    /// </summary>
    public PhotoOrganizerAI.Models.PhotoScore? TryGetCachedScore(string filePath, System.IO.FileInfo fi)
    {
        if (!_cachedScores.TryGetValue(filePath, out var score)) return null;
        if (score.FileSizeBytes != fi.Length) return null;
        // Tolerance of 2s for Fat32/exFAT timestamp granularity
        if (_cachedLastModified.TryGetValue(filePath, out var cachedMod) &&
            Math.Abs((cachedMod.ToUniversalTime() - fi.LastWriteTimeUtc).TotalSeconds) > 2.0)
            return null;
        return score;
    }

    /// <summary>
    /// Tests presence only, with no size or timestamp check, against the snapshot from the last
    /// load.
    /// </summary>
    public bool HasCachedPath(string filePath) => _cachedScores.ContainsKey(filePath);

    /// <summary>
    /// Paths with no entry report false.
    /// </summary>
    public bool GetUserKeepFlag(string filePath)
    {
        return _userKeepFlags.TryGetValue(filePath, out var val) && val;
    }

    /// <summary>
    /// Returns the GPS locality name string that was stored in the cache,
    /// or null if the file has no cached entry.
    /// This lets the UI display a locality name without making any network calls.
    /// </summary>
    public string? GetCachedLocationName(string filePath)
    {
        // Null can mean either no entry for the path or a row whose LocationName column was NULL.
        return _cachedScores.TryGetValue(filePath, out var score) ? score.LocationName : null;
    }

    // ==============================================================================
    //  ASYNC WRITE QUEUE (non-blocking scan)
    // ==============================================================================
    /// <summary>Call once at scan start to launch the background writer task.</summary>
    public void StartWriteQueue()
    {
        // Each call creates a new token source, channel and drain task; the task receives the
        // local channel, so it keeps reading its own channel after _writeChannel is cleared or
        // replaced. The bound of 1000 with FullMode.Wait makes WriteAsync wait for room, and
        // SingleReader matches the one drain task.
        _writerCts = new CancellationTokenSource();
        var localChannel = System.Threading.Channels.Channel.CreateBounded<PhotoScore>(new System.Threading.Channels.BoundedChannelOptions(1000)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = System.Threading.Channels.BoundedChannelFullMode.Wait
        });
        _writeChannel = localChannel;
        _writerTask = Task.Run(() => DrainWriteQueueAsync(localChannel, _writerCts.Token));
    }

    /// <summary>Non-blocking write: pushes to the channel and returns immediately.</summary>
    public void EnqueueSave(PhotoScore score)
    {
        // With no running queue nothing is queued; TryWrite does not wait, so when 1000 items are
        // pending or the channel is completed it returns false and the score is not queued.
        // _isDirty is set either way.
        _writeChannel?.Writer.TryWrite(score);
        _isDirty = true;
    }

    /// <summary>Writes to the channel, waiting for room when the queue is full.</summary>
    public async Task EnqueueSaveAsync(PhotoScore score)
    {
        // When no queue is running the score goes nowhere, yet _isDirty is still set.
        if (_writeChannel != null)
        {
            await _writeChannel.Writer.WriteAsync(score);
        }
        _isDirty = true;
    }

    /// <summary>Force-flush remaining items and wait for the writer task to finish.</summary>
    public async Task FlushAndStopWriteQueueAsync()
    {
        // Clearing _writeChannel before Complete makes later enqueue calls skip the channel
        // instead of writing to a completed one; after Complete the reader can still take the
        // items already queued.
        if (_writeChannel == null) return;
        var localChannel = _writeChannel;
        _writeChannel = null; // Unregister immediately so concurrent callers don't write to a closed channel
        try
        {
            localChannel.Writer.Complete();
        }
        catch (System.Threading.Channels.ChannelClosedException ex)
        {
            _logger.LogTrace(ex, "Write channel was already closed.");
        }
        try
        {
            // Waits up to 20 seconds; on timeout the token is cancelled and the task awaited
            // again, so this call still waits until the drain task ends. Exceptions from the task
            // are logged at debug level and not rethrown, and _writerTask is cleared either way.
            if (_writerTask != null)
            {
                // Wait with timeout to prevent hanging if drain loop is unexpectedly blocked
                var flushTask = Task.WhenAny(_writerTask, Task.Delay(20000));
                var done = await flushTask;
                if (done != _writerTask)
                {
                    _logger.LogWarning("FlushAndStopWriteQueueAsync timed out after 20s. Forcing cancellation to unblock scan.");
                    _writerCts?.Cancel();
                }
                await _writerTask;
            }
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Exception awaiting writer task completion during FlushAndStopWriteQueueAsync."); }
        _writerTask = null;
    }

    /// <summary>Queues several scores, waiting for room when the queue is full.</summary>
    public void EnqueueSaveBatch(List<PhotoScore> scores)
    {
        foreach (var score in scores)
        {
            // Each item blocks the calling thread until the channel has room, since the async
            // write is waited on synchronously; items are queued in list order.
            EnqueueSaveAsync(score).GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Waits until every queued score is written and the database is on disk, then starts a fresh
    /// queue for later saves.
    /// </summary>
    public async Task FlushAndWaitAsync()
    {
        // Stopping the queue first drains every pending score before FlushToDiskAsync runs, and
        // restarting afterwards gives later enqueue calls a channel again, since
        // FlushAndStopWriteQueueAsync leaves _writeChannel null.
        await FlushAndStopWriteQueueAsync();
        await FlushToDiskAsync();
        StartWriteQueue();
    }
}
