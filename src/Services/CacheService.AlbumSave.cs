/*
 * Maps SQLite cache rows to PhotoScore objects and writes an in-memory album tree back to the
 * EventAlbums table as a diff. ReadScore reads the required score columns directly and wraps the
 * optional columns (date, subject, EXIF, location, scene type) in try blocks, so a missing or
 * unreadable column gives a default instead of failing the row. SaveAlbumsAsync holds _dbWriteLock
 * for its whole run and loads the stored albums for the folder and active profile, keyed by GUID.
 * It then walks the given albums depth-first, updating changed rows, inserting new ones and
 * deleting rows whose GUID was not visited. The transaction is committed and _isDirty set only
 * when at least one write or delete happened.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Models;

namespace PhotoOrganizerAI.Services;

public partial class CacheService : IDisposable
{
    /// <summary>
    /// FilePath and FileSizeBytes come from the FileInfo, not the row. Required columns are read
    /// outside any try, so a missing or null required column throws to the caller.
    /// </summary>
    internal static PhotoScore ReadScore(SqliteDataReader r, FileInfo fi)
    {
        // Default date is the file's last-write time in UTC. It is kept when DateTaken is null,
        // unparseable, or the column lookup throws.
        var dateTaken = fi.LastWriteTimeUtc;
        try
        {
            var dCol = r.GetOrdinal("DateTaken");
            // RoundtripKind keeps the kind written in the string, so "2021-05-03T10:00:00Z" parses
            // as a UTC DateTime rather than being shifted to local time.
            if (!r.IsDBNull(dCol) && DateTime.TryParse(r.GetString(dCol), null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsedDate))
            {
                dateTaken = parsedDate;
            }
        } catch (Exception ex) { App.Logger?.LogTrace(ex, "Optional DateTaken column read failed or not present in SQLite cache record"); }

        // Stays an empty string, not null, when no subject is stored.
        string detectedSubject = string.Empty;
        try
        {
            var sCol = r.GetOrdinal("DetectedSubject");
            if (!r.IsDBNull(sCol)) detectedSubject = r.GetString(sCol);
        } catch (Exception ex) { App.Logger?.LogTrace(ex, "Optional DetectedSubject column read failed or not present in SQLite cache record"); }

        // These fields stay null when nothing is stored or the columns cannot be read.
        string? cameraMake = null, cameraModel = null, aperture = null, focalLength = null, shutterSpeed = null, locationName = null;
        int? iso = null;
        double? latitude = null, longitude = null;

        // One try covers all the EXIF and location columns. If one lookup throws, for example
        // Aperture, the columns after it are not read and stay null, while the ones before it keep
        // their values.
        try
        {
            var camMakeCol = r.GetOrdinal("CameraMake");
            if (!r.IsDBNull(camMakeCol)) cameraMake = r.GetString(camMakeCol);

            var camModelCol = r.GetOrdinal("CameraModel");
            if (!r.IsDBNull(camModelCol)) cameraModel = r.GetString(camModelCol);

            var apertureCol = r.GetOrdinal("Aperture");
            if (!r.IsDBNull(apertureCol)) aperture = r.GetString(apertureCol);

            var focalLenCol = r.GetOrdinal("FocalLength");
            if (!r.IsDBNull(focalLenCol)) focalLength = r.GetString(focalLenCol);

            var expTimeCol = r.GetOrdinal("ShutterSpeed");
            if (!r.IsDBNull(expTimeCol)) shutterSpeed = r.GetString(expTimeCol);

            // ISO is read as a 32-bit integer; latitude and longitude below are read as doubles.
            var isoCol = r.GetOrdinal("ISO");
            if (!r.IsDBNull(isoCol)) iso = r.GetInt32(isoCol);

            var latCol = r.GetOrdinal("Latitude");
            if (!r.IsDBNull(latCol)) latitude = r.GetDouble(latCol);

            var lonCol = r.GetOrdinal("Longitude");
            if (!r.IsDBNull(lonCol)) longitude = r.GetDouble(lonCol);

            var locCol = r.GetOrdinal("LocationName");
            if (!r.IsDBNull(locCol)) locationName = r.GetString(locCol);
        }
        catch (Exception ex) { App.Logger?.LogTrace(ex, "Optional EXIF/Location columns read failed or not present in SQLite cache record"); }

        // PerceptualHash is stored as a signed 64-bit integer and cast back to ulong, which keeps
        // the bit pattern. A hash above long.MaxValue therefore comes back from a negative stored
        // value. IsUserKeep, IsLowResolution and IsGrainy are true only when the stored integer is
        // exactly 1, and Status is cast straight from its integer.
        return new PhotoScore
        {
            FilePath = fi.FullName,
            FileSizeBytes = fi.Length,
            OverallScore = r.GetDouble(r.GetOrdinal("OverallScore")),
            SharpnessScore = r.GetDouble(r.GetOrdinal("SharpnessScore")),
            FocusScore = r.GetDouble(r.GetOrdinal("FocusScore")),
            ExposureScore = r.GetDouble(r.GetOrdinal("ExposureScore")),
            CompositionScore = r.GetDouble(r.GetOrdinal("CompositionScore")),
            FaceQualityScore = r.GetDouble(r.GetOrdinal("FaceQualityScore")),
            EyeOpenScore = r.GetDouble(r.GetOrdinal("EyeOpenScore")),
            SmileScore = r.GetDouble(r.GetOrdinal("SmileScore")),
            HasFaces = r.GetBoolean(r.GetOrdinal("HasFaces")),
            FaceCount = r.GetInt32(r.GetOrdinal("FaceCount")),
            Status = (PhotoStatus)r.GetInt32(r.GetOrdinal("Status")),
            PerceptualHash = (ulong)r.GetInt64(r.GetOrdinal("PerceptualHash")),
            DuplicateGroupId = r.IsDBNull(r.GetOrdinal("DuplicateGroupId")) ? null : r.GetString(r.GetOrdinal("DuplicateGroupId")),
            IsBestInGroup = r.GetBoolean(r.GetOrdinal("IsBestInGroup")),
            Width = r.GetInt32(r.GetOrdinal("Width")),
            Height = r.GetInt32(r.GetOrdinal("Height")),
            IsUserKeep = r.GetInt32(r.GetOrdinal("IsUserKeep")) == 1,
            IsLowResolution = r.GetInt32(r.GetOrdinal("IsLowResolution")) == 1,
            IsGrainy = r.GetInt32(r.GetOrdinal("IsGrainy")) == 1,
            SceneType = TryReadSceneType(r),
            DateTaken = dateTaken,
            DetectedSubject = detectedSubject,
            CameraMake = cameraMake,
            CameraModel = cameraModel,
            Aperture = aperture,
            FocalLength = focalLength,
            ShutterSpeed = shutterSpeed,
            ISO = iso,
            Latitude = latitude,
            Longitude = longitude,
            LocationName = locationName
        };
    }

    /// <summary>
    /// Returns SceneType.None when the value is null or the lookup or read throws; otherwise the
    /// stored integer is cast directly to the enum.
    /// </summary>
    private static SceneType TryReadSceneType(SqliteDataReader r)
    {
        try
        {
            var ord = r.GetOrdinal("SceneType");
            return r.IsDBNull(ord) ? SceneType.None : (SceneType)r.GetInt32(ord);
        }
        catch (Exception ex)
        {
            App.Logger?.LogTrace(ex, "SceneType column read fallback");
            return SceneType.None;
        }
    }

    /// <summary>
    /// Any exception is logged and swallowed, so the caller gets no failure signal. Album objects
    /// get their Id and Version updated as a side effect.
    /// </summary>
    public virtual async Task SaveAlbumsAsync(string scanFolder, List<EventAlbum> albums, bool skipFlush = false)
    {

        // With no in-memory connection, nothing is saved and the lock is never taken.
        if (_memConnection == null) return;
        // Serialises this write with other users of _dbWriteLock. The finally block releases it on
        // every path after this point.
        await _dbWriteLock.WaitAsync();
        try
        {
            // A Microsoft.Data.Sqlite transaction disposed without commit is rolled back. That
            // covers both the no-change path and any exception part-way through.
            using var tx = _memConnection.BeginTransaction();

            // Stored state per album GUID, used to decide between skip, update and insert, and
            // later to find rows to delete.
            var existingDbAlbums = new Dictionary<string, (long Id, string Name, string Range, string Dest, long? ParentId, string PhotosJson, bool IsExpanded, double? CLat, double? CLon, double? GeoRadius, string DomLocName, string ClusterName, bool IsSpatial)>();
            using (var getCmd = _memConnection.CreateCommand())
            {
                getCmd.Transaction = tx;
                // Only rows for this scan folder and the active profile are loaded, so albums of
                // other folders or profiles are never compared or deleted here.
                getCmd.CommandText = "SELECT Id, AlbumGuid, AlbumName, DateRangeText, DestinationFolderPath, ParentAlbumId, PhotosJson, IsExpanded, CentroidLatitude, CentroidLongitude, GeoFenceRadiusMeters, DominantLocationName, ClusterEventName, IsSpatiotemporalEvent FROM EventAlbums WHERE ScanFolder = @folder AND ProfileId = @pid";
                getCmd.Parameters.AddWithValue("@folder", scanFolder);
                getCmd.Parameters.AddWithValue("@pid", ActiveProfileId);
                using (var reader = await getCmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var id = reader.GetInt64(0);
                        // Null columns are read as empty strings. Rows with an empty GUID are
                        // skipped below, so this method never updates or deletes them.
                        var guid = reader.IsDBNull(1) ? "" : reader.GetString(1);
                        var name = reader.IsDBNull(2) ? "" : reader.GetString(2);
                        var range = reader.IsDBNull(3) ? "" : reader.GetString(3);
                        var dest = reader.IsDBNull(4) ? "" : reader.GetString(4);
                        var parentId = reader.IsDBNull(5) ? (long?)null : reader.GetInt64(5);
                        var photosJson = reader.IsDBNull(6) ? "" : reader.GetString(6);
                        // A null IsExpanded reads as false, but a null IsSpatiotemporalEvent
                        // (below) reads as true.
                        var isExpanded = reader.FieldCount > 7 && !reader.IsDBNull(7) ? reader.GetInt32(7) == 1 : false;
                        double? cLat = reader.FieldCount > 8 && !reader.IsDBNull(8) ? reader.GetDouble(8) : null;
                        double? cLon = reader.FieldCount > 9 && !reader.IsDBNull(9) ? reader.GetDouble(9) : null;
                        double? geoRadius = reader.FieldCount > 10 && !reader.IsDBNull(10) ? reader.GetDouble(10) : null;
                        var domLocName = reader.FieldCount > 11 && !reader.IsDBNull(11) ? reader.GetString(11) : "";
                        var clusterName = reader.FieldCount > 12 && !reader.IsDBNull(12) ? reader.GetString(12) : "";
                        var isSpatial = reader.FieldCount > 13 && !reader.IsDBNull(13) ? reader.GetInt32(13) == 1 : true;
                        if (!string.IsNullOrEmpty(guid))
                        {
                            // If two rows share a GUID, the one read last is the one kept.
                            existingDbAlbums[guid] = (id, name, range, dest, parentId, photosJson, isExpanded, cLat, cLon, geoRadius, domLocName, clusterName, isSpatial);
                        }
                    }
                }
            }

            // The insert and update commands are built once with typed parameters, and only their
            // values change per album. The trailing SELECT last_insert_rowid() returns the new row
            // Id through ExecuteScalar.
            using var insertAlbumCmd = _memConnection.CreateCommand();
            insertAlbumCmd.Transaction = tx;
            insertAlbumCmd.CommandText = @"
                            INSERT INTO EventAlbums (ScanFolder, AlbumName, DateRangeText, DestinationFolderPath, ParentAlbumId, AlbumGuid, PhotosJson, IsExpanded, ProfileId, CentroidLatitude, CentroidLongitude, GeoFenceRadiusMeters, DominantLocationName, ClusterEventName, IsSpatiotemporalEvent)
                            VALUES (@folder, @name, @range, @dest, @parentId, @guid, @photosJson, @isExpanded, @pid, @cLat, @cLon, @geoRadius, @domLoc, @clusterName, @isSpatial);
                            SELECT last_insert_rowid();";
            var pInsFolder = insertAlbumCmd.Parameters.Add("@folder", SqliteType.Text);
            var pInsName = insertAlbumCmd.Parameters.Add("@name", SqliteType.Text);
            var pInsRange = insertAlbumCmd.Parameters.Add("@range", SqliteType.Text);
            var pInsDest = insertAlbumCmd.Parameters.Add("@dest", SqliteType.Text);
            var pInsParentId = insertAlbumCmd.Parameters.Add("@parentId", SqliteType.Integer);
            var pInsGuid = insertAlbumCmd.Parameters.Add("@guid", SqliteType.Text);
            var pInsPhotosJson = insertAlbumCmd.Parameters.Add("@photosJson", SqliteType.Text);
            var pInsIsExpanded = insertAlbumCmd.Parameters.Add("@isExpanded", SqliteType.Integer);
            // The profile Id is fixed for the whole call, so every inserted album belongs to
            // ActiveProfileId.
            insertAlbumCmd.Parameters.AddWithValue("@pid", ActiveProfileId);
            var pInsLat = insertAlbumCmd.Parameters.Add("@cLat", SqliteType.Real);
            var pInsLon = insertAlbumCmd.Parameters.Add("@cLon", SqliteType.Real);
            var pInsRadius = insertAlbumCmd.Parameters.Add("@geoRadius", SqliteType.Real);
            var pInsDomLoc = insertAlbumCmd.Parameters.Add("@domLoc", SqliteType.Text);
            var pInsClusterName = insertAlbumCmd.Parameters.Add("@clusterName", SqliteType.Text);
            var pInsIsSpatial = insertAlbumCmd.Parameters.Add("@isSpatial", SqliteType.Integer);

            using var updateAlbumCmd = _memConnection.CreateCommand();
            updateAlbumCmd.Transaction = tx;
            updateAlbumCmd.CommandText = @"
                            UPDATE EventAlbums SET AlbumName = @name, DateRangeText = @range, DestinationFolderPath = @dest, ParentAlbumId = @parentId, PhotosJson = @photosJson, IsExpanded = @isExpanded, CentroidLatitude = @cLat, CentroidLongitude = @cLon, GeoFenceRadiusMeters = @geoRadius, DominantLocationName = @domLoc, ClusterEventName = @clusterName, IsSpatiotemporalEvent = @isSpatial
                            WHERE Id = @id";
            var pUpdName = updateAlbumCmd.Parameters.Add("@name", SqliteType.Text);
            var pUpdRange = updateAlbumCmd.Parameters.Add("@range", SqliteType.Text);
            var pUpdDest = updateAlbumCmd.Parameters.Add("@dest", SqliteType.Text);
            var pUpdParentId = updateAlbumCmd.Parameters.Add("@parentId", SqliteType.Integer);
            var pUpdPhotosJson = updateAlbumCmd.Parameters.Add("@photosJson", SqliteType.Text);
            var pUpdIsExpanded = updateAlbumCmd.Parameters.Add("@isExpanded", SqliteType.Integer);
            var pUpdLat = updateAlbumCmd.Parameters.Add("@cLat", SqliteType.Real);
            var pUpdLon = updateAlbumCmd.Parameters.Add("@cLon", SqliteType.Real);
            var pUpdRadius = updateAlbumCmd.Parameters.Add("@geoRadius", SqliteType.Real);
            var pUpdDomLoc = updateAlbumCmd.Parameters.Add("@domLoc", SqliteType.Text);
            var pUpdClusterName = updateAlbumCmd.Parameters.Add("@clusterName", SqliteType.Text);
            var pUpdIsSpatial = updateAlbumCmd.Parameters.Add("@isSpatial", SqliteType.Integer);
            var pUpdId = updateAlbumCmd.Parameters.Add("@id", SqliteType.Integer);

            // validGuids collects every visited GUID, sub-albums included, and decides which
            // stored rows survive. hasChanges decides whether the transaction is committed.
            var validGuids = new HashSet<string>();
            bool hasChanges = false;

            // Recursive local function. The parent's row is looked up or written before its
            // children are visited, so album.Id is known when it is passed as their ParentAlbumId.
            async Task ProcessAlbum(EventAlbum album, long? parentId)
            {
                // Version is incremented on every visit, even when nothing is written.
                album.Version++;
                var albumGuidStr = album.AlbumGuid.ToString();
                validGuids.Add(albumGuidStr);

                // A precomputed CachedPhotosJson takes precedence. Otherwise the list of file paths is
                // serialised, so the comparison below is an exact string match on that JSON.
                var photosJson = album.CachedPhotosJson ?? JsonSerializer.Serialize(album.Photos.Select(p => p.FilePath).ToList());

                // Centroids are compared exactly, and two nulls count as equal. Radius uses a 0.01
                // tolerance with null treated as 0: stored 150.0 against 150.004 differs by 0.004
                // and counts as unchanged, and null against 0.005 also counts as unchanged.
                // Location and cluster names map a null on the album side to "" to match how nulls
                // were read.
                if (existingDbAlbums.TryGetValue(albumGuidStr, out var db) &&
                    db.Name == album.Name &&
                    db.Range == album.DateRangeText &&
                    db.Dest == album.DestinationFolderPath &&
                    db.ParentId == parentId &&
                    db.PhotosJson == photosJson &&
                    db.IsExpanded == album.IsExpanded &&
                    db.CLat == album.CentroidLatitude &&
                    db.CLon == album.CentroidLongitude &&
                    Math.Abs((db.GeoRadius ?? 0.0) - (album.GeoFenceRadiusMeters ?? 0.0)) < 0.01 &&
                    db.DomLocName == (album.DominantLocationName ?? string.Empty) &&
                    db.ClusterName == (album.ClusterEventName ?? string.Empty) &&
                    db.IsSpatial == album.IsSpatiotemporalEvent)
                {
                    // Unchanged album -> skip update
                    pUpdId.Value = db.Id;
                    // The stored Id is copied so sub-albums can reference this album as their
                    // parent.
                    album.Id = db.Id;
                }
                else
                {
                    // Any mismatch, or a GUID not yet stored, leads to a write and therefore a
                    // commit.
                    hasChanges = true;
                    // Looked up again to tell an update (GUID stored but fields differ) from an
                    // insert (GUID not stored).
                    if (existingDbAlbums.TryGetValue(albumGuidStr, out db))
                    {
                        pUpdId.Value = db.Id;
                        album.Id = db.Id;
                        // Null album fields are written as DBNull so the column holds SQL NULL.
                        // When the row is read back, these columns come in as empty strings.
                        pUpdName.Value = album.Name ?? (object)DBNull.Value;
                        pUpdRange.Value = album.DateRangeText ?? (object)DBNull.Value;
                        pUpdDest.Value = album.DestinationFolderPath ?? (object)DBNull.Value;
                        pUpdParentId.Value = parentId.HasValue ? parentId.Value : (object)DBNull.Value;
                        pUpdPhotosJson.Value = photosJson;
                        pUpdIsExpanded.Value = album.IsExpanded ? 1 : 0;
                        pUpdLat.Value = album.CentroidLatitude.HasValue ? album.CentroidLatitude.Value : (object)DBNull.Value;
                        pUpdLon.Value = album.CentroidLongitude.HasValue ? album.CentroidLongitude.Value : (object)DBNull.Value;
                        pUpdRadius.Value = album.GeoFenceRadiusMeters.HasValue ? album.GeoFenceRadiusMeters.Value : (object)DBNull.Value;
                        pUpdDomLoc.Value = album.DominantLocationName ?? (object)DBNull.Value;
                        pUpdClusterName.Value = album.ClusterEventName ?? (object)DBNull.Value;
                        pUpdIsSpatial.Value = album.IsSpatiotemporalEvent ? 1 : 0;
                        await updateAlbumCmd.ExecuteNonQueryAsync();
                    }
                    else
                    {
                        pInsFolder.Value = scanFolder;
                        pInsName.Value = album.Name ?? (object)DBNull.Value;
                        pInsRange.Value = album.DateRangeText ?? (object)DBNull.Value;
                        pInsDest.Value = album.DestinationFolderPath ?? (object)DBNull.Value;
                        pInsParentId.Value = parentId.HasValue ? parentId.Value : (object)DBNull.Value;
                        pInsGuid.Value = albumGuidStr;
                        pInsPhotosJson.Value = photosJson;
                        pInsIsExpanded.Value = album.IsExpanded ? 1 : 0;
                        pInsLat.Value = album.CentroidLatitude.HasValue ? album.CentroidLatitude.Value : (object)DBNull.Value;
                        pInsLon.Value = album.CentroidLongitude.HasValue ? album.CentroidLongitude.Value : (object)DBNull.Value;
                        pInsRadius.Value = album.GeoFenceRadiusMeters.HasValue ? album.GeoFenceRadiusMeters.Value : (object)DBNull.Value;
                        pInsDomLoc.Value = album.DominantLocationName ?? (object)DBNull.Value;
                        pInsClusterName.Value = album.ClusterEventName ?? (object)DBNull.Value;
                        pInsIsSpatial.Value = album.IsSpatiotemporalEvent ? 1 : 0;
                        // The scalar is the new row Id from last_insert_rowid(). It is stored on
                        // the album before its children are processed.
                        album.Id = Convert.ToInt64(await insertAlbumCmd.ExecuteScalarAsync());
                    }
                }

                // Sub-albums are processed depth-first, in list order, right after their parent.
                if (album.SubAlbums != null)
                {
                    foreach (var sub in album.SubAlbums)
                    {
                        // Children get the Id just set on the parent, whether it was found,
                        // updated or newly inserted.
                        await ProcessAlbum(sub, album.Id);
                    }
                }
            }

            foreach (var album in albums)
            {
                await ProcessAlbum(album, null);
            }

            // GUIDs stored for this folder and profile that appeared nowhere in the given tree, at
            // any depth.
            var toDelete = existingDbAlbums.Keys.Except(validGuids).ToList();
            if (toDelete.Count > 0)
            {
                hasChanges = true;
                using var delCmd = _memConnection.CreateCommand();
                delCmd.Transaction = tx;
                // The delete matches on GUID alone, so any row with that GUID is removed whatever
                // its ScanFolder or ProfileId.
                delCmd.CommandText = "DELETE FROM EventAlbums WHERE AlbumGuid = @guid";
                var pDelGuid = delCmd.Parameters.Add("@guid", SqliteType.Text);
                foreach (var g in toDelete)
                {
                    pDelGuid.Value = g;
                    await delCmd.ExecuteNonQueryAsync();
                }
            }

            // With no changes, nothing is committed; the transaction is disposed at the end of the
            // try block and discarded.
            if (hasChanges)
            {
                await tx.CommitAsync();
                // The flag is set only after a successful commit.
                _isDirty = true;
            }
        }
        catch (Exception ex)
        {
            // Writes made before the failure are rolled back when the transaction is disposed. Ids
            // and Versions already set on album objects are not reverted.
            _logger.LogError(ex, "Failed to save albums to cache via Diff");
        }
        finally
        {
            // Runs on success and on failure, so the lock is released whenever it was taken.
            _dbWriteLock.Release();
        }
    }
}
