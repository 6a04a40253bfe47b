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
    }
}
