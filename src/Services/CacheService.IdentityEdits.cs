/*
 * Edits the face-identity tables through the in-memory SQLite connection: it merges identities
 * that share a name or email, moves faces onto or off an identity, and resets an identity's
 * representative embedding. It also finds faces near an embedding by cosine distance. Each public
 * method returns early when _memConnection is null and waits on _dbWriteLock around its database
 * work, including the read-only similarity search. Most writes then set _isDirty so the changes
 * get flushed to disk. AutoMergeSimilarFacesAsync chains the other methods: it reads the centroid,
 * searches for close faces, assigns them, then recomputes the centroid.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using OpenCvSharp;

namespace PhotoOrganizerAI.Services;

public partial class CacheService : IDisposable
{
    // ── Consolidation & Same-Name Detection Logic ────────────────────
    public async Task<(int mergedCount, int peopleCount, List<string> mergedNames)> MergeSameNameIdentitiesAsync()
    {
        // Returns (0, 0, empty) without touching the lock when there is no connection. The tuple
        // holds the number of identities deleted, the number of groups that survived, and the
        // distinct surviving names.
        if (_memConnection == null) return (0, 0, new List<string>());
        await _dbWriteLock.WaitAsync();
        try
        {
            // A single transaction covers every group, so a failure anywhere rolls back all merges
            // made so far, not just the current group.
            using var tx = _memConnection.BeginTransaction();
            try
            {
                var identities = new List<(int Id, string Name, string Email, string Phone, bool IsVerified, int FaceCount)>();
                using (var fetchCmd = _memConnection.CreateCommand())
                {
                    fetchCmd.Transaction = tx;
                    // Only named identities take part; blank names and the placeholder "unknown
                    // person" (any case, trimmed) are excluded. NULL email and phone come back as
                    // empty strings, so the reader never sees DBNull. FaceCount is computed per
                    // identity here, before any faces are moved.
                    fetchCmd.CommandText = @"
                            SELECT i.Id, 
                                   COALESCE(i.Name, ''), 
                                   COALESCE(i.EmailAddress, ''), 
                                   COALESCE(i.PhoneNumber, ''), 
                                   COALESCE(i.IsUserVerified, 0),
                                   (SELECT COUNT(*) FROM Faces f WHERE f.IdentityId = i.Id) AS FaceCount
                            FROM Identities i
                            WHERE i.Name IS NOT NULL 
                              AND TRIM(i.Name) != '' 
                              AND LOWER(TRIM(i.Name)) != 'unknown person';";

                    using var reader = await fetchCmd.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        int id = reader.GetInt32(0);
                        // Values are trimmed so that "Ann " and "ann" compare equal in the
                        // case-insensitive name match below.
                        string n = reader.GetString(1).Trim();
                        string e = reader.GetString(2).Trim();
                        string p = reader.GetString(3).Trim();
                        bool verified = reader.GetInt32(4) != 0;
                        int faceCount = reader.GetInt32(5);
                        identities.Add((id, n, e, p, verified, faceCount));
                    }
                }

                // With zero or one identity there is nothing to pair, but the transaction is still
                // committed before returning.
                if (identities.Count <= 1)
                {
                    tx.Commit();
                    return (0, 0, new List<string>());
                }

                // 1. Establish Union-Find disjoint set parents
                int N = identities.Count;
                // Union-find over list positions, not database ids: parent[i] == i marks a root.
                var parent = new int[N];
                for (int i = 0; i < N; i++) parent[i] = i;

                int Find(int i)
                {
                    if (parent[i] == i) return i;
                    // Path compression: every node on the path is re-pointed directly at the root.
                    // Later Find calls on the same members are then a single step.
                    return parent[i] = Find(parent[i]);
                }

                void Union(int i, int j)
                {
                    int rootI = Find(i);
                    int rootJ = Find(j);
                    // The first set's root is attached under the second's. No rank is kept, so the
                    // resulting tree shape depends on pair order, but the final grouping does not.
                    if (rootI != rootJ) parent[rootI] = rootJ;
                }

                // 2. Identify overlapping Names or Emails
                for (int i = 0; i < N; i++)
                {
                    // Every pair is compared once, O(N²). Matches are transitive through Union: A
                    // "Ann" and B "ann" share a name, and B and C "Bob" share an email. All three
                    // then end up in one group even though A and C match on nothing.
                    for (int j = i + 1; j < N; j++)
                    {
                        bool nameMatch = string.Equals(identities[i].Name, identities[j].Name, StringComparison.OrdinalIgnoreCase);
                        // Two blank emails are not treated as a match. Otherwise every identity
                        // without an email would collapse into one group.
                        bool emailMatch = !string.IsNullOrWhiteSpace(identities[i].Email) &&
                                          !string.IsNullOrWhiteSpace(identities[j].Email) &&
                                          string.Equals(identities[i].Email, identities[j].Email, StringComparison.OrdinalIgnoreCase);

                        if (nameMatch || emailMatch)
                        {
                            Union(i, j);
                        }
                    }
                }

                // 3. Group the identities by their root parent
                var groups = new Dictionary<int, List<(int Id, string Name, string Email, string Phone, bool Verified, int Faces)>>();
                for (int i = 0; i < N; i++)
                {
                    // Find is called again per element so that each entry is keyed by its fully
                    // compressed root.
                    int root = Find(i);
                    if (!groups.ContainsKey(root)) groups[root] = new List<(int, string, string, string, bool, int)>();
                    groups[root].Add(identities[i]);
                }

                int totalMerged = 0;
                int peopleCount = 0;
                var mergedNames = new List<string>();

                foreach (var group in groups.Values)
                {
                    // Singleton groups have no duplicates and are left untouched, including their
                    // verified flag and embedding.
                    if (group.Count <= 1) continue; // No duplicates

                    // Explicit survivor selection: pick highest FaceCount -> IsUserVerified -> lowest Id
                    var ordered = group
                        .OrderByDescending(x => x.Faces)
                        .ThenByDescending(x => x.Verified)
                        .ThenBy(x => x.Id)
                        .ToList();

                    // Ordering picks the survivor. Example: with faces 12/12/5, the verified one
                    // of the two 12s wins. If both are verified or both unverified, the lower Id
                    // wins.
                    var survivor = ordered[0];
                    // Every other member's Id goes into a comma-separated list that is spliced
                    // into the IN (...) clauses below. The values are ints taken from the first
                    // query.
                    var sourceIds = ordered.Skip(1).Select(x => x.Id).ToList();
                    string idsStr = string.Join(",", sourceIds);

                    // Gather embeddings to average properly
                    var allEmbeddings = new List<byte[]>();
                    // Embeddings are read before the source identities are deleted further down,
                    // because deleting first would lose them. Identities with a NULL embedding are
                    // simply skipped.
                    using (var fetchCmd = _memConnection.CreateCommand())
                    {
                        fetchCmd.Transaction = tx;
                        fetchCmd.CommandText = $"SELECT RepresentativeEmbedding FROM Identities WHERE Id = @survivorId OR Id IN ({idsStr})";
                        fetchCmd.Parameters.AddWithValue("@survivorId", survivor.Id);
                        using var reader = await fetchCmd.ExecuteReaderAsync();
                        while (await reader.ReadAsync())
                        {
                            if (!reader.IsDBNull(0))
                            {
                                allEmbeddings.Add((byte[])reader.GetValue(0));
                            }
                        }
                    }

                    // Calculate consensus centroid
                    byte[] newEmbedding = AverageMultipleEmbeddings(allEmbeddings);

                    // Reassign Faces
                    using (var fetchCmd = _memConnection.CreateCommand())
                    {
                        // Faces are moved before the survivor update so that the BestFaceCrop
                        // subquery later sees the merged faces as well.
                        fetchCmd.Transaction = tx;
                        fetchCmd.CommandText = $"UPDATE Faces SET IdentityId = @survivorId WHERE IdentityId IN ({idsStr})";
                        fetchCmd.Parameters.AddWithValue("@survivorId", survivor.Id);
                        await fetchCmd.ExecuteNonQueryAsync();
                    }

                    // Reassign Contacts
                    using (var fetchCmd = _memConnection.CreateCommand())
                    {
                        fetchCmd.Transaction = tx;
                        fetchCmd.CommandText = $"UPDATE Contacts SET MatchedIdentityId = @survivorId WHERE MatchedIdentityId IN ({idsStr})";
                        fetchCmd.Parameters.AddWithValue("@survivorId", survivor.Id);
                        await fetchCmd.ExecuteNonQueryAsync();
                    }

                    // Delete orphaned ignored suggestions
                    using (var fetchCmd = _memConnection.CreateCommand())
                    {
                        fetchCmd.Transaction = tx;
                        // Ignored suggestions for the deleted identities are dropped, not moved to
                        // the survivor.
                        fetchCmd.CommandText = $"DELETE FROM IgnoredFaceSuggestions WHERE IdentityId IN ({idsStr})";
                        await fetchCmd.ExecuteNonQueryAsync();
                    }

                    // Delete old redundant identities
                    using (var fetchCmd = _memConnection.CreateCommand())
                    {
                        fetchCmd.Transaction = tx;
                        // Only runs after faces and contacts have been repointed, so no Faces or
                        // Contacts row is left referring to a deleted Id.
                        fetchCmd.CommandText = $"DELETE FROM Identities WHERE Id IN ({idsStr})";
                        await fetchCmd.ExecuteNonQueryAsync();
                    }

                    // Update Survivor with improved details

                    // Name: survivor's own, or first non-empty in the group
                    string bestName = !string.IsNullOrWhiteSpace(survivor.Name)
                        ? survivor.Name
                        : group.Where(x => !string.IsNullOrWhiteSpace(x.Name)).FirstOrDefault().Name;

                    // Email: survivor's own, or first non-empty in the group
                    string bestEmail;
                    // The first query already filtered out blank names, so survivor.Name is always
                    // non-empty and the fallback in the name expression is never taken. Email and
                    // phone can be empty, however.
                    bool survivorHasEmail = !string.IsNullOrWhiteSpace(survivor.Email);
                    if (survivorHasEmail)
                    {
                        bestEmail = survivor.Email;
                    }
                    else
                    {
                        // FirstOrDefault on a tuple yields a default tuple whose Email is null
                        // when no member has one. The ?? "" turns that into an empty string
                        // instead of null.
                        bestEmail = group.Where(x => !string.IsNullOrWhiteSpace(x.Email)).FirstOrDefault().Email ?? "";
                    }

                    // Phone: survivor's own, or first non-empty in the group
                    string bestPhone;
                    bool survivorHasPhone = !string.IsNullOrWhiteSpace(survivor.Phone);
                    if (survivorHasPhone)
                    {
                        bestPhone = survivor.Phone;
                    }
                    else
                    {
                        // Same fallback for phone. The group is in its original order, not
                        // survivor order, so the first non-empty phone is the one from the lowest
                        // list position.
                        bestPhone = group.Where(x => !string.IsNullOrWhiteSpace(x.Phone)).FirstOrDefault().Phone ?? "";
                    }

                    using (var fetchCmd = _memConnection.CreateCommand())
                    {
                        fetchCmd.Transaction = tx;
                        // BestFaceCrop becomes the highest-QualityScore non-null crop among all
                        // faces now on the survivor, or NULL if none exists. The merged identity
                        // is also marked as user-verified.
                        fetchCmd.CommandText = @"
                                UPDATE Identities 
                                SET Name = @name,
                                    EmailAddress = @email,
                                    PhoneNumber = @phone,
                                    BestFaceCrop = (
                                        SELECT FaceCrop FROM Faces 
                                        WHERE IdentityId = @survivorId AND FaceCrop IS NOT NULL 
                                        ORDER BY QualityScore DESC LIMIT 1
                                    ),
                                    RepresentativeEmbedding = @emb,
                                    IsUserVerified = 1
                                WHERE Id = @survivorId;";
                        fetchCmd.Parameters.AddWithValue("@survivorId", survivor.Id);
                        fetchCmd.Parameters.AddWithValue("@name", bestName);
                        fetchCmd.Parameters.AddWithValue("@email", bestEmail);
                        fetchCmd.Parameters.AddWithValue("@phone", bestPhone);
                        // If the averaged embedding comes back empty, for example because no
                        // member had one, the column is set to NULL rather than to a zero-length
                        // blob.
                        fetchCmd.Parameters.AddWithValue("@emb", newEmbedding.Length > 0 ? (object)newEmbedding : DBNull.Value);
                        await fetchCmd.ExecuteNonQueryAsync();
                    }

                    // Example: a group of 3 adds 2 to totalMerged and 1 to peopleCount.
                    totalMerged += sourceIds.Count;
                    peopleCount++;
                    // Names are de-duplicated case-insensitively before being returned.
                    if (!mergedNames.Contains(bestName, StringComparer.OrdinalIgnoreCase))
                    {
                        mergedNames.Add(bestName);
                    }
                }

                tx.Commit();
                // Set only after a successful commit, so a rolled-back merge does not trigger a
                // flush.
                _isDirty = true; // Flip dirty bit so changes flush to disk!
                _logger?.LogInformation("MergeSameNameIdentitiesAsync: Successfully consolidated {Merged} duplicate clusters across {People} people.", totalMerged, peopleCount);
                return (totalMerged, peopleCount, mergedNames);
            }
            catch (Exception ex)
            {
                // Rolls back every group in this call before rethrowing to the caller.
                tx.Rollback();
                _logger?.LogError(ex, "MergeSameNameIdentitiesAsync failed");
                throw;
            }
        }
        finally
        {
            _dbWriteLock.Release();
        }
    }

    // ── Database Write Methods (Controlled Access) ───────────────────────────

    public async Task AssignFacesToIdentityAsync(int identityId, IEnumerable<int> faceIds)
    {
        // An empty faceIds returns before taking the lock. faceIds is enumerated twice (Any and
        // Join), so a lazily built sequence runs twice.
        if (_memConnection == null || !faceIds.Any()) return;
        await _dbWriteLock.WaitAsync();
        try
        {
            using var tx = _memConnection.BeginTransaction();
            try
            {
                string idsStr = string.Join(",", faceIds);
                using var updateCmd = _memConnection.CreateCommand();
                updateCmd.Transaction = tx;
                // Face ids are joined into the IN list. The target identity is a parameter. Ids
                // that do not exist are ignored by the UPDATE.
                updateCmd.CommandText = $"UPDATE Faces SET IdentityId = @identityId WHERE Id IN ({idsStr})";
                updateCmd.Parameters.AddWithValue("@identityId", identityId);
                await updateCmd.ExecuteNonQueryAsync();
                tx.Commit();
                _isDirty = true;
            }
            catch
            {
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
    /// Overwrites all three fields together; nulls are stored as empty strings. An unknown id
    /// updates no rows but still sets _isDirty.
    /// </summary>
    public async Task UpdateIdentityDetailsAsync(int id, string name, string emailAddress, string phoneNumber)
    {
        if (_memConnection == null) return;
        await _dbWriteLock.WaitAsync();
        try
        {
            using var cmd = _memConnection.CreateCommand();
            cmd.CommandText = "UPDATE Identities SET Name = @name, EmailAddress = @email, PhoneNumber = @phone WHERE Id = @id";
            cmd.Parameters.AddWithValue("@name", name ?? string.Empty);
            cmd.Parameters.AddWithValue("@email", emailAddress ?? string.Empty);
            cmd.Parameters.AddWithValue("@phone", phoneNumber ?? string.Empty);
            cmd.Parameters.AddWithValue("@id", id);
            await cmd.ExecuteNonQueryAsync();
            _isDirty = true;
        }
        finally
        {
            _dbWriteLock.Release();
        }
    }

    /// <summary>
    /// Detaches a single face by setting IdentityId to NULL; the identity's embedding is not
    /// recomputed here.
    /// </summary>
    public async Task RemoveFaceFromIdentityAsync(int faceId)
    {
        if (_memConnection == null) return;
        await _dbWriteLock.WaitAsync();
        try
        {
            using var cmd = _memConnection.CreateCommand();
            cmd.CommandText = "UPDATE Faces SET IdentityId = NULL WHERE Id = @faceId";
            cmd.Parameters.AddWithValue("@faceId", faceId);
            await cmd.ExecuteNonQueryAsync();
            _isDirty = true;
        }
        finally
        {
            _dbWriteLock.Release();
        }
    }

    public async Task<int> RemoveAllOutliersFromIdentityAsync(int identityId, double outlierThreshold = 0.4)
    {
        // Returns 0 for non-positive ids without waiting on the lock.
        if (_memConnection == null || identityId <= 0) return 0;
        await _dbWriteLock.WaitAsync();
        try
        {
            // Step 1: Extract the official centroid (RepresentativeEmbedding) for this person
            byte[]? centroid = null;
            using (var cmdCentroid = _memConnection.CreateCommand())
            {
                cmdCentroid.CommandText = "SELECT RepresentativeEmbedding FROM Identities WHERE Id = @id;";
                cmdCentroid.Parameters.AddWithValue("@id", identityId);
                var result = await cmdCentroid.ExecuteScalarAsync();
                if (result != null && result != DBNull.Value)
                {
                    centroid = (byte[])result;
                }
            }

            // With no stored centroid there is nothing to measure against, so no faces are
            // removed.
            if (centroid == null || centroid.Length == 0)
            {
                return 0;
            }

            // Step 2: Scan faces located in this person's group
            var outlierFaceIds = new List<int>();
            using (var cmdCentroid = _memConnection.CreateCommand())
            {
                cmdCentroid.CommandText = "SELECT Id, Embedding FROM Faces WHERE IdentityId = @id AND Embedding IS NOT NULL;";
                cmdCentroid.Parameters.AddWithValue("@id", identityId);
                using var reader = await cmdCentroid.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    int faceId = reader.GetInt32(0);
                    byte[] embedB = (byte[])reader.GetValue(1);
                    // Faces whose embedding length differs from the centroid get distance 1.0 from
                    // CalculateCosineDistance. With the default threshold they are therefore
                    // counted as outliers.
                    double distance = CalculateCosineDistance(centroid, embedB);
                    
                    // True outliers have a distance greater than the mild consensus threshold
                    if (distance > outlierThreshold)
                    {
                        outlierFaceIds.Add(faceId);
                    }
                }
            }

            if (outlierFaceIds.Count == 0)
            {
                return 0;
            }

            // Step 3: Safely un-assign these outlier faces in a transaction
            using (var tx = _memConnection.BeginTransaction())
            {
                try
                {
                    // Ids come from the scan above, which ran outside the transaction. Only the
                    // UPDATE is transactional.
                    string idsStr = string.Join(",", outlierFaceIds);
                    using (var cmdCentroid = _memConnection.CreateCommand())
                    {
                        cmdCentroid.Transaction = tx;
                        cmdCentroid.CommandText = $"UPDATE Faces SET IdentityId = NULL WHERE Id IN ({idsStr});";
                        await cmdCentroid.ExecuteNonQueryAsync();
                        tx.Commit();
                        _isDirty = true;
                    }
                    // Returns the number of faces unassigned. RepresentativeEmbedding is left
                    // unchanged; UpdateIdentityCentroidAsync recomputes it.
                    return outlierFaceIds.Count;
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }
        }
        finally
        {
            _dbWriteLock.Release();
        }
    }

    public async Task SetIdentityMainPictureAsync(int identityId, int faceId)
    {
        if (_memConnection == null) return;
        await _dbWriteLock.WaitAsync();
        try
        {
            using var cmd = _memConnection.CreateCommand();
            // Both columns are copied from the chosen face. If faceId matches no row, both
            // subqueries yield NULL and the identity's crop and embedding are cleared.
            cmd.CommandText = @"
                    UPDATE Identities 
                    SET BestFaceCrop = (SELECT FaceCrop FROM Faces WHERE Id = @faceId),
                        RepresentativeEmbedding = (SELECT Embedding FROM Faces WHERE Id = @faceId)
                    WHERE Id = @id";
            cmd.Parameters.AddWithValue("@faceId", faceId);
            cmd.Parameters.AddWithValue("@id", identityId);
            await cmd.ExecuteNonQueryAsync();
            _isDirty = true;
        }
        finally
        {
            _dbWriteLock.Release();
        }
    }

    private double CalculateCosineDistance(byte[] emb1, byte[] emb2)
    {
        // Missing, empty or differently sized inputs return 1.0, which the callers treat as too
        // far to match.
        if (emb1 == null || emb2 == null || emb1.Length == 0 || emb2.Length == 0 || emb1.Length != emb2.Length)
        {
            return 1.0;
        }

        // Each blob is reinterpreted in place as 32-bit floats. A 512-byte blob gives 128 values;
        // trailing bytes that do not fill a whole float are dropped.
        var vec1 = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(emb1);
        var vec2 = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(emb2);

        double dot = 0, mag1 = 0, mag2 = 0;
        for (int i = 0; i < vec1.Length; i++)
        {
            double a = vec1[i], b = vec2[i];
            dot += a * b; mag1 += a * a; mag2 += b * b;
        }

        // A zero vector would divide by zero, so it is reported as distance 1.0 instead.
        if (mag1 == 0 || mag2 == 0) return 1.0;
        double cosSim = dot / (Math.Sqrt(mag1) * Math.Sqrt(mag2));
        // The result lies in 0..2: identical direction gives 0, orthogonal gives 1, and opposite
        // gives 2.
        return 1.0 - cosSim;
    }

    /// <summary>
    /// Rebuilds RepresentativeEmbedding from every face that currently has an embedding. Unlike the
    /// other writes, this method does not set _isDirty.
    /// </summary>
    public async Task UpdateIdentityCentroidAsync(int identityId)
    {
        if (_memConnection == null) return;
        await _dbWriteLock.WaitAsync();
        try
        {
            var embeddings = new List<byte[]>();
            using (var cmd = _memConnection.CreateCommand())
            {
                cmd.CommandText = "SELECT Embedding FROM Faces WHERE IdentityId = @id AND Embedding IS NOT NULL";
                cmd.Parameters.AddWithValue("@id", identityId);
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    embeddings.Add((byte[])reader.GetValue(0));
                }
            }

            // If the identity has no embedded faces, the existing centroid is kept rather than
            // cleared.
            if (embeddings.Count > 0)
            {
                // Recalculate the average vector (consensus centroid)
                byte[] newEmbedding = AverageMultipleEmbeddings(embeddings);
                using (var cmd = _memConnection.CreateCommand())
                {
                    cmd.CommandText = "UPDATE Identities SET RepresentativeEmbedding = @embed WHERE Id = @id";
                    cmd.Parameters.AddWithValue("@id", identityId);
                    cmd.Parameters.AddWithValue("@embed", newEmbedding);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }
        finally
        {
            _dbWriteLock.Release();
        }
    }

    /// <summary>
    /// With no connection, centroid stays null and the method returns 0 after the lock is released.
    /// </summary>
    public async Task<int> AutoMergeSimilarFacesAsync(int identityId, double threshold = 0.4)
    {
        byte[]? centroid = null;
        await _dbWriteLock.WaitAsync();
        try
        {
            if (_memConnection != null)
            {
                using (var cmd = _memConnection.CreateCommand())
                {
                    cmd.CommandText = "SELECT RepresentativeEmbedding FROM Identities WHERE Id = @id";
                    cmd.Parameters.AddWithValue("@id", identityId);
                    var result = await cmd.ExecuteScalarAsync();
                    if (result != null && result != DBNull.Value)
                    {
                        centroid = (byte[])result;
                    }
                }
            }
        }
        finally
        {
            // The lock is released before the calls below, each of which waits on _dbWriteLock
            // itself.
            _dbWriteLock.Release();
        }

        if (centroid == null) return 0;

        // Up to 100 faces within threshold that are not already on this identity and not in its
        // ignored suggestions.
        var similarFaces = await GetSimilarFacesAsync(centroid, identityId, threshold, 100);
        if (similarFaces.Count == 0) return 0;

        var faceIds = similarFaces.Select(f => f.Id).ToList();
        await AssignFacesToIdentityAsync(identityId, faceIds);
        // The centroid is recomputed after assignment so that it includes the newly added faces.
        // Each step takes the lock separately, so other writes can interleave between them.
        await UpdateIdentityCentroidAsync(identityId);

        return faceIds.Count;
    }

    public async Task<List<DetectedFace>> GetSimilarFacesAsync(byte[] anchorEmbedding, int currentIdentityId, double maxDistance = 0.5, int limit = 50)
    {
        var results = new List<DetectedFace>();
        // A null or empty anchor returns an empty list without querying.
        if (_memConnection == null || anchorEmbedding == null || anchorEmbedding.Length == 0) return results;

        await _dbWriteLock.WaitAsync();
        try
        {
            using var cmd = _memConnection.CreateCommand();
            // IdentityId IS NULL is tested explicitly, because NULL != @id evaluates to NULL in
            // SQL and would drop unassigned faces. Faces the user dismissed for this identity are
            // excluded.
            cmd.CommandText = @"
                    SELECT Id, PhotoPath, BoundingBox, Embedding, FaceCrop, QualityScore, EmotionLabel, AgeGroup 
                    FROM Faces 
                    WHERE (IdentityId IS NULL OR IdentityId != @id)
                      AND Id NOT IN (SELECT FaceId FROM IgnoredFaceSuggestions WHERE IdentityId = @id)
                    ORDER BY QualityScore DESC";
            cmd.Parameters.AddWithValue("@id", currentIdentityId);

            using var reader = await cmd.ExecuteReaderAsync();
            var candidates = new List<(DetectedFace Face, double Dist)>();

            // Every row is loaded and scored in memory; the limit applies only after all
            // candidates have been collected.
            while (await reader.ReadAsync())
            {
                // Rows without an embedding cannot be scored and are skipped.
                if (!reader.IsDBNull(3))
                {
                    byte[] embeddingBytes = (byte[])reader.GetValue(3);
                    double dist = CalculateCosineDistance(anchorEmbedding, embeddingBytes);

                    if (dist <= maxDistance)
                    {
                        // Missing quality becomes 0.0, and missing emotion or age labels both
                        // default to "Neutral".
                        var face = new DetectedFace
                        {
                            Id = reader.GetInt32(0),
                            PhotoPath = reader.GetString(1),
                            QualityScore = reader.IsDBNull(5) ? 0.0 : reader.GetDouble(5),
                            EmotionLabel = reader.IsDBNull(6) ? "Neutral" : reader.GetString(6),
                            AgeGroup = reader.IsDBNull(7) ? "Neutral" : reader.GetString(7)
                        };

                        // The box is stored as "x,y,w,h". Any other shape or an unparsable part
                        // leaves BoundingBox at its default.
                        string boxStr = reader.GetString(2);
                        var parts = boxStr.Split(',');
                        if (parts.Length == 4 &&
                            double.TryParse(parts[0], out double x) &&
                            double.TryParse(parts[1], out double y) &&
                            double.TryParse(parts[2], out double w) &&
                            double.TryParse(parts[3], out double h))
                        {
                            // Rect takes integer coordinates
                            face.BoundingBox = new Rect((int)x, (int)y, (int)w, (int)h);
                        }

                        face.Embedding = embeddingBytes;
                        if (!reader.IsDBNull(4))
                        {
                            face.FaceCropBytes = (byte[])reader.GetValue(4);
                        }

                        candidates.Add((face, dist));
                    }
                }
            }

            // Results are sorted by distance, nearest first. OrderBy is stable, so faces at equal
            // distance keep the QualityScore-descending order from the SQL query.
            var sorted = candidates.OrderBy(c => c.Dist).Take(limit);
            foreach (var c in sorted) results.Add(c.Face);
        }
        finally
        {
            _dbWriteLock.Release();
        }

        return results;
    }
}
