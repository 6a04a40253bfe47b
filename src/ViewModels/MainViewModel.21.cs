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
            if (_faceRecognition == null) return;
            try
            {
                _logger.LogInformation("Loading people clusters from database...");
                var records = await _faceRecognition.GetFaceIdentities();
                FaceClusters.Clear();
                foreach (var r in records)
                {
                    FaceClusters.Add(r);
                }
                SelectedTabIndex = 2; // Tab index 2 is "People"
                IsPeopleTabVisible = true;
                _logger.LogInformation("Loaded {Count} clusters from database.", records.Count);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Failed to load person clusters: {Msg}", ex.Message);
            }
            finally
            {
                IsPeopleLoadInProgress = false;
                // The progress text is cleared only if it still shows the loading message, so any
                // other status set meanwhile stays.
                if (PeopleProgressText == "Loading people clusters...")
                {
                    PeopleProgressText = string.Empty;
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
                await _faceRecognition.SaveFaceIdentityAsync(cluster);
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
                await _faceRecognition.SaveFaceIdentityAsync(cluster);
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
            var allPhotos = GetAllPhotosSnapshot();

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
            var match = _metadataService.LocalContacts.FirstOrDefault(c =>
                (!string.IsNullOrEmpty(cluster.Name) && c.Name.Equals(cluster.Name, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(cluster.EmailAddress) && !string.IsNullOrEmpty(c.Email) && c.Email.Equals(cluster.EmailAddress, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(cluster.PhoneNumber) && !string.IsNullOrEmpty(c.Phone) && c.Phone.Equals(cluster.PhoneNumber, StringComparison.OrdinalIgnoreCase)));

            if (match != null)
            {
                _logger.LogInformation("Matched cluster {Cid} ('{Name}') to contact '{ContactName}' (name/email/phone match)", cluster.Id, cluster.Name, match.Name);
                return match;
            }

            // 3. Fallback: Try matching via embedding distance to contact photos (excluding already-clustered faces).
            if (_faceRecognition != null && _faceRecognition.IsModelLoaded)
            {
                _logger.LogDebug("No direct metadata match, trying embedding distance matching for cluster {Cid}", cluster.Id);
                // This compares the whole library's photos, not only this cluster, so the returned
                // match is not tied to the cluster's own faces.
                var contactPhotoMatches = await _faceRecognition.MatchContactsWithMetadataAsync(allPhotos);
                // Item3 is the distance, and the smallest wins. The result is a tuple, so "no
                // candidate" shows up as a default value with a null Item1.
                var bestMatch = contactPhotoMatches
                    .Where(m => m.Item3 <= ContactMatchThreshold ||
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
            return await _faceRecognition.GetThumbnailPathForClusterAsync(cluster.Id);
        }

        /// <summary>
        /// Gets the sample photo paths for a cluster (up to 20 representative face thumbnails).
        /// </summary>
        public async Task<List<string>> GetClusterSamplePhotosAsync(FaceCluster cluster)
        {
            return await _faceRecognition.GetSamplePhotosForClusterAsync(cluster.Id);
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
            var snapshot = GetAllPhotosSnapshot();
            foreach (var photo in snapshot)
            {
                _clusterThumbCacheService.Queue(photo.FilePath);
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
            _clusterThumbCacheService.Queue(filePath);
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
            await _faceRecognition.MergeClustersAsync(targetId, sourceIds);
            // Reloading the clusters also switches to the People tab and shows it.
            await LoadPeopleClusters();
            await ApplyFilter();
        }

        /// <summary>
        /// Merges multiple provided <see cref="FaceCluster"/> objects into one.
        /// </summary>
        public async Task MergeClustersAsync(FaceCluster target, IEnumerable<FaceCluster> sources)
        {
            var sourceList = sources.ToList();
            await _faceRecognition.MergeClustersAsync(target.Id, sourceList.Select(c => c.Id).ToList());
            await LoadPeopleClusters();
            await ApplyFilter();
        }

        /// <summary>
        /// Splits a set of photos out of an existing ClusterId into a brand new named cluster.
        /// </summary>
        public async Task SplitClusterAsync(int sourceId, string newName, IEnumerable<string> photoPaths)
        {
            await _faceRecognition.SplitClusterAsync(sourceId, newName, photoPaths);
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

            await UiHelpers.StartLoadingAsync(this, "Removing selected photo(s) from library", toDelete.Count, async (progress) =>
            {
                // The database removal starts here and runs while the in-memory lists and albums
                // are pruned below. It is awaited only just before ApplyFilter, so the filter sees
                // both the memory and the database without the deleted rows.
                var metadataTask = _dbService.DoWrite(ctx =>
                {
                    var dbPaths = toDelete.Select(p => p.FilePath).ToList();
                    const int batchSize = 500;
                    // Paths are handled in chunks of 500 and each chunk is saved on its own. A
                    // failure partway through leaves earlier chunks committed; for example, 1,200
                    // paths give saves after 500, 1,000 and 1,200.
                    for (var i = 0; i < dbPaths.Count; i += batchSize)
                    {
                        var batch = dbPaths.Skip(i).Take(batchSize).ToList();
                        foreach (var path in batch)
                        {
                            _metadataService.DirtyFiles.Remove(path);
                            _metadataService.DeleteMetadata(path);
                            _cacheService.DeletePhotoScore(path, ctx);
                        }

                        // SaveChanges is retried up to three times when SQLite reports error 5
                        // (SQLITE_BUSY) or 6 (SQLITE_LOCKED), sleeping 50, 100 and 150 ms, so the
                        // fourth failure or any other error propagates out of the write.
                        for (var attempt = 0; ; attempt++)
                            try
                            {
                                ctx.SaveChanges();
                                break;
                            }
                            catch (Microsoft.Data.Sqlite.SqliteException ex) when ((ex.SqliteErrorCode == 5 || ex.SqliteErrorCode == 6) && attempt < 3)
                            {
                                Thread.Sleep(50 * (attempt + 1));
                            }
                    }
                });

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
            }, token, t => OperationProgressText = t).ConfigureAwait(false);

            // This is fire-and-forget after the loading wrapper finishes. The face search restarts
            // without being awaited, so its errors do not reach this caller.
            _ = SearchUsersByFaceAsync(true);
        }

        #endregion
        #region Spatiotemporal Clustering

        /// <summary>
        /// Generates EventAlbums by spatiotemporal clustering of images with GPS coordinates.
        /// Photos without GPS are co-clustered with GPS photos if they fall within the EventWindow.
        /// </summary>
        public async Task GenerateEventAlbumsAsync(CancellationToken token)
        {
            if (AllLibraryPhotos.Count == 0)
            {
                EventAlbums.Clear();
                IsPhotoAlbumsTabVisible = false;
                StatusText = "ℹ️ No photos loaded to cluster.";
                return;
            }

            // Filter deleted photos early to prevent identical albums from being generated with different GUIDs
            var allNonDeleted = AllLibraryPhotos.Where(p => !p.IsDeleted).ToList();

            string destDir = FolderPath;

            // Clustering runs off the UI thread. Item3 of the result holds the photos whose
            // location should be written back to their files.
            var result = await Task.Run(() => BuildSpatiotemporalEventAlbums(allNonDeleted, destDir, token));

            var generatedAlbums = result.ReadyAlbums;
            EventAlbums.Clear();
            foreach (var album in generatedAlbums)
            {
                EventAlbums.Add(album);
            }

            await DispatcherQueue.EnqueueAsync(() =>
            {
                OperationProgressText = "Saving albums to database...";
                OperationCurrentFile = string.Empty;
                return Task.CompletedTask;
            });

            // Albums are saved before the UI list is rebuilt, so the database holds them even if
            // the dispatcher step fails.
            await _cacheService.SaveAlbumsAsync(FolderPath, generatedAlbums, true);

            var writeList = result.Item3;
            if (writeList.Count > 0)
            {
                // File write-back is fire-and-forget and runs one file at a time. Each failure is
                // only logged, and the method does not wait for the writes to finish.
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

            await DispatcherQueue.EnqueueAsync(async () =>
            {
                // This flag brackets the clear-and-refill, so handlers can skip per-item work
                // until the final stats update.
                _isBulkUpdatingEventAlbums = true;
                EventAlbums.Clear();
                foreach (var album in generatedAlbums)
                {
                    EventAlbums.Add(album);
                }
                _isBulkUpdatingEventAlbums = false;
                UpdateGlobalStats();

                IsPhotoAlbumsTabVisible = EventAlbums.Count > 0;
                if (IsPhotoAlbumsTabVisible)
                {
                    // Tab index 1 is the albums tab.
                    SelectedTabIndex = 1;
                }

                await ApplyAlbumFilterAsync();
            });

            StatusText = $"🗓️ Generated {EventAlbums.Count} event album(s) from spatiotemporal GPS clustering.";
        }
        #endregion

        #region Smart Filters & Stats
        private HashSet<string> RefreshFacePhotoCounts()
        {
            var countsByCluster = new Dictionary<int, int>();
            var setUnknown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var photo in AllLibraryPhotos)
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

            foreach (var cluster in FaceClusters)
            {
                // This rescans the whole library once per cluster, so the cost grows with clusters
                // × photos.
                var photosList = AllLibraryPhotos.Where(p => Enumerable.Contains(p.FaceClusterIds, cluster.Id)).ToList();
                cluster.AllPhotos = photosList;
            }

            return setUnknown;
        }

        #endregion

        /// <summary>
        /// Merges incoming or sidecar ExifTool .dat files into the database.
        /// </summary>
        public void MergeExifToolData(List<string> filesToMerge)
        {
            // Only the currently selected paths are passed along, for the metadata service to use
            // while processing.
            var selectedPaths = GetSelectedPhotos().Select(p => p.FilePath).ToList();
            var processResults = _metadataService.ProcessExifToolFiles(filesToMerge, selectedPaths);

            lock (_allPhotosLock)
            {
                foreach (var photo in _allPhotosList)
                {
                    // Merged metadata is applied in memory under the photos lock before the
                    // database write, so readers never see a half-updated list.
                    if (processResults.TryGetValue(photo.FilePath, out var metadata))
                    {
                        MetadataService.ApplyMetadataToScore(photo, metadata, false);
                    }
                }
            }

            _dbService.ExecuteWrite(_cacheService.SaveResult, processResults);

            StatusText = $"✅ Successfully merged {processResults.Count} results.";
        }

        #region Selection & Slideshow

        /// <summary>
        /// Decrypts and loads an encrypted photo into a BitmapImage.
        /// </summary>
        private async Task LoadEncryptedImageAsync(PhotoScore photo, BitmapImage bitmap)
        {
            try
            {
                // With no password set, nothing is decrypted and the bitmap is left untouched.
                if (string.IsNullOrEmpty(_encryptionPassword))
                {
                    return;
                }

                var encryptedBytes = await File.ReadAllBytesAsync(photo.FilePath);
                var decryptedBytes = EncryptionHelper.Decrypt(encryptedBytes, _encryptionPassword);

                Microsoft.UI.Xaml.Controls.Image? img = null;
                Microsoft.UI.Xaml.Controls.MediaPlayerElement? player = null;
                string ext = Path.GetExtension(photo.FilePath).ToLowerInvariant();
                // The first guess at the media type comes from the flag or ".mp4" and decides
                // which control to wait for. The fuller extension list below then decides how the
                // file is actually shown and resets IsVideo.
                var isVideo = photo.IsVideo || ext == ".mp4";

                // This waits up to 50 × 50 ms (about 2.5 s) for the gallery control to exist and
                // for this photo to still be the current slideshow item. If the user moved on, the
                // method quits below without decrypting to disk.
                for (var attempt = 0; attempt < 50; attempt++)
                {
                    if (isVideo)
                    {
                        player = GalleryVideoPlayer;
                        if (player != null && _currentSlideshowPhoto?.VideoPlayer == player) break;
                    }
                    else
                    {
                        img = GalleryImage;
                        if (img != null && _currentSlideshowPhoto == photo) break;
                    }
                    await Task.Delay(50);
                }

                // This is re-checked after the loop because the loop can also end by running out
                // of attempts.
                if (isVideo)
                {
                    if (player == null || _currentSlideshowPhoto?.VideoPlayer != player) return;
                }
                else
                {
                    if (img == null || _currentSlideshowPhoto != photo) return;
                }

                var safePath = Path.ChangeExtension(photo.FilePath, null);
                // The folder name is the file name without its extension and without a trailing
                // "_enc_<digits>" or "_tmp_enc_<digits>" suffix, so copies that differ only by
                // that suffix share one temp folder. For example, "beach_enc_3.jpg" becomes
                // "beach".
                safePath = Regex.Replace(Path.GetFileName(safePath) ?? Guid.NewGuid().ToString("N"), @"(_enc|_tmp_enc)_(\d+)$", "");
                var tempDir = Path.Combine(Path.GetTempPath(), "photo_organizer", safePath);
                if (!Directory.Exists(tempDir)) Directory.CreateDirectory(tempDir);

                // The decrypted file keeps the encrypted file's name minus its last extension, and
                // it is overwritten on each view.
                var tempFile = Path.Combine(tempDir, Path.GetFileName(Path.ChangeExtension(photo.FilePath, null)));
                await File.WriteAllBytesAsync(tempFile, decryptedBytes);

                photo.TemporaryDecryptedPath = tempFile;
                if (photo.file != null)
                {
                    photo.ClearFileSource();
                }

                var videoExts = new[] { ".mp4", ".mov", ".avi", ".mkv", ".webm", ".3gp", ".m4v", ".wmv", ".flv", ".ts" };
                if (videoExts.Contains(ext))
                {
                    photo.IsVideo = true;
                    if (player != null && _currentSlideshowPhoto?.VideoPlayer == player)
                    {
                        // The source is cleared before a new one is assigned. Playback starts at
                        // volume 0 but unmuted, so raising the volume makes it audible.
                        player.Source = null; // Reset player to prevent native rendering crashes/blank video frames
                        if (player.MediaPlayer != null)
                        {
                            player.MediaPlayer.Source = Windows.Media.Core.MediaSource.CreateFromUri(new Uri(tempFile));
                            player.MediaPlayer.Volume = 0;
                            player.MediaPlayer.IsMuted = false;
                            player.MediaPlayer.Play();
                        }
                    }
                }
                else
                {
                    photo.IsVideo = false;
                    bool decoded = false;
                    // Attempt WIC SoftwareBitmap decode
                    try
                    {
                        var storageFile = await StorageFile.GetFileFromPathAsync(tempFile);
                        using var stream = await storageFile.OpenAsync(FileAccessMode.Read);
                        var decoder = await BitmapDecoder.CreateAsync(stream);

                        // The target size is computed off the UI thread. When the EXIF orientation
                        // swaps the axes, the buffer comes back with width and height exchanged,
                        // and the bitmap dimensions below follow that.
                        var size = await Task.Run(() => CalculateOptimalScreenSize(stream, decoder));
                        var transform = new BitmapTransform
                        {
                            ScaledWidth = size.Width,
                            ScaledHeight = size.Height,
                            InterpolationMode = BitmapInterpolationMode.Fant
                        };

                        var pixelData = await decoder.GetPixelDataAsync(
                            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                            transform, ExifOrientationMode.RespectExifOrientation,
                            ColorManagementMode.DoNotColorManage);

                        var destW = ExifOrientation.IsDimensionSwapped(decoder.OrientationFlipped) ? size.Height : size.Width;
                        var destH = ExifOrientation.IsDimensionSwapped(decoder.OrientationFlipped) ? size.Width : size.Height;

                        var softwareBitmap = new SoftwareBitmap(BitmapPixelFormat.Bgra8, (int)destW, (int)destH, BitmapAlphaMode.Premultiplied);
                        softwareBitmap.CopyFromBuffer(pixelData.DetachPixelData().AsBuffer());

                        var source = new SoftwareBitmapSource();
                        // SoftwareBitmapSource must be fed on the UI thread.
                        await DispatcherQueue.EnqueueAsync(async () => await source.SetBitmapAsync(softwareBitmap));
                        if (img != null)
                        {
                            img.Source = source;
                        }
                        decoded = true;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "WIC SoftwareBitmap tempFile load failed for {Path}", photo.FilePath);
                    }

                    // Fallback: Standard MSIX Windows Runtime API decoder
                    if (!decoded)
                    {
                        try
                        {
                            await DispatcherQueue.EnqueueAsync(() =>
                            {
                                bitmap.UriSource = new Uri(tempFile);
                                return Task.CompletedTask;
                            });
                            if (img != null)
                            {
                                img.Source = bitmap;
                            }
                            return;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Failed to load temp decrypted file as bitmap for {Path}", tempFile);
                        }
                    }

                    // Fallback: Software decoder stream
                    if (!decoded)
                    {
                        using var stream = new InMemoryRandomAccessStream();
                        await stream.WriteAsync(decryptedBytes.AsBuffer());
                        stream.Seek(0);
                        await DispatcherQueue.EnqueueAsync(async () => await bitmap.SetSourceAsync(stream));
                        if (img != null)
                        {
                            img.Source = bitmap;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to decrypt image file {Path}", photo.FilePath);
                // On any failure the photo's file source is dropped, so it is not left showing a
                // stale or partial image.
                if (photo.file != null)
                {
                    photo.ClearFileSource();
                }
            }
        }
        #endregion
    }
}
