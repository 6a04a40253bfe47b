/*
 * Handles selection, removal from the collection, manual location and EXIF edits, compare mode and
 * duplicate grouping for the photo collection. The selection state lives on each PhotoScore, and
 * UpdateSelectionCount recomputes the counts and dependent UI state from it. Removal saves to the
 * cache first, then changes the master list under _allPhotosLock, clears album membership and
 * refilters on the UI thread. Location and metadata edits save through the cache service and then
 * refresh the map photos. Duplicate handling merges photos into groups with union-find over five
 * signals and then rewrites each photo's best and keep flags.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace PhotoOrganizerAI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [RelayCommand]
    private void SelectAllGlobal()
    {
        // An empty list counts as not all selected, and the loop then does nothing. With 3 photos
        // of which 2 are selected, all 3 become selected; only when all 3 are selected are they
        // all cleared.
        bool isAllSelected = _currentFilteredList.Count > 0 && _currentFilteredList.All(p => p.IsSelected);
        foreach (var photo in _currentFilteredList)
            photo.IsSelected = !isAllSelected;
        UpdateSelectionCount();
    }

    [RelayCommand]
    private void SelectBelowThreshold()
    {
        // Every displayed photo is overwritten, so any earlier manual selection is replaced rather
        // than added to.
        foreach (var photo in DisplayedPhotos)
            photo.IsSelected = photo.Status is PhotoStatus.Reject or PhotoStatus.WeakAi or PhotoStatus.Duplicate or PhotoStatus.Screenshot or PhotoStatus.TooSmall;
        UpdateSelectionCount();
    }

    public void ToggleSelection(PhotoScore photo)
    {
        photo.IsSelected = !photo.IsSelected;
        UpdateSelectionCount();
    }

    private void Photo_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsSelected changes trigger a recount; other property changes are ignored.
        if (e.PropertyName == nameof(PhotoScore.IsSelected))
            UpdateSelectionCount();
    }

    public void UpdateSelectionCount()
    {
        // Counts only DisplayedPhotos, so selected photos hidden by the current filter are not
        // included; GetAllSelectedPhotos looks wider.
        SelectedCount = DisplayedPhotos.Count(p => p.IsSelected);
        HasSelection = SelectedCount > 0;
        // A failure here is logged at debug level and swallowed so the button-text notifications
        // below still fire.
        try { DeleteSelectedCommand.NotifyCanExecuteChanged(); }
        catch (Exception ex) { _logger.LogDebug(ex, "DeleteSelectedCommand.NotifyCanExecuteChanged failed."); }
        OnPropertyChanged(nameof(SelectAllGlobalButtonText));
        OnPropertyChanged(nameof(SelectAllButtonText));
    }

    public async Task RemovePhotosAsync(IEnumerable<PhotoScore> photos)
    {
        // Materialized once so the caller's sequence is enumerated a single time and the same list
        // feeds both the cache removal and the UI update.
        var photoList = photos.ToList();

        // The cache removal is awaited before the in-memory list is touched.
        await _scanService.RemovePhotosFromCacheOnlyAsync(photoList.Select(p => p.FilePath).ToList());

        // Without a dispatcher the list is updated inline.
        RunOnUi(() =>
        {
            // A HashSet makes each RemoveAll check a lookup instead of a scan of photoList.
            var toRemoveSet = new HashSet<PhotoScore>(photoList);
            // The lock keeps the removal and the TotalPhotos count consistent with other users of
            // _allPhotosList.
            lock (_allPhotosLock)
            {
                _allPhotosList.RemoveAll(p => toRemoveSet.Contains(p));
                TotalPhotos = _allPhotosList.Count;
            }

            // Mark removed photos as logically deleted, unselect them and take them out of the
            // albums and their sub-albums, as DeletePhotoAsync does.
            foreach (var p in photoList)
            {
                p.IsDeleted = true;
                p.IsSelected = false;
                RemovePhotoFromAlbums(p);
            }

            // The filter is reapplied once, after the list and albums have changed, and the count
            // then reflects the rebuilt view.
            ApplyFilter(-1);
            UpdateSelectionCount();
            StatusText = $"Removed {photoList.Count} photo reference(s).";
        });
    }

    public List<PhotoScore> GetAllSelectedPhotos()
    {
        // Paths are compared case-insensitively because the same photo can sit in the master list
        // and in albums; "C:\A.jpg" and "c:\a.jpg" give one entry.
        var selectedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var selectedPhotos = new List<PhotoScore>();

        void Collect(IEnumerable<PhotoScore>? photos)
        {
            if (photos == null) return;
            foreach (var p in photos)
            {
                // Add returns false for a path already taken, so only the first selected instance
                // is kept; an unselected copy seen earlier does not block a later selected one.
                if (p.IsSelected && selectedPaths.Add(p.FilePath))
                    selectedPhotos.Add(p);
            }
        }

        // The master list is scanned first, so its instance wins over album copies of the same
        // path.
        Collect(_allPhotosList);

        foreach (var album in EventAlbums)
        {
            Collect(album.Photos);
            if (album.SubAlbums != null)
            {
                foreach (var sub in album.SubAlbums)
                    Collect(sub.Photos);
            }
        }

        return selectedPhotos;
    }

    private async Task DoDeletePhotosAsync(List<PhotoScore> photos, bool skipDialog = false)
    {
        // Deletes are metadata operations only, independent of AI/Geocoding tasks.

        if (!skipDialog)
        {
            var owner = App.MainWindow;
            if (owner?.Content is Microsoft.UI.Xaml.FrameworkElement root)
            {
                var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
                {
                    Title = "Remove from Collection",
                    Content = $"Are you sure you want to remove {photos.Count} photo(s) from this collection?\n(Original files will NOT be deleted)",
                    PrimaryButtonText = "Remove",
                    CloseButtonText = "Cancel",
                    DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close,
                    XamlRoot = root.XamlRoot
                };
                var result = await dialog.ShowAsync();
                // Any result other than the Remove button, including Cancel or dismissing the
                // dialog, aborts; Close is the default button.
                if (result != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) return;
            }
        }

        await RemovePhotosAsync(photos);
    }

    [RelayCommand]
    private async Task UpdateManualLocationAsync(string newLocationName)
    {
        if (SelectedPhoto == null) return;
        // Captured in a local so the awaits below keep acting on this photo even if SelectedPhoto
        // changes meanwhile.
        var photo = SelectedPhoto;

        // Blank input or "Unknown" in any case clears the location without geocoding, and no EXIF
        // write happens in this branch.
        if (string.IsNullOrWhiteSpace(newLocationName) || newLocationName.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
        {
            photo.LocationName = string.Empty;
            photo.Latitude = null; 
            photo.Longitude = null;
            
            await _cacheService.SaveScoreAsync(photo);
            await _cacheService.FlushToDiskAsync();

            UpdateMapPhotosAsync();
            return;
        }

        // Set only for the geocoding path; the finally block resets it even when an exception
        // escapes.
        IsGeocoding = true;
        try
        {
            var result = await _locationService.ForwardGeocodeAsync(newLocationName);
            if (result.HasValue)
            {
                photo.Latitude = result.Value.Latitude;
                photo.Longitude = result.Value.Longitude;
                photo.LocationName = result.Value.DisplayName;
                
                await _cacheService.SaveScoreAsync(photo);
                await _cacheService.FlushToDiskAsync();

                // Force the EventAlbums sidebar to instantly reflect this change
                UpdateMapPhotosAsync();

                if (photo.Latitude.HasValue && photo.Longitude.HasValue)
                {
                    var writeResult = await _exifWriterService.WriteLocationExifAsync(photo.FilePath, photo.Latitude.Value, photo.Longitude.Value);

                    // On EXIF failure the cache already holds the new location, so the status
                    // reports a partial save and the file-size refresh is skipped.
                    if (!writeResult.Success)
                    {
                        this.StatusText = "Saved to database, but EXIF failed: " + writeResult.ErrorMessage;
                        return;
                    }

                    // Writing EXIF changes the file, so its size and write time are read again and
                    // the cached timestamp is updated to match.
                    var fileInfo = new FileInfo(photo.FilePath);
                    photo.FileSizeBytes = fileInfo.Length;
                    photo.LastModifiedUtc = fileInfo.LastWriteTimeUtc;
                    _cacheService.UpdateCachedTimestamp(photo.FilePath, photo.LastModifiedUtc);
                }
            }
            else
            {
                this.StatusText = "Could not find coordinates for that location.";
                // The typed text is still kept as the location name, but coordinates are cleared
                // and saved.
                photo.LocationName = newLocationName;
                photo.Latitude = null; 
                photo.Longitude = null;

                await _cacheService.SaveScoreAsync(photo);
                await _cacheService.FlushToDiskAsync();
                
                // ✅ Force instant sidebar update on failure as well
                UpdateMapPhotosAsync();
            }
        }
        finally
        {
            IsGeocoding = false;
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task UpdateMetadataAsync()
    {
        // Uses only the displayed, selected photos, not every selected photo across albums.
        var selected = DisplayedPhotos.Where(p => p.IsSelected).ToList();
        if (selected.Count == 0) return;

        StatusText = $"Updating EXIF/Location for {selected.Count} photo(s)...";

        // Work runs off the UI thread; each photo is cloned so RefreshExifAsync mutates the copy,
        // and the results are copied back on the UI thread.
        await Task.Run(async () =>
        {
            var analysisService = App.Services.GetRequiredService<ImageAnalysisService>();

            // The write queue is started before any EnqueueSave and flushed once after the loop.
            _cacheService.StartWriteQueue();

            foreach (var photo in selected)
            {
                var clone = photo.Clone();
                await analysisService.RefreshExifAsync(clone);

                await RunOnUiAsync(() =>
                {
                    photo.DateTaken = clone.DateTaken;
                    photo.CameraMake = clone.CameraMake;
                    photo.CameraModel = clone.CameraModel;
                    photo.ISO = clone.ISO;
                    photo.ShutterSpeed = clone.ShutterSpeed;
                    photo.Aperture = clone.Aperture;
                    photo.FocalLength = clone.FocalLength;
                    photo.Latitude = clone.Latitude;
                    photo.Longitude = clone.Longitude;

                    // When EXIF supplies coordinates the old location name is cleared; when it has
                    // none, the previous name stays.
                    if (photo.Latitude != null && photo.Longitude != null)
                        photo.LocationName = string.Empty;
                });

                // The UI copy-back above is awaited, so the save below holds the refreshed values.
                _cacheService.EnqueueSave(photo);
            }

            await _cacheService.FlushToDiskAsync();
            UpdateMapPhotosAsync();
        });

        // Reached after the background task completes.
        StatusText = $"Metadata updated for {selected.Count} photo(s).";
    }

    [RelayCommand]
    private async Task DeleteSingleAsync(PhotoScore photo)
    {
        var owner = App.MainWindow;
        // Same confirmation as DoDeletePhotosAsync but for one photo; without a main window
        // content it removes without asking.
        if (owner?.Content is Microsoft.UI.Xaml.FrameworkElement root)
        {
            var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                Title = "Remove from Collection",
                Content = $"Are you sure you want to remove '{photo.FileName}' from this collection?\n(The original file will NOT be deleted)",
                PrimaryButtonText = "Remove",
                CloseButtonText = "Cancel",
                DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close,
                XamlRoot = root.XamlRoot
            };
            var result = await dialog.ShowAsync();
            if (result != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) return;
        }

        await RemovePhotosAsync(new[] { photo });
    }

    [RelayCommand]
    private void OpenCompareMode(PhotoScore photo)
    {
        // Only the first compare slot is set here; CloseCompareMode clears both slots.
        ComparePhotoA = photo;
        CompareMode = true;
    }

    [RelayCommand]
    private void CloseCompareMode()
    {
        CompareMode = false;
        ComparePhotoA = null;
        ComparePhotoB = null;
    }

    /// <summary>
    /// A group counts as having duplicates only with two or more photos in it.
    /// </summary>
    public bool HasSelectedPhotoDuplicates => ActiveClusterGroupPhotos.Count > 1;
    public bool SelectedPhotoIsBest => SelectedPhoto?.IsBestInGroup == true && HasSelectedPhotoDuplicates;
    public bool SelectedPhotoIsBadDuplicate => SelectedPhoto != null && !SelectedPhoto.IsBestInGroup && HasSelectedPhotoDuplicates;

    /// <summary>
    /// The explicit best flag wins; otherwise the highest OverallScore is used, e.g. scores 0.6 and
    /// 0.8 give the 0.8 photo. Null when the group is empty.
    /// </summary>
    public PhotoScore? BestPhotoInActiveGroup =>
        ActiveClusterGroupPhotos.FirstOrDefault(p => p.IsBestInGroup) ??
        ActiveClusterGroupPhotos.OrderByDescending(p => p.OverallScore).FirstOrDefault();

    [RelayCommand]
    public void SwitchToBestDuplicate()
    {
        var best = BestPhotoInActiveGroup;
        if (best != null)
        {
            SelectedPhoto = best;
            StatusText = $"👑 Switched to Best photo: {best.FileName}";
        }
    }

    [RelayCommand]
    public void SetDuplicateAsBest(PhotoScore? photo)
    {
        if (photo == null) return;
        // Afterwards at most one photo in the group is best and user-kept; it becomes Keep, others
        // move from Pending to Duplicate and keep any other status. If photo is not in the group,
        // every flag is cleared.
        foreach (var p in ActiveClusterGroupPhotos)
        {
            p.IsBestInGroup = (p == photo);
            p.IsUserKeep = (p == photo);
            if (p == photo) p.Status = PhotoStatus.Keep;
            else if (p.Status == PhotoStatus.Pending) p.Status = PhotoStatus.Duplicate;
            _cacheService.EnqueueSave(p);
        }
        // These are computed properties, so their change notifications are raised by hand.
        OnPropertyChanged(nameof(SelectedPhotoIsBest));
        OnPropertyChanged(nameof(SelectedPhotoIsBadDuplicate));
        OnPropertyChanged(nameof(BestPhotoInActiveGroup));
        StatusText = $"👑 Set '{photo.FileName}' as Best photo to keep.";
    }

    [RelayCommand]
    public void MarkDuplicateAsBad(PhotoScore? photo)
    {
        if (photo == null) return;
        photo.IsBestInGroup = false;
        photo.IsUserKeep = false;
        photo.Status = PhotoStatus.Duplicate;
        _cacheService.EnqueueSave(photo);

        // If the demoted photo was the only best, the highest-scoring other photo is promoted;
        // with scores 0.9 (demoted), 0.7 and 0.5, the 0.7 photo becomes best.
        if (!ActiveClusterGroupPhotos.Any(p => p.IsBestInGroup))
        {
            var topRemaining = ActiveClusterGroupPhotos.Where(p => p != photo).OrderByDescending(p => p.OverallScore).FirstOrDefault();
            if (topRemaining != null)
            {
                topRemaining.IsBestInGroup = true;
                topRemaining.IsUserKeep = true;
                topRemaining.Status = PhotoStatus.Keep;
                _cacheService.EnqueueSave(topRemaining);
            }
        }
        OnPropertyChanged(nameof(SelectedPhotoIsBest));
        OnPropertyChanged(nameof(SelectedPhotoIsBadDuplicate));
        OnPropertyChanged(nameof(BestPhotoInActiveGroup));
        StatusText = $"🗑️ Marked '{photo.FileName}' as bad duplicate.";
    }

    /// <summary>
    /// Returns groups of two or more non-deleted photos and marks exactly one best photo in each,
    /// changing the shared PhotoScore objects without saving them.
    /// </summary>
    public List<List<PhotoScore>> GetValidDuplicateGroups()
    {
        List<PhotoScore> all;
        lock (_allPhotosLock)
        {
            // Clustering works on a snapshot taken under the lock, so later changes to the list do
            // not affect it.
            all = _allPhotosList.Where(p => !p.IsDeleted).ToList();
        }

        // _allPhotosList is the canonical source.
        // We fall back to Photos only if _allPhotosList is empty.
        if (all.Count == 0)
            all = Photos.Where(p => !p.IsDeleted).ToList();

        // With fewer than two photos no group can form.
        if (all.Count < 2) return new();

        // Union-find clustering
        var parent = new int[all.Count];
        for (int i = 0; i < all.Count; i++) parent[i] = i;

        // Find compresses paths as it recurses; Union links one root under the other, so order of
        // unions does not change the final clusters.
        int Find(int x) => parent[x] == x ? x : parent[x] = Find(parent[x]);
        void Union(int a, int b)
        {
            int ra = Find(a), rb = Find(b);
            if (ra != rb) parent[ra] = rb;
        }

        // Photos with an empty path are left out; if two share a path, the later index wins. Used
        // by layers 4 and 5.
        var pathToIndex = new Dictionary<string, int>(all.Count, StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < all.Count; i++)
        {
            if (!string.IsNullOrEmpty(all[i].FilePath))
                pathToIndex[all[i].FilePath] = i;
        }

        // Layer 1: Existing DuplicateGroupId
        var groupIdMap = all.Select((p, idx) => (p, idx)).Where(t => !string.IsNullOrEmpty(t.p.DuplicateGroupId)).GroupBy(t => t.p.DuplicateGroupId, StringComparer.OrdinalIgnoreCase);
        // Every member is unioned with the first member, so the whole group ends up under one
        // root.
        foreach (var group in groupIdMap)
        {
            int firstIdx = -1;
            foreach (var t in group)
            {
                if (firstIdx == -1) firstIdx = t.idx;
                else Union(firstIdx, t.idx);
            }
        }

        // Layer 2: File Name + Size Signature match
        var sigMap = all.Select((p, idx) => (p, idx)).Where(t => t.p.FileSizeBytes > 0 && !string.IsNullOrEmpty(t.p.FileName)).GroupBy(t => $"{t.p.FileName.ToLowerInvariant()}_{t.p.FileSizeBytes}");
        // Keys are lowercase name plus size, so "IMG_1.JPG" of 2048 bytes becomes "img_1.jpg_2048"
        // and matches the same file in another folder; zero-size or nameless photos are skipped.
        foreach (var group in sigMap)
        {
            int firstIdx = -1;
            foreach (var t in group)
            {
                if (firstIdx == -1) firstIdx = t.idx;
                else Union(firstIdx, t.idx);
            }
        }

        // Layer 3: Perceptual Hash match
        var hashMap = all.Select((p, idx) => (p, idx)).Where(t => t.p.PerceptualHash != 0).GroupBy(t => t.p.PerceptualHash);
        // Only exactly equal non-zero hashes are merged; there is no distance tolerance.
        foreach (var group in hashMap)
        {
            int firstIdx = -1;
            foreach (var t in group)
            {
                if (firstIdx == -1) firstIdx = t.idx;
                else Union(firstIdx, t.idx);
            }
        }

        // Layer 4: Explicit SimilarPhotoPaths lists
        for (int i = 0; i < all.Count; i++)
        {
            var p = all[i];
            if (p.SimilarPhotoPaths != null && p.SimilarPhotoPaths.Count > 0)
            {
                foreach (var sp in p.SimilarPhotoPaths)
                {
                    // Listed paths not found in the snapshot, such as deleted photos, are ignored.
                    if (pathToIndex.TryGetValue(sp, out int spIdx))
                        Union(i, spIdx);
                }
            }
        }

        // Layer 5: Explicit DuplicateFoldersPath lists
        for (int i = 0; i < all.Count; i++)
        {
            var p = all[i];
            if (p.DuplicateFoldersPath != null && p.DuplicateFoldersPath.Count > 0)
            {
                foreach (var dfp in p.DuplicateFoldersPath)
                {
                    if (pathToIndex.TryGetValue(dfp, out int dfpIdx))
                        Union(i, dfpIdx);
                }
            }
        }

        // Clusters are transitive: if A matches B by name and B matches C by hash, A, B and C form
        // one group.
        var clusters = new Dictionary<int, List<PhotoScore>>();
        for (int i = 0; i < all.Count; i++)
        {
            int root = Find(i);
            if (!clusters.TryGetValue(root, out var list)) { list = new List<PhotoScore>(); clusters[root] = list; }
            list.Add(all[i]);
        }

        var trueDuplicateGroups = new List<List<PhotoScore>>();
        foreach (var group in clusters.Values)
        {
            if (group.Count < 2) continue;
            // Best is chosen by existing best flag, then user keep, then highest score with larger
            // file size as tie-break; among several flagged photos the first in list order wins.
            var best = group.FirstOrDefault(p => p.IsBestInGroup) ?? group.FirstOrDefault(p => p.IsUserKeep) ?? group.OrderByDescending(p => p.OverallScore).ThenByDescending(p => p.FileSizeBytes).First();
            // The best photo moves from Duplicate to Keep; every other member loses its flags and
            // moves from Pending to Duplicate, other statuses unchanged.
            best.IsBestInGroup = true; best.IsUserKeep = true; if (best.Status == PhotoStatus.Duplicate) best.Status = PhotoStatus.Keep;
            foreach (var p in group) { if (p != best) { p.IsBestInGroup = false; p.IsUserKeep = false; if (p.Status == PhotoStatus.Pending) p.Status = PhotoStatus.Duplicate; } }
            trueDuplicateGroups.Add(group);
        }
        return trueDuplicateGroups;
    }
}
