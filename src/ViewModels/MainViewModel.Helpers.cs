/*
 * Helpers for the main view model: fixed filter and sort label lists, recursive photo counts over
 * album trees, location and coordinate checks, an age-label weight, a bottom-up cleanup that
 * deletes empty folders on disk, and lookups for duplicate hashes. The recursive and bucketing
 * helpers thread their running state through context values passed by ref, so every level of a
 * recursion and the caller share one counter, list or dictionary. The remaining members are thin
 * wrappers that return cache-service tasks without awaiting them or that flip observable flags.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace PhotoOrganizerAI.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Static, so all instances share one label list, exposed read-only over a fixed array
        /// whose order is the order callers enumerate.
        /// </summary>
        public static IReadOnlyList<string> SceneOptions { get; } = new string[]
        {
            "All Photos",
            "Document",
            "Duplicates",
            "Duplicates, No Keep",
            "Blurry",
            "Too Grainy",
            "Poor Focus",
            "Red eye",
            "With Location",
            "Without Location without Coordinates",
            "Without Location with Coordinates"
        };

        /// <summary>
        /// Six labels, each sort key paired with an ascending and a descending entry.
        /// </summary>
        public static IReadOnlyList<string> SortOptions { get; } = new string[]
        {
            "Date, ascending",
            "Date, descending",
            "Threshold, ascending",
            "Threshold, descending",
            "Size, ascending",
            "Size, descending"
        };

        /// <summary>
        /// This recursion adds the photos of the whole subtree into context.count; with 3 photos at the
        /// top and 2 in one subalbum, the total is 5.
        /// </summary>
        private static void CountPhotosInAlbum(EventAlbum current, ref AlbumCountContext context)
        {
            // A null Photos list counts as zero, so an album with only subalbums still recurses.
            int count = current.Photos?.Count ?? 0;
            context.count += count;

            // Recursion stops at albums whose SubAlbums is null, so stack depth equals the nesting
            // depth of the tree.
            if (current.SubAlbums != null)
            {
                foreach (var sub in current.SubAlbums)
                {
                    CountPhotosInAlbum(sub, ref context);
                }
            }
        }

        /// <summary>
        /// Same total as CountPhotosInAlbum with a different context type; for albums holding 4
        /// photos, a null list and 1 photo, context.count grows by 5.
        /// </summary>
        private static void CountPhotosInAlbumTree(EventAlbum current, ref AlbumTreeCountContext context)
        {
            if (current.Photos != null)
            {
                context.count += current.Photos.Count;
            }

            if (current.SubAlbums != null)
            {
                foreach (var sub in current.SubAlbums)
                {
                    CountPhotosInAlbumTree(sub, ref context);
                }
            }
        }

        private void ResetScanState()
        {
            // Progress is closed before IsScanning is cleared.
            EndProgress(-1);
            IsScanning = false;
        }

        private bool IsProfile(Profile p)
        {
            return p.Id == CurrentProfileId;
        }

        /// <summary>
        /// Returns the service task unawaited, so a caller can start it early and await it later
        /// alongside other tasks.
        /// </summary>
        private Task<List<FaceIdentity>> GetCachedFutureAsync()
        {
            return _cacheService.GetAllIdentitiesAsync();
        }

        private Task<List<FaceIdentity>> GetIdentitiesFutureAsync()
        {
            return _cacheService.GetAllIdentitiesAsync();
        }

        /// <summary>
        /// Stages selected photos once per file path: selectedPaths.Add gates selectedPhotos.Add,
        /// so two selected entries with the same path add only the first, and a null sequence adds
        /// nothing.
        /// </summary>
        private static void StageSelected(IEnumerable<PhotoScore>? photos, ref SelectedCollectionContext context)
        {
            if (photos == null)
            {
                return;
            }

            foreach (var p in photos)
            {
                if (p.IsSelected && context.selectedPaths.Add(p.FilePath))
                {
                    context.selectedPhotos.Add(p);
                }
            }
        }

        /// <summary>
        /// Both coordinates must be present, but (0, 0) still passes here, unlike HasCoordinates;
        /// lat 10, lon 20 with name "Office" gives true, with "Paris" false, and without a latitude
        /// false.
        /// </summary>
        internal static bool IsMissingLocation(PhotoScore p)
        {
            return p.Latitude.HasValue && p.Longitude.HasValue &&
                   (string.IsNullOrEmpty(p.LocationName) || p.LocationName == "Unknown" || p.LocationName == "Unresolved" ||
                    p.LocationName == "Scenic Spot" || p.LocationName == "Office" || p.LocationName == "Event Hall" || p.LocationName == "Seaside");
        }

        private void MarkGeocodingStarted()
        {
            IsGeocoding = true;
        }

        private void AddGeocodeTask()
        {
            // No presence check is made here before _geocodeTask is added.
            BackgroundTasks.Add(_geocodeTask);
        }

        private void MarkGeocodingFinished()
        {
            IsGeocoding = false;
        }

        internal static int GetAgeWeight(string age)
        {
            // Weights rise from "Child" at 1 to "Senior" at 5; any other label, including null,
            // falls to default and weighs 4, the same as "Neutral".
            switch (age)
            {
                case "Child":
                    return 1;
                case "Teenager":
                    return 2;
                case "Young Adult":
                    return 3;
                case "Neutral":
                    return 4;
                case "Senior":
                    return 5;
                default:
                    return 4;
            }
        }

        private Task<List<FaceIdentity>> GetCachedFuture()
        {
            return _cacheService.GetAllIdentitiesAsync();
        }

        private Task<int> GetTotalFacesFuture()
        {
            return _cacheService.GetTotalFacesCountAsync();
        }

        private Task<int> GetIdentifiedFacesFuture()
        {
            return _cacheService.GetIdentifiedFacesCountAsync();
        }

        /// <summary>
        /// Exact, case-sensitive comparison, so "unknown" in lowercase counts as resolved.
        /// </summary>
        internal static bool IsUnresolvedLocationForGps(PhotoScore p)
        {
            return string.IsNullOrEmpty(p.LocationName) ||
                   p.LocationName == "Unknown" ||
                   p.LocationName == "Unresolved";
        }

        internal static bool HasCoordinatesForGps(PhotoScore p)
        {
            // Requires both values and rejects only the pair (0, 0), so (0, 5) counts as having
            // coordinates.
            return p.Latitude.HasValue && p.Longitude.HasValue && (p.Latitude.Value != 0 || p.Longitude.Value != 0);
        }

        internal static bool IsUnresolvedLocation(PhotoScore p)
        {
            return string.IsNullOrEmpty(p.LocationName) ||
                   p.LocationName == "Unknown" ||
                   p.LocationName == "Unresolved";
        }

        internal static bool HasCoordinates(PhotoScore p)
        {
            return p.Latitude.HasValue && p.Longitude.HasValue && (p.Latitude.Value != 0 || p.Longitude.Value != 0);
        }

        /// <summary>
        /// Matches on the file name only and ignores case; any name starting with "._" counts as
        /// metadata, and a path ending in a separator yields an empty name and false.
        /// </summary>
        internal static bool IsGhostMetadataFile(string filePath)
        {
            string fileName = System.IO.Path.GetFileName(filePath);
            if (string.IsNullOrEmpty(fileName)) return false;

            return string.Equals(fileName, "desktop.ini", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(fileName, "Thumbs.db", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(fileName, "ehthumbs.db", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(fileName, "ehthumbs_vista.db", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(fileName, ".DS_Store", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(fileName, ".picasa.ini", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(fileName, "Picasa.ini", StringComparison.OrdinalIgnoreCase) ||
                   fileName.StartsWith("._", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// If any of ReadOnly, Hidden or System is set, the whole attribute set is replaced with
        /// Directory, which clears all three; failures are logged at debug level and swallowed, so
        /// the delete that follows is still attempted.
        /// </summary>
        private void PrepareDirectoryAttributes(string dir, ref DeleteEmptyFoldersContext context)
        {
            try
            {
                FileAttributes attrs = System.IO.File.GetAttributes(dir);
                if ((attrs & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System)) != 0)
                {
                    System.IO.File.SetAttributes(dir, FileAttributes.Directory);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "Could not strip attributes on directory {Dir}", dir);
            }
        }

        /// <summary>
        /// Post-order walk: children are handled before their parent, so a chain a/b/c of empty
        /// folders collapses in one pass as c, then b, then a. The root itself is never deleted. If
        /// a directory cannot be listed, its whole subtree is skipped.
        /// </summary>
        private void EmptyFolderPass(string dir, bool isRoot, ref int passDeleted, ref DeleteEmptyFoldersContext context)
        {
            // 1. First recurse into child directories bottom-up
            string[] subDirs;
            try
            {
                subDirs = System.IO.Directory.GetDirectories(dir);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Cannot access subdirectories of {Dir}", dir);
                return;
            }

            foreach (string subDir in subDirs)
            {
                // Passing isRoot as false is what lets every nested folder become a deletion
                // candidate.
                EmptyFolderPass(subDir, false, ref passDeleted, ref context);
            }

            // 2. If it's not the root directory, check if it's empty
            if (!isRoot)
            {
                // Subdirectories are listed again because the recursion above may have removed
                // some of them.
                try
                {
                    // Is it completely empty of folders?
                    string[] currentSubDirs = System.IO.Directory.GetDirectories(dir);
                    if (currentSubDirs.Length > 0)
                    {
                        return; // Not empty, still contains dirs
                    }

                    // If empty of files and sub folders, or contains only ghost metadata files
                    string[] files = System.IO.Directory.GetFiles(dir);
                    // A folder whose only files are metadata files is treated as empty.
                    bool hasRealFiles = files.Where(f => !IsGhostMetadataFile(f)).ToList().Count > 0;

                    if (!hasRealFiles)
                    {
                        // Delete ghost files first to avoid DirectoryNotEmptyException
                        foreach (string ghostFile in files)
                        {
                            try
                            {
                                // Setting Normal clears read-only so the delete can succeed; a
                                // failure is logged and the loop moves on, and the file count
                                // check before deleting the folder then keeps it.
                                System.IO.File.SetAttributes(ghostFile, FileAttributes.Normal);
                                System.IO.File.Delete(ghostFile);
                            }
                            catch (Exception ex)
                            {
                                _logger?.LogWarning(ex, "Failed deleting ghost metadata file {Ghost}", ghostFile);
                            }
                        }

                        // Check again for any files that may have appeared in the meantime
                        if (System.IO.Directory.GetFiles(dir).Length == 0)
                        {
                            // Strip Read-Only, Hidden, System attributes before deletion
                            PrepareDirectoryAttributes(dir, ref context);

                            // It is empty! Delete it
                            try
                            {
                                // Non-recursive delete fails instead of removing anything that
                                // appeared after the file check.
                                System.IO.Directory.Delete(dir, recursive: false);
                                // The Interlocked increment and the lock on deletedList keep the
                                // count and list consistent if one context is shared across
                                // threads; the Contains check stops a path from being listed
                                // twice.
                                Interlocked.Increment(ref passDeleted);
                                lock (context.deletedList)
                                {
                                    if (!context.deletedList.Contains(dir))
                                        context.deletedList.Add(dir);
                                }
                            }
                        catch (Exception initialEx)
                        {
                            // Retry after normalizing attributes to clear any lingering ReadOnly/Hidden flags
                            try
                            {
                                // Retry after resetting attributes to Directory alone; the final
                                // log includes the first error's message so both failures are
                                // kept.
                                System.IO.File.SetAttributes(dir, FileAttributes.Directory);
                                System.IO.Directory.Delete(dir, recursive: false);
                                Interlocked.Increment(ref passDeleted);
                                lock (context.deletedList)
                                {
                                    if (!context.deletedList.Contains(dir))
                                        context.deletedList.Add(dir);
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger?.LogWarning(ex, "Could not delete empty folder {Dir} (initial error: {InitErr})", dir, initialEx.Message);
                            }
                        }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Could not inspect or delete empty folder {Dir}", dir);
                }
            }
        }
        /// <summary>
        /// A bucket and its path-tracking set are created together, so every key in buckets also
        /// has an entry in bucketTrack. Paths are compared ignoring case, so "A.jpg" and "a.jpg"
        /// under one key add only the first photo.
        /// </summary>
        private static void AddUnique(ulong key, PhotoScore ps, ref LocateDuplicatesContext context)
        {
            if (!context.buckets.TryGetValue(key, out var list))
            {
                list = new List<PhotoScore>();
                context.buckets[key] = list;
                context.bucketTrack[key] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            if (context.bucketTrack[key].Add(ps.FilePath))
            {
                list.Add(ps);
            }
        }

        /// <summary>
        /// Exact membership in albumHashes is checked first; otherwise only hashes sharing the top
        /// 16 bits are compared, e.g. hash 0x123456789ABCDEF0 looks in bucket 0x1234000000000000. A
        /// near match that differs in those top bits is not found, and a similarity of at least
        /// 0.98 counts as a match.
        /// </summary>
        private static bool HashMatchesFast(ulong hash, ref BucketSearchStateContext context)
        {
            if (context.albumHashes.Contains(hash)) return true;

            const ulong mask = 0xFFFF000000000000uL; // High 16 bits
            ulong bucketKey = hash & mask;
            if (context.albumBuckets.TryGetValue(bucketKey, out var bucketList))
            {
                for (int i = 0; i < bucketList.Count; i++)
                {
                    double sim = GpuAccelerationService.HashSimilarity(bucketList[i], hash);
                    if (sim >= 0.98) // Very tight threshold for immediate duplicates
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Record with value equality holding the paths, whether the operation is a cut, and the
        /// source album's GUID string.
        /// </summary>
        private sealed record ClipboardState(IReadOnlyList<string> Paths, bool IsCut, string SourceAlbumGuid);

    }
}
