/*
 * Selects, deletes and re-rates photos in duplicate groups, and builds event albums after a scan.
 * The selection commands mark every photo not flagged IsBestInGroup, clear the mark on the best
 * photo, then call UpdateSelectionCount and set StatusText. Deletion goes through
 * DoDeletePhotosAsync. The album method clusters photos on a thread-pool thread, saves geocoding
 * and albums through the cache service, then rebuilds EventAlbums on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using Microsoft.UI.Xaml;
namespace PhotoOrganizerAI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Works over every group from GetValidDuplicateGroups, and totalSelected counts only the
    /// marked photos, so a group of three with one best photo adds 2. A group with no best photo
    /// has all its photos marked.
    /// </summary>
    [RelayCommand]
    public void SelectAllBadReferencesGlobal()
    {
        var validGroups = GetValidDuplicateGroups();
        if (validGroups.Count == 0)
        {
            StatusText = "No duplicate sets with 1 or more bad references found.";
            return;
        }

        int totalSelected = 0;
        // Holds the best photo of the first group that has one, and is used only if nothing is
        // selected once the loop ends.
        PhotoScore? firstBadPhotoOverall = null;

        foreach (var group in validGroups)
        {
            var best = group.FirstOrDefault(p => p.IsBestInGroup);
            if (firstBadPhotoOverall == null && best != null)
            {
                firstBadPhotoOverall = best;
            }

            foreach (var p in group)
            {
                if (p.IsBestInGroup)
                {
                    p.IsSelected = false;
                }
                else
                {
                    p.IsSelected = true;
                    totalSelected++;
                }
            }

            // If the shown photo belongs to this group but is not its best, the view moves to the
            // best photo, so the shown photo is not one just marked.
            if (SelectedPhoto != null && group.Contains(SelectedPhoto) && best != null && !ReferenceEquals(SelectedPhoto, best))
            {
                SelectedPhoto = best;
            }
        }

        if (SelectedPhoto == null && firstBadPhotoOverall != null)
        {
            SelectedPhoto = firstBadPhotoOverall;
        }

        UpdateSelectionCount();
        StatusText = $"Selected {totalSelected} bad reference(s) across {validGroups.Count} duplicate sets. Best photos are preserved.";
    }

    /// <summary>
    /// Needs at least two photos in the active group. If none is flagged best,
    /// BestPhotoInActiveGroup is promoted and pinned with IsUserKeep before the loop, so that photo
    /// is the one left unmarked.
    /// </summary>
    [RelayCommand]
    public void SelectAllBadDuplicatesInGroup()
    {
        if (ActiveClusterGroupPhotos.Count < 2)
        {
            StatusText = "No duplicates or bad references to select in this group.";
            return;
        }

        bool hasBest = ActiveClusterGroupPhotos.Any(p => p.IsBestInGroup);
        if (!hasBest)
        {
            var expectedBest = BestPhotoInActiveGroup;
            if (expectedBest != null)
            {
                expectedBest.IsBestInGroup = true;
                expectedBest.IsUserKeep = true;
            }
        }

        int selectedCount = 0;
        // badToShow holds the photo flagged best, read after any promotion above, and it becomes
        // SelectedPhoto so the kept photo is shown.
        var badToShow = ActiveClusterGroupPhotos.FirstOrDefault(p => p.IsBestInGroup);

        foreach (var p in ActiveClusterGroupPhotos)
        {
            if (!p.IsBestInGroup)
            {
                p.IsSelected = true;
                selectedCount++;
            }
            else
            {
                p.IsSelected = false;
            }
        }

        if (badToShow != null && !ReferenceEquals(SelectedPhoto, badToShow))
        {
            SelectedPhoto = badToShow;
        }

        UpdateSelectionCount();
        StatusText = $"Selected {selectedCount} bad reference(s) for deletion. Best photo is kept.";
    }

    [RelayCommand]
    public async Task DeleteBadDuplicatesInGroupAsync()
    {
        // Photos already deleted are excluded, so a repeat run finds nothing and stops early. A
        // group with fewer than two photos has no bad copy, as in SelectAllBadDuplicatesInGroup.
        var badPhotos = ActiveClusterGroupPhotos.Where(p => !p.IsBestInGroup && !p.IsDeleted).ToList();
        if (ActiveClusterGroupPhotos.Count < 2 || badPhotos.Count == 0)
        {
            StatusText = "No bad duplicates to delete in this group.";
            return;
        }

        await DoDeletePhotosAsync(badPhotos);
    }

    [RelayCommand]
    public async Task DeleteCurrentDuplicateAsync()
    {
        // Deletes only the shown photo, and does nothing when none is shown.
        if (SelectedPhoto == null) return;

        var current = SelectedPhoto;
        // The best photo is read before the delete call. Afterwards the view moves to it only if
        // it is a different photo and is not marked deleted, otherwise SelectedPhoto is not
        // changed here.
        var best = BestPhotoInActiveGroup;
        await DoDeletePhotosAsync(new List<PhotoScore> { current });

        if (best != null && !ReferenceEquals(best, current) && !best.IsDeleted)
        {
            SelectedPhoto = best;
        }
    }

    [RelayCommand]
    private void ClusterKeepToggled(PhotoScore photo)
    {
        // Checking IsUserKeep pins the status to Keep. Clearing it rebuilds the status from
        // scores, and the first check that fails wins: sharpness, focus, eyes (only with faces),
        // overall score, then group membership. Example: sharpness 50, focus 60, no faces, overall
        // 35 gives Review, while sharpness 10 with overall 80 gives Blurry.
        if (photo == null) return;

        if (photo.IsUserKeep)
        {
            photo.Status = PhotoStatus.Keep;
            StatusText = $"Kept: {photo.FileName}";
        }
        else
        {
            // Recalculate default status considering limits
            if (photo.SharpnessScore < 15.0)
            {
                photo.Status = PhotoStatus.Blurry;
            }
            else if (photo.FocusScore < 20.0)
            {
                photo.Status = PhotoStatus.PoorFocus;
            }
            else if (photo.HasFaces && photo.EyeOpenScore < 30.0)
            {
                photo.Status = PhotoStatus.ClosedEyes;
            }
            else if (photo.OverallScore < 40.0)
            {
                photo.Status = PhotoStatus.Review;
            }
            else if (!string.IsNullOrEmpty(photo.DuplicateGroupId))
            {
                // Only a photo that passed every quality check gets here, and in a duplicate group
                // only the best photo becomes Keep.
                photo.Status = photo.IsBestInGroup ? PhotoStatus.Keep : PhotoStatus.Duplicate;
            }
            else
            {
                photo.Status = PhotoStatus.Keep;
            }
            StatusText = $"Removed keep override: {photo.FileName}";
        }

        ApplyFilter(-1);
    }

    /// <summary>
    /// Groups scanned photos into event albums by time and location and stores the results.
    /// </summary>
    public async Task AutoClusterSpatiotemporalEventsAsync(List<PhotoScore> scannedPhotos, System.Threading.CancellationToken ct = default, Utilities.PauseToken pauseToken = default)
    {
        // Null or empty input returns before any pause wait or work.
        if (scannedPhotos == null || scannedPhotos.Count == 0) return;

        await pauseToken.WaitWhilePausedAsync(ct);
        // The configured album folder is used only if it exists on disk, otherwise the scan
        // FolderPath, and if that is blank the system temp path.
        try
        {
            // 1. Determine Album destination directory
            string? destDir = !string.IsNullOrWhiteSpace(EventAlbumFolderPath) && System.IO.Directory.Exists(EventAlbumFolderPath)
                ? EventAlbumFolderPath
                : (!string.IsNullOrWhiteSpace(FolderPath) ? FolderPath : System.IO.Path.GetTempPath());

            // 2. Run clustering and geocoding on background thread
            var (albumList, geocacheUpdatesLocal, geocacheExifWritesLocal) = await Task.Run(() =>
                BuildSpatiotemporalEventAlbums(scannedPhotos, destDir, ct), ct);

            // Returning here on cancellation skips every cache and UI write, so nothing is saved
            // from a cancelled run.
            if (ct.IsCancellationRequested) return;

            // A second pause point sits between clustering and saving.
            await pauseToken.WaitWhilePausedAsync(ct);

            // 3. Save to SQLite cache
            if (geocacheUpdatesLocal.Count > 0)
            {
                await _cacheService.UpdatePhotoGeocodingBulkAsync(geocacheUpdatesLocal);

                // Write to EXIF if user opted in (run in background)
                if (AutoWriteLocationToExif)
                {
                    // The writes are copied into a list before the background task starts, so the
                    // loop walks its own copy. The task is not awaited, and a file that fails is
                    // logged at debug level while the rest continue.
                    var exifWritesList = geocacheExifWritesLocal.ToList();
                    _ = Task.Run(async () =>
                    {
                        foreach (var p in exifWritesList)
                        {
                            try
                            {
                                await _exifWriterService.WriteLocationMetadataAsync(p.FilePath, p.Latitude, p.Longitude, p.LocationName);
                            }
                            catch (Exception ex) { _logger.LogDebug(ex, "Failed to write location back to {File}", p.FilePath); }
                        }
                    });
                }
            }

            // Albums are saved even when no geocoding changed, and they are stored under
            // FolderPath, not destDir.
            await _cacheService.SaveAlbumsAsync(FolderPath, albumList, false);

            // Update UI collection and statistics (on main thread)
            await RunOnUiAsync(async () =>
            {
                // A positive AlbumPageSize wins, otherwise the app layout value is used, so 0 with
                // a layout value of 50 gives 50. It is applied to each album and one level of
                // sub-albums, and only if it is positive.
                int pageSize = AlbumPageSize > 0 ? AlbumPageSize : AppLayoutConfig.Instance.AlbumPageSize;
                if (pageSize > 0)
                {
                    foreach (var album in albumList)
                    {
                        if (album.PageSize != pageSize) album.PageSize = pageSize;
                        if (album.SubAlbums != null)
                        {
                            foreach (var sub in album.SubAlbums)
                            {
                                if (sub.PageSize != pageSize) sub.PageSize = pageSize;
                            }
                        }
                    }
                }

                // _isBulkUpdatingEventAlbums is true only while EventAlbums is cleared and
                // refilled, and it is reset once the adds finish.
                _isBulkUpdatingEventAlbums = true;
                EventAlbums.Clear();
                foreach (var album in albumList)
                {
                    EventAlbums.Add(album);
                }
                _isBulkUpdatingEventAlbums = false;

                UpdateGlobalStats();
                // The albums tab shows only when at least one album was built.
                IsPhotoAlbumsTabVisible = EventAlbums.Count > 0;
                await ApplyAlbumFilterAsync();
            }, Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal);
        }
        catch (Exception ex)
        {
            // Any failure, including one in the UI update, is logged and not rethrown, so the
            // caller continues.
            _logger.LogError(ex, "Failed to auto-cluster spatiotemporal events during scan");
        }
    }
}
