/*
 * Moves photos that exist on disk but are not recorded in any Event Album into albums, after
 * filtering them by duplicate-group keeper status, by near-duplicate checks against album contents
 * and by a minimum value score. MoveBestGoodScorePhotosToAlbumsAsync gathers clusters and
 * unrecorded files and builds lookup sets from album photos. It picks candidates and asks
 * FindOrCreateMatchingAlbumForPhoto for a target album scored by date, distance and place name. It
 * then moves each file and updates the album, the master list and the cache. The master list
 * `_allPhotosList` is shared and read or changed under `_allPhotosLock`, while album and UI
 * collections are changed through UiDispatcher.PostSync or RunOnUi. The same file holds the Google
 * and Microsoft sign-in commands, which share `_authCts`, and the background refresh of MapPhotos.
 */
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using OpenCvSharp;
using PhotoOrganizerAI.Helpers;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;

namespace PhotoOrganizerAI.ViewModels
{
    public partial class MainViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        /// <summary>
        /// Programmatically moves top high-quality photos matching the specified threshold from duplicate groups and missing folders into named Event Albums.
        /// </summary>
        public async Task<(int movedSuccess, int skippedDups, int skippedLowScore)> MoveBestGoodScorePhotosToAlbumsAsync(
            string folderPath,
            double minScoreThreshold = 60.0,
            List<PhotoOrganizerAI.Models.AuditClusterGroup>? groups = null,
            List<PhotoScore>? allDiskMissingPhotos = null)
        {
            // The folder check runs before BeginProgress, so this early exit opens no progress
            // entry and needs no EndProgress.
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            {
                StatusText = "Folder does not exist: " + folderPath;
                return (0, 0, 0);
            }

            // The returned token identifies this progress entry and is closed in the finally
            // block, which also covers the early return when nothing qualifies.
            int op = BeginProgress("Moving Best Photos to Albums...", "Evaluating photos & clusters...");
            try
            {
                // 1. Run the clustered duplicates analysis to accurately model distributed album duplicates vs missing win copies
                var resolvedGroups = groups != null && groups.Count > 0 
                    ? groups 
                    : await AnalyzeClusteredDuplicatesAsync(folderPath, diskMissingPhotos: allDiskMissingPhotos);
                // Guards against the analysis returning null, so every later loop over groups can
                // run without null checks.
                resolvedGroups ??= new List<AuditClusterGroup>();

                // 2. Compile list of all physical unrecorded files in the selected disk folder
                var diskMissingScores = allDiskMissingPhotos != null && allDiskMissingPhotos.Count > 0 
                    ? allDiskMissingPhotos 
                    : MissingFromAlbumsPhotos.ToList();

                // Only when neither the argument nor MissingFromAlbumsPhotos supplies any files
                // does the method scan the folder itself, with ReadableSubfolders as the
                // enumeration setting and AuditImageExtensions as the extension filter.
                if (diskMissingScores.Count == 0)
                {
                    var diskFiles = Directory.EnumerateFiles(folderPath, "*.*", ReadableSubfolders)
                        .Where(f => AuditImageExtensions.Contains(Path.GetExtension(f)))
                        .ToList();

                    List<PhotoScore> existingPhotos;
                    HashSet<string> albumPaths;
                    lock (_allPhotosLock)
                    {
                        // The first non-empty source wins: the master list, then Photos, then the
                        // photos flattened out of every album. The same choice is made again in
                        // step 3 under a second lock.
                        existingPhotos = _allPhotosList.Count > 0 
                            ? _allPhotosList 
                            : (Photos.Count > 0 ? Photos.ToList() : EventAlbums.SelectMany(a => a.Photos).ToList());
                        
                        albumPaths = new HashSet<string>(
                            existingPhotos.Select(p => p.FilePath).Where(p => !string.IsNullOrEmpty(p)),
                            StringComparer.OrdinalIgnoreCase);
                    }

                    // Files found by the scan get a bare PhotoScore with Review status and no
                    // scores; step 5 later gives such entries a size-based score.
                    diskMissingScores = diskFiles.Where(f => !albumPaths.Contains(f))
                        .Select(f => new PhotoScore { FilePath = f, Status = PhotoStatus.Review })
                        .ToList();
                }

                // 3. Build a comprehensive cache of physical file names, signatures, and hashes already present in albums
                var albumFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var albumFilePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var albumSignatures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var albumExactHashes = new HashSet<ulong>();
                // The hash set answers exact matches in constant time, while this list keeps every
                // non-zero hash, repeats included, for the pairwise similarity scan in
                // IsNearDuplicateOfAlbumCached; each check walks the whole list.
                var albumValidHashesList = new List<ulong>();
                // Group ids let a file that shares a duplicate group with any album photo count as
                // a duplicate, even when its name and hash differ.
                var albumDupGroupIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                lock (_allPhotosLock)
                {
                    var existingPhotos = _allPhotosList.Count > 0 
                        ? _allPhotosList 
                        : (Photos.Count > 0 ? Photos.ToList() : EventAlbums.SelectMany(a => a.Photos).ToList());

                    foreach (var p in existingPhotos)
                    {
                        if (!string.IsNullOrEmpty(p.FileName)) albumFileNames.Add(p.FileName);
                        if (!string.IsNullOrEmpty(p.FilePath)) albumFilePaths.Add(p.FilePath);
                        albumSignatures.Add($"{p.FileName.ToLowerInvariant()}_{p.FileSizeBytes}");

                        // A zero perceptual hash is treated as absent and is never added, so it
                        // can never produce a hash match.
                        if (p.PerceptualHash != 0)
                        {
                            albumExactHashes.Add(p.PerceptualHash);
                            albumValidHashesList.Add(p.PerceptualHash);
                        }
                        if (!string.IsNullOrEmpty(p.DuplicateGroupId)) albumDupGroupIds.Add(p.DuplicateGroupId);
                    }
                }

                // Collect file names and hashes of album members from the duplicate groups
                foreach (var g in resolvedGroups)
                {
                    // Group members that are already in albums (InAlbums or Both) are folded into
                    // the same sets, which covers album copies that the master list does not hold.
                    foreach (var item in g.Items)
                    {
                        if (item.Origin == AuditPhotoOrigin.InAlbums || item.Origin == AuditPhotoOrigin.Both)
                        {
                            if (!string.IsNullOrEmpty(item.FileName)) albumFileNames.Add(item.FileName);
                            if (!string.IsNullOrEmpty(item.FilePath)) albumFilePaths.Add(item.FilePath);
                            albumSignatures.Add($"{item.FileName.ToLowerInvariant()}_{item.Photo.FileSizeBytes}");
                            
                            if (item.Photo.PerceptualHash != 0)
                            {
                                albumExactHashes.Add(item.Photo.PerceptualHash);
                                albumValidHashesList.Add(item.Photo.PerceptualHash);
                            }
                            if (!string.IsNullOrEmpty(item.Photo.DuplicateGroupId)) albumDupGroupIds.Add(item.Photo.DuplicateGroupId);
                        }
                    }
                }

                // These contain physical disk files that exist but are unregistered and missing from albums
                var deferredMissingSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Candidates evaluated for moving exactly once
                var qualifyingToMove = new List<PhotoScore>();
                int skippedDups = 0;
                int skippedLowScore = 0;

                // --- COHORTAL WIN ELECTION ---
                // A group is organically resolved if ANY of its members are recorded in an album (Both or InAlbums).
                // If drafting from disk is permitted for organic clusters, doing so would split visually identical
                // near-duplicates across different albums, ruining album cohesion.
                //
                // Disk drafting is ONLY allowed for pure-disk clusters (where all group members are MissingOnDisk),
                // which represent completely unregistered duplicates with no album homeland.
                foreach (var g in resolvedGroups)
                {
                    // Every disk-only member of every group goes into the deferred set, whether or
                    // not the group has a keeper, so step 5 never evaluates a clustered file a
                    // second time as a standalone file.
                    var diskOnlyItems = g.Items.Where(i => i.Origin == AuditPhotoOrigin.MissingOnDisk).ToList();
                    foreach (var oi in diskOnlyItems) deferredMissingSet.Add(oi.FilePath);

                    // Only the first item flagged IsKeeper decides the group; a group without a
                    // keeper adds no candidate and no skip counts, and its disk files stay
                    // untouched.
                    var existingWinnerItem = g.Items.FirstOrDefault(i => i.IsKeeper);
                    if (existingWinnerItem != null)
                    {
                        if (existingWinnerItem.Origin == AuditPhotoOrigin.InAlbums || existingWinnerItem.Origin == AuditPhotoOrigin.Both)
                        {
                            // The cluster already has its keeper in an album, so every disk copy
                            // counts as an inferior duplicate and none is moved.
                            skippedDups += diskOnlyItems.Count; // Skip disk members of this organic cluster
                        }
                        else if (existingWinnerItem.Origin == AuditPhotoOrigin.MissingOnDisk)
                        {
                            // A disk-only keeper still has to differ from everything already in
                            // albums; if it matches, all its group's disk copies are counted as
                            // duplicates.
                            if (IsNearDuplicateOfAlbumCached(
                                existingWinnerItem.Photo, albumFileNames, albumFilePaths, albumSignatures, albumExactHashes, albumValidHashesList, albumDupGroupIds))
                            {
                                skippedDups += diskOnlyItems.Count;
                            }
                            else if (existingWinnerItem.Photo.PhotoValueScore >= minScoreThreshold)
                            {
                                // The winner's name and hash are added to the lookup sets so that
                                // a later group or standalone file matching it is skipped and only
                                // one copy is moved. Only name and hash are added, not path,
                                // signature or group id.
                                qualifyingToMove.Add(existingWinnerItem.Photo);
                                albumFileNames.Add(existingWinnerItem.Photo.FileName);
                                if (existingWinnerItem.Photo.PerceptualHash != 0)
                                {
                                    albumExactHashes.Add(existingWinnerItem.Photo.PerceptualHash);
                                    albumValidHashesList.Add(existingWinnerItem.Photo.PerceptualHash);
                                }
                                // Example: a group with 3 disk copies, a keeper scoring 70 and a
                                // threshold of 60 queues the keeper and adds 2 to skippedDups.
                                // Math.Max keeps the count at zero or above for an empty disk
                                // list.
                                skippedDups += Math.Max(0, diskOnlyItems.Count - 1);
                            }
                            else
                            {
                                // With the same group and a keeper scoring 50, the keeper counts
                                // once as low score and the other 2 copies as duplicates.
                                skippedLowScore++;
                                skippedDups += Math.Max(0, diskOnlyItems.Count - 1);
                            }
                        }
                    }
                }

                // --- 5. Evaluate unregistered MissingOnDisk files that DO NOT belong to any duplicate group ---
                // These are standalone files that are neither in any album nor part of any duplicate cluster,
                // placed anywhere within the scanned library folder. Evaluate them for direct album promotion.
                foreach (var ms in diskMissingScores)
                {
                    if (!deferredMissingSet.Contains(ms.FilePath))
                    {
                        if (IsNearDuplicateOfAlbumCached(
                            ms, albumFileNames, albumFilePaths, albumSignatures, albumExactHashes, albumValidHashesList, albumDupGroupIds))
                        {
                            skippedDups++;
                            continue;
                        }

                        // Files without a score get one made from their size alone: 50 plus 5 per
                        // MB, with the bonus capped at 30. A 2 MB file gets 60 and a file of 6 MB
                        // or more gets 80, so for any non-negative size the clamp to 10–95 never
                        // binds.
                        if (ms.OverallScore <= 0)
                        {
                            double fileMb = ms.FileSizeBytes / (1024.0 * 1024.0);
                            var sharp = Math.Clamp(50.0 + Math.Min(30.0, fileMb * 5.0), 10.0, 95.0);
                            ms.SharpnessScore = sharp;
                            ms.FocusScore = sharp;
                            ms.OverallScore = sharp;
                        }

                        // The threshold test reads PhotoValueScore rather than the OverallScore
                        // just set. Adding the name and hash of each accepted file makes later
                        // near-copies within this same batch count as duplicates.
                        if (ms.PhotoValueScore >= minScoreThreshold)
                        {
                            qualifyingToMove.Add(ms);
                            albumFileNames.Add(ms.FileName);
                            if (ms.PerceptualHash != 0)
                            {
                                albumExactHashes.Add(ms.PerceptualHash);
                                albumValidHashesList.Add(ms.PerceptualHash);
                            }
                        }
                        else
                        {
                            skippedLowScore++;
                        }
                    }
                }

                // The early return still reaches the finally block, so progress is closed and the
                // skip counts are reported without touching any file.
                if (qualifyingToMove.Count == 0)
                {
                    StatusText = $"No qualifying photos found with value/score ≥ {minScoreThreshold:F0} to move to albums (Skipped {skippedDups} duplicates, {skippedLowScore} low score).";
                    return (0, skippedDups, skippedLowScore);
                }

                // --- 6. Move all qualifying winners and update albums ---
                int movedSuccess = 0;
                var movedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Albums are rooted in EventAlbumFolderPath when it exists, otherwise in the view
                // model's FolderPath, and finally in the folder argument, which was checked to
                // exist at the start.
                string baseAlbumsDir = !string.IsNullOrWhiteSpace(EventAlbumFolderPath) && Directory.Exists(EventAlbumFolderPath)
                                        ? EventAlbumFolderPath
                                        : (!string.IsNullOrWhiteSpace(FolderPath) && Directory.Exists(FolderPath)
                                            ? FolderPath
                                            : folderPath);

                for (int i = 0; i < qualifyingToMove.Count; i++)
                {
                    var photo = qualifyingToMove[i];
                    // The ratio runs from 1/n to 100 percent. With 4 candidates the first reports
                    // 25 and the last 100.
                    double ratio = (double)(i + 1) / qualifyingToMove.Count * 100.0;
                    UpdateProgress(ratio, $"Moving photo {i + 1} of {qualifyingToMove.Count} to albums...", $"{photo.FileName} · Value: {photo.PhotoValueScore:F0} (Score: {photo.OverallScore:F0})");

                    try
                    {
                        var targetAlbum = FindOrCreateMatchingAlbumForPhoto(photo, baseAlbumsDir);
                        // An album that already has photos reuses the folder of its first photo
                        // when that folder exists, so new files join existing album files; empty
                        // or folderless albums get a folder named after the sanitized album name
                        // under the base directory.
                        string targetAlbumDir = targetAlbum.Photos.Count > 0 && !string.IsNullOrEmpty(targetAlbum.Photos[0].FolderPath) && Directory.Exists(targetAlbum.Photos[0].FolderPath)
                            ? targetAlbum.Photos[0].FolderPath
                            : Path.Combine(baseAlbumsDir, SanitizeFolderName(targetAlbum.Name));

                        if (!Directory.Exists(targetAlbumDir))
                        {
                            Directory.CreateDirectory(targetAlbumDir);
                        }

                        string currentFilePath = photo.FilePath;
                        string newFilePath = Path.Combine(targetAlbumDir, Path.GetFileName(currentFilePath));

                        // A name clash in the target folder gives the file a new name built from
                        // the base name, a millisecond timestamp and the loop index i. The index
                        // keeps two files from the same batch apart even when the timestamp is the
                        // same.
                        if (File.Exists(newFilePath) && !string.Equals(currentFilePath, newFilePath, StringComparison.OrdinalIgnoreCase))
                        {
                            string baseName2 = Path.GetFileNameWithoutExtension(currentFilePath);
                            string ext2 = Path.GetExtension(currentFilePath);
                            newFilePath = Path.Combine(targetAlbumDir, $"{baseName2}_{DateTime.Now:yyyyMMdd_HHmmssfff}_{i}{ext2}");
                        }

                        // When the source is already at the target path, or no longer exists, no
                        // move happens, but the record below still takes the target path and Keep
                        // status.
                        if (File.Exists(currentFilePath) && !string.Equals(currentFilePath, newFilePath, StringComparison.OrdinalIgnoreCase))
                        {
                            File.Move(currentFilePath, newFilePath);
                        }

                        photo.FilePath = newFilePath;
                        photo.Status = PhotoStatus.Keep;
                        photo.IsDeleted = false;
                        photo.IsUserKeep = true;

                        // The Contains check keeps a photo from appearing twice in the album if it
                        // was added earlier.
                        UiDispatcher.PostSync(() =>
                        {
                            if (!targetAlbum.Photos.Contains(photo))
                            {
                                targetAlbum.Photos.Add(photo);
                            }
                        }, caller: "MoveBestGoodScorePhotosToAlbumsAsync");

                        lock (_allPhotosLock)
                        {
                            // Matching on path keeps the master list free of a second entry for a
                            // photo it already held.
                            if (!_allPhotosList.Any(x => x.FilePath == photo.FilePath))
                            {
                                _allPhotosList.Add(photo);
                            }
                        }

                        // Global stats are refreshed after every photo so counters move while the
                        // loop runs; step 7 refreshes them once more.
                        UiDispatcher.PostSync(() =>
                        {
                            UpdateGlobalStats();
                        }, caller: "MoveBestGoodScorePhotosToAlbumsAsync");

                        // Both old and new paths are recorded because entries in
                        // MissingFromAlbumsPhotos may be the same objects, whose FilePath is now
                        // the new path, or separate copies still holding the old path; the filter
                        // in step 7 must drop either form.
                        movedPaths.Add(currentFilePath);
                        movedPaths.Add(newFilePath);
                        movedSuccess++;

                        // If the cache save throws, the file has already moved and been counted;
                        // the catch below only logs it.
                        await _cacheService.SaveScoreAsync(photo);
                    }
                    catch (Exception ex)
                    {
                        // Each photo has its own catch, so one failed move or save is logged and
                        // the loop goes on with the next candidate.
                        _logger?.LogError(ex, "Failed moving qualifying photo {File} to album", photo.FileName);
                    }
                }

                // --- 7. Finalize UI Updates & Persist Albums Snapshot ---
                await RunOnUiAsync(() =>
                {
                    lock (_allPhotosLock)
                    {
                        // The collection is replaced rather than edited in place, so the filter
                        // never changes the collection it is enumerating; the property change
                        // below tells bindings about the new instance.
                        MissingFromAlbumsPhotos = new ObservableCollection<PhotoScore>(
                            MissingFromAlbumsPhotos.Where(p => !movedPaths.Contains(p.FilePath))
                        );
                    }

                    OnPropertyChanged(nameof(MissingFromAlbumsPhotos));
                    OnPropertyChanged(nameof(EventAlbums));
                    OnPropertyChanged(nameof(DisplayedEventAlbums));

                    lock (_allPhotosLock)
                    {
                        // The duplicate count is rebuilt from the master list because moved photos
                        // may have joined it with a group id.
                        DuplicatesCount = _allPhotosList.Count(p => !string.IsNullOrEmpty(p.DuplicateGroupId));
                    }
                    UpdateGlobalStats();
                    // The map refresh is started and not awaited; UpdateMapPhotosAsync does its
                    // filtering on a worker thread and posts the result back itself.
                    _ = UpdateMapPhotosAsync();
                    return Task.CompletedTask;
                });

                // Save the physical album metadata structure so they are correctly bound after restart
                await _cacheService.SaveAlbumsAsync(FolderPath, CloneAlbumsSnapshot());
                await _cacheService.FlushToDiskAsync();

                StatusText = $"✅ Moved {movedSuccess} best photo(s) to albums! (Skipped {skippedDups} inferior duplicates, {skippedLowScore} low score).";
                return (movedSuccess, skippedDups, skippedLowScore);
            }
            finally
            {
                // Runs on every path after BeginProgress, including the no-candidate return and
                // any exception thrown outside the per-photo catch.
                EndProgress(op);
            }
        }

