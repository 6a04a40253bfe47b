/*
 * Reads faces that still lack an identity and writes face-to-identity links back to the shared
 * SQLite connection, covering single and batch assignment, applying a whole clustering pass, and
 * merging several identities into one. Each public method returns early when _memConnection is
 * null, then waits on _dbWriteLock so only one of them uses the connection at a time, and releases
 * it in a finally. Writes run inside one transaction that is rolled back and rethrown on any
 * error, and _isDirty is set only after Commit succeeds. After faces move, each writer recomputes
 * an identity's BestFaceCrop from its highest-QualityScore face, so that update must follow the
 * face update.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using OpenCvSharp;

namespace PhotoOrganizerAI.Services;

/// <summary>
/// Unified SQLite-based cache service. 
/// This is the SINGLE source of truth for all face data.
/// </summary>
public partial class CacheService : IDisposable
{
    public async Task<List<DetectedFace>> GetUnassignedHighQualityFacesAsync(int limit = 100)
    {
        var results = new List<DetectedFace>();
        // A missing connection yields an empty list rather than an exception.
        if (_memConnection == null) return results;
        
        // The read also holds _dbWriteLock, so it never overlaps a write transaction on the same
        // connection.
        await _dbWriteLock.WaitAsync();
        try
        {
            using var cmd = _memConnection.CreateCommand();
            // Selects faces with no identity and a non-empty embedding, best quality first; limit
            // caps the row count, so the default returns at most 100 faces.
            cmd.CommandText = """
            SELECT Id, PhotoPath, BoundingBox, Embedding, FaceCrop, QualityScore, EmotionLabel, AgeGroup 
            FROM Faces 
            WHERE IdentityId IS NULL
              AND Embedding IS NOT NULL 
              AND length(Embedding) > 0
            ORDER BY QualityScore DESC 
            LIMIT @limit
            """;
        
            cmd.Parameters.AddWithValue("@limit", limit);
        
            using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // A null quality becomes 0, and a null emotion or age group both fall back to
            // "Neutral".
            var face = new DetectedFace
            {
                Id = reader.GetInt32(0),
                PhotoPath = reader.GetString(1),
                QualityScore = reader.IsDBNull(5) ? 0d : reader.GetDouble(5),
                EmotionLabel = reader.IsDBNull(6) ? "Neutral" : reader.GetString(6),
                AgeGroup = reader.IsDBNull(7) ? "Neutral" : reader.GetString(7)
            };
            
            // BoundingBox is stored as text "x,y,w,h"; each part is parsed as a double and
            // truncated toward zero, so "10.7,20,30.9,40" becomes Rect(10, 20, 30, 40). Any other
            // part count or an unparsable part leaves BoundingBox at its default.
            var bboxParts = reader.GetString(2).Split(',');
            if (bboxParts.Length == 4 && 
                double.TryParse(bboxParts[0], out double x) && 
                double.TryParse(bboxParts[1], out double y) && 
                double.TryParse(bboxParts[2], out double w) && 
                double.TryParse(bboxParts[3], out double h))
            {
                face.BoundingBox = new OpenCvSharp.Rect((int)x, (int)y, (int)w, (int)h);
            }

            // The embedding and crop blobs are set only when non-null, so either property can stay
            // unset on the returned face.
            if (!reader.IsDBNull(3))
                face.Embedding = (byte[])reader.GetValue(3);
            if (!reader.IsDBNull(4))
                face.FaceCropBytes = (byte[])reader.GetValue(4);
                
            results.Add(face);
        }
        }
        finally { _dbWriteLock.Release(); }
        
        return results;
    }

    /// <summary>
    /// Returns the element-wise mean of embeddings stored as packed 32-bit floats in the platform's
    /// byte order. Null and empty inputs are dropped first; with none left the result is empty, and
    /// with one left that same array is returned unchanged. Example: two 8-byte embeddings holding
    /// [1, 3] and [3, 5] sum to [4, 8] and divide by 2 to give [2, 4].
    /// </summary>
    private byte[] AverageMultipleEmbeddings(List<byte[]> embeddings)
    {
        var valid = embeddings.Where(e => e != null && e.Length != 0).ToList();
        if (valid.Count == 0) return Array.Empty<byte>();
        if (valid.Count == 1) return valid[0];

        // The first valid embedding fixes the expected size; a 2048-byte input gives 512 float
        // dimensions.
        int byteLength = valid[0].Length;
        int dimensions = byteLength / 4;
        var sum = new float[dimensions];

        foreach (var embedding in valid)
        {
            if (embedding.Length != byteLength) continue;

            // Reinterprets the bytes as floats in place without copying them.
            var floats = MemoryMarshal.Cast<byte, float>(embedding.AsSpan());
            for (int k = 0; k < dimensions; k++)
            {
                sum[k] += floats[k];
            }
        }

        for (int k = 0; k < dimensions; k++)
        {
            sum[k] /= valid.Count;
        }

        // Copies the float results back out byte for byte, producing a blob the same length as the
        // inputs.
        var result = new byte[byteLength];
        Buffer.BlockCopy(sum, 0, result, 0, result.Length);
        return result;
    }

    /// <summary>
    /// Links one face to identityId and refreshes that identity's card crop in the same
    /// transaction.
    /// </summary>
    public async Task AssignFaceToIdentityAsync(int faceId, int identityId)
    {
        if (_memConnection == null) return;
        
        await _dbWriteLock.WaitAsync();
        try
        {
            using var transaction = _memConnection.BeginTransaction();
            try
            {
                using (var cmd = _memConnection.CreateCommand())
                {
                    cmd.Transaction = transaction;
                    // Matches a single row by face Id; an unknown faceId updates nothing and the
                    // transaction still commits.
                    cmd.CommandText = "UPDATE Faces SET IdentityId = @id WHERE Id = @faceId";
                    cmd.Parameters.AddWithValue("@id", identityId);
                    cmd.Parameters.AddWithValue("@faceId", faceId);
                    cmd.ExecuteNonQuery();
                }
                
                // Keep Identity's visual card crop in sync with its assigned faces
                try
                {
                    using var updateCropCmd = _memConnection.CreateCommand();
                    updateCropCmd.Transaction = transaction;
                    // The subquery picks the crop of this identity's highest-QualityScore face,
                    // which now includes the face just assigned; if no face has a crop,
                    // BestFaceCrop becomes NULL.
                    updateCropCmd.CommandText = @"
                        UPDATE Identities 
                        SET BestFaceCrop = (
                            SELECT FaceCrop FROM Faces 
                            WHERE IdentityId = @id AND FaceCrop IS NOT NULL 
                            ORDER BY QualityScore DESC LIMIT 1
                        )
                        WHERE Id = @id";
                    updateCropCmd.Parameters.AddWithValue("@id", identityId);
                    updateCropCmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // A failed crop refresh is only logged, so the face assignment above still
                    // commits.
                    _logger?.LogWarning(ex, "Failed to update BestFaceCrop for Identity {IdentityId}", identityId);
                }

                transaction.Commit();
                _isDirty = true;
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }
        finally { _dbWriteLock.Release(); }
    }

    /// <summary>
    /// Batch form of the single-face assignment: a null or empty list returns without taking the
    /// lock, and any failure rolls back both updates together.
    /// </summary>
    public async Task AssignFacesToIdentityAsync(List<int> faceIds, int identityId)
    {
        if (_memConnection == null || faceIds == null || faceIds.Count == 0) return;

        await _dbWriteLock.WaitAsync();
        try
        {
            using var transaction = _memConnection.BeginTransaction();
            try
            {
                // The integer ids are joined into a literal IN list, e.g. [4, 9, 12] gives "IN
                // (4,9,12)", since one parameter cannot hold a list.
                var ids = string.Join(",", faceIds);
                using (var cmd = _memConnection.CreateCommand())
                {
                    cmd.Transaction = transaction;
                    cmd.CommandText = $"UPDATE Faces SET IdentityId = @id WHERE Id IN ({ids})";
                    cmd.Parameters.AddWithValue("@id", identityId);
                    await cmd.ExecuteNonQueryAsync();
                }

                // Keep Identity's visual card crop in sync with its assigned faces
                using (var cmdCrop = _memConnection.CreateCommand())
                {
                    cmdCrop.Transaction = transaction;
                    // Unlike the single-face method, a failure of this crop update rolls back the
                    // face update as well.
                    cmdCrop.CommandText = @"
                        UPDATE Identities 
                        SET BestFaceCrop = (
                            SELECT FaceCrop FROM Faces 
                            WHERE IdentityId = @id AND FaceCrop IS NOT NULL 
                            ORDER BY QualityScore DESC LIMIT 1
                    )
                        WHERE Id = @id";
                    cmdCrop.Parameters.AddWithValue("@id", identityId);
                    await cmdCrop.ExecuteNonQueryAsync();
                }

                transaction.Commit();
                _isDirty = true;
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }
        finally { _dbWriteLock.Release(); }
    }

    /// <summary>
    /// Writes one clustering result: each assignment pairs a face with an existing identity Id or a
    /// negative placeholder pointing into newIdentities, and centroids maps identity Ids to
    /// representative embeddings. Each new identity gets its Id set from the insert, and
    /// assignments is rewritten in place, so callers see both changes.
    /// </summary>
    public async Task BulkApplyClusteringResultsAsync(List<(int FaceId, int CentroidId)> assignments, List<FaceIdentity> newIdentities, Dictionary<int, byte[]> centroids)
    {
        if (_memConnection == null) return;
        // Centroids alone trigger no write; at least one assignment or new identity is required.
        if (assignments.Count == 0 && newIdentities.Count == 0) return;

        await _dbWriteLock.WaitAsync();
        try
        {
            using var transaction = _memConnection.BeginTransaction();
        try
        {
            // 1. Insert New Identities
            using (var idCmd = _memConnection.CreateCommand())
            {
                idCmd.Transaction = transaction;
                // The insert and last_insert_rowid run as one command, so ExecuteScalar returns
                // the generated Id of the row just inserted.
                idCmd.CommandText = @"
                    INSERT INTO Identities (Name, RepresentativeEmbedding, BestFaceCrop)
                    VALUES (@name, @embed, @crop);
                    SELECT last_insert_rowid();";

                // Parameters are created once and only their values change per identity, so one
                // command serves the whole loop.
                var nameParam = idCmd.CreateParameter();
                nameParam.ParameterName = "@name";
                idCmd.Parameters.Add(nameParam);
                
                var embedParam = idCmd.CreateParameter();
                embedParam.ParameterName = "@embed";
                idCmd.Parameters.Add(embedParam);
                
                var cropParam = idCmd.CreateParameter();
                cropParam.ParameterName = "@crop";
                idCmd.Parameters.Add(cropParam);

                foreach (var identity in newIdentities)
                {
                    // A blank name is stored as "Unknown Person", and an empty embedding or crop
                    // is stored as NULL.
                    nameParam.Value = string.IsNullOrWhiteSpace(identity.Name) ? "Unknown Person" : identity.Name;
                    embedParam.Value = identity.RepresentativeEmbedding is { Length: > 0 } ? identity.RepresentativeEmbedding : (object)DBNull.Value;
                    cropParam.Value = identity.BestFaceCrop is { Length: > 0 } ? identity.BestFaceCrop : (object)DBNull.Value;

                    identity.Id = Convert.ToInt32(idCmd.ExecuteScalar());
                }
            }

            // Replace temporary negative CentroidIds with real generated identity IDs
            for (int i = 0; i < assignments.Count; i++)
            {
                var (faceId, cid) = assignments[i];
                if (cid < 0)
                {
                    // Placeholder -1 refers to newIdentities[0], -2 to newIdentities[1], and so
                    // on.
                    int newIdIndex = -cid - 1;
                    // A placeholder resolves only when it indexes an identity whose insert
                    // produced a positive Id; otherwise the face is given 0.
                    if (newIdIndex >= 0 && newIdIndex < newIdentities.Count && newIdentities[newIdIndex].Id > 0)
                    {
                        assignments[i] = (faceId, newIdentities[newIdIndex].Id);
                    }
                    else
                    {
                        // Safe fallback if ID couldn't be resolved
                        assignments[i] = (faceId, 0);
                    }
                }
            }

            // 2. Apply face assignments
            using (var faceCmd = _memConnection.CreateCommand())
            {
                faceCmd.Transaction = transaction;
                faceCmd.CommandText = "UPDATE Faces SET IdentityId = @identityId WHERE Id = @faceId";

                var identityParam = faceCmd.CreateParameter();
                identityParam.ParameterName = "@identityId";
                faceCmd.Parameters.Add(identityParam);

                var faceParam = faceCmd.CreateParameter();
                faceParam.ParameterName = "@faceId";
                faceCmd.Parameters.Add(faceParam);

                foreach (var (faceId, cid) in assignments)
                {
                    // Each face gets the Id from its rewritten assignment, so one left at 0 is
                    // stored as 0 rather than NULL.
                    identityParam.Value = cid >= 0 ? cid : (object)DBNull.Value;
                    faceParam.Value = faceId;
                    faceCmd.ExecuteNonQuery();
                }
            }

            // 3. Update Identity Representative Embeddings from Centroids
            using (var embedCmd = _memConnection.CreateCommand())
            {
                embedCmd.Transaction = transaction;
                embedCmd.CommandText = "UPDATE Identities SET RepresentativeEmbedding = @embed WHERE Id = @id";

                var embedParam = embedCmd.CreateParameter();
                embedParam.ParameterName = "@embed";
                embedCmd.Parameters.Add(embedParam);

                var idParam = embedCmd.CreateParameter();
                idParam.ParameterName = "@id";
                embedCmd.Parameters.Add(idParam);

                foreach (var (identityId, centroidVector) in centroids)
                {
                    // Only positive identity Ids are updated; centroid keys are not translated
                    // like assignments, so a negative key is skipped, and an empty vector is
                    // stored as NULL.
                    if (identityId <= 0) continue;

                    embedParam.Value = centroidVector is { Length: > 0 } ? centroidVector : (object)DBNull.Value;
                    idParam.Value = identityId;
                    embedCmd.ExecuteNonQuery();
                }
            }

            // 4. Update Identity Card Crops (BestFaceCrop) for all assigned identities
            {
                using var cmd = _memConnection.CreateCommand();
                cmd.Transaction = transaction;
                // Only identities that still have no crop receive one here, so an identity that
                // already has a BestFaceCrop, including a new one inserted with a crop, keeps it.
                cmd.CommandText = @"
                    UPDATE Identities
                    SET BestFaceCrop = (
                        SELECT FaceCrop FROM Faces
                        WHERE IdentityId = @id AND FaceCrop IS NOT NULL
                        ORDER BY QualityScore DESC LIMIT 1
                    )
                    WHERE Id = @id AND (BestFaceCrop IS NULL OR length(BestFaceCrop) = 0)";
                var idParam = cmd.CreateParameter();
                idParam.ParameterName = "@id";
                cmd.Parameters.Add(idParam);

                // Each distinct positive identity Id from the rewritten assignments is visited
                // once; the 0 left by an unresolved placeholder is skipped.
                foreach (var cid in assignments.Select(a => a.CentroidId).Where(id => id > 0).ToHashSet())
                {
                    idParam.Value = cid;
                    cmd.ExecuteNonQuery();
                }
            }

            transaction.Commit();
            _isDirty = true;
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
        }
        finally { _dbWriteLock.Release(); }
    }

    /// <summary>
    /// Folds every identity in mergeIds into survivorId: their faces and matched contacts move to
    /// the survivor, their ignored suggestions and identity rows are deleted, and the survivor gets
    /// an averaged embedding, a fresh crop and IsUserVerified = 1.
    /// </summary>
    public async Task MergeIdentitiesAsync(int survivorId, IEnumerable<int> mergeIds)
    {
        if (_memConnection == null) return;
        // Non-positive ids, duplicates and the survivor itself are removed; e.g. survivor 5 with
        // [5, 7, 7, 0, 9] leaves [7, 9]. Nothing happens if none remain or survivorId is not
        // positive.
        var cleanMergeIds = mergeIds.Where(id => id > 0 && id != survivorId).Distinct().ToList();
        if (cleanMergeIds.Count == 0 || survivorId <= 0) return;

        await _dbWriteLock.WaitAsync();
        try
        {
            using var transaction = _memConnection.BeginTransaction();
            try
            {
                var ids = string.Join(",", cleanMergeIds);
                var allEmbeddings = new List<byte[]>();
                using (var fetchEmb = _memConnection.CreateCommand())
                {
                    fetchEmb.Transaction = transaction;
                    // Reads the survivor's embedding together with the merged ones before those
                    // rows are deleted; NULL embeddings are skipped.
                    fetchEmb.CommandText = $"SELECT RepresentativeEmbedding FROM Identities WHERE Id = @survivorId OR Id IN ({ids})";
                    fetchEmb.Parameters.AddWithValue("@survivorId", survivorId);
                    using var reader = await fetchEmb.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        if (!reader.IsDBNull(0)) allEmbeddings.Add((byte[])reader.GetValue(0));
                    }
                }
                
                // Each identity counts equally whatever its face count: the survivor plus two
                // merged identities gives each vector a weight of one third.
                var newEmbedding = AverageMultipleEmbeddings(allEmbeddings);

                using var updateCmd = _memConnection.CreateCommand();
                updateCmd.Transaction = transaction;
                // Faces move before the identity rows are deleted, and the crop query at the end
                // runs after both, so it chooses among the survivor's own and inherited faces.
                updateCmd.CommandText = $"UPDATE Faces SET IdentityId = @survivorId WHERE IdentityId IN ({ids})";
                updateCmd.Parameters.AddWithValue("@survivorId", survivorId);
                await updateCmd.ExecuteNonQueryAsync();

                using var updateContactsCmd = _memConnection.CreateCommand();
                updateContactsCmd.Transaction = transaction;
                // Contacts matched to a merged identity are repointed to the survivor instead of
                // keeping an Id whose row is deleted below.
                updateContactsCmd.CommandText = $"UPDATE Contacts SET MatchedIdentityId = @survivorId WHERE MatchedIdentityId IN ({ids})";
                updateContactsCmd.Parameters.AddWithValue("@survivorId", survivorId);
                await updateContactsCmd.ExecuteNonQueryAsync();

                using var delIgnoredCmd = _memConnection.CreateCommand();
                delIgnoredCmd.Transaction = transaction;
                // Ignored suggestions of the merged identities are deleted, not carried over to
                // the survivor.
                delIgnoredCmd.CommandText = $"DELETE FROM IgnoredFaceSuggestions WHERE IdentityId IN ({ids})";
                await delIgnoredCmd.ExecuteNonQueryAsync();

                using var delCmd = _memConnection.CreateCommand();
                delCmd.Transaction = transaction;
                delCmd.CommandText = $"DELETE FROM Identities WHERE Id IN ({ids})";
                await delCmd.ExecuteNonQueryAsync();

                using var updateSurvivorCmd = _memConnection.CreateCommand();
                updateSurvivorCmd.Transaction = transaction;
                updateSurvivorCmd.CommandText = @"
                        UPDATE Identities 
                        SET BestFaceCrop = (
                            SELECT FaceCrop FROM Faces 
                            WHERE IdentityId = @survivorId AND FaceCrop IS NOT NULL 
                            ORDER BY QualityScore DESC LIMIT 1
                        ),
                        RepresentativeEmbedding = @emb,
                        IsUserVerified = 1
                        WHERE Id = @survivorId";
                updateSurvivorCmd.Parameters.AddWithValue("@survivorId", survivorId);
                // An empty average, which occurs when no identity had an embedding, is stored as
                // NULL.
                updateSurvivorCmd.Parameters.AddWithValue("@emb", newEmbedding.Length > 0 ? newEmbedding : (object)DBNull.Value);
                await updateSurvivorCmd.ExecuteNonQueryAsync();

                transaction.Commit();
                _isDirty = true;
            }
            catch { transaction.Rollback(); throw; }
        }
        finally { _dbWriteLock.Release(); }
    }
}
