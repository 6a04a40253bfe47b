using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Data;

using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;

using Windows.Storage;
using Windows.Storage.Pickers;

namespace PhotoOrganizerAI.ViewModels
{
    public partial class MainViewModel : ObservableObject, INotifyPropertyChanged
    {
        [ObservableProperty]
        public partial bool HasDuplicateNamedIdentities { get; set; }

        // NOTE: Cut / Copy / Paste are photo-level clipboard operations.
        // To preserve EventAlbum reference integrity (which is required for albums to
        // render with their original cover thumbnails on dates where they have photos),
        // only the clipboard state is managed here — the underlying EventAlbum objects
        // in Dashboard.MergedPhotos are never cloned or reassigned.
        [RelayCommand]
        private void CutPhotos(object parameter)
        {
            List<PhotoScore> selected = [];
            string? eventCluster = null;
            switch (parameter)
            {
                case PhotoScore photo when FindParentAlbum(photo) is { } parentAlbum:
                    eventCluster = parentAlbum.AlbumGuid;
                    selected = [.. parentAlbum.Photos.Where(p => p.IsAlbumSelected || p.IsSelected)];
                    break;
                case EventAlbum album:
                    eventCluster = album.AlbumGuid;
                    selected = [.. album.Photos.Where(p => p.IsAlbumSelected || p.IsSelected)];
                    break;
            }

            // A photo with no parent album matches neither case above, so it always ends up here
            // and is cut on its own. A photo inside an album whose selection is empty is cut on
            // its own too.
            if (selected.Count == 0 && parameter is PhotoScore singlePhoto) selected = [singlePhoto];

            // Only paths are stored, not the photos themselves. Paste looks them up again in
            // _allPhotosList by path, ignoring case, so a photo that has left that list by then is
            // silently skipped.
            _clipboard = new ClipboardState([.. selected.Select(p => p.FilePath)], IsCut: true, SourceAlbumGuid: eventCluster);

            foreach (var p in selected)
            {
                p.IsAlbumSelected = false;
                p.IsSelected = false;
            }
            StatusText = $"✂️ Cut {selected.Count} photo(s) to clipboard.";
        }

        [RelayCommand]
        private void CopyPhotos(object? parameter)
        {
            // The album menus pass the album: the copy starts from its first selected photo.
            var photo = parameter as PhotoScore ?? (parameter as EventAlbum)?.Photos.FirstOrDefault(p => p.IsAlbumSelected || p.IsSelected);
            if (photo is null) return;

            var parentAlbum = FindParentAlbum(photo);
            List<PhotoScore> selected;
            string? eventCluster = null;

            switch (parentAlbum)
            {
                case null:
                    // Top-level photo — not inside any album
                    selected = [.. _currentFilteredList.Where(p => p.IsSelected)];
                    break;
                default:
                    eventCluster = parentAlbum.AlbumGuid;
                    selected = [.. parentAlbum.Photos.Where(p => p.IsAlbumSelected || p.IsSelected)];
                    break;
            }

            // If the clicked photo is not part of the current selection, only that photo is copied
            // and the other selected photos are left out. For example, with three photos selected
            // and a fourth one right-clicked, the clipboard holds just the fourth.
            if (selected.Count == 0 || !selected.Contains(photo))
                selected = [photo];

            _clipboard = new ClipboardState([.. selected.Select(p => p.FilePath)], IsCut: false, SourceAlbumGuid: eventCluster);

            foreach (var p in selected)
            {
                p.IsAlbumSelected = false;
                p.IsSelected = false;
            }
            StatusText = $"📋 Copied {selected.Count} photo(s) to clipboard.";
        }