        /// <summary>
        /// True when the photo matches an album photo by name, path, name-and-size signature,
        /// exact or close (≥ 0.88) perceptual hash, or duplicate group id.
        /// </summary>
        private static bool IsNearDuplicateOfAlbumCached(PhotoScore p, HashSet<string> fileNames, HashSet<string> filePaths, HashSet<string> signatures,
            HashSet<ulong> exactHashes, List<ulong> validHashes, HashSet<string> dupGroupIds)
            => fileNames.Contains(p.FileName) || filePaths.Contains(p.FilePath) || signatures.Contains($"{p.FileName.ToLowerInvariant()}_{p.FileSizeBytes}")
               || (p.PerceptualHash != 0 && (exactHashes.Contains(p.PerceptualHash) || validHashes.Any(h => GpuAccelerationService.HashSimilarity(p.PerceptualHash, h) >= 0.88)))
               || (!string.IsNullOrEmpty(p.DuplicateGroupId) && dupGroupIds.Contains(p.DuplicateGroupId));

        /// <summary>
        /// Dynamically matches a photo to its best-matching Event Album based on capture date overlap/proximity and coordinate space.
        /// Creates a new matching dated album if no near-match is found.
        /// </summary>
        public EventAlbum FindOrCreateMatchingAlbumForPhoto(PhotoScore photo, string baseAlbumsDir)
        {
            if (photo == null) throw new ArgumentNullException(nameof(photo));

            EventAlbum? bestMatch = null;
            double bestScore = 0.0;

            // Flattens only one level: each top-level album is followed by its direct sub-albums,
            // so nested albums deeper than that are not scored.
            var allAlbums = EventAlbums.SelectMany(a => new[] { a }.Concat(a.SubAlbums ?? new ObservableCollection<EventAlbum>())).ToList();

            foreach (var album in allAlbums)
            {
                double albumScore = 0.0;

                // 1. Temporal match (Date Taken inclusion or proximity)
                if (photo.DateTaken != default && album.Photos.Count > 0)
                {
                    // Photos without a date are ignored here; an album whose photos all lack dates
                    // gains no time points.
                    var validDates = album.Photos.Where(p => p.DateTaken != default).Select(p => p.DateTaken).ToList();
                    if (validDates.Count > 0)
                    {
                        var minDate = validDates.Min();
                        var maxDate = validDates.Max();

                        // Example: album photos span 10:00 to 16:00 on one day; a photo at 03:00
                        // that day gets 50, and a photo at 23:30 on the day before gets 50 too. A
                        // photo at 00:30 with the album starting at 23:00 that same date falls
                        // outside the window and gets 40 from the same-day rule.
                        if (photo.DateTaken >= minDate.AddHours(-12) && photo.DateTaken <= maxDate.AddHours(12))
                        {
                            // Direct match within album's date bounds (+/- 12 hours)
                            albumScore += 50.0;
                        }
                        else if (photo.DateTaken.Date == minDate.Date || photo.DateTaken.Date == maxDate.Date)
                        {
                            // Same day proximity
                            albumScore += 40.0;
                        }
                        else if (photo.DateTaken.Year == minDate.Year && photo.DateTaken.Month == minDate.Month)
                        {
                            // Same month and year
                            albumScore += 20.0;
                        }
                    }
                }

                // 2. Spatial match (Coordinates within geofence Radius centroid)
                if (photo.Latitude.HasValue && photo.Longitude.HasValue && album.CentroidLatitude.HasValue && album.CentroidLongitude.HasValue)
                {
                    double distKm = EventAlbum.CalculateDistanceKm(
                        album.CentroidLatitude.Value,
                        album.CentroidLongitude.Value,
                        photo.Latitude.Value,
                        photo.Longitude.Value);

                    // A missing radius means 5000 m, and any radius is raised to at least 5 km:
                    // 2000 m becomes 5 km, while 12000 m stays 12 km.
                    double radiusKm = (album.GeoFenceRadiusMeters ?? 5000.0) / 1000.0;
                    if (distKm <= Math.Max(radiusKm, 5.0))
                    {
                        albumScore += 35.0;
                    }
                }

                // 3. Geographic / Place name string matching
                if (!string.IsNullOrWhiteSpace(photo.LocationName) && !string.IsNullOrWhiteSpace(album.DominantLocationName))
                {
                    if (string.Equals(photo.LocationName, album.DominantLocationName, StringComparison.OrdinalIgnoreCase))
                    {
                        albumScore += 30.0;
                    }
                }

                // The strict comparison keeps the earliest album on a tie, a parent before its
                // sub-albums, and an album scoring 0 is never chosen.
                if (albumScore > bestScore)
                {
                    bestScore = albumScore;
                    bestMatch = album;
                }
            }

            // Match threshold: requires at least a baseline location/time cohesive match (e.g., 30+ points)
            if (bestMatch != null && bestScore >= 30.0)
            {
                return bestMatch;
            }

            // Create a brand-new named Event Album for this photo
            string albumName;
            // Dated photos get a new album named like "yyyy-MM-dd · Place", with the place part
            // left out when no location name exists. No existing album is looked up by this name.
            if (photo.DateTaken != default)
            {
                string locSuffix = !string.IsNullOrWhiteSpace(photo.LocationName) ? " · " + photo.LocationName : string.Empty;
                albumName = $"{photo.DateTaken:yyyy-MM-dd}{locSuffix}";
            }
            else
            {
                // All undated photos share a single "Restored Photos" album, reused by exact name
                // if one already exists among the flattened albums.
                albumName = "Restored Photos";
                var existingUndated = allAlbums.FirstOrDefault(a => string.Equals(a.Name, albumName, StringComparison.Ordinal));
                if (existingUndated != null)
                {
                    return existingUndated;
                }
            }

            // The new album starts empty and without a centroid; the caller adds the photo, and
            // the album can then earn date points for later photos.
            var newAlbum = new EventAlbum
            {
                Name = albumName,
                IsSpatiotemporalEvent = true
            };

            UiDispatcher.PostSync(() =>
            {
                // The Contains checks keep the album from being listed twice in either collection.
                if (!EventAlbums.Contains(newAlbum)) EventAlbums.Add(newAlbum);
                if (!DisplayedEventAlbums.Contains(newAlbum)) DisplayedEventAlbums.Add(newAlbum);
            }, caller: "FindOrCreateMatchingAlbumForPhoto");

            return newAlbum;
        }
                /// <summary>
        /// Sanitizes a string to be safe for use as a directory/folder name.
        /// </summary>
        private static string SanitizeFolderName(string name)
        {
            var invalidChars = Path.GetInvalidFileNameChars();
            // Each character that the platform rejects in file names becomes an underscore, then
            // surrounding spaces are trimmed; "Trip: Day 1" becomes "Trip_ Day 1" on Windows.
            return string.Concat(name.Select(c => invalidChars.Contains(c) ? '_' : c)).Trim();
        }

        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private async Task LoginGoogleAsync()
        {
            // Cancels a sign-in that is still waiting in the browser and replaces its token
            // source, so only the newest attempt can complete.
            _authCts?.Cancel();
            _authCts?.Dispose();
            _authCts = new CancellationTokenSource();
            var ct = _authCts.Token;

            int loginToken = BeginProgress("Signing In", "Contacting Google (Waiting for browser sign-in)...");
            // Lets the UI offer cancellation while waiting; the finally block turns it off on
            // every path.
            IsOperationCancellable = true;
            try
            {
                IsLoggingIn = true;
                StatusText = "Opening browser for Google Login...";
                var profile = await _authService.LoginGoogleAsync(ct);
                if (profile != null)
                {
                    UpdateProgress(20, "Cancelling previous background jobs...");
                    // Background work tied to the current profile is stopped before any profile
                    // data is switched.
                    await CancelAndFlushCurrentProfileJobsAsync();

                    UpdateProgress(30, "Google login successful. Saving profile...");
                    await _cacheService.SaveProfileAsync(profile);
                    // The profile is saved before it becomes active, and only then is app state
                    // reloaded for it.
                    _cacheService.ActiveProfileId = profile.Id;
                    CurrentProfileId = profile.Id;

                    StatusText = "Google Login successful!";
                    // On success the progress token goes to ReloadAppStateAsync instead of being
                    // ended here; the other paths end it themselves.
                    await ReloadAppStateAsync(profile, loginToken);
                    await LoadProfilesAsync();
                }
                else
                {
                    // A null profile from the auth service counts as a cancelled or failed
                    // sign-in.
                    StatusText = "Google Login cancelled or failed.";
                    EndProgress(loginToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Reached when the token is cancelled, for example by a later sign-in attempt
                // replacing `_authCts`.
                StatusText = "Google Login cancelled.";
                EndProgress(loginToken);
            }
            catch (Exception ex)
            {
                StatusText = "Google Login Error: " + ex.Message;
                _logger.LogError(ex, "Google Login failed.");
                EndProgress(loginToken);
            }
            finally
            {
                IsLoggingIn = false;
                IsOperationCancellable = false;
            }
        }
        /// <summary>
        /// Loads only valid map photos (with non-null, non-zero coordinates)
        /// into an isolated list and dispatches to the UI thread.
        /// Uses a Task.Run background closure to avoid starving the UI thread.
        /// </summary>
        public Task UpdateMapPhotosAsync()
        {
            return Task.Run(() =>
            {
                // Snapshot the list before dispatching to the UI thread
                var mapPhotosSnapshot = _allPhotosList.Where(p =>
                    p.Latitude.HasValue && !double.IsNaN(p.Latitude.Value) && !double.IsInfinity(p.Latitude.Value) &&
                    p.Longitude.HasValue && !double.IsNaN(p.Longitude.Value) && !double.IsInfinity(p.Longitude.Value) &&
                    !(Math.Abs(p.Latitude.Value) < 0.000001 && Math.Abs(p.Longitude.Value) < 0.000001) &&
                    !p.IsDeleted
                ).ToList();

                // Results are applied on the UI thread.
                RunOnUi(() =>
                {
                    // Replacing the list and raising the property change on the UI thread lets the
                    // map rebind to the new snapshot as a whole.
                    MapPhotos = mapPhotosSnapshot;
                    OnPropertyChanged(nameof(MapPhotos));
                });
            });
        }

        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private async Task LoginMicrosoftAsync()
        {
            // Same flow as the Google sign-in, calling the Microsoft login on the auth service; it
            // shares `_authCts`, so starting either login cancels a pending attempt of the other.
            _authCts?.Cancel();
            _authCts?.Dispose();
            _authCts = new CancellationTokenSource();
            var ct = _authCts.Token;

            int loginToken = BeginProgress("Signing In", "Contacting Microsoft (Waiting for browser sign-in)...");
            IsOperationCancellable = true;
            try
            {
                IsLoggingIn = true;
                StatusText = "Opening browser for Microsoft Login...";
                var profile = await _authService.LoginMicrosoftAsync(ct);
                if (profile != null)
                {
                    UpdateProgress(20, "Cancelling previous background jobs...");
                    await CancelAndFlushCurrentProfileJobsAsync();

                    UpdateProgress(30, "Microsoft login successful. Saving profile...");
                    await _cacheService.SaveProfileAsync(profile);
                    _cacheService.ActiveProfileId = profile.Id;
                    CurrentProfileId = profile.Id;

                    StatusText = "Microsoft Login successful!";
                    // As with Google, a successful sign-in hands the progress token to
                    // ReloadAppStateAsync and then reloads the profile list.
                    await ReloadAppStateAsync(profile, loginToken);
                    await LoadProfilesAsync();
                }
                else
                {
                    StatusText = "Microsoft Login cancelled or failed.";
                    EndProgress(loginToken);
                }
            }
            catch (OperationCanceledException)
            {
                StatusText = "Microsoft Login cancelled.";
                EndProgress(loginToken);
            }
            catch (Exception ex)
            {
                StatusText = "Microsoft Login Error: " + ex.Message;
                _logger.LogError(ex, "Microsoft Login failed.");
                EndProgress(loginToken);
            }
            finally
            {
                IsLoggingIn = false;
                IsOperationCancellable = false;
            }
        }
    }
}
