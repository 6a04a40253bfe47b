/*
 * Handles three things for the cache service: ending a folder session, keeping user profiles in
 * the global registry, and storing detected faces and identity clusters. Profile methods run
 * against _globalConnection, which stays open across sessions. Face and identity methods run
 * against _memConnection and hold _dbWriteLock around each command, so they cannot overlap
 * ResetSessionAsync, which disposes and nulls that connection under the same lock. Writes set
 * _isDirty. Profile saves and ClearAllProfilesAsync also call FlushToDiskAsync at once. A face is
 * saved with a NULL IdentityId, and the readers later group faces by IdentityId.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Data.Common;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Models;

namespace PhotoOrganizerAI.Services;

/// <summary>
/// Local SQLite persistence layer.
/// Stores EXIF metadata, AI scores, and perceptual hashes to avoid
/// repeated disk I/O on every scan. Essential for huge folders (10K+ photos).
/// </summary>
public partial class CacheService : IDisposable
{
    /// <summary>
    /// Explicitly resets the isolated session database paths and connections
    /// when a folder/workspace is being closed. Global registry remains open.
    /// </summary>
    public virtual async Task ResetSessionAsync()
    {
        // The lock is taken first so that no face query holding _memConnection is still running
        // when the connection is disposed below.
        await _dbWriteLock.WaitAsync();
        try
        {
            // Blanking the paths along with the connections stops later code from reopening the
            // closed folder's database files.
            _diskPath = string.Empty;
            _thumbDiskPath = string.Empty;
            _loadedFolderPath = string.Empty;
            
            _memConnection?.Dispose();
            _memConnection = null;
            
            _thumbConnection?.Dispose();
            _thumbConnection = null;
            
            // Disposing a connection can still leave pooled native handles open on the database
            // files. Clearing every pool releases those handles, so the files can be deleted or
            // replaced afterwards.
            SqliteConnection.ClearAllPools();
            
            // The in-memory score, keep-flag and timestamp maps belong to the closed folder.
            // Clearing them and resetting _isDirty means no stale entries carry over into the next
            // session, and no flush is pending for it.
            _cachedScores.Clear();
            _userKeepFlags.Clear();
            _cachedLastModified.Clear();
            _isDirty = false;
            
            _logger.LogInformation("CacheService folder session reset successfully.");
        }
        finally
        {
            _dbWriteLock.Release();
        }
    }

    /// <summary>
    /// Saves a user profile into the isolated Global SQLite registry.
    /// Replaces existing profile with the matching AppUserModelId.
    /// </summary>
    private async Task SaveProfileCoreAsync(Profile profile)
    {
        // There is no registry to write to, so the profile is left unchanged and its Id is not
        // assigned.
        if (_globalConnection == null) return;

        // Search for an existing profile using a highly strict, unified OR query to prevent
        // sequential identity mapping duplication across different startup/sign-in flows.
        using var findCmd = _globalConnection.CreateCommand();
        // A row matches on the same provider and non-empty account id, or on the same provider and
        // a non-empty email compared trimmed and case-insensitively, or on a positive Id. The
        // empty-string guards keep blank values from matching every blank row. The ordering picks
        // an email match first, then the lowest Id. Example: account id matches row 7 and email
        // matches row 4, so row 4 is chosen.
        findCmd.CommandText = @"
                SELECT Id FROM Profiles 
                WHERE (Provider = @prov AND ProviderAccountId = @accId AND @accId != '')
                   OR (Provider = @prov AND LOWER(TRIM(Email)) = LOWER(TRIM(@email)) AND @email != '')
                   OR (Id = @id AND @id > 0)
                ORDER BY CASE WHEN (Provider = @prov AND LOWER(TRIM(Email)) = LOWER(TRIM(@email))) THEN 0 ELSE 1 END, Id ASC LIMIT 1;";
            
        findCmd.Parameters.AddWithValue("@prov", profile.Provider ?? "");
        findCmd.Parameters.AddWithValue("@accId", profile.ProviderAccountId ?? "");
        findCmd.Parameters.AddWithValue("@email", profile.Email ?? "");
        findCmd.Parameters.AddWithValue("@id", profile.Id);

        var existingIdObj = await findCmd.ExecuteScalarAsync();
        // No match gives 0, which leaves profile.Id as the caller supplied it.
        int existingId = existingIdObj != null && existingIdObj != DBNull.Value ? Convert.ToInt32(existingIdObj) : 0;

        if (existingId > 0)
        {
            profile.Id = existingId;
        }

        // This branch runs for a row found above or for a positive Id the caller supplied, even if
        // no row has that Id.
        if (profile.Id > 0)
        {
            using var updateCmd = _globalConnection.CreateCommand();
            // COALESCE keeps the stored picture, tokens and expiry whenever the matching parameter
            // is NULL. A save without tokens therefore does not erase tokens already stored. Text
            // columns, by contrast, are always overwritten, with empty strings in place of nulls.
            updateCmd.CommandText = @"
                    UPDATE Profiles SET
                        Provider = @prov,
                        ProviderAccountId = @accId,
                        Email = @email,
                        DisplayName = @disp,
                        FirstName = @first,
                        LastName = @last,
                        ProfilePictureUrl = @picUrl,
                        ProfilePictureBytes = COALESCE(@picBytes, ProfilePictureBytes),
                        EncryptedToken = COALESCE(@token, EncryptedToken),
                        EncryptedRefreshToken = COALESCE(@refreshToken, EncryptedRefreshToken),
                        TokenExpiry = COALESCE(@tokenExpiry, TokenExpiry),
                        LastActive = @lastActive
                    WHERE Id = @id;";
            updateCmd.Parameters.AddWithValue("@id", profile.Id);
            updateCmd.Parameters.AddWithValue("@prov", profile.Provider ?? "");
            updateCmd.Parameters.AddWithValue("@accId", profile.ProviderAccountId ?? "");
            updateCmd.Parameters.AddWithValue("@email", profile.Email ?? "");
            updateCmd.Parameters.AddWithValue("@disp", profile.DisplayName ?? "");
            updateCmd.Parameters.AddWithValue("@first", profile.FirstName ?? "");
            updateCmd.Parameters.AddWithValue("@last", profile.LastName ?? "");
            updateCmd.Parameters.AddWithValue("@picUrl", profile.ProfilePictureUrl ?? "");
            updateCmd.Parameters.AddWithValue("@picBytes", (object?)profile.ProfilePictureBytes ?? DBNull.Value);
            updateCmd.Parameters.AddWithValue("@token", (object?)profile.EncryptedToken ?? DBNull.Value);
            updateCmd.Parameters.AddWithValue("@refreshToken", (object?)profile.EncryptedRefreshToken ?? DBNull.Value);
            updateCmd.Parameters.AddWithValue("@tokenExpiry", profile.TokenExpiry.HasValue ? (object)profile.TokenExpiry.Value : DBNull.Value);
            // LastActive is stored as round-trip "O" text, so the timezone offset and full
            // precision are preserved.
            updateCmd.Parameters.AddWithValue("@lastActive", profile.LastActive.ToString("O"));

            var rows = await updateCmd.ExecuteNonQueryAsync();
            // If zero rows were updated, for example because the caller's positive Id has no row,
            // control falls through to the insert. The insert gives the profile a new Id.
            if (rows > 0) 
            { 
                _isDirty = true;
                await FlushToDiskAsync();
                return;
            }
        }

        // The insert does not name the Id column, so SQLite assigns the next rowid.
        // last_insert_rowid in the same command returns that value, and it overwrites profile.Id.
        using var insertCmd = _globalConnection.CreateCommand();
        insertCmd.CommandText = @"
                INSERT INTO Profiles (Provider, ProviderAccountId, Email, DisplayName, FirstName, LastName, ProfilePictureUrl, ProfilePictureBytes, EncryptedToken, LastActive, EncryptedRefreshToken, TokenExpiry)
                VALUES (@prov, @accId, @email, @disp, @first, @last, @picUrl, @picBytes, @token, @lastActive, @refreshToken, @tokenExpiry);
                SELECT last_insert_rowid();";
        insertCmd.Parameters.AddWithValue("@prov", profile.Provider ?? "");
        insertCmd.Parameters.AddWithValue("@accId", profile.ProviderAccountId ?? "");
        insertCmd.Parameters.AddWithValue("@email", profile.Email ?? "");
        insertCmd.Parameters.AddWithValue("@disp", profile.DisplayName ?? "");
        insertCmd.Parameters.AddWithValue("@first", profile.FirstName ?? "");
        insertCmd.Parameters.AddWithValue("@last", profile.LastName ?? "");
        insertCmd.Parameters.AddWithValue("@picUrl", profile.ProfilePictureUrl ?? "");
        insertCmd.Parameters.AddWithValue("@picBytes", (object?)profile.ProfilePictureBytes ?? DBNull.Value);
        insertCmd.Parameters.AddWithValue("@token", (object?)profile.EncryptedToken ?? DBNull.Value);
        insertCmd.Parameters.AddWithValue("@refreshToken", (object?)profile.EncryptedRefreshToken ?? DBNull.Value);
        insertCmd.Parameters.AddWithValue("@tokenExpiry", profile.TokenExpiry.HasValue ? (object)profile.TokenExpiry.Value : DBNull.Value);
        insertCmd.Parameters.AddWithValue("@lastActive", profile.LastActive.ToString("O"));

        var id = Convert.ToInt32(await insertCmd.ExecuteScalarAsync());
        profile.Id = id;
        _isDirty = true;
        await FlushToDiskAsync();
    }

    /// <summary>
    /// Removes a profile from the global registry.
    /// </summary>
    public async Task RemoveProfileAsync(int profileId)
    {
        // Ids of 1 or below are refused, so the default local account with Id 1 cannot be removed.
        // This method marks the cache dirty but does not call FlushToDiskAsync itself.
        if (_globalConnection == null || profileId <= 1) return;
        using var cmd = _globalConnection.CreateCommand();
        cmd.CommandText = "DELETE FROM Profiles WHERE Id = @id";
        cmd.Parameters.AddWithValue("@id", profileId);
        await cmd.ExecuteNonQueryAsync();
        _isDirty = true;
    }

    /// <summary>
    /// Clears all non-default profiles from the global registry, retaining only the default local account (Id = 1).
    /// </summary>
    public async Task ClearAllProfilesAsync()
    {
        if (_globalConnection == null) return;
        using var cmd = _globalConnection.CreateCommand();
        // Only rows with Id greater than 1 are deleted, which keeps the default local account.
        cmd.CommandText = "DELETE FROM Profiles WHERE Id > 1";
        await cmd.ExecuteNonQueryAsync();
        _isDirty = true;
        await FlushToDiskAsync();
    }

    /// <summary>
    /// Looks up the active profile's email. It returns "local@local" when there is no registry
    /// connection, no row, or a NULL email.
    /// </summary>
    public virtual async Task<string> GetActiveProfileEmailAsync()
    {
        string userEmail = "local@local";
        if (_globalConnection != null)
        {
            using var emailCmd = _globalConnection.CreateCommand();
            emailCmd.CommandText = "SELECT Email FROM Profiles WHERE Id = @pid";
            emailCmd.Parameters.AddWithValue("@pid", ActiveProfileId);
            var res = await emailCmd.ExecuteScalarAsync();
            if (res != null && res != DBNull.Value)
            {
                userEmail = res.ToString() ?? "local@local";
            }
        }
        return userEmail;
    }

    /// <summary>
    /// Completely wipes all local caches (RAM and disk SQLite databases/thumbnails), notes, preferences, and history
    /// belonging to the currently active profile (identified by their email address).
    /// </summary>
    public virtual async Task WipeProfileCachesAsync()
    {
        // Close all isolated DB connections gracefully
        await ResetSessionAsync();
        
        // Release underlying SQLite handles forcefully and collect garbage
        SqliteConnection.ClearAllPools();
        // Collecting and waiting for finalizers lets any SQLite objects not yet disposed release
        // their file handles before the cache files are deleted below.
        GC.Collect();
        GC.WaitForPendingFinalizers();

        // This runs after ResetSessionAsync, which works because that method leaves
        // _globalConnection open.
        string userEmail = await GetActiveProfileEmailAsync();
        string folderName = string.IsNullOrWhiteSpace(userEmail) ? "local@local" : string.Join("_", userEmail.Split(Path.GetInvalidFileNameChars()));
        string targetCacheDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PhotoOrganizerAI", folderName, "Cache");

        if (Directory.Exists(targetCacheDir))
        {
            try
            {
                // Only files directly inside the Cache folder are deleted; subfolders and their
                // contents stay. A file that fails to delete is logged and skipped, so one locked
                // file does not stop the wipe.
                foreach (var file in Directory.GetFiles(targetCacheDir, "*.*", SearchOption.TopDirectoryOnly))
                {
                    try { File.Delete(file); } catch (Exception ex) { _logger.LogDebug(ex, "Could not delete cache file during wipe: {File}", file); }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to enumerate cache directory for wiping: {Dir}", targetCacheDir);
            }
        }
        
        // Reset global registry paths (so the startup screen always shows) — but do NOT delete the Global.db file itself
        if (_globalConnection != null)
        {
            try
            {
                using var clearPrefCmd = _globalConnection.CreateCommand();
                // Blanking DatabaseName for this profile only clears which database the preference
                // points to; the Global.db registry itself remains.
                clearPrefCmd.CommandText = "UPDATE AppPreferences SET DatabaseName = '' WHERE ProfileId = @pid;";
                clearPrefCmd.Parameters.AddWithValue("@pid", ActiveProfileId);
                await clearPrefCmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to reset DatabaseName in AppPreferences during wipe.");
            }
        }
        
        _logger.LogInformation("All old db caches wiped for profile {Email} (ProfileId: {ProfileId})", userEmail, ActiveProfileId);
    }

    /// <summary>
    /// Explicitly discards identity and embedding assignments for a given photo.
    /// Prevents re-adding duplicate embeddings and cross-contamination on rescans
    /// or when toggling detection while adding cataloged folders.
    /// </summary>
    public void ClearFacesForPhoto(string photoPath)
    {
        // The synchronous Wait blocks the calling thread until every other holder of _dbWriteLock
        // is done.
        if (_memConnection == null) return;
        _dbWriteLock.Wait();
        try
        {
            using var cmd = _memConnection.CreateCommand();
            // Every face row for the path is removed, assigned or not. Re-detection then starts
            // clean instead of adding a second embedding for the same face.
            cmd.CommandText = "DELETE FROM Faces WHERE PhotoPath = @path";
            cmd.Parameters.AddWithValue("@path", photoPath);
            cmd.ExecuteNonQuery();
        }
        finally
        {
            _dbWriteLock.Release();
        }
    }

    /// <summary>
    /// The _disposed flag makes a second call do nothing. The writer channel is completed and its
    /// token cancelled before the connections close, so the background writer is told to stop
    /// first. The locks and the token source are disposed last.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            _writeChannel?.Writer.TryComplete();
            _writerCts?.Cancel();
            _memConnection?.Dispose();
            _thumbConnection?.Dispose();
            _globalConnection?.Dispose();
            _dbWriteLock.Dispose();
            _thumbLock.Dispose();
            _writerCts?.Dispose();
            _disposed = true;
        }
    }

    /// <summary>
    /// Saves a detected face crop and its embedding to the local database.
    /// Initially unassigned to any identity.
    /// </summary>
    public async Task<int> SaveDetectedFaceAsync(DetectedFace face)
    {
        if (_memConnection == null) return -1;

        await _dbWriteLock.WaitAsync();
        try
        {
            // The check is repeated after the wait, because ResetSessionAsync may have nulled the
            // connection while this call was waiting on the lock.
            if (_memConnection == null) return -1;
            using var cmd = _memConnection.CreateCommand();
            // Check if photo exists in PhotoCache to satisfy constraints, otherwise we assume
            // the photo has been scanned before, and let's insert directly.
            cmd.CommandText = @"
                    INSERT OR IGNORE INTO PhotoCache (FilePath) VALUES (@path);
                    INSERT INTO Faces (PhotoPath, BoundingBox, Embedding, FaceCrop, QualityScore, IdentityId, EmotionLabel, AgeGroup)
                    VALUES (@path, @bbox, @embed, @crop, @quality, NULL, @emotion, @age);
                    SELECT last_insert_rowid();
                ";

            cmd.Parameters.AddWithValue("@path", face.PhotoPath);
            // The box is stored as comma-joined text. Example: X=10, Y=20, Width=64, Height=80
            // becomes "10,20,64,80".
            cmd.Parameters.AddWithValue("@bbox", $"{face.BoundingBox.X},{face.BoundingBox.Y},{face.BoundingBox.Width},{face.BoundingBox.Height}");
            // A null or zero-length embedding or crop is stored as NULL. The crop and embedding
            // readers filter on IS NOT NULL, so they skip such rows.
            cmd.Parameters.AddWithValue("@embed", face.Embedding != null && face.Embedding.Length > 0 ? face.Embedding : (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@crop", face.FaceCropBytes != null && face.FaceCropBytes.Length > 0 ? face.FaceCropBytes : (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@quality", face.QualityScore);
            // A missing emotion or age group is stored as "Neutral", the same fallback the readers
            // apply to NULL columns.
            cmd.Parameters.AddWithValue("@emotion", face.EmotionLabel ?? "Neutral");
            cmd.Parameters.AddWithValue("@age", face.AgeGroup ?? "Neutral");

            var result = await cmd.ExecuteScalarAsync();
            _isDirty = true;
            return Convert.ToInt32(result);
        }
        finally
        {
            _dbWriteLock.Release();
        }
    }

    /// <summary>
    /// Retrieves total detected faces count across all indexed photos.
    /// </summary>
    public virtual async Task<int> GetTotalFacesCountAsync()
    {
        if (_memConnection == null) return 0;
        
        // Even this read takes the write lock, so it cannot run while the connection is being
        // reset or written.
        await _dbWriteLock.WaitAsync();
        try
        {
            using var cmd = _memConnection.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM Faces";
            var result = await cmd.ExecuteScalarAsync();
            return Convert.ToInt32(result);
        }
        finally
        {
            _dbWriteLock.Release();
        }
    }

    /// <summary>
    /// Retrieves total faces in the cluster that are mapped to identities.
    /// </summary>
    public virtual async Task<int> GetIdentifiedFacesCountAsync()
    {
        if (_memConnection == null) return 0;
        
        await _dbWriteLock.WaitAsync();
        try
        {
            using var cmd = _memConnection.CreateCommand();
            // Faces with a NULL IdentityId, or an IdentityId of 0 or below, count as unidentified.
            cmd.CommandText = "SELECT COUNT(*) FROM Faces WHERE IdentityId IS NOT NULL AND IdentityId > 0";
            var result = await cmd.ExecuteScalarAsync();
            return Convert.ToInt32(result);
        }
        finally
        {
            _dbWriteLock.Release();
        }
    }

    /// <summary>
    /// Creates a new identity cluster and returns its id.
    /// </summary>
    public async Task<int> CreateIdentityAsync(string name, byte[] representativeEmbedding, byte[]? bestFaceCrop = null)
    {
        if (_memConnection == null) return -1;

        await _dbWriteLock.WaitAsync();
        try
        {
            using var cmd = _memConnection.CreateCommand();
            cmd.CommandText = @"
                    INSERT INTO Identities (Name, RepresentativeEmbedding, BestFaceCrop)
                    VALUES (@name, @embed, @crop);
                    SELECT last_insert_rowid();
                ";
            // A null, empty or whitespace-only name is stored as "Unknown Person".
            cmd.Parameters.AddWithValue("@name", string.IsNullOrWhiteSpace(name) ? "Unknown Person" : name);
            cmd.Parameters.AddWithValue("@embed", (object?)representativeEmbedding ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@crop", (object?)bestFaceCrop ?? DBNull.Value);

            var result = await cmd.ExecuteScalarAsync();
            _isDirty = true;
            return Convert.ToInt32(result);
        }
        finally
        {
            _dbWriteLock.Release();
        }
    }

    /// <summary>
    /// Retrieves all identities and populates their detected face clusters.
    /// </summary>
    public virtual async Task<List<FaceIdentity>> GetAllIdentitiesAsync()
    {
        var list = new List<FaceIdentity>();
        if (_memConnection == null) return list;

        // The dictionary lets the second pass below attach each face to its identity by id without
        // scanning the list.
        var identitiesDict = new Dictionary<int, FaceIdentity>();
        
        await _dbWriteLock.WaitAsync();
        try
        {
            using var cmd = _memConnection.CreateCommand();
            cmd.CommandText = "SELECT Id, Name, EmailAddress, BestFaceCrop, RepresentativeEmbedding, IsUserVerified, PhoneNumber FROM Identities";

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var id = reader.GetInt32(0);
                var identity = new FaceIdentity
                {
                    Id = id,
                    Name = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                    EmailAddress = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                    BestFaceCrop = reader.IsDBNull(3) ? Array.Empty<byte>() : (byte[])reader.GetValue(3),
                    RepresentativeEmbedding = reader.IsDBNull(4) ? Array.Empty<byte>() : (byte[])reader.GetValue(4),
                    IsUserVerified = reader.GetInt32(5) == 1,
                    PhoneNumber = reader.IsDBNull(6) ? string.Empty : reader.GetString(6)
                };
                identitiesDict[id] = identity;
                list.Add(identity);
            }
            // The first reader is closed before the same command gets new text, because a command
            // cannot execute again while its reader is still open.
            reader.Close();

            cmd.CommandText = "SELECT IdentityId, PhotoPath, Embedding, EmotionLabel, AgeGroup FROM Faces WHERE IdentityId IS NOT NULL";

            using var reader2 = await cmd.ExecuteReaderAsync();
            while (await reader2.ReadAsync())
            {
                var idObj = reader2.GetInt32(0);
                var path = reader2.GetString(1);
                // Faces whose IdentityId has no row in Identities are skipped.
                if (identitiesDict.TryGetValue(idObj, out var identity))
                {
                    // Crop bytes are left empty here to avoid loading every crop blob.
                    // GetFaceCropsForIdentityAsync supplies crops when they are needed.
                    identity.AssociatedFaces.Add(new DetectedFace
                    {
                        PhotoPath = path,
                        FaceCropBytes = Array.Empty<byte>(),
                        EmotionLabel = reader2.IsDBNull(3) ? "Neutral" : reader2.GetString(3),
                        AgeGroup = reader2.IsDBNull(4) ? "Neutral" : reader2.GetString(4)
                    });

                    if (!reader2.IsDBNull(2))
                    {
                        var embed = (byte[])reader2.GetValue(2);
                        // An embedding is kept as a known embedding only if it lies within cosine
                        // distance 0.40 of the representative embedding. If the representative is
                        // empty, all embeddings are kept. Example: a distance of 0.35 is kept,
                        // while 0.52 is left out. The face itself stays in AssociatedFaces either
                        // way.
                        if (identity.RepresentativeEmbedding == null || identity.RepresentativeEmbedding.Length == 0 ||
                            CalculateCosineDistance(identity.RepresentativeEmbedding, embed) <= 0.40)
                        {
                            identity.KnownEmbeddings.Add(embed);
                        }
                    }

                    // The source photo becomes the first face row read for the identity. The query
                    // has no ORDER BY, so this is whichever row SQLite returns first.
                    if (string.IsNullOrEmpty(identity.SourcePhotoPath))
                    {
                        identity.SourcePhotoPath = path;
                    }
                }
            }
        }
        finally
        {
            _dbWriteLock.Release();
        }

        return list;
    }

    /// <summary>
    /// Gets a list of photo paths associated with a given identity.
    /// </summary>
    public async Task<List<string>> GetPhotosForIdentityAsync(int identityId)
    {
        var list = new List<string>();
        if (_memConnection == null) return list;

        await _dbWriteLock.WaitAsync();
        try
        {
            using var cmd = _memConnection.CreateCommand();
            cmd.CommandText = "SELECT PhotoPath FROM Faces WHERE IdentityId = @id";
            cmd.Parameters.AddWithValue("@id", identityId);

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                list.Add(reader.GetString(0));
            }
        }
        finally
        {
            _dbWriteLock.Release();
        }
        
        // One photo can hold several faces assigned to the same identity, which gives one row per
        // face. Distinct collapses these into one entry per path and keeps the order in which each
        // path first appears.
        return list.Distinct().ToList();
    }

    /// <summary>
    /// This is a blocking counterpart of GetPhotosForIdentityAsync with the same query,
    /// deduplication and empty-list result when there is no connection.
    /// </summary>
    public List<string> GetPhotosForIdentity(int identityId)
    {
        var list = new List<string>();
        if (_memConnection == null) return list;
        
        _dbWriteLock.Wait();
        try
        {
            using var cmd = _memConnection.CreateCommand();
            cmd.CommandText = "SELECT PhotoPath FROM Faces WHERE IdentityId = @id";
            cmd.Parameters.AddWithValue("@id", identityId);
            
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                list.Add(reader.GetString(0));
            }
        }
        finally
        {
            _dbWriteLock.Release();
        }
        
        return list.Distinct().ToList();
    }

    /// <summary>
    /// A positive limit returns only that many crops, best quality first; 0 or any negative value
    /// returns all of them. Example: limit 5 gives the five highest-scored crops. Faces with no
    /// stored crop are left out.
    /// </summary>
    public async Task<List<DetectedFace>> GetFaceCropsForIdentityAsync(int identityId, int limit = -1)
    {
        var list = new List<DetectedFace>();
        if (_memConnection == null) return list;

        await _dbWriteLock.WaitAsync();
        try
        {
            using var cmd = _memConnection.CreateCommand();
            if (limit > 0)
            {
                cmd.CommandText = @"
                        SELECT Id, PhotoPath, FaceCrop, QualityScore, EmotionLabel, AgeGroup
                        FROM Faces
                        WHERE IdentityId = @id AND FaceCrop IS NOT NULL
                        ORDER BY QualityScore DESC
                        LIMIT @limit";
                cmd.Parameters.AddWithValue("@limit", limit);
            }
            else
            {
                cmd.CommandText = @"
                        SELECT Id, PhotoPath, FaceCrop, QualityScore, EmotionLabel, AgeGroup
                        FROM Faces
                        WHERE IdentityId = @id AND FaceCrop IS NOT NULL
                        ORDER BY QualityScore DESC";
            }
            // @id is added after the branch so that both query texts get it.
            cmd.Parameters.AddWithValue("@id", identityId);

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                list.Add(new DetectedFace
                {
                    Id = reader.GetInt32(0),
                    PhotoPath = reader.GetString(1),
                    FaceCropBytes = reader.IsDBNull(2) ? Array.Empty<byte>() : (byte[])reader.GetValue(2),
                    QualityScore = reader.IsDBNull(3) ? 0.0 : reader.GetDouble(3),
                    EmotionLabel = reader.IsDBNull(4) ? "Neutral" : reader.GetString(4),
                    AgeGroup = reader.IsDBNull(5) ? "Neutral" : reader.GetString(5)
                });
            }
        }
        finally
        {
            _dbWriteLock.Release();
        }

        return list;
    }

    /// <summary>
    /// The stored embedding of each of an identity's faces, by face id. GetFaceCropsForIdentityAsync
    /// reads no embeddings, and the outlier check in the identity view needs them.
    /// </summary>
    public async Task<Dictionary<int, byte[]>> GetFaceEmbeddingsForIdentityAsync(int identityId)
    {
        var embeddings = new Dictionary<int, byte[]>();
        if (_memConnection == null) return embeddings;

        await _dbWriteLock.WaitAsync();
        try
        {
            using var cmd = _memConnection.CreateCommand();
            cmd.CommandText = "SELECT Id, Embedding FROM Faces WHERE IdentityId = @id AND Embedding IS NOT NULL";
            cmd.Parameters.AddWithValue("@id", identityId);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Results are keyed by face id, so they line up with the Id values that
                // GetFaceCropsForIdentityAsync returns. Faces without an embedding are left out.
                embeddings[reader.GetInt32(0)] = (byte[])reader.GetValue(1);
            }
        }
        finally
        {
            _dbWriteLock.Release();
        }
        return embeddings;
    }

    /// <summary>
    /// Returns every face assigned to the identity, including faces without a crop or embedding.
    /// Only Id and PhotoPath are filled in.
    /// </summary>
    public async Task<List<DetectedFace>> GetAllFacesForIdentityAsync(int identityId)
    {
        var list = new List<DetectedFace>();
        if (_memConnection == null) return list;

        await _dbWriteLock.WaitAsync();
        try
        {
            using var cmd = _memConnection.CreateCommand();
            cmd.CommandText = "SELECT Id, PhotoPath FROM Faces WHERE IdentityId = @id";
            cmd.Parameters.AddWithValue("@id", identityId);

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                list.Add(new DetectedFace
                {
                    Id = reader.GetInt32(0),
                    PhotoPath = reader.GetString(1)
                });
            }
        }
        finally
        {
            _dbWriteLock.Release();
        }
        return list;
    }
}
