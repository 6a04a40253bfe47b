/*
 * Deletes photos, moves them out of albums, merges albums and loads face identity counts for the
 * main view model. Deletion skips photos marked Keep and asks for confirmation unless told not to.
 * It passes file paths to the scan service and posts throttled progress to the UI dispatcher.
 * Merging either folds the later albums into the earliest one or nests every checked album under a
 * new named parent, then saves a snapshot of the albums to the cache in the background. Face
 * identities and counts are read off the UI thread and applied on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;

namespace PhotoOrganizerAI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Photos with IsUserKeep set are split off and never passed to the service. When skipDialog is
    /// true, or no window content exists to host a dialog, deletion goes ahead without asking.
    /// </summary>
    private async Task DeleteSelectedAsync(List<PhotoScore> photos, bool skipDialog)
    {
        var toDelete = photos.Where(p => !p.IsUserKeep).ToList();
        var keptPhotos = photos.Where(p => p.IsUserKeep).ToList();

        // This message can be replaced by the final delete status when anything is deleted.
        if (keptPhotos.Count > 0)
        {
            StatusText = $"{keptPhotos.Count} item(s) marked Keep and were not deleted.";
        }

        // If every selected photo is kept, the method stops after reporting the kept count.
        if (toDelete.Count == 0) return;

        if (!skipDialog)
        {
            var root = App.MainWindow?.Content?.XamlRoot;
            if (root != null)
            {
                bool isAlbums = IsAlbumsTabSelected;
                // On the Albums tab the secondary button offers removal from the album. Elsewhere
                // its text is empty, so the dialog shows no secondary button. The default is
                // Close, so pressing Enter cancels.
                var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
                {
                    Title = isAlbums ? "Remove or Delete Photos?" : "Delete Selected Photos",
                    Content = isAlbums
                        ? $"You have selected {toDelete.Count} photos. Do you want to permanently delete them from your drive, or just remove them from their album?"
                        : $"Are you sure you want to permanently delete the {toDelete.Count} selected photos? This will delete the physical files from your drive and cannot be undone.",
                    PrimaryButtonText = isAlbums ? "Delete from Drive" : "Delete Selected",
                    SecondaryButtonText = isAlbums ? "Remove from Album" : "",
                    CloseButtonText = "Cancel",
                    DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close,
                    XamlRoot = root
                };

                var result = await dialog.ShowAsync();

                // Secondary is acted on only on the Albums tab. Any result other than Primary,
                // such as Cancel or closing the dialog, returns without deleting.
                if (isAlbums && result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Secondary)
                {
                    await RemovePhotosFromAlbumAsync(toDelete);
                    return;
                }
                else if (result != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
                {
                    return;
                }
            }
        }

        var paths = toDelete.Select(p => p.FilePath).ToList();
        BeginProgress($"Deleting {toDelete.Count} Photos...", $"Photo 0 of {toDelete.Count}", false);

        int successCount = 0;
        int failCount = 0;
        bool reachedApplyFilter = false;

        try
        {
            // Holds the time of the last posted progress update, so the callback can throttle its
            // updates.
            long lastTick = Environment.TickCount64;
            // The service reports (deleted so far, total); it does not report failures.
            await _scanService.DeletePhotosAsync(paths, (delDone, delTotal) =>
            {
                // The closure keeps the running count; the dispatcher lambdas below read it when
                // they run.
                successCount = delDone;

                // Posts at most one update per 250 ms. A callback 100 ms after the start is
                // skipped; one at 300 ms posts and resets the timer.
                if (Environment.TickCount64 - lastTick < 250) return;
                lastTick = Environment.TickCount64;

                _dispatcher?.TryEnqueue(() =>
                {
                    int processed = successCount + failCount;
                    int total = toDelete.Count;
                    // Percentage of processed photos: 10 of 40 gives 10 / 40 * 100 = 25.0.
                    UpdateProgress(total > 0 ? (double)processed / total * 100.0 : 0, $"Photo {processed} of {total}");
                });
            });

            // The completion runs as a queued UI action. The flag it sets is checked in the
            // finally block to decide whether that block ends the progress itself.
            _dispatcher?.TryEnqueue(() =>
            {
                reachedApplyFilter = true;
                ApplyFilter();
                EndProgress(successCount);

                int deletedCount = successCount + failCount;
                StatusText = failCount > 0
                    ? $"Deleted {deletedCount} photos with {failCount} error(s)."
                    : $"Deleted {deletedCount} photos.";
            });
        }
        catch (Exception ex)
        {
            StatusText = $"Delete error: {ex.Message}";
        }
        finally
        {
            // Fallback when the queued completion has not run, for example after an exception or
            // with no dispatcher: a short pause, then EndProgress(-1).
            if (!reachedApplyFilter)
            {
                await Task.Delay(300);
                EndProgress(-1);
            }
        }
    }

    /// <summary>
    /// Needs at least two checked albums, collected recursively so nested albums count. The
    /// parameter may carry the XamlRoot used to host the dialogs.
    /// </summary>
    [RelayCommand]
    private async Task MergeSelectedAlbumsAsync(object? parameter)
    {
        var checkedAlbums = GetCheckedAlbumsRecursive();
        if (checkedAlbums.Count < 2)
        {
            StatusText = "⚠️ Please select at least 2 albums using the checkboxes to merge them.";
            return;
        }

        // Naming a merged theme is a premium feature: without a subscription the later albums are
        // merged into the earliest one, which keeps its name.
        if (!IsPremiumSubscribed)
        {
            // Orders the albums by their earliest photo date. Albums with no photos sort last
            // through DateTime.MaxValue, so an album starting in 2020 comes before an empty one.
            var byStart = checkedAlbums.OrderBy(a => a.Photos != null && a.Photos.Count > 0 ? a.Photos.Min(p => p.DateTaken) : DateTime.MaxValue).ToList();
            // Each source keeps the chain of its former folders, so unmerging can put it back.
            foreach (var src in byStart.Skip(1))
                src.OriginalSourcePaths = new List<string>(src.OriginalSourcePaths ?? new List<string>()) { src.DestinationFolderPath ?? "" };
            // The surviving album is expanded before the others are added into it.
            byStart[0].IsExpanded = true;
            await AddAlbumsToTargetAsync(byStart[0], byStart.Skip(1).ToList());
            StatusText = $"Merged {byStart.Count} albums.";
            // The snapshot is taken here, before the background save starts.
            var mergeSnapshot = CloneAlbumsSnapshot();
            _ = Task.Run(() => _cacheService.SaveAlbumsAsync(FolderPath, mergeSnapshot, false));
            return;
        }

        // Without a window no dialog can be shown, and the merge goes ahead under the default name.
        var root = parameter as Microsoft.UI.Xaml.XamlRoot ?? App.MainWindow?.Content?.XamlRoot;
        // Stays null when no dialog can be shown, which leads to the default name below.
        string? enteredName = null;
        if (root != null)
        {
            var nameBox = new Microsoft.UI.Xaml.Controls.TextBox
            {
                Header = "Enter Merged Theme Name:",
                PlaceholderText = "e.g., Summer Vacation 2026",
                Width = 320,
                Text = string.Empty
            };

            var inputDialog = new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                Title = "Merge Selected Albums",
                Content = nameBox,
                PrimaryButtonText = "Merge",
                CloseButtonText = "Cancel",
                DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
                XamlRoot = root
            };

            var result = await inputDialog.ShowAsync();
            if (result != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) return;
            enteredName = nameBox.Text;
        }

        // A blank or whitespace name becomes "Merged Album " plus today's date as yyyy-MM-dd. Any
        // other name is trimmed, so "  Trip " becomes "Trip".
        string themeName = string.IsNullOrWhiteSpace(enteredName) 
            ? $"Merged Album {DateTime.Now:yyyy-MM-dd}" 
            : enteredName.Trim();

        // Only reached after the name dialog returned Merge, or when there is no window at all.
        if (root != null)
        {
            var confirmDialog = new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                Title = "Confirm Album Merge",
                Content = $"Are you sure you want to merge these {checkedAlbums.Count} selected albums into a new parent theme '{themeName}'?",
                PrimaryButtonText = "Yes, Merge",
                CloseButtonText = "Cancel",
                DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
                XamlRoot = root
            };

            var confirmRes = await confirmDialog.ShowAsync();
            if (confirmRes != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) return;
        }

        try
        {
            // Raised for the whole rebuild and lowered in finally. Returns before this try leave
            // it untouched.
            _isBulkUpdatingEventAlbums = true;

            // The new folder sits beside the first checked album's folder. If that directory is
            // null, EventAlbumFolderPath is used, then an empty string.
            string parentDir = Path.GetDirectoryName(checkedAlbums[0].DestinationFolderPath) ?? EventAlbumFolderPath ?? string.Empty;
            var mergedAlbum = new EventAlbum
            {
                Name = themeName,
                DestinationFolderPath = Path.Combine(parentDir, themeName),
                IsCheckedForMerge = false
            };

            // Smallest top-level index among the checked albums, or -1 if none is top-level.
            // Albums checked at 5 and 2 give 2.
            int insertIndex = -1;
            foreach (var album in checkedAlbums)
            {
                int idx = EventAlbums.IndexOf(album);
                if (idx >= 0)
                {
                    if (insertIndex == -1 || idx < insertIndex)
                        insertIndex = idx;
                }
            }

            foreach (var album in checkedAlbums)
            {
                // A top-level album is removed from the master list, the displayed list and the
                // pending-load list.
                if (EventAlbums.Contains(album))
                {
                    EventAlbums.Remove(album);
                    DisplayedEventAlbums.Remove(album);
                    _pendingAlbumsToLoad?.Remove(album);
                }
                else
                {
                    // A checked album that is not at the top level leaves its own parent. Its
                    // photos leave the top-level album's photo list, and that album's date range
                    // is rebuilt from what remains.
                    foreach (var parent in EventAlbums)
                    {
                        // Only the first top-level album containing the checked one is updated;
                        // the loop breaks after it.
                        if (IsDescendantAlbum(parent, album))
                        {
                            RemoveAlbumFromTree(album);
                            if (parent.Photos != null && album.Photos != null)
                            {
                                foreach (var p in album.Photos)
                                    parent.Photos.Remove(p);
                            }
                            if (parent.Photos != null)
                            {
                                var ordered = parent.Photos.OrderBy(p => p.DateTaken).ToList();
                                parent.DateRangeText = ordered.Count > 0 ? $"{ordered[0].DateTaken:g} - {ordered[^1].DateTaken:g}" : string.Empty;
                            }
                            parent.NotifyChanges();
                            break;
                        }
                    }
                }

                album.IsCheckedForMerge = false;
                mergedAlbum.SubAlbums.Add(album);
                if (album.Photos != null)
                {
                    foreach (var photo in album.Photos)
                    {
                        // Photos are matched by file path, ignoring case, so a photo found in two
                        // checked albums is added once. Thumbnails still missing are started at
                        // 512 without awaiting.
                        if (!mergedAlbum.Photos.Any(p => p.FilePath.Equals(photo.FilePath, StringComparison.OrdinalIgnoreCase)))
                        {
                            mergedAlbum.Photos.Add(photo);
                            if (!photo.ThumbnailLoaded)
                            {
                                _ = LoadThumbnailAsync(photo, 512);
                            }
                        }
                    }
                }
            }

            // The date range runs from the earliest to the latest photo in the "g" format, and is
            // empty for an album with no photos.
            var ordMerged = mergedAlbum.Photos.OrderBy(p => p.DateTaken).ToList();
            mergedAlbum.DateRangeText = ordMerged.Count > 0 ? $"{ordMerged[0].DateTaken:g} - {ordMerged[^1].DateTaken:g}" : string.Empty;
            mergedAlbum.NotifyChanges();

            // The index was found before the removals, so it can reach the list's end. For
            // example, albums at 3 and 4 of 5 leave 3 items, and Insert(3) appends. Beyond the
            // end, Add is used.
            if (insertIndex >= 0 && insertIndex <= EventAlbums.Count)
            {
                EventAlbums.Insert(insertIndex, mergedAlbum);
                // The displayed list can be shorter than the master list, so it is bounds-checked
                // separately.
                if (insertIndex <= DisplayedEventAlbums.Count)
                    DisplayedEventAlbums.Insert(insertIndex, mergedAlbum);
                if (_pendingAlbumsToLoad != null && insertIndex <= _pendingAlbumsToLoad.Count)
                    _pendingAlbumsToLoad.Insert(insertIndex, mergedAlbum);
            }
            else
            {
                EventAlbums.Add(mergedAlbum);
                DisplayedEventAlbums.Add(mergedAlbum);
                _pendingAlbumsToLoad?.Add(mergedAlbum);
            }

            foreach (var sub in mergedAlbum.SubAlbums)
            {
                // Each child is re-rooted under the merged folder, giving
                // parentDir/theme/childName; a null child name adds an empty segment.
                sub.DestinationFolderPath = Path.Combine(mergedAlbum.DestinationFolderPath, sub.Name ?? string.Empty);
            }

            SortAlbumsChronologicallyInPlace();

            var snapshot = CloneAlbumsSnapshot();
            _ = Task.Run(async () =>
            {
                await _cacheService.SaveAlbumsAsync(FolderPath, snapshot, false);
            });

            StatusText = $"✅ Successfully merged {checkedAlbums.Count} albums under theme '{themeName}'.";

            // The completion dialog is shown only when a window exists.
            if (root != null)
            {
                var dialogComplete = new Microsoft.UI.Xaml.Controls.ContentDialog
                {
                    Title = "Albums Merged",
                    Content = $"Successfully merged {checkedAlbums.Count} albums into '{themeName}'.",
                    CloseButtonText = "OK",
                    XamlRoot = root
                };
                await dialogComplete.ShowAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to merge selected albums");
            StatusText = $"❌ Error merging albums: {ex.Message}";
        }
        finally
        {
            // Runs after success or failure: the flag is cleared before the album filter and
            // global stats are refreshed.
            _isBulkUpdatingEventAlbums = false;
            ApplyAlbumFilter();
            UpdateGlobalStats();
        }
    }

    /// <summary>
    /// Returns at once without a folder or an open cache database.
    /// </summary>
    private async Task LoadFaceIdentitiesAsync()
    {
        if (string.IsNullOrEmpty(FolderPath) || string.IsNullOrEmpty(_cacheService.CurrentDatabasePath))
            return;

        try
        {
            // Cache queries run through Task.Run so the UI thread is not blocked.
            var identities = await Task.Run(() => _cacheService.GetAllIdentitiesAsync());
            // Row 0 is the reserved "Unknown Person" placeholder, no person: it is neither listed nor counted.
            identities.RemoveAll(i => i.Id == 0);
            var totalFaces = await Task.Run(() => _cacheService.GetTotalFacesCountAsync());
            var identifiedFaces = await Task.Run(() => _cacheService.GetIdentifiedFacesCountAsync());

            // The face service comes from the field or the app's service provider. Without it, the
            // counts are still applied to the UI.
            var faceSvc = _faceRecognitionService ?? App.Services?.GetService(typeof(FaceRecognitionService)) as FaceRecognitionService;
            faceSvc?.UpdateMonitoredFaceCounts(identities.Count, identifiedFaces, totalFaces);

            // The identity count passed here already excludes the placeholder removed above.
            await RunOnUiAsync(() => ApplyFaceIdentities(identities, totalFaces, identifiedFaces));
        }
        catch (Exception ex)
        {
            // Failures are only logged; the face data shown stays unchanged.
            _logger.LogError(ex, "Failed to load face identities from cache.");
        }
    }
}
