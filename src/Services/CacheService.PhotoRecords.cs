/*
 * Keeps photo analysis records, face rows and thumbnails in step across an in-memory SQLite
 * database (_memConnection), a thumbnail connection (_thumbConnection), a disk database file at
 * _diskPath and the in-memory dictionaries such as _cachedScores. Access to the memory database is
 * serialized by _dbWriteLock and thumbnail access by _thumbLock. Where a method holds both locks,
 * it takes _dbWriteLock first and then _thumbLock, so the two locks are always acquired in the
 * same order. Writes to the memory database set _isDirty, and most methods log failures instead of
 * throwing.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PhotoOrganizerAI.Services;

public partial class CacheService : IDisposable
{
    /// <summary>
    /// Bulk deletes records from PhotoCache and Faces where FilePath matches. Optimized for performance.
    /// </summary>
    public async Task DeleteFromCacheAsync(IEnumerable<string> filePaths)
    {
        // Without the memory connection nothing is deleted anywhere, so thumbnail and disk rows
        // for these paths stay in place as well.
        if (_memConnection == null)
        {
            return;
        }

        // The input is copied once because it is enumerated up to four times: memory deletes,
        // thumbnail deletes, dictionary removal and disk deletes. A lazy sequence could otherwise
        // be re-run or produce different items on each pass.
        List<string> paths = [.. filePaths];
        if (paths.Count == 0)
        {
            return;
        }

        // _dbWriteLock is held for the whole method, including the thumbnail and disk steps, and
        // the finally block releases it on every path, including the early return after the disk
        // commit.
        await _dbWriteLock.WaitAsync();
        try
        {
            using var transaction = _memConnection.BeginTransaction();

            // Each command is built once and reused for every path; only the parameter Value
            // changes. Both commands run inside the same transaction, so PhotoCache and Faces rows
            // are removed together or not at all.
            using var cmdPhotos = _memConnection.CreateCommand();
            cmdPhotos.Transaction = transaction;
            cmdPhotos.CommandText = "DELETE FROM PhotoCache WHERE FilePath = @p";
            SqliteParameter p1 = cmdPhotos.Parameters.Add("@p", SqliteType.Text);

            using var cmdFaces = _memConnection.CreateCommand();
            cmdFaces.Transaction = transaction;
            cmdFaces.CommandText = "DELETE FROM Faces WHERE PhotoPath = @p";
            SqliteParameter p3 = cmdFaces.Parameters.Add("@p", SqliteType.Text);

            foreach (string path in paths)
            {
                p1.Value = path;
                await cmdPhotos.ExecuteNonQueryAsync();

                p3.Value = path;
                await cmdFaces.ExecuteNonQueryAsync();
            }

            // The memory deletes are committed before the thumbnail and disk steps, so a later
            // failure does not undo them.
            await transaction.CommitAsync();

            // Also remove thumbnails for these paths in the same thumb DB
            if (_thumbConnection != null)
            {
                // Thumbnail delete errors are logged at trace level and swallowed, so the
                // dictionary cleanup and the disk delete still run.
                await _thumbLock.WaitAsync();
                try
                {
                    using var cmdThumbs = _thumbConnection.CreateCommand();
                    cmdThumbs.CommandText = "DELETE FROM ThumbnailCache_V3 WHERE FilePath = @p";
                    SqliteParameter tp = cmdThumbs.Parameters.Add("@p", SqliteType.Text);
                    foreach (string path in paths)
                    {
                        tp.Value = path;
                        await cmdThumbs.ExecuteNonQueryAsync();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogTrace(ex, "DeleteFromCacheAsync: thumbnail delete error");
                }
                finally
                {
                    _thumbLock.Release();
                }
            }

            // Also update the in-memory cached scores if they exist to reflect quick deletion
            foreach (string path in paths)
            {
                // Entries are removed from the dictionaries only after the memory commit has
                // succeeded. A path that is missing from a dictionary is ignored.
                _cachedScores.TryRemove(path, out _);
                _userKeepFlags.TryRemove(path, out _);
                _cachedLastModified.TryRemove(path, out _);
            }

            _logger.LogInformation("Deleted {Count} entries from memory cache", paths.Count);

            // Live deletion directly on the disk DB to ensure data persistence instantly
            if (!string.IsNullOrEmpty(_diskPath))
            {
                try
                {
                    // A separate connection to the disk file is opened for each call and disposed
                    // when this block ends; the disk DB is written directly rather than through
                    // the memory DB.
                    using var diskConn = new SqliteConnection($"Data Source={_diskPath}");
                    await diskConn.OpenAsync();
                    await ExecAsync(diskConn, "PRAGMA synchronous=OFF;");
                    await ExecAsync(diskConn, "PRAGMA journal_mode=WAL;");

                    using var diskTx = diskConn.BeginTransaction();

                    // Despite its name, cmdThumbs deletes from PhotoCache here, and diskCmdFaces
                    // deletes from Faces; both run inside diskTx.
                    using var cmdThumbs = diskConn.CreateCommand();
                    cmdThumbs.Transaction = diskTx;
                    cmdThumbs.CommandText = "DELETE FROM PhotoCache WHERE FilePath = @p";
                    SqliteParameter tp = cmdThumbs.Parameters.Add("@p", SqliteType.Text);
                    using var diskCmdFaces = diskConn.CreateCommand();
                    diskCmdFaces.Transaction = diskTx;
                    diskCmdFaces.CommandText = "DELETE FROM Faces WHERE PhotoPath = @p";
                    SqliteParameter dp3 = diskCmdFaces.Parameters.Add("@p", SqliteType.Text);
                    foreach (string path in paths)
                    {
                        tp.Value = path;
                        await cmdThumbs.ExecuteNonQueryAsync();
                        dp3.Value = path;
                        await diskCmdFaces.ExecuteNonQueryAsync();
                    }
                    await diskTx.CommitAsync();
                    _logger.LogInformation("Deleted {Count} entries directly from disk DB", paths.Count);
                    // Returning from inside try still runs the outer finally, so the write lock is
                    // released. If the disk delete fails, the error is logged and the method ends
                    // normally with the memory deletes already committed.
                    return; // Completed the disk profile delete
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Direct disk delete failed");
                }
            }
        }
        catch (Exception ex)
        {
            // A failure before the memory commit lands here. The transaction is disposed without a
            // commit, which rolls it back, and the caller gets no exception.
            _logger.LogError(ex, "DeleteFromCacheAsync failed");
        }
        finally
        {
            _ = _dbWriteLock.Release();
        }
    }

    /// <summary>
    /// Rows are matched by FilePath only, without the FileSize and LastModified check that
    /// GetCachedScoreAsync applies. Results come in reader order, and paths with no row are simply
    /// absent from the list. Unlike most methods here, an error outside the per-row read propagates
    /// to the caller once the lock is released.
    /// </summary>
    public virtual async Task<List<PhotoScore>> GetCachedScoresAsync(IEnumerable<string> filePaths)
    {
        var result = new List<PhotoScore>();
        var pathsList = filePaths.ToList();
        if (pathsList.Count == 0)
        {
            return result;
        }

        await _dbWriteLock.WaitAsync();
        try
        {
            // Each batch becomes one query with an IN list. For example, 1,200 paths give three
            // queries with 500, 500 and 200 parameters.
            const int batchSize = 500; // SQLite parameter limit is 999
            for (int i = 0; i < pathsList.Count; i += batchSize)
            {
                var batch = pathsList.Skip(i).Take(batchSize).ToList();
                // Uses the memory connection without a null check, so the method expects the
                // memory database to be open.
                using var cmd = _memConnection!.CreateCommand();
                
                var paramNames = new List<string>();
                for (int j = 0; j < batch.Count; j++)
                {
                    // Parameter names restart at @p0 in every batch because each batch has its own
                    // command.
                    string pName = $"@p{j}";
                    paramNames.Add(pName);
                    cmd.Parameters.AddWithValue(pName, batch[j]);
                }

                cmd.CommandText = $"SELECT * FROM PhotoCache WHERE FilePath IN ({string.Join(",", paramNames)})";

                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Errors are caught per row, so one unreadable row is logged and skipped while
                    // the remaining rows are still read.
                    try
                    {
                        string path = reader.GetString(reader.GetOrdinal("FilePath"));
                        // Constructing FileInfo does not touch the disk; it is passed to ReadScore
                        // together with the current row.
                        var fi = new FileInfo(path); 
                        
                        var score = ReadScore(reader, fi);
                        if (score != null)
                        {
                            result.Add(score);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to read cached score in bulk mode");
                    }
                }
            }
        }
        finally
        {
            _ = _dbWriteLock.Release();
        }

        return result;
    }

    /// <summary>
    /// When _cachedScores holds any entry, the answer comes only from TryGetCachedScore, and a miss
    /// there is never retried against the database. Otherwise a row counts only if its stored size
    /// and modification time match the current file, so a file changed since it was cached returns
    /// null.
    /// </summary>
    public async Task<PhotoScore?> GetCachedScoreAsync(string filePath)
    {
        try
        {
            // Reading fi.Length on the database path throws if the file no longer exists; the
            // outer catch turns that into a logged warning and a null result.
            var fi = new FileInfo(filePath);

            // Fast in-memory bypass on hot paths
            if (_cachedScores.Count > 0)
            {
                return TryGetCachedScore(filePath, fi);
            }

            if (_memConnection is null)
            {
                return null;
            }

            await _dbWriteLock.WaitAsync();
            try
            {
                using var cmd = _memConnection.CreateCommand();
                cmd.CommandText = "SELECT * FROM PhotoCache WHERE FilePath=@p AND FileSize=@s AND LastModified=@m";
                cmd.Parameters.AddWithValue("@p", filePath);
                cmd.Parameters.AddWithValue("@s", fi.Length);
                // The modification time is compared as an exact round-trip "O" string, so it
                // matches only when the stored value was written in the same format.
                cmd.Parameters.AddWithValue("@m", fi.LastWriteTimeUtc.ToString("O"));
                using var reader = await cmd.ExecuteReaderAsync();
                if (!await reader.ReadAsync())
                {
                    return null;
                }

                return ReadScore(reader, fi);
            }
            finally
            {
                _ = _dbWriteLock.Release();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cache read failed: {Path}", filePath);
            return null;
        }
    }

    /// <summary>
    /// Resets every score and flag column in all PhotoCache rows but keeps the rows themselves, so
    /// paths, IsUserKeep and location columns survive. Only _cachedScores is emptied, which sends
    /// later GetCachedScoreAsync calls to the database; _userKeepFlags and _cachedLastModified are
    /// left as they are.
    /// </summary>
    public async Task ClearAnalysisDataAsync()
    {
        if (_memConnection is null)
        {
            return;
        }

        await _dbWriteLock.WaitAsync();
        try
        {
            using var cmd = _memConnection.CreateCommand();
            cmd.CommandText = @"
                    UPDATE PhotoCache
                    SET OverallScore=0,SharpnessScore=0,FocusScore=0,ExposureScore=0,
                        CompositionScore=0,FaceQualityScore=0,EyeOpenScore=0,SmileScore=0,
                        HasFaces=0,FaceCount=0,Status=0,PerceptualHash=0,
                        DuplicateGroupId=NULL,IsBestInGroup=0,
                        IsLowResolution=0,IsGrainy=0,SceneType=0";

            _ = await cmd.ExecuteNonQueryAsync();

            _cachedScores.Clear();

            _isDirty = true;
            _logger.LogInformation("Cache cleared for ForceRescan (IsUserKeep preserved)");
        }
        finally
        {
            _ = _dbWriteLock.Release();
        }
    }

    /// <summary>
    /// Delegates to the bulk version with a one-element array, so it uses the same lock and
    /// transaction.
    /// </summary>
    public async Task UpdatePhotoLocationAsync(string filePath, string locationName)
    {
        await UpdatePhotoLocationsBulkAsync(new[] { filePath }, locationName);
    }

    public async Task UpdatePhotoLocationsBulkAsync(IEnumerable<string> filePaths, string locationName)
    {
        if (_memConnection is null)
        {
            return;
        }

        await _dbWriteLock.WaitAsync();
        try
        {
            using var transaction = _memConnection.BeginTransaction();
            using var cmd = _memConnection.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = "UPDATE PhotoCache SET LocationName = @loc WHERE FilePath = @path";
            SqliteParameter locParam = cmd.Parameters.Add("@loc", SqliteType.Text);
            SqliteParameter pathParam = cmd.Parameters.Add("@path", SqliteType.Text);
            // The location is set once for the whole batch; a null name is written to the database
            // as an empty string.
            locParam.Value = locationName ?? string.Empty;

            // Paths with no row update nothing and raise no error. This method has no catch, so an
            // exception reaches the caller; the uncommitted transaction is rolled back on disposal
            // and the lock is released in finally.
            foreach (string path in filePaths)
            {
                pathParam.Value = path;
                await cmd.ExecuteNonQueryAsync();
                // Update in-memory cache if exists
                if (_cachedScores.TryGetValue(path, out var score))
                {
                    // The cached PhotoScore object is changed in place, so every holder of that
                    // reference sees the new location.
                    score.LocationName = locationName;
                }
            }
            transaction.Commit();
            _isDirty = true;
        }
        finally
        {
            _ = _dbWriteLock.Release();
        }
    }

    /// <summary>
    /// Applies latitude, longitude and location per path in a single transaction, skipping null or
    /// empty paths. If an error occurs, it is logged and Commit is never reached, so the database
    /// batch rolls back. Cached score objects already updated before the failure keep their new
    /// values.
    /// </summary>
    public virtual async Task UpdatePhotoGeocodingBulkAsync(
        IEnumerable<(string filePath, double? lat, double? lon, string locationName)> updates)
    {
        if (_memConnection is null || updates is null)
        {
            return;
        }

        await _dbWriteLock.WaitAsync();
        try
        {
            using var transaction = _memConnection.BeginTransaction();
            using var cmd = _memConnection.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = "UPDATE PhotoCache SET Latitude = @lat, Longitude = @lon, LocationName = @loc WHERE FilePath = @path";
            SqliteParameter latParam = cmd.Parameters.Add("@lat", SqliteType.Real);
            SqliteParameter lonParam = cmd.Parameters.Add("@lon", SqliteType.Real);
            SqliteParameter locParam = cmd.Parameters.Add("@loc", SqliteType.Text);
            SqliteParameter pathParam = cmd.Parameters.Add("@path", SqliteType.Text);

            foreach (var (path, lat, lon, locName) in updates)
            {
                if (string.IsNullOrEmpty(path))
                {
                    continue;
                }

                pathParam.Value = path;
                // The cast to object lets ?? combine a double with DBNull.Value; a null coordinate
                // is stored as SQL NULL.
                latParam.Value = lat ?? (object)DBNull.Value;
                lonParam.Value = lon ?? (object)DBNull.Value;
                locParam.Value = locName ?? (object)DBNull.Value;

                await cmd.ExecuteNonQueryAsync();

                // Also update in-memory cache if present
                if (_cachedScores.TryGetValue(path, out var score))
                {
                    score.Latitude = lat;
                    score.Longitude = lon;
                    score.LocationName = locName;
                }
            }

            transaction.Commit();
            _isDirty = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to update photo geocoding bulk");
        }
        finally
        {
            _ = _dbWriteLock.Release();
        }
    }

    /// <summary>
    /// Despite its name, the method keeps every database file and connection. It empties the tables
    /// in the memory DB, the disk DB and the thumbnail table, and creates a memory connection with
    /// its schema if none exists. Identities rows with Id of zero or below are kept. _cachedScores
    /// and _cachedLastModified are cleared, while _userKeepFlags is left untouched.
    /// </summary>
    public async Task DeleteAndRecreateDbAsync()
    {
        await _dbWriteLock.WaitAsync();
        try
        {
            // Ensure the memory DB connection is open and schema is present before we try to clear it
            if (_memConnection is null)
            {
                // An in-memory database exists only for this connection, so the tables must be
                // created on it before the deletes below.
                _memConnection = new SqliteConnection("Data Source=:memory:");
                await _memConnection.OpenAsync();
                await CreateTablesAsync(_memConnection);
            }

            // 1. Truncate tables in memory DB (force fresh start for analysis data)
            try 
            {
                using var cmd = _memConnection.CreateCommand();
                cmd.CommandText = @"
                        DELETE FROM PhotoCache;
                        DELETE FROM Faces;
                        DELETE FROM Identities WHERE Id > 0;
                        DELETE FROM IgnoredFaceSuggestions;
                    ";
                // The statements run in order without a transaction. If one fails, the earlier
                // deletes stay applied, and the fallback only calls CreateTablesAsync without
                // repeating the deletes.
                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception tableEx)
            {
                // Fallback if tables are missing
                _logger.LogWarning(tableEx, "DeleteAndRecreateDb: Error clearing tables, re-ensuring schema");
                await CreateTablesAsync(_memConnection);
            }

            _cachedScores.Clear();
            _cachedLastModified.Clear();
            _isDirty = true;

            // 2. Truncate tables directly in the disk DB if it exists to clear stale data on next startup
            if (!string.IsNullOrEmpty(_diskPath))
            {
                try
                {
                    using var diskConn = new SqliteConnection($"Data Source={_diskPath}");
                    await diskConn.OpenAsync();

                    using var cmd = diskConn.CreateCommand();
                    cmd.CommandText = @"
                            DELETE FROM PhotoCache;
                            DELETE FROM Faces;
                            DELETE FROM Identities WHERE Id > 0;
                            DELETE FROM IgnoredFaceSuggestions;
                        ";
                    await cmd.ExecuteNonQueryAsync();

                }
                catch (Exception diskEx)
                {
                    _logger.LogWarning(diskEx, "DeleteAndRecreateDb: Disk table wipe warning");
                }
            }

            // 3. Wipe thumbnail cache table too
            if (_thumbConnection != null)
            {
                // _thumbLock is taken while _dbWriteLock is held, the same order used in
                // DeleteFromCacheAsync.
                await _thumbLock.WaitAsync();
                try
                {
                    using var cmd = _thumbConnection.CreateCommand();
                    cmd.CommandText = "DELETE FROM ThumbnailCache_V3;";
                    await cmd.ExecuteNonQueryAsync();
                }
                catch (Exception thumbEx)
                {
                    _logger.LogWarning(thumbEx, "DeleteAndRecreateDb: Thumbnail table wipe warning");
                }
                finally
                {
                    _thumbLock.Release();
                }
            }

            _logger.LogInformation("ForceRescan: Database cleanly reset and ready.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ForceRescan: Failed to delete and recreate DB");
        }
        finally
        {
            _ = _dbWriteLock.Release();
        }
    }

    /// <summary>
    /// The query picks the stored thumbnail with the largest TargetSize for the path, whatever
    /// targetSize is passed. No row gives a null scalar, and the as byte[] cast then returns null.
    /// </summary>
    public async Task<byte[]?> GetThumbnailAsync(string filePath, int targetSize)
    {
        if (_thumbConnection is null)
        {
            return null;
        }

        await _thumbLock.WaitAsync();
        try
        {
                using var cmd = _thumbConnection.CreateCommand();
                cmd.CommandText = "SELECT ThumbnailData FROM ThumbnailCache_V3 WHERE FilePath=@p ORDER BY TargetSize DESC LIMIT 1";
                cmd.Parameters.AddWithValue("@p", filePath);
                return await cmd.ExecuteScalarAsync() as byte[];
            }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to retrieve cached thumbnail for {Path}", filePath);
            return null;
        }
        finally
        {
            _thumbLock.Release();
        }
    }

    /// <summary>
    /// INSERT OR REPLACE overwrites any existing row that conflicts on a unique key. CachedAt
    /// records the current UTC time as a round-trip string.
    /// </summary>
    public async Task SaveThumbnailAsync(string filePath, int targetSize, byte[] data)
    {
        if (_thumbConnection is null)
        {
            return;
        }

        await _thumbLock.WaitAsync();
        try
        {
            using var cmd = _thumbConnection.CreateCommand();
            cmd.CommandText =
            @"INSERT OR REPLACE INTO ThumbnailCache_V3
                                    (FilePath,TargetSize,ThumbnailData,CachedAt) VALUES(@p,@s,@d,@t)";
            cmd.Parameters.AddWithValue("@p", filePath);
            cmd.Parameters.AddWithValue("@s", targetSize);
            cmd.Parameters.AddWithValue("@d", data);
            cmd.Parameters.AddWithValue("@t", DateTime.UtcNow.ToString("O"));
            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save thumbnail data to cache for {Path}", filePath);
        }
        finally
        {
            _thumbLock.Release();
        }
    }

    /// <summary>
    /// Deletes every stored size for the path; an unknown path deletes nothing.
    /// </summary>
    public async Task RemoveThumbnailAsync(string filePath)
    {
        if (_thumbConnection is null)
        {
            return;
        }

        await _thumbLock.WaitAsync();
        try
        {
            using var cmd = _thumbConnection.CreateCommand();
            cmd.CommandText = @"DELETE FROM ThumbnailCache_V3 WHERE FilePath=@p";
            cmd.Parameters.AddWithValue("@p", filePath);
            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete thumbnail from cache for {Path}", filePath);
        }
        finally
        {
            _thumbLock.Release();
        }
    }

    /// <summary>
    /// Keys compare without regard to case, so two stored paths that differ only in letter case
    /// leave just the later row's data. If WaitAsync(ct) is cancelled, the exception propagates to
    /// the caller. A cancellation during the read is caught and logged instead, and the dictionary
    /// is returned with only the rows read so far.
    /// </summary>
    public async Task<Dictionary<string, byte[]>> GetAllThumbnailsAsync(CancellationToken ct = default)
    {
        var dict = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        if (_thumbConnection is null)
        {
            return dict;
        }

        await _thumbLock.WaitAsync(ct);
        try
        {
            using var cmd = _thumbConnection.CreateCommand();
            cmd.CommandText = "SELECT FilePath, ThumbnailData FROM ThumbnailCache_V3";
            using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                string path = reader.GetString(0);
                // Rows with a NULL ThumbnailData are skipped, so their paths do not appear in the
                // dictionary.
                if (!reader.IsDBNull(1))
                {
                    // A first GetBytes call with a null buffer returns only the blob length, which
                    // sizes the array; the second call copies the data. A 12,000-byte blob gives
                    // size 12000, a 12,000-byte buffer and one full copy.
                    long size = reader.GetBytes(1, 0, null, 0, 0);
                    var buffer = new byte[size];
                    _ = reader.GetBytes(1, 0, buffer, 0, (int)size);
                    dict[path] = buffer;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to bulk load thumbnails from disk into memory");
        }
        finally
        {
            _thumbLock.Release();
        }

        return dict;
    }

    private static async Task ExecAsync(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        _ = await cmd.ExecuteNonQueryAsync();
    }
}
