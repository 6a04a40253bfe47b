/*
 * Rebuilds the album tree for one scan folder and the active profile from the EventAlbums table of
 * the in-memory SQLite connection, and holds _dbWriteLock for the whole load. It first buffers the
 * rows into tuples. A blank AlbumGuid is replaced by a fresh one, and these are written back in
 * one transaction. Each album's photos are then resolved against the caller's allPhotosDict,
 * either from the PhotosJson column or, when that is blank, from the AlbumPhotos table. Albums are
 * linked to their parents by ParentAlbumId, geo-fences whose photos spread too far are cleared,
 * and only parentless albums are returned.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace PhotoOrganizerAI.Services
{
    public partial class CacheService : System.IDisposable
    {
        /// <summary>
        /// Any exception is logged and swallowed, so callers get an empty list, or a partial one if
        /// the failure comes in the last loop, instead of an error. Photos whose path is not a key
        /// of allPhotosDict are left out of every album.
        /// </summary>
        public virtual async Task<System.Collections.Generic.List<EventAlbum>> LoadAlbumsAsync(string scanFolder, System.Collections.Generic.Dictionary<string, PhotoScore> allPhotosDict)
        {
            var result = new System.Collections.Generic.List<EventAlbum>();
            // With no in-memory connection there is nothing to read, so an empty list comes back
            // without taking the lock.
            if (_memConnection == null) return result;

            // Taken before any command runs and released in the finally block, so the reads, the
            // GUID update and the per-album photo queries all run without another holder of
            // _dbWriteLock using the connection in between.
            await _dbWriteLock.WaitAsync();
            try
            {
                using var cmd = _memConnection.CreateCommand();
                cmd.CommandText = @"
                            SELECT Id, AlbumName, DateRangeText, DestinationFolderPath, ParentAlbumId, AlbumGuid, PhotosJson, IsExpanded, CentroidLatitude, CentroidLongitude, GeoFenceRadiusMeters, DominantLocationName, ClusterEventName, IsSpatiotemporalEvent
                            FROM EventAlbums
                            WHERE ScanFolder = @folder AND ProfileId = @pid";
                cmd.Parameters.AddWithValue("@folder", scanFolder);
                cmd.Parameters.AddWithValue("@pid", ActiveProfileId);

                // Rows are buffered here so the reader is closed before the GUID update and the
                // per-album AlbumPhotos queries run on the same connection.
                var allAlbums = new System.Collections.Generic.List<(long Id, string Name, string DateRangeText, string DestPath, long? ParentId, string Guid, string PhotosJson, bool IsExpanded, double? Lat, double? Lon, double? Radius, string Dom, string Cluster, bool IsSpatial)>();
                var newlyGeneratedGuids = new System.Collections.Generic.List<(long OldId, string NewGuid)>();

                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        long id = reader.GetInt64(0);
                        string guid = reader.IsDBNull(5) ? string.Empty : reader.GetString(5);
                        if (string.IsNullOrWhiteSpace(guid))
                        {
                            // A NULL, empty or whitespace AlbumGuid gets a new GUID in format N,
                            // which is 32 hex digits with no hyphens. The pair is kept so it can
                            // be written back below.
                            guid = System.Guid.NewGuid().ToString("N");
                            newlyGeneratedGuids.Add((id, guid));
                        }

                        // AlbumName, DateRangeText and DestinationFolderPath are read without a
                        // NULL check, so a NULL there throws and the outer catch returns an empty
                        // list. For NULL values, IsExpanded defaults to false, the three
                        // coordinates to null, the two names to empty and IsSpatiotemporalEvent to
                        // true.
                        allAlbums.Add((
                            id,
                            reader.GetString(1),
                            reader.GetString(2),
                            reader.GetString(3),
                            reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4),
                            guid,
                            reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
                            reader.FieldCount > 7 && !reader.IsDBNull(7) && reader.GetInt32(7) == 1,
                            reader.FieldCount > 8 && !reader.IsDBNull(8) ? reader.GetDouble(8) : (double?)null,
                            reader.FieldCount > 9 && !reader.IsDBNull(9) ? reader.GetDouble(9) : (double?)null,
                            reader.FieldCount > 10 && !reader.IsDBNull(10) ? reader.GetDouble(10) : (double?)null,
                            reader.FieldCount > 11 && !reader.IsDBNull(11) ? reader.GetString(11) : string.Empty,
                            reader.FieldCount > 12 && !reader.IsDBNull(12) ? reader.GetString(12) : string.Empty,
                            reader.FieldCount > 13 && !reader.IsDBNull(13) ? reader.GetInt32(13) == 1 : true
                        ));
                    }
                }

                // Backward compatibility check for albums created in previous app versions.
                if (allAlbums.Count == 0)
                {
                    // This runs only when the folder and profile filter matched nothing. It then
                    // also reads rows whose folder or profile column is empty, so albums saved
                    // without those columns filled in still load.
                    using var fallbackCmd = _memConnection.CreateCommand();
                    fallbackCmd.CommandText = @"
                                SELECT Id, AlbumName, DateRangeText, DestinationFolderPath, ParentAlbumId, AlbumGuid, PhotosJson, IsExpanded, CentroidLatitude, CentroidLongitude, GeoFenceRadiusMeters, DominantLocationName, ClusterEventName, IsSpatiotemporalEvent
                                FROM EventAlbums
                                WHERE (ScanFolder IS NULL OR ScanFolder = '' OR ScanFolder = @folder)
                                  AND (ProfileId IS NULL OR ProfileId = '' OR ProfileId = @pid)";
                    fallbackCmd.Parameters.AddWithValue("@folder", scanFolder);
                    fallbackCmd.Parameters.AddWithValue("@pid", ActiveProfileId);
                    // Rows are read with the same column order and defaults as in the first query,
                    // so the two loops must stay in step if a column is added.
                    using var reader = await fallbackCmd.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        long id = reader.GetInt64(0);
                        string guid = reader.IsDBNull(5) ? string.Empty : reader.GetString(5);
                        if (string.IsNullOrWhiteSpace(guid))
                        {
                            guid = System.Guid.NewGuid().ToString("N");
                            newlyGeneratedGuids.Add((id, guid));
                        }

                        allAlbums.Add((
                            id,
                            reader.GetString(1),
                            reader.GetString(2),
                            reader.GetString(3),
                            reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4),
                            guid,
                            reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
                            reader.FieldCount > 7 && !reader.IsDBNull(7) && reader.GetInt32(7) == 1,
                            reader.FieldCount > 8 && !reader.IsDBNull(8) ? reader.GetDouble(8) : (double?)null,
                            reader.FieldCount > 9 && !reader.IsDBNull(9) ? reader.GetDouble(9) : (double?)null,
                            reader.FieldCount > 10 && !reader.IsDBNull(10) ? reader.GetDouble(10) : (double?)null,
                            reader.FieldCount > 11 && !reader.IsDBNull(11) ? reader.GetString(11) : string.Empty,
                            reader.FieldCount > 12 && !reader.IsDBNull(12) ? reader.GetString(12) : string.Empty,
                            reader.FieldCount > 13 && !reader.IsDBNull(13) ? reader.GetInt32(13) == 1 : true
                        ));
                    }
                }

                // Persist auto-migrated GUIDs to database
                if (newlyGeneratedGuids.Count > 0)
                {
                    // All write-backs share one transaction. If any UPDATE fails, the error is
                    // logged, the uncommitted transaction is rolled back when disposed, and
                    // loading goes on with the new GUIDs held only in memory, so the next load
                    // generates different ones.
                    using var updateGuidTx = _memConnection.BeginTransaction();
                    try
                    {
                        using var fallbackCmd = _memConnection.CreateCommand();
                        fallbackCmd.Transaction = updateGuidTx;
                        fallbackCmd.CommandText = "UPDATE EventAlbums SET AlbumGuid = @guid WHERE Id = @id";
                        // The parameters are created once and rebound for each pair, so one
                        // command serves every row.
                        var pGuid = fallbackCmd.Parameters.Add("@guid", Microsoft.Data.Sqlite.SqliteType.Text);
                        var pId = fallbackCmd.Parameters.Add("@id", Microsoft.Data.Sqlite.SqliteType.Integer);
                        foreach (var pair in newlyGeneratedGuids)
                        {
                            pGuid.Value = pair.NewGuid;
                            pId.Value = pair.OldId;
                            await fallbackCmd.ExecuteNonQueryAsync();
                        }
                        await updateGuidTx.CommitAsync();
                        // _isDirty is set only after the commit succeeds.
                        _isDirty = true;
                    }
                    catch (System.Exception ex)
                    {
                        _logger.LogError(ex, "Failed to persist auto-migrated AlbumGuids during load");
                    }
                }

                var albumMap = new System.Collections.Generic.Dictionary<long, EventAlbum>();
                var relationships = new System.Collections.Generic.List<(long ChildId, long ParentId)>();

                foreach (var item in allAlbums)
                {
                    System.Collections.Generic.List<PhotoScore> albumPhotosList = new System.Collections.Generic.List<PhotoScore>();

                    // A non-blank PhotosJson is the album's only source of photos, and the
                    // AlbumPhotos table is read only when that column is NULL, empty or
                    // whitespace.
                    if (!string.IsNullOrWhiteSpace(item.PhotosJson))
                    {
                        try
                        {
                            // Text that does not start with '[' after leading whitespace gives no
                            // photos and no error. Example: ["a.jpg", {"FilePath": "b.jpg"}, 7]
                            // gives a.jpg, then b.jpg, if both are keys of allPhotosDict, and the
                            // number is skipped.
                            if (item.PhotosJson.TrimStart().StartsWith("["))
                            {
                                using var doc = JsonDocument.Parse(item.PhotosJson);
                                foreach (var element in doc.RootElement.EnumerateArray())
                                {
                                    string? filePath = null;
                                    if (element.ValueKind == JsonValueKind.String)
                                    {
                                        filePath = element.GetString();
                                    }
                                    else if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty("FilePath", out var pathProp))
                                    {
                                        filePath = pathProp.GetString();
                                    }

                                    // The lookup uses allPhotosDict's own key comparer. Unknown or
                                    // empty paths are dropped without logging, and the array order
                                    // is kept.
                                    if (!string.IsNullOrEmpty(filePath) && allPhotosDict.TryGetValue(filePath, out var photoScore))
                                    {
                                        albumPhotosList.Add(photoScore);
                                    }
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            // A document that fails to parse leaves the album empty, but a failure
                            // part way through the array keeps the photos added before it.
                            _logger.LogError(ex, "Failed to deserialize PhotosJson for AlbumId {Id}", item.Id);
                        }
                    }
                    else
                    {
                        // One query is run for each album without PhotosJson, and its paths are
                        // filtered through allPhotosDict in the same way.
                        using var photoCmd = _memConnection.CreateCommand();
                        photoCmd.CommandText = @"
                                        SELECT PhotoPath
                                        FROM AlbumPhotos
                                        WHERE AlbumId = @albumId";
                        photoCmd.Parameters.AddWithValue("@albumId", item.Id);
                        using var photoReader = await photoCmd.ExecuteReaderAsync();
                        while (await photoReader.ReadAsync())
                        {
                            string filePath = photoReader.GetString(0);
                            if (allPhotosDict.TryGetValue(filePath, out var photoScore))
                            {
                                albumPhotosList.Add(photoScore);
                            }
                        }
                    }

                    var album = new EventAlbum
                    {
                        Id = item.Id,
                        Name = item.Name,
                        AlbumGuid = item.Guid,
                        DestinationFolderPath = item.DestPath,
                        DateRangeText = item.DateRangeText,
                        Photos = new System.Collections.ObjectModel.ObservableCollection<PhotoScore>(albumPhotosList),
                        IsExpanded = item.IsExpanded,
                        CentroidLatitude = item.Lat,
                        CentroidLongitude = item.Lon,
                        GeoFenceRadiusMeters = item.Radius,
                        DominantLocationName = item.Dom,
                        ClusterEventName = item.Cluster,
                        IsSpatiotemporalEvent = item.IsSpatial
                    };
                    // The raw column text is kept as loaded, or an empty string when the column
                    // was NULL, and is not rebuilt from the resolved Photos.
                    album.CachedPhotosJson = item.PhotosJson;
                    // Indexer assignment, so a repeated Id would keep the later row.
                    albumMap[item.Id] = album;

                    if (item.ParentId.HasValue)
                    {
                        relationships.Add((item.Id, item.ParentId.Value));
                    }
                }

                // Link relationships
                var grouped = relationships
                    .Where(r => albumMap.ContainsKey(r.ParentId))
                    .GroupBy(r => r.ParentId, r => albumMap[r.ChildId]);

                // Only links whose parent was loaded survive the Where. A child whose parent is
                // absent is attached nowhere and, because it still has a ParentId, is also left
                // out of the result. Each parent receives its children in the order their rows
                // were read.
                foreach (var group in grouped.ToList())
                {
                    if (albumMap.TryGetValue(group.Key, out var parent))
                    {
                        parent.AddSubAlbums(group);
                    }
                }

                // Filter top-level albums
                foreach (var item in allAlbums)
                {
                    if (albumMap.TryGetValue(item.Id, out var album))
                    {
                        // Drop the geo-fence of albums whose geotagged photos span several locations
                        var geoPhotos = album.Photos?.Where(p => p.HasLocation).ToList();
                        // At least two geotagged photos are needed. With one or none, the stored
                        // geo-fence is kept as loaded.
                        if (geoPhotos != null && geoPhotos.Count > 1)
                        {
                            // The stored centroid is preferred, and the plain mean of the photo
                            // coordinates is used only when it is missing. Every HasLocation photo
                            // must have Latitude and Longitude values here, since .Value would
                            // throw otherwise.
                            double realCentLat = album.CentroidLatitude ?? geoPhotos.Average(p => p.Latitude!.Value);
                            double realCentLon = album.CentroidLongitude ?? geoPhotos.Average(p => p.Longitude!.Value);
                            double maxDist = EventAlbum.ComputeMaxDistanceKm(geoPhotos, realCentLat, realCentLon);
                            double maxPairDist = EventAlbum.ComputeMaxPairwiseDistanceKm(geoPhotos);
                            // A spread above 5.0, in the units those helpers return, clears the
                            // fence, whether it is measured from the centroid or between photos.
                            // Example: two photos 8 apart give a pairwise distance of 8, so the
                            // fence is cleared even when both lie 4 from the stored centroid.
                            if (maxDist > 5.0 || maxPairDist > 5.0)
                            {
                                // These changes are made on the loaded objects only and are not
                                // written back to EventAlbums here.
                                album.CentroidLatitude = null;
                                album.CentroidLongitude = null;
                                album.GeoFenceRadiusMeters = null;
                                album.DominantLocationName = EventAlbum.FormatMultiLocationString(album.Photos!);
                            }
                        }

                        // Child albums were already attached to their parents above, so only
                        // parentless ones are returned, in the order the query read them.
                        if (!item.ParentId.HasValue)
                        {
                            result.Add(album);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Because result is filled only in the last loop, a failure before that loop
                // returns an empty list.
                _logger.LogError(ex, "Failed to load albums from cache");
            }
            finally
            {
                // The lock is released on every path, including after a logged failure, so later
                // loads and writes are not blocked.
                _dbWriteLock.Release();
            }

            return result;
        }
    }
}
