/*
 * Extends CacheService with two jobs: rechecking event-album geography and storing sign-in
 * profiles. The audit holds `_dbWriteLock` while it works on `_memConnection`. It reads every
 * PhotoCache row into a path-keyed map and every EventAlbums row into a list. For each album it
 * recomputes a centroid, radius and location label from the album's photos, then writes only the
 * rows that differ, all in one transaction. The profile methods read and write the Profiles table
 * through `_globalConnection`. SaveProfileAsync retries a failed save once after moving a corrupt
 * database aside and reopening a fresh one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;

namespace PhotoOrganizerAI.Services
{
    public partial class CacheService : IDisposable
    {
        /// <summary>
        /// Returns how many albums were rewritten. It returns 0 when there is no in-memory
        /// connection, when there are no albums, or when an exception escapes the transaction
        /// block. The lock is held across both reads and the writes, so no other writer guarded by
        /// it can change PhotoCache or EventAlbums mid-audit.
        /// </summary>
        public virtual async Task<int> AuditAndCorrectAlbumCentroidsAndLocationsAsync(string? scanFolder = null, System.Threading.CancellationToken ct = default)
        {
            // Without an in-memory connection the method returns before taking the lock, so there
            // is nothing to release.
            if (_memConnection == null) return 0;
            // The wait happens before the try block. A cancelled wait throws to the caller, and
            // the finally block never releases a lock that was not acquired.
            await _dbWriteLock.WaitAsync(ct);

            try
            {
                // Step 1: Load all photos and their GPS coordinates into a mapping to calculate centroids
                var photoGeoMap = new Dictionary<string, (double? lat, double? lon, string? loc)>(StringComparer.OrdinalIgnoreCase);
                // The map compares keys ignoring case, so album JSON paths match PhotoCache paths
                // regardless of casing. If two rows differ only by case, the row read last wins.
                using (var photoCmd = _memConnection.CreateCommand())
                {
                    photoCmd.CommandText = "SELECT FilePath, Latitude, Longitude, LocationName FROM PhotoCache";
                    using var photoReader = await photoCmd.ExecuteReaderAsync(ct);
                    while (await photoReader.ReadAsync(ct))
                    {
                        string path = photoReader.GetString(0);
                        // A photo without GPS stays in the map with null coordinates, so its
                        // location name still counts toward the album label.
                        double? lat = photoReader.IsDBNull(1) ? null : photoReader.GetDouble(1);
                        double? lon = photoReader.IsDBNull(2) ? null : photoReader.GetDouble(2);
                        string? loc = photoReader.IsDBNull(3) ? null : photoReader.GetString(3);
                        photoGeoMap[path] = (lat, lon, loc);
                    }
                }

                // Step 2: Load all albums
                var albumsToAudit = new List<(long Id, string AlbumName, string PhotosJson, double? Lat, double? Lon, double? Radius, string Loc)>();
                // NULL album names, JSON and locations become empty strings. Because a recomputed
                // empty label then equals a stored NULL, such rows are not rewritten on label
                // grounds alone.
                using (var photoCmd = _memConnection.CreateCommand())
                {
                    photoCmd.CommandText = "SELECT Id, AlbumName, PhotosJson, CentroidLatitude, CentroidLongitude, GeoFenceRadiusMeters, DominantLocationName FROM EventAlbums";
                    using var photoReader = await photoCmd.ExecuteReaderAsync(ct);
                    while (await photoReader.ReadAsync(ct))
                    {
                        long id = photoReader.GetInt64(0);
                        string name = photoReader.IsDBNull(1) ? string.Empty : photoReader.GetString(1);
                        string json = photoReader.IsDBNull(2) ? string.Empty : photoReader.GetString(2);
                        double? lat = photoReader.IsDBNull(3) ? null : photoReader.GetDouble(3);
                        double? lon = photoReader.IsDBNull(4) ? null : photoReader.GetDouble(4);
                        double? rad = photoReader.IsDBNull(5) ? null : photoReader.GetDouble(5);
                        string loc = photoReader.IsDBNull(6) ? string.Empty : photoReader.GetString(6);
                        albumsToAudit.Add((id, name, json, lat, lon, rad, loc));
                    }
                }

                // Returning here still runs the finally block, so the lock is released.
                if (albumsToAudit.Count == 0) return 0;

                int updatedCount = 0;
                // All updates share one transaction, so a failure part-way discards every update
                // made in this pass.
                using (var tx = _memConnection.BeginTransaction())
                {
                    try
                    {
                        using var photoCmd = _memConnection.CreateCommand();
                        photoCmd.Transaction = tx;
                        photoCmd.CommandText = @"
                            UPDATE EventAlbums 
                            SET CentroidLatitude = @lat, CentroidLongitude = @lon, GeoFenceRadiusMeters = @radius, DominantLocationName = @loc
                            WHERE Id = @id";

                        // The parameters are created once and reused for every album; only their
                        // values change per row.
                        var pLat = photoCmd.Parameters.Add("@lat", SqliteType.Real);
                        var pLon = photoCmd.Parameters.Add("@lon", SqliteType.Real);
                        var pRadius = photoCmd.Parameters.Add("@radius", SqliteType.Real);
                        var pLoc = photoCmd.Parameters.Add("@loc", SqliteType.Text);
                        var pId = photoCmd.Parameters.Add("@id", SqliteType.Integer);

                        foreach (var album in albumsToAudit)
                        {
                            // Cancellation stops work on the remaining albums.
                            if (ct.IsCancellationRequested) break;
                            if (string.IsNullOrWhiteSpace(album.PhotosJson)) continue;

                            var photoPaths = new List<string>();
                            try
                            {
                                // Only a JSON array is parsed; any other text yields no paths and
                                // the album is skipped. Each element may be a plain string path or
                                // an object carrying a FilePath property; other element kinds are
                                // ignored.
                                if (album.PhotosJson.TrimStart().StartsWith("["))
                                {
                                    using var doc = System.Text.Json.JsonDocument.Parse(album.PhotosJson);
                                    foreach (var el in doc.RootElement.EnumerateArray())
                                    {
                                        if (el.ValueKind == System.Text.Json.JsonValueKind.String)
                                        {
                                            var p = el.GetString();
                                            if (!string.IsNullOrEmpty(p)) photoPaths.Add(p!);
                                        }
                                        else if (el.ValueKind == System.Text.Json.JsonValueKind.Object && el.TryGetProperty("FilePath", out var fpEl))
                                        {
                                            var p = fpEl.GetString();
                                            if (!string.IsNullOrEmpty(p)) photoPaths.Add(p!);
                                        }
                                    }
                                }
                            }
                            catch (Exception exParse)
                            {
                                // A parse failure is logged only at debug level. Paths collected
                                // before the failing element are kept, and an album with none is
                                // skipped below.
                                _logger.LogDebug(exParse, "Failed to parse PhotosJson for album {Id}", album.Id);
                            }

                            if (photoPaths.Count == 0) continue;

                            // Names in `generic` never become part of the label. For example,
                            // photos named "Beach", "Lisbon" and "lisbon " give the single label
                            // "Lisbon".
                            var gpsPoints = new List<(double lat, double lon, string loc)>();
                            var nonGenericLocs = new List<string>();
                            var generic = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Unknown", "Unresolved", "Scenic Spot", "Office", "Event Hall", "Seaside", "Mountains", "Beach", "None" };

                            foreach (var p in photoPaths)
                            {
                                // Paths missing from PhotoCache contribute neither coordinates nor
                                // names.
                                if (photoGeoMap.TryGetValue(p, out var geo))
                                {
                                    if (geo.lat.HasValue && geo.lon.HasValue)
                                    {
                                        gpsPoints.Add((geo.lat.Value, geo.lon.Value, geo.loc ?? string.Empty));
                                    }
                                    if (!string.IsNullOrWhiteSpace(geo.loc))
                                    {
                                        string cleanLoc = geo.loc.Trim();
                                        // Names are trimmed and deduplicated ignoring case,
                                        // keeping first-seen order, so the label lists locations
                                        // in the order the album JSON gives its photos.
                                        if (!generic.Contains(cleanLoc) && !nonGenericLocs.Contains(cleanLoc, StringComparer.OrdinalIgnoreCase))
                                        {
                                            nonGenericLocs.Add(cleanLoc);
                                        }
                                    }
                                }
                            }

                            double? newLat = null;
                            double? newLon = null;
                            double? newRadius = null;
                            string newDominantLoc = string.Empty;

                            if (gpsPoints.Count > 0)
                            {
                                // The centroid is the plain arithmetic mean of the latitudes and
                                // of the longitudes.
                                double centroidLat = gpsPoints.Average(g => g.lat);
                                double centroidLon = gpsPoints.Average(g => g.lon);

                                // `maxRadius` is the largest distance in kilometres from the
                                // centroid to any photo, as computed by
                                // `EventAlbum.CalculateDistanceKm`.
                                double maxRadius = 0;
                                foreach (var pt in gpsPoints)
                                {
                                    double dist = EventAlbum.CalculateDistanceKm(centroidLat, centroidLon, pt.lat, pt.lon);
                                    if (dist > maxRadius) maxRadius = dist;
                                }

                                // Every pair of points is compared, so the cost grows with the
                                // square of the number of geotagged photos. A single point gives a
                                // pairwise distance of 0.
                                double maxPairwiseDistance = 0;
                                for (int i = 0; i < gpsPoints.Count; i++)
                                {
                                    for (int j = i + 1; j < gpsPoints.Count; j++)
                                    {
                                        double dist = EventAlbum.CalculateDistanceKm(gpsPoints[i].lat, gpsPoints[i].lon, gpsPoints[j].lat, gpsPoints[j].lon);
                                        if (dist > maxPairwiseDistance) maxPairwiseDistance = dist;
                                    }
                                }

                                // Check if photos are widely scattered (> 5km spread)
                                if (maxRadius > 5.0 || maxPairwiseDistance > 5.0)
                                {
                                    // Once either spread exceeds 5 km, the album gets no centroid
                                    // or geofence, and the label lists up to several places
                                    // instead.
                                    newLat = null;
                                    newLon = null;
                                    newRadius = null;
                                    // It is a widely scattered event album. Assign a multi-location list.
                                    if (nonGenericLocs.Count == 1)
                                    {
                                        // With one name, the label is that name; with two, "A &
                                        // B"; with three or four, "A • B • C".
                                        newDominantLoc = nonGenericLocs[0];
                                    }
                                    else if (nonGenericLocs.Count == 2)
                                    {
                                        newDominantLoc = $"{nonGenericLocs[0]} & {nonGenericLocs[1]}";
                                    }
                                    else if (nonGenericLocs.Count > 2 && nonGenericLocs.Count <= 4)
                                    {
                                        newDominantLoc = string.Join(" • ", nonGenericLocs);
                                    }
                                    else if (nonGenericLocs.Count > 4)
                                    {
                                        // With five names A to E, the label is "A • B • C (+2
                                        // more)", since 5 − 3 = 2.
                                        newDominantLoc = $"{string.Join(" • ", nonGenericLocs.Take(3))} (+{nonGenericLocs.Count - 3} more)";
                                    }
                                    else
                                    {
                                        newDominantLoc = string.Empty;
                                    }
                                }
                                else
                                {
                                    // Nearby photos: assign centroid and bounding radius
                                    newLat = centroidLat;
                                    newLon = centroidLon;
                                    // Floor radius to 100 meters
                                    newRadius = Math.Max(100.0, maxRadius * 1000.0);
                                    // The radius is stored in metres with a 100 m floor: 0.04 km
                                    // becomes 40 m, raised to 100, while 2.5 km becomes 2500. With
                                    // no non-generic names the stored label is kept, even if it is
                                    // a generic one.
                                    newDominantLoc = nonGenericLocs.Count > 0 ? nonGenericLocs[0] : (album.Loc ?? string.Empty);
                                }
                            }
                            else
                            {
                                // No photo coordinates, check if location name needs correction
                                newLat = null;
                                newLon = null;
                                newRadius = null;
                                // Albums without any geotagged photo lose their centroid and
                                // radius, but can still have their label corrected from photo
                                // location names.
                                newDominantLoc = nonGenericLocs.Count > 0 ? nonGenericLocs[0] : (album.Loc ?? string.Empty);
                            }

                            // Compare with what's stored in DB; update DB only if something changed
                            bool isChanged = album.Lat != newLat || album.Lon != newLon || album.Radius != newRadius || album.Loc != newDominantLoc;
                            // Coordinates and radius are compared with exact double equality, and
                            // null equals null. A recomputed value that differs even slightly from
                            // the stored one counts as a change.
                            if (isChanged)
                            {
                                // Null values are written as DBNull, so the column is cleared to
                                // SQL NULL rather than left unchanged.
                                pLat.Value = (object?)newLat ?? System.DBNull.Value;
                                pLon.Value = (object?)newLon ?? System.DBNull.Value;
                                pRadius.Value = (object?)newRadius ?? System.DBNull.Value;
                                pLoc.Value = (object?)newDominantLoc ?? System.DBNull.Value;
                                pId.Value = album.Id;

                                await photoCmd.ExecuteNonQueryAsync(ct);
                                updatedCount++;
                            }
                        }

                        // The dirty flag is raised only when at least one row changed, so a pass
                        // with no changes leaves `_isDirty` as it was.
                        await tx.CommitAsync(ct);
                        if (updatedCount > 0)
                        {
                            _isDirty = true;
                            _logger.LogInformation("AuditAndCorrectAlbumCentroidsAndLocationsAsync: Corrected {Count} event albums in database.", updatedCount);
                        }
                    }
                    catch (Exception exTx)
                    {
                        // The transaction is disposed without a commit, and the count accumulated
                        // so far is still returned.
                        _logger.LogError(exTx, "Transaction failed during album centroid audit and correction");
                    }

                    return updatedCount;
                }
            }
            catch (Exception exMain)
            {
                // Failures during the two initial reads end here with 0; the lock is released by
                // the finally block below.
                _logger.LogError(exMain, "Failed to audit and correct album centroids and locations");
                return 0;
            }
            finally
            {
                _dbWriteLock.Release();
            }
        }

        /// <summary>
        /// Returns every profile, or an empty list when the global connection is not open. Columns
        /// are read by position, so the SELECT column order must match the ordinals used below.
        /// LastActive is read with GetDateTime, and a NULL becomes DateTime.MinValue.
        /// </summary>
        public async Task<List<Profile>> GetProfilesAsync()
        {
            var profiles = new List<Profile>();
            if (_globalConnection == null) return profiles;

            using var cmd = _globalConnection.CreateCommand();
            cmd.CommandText = "SELECT Id, Provider, ProviderAccountId, Email, DisplayName, FirstName, LastName, ProfilePictureUrl, ProfilePictureBytes, EncryptedToken, LastActive, EncryptedRefreshToken, TokenExpiry FROM Profiles";
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var profile = new Profile
                {
                    Id = reader.GetInt32(0),
                    Provider = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                    ProviderAccountId = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                    Email = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                    DisplayName = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                    FirstName = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                    LastName = reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
                    ProfilePictureUrl = reader.IsDBNull(7) ? string.Empty : reader.GetString(7),
                    LastActive = reader.IsDBNull(10) ? DateTime.MinValue : reader.GetDateTime(10),
                    EncryptedRefreshToken = reader.IsDBNull(11) ? null : (byte[])reader.GetValue(11),
                    TokenExpiry = reader.IsDBNull(12) ? null : reader.GetDateTime(12)
                };
                // Picture and token blobs are cast straight to byte arrays and stay null when the
                // column is NULL.
                if (!reader.IsDBNull(8)) profile.ProfilePictureBytes = (byte[])reader.GetValue(8);
                if (!reader.IsDBNull(9)) profile.EncryptedToken = (byte[])reader.GetValue(9);
                profiles.Add(profile);
            }
            return profiles;
        }

        /// <summary>
        /// Returns the profile with the latest LastActive, or null when the connection is missing
        /// or the table is empty. LIMIT 2 reads at most two rows, and only the first is returned.
        /// </summary>
        public async Task<Profile?> GetLastActiveProfileAsync()
        {
            if (_globalConnection == null) return null;

            using var cmd = _globalConnection.CreateCommand();
            cmd.CommandText = "SELECT Id, Provider, ProviderAccountId, Email, DisplayName, FirstName, LastName, ProfilePictureUrl, ProfilePictureBytes, EncryptedToken, LastActive, EncryptedRefreshToken, TokenExpiry FROM Profiles ORDER BY LastActive DESC LIMIT 2";
            using var reader = await cmd.ExecuteReaderAsync();

            var profiles = new List<Profile>();
            while (await reader.ReadAsync())
            {
                var profile = new Profile
                {
                    Id = reader.GetInt32(0),
                    Provider = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                    ProviderAccountId = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                    Email = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                    DisplayName = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                    FirstName = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                    LastName = reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
                    ProfilePictureUrl = reader.IsDBNull(7) ? string.Empty : reader.GetString(7),
                    ProfilePictureBytes = reader.IsDBNull(8) ? null : (byte[])reader.GetValue(8),
                    EncryptedToken = reader.IsDBNull(9) ? null : (byte[])reader.GetValue(9),
                    EncryptedRefreshToken = reader.IsDBNull(11) ? null : (byte[])reader.GetValue(11),
                    TokenExpiry = reader.IsDBNull(12) ? null : reader.GetDateTime(12),
                    LastActive = reader.IsDBNull(10) ? DateTime.MinValue : (DateTime.TryParse(reader.GetString(10), out var dt) ? dt : DateTime.MinValue)
                };
                // Unlike GetProfilesAsync, LastActive is read here as text and parsed; text that
                // does not parse becomes DateTime.MinValue instead of throwing.
                profiles.Add(profile);
            }

            if (profiles.Count == 0) return null;

            return profiles[0];
        }

        /// <summary>
        /// The retry is triggered either by SQLite's CORRUPT or NOTADB error codes or by an
        /// exception message containing "malformed", "corrupt" or "not a database".
        /// </summary>
        public async Task SaveProfileAsync(Profile profile)
        {
            try
            {
                await SaveProfileCoreAsync(profile);
            }
            catch (Exception ex) when (
                (ex is SqliteException sqlEx && (sqlEx.SqliteErrorCode == SQLitePCL.raw.SQLITE_CORRUPT || sqlEx.SqliteErrorCode == SQLitePCL.raw.SQLITE_NOTADB)) ||
                ex.Message.Contains("malformed", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("corrupt", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("not a database", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogError(ex, "SaveProfileAsync: Profiles.db is malformed at runtime — self-healing and retrying.");
                try
                {
                    // The connection is disposed, the pools are cleared and finalizers are run so
                    // that no handle keeps the file open while it is moved.
                    _globalConnection?.Dispose();
                    _globalConnection = null;
                    SqliteConnection.ClearAllPools();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();

                    // Move corrupted DB aside
                    if (!string.IsNullOrEmpty(_globalDbPath) && System.IO.File.Exists(_globalDbPath))
                    {
                        // The backup name adds a UTC timestamp to the path; a backup with the same
                        // name is overwritten.
                        string backup = _globalDbPath + $".corrupt_backup_{DateTime.UtcNow:yyyyMMdd_HHmmss}";
                        System.IO.File.Move(_globalDbPath, backup, overwrite: true);
                        _logger.LogWarning("SaveProfileAsync: Corrupt Profiles.db backed up to {Backup}", backup);
                    }
                    // The -wal and -shm sidecar files are deleted so the fresh database does not
                    // start with journal state left over from the corrupt file.
                    if (System.IO.File.Exists(_globalDbPath + "-wal")) System.IO.File.Delete(_globalDbPath + "-wal");
                    if (System.IO.File.Exists(_globalDbPath + "-shm")) System.IO.File.Delete(_globalDbPath + "-shm");

                    // Recreate fresh DB
                    if (!string.IsNullOrEmpty(_globalDbPath))
                        await OpenAndSetupGlobalDbAsync(_globalDbPath);
                }
                catch (Exception repairEx)
                {
                    // A failed repair is only logged. The event is still raised and the save
                    // retried, and an exception from that retry reaches the caller.
                    _logger.LogError(repairEx, "SaveProfileAsync: Failed to self-heal corrupt Profiles.db.");
                }

                OnDatabaseCorruptionDetected?.Invoke("Profiles database was corrupted and has been reset. A backup was created. Your library data is safe.");
                // The retry runs only once; a second corruption error propagates without another
                // repair.
                await SaveProfileCoreAsync(profile);
            }
        }
    }
}
