/*
 * Groups photos into event albums and maintains the album tree around them.
 * BuildSpatiotemporalEventAlbums sorts the dated photos by time and chains them into runs by the
 * gap between neighbours. For mid-sized gaps it also checks shared place, folder, subject, scene,
 * faces or nearby coordinates. It then folds runs below the minimum size into neighbours within a
 * day. For each cluster, in parallel, it fills in missing coordinates from the centroid and names
 * the album through GetCleanLocationName; photos that fit nowhere, and all undated ones, end up in
 * one trailing unclassified album. A separate loop batches signals from _saveSignal, takes a
 * snapshot on the UI thread through RunOnUiAndReturnAsync and hands the copy to the cache service,
 * while the remaining helpers rebase destination paths and search the EventAlbums tree.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;

namespace PhotoOrganizerAI.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Organizes photos into spatiotemporal event albums by clustering based on temporal proximity, geographic distance, and filesystem folder paths.
        /// </summary>
        /// <param name="inputPhotos">Selected photos to group into albums.</param>
        /// <param name="destDir">Destination directory root for album folders.</param>
        /// <param name="token">Task cancellation token to abort grouping gracefully.</param>
        /// <returns>A tuple containing the list of formed EventAlbums, a collection of EXIF geocode updates, and photos requiring GPS flushes.</returns>
        public (List<EventAlbum> Albums, List<(string FilePath, double? Lat, double? Lon, string Loc)> GeocodeUpdates, List<PhotoScore> PhotosToExifWrite) BuildSpatiotemporalEventAlbums(IEnumerable<PhotoScore> inputPhotos, string destDir, CancellationToken token = default)
        {
            // Photos flagged IsDeleted are left out of every album, including the unclassified
            // one.
            var validPhotos = inputPhotos.Where(p => !p.IsDeleted).ToList();

            // A DateTaken equal to default(DateTime) counts as unknown. The rest are sorted
            // ascending, and the chaining below depends on this order because each photo is
            // compared only with its predecessor.
            var sortedPhotos = validPhotos.Where(p => p.DateTaken != default).OrderBy(p => p.DateTaken).ToList();
            // Undated photos never enter a cluster; they are appended to the leftover list after
            // the merge pass.
            var unknownDatePhotos = validPhotos.Where(p => p.DateTaken == default).ToList();

            var preliminaryClusters = new List<List<PhotoScore>>();
            var currentCluster = new List<PhotoScore>();

            // Each photo either extends the current cluster or closes it and starts a new one.
            // Clusters are therefore contiguous runs of the sorted list, and a cluster can span
            // many days as long as every consecutive gap passes the tests below.
            for (int i = 0; i < sortedPhotos.Count; i++)
            {
                // Stopping here leaves the remaining photos unclustered; with the token cancelled,
                // Parallel.ForEach later throws and the method returns no albums.
                if (token.IsCancellationRequested) break;

                var photo = sortedPhotos[i];
                if (currentCluster.Count == 0)
                {
                    currentCluster.Add(photo);
                    continue;
                }

                // The comparison is against the cluster's latest photo, not its first, so linkage
                // is chained: photos at 0 h, 10 h and 20 h share one cluster although the first
                // and last are 20 hours apart.
                var prevPhoto = currentCluster[currentCluster.Count - 1];
                TimeSpan diff = photo.DateTaken - prevPhoto.DateTaken;
                double hoursDiff = Math.Abs(diff.TotalHours);

                bool belongToSameEvent = false;

                // Gaps up to 14 hours always join and gaps above 48 hours always split; in
                // between, any one of the six affinity tests below is enough to join.
                if (hoursDiff <= 14.0)
                {
                    belongToSameEvent = true;
                }
                else if (hoursDiff <= 48.0)
                {
                    // Each string test needs both values non-blank and compares them
                    // case-insensitively, so two blank names never count as a match.
                    bool sameLoc = !string.IsNullOrWhiteSpace(photo.LocationName) &&
                                   !string.IsNullOrWhiteSpace(prevPhoto.LocationName) &&
                                   string.Equals(photo.LocationName, prevPhoto.LocationName, StringComparison.OrdinalIgnoreCase);

                    bool sameFolder = !string.IsNullOrWhiteSpace(photo.FolderPath) &&
                                      !string.IsNullOrWhiteSpace(prevPhoto.FolderPath) &&
                                      string.Equals(photo.FolderPath, prevPhoto.FolderPath, StringComparison.OrdinalIgnoreCase);

                    bool sameSubject = !string.IsNullOrWhiteSpace(photo.DetectedSubject) &&
                                       !string.IsNullOrWhiteSpace(prevPhoto.DetectedSubject) &&
                                       string.Equals(photo.DetectedSubject, prevPhoto.DetectedSubject, StringComparison.OrdinalIgnoreCase);

                    // SceneType is compared bitwise: the scenes match when both are known and
                    // share at least one flag bit.
                    bool sameScene = photo.SceneType != SceneType.Unknown &&
                                     prevPhoto.SceneType != SceneType.Unknown &&
                                     (photo.SceneType & prevPhoto.SceneType) != 0;

                    // Faces match when both photos have faces and the face counts differ by at
                    // most two; for example 3 and 5 match, but 3 and 6 do not.
                    bool faceMatch = photo.HasFaces && prevPhoto.HasFaces && Math.Abs(photo.FaceCount - prevPhoto.FaceCount) <= 2;

                    bool geoAffinity = false;
                    if (photo.Latitude.HasValue && photo.Longitude.HasValue &&
                        prevPhoto.Latitude.HasValue && prevPhoto.Longitude.HasValue)
                    {
                        double dLat = photo.Latitude.Value - prevPhoto.Latitude.Value;
                        double dLon = photo.Longitude.Value - prevPhoto.Longitude.Value;
                        // The Euclidean distance between the coordinate pairs is scaled by 111 and
                        // tested against 35. For example, dLat 0.2 and dLon 0.1 give sqrt(0.05) ≈
                        // 0.224, and times 111 that is ≈ 24.8, which passes.
                        if ((Math.Sqrt(dLat * dLat + dLon * dLon) * 111.0) < 35.0)
                        {
                            geoAffinity = true;
                        }
                    }

                    if (sameLoc || geoAffinity || sameFolder || sameSubject || sameScene || faceMatch)
                    {
                        belongToSameEvent = true;
                    }
                }

                if (belongToSameEvent)
                {
                    currentCluster.Add(photo);
                }
                else
                {
                    // The finished cluster is stored and the current photo starts a fresh list, so
                    // no photo is lost at a split.
                    preliminaryClusters.Add(currentCluster);
                    currentCluster = new List<PhotoOrganizerAI.Models.PhotoScore> { photo };
                }
            }
            // The last open cluster is added after the loop; it is empty only when there are no
            // dated photos.
            if (currentCluster.Count > 0)
            {
                preliminaryClusters.Add(currentCluster);
            }

            var finalClusters = new List<List<PhotoOrganizerAI.Models.PhotoScore>>();
            var absorbedPhotos = new List<PhotoScore>();
            // A MinimumClusterSize below 1 falls back to 8 for this merge pass.
            int min = MinimumClusterSize >= 1 ? MinimumClusterSize : 8;
            for (int i = 0; i < preliminaryClusters.Count; i++)
            {
                var cluster = preliminaryClusters[i];
                // A cluster smaller than min is merged into a neighbour when the gap is at most 24
                // hours. It goes backward into the latest kept cluster first, otherwise forward
                // into the next preliminary cluster. Appending at the end or inserting at the
                // front keeps every cluster in date order.
                if (cluster.Count >= min)
                {
                    finalClusters.Add(cluster);
                }
                else
                {
                    bool absorbed = false;
                    if (finalClusters.Count > 0)
                    {
                        var prevFinal = finalClusters[finalClusters.Count - 1];
                        // The gap runs from the last photo of the previous kept cluster to this
                        // cluster's first photo.
                        TimeSpan gap = cluster[0].DateTaken - prevFinal[prevFinal.Count - 1].DateTaken;
                        if (Math.Abs(gap.TotalHours) <= 24.0)
                        {
                            prevFinal.AddRange(cluster);
                            absorbed = true;
                        }
                    }

                    if (!absorbed && i + 1 < preliminaryClusters.Count)
                    {
                        var nextPrelim = preliminaryClusters[i + 1];
                        TimeSpan gap = nextPrelim[0].DateTaken - cluster[cluster.Count - 1].DateTaken;
                        if (Math.Abs(gap.TotalHours) <= 24.0)
                        {
                            // Prepending enlarges the next preliminary cluster before its own size
                            // check runs, so several small runs can add up to a kept cluster. For
                            // example, with min 8, runs of 3 and 6 photos within 24 hours become
                            // one cluster of 9.
                            nextPrelim.InsertRange(0, cluster);
                            absorbed = true;
                        }
                    }

                    if (!absorbed)
                    {
                        // Runs with no neighbour within 24 hours go to the leftover list, which
                        // later forms the unclassified album.
                        absorbedPhotos.AddRange(cluster);
                    }
                }
            }
            absorbedPhotos.AddRange(unknownDatePhotos);

            // If no cluster reached the minimum size, every dated photo is regrouped by its file's
            // directory, discarding the merges above, including the dated photos they absorbed.
            if (finalClusters.Count == 0 && sortedPhotos.Count > 0)
            {
                // Only the undated photos stay in the leftover list before the dated ones are
                // regrouped.
                absorbedPhotos.RemoveAll(p => !unknownDatePhotos.Contains(p));
                // Groups are keyed by the directory part of FilePath, not by FolderPath. LINQ
                // GroupBy keeps the sorted order inside each group, so cluster[0] is still the
                // earliest photo.
                foreach (var folderGroup in sortedPhotos.GroupBy(p => Path.GetDirectoryName(p.FilePath)).ToList())
                {
                    var group = folderGroup.ToList();
                    if (group.Count >= MinimumClusterSize)
                    {
                        finalClusters.Add(group);
                    }
                    else
                    {
                        absorbedPhotos.AddRange(group);
                    }
                }
            }

            // Concurrent bags collect results from the parallel cluster workers. Bag order is
            // arbitrary, so each album is stored with its start date for re-sorting afterwards.
            var allGeocodeUpdates = new ConcurrentBag<(string FilePath, double? Lat, double? Lon, string Loc)>();
            var allPhotosToExifWrite = new ConcurrentBag<PhotoScore>();
            var albumResults = new ConcurrentBag<(DateTime StartDate, EventAlbum Album)>();
            int cores = Math.Max(1, Environment.ProcessorCount);
            // Passing the token through ParallelOptions makes Parallel.ForEach throw
            // OperationCanceledException on cancellation, which the catch below handles.
            var options = new ParallelOptions { MaxDegreeOfParallelism = cores, CancellationToken = token };

            try
            {
                // Each photo belongs to at most one final cluster, so the workers write to
                // disjoint photo objects when filling in coordinates.
                Parallel.ForEach(finalClusters, options, cluster =>
                {
                    if (token.IsCancellationRequested) return;

                    // Only photos with both latitude and longitude take part in the centroid and
                    // spread calculations.
                    var locPhotos = cluster.Where(p => p.Latitude.HasValue && p.Longitude.HasValue).ToList();
                    double? repLat = null, repLon = null, geoRadius = null;
                    bool isMultiLocation = false;

                    if (locPhotos.Count > 0)
                    {
                        // The centroid is the plain arithmetic mean of the coordinates.
                        double centerLat = locPhotos.Average(p => p.Latitude.Value);
                        double centerLon = locPhotos.Average(p => p.Longitude.Value);

                        double diameterKm = EventAlbum.ComputeMaxDistanceKm(locPhotos, centerLat, centerLon);
                        double pairwiseMaxKm = EventAlbum.ComputeMaxPairwiseDistanceKm(locPhotos);

                        // Clusters spread wider than 5 km are treated as multi-location
                        if (diameterKm > 5.0 || pairwiseMaxKm > 5.0)
                        {
                            // A multi-location cluster gets no centroid or radius. That skips the
                            // coordinate fill-in below and the centre lookup inside
                            // GetCleanLocationName.
                            repLat = null;
                            repLon = null;
                            geoRadius = null;
                            isMultiLocation = true;
                        }
                        else
                        {
                            repLat = centerLat;
                            repLon = centerLon;
                            // The radius is in meters with a 100 m floor: a spread of 0.03 km
                            // gives 100, and one of 2.5 km gives 2500.
                            geoRadius = Math.Max(100.0, diameterKm * 1000.0);
                        }
                    }

                    if (repLat.HasValue && repLon.HasValue)
                    {
                        // The fill-in name comes from the first located photo whose LocationName
                        // is non-blank and not one of these exact, case-sensitive placeholders. It
                        // may be null.
                        string firstNamedLoc = locPhotos.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.LocationName) && p.LocationName != "Unknown" && p.LocationName != "Unresolved" && p.LocationName != "Scenic Spot" && p.LocationName != "Office" && p.LocationName != "Event Hall" && p.LocationName != "Seaside")?.LocationName;

                        foreach (var photo in cluster)
                        {
                            bool photoModified = false;
                            // Only photos missing a coordinate receive the centroid and name, and
                            // each one is reported both as a geocode update and for EXIF writing.
                            // Photos that already have a location are left unchanged.
                            if (photo.Latitude == null || photo.Longitude == null)
                            {
                                photo.Latitude = repLat.Value;
                                photo.Longitude = repLon.Value;
                                photo.LocationName = firstNamedLoc;
                                photoModified = true;
                            }
                            if (photoModified)
                            {
                                allGeocodeUpdates.Add((photo.FilePath, photo.Latitude, photo.Longitude, photo.LocationName));
                                allPhotosToExifWrite.Add(photo);
                            }
                        }
                    }

                    // Naming runs after the fill-in, so GetCleanLocationName sees the LocationName
                    // values just assigned.
                    string eventName = DetermineClusterEventName(cluster);
                    string locName = GetCleanLocationName(cluster, repLat, repLon, isMultiLocation);
                    // Clusters stay in date order through every merge, so the year and the start
                    // of the date range come from the earliest photo.
                    int year = cluster[0].DateTaken.Year;

                    bool hasEvent = !string.IsNullOrWhiteSpace(eventName);
                    bool hasLoc = !string.IsNullOrWhiteSpace(locName);
                    string albumName;
                    // The name joins the non-blank parts in the order event, location, year. When
                    // both event and location are blank it falls back to "Photos" plus the year.
                    if (hasEvent && hasLoc)
                    {
                        albumName = $"{eventName}, {locName}, {year}";
                    }
                    else if (hasEvent)
                    {
                        albumName = $"{eventName}, {year}";
                    }
                    else if (hasLoc)
                    {
                        albumName = $"{locName}, {year}";
                    }
                    else
                    {
                        albumName = $"Photos, {year}";
                    }
                    string safeName = albumName;
                    // Each character listed by Path.GetInvalidFileNameChars becomes an underscore
                    // in the folder name only. The album's Name keeps the unchanged text.
                    foreach (char c in Path.GetInvalidFileNameChars())
                    {
                        safeName = safeName.Replace(c, '_');
                    }
                    string destPath = Path.Combine(destDir, safeName);

                    var albumRes = new EventAlbum
                    {
                        Name = albumName,
                        Photos = new ObservableCollection<PhotoScore>(cluster),
                        DestinationFolderPath = destPath,
                        DateRangeText = $"{cluster[0].DateTaken:g} - {cluster[cluster.Count - 1].DateTaken:g}",
                        IsExpanded = true,
                        CentroidLatitude = repLat,
                        CentroidLongitude = repLon,
                        GeoFenceRadiusMeters = geoRadius,
                        DominantLocationName = locName,
                        ClusterEventName = eventName,
                        IsSpatiotemporalEvent = true
                    };
                    albumResults.Add((cluster[0].DateTaken, albumRes));
                });
            }
            catch (OperationCanceledException)
            {
                // On cancellation no albums are returned. Coordinates already written onto photos
                // by finished workers are still reported, so they can be persisted.
                return (new List<EventAlbum>(), allGeocodeUpdates.ToList(), allPhotosToExifWrite.ToList());
            }

            // Albums are ordered by their first photo's date, regardless of which worker finished
            // first.
            var resultAlbums = albumResults.OrderBy(r => r.StartDate).Select(r => r.Album).ToList();

            // Leftover dated runs and all undated photos go into one album, placed after the
            // sorted event albums.
            if (absorbedPhotos.Count > 0)
            {
                string unresolvedName = "Unclassified photos";
                var unresolvedAlbum = new EventAlbum
                {
                    Name = unresolvedName,
                    Photos = new ObservableCollection<PhotoScore>(absorbedPhotos),
                    DestinationFolderPath = Path.Combine(destDir, unresolvedName),
                    DateRangeText = $"{absorbedPhotos.Count} unclassified / undated photos",
                    IsExpanded = true,
                    IsSpatiotemporalEvent = false
                };
                resultAlbums.Add(unresolvedAlbum);
            }

            // Without a premium subscription only the first 100 albums are kept. The unclassified
            // album is last, so it is the first one dropped when the limit is exceeded. The
            // geocode and EXIF lists are not trimmed.
            if (!IsPremiumSubscribed && resultAlbums.Count > 100)
            {
                resultAlbums = resultAlbums.Take(100).ToList();
            }

            return (resultAlbums, allGeocodeUpdates.ToList(), allPhotosToExifWrite.ToList());
        }

        /// <summary>
        /// Gets a human-readable location fallback directory name from filename path elements or detected subjects.
        /// </summary>
        /// <param name="photo">The photo score metadata being analyzed.</param>
        /// <returns>String form of standard human-readable locations or file subject words.</returns>
        private string GetPhotoLocationOrDirectory(PhotoScore photo)
        {
            // A non-empty LocationName wins outright, even if it is a placeholder value.
            if (!string.IsNullOrEmpty(photo.LocationName))
            {
                return photo.LocationName!;
            }

            // Path.GetFileName takes the last segment of FolderPath. A path ending in a separator
            // yields an empty string, which skips to the subject fallback.
            string dir = Path.GetFileName(photo.FolderPath);
            if (!string.IsNullOrEmpty(dir))
            {
#pragma warning disable CA1861 // Avoid constant arrays as arguments
                char[] splitters = new[] { ' ', '_', '-', '/' };
#pragma warning restore CA1861 // Avoid constant arrays as arguments
                var ignoreWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "Photos", "Culler", "Camera", "DCIM", "Scans", "Folder", "New", "Images", "Pictures", "Uploads", "Import", "Export"
                };

                var words = dir.Split(splitters, StringSplitOptions.RemoveEmptyEntries);
                // Picks the first word that is not in the ignore list, is longer than two
                // characters and is not all digits. For example, "DCIM_100_beach day" splits into
                // DCIM, 100, beach and day, and yields "beach".
                string? bestWord = words.FirstOrDefault(w => !ignoreWords.Contains(w) && w.Length > 2 && !w.All(char.IsDigit));

                if (bestWord != null)
                {
                    // Only the first letter is uppercased, giving "Beach"; the rest keeps its
                    // original case.
                    return char.ToUpper(bestWord[0]) + bestWord.Substring(1);
                }
            }

            // With no usable word, the detected subject is returned, or an empty string when it is
            // null.
            return photo.DetectedSubject ?? string.Empty;
        }

        /// <summary>
        /// Retrieves a clean, non-null, non-keyword location string using a 3-step priority order.
        /// </summary>
        /// <param name="cluster">The photo cluster to identify location for.</param>
        /// <param name="repLat">Optional pre-calculated center latitude.</param>
        /// <param name="repLon">Optional pre-calculated center longitude.</param>
        /// <param name="isMultiLocation">Flag indicating the cluster exceeds geographical 5km strict bounds.</param>
        /// <returns>A formatted multi-location string or a clean human-readable location label.</returns>
        private string? GetCleanLocationName(List<PhotoScore> cluster, double? repLat = null, double? repLon = null, bool isMultiLocation = false)
        {
            // A null or empty cluster yields no name.
            if (cluster == null || cluster.Count == 0) return null;

            // Lookups are case-insensitive and run on the trimmed name, so " beach " is rejected
            // as well.
            var invalidLocations = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Scenic Spot", "Office", "Event Hall", "Seaside", "Unknown", "Unresolved", "Mountains", "Beach", "None"
            };

            // 1. Multi-location string format
            if (isMultiLocation)
            {
                // A blank multi-location string falls through to the single-name steps.
                string multiLoc = EventAlbum.FormatMultiLocationString(cluster);
                if (!string.IsNullOrWhiteSpace(multiLoc)) return multiLoc;
            }

            // 2. First named location that is not a generic placeholder
            var p = cluster.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.LocationName) && !invalidLocations.Contains(x.LocationName.Trim()));
            // Photos are scanned in cluster order, so the earliest qualifying name wins, returned
            // trimmed.
            if (p != null && !string.IsNullOrWhiteSpace(p.LocationName))
            {
                return p.LocationName.Trim();
            }

            // 3. Resolve the centre coordinates to a location name
            if (repLat.HasValue && repLon.HasValue)
            {
                if (_locationService?.GeoSpatial != null)
                {
                    // This step runs only when a centroid is supplied, which
                    // BuildSpatiotemporalEventAlbums does only for clusters within the 5 km
                    // spread. The value 40.0 is passed to ResolveLocation as its third argument.
                    var resolved = _locationService.GeoSpatial.ResolveLocation(repLat.Value, repLon.Value, 40.0);
                    if (!string.IsNullOrWhiteSpace(resolved))
                    {
                        return resolved.Trim();
                    }
                }
            }

            // Null means no location part exists, and album naming then leaves it out.
            return null;
        }

        /// <summary>
        /// Resolves the best location label from a photo cluster, avoiding generic placeholders.
        /// </summary>
        /// <param name="cluster">The photo cluster to resolve a label from.</param>
        /// <returns>The resolved clean location label, or an empty string if none found.</returns>
        private string GetLocationName(List<PhotoScore> cluster)
        {
            // Called without coordinates or the multi-location flag, so only the named-location
            // step can produce a result. A null result becomes an empty string.
            return GetCleanLocationName(cluster) ?? string.Empty;
        }

        /// <summary>
        /// Recursively updates the destination folder paths for sub-albums when their parent's name changes.
        /// </summary>
        /// <param name="album">The event album to update.</param>
        /// <param name="parentPath">The updated destination folder path of the parent album.</param>
        private void UpdateDestinationFolderPathRecursive(EventAlbum album, string parentPath)
        {
            // When the parent path or album name is empty, the album keeps its current path, and
            // its children are still rebased onto that path.
            if (!string.IsNullOrEmpty(parentPath) && !string.IsNullOrEmpty(album.Name))
            {
                album.DestinationFolderPath = Path.Combine(parentPath, SanitizeFolderName(album.Name));
            }

            foreach (var sub in album.SubAlbums)
            {
                // Children are rebased on the parent's freshly computed path, so one call from a
                // root updates the whole subtree top-down.
                UpdateDestinationFolderPathRecursive(sub, album.DestinationFolderPath);
            }
        }

        /// <summary>
        /// Creates a shallow copy of an album and its subalbums for serialization away from the UI thread.
        /// This prevents concurrent mutation crashes during JSON serialization.
        /// </summary>
        private EventAlbum CloneAlbumRecursive(EventAlbum src)
        {
            // Everything the cache stores is copied; the photo list is a new collection holding the
            // same photo objects, so later adds or removes on the UI side do not affect the
            // snapshot.
            var clone = new EventAlbum
            {
                Name = src.Name,
                DateRangeText = src.DateRangeText,
                DestinationFolderPath = src.DestinationFolderPath,
                IsExpanded = src.IsExpanded,
                Photos = new ObservableCollection<PhotoScore>(src.Photos != null ? src.Photos.ToList() : new List<PhotoOrganizerAI.Models.PhotoScore>()),
                CentroidLatitude = src.CentroidLatitude,
                CentroidLongitude = src.CentroidLongitude,
                GeoFenceRadiusMeters = src.GeoFenceRadiusMeters,
                DominantLocationName = src.DominantLocationName,
                ClusterEventName = src.ClusterEventName,
                IsSpatiotemporalEvent = src.IsSpatiotemporalEvent,

                CachedPhotosJson = src.CachedPhotosJson,
                AlbumGuid = src.AlbumGuid
            };

            // Null SubAlbums and null entries are skipped. Each child is cloned through this same
            // method, so the snapshot copies the whole tree depth-first.
            if (src.SubAlbums != null)
            {
                foreach (var sub in src.SubAlbums)
                {
                    if (sub != null)
                    {
                        clone.SubAlbums.Add(CloneAlbumRecursive(sub));
                    }
                }
            }

            return clone;
        }

        /// <summary>
        /// Handles the debounce loop that triggers cache saves.
        /// </summary>
        private async Task SaveDebounceLoopAsync()
        {
            // The loop runs until the channel's writer completes, and each signal read starts one
            // debounce cycle.
            await foreach (var signal in _saveSignal.Reader.ReadAllAsync())
            {
                // Waiting a second before saving lets a burst of signals collapse into one save:
                // five signals within that second lead to a single save.
                await Task.Delay(1000);

                // Drain any accumulated signals
                while (_saveSignal.Reader.TryRead(out _)) { }

                // A failed save is only logged, so the loop keeps serving later signals.
                try
                {
                    // UI Thread-safe Clone of the collection before passing to cache serializer
                    var clonedAlbums = await RunOnUiAndReturnAsync(() => CloneAlbumsSnapshot());
                    // Only the cloned snapshot is handed to the cache service, never the live
                    // album collection.
                    await _cacheService.SaveAlbumsAsync(FolderPath, clonedAlbums, false);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to auto-save albums after debounce.");
                }
            }
        }

        /// <summary>
        /// Executes a synchronous action on the UI thread and returns its result safely.
        /// </summary>
        private async Task<T> RunOnUiAndReturnAsync<T>(Func<T> func)
        {
            // Without a dispatcher, or when already on the UI thread, the function runs inline and
            // any exception propagates directly.
            if (_dispatcher == null || _dispatcher.HasThreadAccess)
            {
                return func();
            }

            // RunContinuationsAsynchronously keeps the awaiting code from resuming inside the UI
            // callback when the result is set.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            bool enqueued = _dispatcher.TryEnqueue(() =>
            {
                try
                {
                    // Exceptions thrown on the UI thread are captured into the task and rethrown
                    // at the await below.
                    tcs.TrySetResult(func());
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });

            // If the dispatcher refuses the work item, the function runs on the calling thread
            // rather than leaving the task uncompleted.
            if (!enqueued)
            {
                _logger.LogWarning("RunOnUiAndReturnAsync: Dispatcher rejected enqueue, executing func on calling thread.");
                return func();
            }

            return await tcs.Task;
        }

        /// <summary>
        /// Returns the album that contains the specified photo, checking first-level subalbums before each root album.
        /// </summary>
        /// <param name="photo">The photo score metadata to look up.</param>
        /// <returns>The containing parent EventAlbum, or null if not found.</returns>
        public EventAlbum FindParentAlbum(PhotoScore photo)
        {
            // A null photo finds nothing.
            if (photo == null) return null;

            // Roots are visited in collection order and the first match wins. Only one level of
            // sub-albums is searched, and each root's sub-albums are checked before the root
            // itself.
            foreach (var album in EventAlbums)
            {
                if (album.SubAlbums != null)
                {
                    foreach (var sub in album.SubAlbums)
                    {
                        if (sub.Photos.Contains(photo))
                        {
                            return sub;
                        }
                    }
                }

                if (album.Photos.Contains(photo))
                {
                    return album;
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the top-level album in the collection that contains the specified target album, either itself or within its nested children tree.
        /// </summary>
        /// <param name="target">Target EventAlbum to locate.</param>
        /// <returns>Containing root-level EventAlbum, or null if not found.</returns>
        public EventAlbum FindTopLevelAlbum(EventAlbum target)
        {
            // An album already in the root collection is its own top-level album.
            if (EventAlbums.Contains(target))
            {
                return target;
            }

            foreach (var album in EventAlbums)
            {
                // Otherwise the first root for which IsDescendantAlbum reports the target is
                // returned, or null when none does.
                if (IsDescendantAlbum(album, target))
                {
                    return album;
                }
            }

            return null;
        }

        /// <summary>
        /// Appends an album's own photos, then its sub-albums' photos depth-first, into the
        /// caller's list, skipping null collections. A photo present at several levels is added
        /// once per occurrence.
        /// </summary>
        private void GatherPhotosRecursively(EventAlbum album, System.Collections.Generic.List<PhotoScore> photos)
        {
            if (album.Photos != null)
            {
                photos.AddRange(album.Photos);
            }
            if (album.SubAlbums != null)
            {
                foreach (var sub in album.SubAlbums)
                {
                    GatherPhotosRecursively(sub, photos);
                }
            }
        }
    }
}