        [RelayCommand]
        private async Task PastePhotosAsync(object? parameter)
        {
            // A destination is required: an album, or a photo inside an album.
            if (parameter is null) { StatusText = "📋 Paste requires a destination album. Please switch to the Photo Albums tab to paste."; return; }
            var clip = _clipboard;
            if (clip is not { Paths.Count: > 0 }) { StatusText = "📋 Clipboard is empty."; return; }

            EventAlbum? destAlbum = null;
            switch (parameter)
            {
                case EventAlbum album: destAlbum = album; break;
                case PhotoScore photo: destAlbum = FindParentAlbum(photo); break;
            }

            if (destAlbum is null) { StatusText = "⚠️ No destination album found for paste operation."; return; }

            // Clipboard paths that no longer match any loaded photo are dropped here. The status
            // message below counts only the photos that were found.
            var photosToPaste = _allPhotosList
                .Where(p => clip.Paths.Contains(p.FilePath, StringComparer.OrdinalIgnoreCase))
                .ToList();

            if (photosToPaste.Count == 0) { StatusText = "⚠️ No valid photos found in the clipboard to paste."; return; }

            // NOTE: Albums are never cloned. The paste is purely a photo-level operation: the photos are added to the destination
            // album's Photos collection, and the album clipboard state is used to preserve album identity.
            await RunOnUiAsync(async () =>
            {
                foreach (var p in photosToPaste)
                {
                    if (!destAlbum!.Photos.Contains(p)) destAlbum.Photos.Add(p);
                    p.IsAlbumSelected = false;
                    p.IsSelected = false;
                }
                // Photos is replaced with a new collection rather than sorted in place, newest
                // first. Anything bound to the old collection instance has to pick up the property
                // change to see the new order.
                destAlbum!.Photos = [.. destAlbum.Photos.OrderByDescending(p => p.DateTaken)];
                destAlbum.NotifyChanges();

                // When photos are cut, remove them from the source album
                // so that metadata (cover photo, tags, IsChild state) stays consistent.
                if (clip.IsCut && !string.IsNullOrEmpty(clip.SourceAlbumGuid) && clip.SourceAlbumGuid != destAlbum.AlbumGuid)
                {
                    // The source album is found only through photos still in the flat list whose
                    // parent album resolves. If no photo leads back to that album guid, the cut
                    // photos stay in the source album as well as in the destination.
                    var sourceAlbum = _allPhotosList
                        .Select(p => FindParentAlbum(p))
                        .FirstOrDefault(a => a is not null && a.AlbumGuid == clip.SourceAlbumGuid);
                    
                    if (sourceAlbum is not null)
                    {
                        // This runs after the photos were added to the destination. The
                        // destination is never the source album here, so pasted photos stay.
                        sourceAlbum.Photos = [.. sourceAlbum.Photos.Where(p => !clip.Paths.Contains(p.FilePath, StringComparer.OrdinalIgnoreCase))];
                        sourceAlbum.NotifyChanges();
                    }
                }

                // A copy returns here. The clipboard is kept, so the same copy can be pasted
                // again, and no status text is set.
                if (!clip.IsCut) return;
                // Cut: clear the album reference on all matching photos in the flat list.
                foreach (var p in _allPhotosList)
                    if (clip.Paths.Contains(p.FilePath, StringComparer.OrdinalIgnoreCase)) p.AlbumReference = null;

                // A cut clipboard is cleared after one paste, so a second paste reports an empty
                // clipboard.
                _clipboard = null;
                StatusText = $"✅ Pasted {photosToPaste.Count} photo(s) into {destAlbum.Name}.";
            }, DispatcherQueuePriority.Normal);
        }

