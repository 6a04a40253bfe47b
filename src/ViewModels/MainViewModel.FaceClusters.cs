using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace PhotoOrganizerAI.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        private readonly List<EventAlbum> _cachedLeafAlbums = new();

        private void RebuildLeafAlbumsCache()
        {
            // Only albums that directly hold photos are cached. Sub-albums are searched at any
            // depth, and a parent with photos of its own is listed as well as its children.
            _cachedLeafAlbums.Clear();
            var leafAlbums = new List<EventAlbum>();
            void CollectLeafs(IEnumerable<EventAlbum> albums)
            {
                foreach (var a in albums)
                {
                    if (a.Photos != null && a.Photos.Count > 0)
                    {
                        leafAlbums.Add(a);
                    }
                    if (a.SubAlbums != null && a.SubAlbums.Count > 0)
                    {
                        CollectLeafs(a.SubAlbums);
                    }
                }
            }
            CollectLeafs(EventAlbums);
            foreach (var a in leafAlbums)
            {
                _cachedLeafAlbums.Add(a);
            }
        }

        #region Batch Write GPS Metadata

        /// <summary>
        /// Writes the location metadata of each photo in the list to its file in the background.
        /// </summary>
        private async Task WriteBatchLocationMetadataAsync(List<PhotoScore> toWrite, double gpsLat, double gpsLon, string locationName)
        {
            // This copies the list, so later changes to the caller's list do not affect the
            // background writes.
            var writeList = toWrite.ToList();
            // Writes run in the background one file at a time, using each photo's own stored
            // location. The caller returns before any file is written, and failures are only
            // logged.
            _ = Task.Run(async () =>
            {
                foreach (var p in writeList)
                {
                    try
                    {
                        await _exifWriterService.WriteLocationMetadataAsync(p.FilePath, p.Latitude, p.Longitude, p.LocationName);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Failed to write back location metadata to {File}", p.FilePath);
                    }
                }
            });
        }

        #endregion
        #region Face Clusters

        /// <summary>
        /// Loads all face clusters (persons) from the database.
        /// </summary>
        public async Task LoadPeopleClusters()
        {
            // Without a face recognition service, the people list and the tab are left unchanged.
            if (_faceRecognitionService == null) return;
            try
            {
                _logger.LogInformation("Loading people clusters from database...");
                var records = await _cacheService.GetAllIdentitiesAsync();
                FaceIdentities.Clear();
                foreach (var r in records)
                {
                    FaceIdentities.Add(r);
                }
                SelectedTabIndex = 2; // Tab index 2 is "People"
                _logger.LogInformation("Loaded {Count} clusters from database.", records.Count);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Failed to load person clusters: {Msg}", ex.Message);
            }
            finally
            {
                IsFacesLoading = false;
                // The progress text is cleared only if it still shows the loading message, so any
                // other status set meanwhile stays.
                if (FacesStatusText == "Loading people clusters...")
                {
                    FacesStatusText = string.Empty;
                }
            }
        }

        /// <summary>
        /// Updates the name of a face cluster and persists it to the database.
        /// </summary>
        public async Task RenameFaceClusterAsync(FaceCluster cluster, string newName)
        {
            if (cluster == null) return;
            try
            {
                cluster.Name = newName;
                // An explicit rename clears the pending-note flag, while saving a note sets it.
                cluster.IsNotesPending = false; // explicit rename is not just a pending note waiting for clustering
                // Email and Phone are now bound directly in XAML and updated on save
                await _cacheService.UpdateFaceIdentityAsync(cluster);
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to rename cluster in DB: {Msg}", ex.Message);
            }
        }

        [RelayCommand]
        public async Task SaveClusterNoteAsync(FaceCluster? cluster)
        {
            if (cluster == null) return;
            try
            {
                // The note is marked pending before the save, so the stored row carries the flag.
                cluster.IsNotesPending = true;
                await _cacheService.UpdateFaceIdentityAsync(cluster);
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to save cluster note in DB: {Msg}", ex.Message);
            }
        }
        #endregion

        #region Contact & Cluster Matching

        /// <summary>
        /// Attempts to match a face cluster to a local contact by name.
        /// Returns the matched contact info or null if no match found.
        /// If no contact matches by name, tries matching by face embedding against contact photos.
        /// </summary>
        public async Task<ContactInfo?> MatchContactFromCluster(FaceCluster cluster)
        {
            _logger.LogDebug("Attempting to match cluster {Cid} ('{Name}') to contact", cluster.Id, cluster.Name);
            var allPhotos = GetAllPhotos();

            // 1. Gather manually verified contacts from photos in this cluster to prevent Contact Loss.
            var verifiedContactsByEmail = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var verifiedContactsByPhone = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (cluster.SamplePhotos != null)
            {
                foreach (var path in cluster.SamplePhotos)
                {
                    var ps = allPhotos.FirstOrDefault(p => string.Equals(p.FilePath, path, StringComparison.OrdinalIgnoreCase));
                    if (ps != null)
                    {
                        if (!string.IsNullOrEmpty(ps.ContactEmail)) verifiedContactsByEmail.Add(ps.ContactEmail);
                        if (!string.IsNullOrEmpty(ps.ContactPhone)) verifiedContactsByPhone.Add(ps.ContactPhone);
                    }
                }
            }

            // 2. Unified Matching Pass: Name OR Email OR Phone match.
            var localContacts = await _cacheService.GetContactsAsync(CurrentProfileId);
            var match = localContacts.FirstOrDefault(c =>
                (!string.IsNullOrEmpty(cluster.Name) && c.Name.Equals(cluster.Name, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(cluster.EmailAddress) && !string.IsNullOrEmpty(c.Email) && c.Email.Equals(cluster.EmailAddress, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(cluster.PhoneNumber) && !string.IsNullOrEmpty(c.Phone) && c.Phone.Equals(cluster.PhoneNumber, StringComparison.OrdinalIgnoreCase)));

            if (match != null)
            {
                _logger.LogInformation("Matched cluster {Cid} ('{Name}') to contact '{ContactName}' (name/email/phone match)", cluster.Id, cluster.Name, match.Name);
                return match;
            }

            // 3. Fallback: Try matching via embedding distance to contact photos (excluding already-clustered faces).
            if (_faceRecognitionService != null)
            {
                _logger.LogDebug("No direct metadata match, trying embedding distance matching for cluster {Cid}", cluster.Id);
                // Each contact's face embedding is compared with the cluster's representative
                // embedding (a contact without one is at distance 1.0).
                var contactPhotoMatches = localContacts.Select(c => (c, cluster, _faceRecognitionService.MatchFaces(c.FaceEmbedding ?? [], cluster.RepresentativeEmbedding)));
                // Item3 is the distance, and the smallest wins. The result is a tuple, so "no
                // candidate" shows up as a default value with a null Item1.
                var bestMatch = contactPhotoMatches
                    .Where(m => m.Item3 <= FaceMatchThreshold ||
                               !string.IsNullOrEmpty(m.Item1.Email) && verifiedContactsByEmail.Contains(m.Item1.Email) ||
                               !string.IsNullOrEmpty(m.Item1.Phone) && verifiedContactsByPhone.Contains(m.Item1.Phone))
                    .OrderBy(m => m.Item3)
                    .FirstOrDefault();

                if (bestMatch.Item1 != null)
                {
                    _logger.LogInformation("Matched cluster {Cid} ('{Name}') to contact '{ContactName}' via embedding distance {Distance:F3}",
                        cluster.Id, cluster.Name, bestMatch.Item1.Name, bestMatch.Item3);
                    return bestMatch.Item1;
                }
            }

            _logger.LogDebug("No contact match found for cluster {Cid}", cluster.Id);
            return null;
        }

        /// <summary>
        /// Gets the thumbnail path for a cluster's representative face.
        /// </summary>
        public async Task<string?> GetClusterThumbnailPathAsync(FaceCluster cluster)
        {
            return (await _cacheService.GetPhotosForIdentityAsync(cluster.Id)).FirstOrDefault();
        }

        /// <summary>
        /// Gets the sample photo paths for a cluster (up to 20 representative face thumbnails).
        /// </summary>
        public async Task<List<string>> GetClusterSamplePhotosAsync(FaceCluster cluster)
        {
            return (await _cacheService.GetPhotosForIdentityAsync(cluster.Id)).Take(20).ToList();
        }
        #endregion

        #region Cluster Thumbnail Cache

        /// <summary>
        /// Pre-computes and queues a 64 px thumbnail for every photo in the full collection.
        /// Writes are processed sequentially for sidecar safety.
        /// </summary>
        public Task PopulateClusterThumbCacheAsync(string rootPath)
        {
            // An empty root queues nothing. Otherwise every photo in the library is queued,
            // whatever the root is.
            if (string.IsNullOrEmpty(rootPath)) return Task.CompletedTask;
            var snapshot = GetAllPhotos();
            foreach (var photo in snapshot)
            {
                _ = _thumbnailService.GetThumbnailBytesAsync(photo.FilePath, 64);
            }
            return Task.CompletedTask;
        }

        #endregion

        /// <summary>
        /// Enqueues a single photo for cluster thumbnail caching.
        /// Call this when a photo's thumbnail is first loaded to ensure the cache stays warm
        /// for newly imported photos (e.g. after mobile sync).
        /// </summary>
        public void EnqueueClusterThumbCacheItem(string filePath)
        {
            _ = _thumbnailService.GetThumbnailBytesAsync(filePath, 64);
        }
        #region Merge & Split Clusters

        /// <summary>
        /// Checks if two face clusters are compatible to be merged.
        /// We allow merging if they have the exact same name or store an identical contact email.
        /// Two anonymous clusters must remain separate ("Person 1", "Person 2").
        /// </summary>
        public bool AreClustersCompatible(FaceCluster cluster1, FaceCluster cluster2)
        {
            // A null cluster counts as compatible, so callers need not guard against it.
            if (cluster1 == null || cluster2 == null) return true;
            
            var name1 = cluster1.Name?.Trim() ?? "";
            var name2 = cluster2.Name?.Trim() ?? "";
            
            var email1 = cluster1.EmailAddress?.Trim() ?? "";
            var email2 = cluster2.EmailAddress?.Trim() ?? "";

            var phone1 = cluster1.PhoneNumber?.Trim() ?? "";
            var phone2 = cluster2.PhoneNumber?.Trim() ?? "";
            
            // Treat empty or default anonymous placeholders as unknown
            bool isAnonymous1 = string.IsNullOrEmpty(name1) || 
                                name1.Equals("Unknown Person", StringComparison.OrdinalIgnoreCase) ||
                                System.Text.RegularExpressions.Regex.IsMatch(name1, @"^Person\s+\d+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            
            bool isAnonymous2 = string.IsNullOrEmpty(name2) || 
                                name2.Equals("Unknown Person", StringComparison.OrdinalIgnoreCase) ||
                                System.Text.RegularExpressions.Regex.IsMatch(name2, @"^Person\s+\d+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            
            // If both are anonymous (even if not exact same word, e.g. "Person 1" vs "Person 2"), they must remain separate
            if (isAnonymous1 && isAnonymous2)
            {
                return false;
            }
            
            // Compatible if both are named and match exactly
            if (!isAnonymous1 && !isAnonymous2 && name1.Equals(name2, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            
            // Compatible if one is named and the other is anonymous ("Person")
            if ((isAnonymous1 && !isAnonymous2) || (!isAnonymous1 && isAnonymous2))
            {
                return true;
            }
            
            // Compatible if both have identical email or phone id
            if (!string.IsNullOrEmpty(email1) && email1.Equals(email2, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!string.IsNullOrEmpty(phone1) && phone1.Equals(phone2, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Merges a list of source FaceClusterIds into a target FaceClusterId.
        /// </summary>
        public async Task MergeClustersAsync(int targetId, List<int> sourceIds)
        {
            await _cacheService.MergeIdentitiesAsync(targetId, sourceIds);
            // Reloading the clusters also switches to the People tab.
            await LoadPeopleClusters();
            await ApplyFilter();
        }

        /// <summary>
        /// Merges multiple provided <see cref="FaceCluster"/> objects into one.
        /// </summary>
        public async Task MergeClustersAsync(FaceCluster target, IEnumerable<FaceCluster> sources)
        {
            var sourceList = sources.ToList();
            await _cacheService.MergeIdentitiesAsync(target.Id, sourceList.Select(c => c.Id).ToList());
            await LoadPeopleClusters();
            await ApplyFilter();
        }

        /// <summary>
        /// Splits a set of photos out of an existing ClusterId into a brand new named cluster.
        /// </summary>
        public async Task SplitClusterAsync(int sourceId, string newName, IEnumerable<string> photoPaths)
        {
            var paths = photoPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var faceIds = (await _cacheService.GetAllFacesForIdentityAsync(sourceId)).Where(f => paths.Contains(f.PhotoPath)).Select(f => f.Id).ToList();
            var newId = await _cacheService.CreateIdentityAsync(newName, []);
            await _cacheService.AssignFacesToIdentityAsync(faceIds, newId);
            await _cacheService.UpdateIdentityCentroidAsync(newId);
            await _cacheService.UpdateIdentityCentroidAsync(sourceId);
            await LoadPeopleClusters();
            await ApplyFilter();
        }

        #endregion

        #region Delete Operations

        /// <summary>
        /// Marks the specified PhotoScore objects as deleted in the database and filters them from the UI.
        /// </summary>
        public async Task DeletePhotosAsync(IEnumerable<PhotoScore> photos, CancellationToken token)
        {
            if (photos == null) return;
            var toDelete = photos.ToList();
            if (toDelete.Count == 0) return;

            var failCount = 0;
            var successCount = 0;
            var reachedApplyFilter = false;

            // The progress overlay advances one step per photo; each step also checks the token.
            var progressToken = BeginProgress("Removing selected photo(s) from library", string.Empty, false);
            var progressDone = 0;
            Task progress()
            {
                token.ThrowIfCancellationRequested();
                UpdateProgress(100.0 * ++progressDone / toDelete.Count, $"Removing photo {progressDone} of {toDelete.Count}...");
                return Task.CompletedTask;
            }
            try
            {
                // The database removal starts here and runs while the in-memory lists and albums
                // are pruned below. It is awaited only just before ApplyFilter, so the filter sees
                // both the memory and the database without the deleted rows.
                var metadataTask = _cacheService.DeleteFromCacheAsync(toDelete.Select(p => p.FilePath));

                // A set makes each membership test constant time while every album is scanned.
                // Matching uses PhotoScore equality, so only the same objects that were passed in
                // are removed.
                var hashset = new HashSet<PhotoScore>(toDelete);
                lock (_allPhotosLock)
                {
                    _allPhotosList.RemoveAll(p => hashset.Contains(p));
                    TotalPhotos = _allPhotosList.Count;
                }

                foreach (var album in GetAllAlbumsFlattened())
                {
                    if (album.Photos != null)
                    {
                        var remaining = new List<PhotoScore>();
                        var hasRemoved = false;
                        foreach (var p in album.Photos)
                        {
                            if (hashset.Contains(p))
                            {
                                hasRemoved = true;
                                continue;
                            }

                            remaining.Add(p);
                        }

                        // Photos is replaced with a new collection rather than edited in place, so
                        // bindings get a single change. Albums with nothing removed keep their
                        // existing collection.
                        if (hasRemoved)
                            album.Photos = new ObservableCollection<PhotoScore>(remaining);
                    }
                }

                // Progress advances once per photo, and the photo is flagged as deleted after its
                // step is reported.
                foreach (var p in toDelete)
                {
                    await progress();
                    p.IsDeleted = true;
                    successCount++;
                }

                // This second pass covers only the top-level albums and their direct sub-albums.
                // Unlike the flattened pass above, it calls UpdateDisplayedPhotos, but only where
                // the count changed.
                foreach (var album in EventAlbums)
                {
                    var top = album.Photos.Where(p => !hashset.Contains(p)).ToList();
                    if (top.Count != album.Photos.Count)
                    {
                        album.Photos = new ObservableCollection<PhotoScore>(top);
                        album.UpdateDisplayedPhotos();
                    }

                    foreach (var sub in album.SubAlbums)
                    {
                        var subTop = sub.Photos.Where(p => !hashset.Contains(p)).ToList();
                        if (subTop.Count != sub.Photos.Count)
                        {
                            sub.Photos = new ObservableCollection<PhotoScore>(subTop);
                            sub.UpdateDisplayedPhotos();
                        }
                    }
                }

                TotalPhotos = _allPhotosList.Count;
                await metadataTask;
                // Set before ApplyFilter so later code can tell whether the run got past the
                // database write.
                reachedApplyFilter = true;
                await ApplyFilter();
                UpdateSelectionCount();

                StatusText = failCount == 0
                    ? $"✅ Deleted {successCount} photo(s)."
                    : $"⚠️ Deleted {successCount} photo(s), {failCount} failed.";
            }
            finally
            {
                EndProgress(progressToken);
            }

            // This is fire-and-forget after the progress ends. The face list reloads without
            // being awaited, so its errors do not reach this caller.
            _ = LoadFaceIdentitiesAsync();
        }

        #endregion

        #region Smart Filters & Stats
        private HashSet<string> RefreshFacePhotoCounts()
        {
            var countsByCluster = new Dictionary<int, int>();
            var setUnknown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var photo in _allPhotosList)
            {
                if (photo.FaceClusterIds.Count == 0)
                {
                    setUnknown.Add(photo.FilePath);
                    continue;
                }

                foreach (var clusterId in photo.FaceClusterIds)
                {
                    // Counts per cluster are tallied here but not returned. Only the set of photos
                    // with no face cluster leaves this method.
                    countsByCluster[clusterId] = countsByCluster.TryGetValue(clusterId, out var count) ? count + 1 : 1;
                }
            }

            foreach (var cluster in FaceIdentities)
            {
                // This rescans the whole library once per cluster, so the cost grows with clusters
                // × photos.
                var photosList = _allPhotosList.Where(p => Enumerable.Contains(p.FaceClusterIds, cluster.Id)).ToList();
                cluster.AllPhotos = photosList;
            }

            return setUnknown;
        }

        #endregion
    }
}
