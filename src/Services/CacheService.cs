/*
 * Keeps contact records in two SQLite stores: a session connection (`_memConnection`) and a global
 * `Profiles.db` connection (`_globalConnection`). Reads try the session store first and fall back
 * to the global one only when they get nothing back. Writes go to the session store under
 * `_dbWriteLock` and set `_isDirty`, then to the global store without the lock. Global failures
 * are logged rather than thrown. Both batch saving and inserting use `UpsertContactInternalAsync`,
 * which finds an existing row in the same profile by provider contact id, email or display name
 * before it updates or inserts. `InitializeGlobalAsync` opens the global store, and if that fails
 * as corrupt it moves the file aside and opens a fresh one.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Models;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;

namespace PhotoOrganizerAI.Services;

/// <summary>
/// SQLite-backed in-memory cache for PhotoScore data, keyed on file path + last-modified UTC.
/// </summary>
public partial class CacheService : IDisposable
{
    private readonly ILogger<CacheService> _logger;
    /// <summary>
    /// Session connection that contact reads and writes try first; every shown access to it is
    /// serialized by `_dbWriteLock`.
    /// </summary>
    private SqliteConnection? _memConnection;
    /// <summary>
    /// Global `Profiles.db` connection; the shown code reads and writes it without taking
    /// `_dbWriteLock`.
    /// </summary>
    private SqliteConnection? _globalConnection;
    private SqliteConnection? _thumbConnection;
    private bool _disposed;
    /// <summary>
    /// Set to true after each successful contact write to the session connection.
    /// </summary>
    private bool _isDirty = false;
    private readonly SemaphoreSlim _thumbLock = new(1, 1);
    private string _thumbDiskPath = string.Empty;
    private string _diskPath = string.Empty;
    private string _loadedFolderPath = string.Empty;
    /// <summary>
    /// Single-slot semaphore (initial 1, max 1) held for the whole of each session-connection
    /// command here, reads included, so only one such command runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _dbWriteLock = new(1, 1);
    /// <summary>
    /// These dictionaries compare keys with OrdinalIgnoreCase, so two keys that differ only in
    /// letter case share one entry.
    /// </summary>
    private ConcurrentDictionary<string, Models.PhotoScore> _cachedScores = new(StringComparer.OrdinalIgnoreCase);
    private ConcurrentDictionary<string, bool> _userKeepFlags = new(StringComparer.OrdinalIgnoreCase);
    private ConcurrentDictionary<string, DateTime> _cachedLastModified = new(StringComparer.OrdinalIgnoreCase);
    private string _globalDbPath = string.Empty;
    
    /// <summary>
    /// Used whenever a contact method is given a `profileId` of 0 or below.
    /// </summary>
    public int ActiveProfileId { get; set; } = 1;
    public bool StrictIsolation { get; set; } = true;

    // Channel-based background writer for incremental cache persistence.
    private System.Threading.Channels.Channel<Models.PhotoScore>? _writeChannel;
    private Task? _writerTask;
    private CancellationTokenSource? _writerCts;

    public CacheService(ILogger<CacheService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Raised after a reset of the global store with a message for the user; its returned task is
    /// discarded, so the reset goes on without waiting for handlers.
    /// </summary>
    public event Func<string, Task>? OnDatabaseCorruptionDetected;

    public string? CustomGlobalDbDirectory { get; set; }

    /// <summary>
    /// Picks the folder, then opens the store, resetting it once on a corruption-type failure. With
    /// `CustomGlobalDbDirectory` null the file is
    /// LocalApplicationData/PhotoOrganizerAI/Global/Profiles.db.
    /// </summary>
    public virtual async Task InitializeGlobalAsync()
    {
        string globalFolder = CustomGlobalDbDirectory ?? System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PhotoOrganizerAI", "Global");
            
        // CreateDirectory does nothing if the folder already exists, so calling this again is
        // harmless.
        Directory.CreateDirectory(globalFolder);
        string globalDbPath = System.IO.Path.Combine(globalFolder, "Profiles.db");
        _globalDbPath = globalDbPath;

        try
        {
            await OpenAndSetupGlobalDbAsync(globalDbPath);
        }
        catch (Exception ex) when (ex is SqliteException || ex.Message.Contains("corrupt", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("malformed", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogError(ex, "Profiles.db is corrupted or failed to load. Creating backup and resetting...");
            try
            {
                // Disposing the connection, clearing the SQLite pools and running finalizers
                // releases the open handles on the file, so the move below can succeed.
                _globalConnection?.Dispose();
                _globalConnection = null;
                SqliteConnection.ClearAllPools();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                // The backup name adds a UTC timestamp in yyyyMMdd_HHmmss form; a second reset
                // within the same second overwrites the earlier backup because of `overwrite:
                // true`.
                string backupPath = $"{globalDbPath}.corrupt_backup_{DateTime.UtcNow:yyyyMMdd_HHmmss}";
                if (File.Exists(globalDbPath))
                {
                    File.Move(globalDbPath, backupPath, overwrite: true);
                }
                // The write-ahead log and shared-memory files of the old database are deleted so
                // the freshly created database does not start beside journal files of the file it
                // replaced.
                if (File.Exists(globalDbPath + "-wal"))
                {
                    File.Delete(globalDbPath + "-wal");
                }
                if (File.Exists(globalDbPath + "-shm"))
                {
                    File.Delete(globalDbPath + "-shm");
                }
            }
            catch (Exception renameEx)
            {
                _logger.LogWarning(renameEx, "Failed to rename corrupted Profiles.db during reset.");
            }

            if (OnDatabaseCorruptionDetected != null)
            {
                _ = OnDatabaseCorruptionDetected.Invoke("Profiles database corruption was detected and reset. A backup was created.");
            }
            
            // This second open is outside any catch, so if it fails too the exception leaves
            // `InitializeGlobalAsync`.
            await OpenAndSetupGlobalDbAsync(globalDbPath);
        }
    }

    // ── Standalone Relational Contacts Store ─────────

    public async Task<List<ContactInfo>> GetContactsAsync(int profileId = -1)
    {
        // Example: a call with no argument passes -1, so pid becomes `ActiveProfileId` (1 by
        // default); a call with 7 uses 7.
        int pid = profileId > 0 ? profileId : ActiveProfileId;
        var result = new List<ContactInfo>();

        // 1. Query local in-memory DB first
        if (_memConnection != null)
        {
            await _dbWriteLock.WaitAsync();
            try
            {
                using var cmd = _memConnection.CreateCommand();
                cmd.CommandText = @"
                        SELECT Id, ProfileId, Provider, ProviderContactId, DisplayName, FirstName, LastName, 
                               Email, PhoneNumber, JobTitle, Company, ProfilePictureUrl, ProfilePictureBytes, 
                               FaceEmbedding, LastSyncedUtc, MatchedIdentityId
                        FROM Contacts
                        WHERE ProfileId = @pid OR @pid <= 0
                        ORDER BY DisplayName ASC";
                cmd.Parameters.AddWithValue("@pid", pid);

                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    result.Add(ReadContactFromReader(reader));
                }
            }
            catch (Exception ex)
            {
                // Rows read before an error stay in `result`, so a partial list can be returned;
                // if any rows were read, the global fallback below is skipped.
                _logger.LogWarning(ex, "Failed to read contacts from memory DB.");
            }
            finally
            {
                _dbWriteLock.Release();
            }
        }

        // 2. If memory DB returned nothing, fall back to global
        if (result.Count == 0 && _globalConnection != null)
        {
            try
            {
                using var cmd = _globalConnection.CreateCommand();
                cmd.CommandText = @"
                        SELECT Id, ProfileId, Provider, ProviderContactId, DisplayName, FirstName, LastName, 
                               Email, PhoneNumber, JobTitle, Company, ProfilePictureUrl, ProfilePictureBytes, 
                               FaceEmbedding, LastSyncedUtc, MatchedIdentityId
                        FROM Contacts
                        WHERE ProfileId = @pid OR @pid <= 0
                        ORDER BY DisplayName ASC";
                cmd.Parameters.AddWithValue("@pid", pid);

                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    result.Add(ReadContactFromReader(reader));
                }
            }
            catch (Exception ex)
            {
                // Global read failures are logged at Debug level and an empty list is returned.
                _logger.LogDebug(ex, "Failed to read contacts from global DB.");
            }
        }

        return result;
    }

    public async Task SaveContactsAsync(IEnumerable<ContactInfo> contacts, int profileId = -1)
    {
        if (contacts == null) return;
        int pid = profileId > 0 ? profileId : ActiveProfileId;

        // Copying into a list means the input is enumerated only once even though both stores loop
        // over it.
        var contactList = new List<ContactInfo>(contacts);
        if (contactList.Count == 0) return;

        if (_memConnection != null)
        {
            await _dbWriteLock.WaitAsync();
            try
            {
                // All contacts go into the session store in one transaction; if any upsert throws,
                // the transaction is disposed uncommitted and none of them are stored there. Ids
                // already assigned to new objects before the failure remain on them.
                using var tx = _memConnection.BeginTransaction();
                foreach (var c in contactList)
                {
                    // The caller's `ContactInfo` objects are changed in place: `ProfileId` is
                    // overwritten, and `Id` may be set by the upsert.
                    c.ProfileId = pid;
                    await UpsertContactInternalAsync(_memConnection, tx, c);
                }
                await tx.CommitAsync();
                _isDirty = true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to batch save contacts into memory DB.");
            }
            finally
            {
                _dbWriteLock.Release();
            }
        }

        // The global write runs even if the session write failed, and it has its own transaction.
        if (_globalConnection != null)
        {
            try
            {
                using var tx = _globalConnection.BeginTransaction();
                foreach (var c in contactList)
                {
                    c.ProfileId = pid;
                    // The memory DB id stays on the object, since later updates by id target it first.
                    int memId = c.Id;
                    await UpsertContactInternalAsync(_globalConnection, tx, c);
                    // Example: a new contact inserted as id 12 in the session store and id 40 in
                    // the global store keeps `Id` 12. With no session connection, it keeps 40.
                    if (_memConnection != null) c.Id = memId;
                }
                await tx.CommitAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to batch save contacts into global Profiles.db.");
            }
        }

        // Always flush the memory DB to disk right away
        await FlushToDiskAsync();
    }

    public async Task UpdateContactFaceEmbeddingAsync(int contactId, byte[]? embedding, int? matchedIdentityId = null)
    {
        // Ids of 0 or below are ignored, so a contact never stored (Id 0) is not updated.
        if (contactId <= 0) return;

        // A null or zero-length array is treated as clearing the embedding and is stored as NULL.
        bool hasValidEmbedding = embedding != null && embedding.Length > 0;

        // 1. Update local session DB (Memory)
        if (_memConnection != null)
        {
            await _dbWriteLock.WaitAsync();
            try
            {
                using var cmd = _memConnection.CreateCommand();
                cmd.CommandText = @"
                        UPDATE Contacts 
                        SET FaceEmbedding = @embed, 
                            MatchedIdentityId = CASE 
                                WHEN @embed IS NULL THEN NULL 
                                WHEN @hasMatchedId = 1 THEN @matchedId 
                                ELSE MatchedIdentityId 
                            END,
                            FaceModelVersion = 2
                        WHERE Id = @id";
                cmd.Parameters.AddWithValue("@id", contactId);
                cmd.Parameters.AddWithValue("@embed", hasValidEmbedding ? embedding! : DBNull.Value);
                // Traces: a valid embedding with matchedIdentityId 5 gives flag 1 and value 5, so
                // 5 is stored. A valid embedding with no id gives flag 0, so the old
                // MatchedIdentityId stays. An empty embedding gives flag 1 and NULL, and the first
                // CASE branch clears the id anyway.
                cmd.Parameters.AddWithValue("@hasMatchedId", (hasValidEmbedding && matchedIdentityId.HasValue) || !hasValidEmbedding ? 1 : 0);
                cmd.Parameters.AddWithValue("@matchedId", (hasValidEmbedding && matchedIdentityId.HasValue) ? matchedIdentityId.Value : DBNull.Value);
                // This update has no catch: an exception propagates once the lock is released, and
                // the global update below is then skipped.
                await cmd.ExecuteNonQueryAsync();
                _isDirty = true;
            }
            finally
            {
                _dbWriteLock.Release();
            }
        }

        // 2. Update global master DB
        if (_globalConnection != null)
        {
            // The same numeric id is used against the global store; a failure there is only logged
            // at Debug level.
            try
            {
                using var cmd = _globalConnection.CreateCommand();
                cmd.CommandText = @"
                        UPDATE Contacts 
                        SET FaceEmbedding = @embed, 
                            MatchedIdentityId = CASE 
                                WHEN @embed IS NULL THEN NULL 
                                WHEN @hasMatchedId = 1 THEN @matchedId 
                                ELSE MatchedIdentityId 
                            END,
                            FaceModelVersion = 2
                        WHERE Id = @id";
                cmd.Parameters.AddWithValue("@id", contactId);
                cmd.Parameters.AddWithValue("@embed", hasValidEmbedding ? embedding! : DBNull.Value);
                cmd.Parameters.AddWithValue("@hasMatchedId", (hasValidEmbedding && matchedIdentityId.HasValue) || !hasValidEmbedding ? 1 : 0);
                cmd.Parameters.AddWithValue("@matchedId", (hasValidEmbedding && matchedIdentityId.HasValue) ? matchedIdentityId.Value : DBNull.Value);
                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to update contact embedding in global DB.");
            }
        }
    }

    public async Task UpdateContactMatchedIdentityAsync(string emailOrName, int identityId)
    {
        // Blank input or a non-positive identity id does nothing.
        if (string.IsNullOrWhiteSpace(emailOrName) || identityId <= 0) return;

        if (_memConnection != null)
        {
            await _dbWriteLock.WaitAsync();
            try
            {
                using var cmd = _memConnection.CreateCommand();
                cmd.CommandText = @"
                        UPDATE Contacts 
                        SET MatchedIdentityId = @identityId 
                        WHERE (Email = @val AND Email != '') OR (DisplayName = @val AND DisplayName != '')";
                cmd.Parameters.AddWithValue("@identityId", identityId);
                cmd.Parameters.AddWithValue("@val", emailOrName.Trim());
                await cmd.ExecuteNonQueryAsync();
                _isDirty = true;
            }
            finally
            {
                _dbWriteLock.Release();
            }
        }
    }

    /// <summary>
    /// Callers must pass a transaction on the same connection, and `c.ProfileId` must already be
    /// set, because matching is limited to that profile.
    /// </summary>
    private static async Task UpsertContactInternalAsync(SqliteConnection conn, SqliteTransaction tx, ContactInfo c)
    {
        // 1. Try finding existing ID
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"
                SELECT Id FROM Contacts 
                WHERE (ProfileId = @pid AND ProviderContactId = @cid AND @cid != '')
                   OR (ProfileId = @pid AND Email = @email AND @email != '')
                   OR (ProfileId = @pid AND DisplayName = @name AND @name != '')
                LIMIT 1;";
        cmd.Parameters.AddWithValue("@pid", c.ProfileId);
        cmd.Parameters.AddWithValue("@cid", c.ProviderContactId ?? "");
        cmd.Parameters.AddWithValue("@email", c.Email ?? "");
        cmd.Parameters.AddWithValue("@name", c.Name ?? "");

        object? existingIdObj = await cmd.ExecuteScalarAsync();
        // No match gives a null scalar, which maps to 0 and leads to an insert.
        int existingId = (existingIdObj != null && existingIdObj != DBNull.Value) ? Convert.ToInt32(existingIdObj) : 0;

        if (existingId > 0)
        {
            // Update; keep the existing picture if the incoming one is empty
            using var updateCmd = conn.CreateCommand();
            updateCmd.Transaction = tx;
            // An empty incoming picture URL or empty bytes keeps the stored one, but FaceEmbedding
            // is always replaced, with NULL when none is given. MatchedIdentityId takes an
            // explicit value first, else is cleared when the embedding is NULL, else is kept.
            updateCmd.CommandText = @"
                    UPDATE Contacts SET
                        Provider = @prov,
                        ProviderContactId = @cid,
                        DisplayName = @name,
                        FirstName = @first,
                        LastName = @last,
                        Email = @email,
                        PhoneNumber = @phone,
                        JobTitle = @job,
                        Company = @company,
                        ProfilePictureUrl = COALESCE(NULLIF(@picUrl, ''), ProfilePictureUrl),
                        ProfilePictureBytes = COALESCE(@picBytes, ProfilePictureBytes),
                        FaceEmbedding = @embed,
                        LastSyncedUtc = @synced,
                        MatchedIdentityId = CASE 
                            WHEN @hasExplicitMatchedId = 1 THEN @matchedId 
                            WHEN @embed IS NULL THEN NULL 
                            ELSE MatchedIdentityId 
                        END,
                        FaceModelVersion = 2
                    WHERE Id = @id;";
            updateCmd.Parameters.AddWithValue("@id", existingId);
            updateCmd.Parameters.AddWithValue("@prov", c.Provider ?? "");
            updateCmd.Parameters.AddWithValue("@cid", c.ProviderContactId ?? "");
            updateCmd.Parameters.AddWithValue("@name", c.Name ?? "");
            updateCmd.Parameters.AddWithValue("@first", c.FirstName ?? "");
            updateCmd.Parameters.AddWithValue("@last", c.LastName ?? "");
            updateCmd.Parameters.AddWithValue("@email", c.Email ?? "");
            updateCmd.Parameters.AddWithValue("@phone", c.Phone ?? "");
            updateCmd.Parameters.AddWithValue("@job", c.JobTitle ?? "");
            updateCmd.Parameters.AddWithValue("@company", c.Company ?? "");
            updateCmd.Parameters.AddWithValue("@picUrl", c.PhotoUrl ?? "");
            updateCmd.Parameters.AddWithValue("@picBytes", (c.PhotoBytes != null && c.PhotoBytes.Length > 0) ? c.PhotoBytes : DBNull.Value);
            updateCmd.Parameters.AddWithValue("@embed", (c.FaceEmbedding != null && c.FaceEmbedding.Length > 0) ? c.FaceEmbedding : DBNull.Value);
            // The round-trip "O" format stores an ISO 8601 string, which `ReadContactFromReader`
            // parses back with `DateTime.TryParse`.
            updateCmd.Parameters.AddWithValue("@synced", c.LastSyncedUtc.ToString("O"));
            updateCmd.Parameters.AddWithValue("@hasExplicitMatchedId", c.MatchedIdentityId.HasValue ? 1 : 0);
            updateCmd.Parameters.AddWithValue("@matchedId", c.MatchedIdentityId.HasValue ? c.MatchedIdentityId.Value : DBNull.Value);

            await updateCmd.ExecuteNonQueryAsync();
        }
        else
        {
            // Insert new and return its ID in a single atomic operation
            using var updateCmd = conn.CreateCommand();
            updateCmd.Transaction = tx;
            updateCmd.CommandText = @"
                    INSERT INTO Contacts (ProfileId, Provider, ProviderContactId, DisplayName, FirstName, LastName, 
                                          Email, PhoneNumber, JobTitle, Company, ProfilePictureUrl, ProfilePictureBytes, 
                                          FaceEmbedding, LastSyncedUtc, MatchedIdentityId, FaceModelVersion)
                    VALUES (@pid, @prov, @cid, @name, @first, @last, @email, @phone, @job, @company, @picUrl, @picBytes, @embed, @synced, @matchedId, 2);
                    SELECT last_insert_rowid();";
            updateCmd.Parameters.AddWithValue("@pid", c.ProfileId);
            updateCmd.Parameters.AddWithValue("@prov", c.Provider ?? "");
            updateCmd.Parameters.AddWithValue("@cid", c.ProviderContactId ?? "");
            updateCmd.Parameters.AddWithValue("@name", c.Name ?? "");
            updateCmd.Parameters.AddWithValue("@first", c.FirstName ?? "");
            updateCmd.Parameters.AddWithValue("@last", c.LastName ?? "");
            updateCmd.Parameters.AddWithValue("@email", c.Email ?? "");
            updateCmd.Parameters.AddWithValue("@phone", c.Phone ?? "");
            updateCmd.Parameters.AddWithValue("@job", c.JobTitle ?? "");
            updateCmd.Parameters.AddWithValue("@company", c.Company ?? "");
            updateCmd.Parameters.AddWithValue("@picUrl", c.PhotoUrl ?? "");
            updateCmd.Parameters.AddWithValue("@picBytes", (c.PhotoBytes != null && c.PhotoBytes.Length > 0) ? c.PhotoBytes : DBNull.Value);
            updateCmd.Parameters.AddWithValue("@embed", (c.FaceEmbedding != null && c.FaceEmbedding.Length > 0) ? c.FaceEmbedding : DBNull.Value);
            updateCmd.Parameters.AddWithValue("@synced", c.LastSyncedUtc.ToString("O"));
            updateCmd.Parameters.AddWithValue("@matchedId", c.MatchedIdentityId.HasValue ? c.MatchedIdentityId.Value : DBNull.Value);

            var insertedId = Convert.ToInt32(await updateCmd.ExecuteScalarAsync());
            // The new id is written back onto the object; `SaveContactsAsync` relies on this and
            // then restores the session id after the global insert.
            c.Id = insertedId;
        }
    }

    /// <summary>
    /// Column ordinals must match the SELECT list in `GetContactsAsync`: 0 Id through 15
    /// MatchedIdentityId. Text columns that are NULL become empty strings, and blob columns that
    /// are NULL become null arrays.
    /// </summary>
    private static ContactInfo ReadContactFromReader(SqliteDataReader reader)
    {
        var c = new ContactInfo
        {
            Id = reader.GetInt32(0),
            ProfileId = reader.GetInt32(1),
            Provider = reader.IsDBNull(2) ? "" : reader.GetString(2),
            ProviderContactId = reader.IsDBNull(3) ? "" : reader.GetString(3),
            Name = reader.IsDBNull(4) ? "" : reader.GetString(4),
            FirstName = reader.IsDBNull(5) ? "" : reader.GetString(5),
            LastName = reader.IsDBNull(6) ? "" : reader.GetString(6),
            Email = reader.IsDBNull(7) ? "" : reader.GetString(7),
            Phone = reader.IsDBNull(8) ? "" : reader.GetString(8),
            JobTitle = reader.IsDBNull(9) ? "" : reader.GetString(9),
            Company = reader.IsDBNull(10) ? "" : reader.GetString(10),
            PhotoUrl = reader.IsDBNull(11) ? "" : reader.GetString(11),
            PhotoBytes = reader.IsDBNull(12) ? null : (byte[])reader.GetValue(12),
            FaceEmbedding = reader.IsDBNull(13) ? null : (byte[])reader.GetValue(13),
            LastSyncedUtc = reader.IsDBNull(14) ? DateTime.UtcNow : (DateTime.TryParse(reader.GetString(14), out var dt) ? dt : DateTime.UtcNow),
            MatchedIdentityId = reader.IsDBNull(15) ? null : reader.GetInt32(15)
        };
        return c;
    }
    // ── Database Path Helpers ──────────────────────────────────────────────────

    public string CurrentDatabasePath => _diskPath;
}