        /// <summary>
        /// Attempts to determine a generic event name for a cluster if venue detection fails.
        /// Checks folder names first, falling back to SceneType analysis.
        /// </summary>
        private string? DetermineClusterEventName(List<PhotoScore> cluster)
        {
            if (cluster is null || cluster.Count == 0) return null;

            // Folder names take priority over subjects, faces and scenes. A matching folder name
            // wins even when a clear subject majority exists.
            var folderEvent = ExtractEventFromFolderNames(cluster);
            if (!string.IsNullOrWhiteSpace(folderEvent)) return folderEvent;

            // 1. Detected subject check
            var subjects = cluster.Select(p => p.DetectedSubject)
                                  .Where(s => !string.IsNullOrWhiteSpace(s) && 
                                              !string.Equals(s, "Documents", StringComparison.OrdinalIgnoreCase) &&
                                              !string.Equals(s, "General", StringComparison.OrdinalIgnoreCase) &&
                                              !string.Equals(s, "Unknown", StringComparison.OrdinalIgnoreCase))
                                  .ToList();
            if (subjects.Count > 0)
            {
                var subjectGroup = subjects.GroupBy(s => s!)
                                          .Select(g => new { Subject = g.Key, Count = g.Count() })
                                          .OrderByDescending(x => x.Count)
                                          .ToList().First();
                // The threshold is at least 2 photos, or 20% of the cluster rounded down. For
                // example, 12 photos give max(2, 2) = 2, and 30 photos give max(2, 6) = 6. When
                // counts are tied, the first subject group in order is taken.
                if (subjectGroup.Count >= Math.Max(2, (int)(cluster.Count * 0.2)))
                {
                    return subjectGroup.Subject;
                }
            }

            // 2. People / Family check
            int withFaces = cluster.Count(p => p.HasFaces);
            // At least half the photos must have faces and the cluster must have 4 or more photos.
            // For example, 2 of 3 photos with faces still fails.
            if (withFaces / (double)cluster.Count >= 0.5 && cluster.Count >= 4)
            {
                return "Family Gathering";
            }

            // 3. Outdoor Scene classification fallback
            var scenes = cluster.Select(p => p.SceneType).Where(st => st != SceneType.None).ToList();
            if (scenes.Count > 0)
            {
                // Deconstruct flags and tally counts
                var flatScenes = scenes.SelectMany(st => Enum.GetValues<SceneType>()
                                                             .Where(e => e != SceneType.None && st.HasFlag(e)))
                                       .Select(s => s)
                                       .ToList();

                var sceneGroup = flatScenes.GroupBy(s => s)
                                           .Select(g => new { Scene = g.Key, Count = g.Count() })
                                           .OrderByDescending(x => x.Count)
                                           .ToList().FirstOrDefault();
                // The threshold is at least 2 photos, or 30% of the cluster rounded down. For
                // example, 10 photos need max(2, 3) = 3. Only the single most frequent scene is
                // checked, so if that one has no name mapped, the result is null even when a
                // mapped scene also passes the threshold.
                if (sceneGroup is not null && sceneGroup.Count >= Math.Max(2, (int)(cluster.Count * 0.3)))
                {
                    var name = sceneGroup.Scene switch
                    {
                        SceneType.Water => "Beach Outing",
                        SceneType.Mountain => "Mountain Adventure",
                        SceneType.Rain => "Rainy Day Outing",
                        _ => null
                    };
                    if (!string.IsNullOrEmpty(name)) return name;
                }
            }

            return null;
        }


        /// <summary>
        /// Analyzes folder names of the photos in the cluster to deduce a generic event name.
        /// Excludes standard auto-generated folders (e.g. DCIM, Camera, Pictures), filters out common non-descriptive parent photo import folder patterns, 
        /// strips years, and returns clean event names (e.g. "Family Trip").
        /// </summary>
        private static string? ExtractEventFromFolderNames(List<PhotoScore> cluster)
        {
            var blacklist = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "DCIM", "Camera", "Photos", "Pictures", "Images", "Scans", "Culler", "Folder", "New Folder",
                "Uploads", "Import", "Export", "Temp", "100MEDIA", "101APPLE", "Raw", "Edited", "Exported",
                "Saved", "Recent", "Miscellaneous", "Misc", "Root", "Desktop", "Downloads", "Documents"
            };

            string[] eventKeywords =
            [
                "Trip", "Tour", "Vacation", "Holiday", "Birthday", "Wedding", "Reception", "Graduation", "Anniversary",
                "Celebration", "Party", "Hike", "Hiking", "Camping", "Concert", "Festival", "Conference", "Meetup",
                "Picnic", "Dinner", "Christmas", "Thanksgiving", "Halloween", "New Year", "Diwali", "Eid", "Carnival",
                "Retreat", "Roadtrip", "Adventure", "Outing", "Camp", "Exhibition", "Summit", "Convention", "Tournament", "Match", "Game"
            ];

            // Extract individual folder names and count frequencies
            var folderNames = cluster.Select(p => p.FolderPath)
                                     .Where(f => !string.IsNullOrWhiteSpace(f))
                                     .Select(f => 
                                     {
                                         // Safely handle Windows (\) and Linux (/) directory separators, trim trailing slashes
                                         var trimmed = f!.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                                         return Path.GetFileName(trimmed);
                                     })
                                     .Where(name => !string.IsNullOrWhiteSpace(name))
                                     .Select(name => name!)
                                     .ToList();
            // Names that differ only in case are merged. The key kept is the spelling that appears
            // first.
            var folderCounts = folderNames.GroupBy(name => name, StringComparer.OrdinalIgnoreCase)
                                         .ToDictionary(g => g.Key, g => g.Count());

