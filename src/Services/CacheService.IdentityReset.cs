/*
 * Maintains face identities and a queue of geocode mismatches in a SQLite database reached through
 * the shared _memConnection, with every method here taking _dbWriteLock around its database work
 * and most writes setting _isDirty afterwards. The identity methods delete, reset, edit, merge, or
 * strip contact details from Identities rows, and they keep the Faces, IgnoredFaceSuggestions and
 * Contacts rows that refer to those identities in step. ResetRecentLocationNamesAsync clears
 * location names both in the PhotoCache table and in the in-memory _cachedScores entries. The
 * geocode methods work as a queue keyed by file path: RecordGeocodeMismatchAsync upserts,
 * GetPendingGeocodeMismatchesAsync reads, and RemoveGeocodeMismatchAsync and
 * ClearAllResolvedMismatchesAsync delete. The location and geocode methods catch and log
 * exceptions, while the identity methods let them propagate once the finally block has released
 * the lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Models;

namespace PhotoOrganizerAI.Services;

/// <summary>
/// Face identity and geocode mismatch database operations.
/// </summary>
public partial class CacheService
{
    /// <summary>
    /// Deletes a face identity (clears faces associations and deletes the identity record)
    /// </summary>
    public async Task DeleteIdentityAsync(int identityId)
    {
        // With no connection the call returns before touching the lock, so it does nothing and
        // reports nothing.
        if (_memConnection == null) return;
        // The finally block below must always release the semaphore, or every later database
        // method in this class would wait forever.
        await _dbWriteLock.WaitAsync();
        try
        {
            using var cmd = _memConnection.CreateCommand();
            // The three statements run as one batch: faces are unlinked first so no Faces row is
            // left pointing at the deleted Id, and the rejected suggestions for the identity are
            // removed along with it.
            cmd.CommandText = @"
                    UPDATE Faces SET IdentityId = NULL WHERE IdentityId = @id;
                    DELETE FROM Identities WHERE Id = @id;
                    DELETE FROM IgnoredFaceSuggestions WHERE IdentityId = @id;";
            cmd.Parameters.AddWithValue("@id", identityId);
            await cmd.ExecuteNonQueryAsync();
            // This is set only after the batch finishes; if the batch throws, the flag stays
            // unchanged and the exception reaches the caller.
            _isDirty = true;
        }
        finally
        {
            _dbWriteLock.Release();
        }
    }

    /// <summary>
    /// Resets ALL known face identities and clears face associations
    /// </summary>
    public async Task ResetAllFaceIdentitiesAsync()
    {
        if (_memConnection == null) return;
        await _dbWriteLock.WaitAsync();
        try
        {
            using var cmd = _memConnection.CreateCommand();
            // No WHERE clauses, so every face becomes unassigned and both the Identities and
            // IgnoredFaceSuggestions tables are emptied.
            cmd.CommandText = "UPDATE Faces SET IdentityId = NULL; DELETE FROM Identities; DELETE FROM IgnoredFaceSuggestions;";
            await cmd.ExecuteNonQueryAsync();
            _isDirty = true;
        }
        finally
        {
            _dbWriteLock.Release();
        }
    }

    /// <summary>
    /// Resets a specific face identity and clears its face links
    /// </summary>
    public async Task ResetFaceIdentityAsync(int identityId)
    {
        if (_memConnection == null) return;
        await _dbWriteLock.WaitAsync();
        try
        {
            using var cmd = _memConnection.CreateCommand();
            // Runs the same three statements as DeleteIdentityAsync, so resetting one identity
            // also removes its Identities row instead of keeping it with no faces.
            cmd.CommandText = "UPDATE Faces SET IdentityId = NULL WHERE IdentityId = @id; DELETE FROM Identities WHERE Id = @id; DELETE FROM IgnoredFaceSuggestions WHERE IdentityId = @id;";
            cmd.Parameters.AddWithValue("@id", identityId);
            await cmd.ExecuteNonQueryAsync();
            _isDirty = true;
        }
        finally
        {
            _dbWriteLock.Release();
        }
    }

    /// <summary>
    /// Reverts people tags back to Unknown or deletes ghost tags associated with synced contacts.
    /// Returns (revertedCount, purgedCount).
    /// </summary>
    public async Task<(int Reverted, int Purged)> RevertContactLabelsAndPurgeGhostsAsync()
    {
        // The returned tuple is (reverted, purged); with no connection both are zero.
        if (_memConnection == null) return (0, 0);
        await _dbWriteLock.WaitAsync();
        try
        {
            int reverted = 0;
            int purged = 0;

            // A set, so an identity found by several of the four queries below is processed and
            // counted only once.
            var candidateIds = new HashSet<int>();

            // 1. Query identities matched to contacts in DB
            using (var cmd = _memConnection.CreateCommand())
            {
                // Any identity a contact points to is a candidate, whatever its verified state;
                // zero and negative ids are skipped.
                cmd.CommandText = "SELECT DISTINCT MatchedIdentityId FROM Contacts WHERE MatchedIdentityId IS NOT NULL AND MatchedIdentityId > 0";
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    candidateIds.Add(reader.GetInt32(0));
                }
            }

            // 2. Query identities that already have email or phone assigned
            using (var cmd = _memConnection.CreateCommand())
            {
                // Both NULL and empty strings count as missing here, so either form written by the
                // update methods is handled.
                cmd.CommandText = "SELECT Id FROM Identities WHERE (EmailAddress IS NOT NULL AND EmailAddress != '') OR (PhoneNumber IS NOT NULL AND PhoneNumber != '')";
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    candidateIds.Add(reader.GetInt32(0));
                }
            }

            // 3. Query identities that match name in contacts (case-insensitive)
            using (var cmd = _memConnection.CreateCommand())
            {
                // Names are compared after trimming and lowercasing, so an identity named " anna "
                // matches a contact named "Anna". Verified identities and those already named
                // 'Unknown Person' are left out.
                cmd.CommandText = @"
                        SELECT DISTINCT i.Id 
                        FROM Identities i 
                        JOIN Contacts c ON LOWER(TRIM(i.Name)) = LOWER(TRIM(c.DisplayName))
                        WHERE i.IsUserVerified = 0 AND i.Name != 'Unknown Person'";
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    candidateIds.Add(reader.GetInt32(0));
                }
            }

            // 4. Query unverified identities with NO associated images ("ghost" identities)
            using (var cmd = _memConnection.CreateCommand())
            {
                // The inner query filters out NULL IdentityId values because NOT IN against a list
                // that contains NULL matches no rows, which would hide every ghost identity.
                cmd.CommandText = @"
                        SELECT Id FROM Identities 
                        WHERE IsUserVerified = 0 
                          AND Id NOT IN (SELECT DISTINCT IdentityId FROM Faces WHERE IdentityId IS NOT NULL)";
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    candidateIds.Add(reader.GetInt32(0));
                }
            }

            // Process candidates
            foreach (int identId in candidateIds)
            {
                // Count how many images belong to this identity
                int imageCount = 0;
                // The face count decides the outcome: zero faces means the row is deleted, and any
                // other count means the row is kept and its labels are cleared.
                using (var cmd = _memConnection.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM Faces WHERE IdentityId = @id";
                    cmd.Parameters.AddWithValue("@id", identId);
                    var res = await cmd.ExecuteScalarAsync();
                    // A missing or NULL scalar is treated as zero, which sends the identity to the
                    // purge branch.
                    imageCount = res != null && res != DBNull.Value ? Convert.ToInt32(res) : 0;
                }

                if (imageCount == 0)
                {
                    // Fully purge ghost tag (0 images)
                    using (var cmd = _memConnection.CreateCommand())
                    {
                        // Along with the identity, its ignored-suggestion pairs are deleted so
                        // they do not outlive it.
                        cmd.CommandText = "DELETE FROM Identities WHERE Id = @id; DELETE FROM IgnoredFaceSuggestions WHERE IdentityId = @id;";
                        cmd.Parameters.AddWithValue("@id", identId);
                        await cmd.ExecuteNonQueryAsync();
                        purged++;
                    }
                }
                else
                {
                    // Revert tag to Unknown and clear contact details
                    using (var cmd = _memConnection.CreateCommand())
                    {
                        // Contact details become empty strings rather than NULL, and
                        // IsUserVerified is cleared, so a later contact sync can label the
                        // identity again. For example, an identity with 4 faces named after a
                        // contact becomes 'Unknown Person' and adds 1 to reverted.
                        cmd.CommandText = @"
                            UPDATE Identities 
                            SET Name = 'Unknown Person', 
                                EmailAddress = '', 
                                PhoneNumber = '', 
                                IsUserVerified = 0 
                            WHERE Id = @id";
                        cmd.Parameters.AddWithValue("@id", identId);
                        await cmd.ExecuteNonQueryAsync();
                        reverted++;
                    }
                }
            }

            // Clear all local contact mapping matches so that future syncs trigger re-labeling dynamically
            using (var cmd = _memConnection.CreateCommand())
            {
                // Clears every contact match, including contacts whose identity was neither
                // reverted nor purged.
                cmd.CommandText = "UPDATE Contacts SET MatchedIdentityId = NULL";
                await cmd.ExecuteNonQueryAsync();
            }

            // The flag is set even when no candidates were found, because the Contacts update
            // above always runs.
            _isDirty = true;
            return (reverted, purged);
        }
        finally
        {
            _dbWriteLock.Release();
        }
    }

    /// <summary>
    /// Reverts selected identities contact details back to Unknown, or deletes ghost identities with zero images.
    /// </summary>
    public async Task<(List<int> RevertedIds, List<int> PurgedIds)> RevertIdentitiesContactLabelsAsync(IEnumerable<int> identityIds)
    {
        // Both lists are created before any check so that every early return gives empty lists and
        // never null.
        var reverted = new List<int>();
        var purged = new List<int>();
        if (_memConnection == null) return (reverted, purged);

        // Distinct makes an id passed twice count once; for example, input [3, 3, 8] is processed
        // as [3, 8].
        var idList = identityIds?.Distinct().ToList();
        // A null or empty input returns without waiting on the lock.
        if (idList == null || idList.Count == 0) return (reverted, purged);

        await _dbWriteLock.WaitAsync();
        try
        {
            // Each id gets its own count, branch and contact cleanup, and these statements are not
            // wrapped in a transaction, so ids handled before a failure stay changed.
            foreach (int identId in idList)
            {
                int imageCount = 0;
                using (var countCmd = _memConnection.CreateCommand())
                {
                    countCmd.CommandText = "SELECT COUNT(*) FROM Faces WHERE IdentityId = @id";
                    countCmd.Parameters.AddWithValue("@id", identId);
                    var res = await countCmd.ExecuteScalarAsync();
                    imageCount = res != null && res != DBNull.Value ? Convert.ToInt32(res) : 0;
                }

                // An id with no Identities row also has zero faces, so it lands in the purged list
                // even though the delete affects no rows.
                if (imageCount == 0)
                {
                    using (var cmd = _memConnection.CreateCommand())
                    {
                        cmd.CommandText = "DELETE FROM Identities WHERE Id = @id; DELETE FROM IgnoredFaceSuggestions WHERE IdentityId = @id;";
                        cmd.Parameters.AddWithValue("@id", identId);
                        await cmd.ExecuteNonQueryAsync();
                        purged.Add(identId);
                    }
                }
                else
                {
                    using (var cmd = _memConnection.CreateCommand())
                    {
                        cmd.CommandText = @"
                            UPDATE Identities 
                            SET Name = 'Unknown Person', 
                                EmailAddress = '', 
                                PhoneNumber = '', 
                                IsUserVerified = 0 
                            WHERE Id = @id";
                        cmd.Parameters.AddWithValue("@id", identId);
                        await cmd.ExecuteNonQueryAsync();
                        reverted.Add(identId);
                    }
                }

                // Unlike RevertContactLabelsAndPurgeGhostsAsync, only the contacts matched to this
                // id lose their match; matches to other identities are kept.
                using (var cmd = _memConnection.CreateCommand())
                {
                    cmd.CommandText = "UPDATE Contacts SET MatchedIdentityId = NULL WHERE MatchedIdentityId = @id";
                    cmd.Parameters.AddWithValue("@id", identId);
                    await cmd.ExecuteNonQueryAsync();
                }
            }

            // Each id ends up in exactly one of the two lists. For example, with 3 having 2 faces
            // and 8 having none, the result is reverted [3] and purged [8].
            _isDirty = true;
            return (reverted, purged);
        }
        finally
        {
            _dbWriteLock.Release();
        }
    }

    /// <summary>
    /// Single-identity convenience helper that reports whether the identity was reverted and whether it was purged.
    /// </summary>
    public async Task<(bool Reverted, bool Purged)> RevertSingleIdentityContactLabelAsync(int identityId)
    {
        // Delegates to the list version so the single-id path shares its count, purge and revert
        // logic and takes the same lock.
        var res = await RevertIdentitiesContactLabelsAsync(new[] { identityId }).ConfigureAwait(false);
        // With a connection, exactly one flag is true; without one, both are false because the
        // lists come back empty.
        return (res.RevertedIds.Contains(identityId), res.PurgedIds.Contains(identityId));
    }

    /// <summary>
    /// Adds a pair to the ignored suggestions rejection matrix 
    /// </summary>
    public async Task IgnoreFaceSuggestionAsync(int identityId, int faceId)
    {
        if (_memConnection == null) return;
        await _dbWriteLock.WaitAsync();
        try
        {
            using var cmd = _memConnection.CreateCommand();
            // OR IGNORE skips a row that would break a constraint on the table, so recording the
            // same rejected pair twice raises no error.
            cmd.CommandText = "INSERT OR IGNORE INTO IgnoredFaceSuggestions (IdentityId, FaceId) VALUES (@identityId, @faceId)";
            cmd.Parameters.AddWithValue("@identityId", identityId);
            cmd.Parameters.AddWithValue("@faceId", faceId);
            await cmd.ExecuteNonQueryAsync();
        }
        finally
        {
            _dbWriteLock.Release();
        }
    }

    /// <summary>
    /// Persists user-assigned edits (custom name, email, or phone) of a facial identity into the database.
    /// </summary>
    public async Task UpdateFaceIdentityAsync(FaceIdentity identity)
    {
        // A null identity is ignored without an error. IsUserVerified is not changed here, unlike
        // in UpdateFaceIdentityContactAsync.
        if (_memConnection == null || identity == null) return;
        await _dbWriteLock.WaitAsync();
        try
        {
            using var cmd = _memConnection.CreateCommand();
            cmd.CommandText = @"
                    UPDATE Identities 
                    SET Name = @name, EmailAddress = @email, PhoneNumber = @phone
                    WHERE Id = @id";
            // Empty strings are stored as NULL, so clearing a field in an edit writes NULL rather
            // than an empty string.
            cmd.Parameters.AddWithValue("@name", string.IsNullOrEmpty(identity.Name) ? DBNull.Value : (object)identity.Name);
            cmd.Parameters.AddWithValue("@email", string.IsNullOrEmpty(identity.EmailAddress) ? DBNull.Value : (object)identity.EmailAddress);
            cmd.Parameters.AddWithValue("@phone", string.IsNullOrEmpty(identity.PhoneNumber) ? DBNull.Value : (object)identity.PhoneNumber);
            cmd.Parameters.AddWithValue("@id", identity.Id);
            await cmd.ExecuteNonQueryAsync();
            _isDirty = true;
        }
        finally
        {
            _dbWriteLock.Release();
        }
    }

    /// <summary>
    /// Updates the identity with a name, email, and phone synced from the device address book.
    /// Sets IsUserVerified = true so it is never overwritten by AI re-clustering.
    /// </summary>
    public async Task UpdateFaceIdentityContactAsync(int identityId, string? name, string? email, string? phone)
    {
        if (_memConnection == null) return;
        await _dbWriteLock.WaitAsync();
        try
        {
            using var cmd = _memConnection.CreateCommand();
            // Setting IsUserVerified to 1 removes the identity from the name-match and ghost
            // queries of RevertContactLabelsAndPurgeGhostsAsync. Its contact-match and email or
            // phone queries can still select it.
            cmd.CommandText = @"
                    UPDATE Identities
                    SET   Name          = @name,
                          EmailAddress  = @email,
                          PhoneNumber   = @phone,
                          IsUserVerified = 1
                    WHERE Id = @id";
            // The null-forgiving operator only silences the nullable warning; null and empty input
            // are both written as NULL by the check that comes first.
            cmd.Parameters.AddWithValue("@name", string.IsNullOrEmpty(name) ? DBNull.Value : (object)name!);
            cmd.Parameters.AddWithValue("@email", string.IsNullOrEmpty(email) ? DBNull.Value : (object)email!);
            cmd.Parameters.AddWithValue("@phone", string.IsNullOrEmpty(phone) ? DBNull.Value : (object)phone!);
            cmd.Parameters.AddWithValue("@id", identityId);
            await cmd.ExecuteNonQueryAsync();
            _isDirty = true;
        }
        finally
        {
            _dbWriteLock.Release();
        }
    }

    /// <summary>
    /// Merges multiple identities into a single primary identity by moving their faces and deleting the source identities.
    /// </summary>
    public virtual async Task MergeIdentitiesInDbAsync(int primaryIdentityId, List<int> sourceIdentityIds)
    {
        // A null or empty source list returns before taking the lock, so nothing is merged.
        if (_memConnection == null || sourceIdentityIds == null || sourceIdentityIds.Count == 0) return;

        await _dbWriteLock.WaitAsync();
        try
        {
            // All face moves and deletions for every source commit together or are rolled back
            // together; each command must have its Transaction set to join it.
            using var tx = _memConnection.BeginTransaction();
            try
            {
                foreach (int sourceId in sourceIdentityIds)
                {
                    // Skipping the primary id keeps the loop from moving its faces onto itself and
                    // then deleting the primary row. For example, primary 5 with sources [5, 7, 9]
                    // leaves 5 and deletes 7 and 9.
                    if (sourceId == primaryIdentityId) continue;

                    // 1. Move faces
                    using (var cmdUpdateFaces = _memConnection.CreateCommand())
                    {
                        cmdUpdateFaces.Transaction = tx;
                        // Faces are moved before the source row is deleted, so at no point in the
                        // transaction does a face refer to a removed identity.
                        cmdUpdateFaces.CommandText = "UPDATE Faces SET IdentityId = @primaryId WHERE IdentityId = @sourceId;";
                        cmdUpdateFaces.Parameters.AddWithValue("@primaryId", primaryIdentityId);
                        cmdUpdateFaces.Parameters.AddWithValue("@sourceId", sourceId);
                        await cmdUpdateFaces.ExecuteNonQueryAsync();
                    }

                    // 2. Delete source identity
                    using (var cmdDeleteSource = _memConnection.CreateCommand())
                    {
                        cmdDeleteSource.Transaction = tx;
                        // The source's ignored-suggestion pairs are deleted, not carried over to
                        // the primary, so suggestions that were rejected for the source can appear
                        // again for the merged identity.
                        cmdDeleteSource.CommandText = "DELETE FROM Identities WHERE Id = @sourceId; DELETE FROM IgnoredFaceSuggestions WHERE IdentityId = @sourceId;";
                        cmdDeleteSource.Parameters.AddWithValue("@sourceId", sourceId);
                        await cmdDeleteSource.ExecuteNonQueryAsync();
                    }
                }

                // _isDirty is set only after a successful commit; a rollback leaves it untouched.
                tx.Commit();
                _isDirty = true;
            }
            catch
            {
                // The transaction is rolled back before the original exception is rethrown, and
                // the outer finally still releases the lock.
                tx.Rollback();
                throw;
            }
        }
        finally
        {
            _dbWriteLock.Release();
        }
    }

    /// <summary>
    /// Returns the number of database rows updated plus the number of in-memory entries cleared;
    /// failures are logged and the count gathered so far is returned.
    /// </summary>
    public async Task<int> ResetRecentLocationNamesAsync(DateTime modifiedSince)
    {
        int resetCount = 0;
        // The "o" round-trip format gives sortable text, and the SQL compares it as text, so it
        // orders correctly only against columns stored in the same format.
        string cutoffIso = modifiedSince.ToString("o", CultureInfo.InvariantCulture);
        try
        {
            // The lock covers only the SQL update; it is released before the in-memory loop below,
            // which runs without it.
            await _dbWriteLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_memConnection != null)
                {
                    using var cmd = _memConnection.CreateCommand();
                    // Only photos that have both coordinates lose their name, since those are the
                    // rows that can be geocoded again. SQL rows whose name is already NULL still
                    // count toward the total.
                    cmd.CommandText = @"
                            UPDATE PhotoCache
                            SET LocationName = NULL
                            WHERE (ScannedAt >= @cutoff OR LastModified >= @cutoff)
                              AND Latitude IS NOT NULL
                              AND Longitude IS NOT NULL;
                        ";
                    cmd.Parameters.AddWithValue("@cutoff", cutoffIso);
                    resetCount = await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
            finally
            {
                _dbWriteLock.Release();
            }

            // Also reset memory cache dictionary for consistency
            foreach (var (path, entry) in _cachedScores)
            {
                // Entries without both coordinates are skipped, which matches the SQL filter.
                if (!entry.Latitude.HasValue || !entry.Longitude.HasValue) continue;
                bool isRecent = false;
                // The cached modification time is checked first; the file system is queried only
                // when the path has no cached entry or its cached time is older than the cutoff.
                if (_cachedLastModified.TryGetValue(path, out var modTime) && modTime >= modifiedSince)
                {
                    isRecent = true;
                }
                else
                {
                    try
                    {
                        // A missing file or an IO error leaves isRecent false, so that entry keeps
                        // its name.
                        if (File.Exists(path) && File.GetLastWriteTimeUtc(path) >= modifiedSince)
                        {
                            isRecent = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogDebug(ex, "Could not check file write time for {Path}", path);
                    }
                }
                // Only entries that had a non-empty name add to the count, unlike the SQL count,
                // which includes rows that were already NULL.
                if (isRecent && !string.IsNullOrEmpty(entry.LocationName))
                {
                    entry.LocationName = null;
                    resetCount++;
                }
            }

            // The flag is set even when nothing was reset, including when there is no connection.
            _isDirty = true;
            _logger?.LogInformation("Reset recent location names for {Count} photos scanned/modified since {Cutoff}", resetCount, cutoffIso);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to reset recent location names.");
        }
        return resetCount;
    }

    /// <summary>
    /// Records a location geocode mismatch detected during indexing.
    /// </summary>
    public async Task RecordGeocodeMismatchAsync(string filePath, double lat, double lon, string? storedLoc, string? resolvedLoc)
    {
        // Null, empty, or whitespace-only paths return at once without taking the lock.
        if (string.IsNullOrWhiteSpace(filePath)) return;
        try
        {
            await _dbWriteLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_memConnection != null)
                {
                    using var cmd = _memConnection.CreateCommand();
                    // ON CONFLICT(FilePath) keeps one row per file, so a newer detection
                    // overwrites coordinates, both locations and the timestamp instead of adding a
                    // duplicate row.
                    cmd.CommandText = @"
                            INSERT INTO GeocodeMismatches (FilePath, Latitude, Longitude, StoredLocation, ResolvedLocation, DetectedAt)
                            VALUES (@path, @lat, @lon, @stored, @resolved, @detectedAt)
                            ON CONFLICT(FilePath) DO UPDATE SET
                                Latitude = excluded.Latitude,
                                Longitude = excluded.Longitude,
                                StoredLocation = excluded.StoredLocation,
                                ResolvedLocation = excluded.ResolvedLocation,
                                DetectedAt = excluded.DetectedAt;
                        ";
                    cmd.Parameters.AddWithValue("@path", filePath);
                    cmd.Parameters.AddWithValue("@lat", lat);
                    cmd.Parameters.AddWithValue("@lon", lon);
                    // The cast to object lets the ?? choose DBNull.Value for a null location.
                    cmd.Parameters.AddWithValue("@stored", (object?)storedLoc ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@resolved", (object?)resolvedLoc ?? DBNull.Value);
                    // The detection time is recorded in UTC round-trip text, which
                    // GetPendingGeocodeMismatchesAsync parses back with RoundtripKind.
                    cmd.Parameters.AddWithValue("@detectedAt", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                    _isDirty = true;
                }
            }
            finally
            {
                _dbWriteLock.Release();
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to record geocode mismatch for {FilePath}", filePath);
        }
    }

    /// <summary>
    /// Retrieves all pending location geocode mismatches from the database queue.
    /// </summary>
    public async Task<List<GeocodeMismatchRecord>> GetPendingGeocodeMismatchesAsync()
    {
        var result = new List<GeocodeMismatchRecord>();
        try
        {
            // The write lock is taken for this read as well, so reads never interleave with writes
            // on the shared connection.
            await _dbWriteLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_memConnection != null)
                {
                    using var cmd = _memConnection.CreateCommand();
                    cmd.CommandText = "SELECT FilePath, Latitude, Longitude, StoredLocation, ResolvedLocation, DetectedAt FROM GeocodeMismatches";
                    using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                    while (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        string file = reader.GetString(0);
                        double lat = reader.GetDouble(1);
                        double lon = reader.GetDouble(2);
                        string? stored = reader.IsDBNull(3) ? null : reader.GetString(3);
                        string? resolved = reader.IsDBNull(4) ? null : reader.GetString(4);
                        DateTime dt;
                        // A NULL or unparsable timestamp is not an error: TryParse leaves dt as
                        // default(DateTime), and the record is still added.
                        DateTime.TryParse(reader.IsDBNull(5) ? "" : reader.GetString(5), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out dt);
                        result.Add(new GeocodeMismatchRecord(file, lat, lon, stored, resolved, dt));
                    }
                }
            }
            finally
            {
                _dbWriteLock.Release();
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to query pending geocode mismatches.");
        }
        // If a row fails to read, the exception is logged and the records read before it are
        // returned.
        return result;
    }

    /// <summary>
    /// Removes a single geocode mismatch from the database table.
    /// </summary>
    public async Task RemoveGeocodeMismatchAsync(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return;
        try
        {
            await _dbWriteLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_memConnection != null)
                {
                    using var cmd = _memConnection.CreateCommand();
                    // Deleting a path that has no row does nothing, but _isDirty is still set.
                    cmd.CommandText = "DELETE FROM GeocodeMismatches WHERE FilePath = @path";
                    cmd.Parameters.AddWithValue("@path", filePath);
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                    _isDirty = true;
                }
            }
            finally
            {
                _dbWriteLock.Release();
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to remove geocode mismatch for {FilePath}", filePath);
        }
    }

    /// <summary>
    /// Clears all resolved geocode mismatches from the database queue.
    /// </summary>
    public async Task ClearAllResolvedMismatchesAsync()
    {
        try
        {
            await _dbWriteLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_memConnection != null)
                {
                    using var cmd = _memConnection.CreateCommand();
                    // No WHERE clause, so every queued mismatch is removed, whatever its
                    // resolution state.
                    cmd.CommandText = "DELETE FROM GeocodeMismatches";
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                    _isDirty = true;
                }
            }
            finally
            {
                _dbWriteLock.Release();
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to clear resolved geocode mismatches.");
        }
    }
}