            // Order candidates by folder frequency
            var candidates = folderCounts.OrderByDescending(kv => kv.Value).ToList();

            foreach (var candidate in candidates)
            {
                var name = candidate.Key;
                if (blacklist.Contains(name)) continue;

                // Clean standard parent patterns and underscores for similarity check
                var cleaned = name.Replace('_', ' ').Replace('-', ' ').Trim();
                // The length check runs after separators become spaces and the ends are trimmed,
                // so names like "a_" or "--" are dropped.
                if (cleaned.Length < 3) continue;

                // Skip if names are purely numeric (e.g. 2022, 150)
                if (cleaned.All(char.IsDigit)) continue;

                // Check event keywords or frequency
                bool isEventName = eventKeywords.Any(k => cleaned.Contains(k, StringComparison.OrdinalIgnoreCase)) ||
                                   candidate.Value >= Math.Max(2, (int)(cluster.Count * 0.4));

                if (isEventName)
                {
                    // Remove date digits and spaces (e.g. "Trip 2023" -> "Trip")
                    var finalName = Regex.Replace(cleaned, @"\b(19|20)\d{2}\b", "").Trim();
                    finalName = Regex.Replace(finalName, @"\s+", " ");
                    if (!string.IsNullOrWhiteSpace(finalName) && !blacklist.Contains(finalName))
                    {
                        // ToLower runs before ToTitleCase, so all-caps words are title-cased as
                        // well. Without it, ToTitleCase would leave "NYC TRIP" as it is.
                        return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(finalName.ToLower());
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Recursively checks if <paramref name="target"/> is a descendant of <paramref name="potentialAncestor"/>.
        /// Used to prevent moving a parent album into its own child sub-album.
        /// </summary>
        private bool IsDescendant(EventAlbum? potentialAncestor, EventAlbum target)
        {
            // SubAlbums is walked recursively with no visited set, so a cycle in the album tree
            // would never end.
            if (potentialAncestor is null || target is null) return false;
            if (potentialAncestor.SubAlbums is null) return false;

            foreach (var child in potentialAncestor.SubAlbums)
            {
                if (child == target) return true;
                if (IsDescendant(child, target)) return true;
            }
            return false;
        }

        public async Task HandleKeyAsync(string key)
        {
            switch (key)
            {
                case "Delete" when HasSelection: await DeleteSelectedAsync(); break;
                case "A" when IsCtrlPressed(): SelectAll(); break;
                case "D" when IsCtrlPressed(): SelectNone(); break;
                case "Right": NextPage(); break;
                case "Left": PrevPage(); break;
            }
        }
        /// <summary>
        /// This always returns false, so the Ctrl+A and Ctrl+D cases never match.
        /// </summary>
        private bool IsCtrlPressed() => false;

        private EventAlbum? FindAlbumForPhoto(IEnumerable<EventAlbum> albums, PhotoScore photo)
        {
            foreach (var album in albums)
            {
                // The search is depth-first: an album's own photos are checked before its
                // sub-albums, and the first match is returned.
                if (album.Photos is not null && album.Photos.Contains(photo))
                    return album;

                if (album.SubAlbums is not null)
                {
                    var child = FindAlbumForPhoto(album.SubAlbums, photo);
                    if (child is not null)
                        return child;
                }
            }
            return null;
        }

        /// <summary>
        /// Re-checks the location names of all geotagged photos against their GPS coordinates using the
        /// offline location data. Photos with a pending recorded mismatch or an inconsistent location name
        /// are resolved to their true location; each correction is recorded and saved in bulk.
        /// Returns the number of corrected photos.
        /// </summary>
        public async Task<int> AuditAndResolveLocationMismatchesAsync()
        {
            var geoSpatial = _locationService.GeoSpatial;
            if (geoSpatial is null) return 0;

            int correctedCount = 0;

            List<PhotoScore> updates = [];
            try
            {
                var pendingMismatches = await _cacheService.GetPendingGeocodeMismatchesAsync().ConfigureAwait(false);
                // ToDictionary throws on duplicate paths, including paths that differ only in
                // case. The catch below then ends the audit with nothing saved and a count of 0.
                var pendingDict = pendingMismatches.ToDictionary(m => m.FilePath, StringComparer.OrdinalIgnoreCase);

                List<PhotoScore> geotaggedPhotos;
                lock (_allPhotosLock)
                {
                    // The list is copied under the lock so the loop below can run without holding
                    // it.
                    geotaggedPhotos = [.. _allPhotosList.Where(p => p.Latitude.HasValue && p.Longitude.HasValue)];
                }

                foreach (var photo in geotaggedPhotos)
                {
                    var lat = photo.Latitude!.Value;
                    var lon = photo.Longitude!.Value;

                    bool hasPending = pendingDict.ContainsKey(photo.FilePath);
                    bool isConsistent = geoSpatial.IsLocationConsistent(lat, lon, photo.LocationName);

                    if (hasPending || !isConsistent)
                    {
                        // A match within 35 is tried first, then the fallback lookup.
                        string? trueLocation = geoSpatial.ResolveLocation(lat, lon, 35d) ?? geoSpatial.ResolveLocationWithFallback(lat, lon);
                        if (!string.IsNullOrWhiteSpace(trueLocation) && !string.Equals(photo.LocationName, trueLocation, StringComparison.OrdinalIgnoreCase))
                        {
                            // The mismatch is recorded one photo at a time before the bulk save
                            // runs. If an exception happens later, these records are kept but the
                            // bulk location update is lost.
                            await _cacheService.RecordGeocodeMismatchAsync(photo.FilePath, lat, lon, photo.LocationName, trueLocation).ConfigureAwait(false);
                            // The UI update is awaited, so LocationName has changed before
                            // the grouping below reads it.
                            await RunOnUiAsync(() => photo.LocationName = trueLocation);
                            updates.Add(photo);
                            correctedCount++;
                        }
                    }
                }

                if (updates.Count > 0)
                {
                    // The grouping reads photo.LocationName, which depends on the UI updates above
                    // having already run.
                    var groups = updates.GroupBy(p => p.LocationName ?? string.Empty);
                    foreach (var grp in groups)
                    {
                        if (!string.IsNullOrWhiteSpace(grp.Key))
                        {
                            await _cacheService.UpdatePhotoLocationsBulkAsync(grp.Select(p => p.FilePath), grp.Key).ConfigureAwait(false);
                        }
                    }

                    RunOnUi(() => { /* UI sync */ });

                    _logger?.LogInformation("AuditAndResolveLocationMismatchesAsync: Audited and resolved {Count} location mismatches using offline location DB.", correctedCount);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Error occurred during AuditAndResolveLocationMismatchesAsync.");
            }

            // If an error happens partway through, the count returns only the corrections made up
            // to that point.
            return correctedCount;
        }

        public async Task<string> GetMapThumbnailsBase64Async(string dateStr)
        {
            // The date is matched either as "yyyy-MM-dd" or as "MMM dd, yyyy". The second format
            // uses the current culture's month names, and both are compared exactly.
            var datePhotos = _allPhotosList.Where(p => p.DateTaken.ToString("yyyy-MM-dd") == dateStr || p.DateTaken.ToString("MMM dd, yyyy") == dateStr).ToList();
            if (datePhotos.Count == 0) return "[]";

            // Only the 10 highest-scoring photos get thumbnails. Thumbnails that fail or come back
            // empty are skipped, so the result can hold fewer than 10 entries.
            var photosToWarm = datePhotos.OrderByDescending(p => p.OverallScore).Take(10).ToList();
            var results = new List<object>();

            foreach (var photo in photosToWarm)
            {
                try
                {
                    var bytes = await _thumbnailService.GetThumbnailBytesAsync(photo.FilePath, 120);
                    if (bytes != null && bytes.Length > 0)
                    {
                        var base64 = Convert.ToBase64String(bytes);
                        results.Add(new { FileName = Path.GetFileName(photo.FilePath), Base64 = base64 });
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogDebug(ex, "GetMapThumbnailsBase64Async: Failed to get thumbnail for {File}", photo.FilePath);
                }
            }

            return System.Text.Json.JsonSerializer.Serialize(results);
        }

        public async Task<byte[]?> GetThumbnailBytesAsync(string filePath, int targetSize = 512)
        {
            return await _thumbnailService.GetThumbnailBytesAsync(filePath, targetSize);
        }

        public bool HasSuggestedFaces => SuggestedFaces.Count > 0;
    }
}
