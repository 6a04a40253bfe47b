/*
 * Copies an event album's photos into folders on disk, and loads, shows and saves the album list
 * through the cache service. CreateAlbumFolders and CreateAlbumFoldersAsync share one folder
 * layout. When an album has sub-albums, each sub-album that has photos gets its own folder, and
 * the album's own photos go into "non-organized-photos". Otherwise the photos go straight into the
 * destination folder. File work runs on the thread pool, and every change to UI-bound properties
 * made from there is queued through _dispatcher. LoadCachedAlbumsBackground returns both the
 * loaded albums and a sorted copy, and PopulateAlbumsUIAsync fills EventAlbums and the first
 * displayed page from two such lists.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using System.ComponentModel;

namespace PhotoOrganizerAI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Starts the copy on a thread-pool task and returns at once without handing the task back, so
    /// the caller cannot await the result or observe when it finishes. Progress and the final
    /// status reach the UI only through _dispatcher.
    /// </summary>
    private void CreateAlbumFolders(EventAlbum album)
    {
        // The task is discarded, so every exception must be handled inside it, which the try
        // around the first call does.
        Task.Run(() =>
        {
            int successCount = 0;

            // Sub-albums are copied one level deep only, and the SubAlbums of a sub-album are
            // never visited.
            void CopyAlbumPhotos(EventAlbum currentAlbum, string currentDestPath)
            {
                // Choosing the layout depends only on whether SubAlbums has entries. An empty or
                // null list sends the album to the flat branch below.
                if (currentAlbum.SubAlbums != null && currentAlbum.SubAlbums.Count > 0)
                {
                    // The flag makes the parent folder get created once, and only once some photos
                    // are about to be copied. An album whose sub-albums are all empty and which
                    // has no photos of its own creates no folder at all.
                    bool dirCreated = false;
                    for (int k = 0; k < currentAlbum.SubAlbums.Count; k++)
                    {
                        var sub = currentAlbum.SubAlbums[k];
                        if (sub.Photos != null && sub.Photos.Count > 0)
                        {
                            if (!dirCreated)
                            {
                                Directory.CreateDirectory(currentDestPath);
                                dirCreated = true;
                            }

                            // A null name falls back to "SubAlbum". Invalid file-name characters
                            // become '_' and ".." becomes "__", so the combined path cannot step
                            // out of the parent. For example, "Day 1: Beach" becomes "Day 1_
                            // Beach" on Windows. Two sub-albums that sanitize to the same name
                            // share one folder.
                            var safeName = sub.Name ?? "SubAlbum";
                            foreach (var c in Path.GetInvalidFileNameChars()) safeName = safeName.Replace(c, '_');
                            safeName = safeName.Replace("..", "__");
                            var subDestPath = Path.Combine(currentDestPath, safeName);

                            Directory.CreateDirectory(subDestPath);

                            int totalPhotos = sub.Photos.Count;
                            for (int j = 0; j < totalPhotos; j++)
                            {
                                var p = sub.Photos[j];
                                // The destination keeps the source file name. With overwrite set,
                                // a later photo with the same FileName in the same folder replaces
                                // the earlier copy.
                                var destFile = Path.Combine(subDestPath, p.FileName);
                                try
                                {
                                    // A missing source file is skipped without a log entry and is
                                    // not counted. A copy that throws is logged, and the loop
                                    // moves on to the next photo.
                                    if (File.Exists(p.FilePath))
                                    {
                                        File.Copy(p.FilePath, destFile, overwrite: true);
                                        successCount++;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogWarning(ex, "Failed to copy photo {File}", p.FilePath);
                                }

                                // Progress restarts for each folder and is not cumulative across
                                // the album. For a sub-album of 4 photos the values are 25, 50, 75
                                // and 100. The values are copied into locals so that each queued
                                // lambda sees this iteration's numbers.
                                var photoNumber = j + 1;
                                double pct = (double)photoNumber / totalPhotos * 100.0;
                                var currentName = p.FileName;
                                // Every photo queues one UI update. With no dispatcher the copy
                                // still runs, but nothing is shown.
                                _dispatcher?.TryEnqueue(() =>
                                {
                                    OperationProgress = pct;
                                    OperationProgressText = $"Copying photo {photoNumber} of {totalPhotos}...";
                                    OperationCurrentFile = currentName;
                                });
                            }
                        }
                    }

                    // The album's own photos are kept apart from the sub-album folders in a fixed
                    // "non-organized-photos" subfolder.
                    if (currentAlbum.Photos != null && currentAlbum.Photos.Count > 0)
                    {
                        if (!dirCreated)
                        {
                            Directory.CreateDirectory(currentDestPath);
                            dirCreated = true;
                        }
                        var nonOrganizedPath = Path.Combine(currentDestPath, "non-organized-photos");
                        Directory.CreateDirectory(nonOrganizedPath);

                        int totalPhotos = currentAlbum.Photos.Count;
                        for (int j = 0; j < totalPhotos; j++)
                        {
                            var p = currentAlbum.Photos[j];
                            var destFile = Path.Combine(nonOrganizedPath, p.FileName);
                            try
                            {
                                if (File.Exists(p.FilePath))
                                {
                                    File.Copy(p.FilePath, destFile, overwrite: true);
                                    successCount++;
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning(ex, "Failed to copy photo {File}", p.FilePath);
                            }

                            var photoNumber = j + 1;
                            double pct = (double)photoNumber / totalPhotos * 100.0;
                            var currentName = p.FileName;
                            _dispatcher?.TryEnqueue(() =>
                            {
                                OperationProgress = pct;
                                OperationProgressText = $"Copying photo {photoNumber} of {totalPhotos}...";
                                OperationCurrentFile = currentName;
                            });
                        }
                    }
                }
                else if (currentAlbum.Photos != null && currentAlbum.Photos.Count > 0)
                {
                    // The flat case has no sub-albums, so the photos go directly into the
                    // destination folder.
                    Directory.CreateDirectory(currentDestPath);
                    int totalPhotos = currentAlbum.Photos.Count;
                    for (int i = 0; i < totalPhotos; i++)
                    {
                        var p = currentAlbum.Photos[i];
                        var destFile = Path.Combine(currentDestPath, p.FileName);
                        try
                        {
                            if (File.Exists(p.FilePath))
                            {
                                File.Copy(p.FilePath, destFile, overwrite: true);
                                successCount++;
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Failed to copy photo {File}", p.FilePath);
                        }

                        var photoNumber = i + 1;
                        double pct = (double)photoNumber / totalPhotos * 100.0;
                        var currentName = p.FileName;
                        _dispatcher?.TryEnqueue(() =>
                        {
                            OperationProgress = pct;
                            OperationProgressText = $"Copying photo {photoNumber} of {totalPhotos}...";
                            OperationCurrentFile = currentName;
                        });
                    }
                }
            }

            // A null or empty DestinationFolderPath makes the Directory calls throw. That is
            // caught here and reported in StatusText instead of the success status below.
            try
            {
                CopyAlbumPhotos(album, album.DestinationFolderPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during physical folder save.");
                _dispatcher?.TryEnqueue(() =>
                {
                    StatusText = $"Error during folder save: {ex.Message}";
                });
                // Returning here skips the success message. Only a failure that escapes the
                // per-file catches ends up in this handler.
                return;
            }

            // Success is reported even when some files were missing or failed to copy, because
            // those cases are handled per file and never reach the outer catch.
            _dispatcher?.TryEnqueue(() =>
            {
                StatusText = $"✅ Successfully saved '{album.Name}' to '{album.DestinationFolderPath}'.";
            });
        });
    }

    /// <summary>
    /// The copy runs on a thread-pool thread and is awaited, so the caller's thread
    /// stays free. It returns only after every file has been tried.
    /// </summary>
    private async Task CreateAlbumFoldersAsync(EventAlbum album)
    {
        // This is set before any await, so it runs on the caller's thread. The progress item is
        // then inserted at index 0 through the dispatcher, so it appears first in BackgroundTasks.
        StatusText = $"Saving album '{album.Name}' to physical folders on disk...";
        
        var syncTask = new BackgroundTaskItem
        {
            Name = $"Saving album '{album.Name}' to Disk",
            IsIndeterminate = false,
            Progress = 0,
            Description = "Creating physical directories and copying photos..."
        };
        _dispatcher?.TryEnqueue(() => BackgroundTasks.Insert(0, syncTask));

        try
        {
            // The local function below shares these counters, and the final message reads
            // successCount after the await. successCount counts only files actually copied.
            // processedPhotos counts every photo tried, whether it was copied, skipped or failed.
            int successCount = 0;
            // One album-wide denominator makes this version's progress cumulative across all
            // folders, unlike CreateAlbumFolders.
            int totalPhotos = album.TotalPhotosCount;
            int processedPhotos = 0;

            void CopyAlbumPhotos(EventAlbum currentAlbum, string currentDestPath)
            {
                // A blank destination returns silently, so the caller then reports "Save complete"
                // with 0 photos copied.
                if (string.IsNullOrWhiteSpace(currentDestPath)) return;

                if (currentAlbum.SubAlbums != null && currentAlbum.SubAlbums.Count > 0)
                {
                    bool dirCreated = false;
                    for (int k = 0; k < currentAlbum.SubAlbums.Count; k++)
                    {
                        var sub = currentAlbum.SubAlbums[k];
                        if (sub.Photos != null && sub.Photos.Count > 0)
                        {
                            if (!dirCreated)
                            {
                                Directory.CreateDirectory(currentDestPath);
                                dirCreated = true;
                            }

                            // A sub-album's own DestinationFolderPath wins. A sanitized name under
                            // the parent is used only when that path is blank. The parent folder
                            // is still created even when the sub-album's own path points
                            // elsewhere.
                            var subDestPath = sub.DestinationFolderPath;
                            if (string.IsNullOrWhiteSpace(subDestPath))
                            {
                                var safeName = sub.Name ?? "SubAlbum";
                                foreach (var c in Path.GetInvalidFileNameChars()) safeName = safeName.Replace(c, '_');
                                safeName = safeName.Replace("..", "__");
                                subDestPath = Path.Combine(currentDestPath, safeName);
                            }
                            
                            Directory.CreateDirectory(subDestPath);
                            
                            int total = sub.Photos.Count;
                            for (int j = 0; j < total; j++)
                            {
                                var p = sub.Photos[j];
                                var destFile = Path.Combine(subDestPath, p.FileName);
                                try
                                {
                                    if (File.Exists(p.FilePath))
                                    {
                                        File.Copy(p.FilePath, destFile, overwrite: true);
                                        Interlocked.Increment(ref successCount);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogWarning(ex, "Failed to copy photo {File}", p.FilePath);
                                }

                                var processed = Interlocked.Increment(ref processedPhotos);
                                // If TotalPhotosCount counts photos this method never visits,
                                // such as deeper sub-albums, processed never reaches totalPhotos.
                                // The final 100% update is then skipped.
                                if (processed % 5 == 0 || processed == totalPhotos)
                                {
                                    // Math.Max keeps the division defined when TotalPhotosCount is
                                    // 0. For example, processed 10 of totalPhotos 40 gives 25.0.
                                    double pct = (double)processed / Math.Max(1, totalPhotos) * 100.0;
                                    var currentName = p.FileName;
                                    _dispatcher?.TryEnqueue(() =>
                                    {
                                        OperationProgress = pct;
                                        // The cast truncates, so 33.3 is shown as "33%".
                                        OperationProgressPercentText = $"{(int)pct}%";
                                        OperationProgressText = $"Copied {processed} of {totalPhotos} photos...";
                                        OperationCurrentFile = currentName;
                                        // syncTask is changed only inside the dispatcher lambda,
                                        // which keeps its UI-bound updates on the dispatcher
                                        // thread.
                                        syncTask.Progress = pct;
                                        syncTask.Description = $"Copied {processed} of {totalPhotos} photos...";
                                    });
                                }
                            }
                        }
                    }
                    
                    if (currentAlbum.Photos != null && currentAlbum.Photos.Count > 0)
                    {
                        if (!dirCreated)
                        {
                            Directory.CreateDirectory(currentDestPath);
                            dirCreated = true;
                        }
                        var nonOrganizedPath = Path.Combine(currentDestPath, "non-organized-photos");
                        Directory.CreateDirectory(nonOrganizedPath);
                        
                        int total = currentAlbum.Photos.Count;
                        for (int j = 0; j < total; j++)
                        {
                            var p = currentAlbum.Photos[j];
                            var destFile = Path.Combine(nonOrganizedPath, p.FileName);
                            try
                            {
                                if (File.Exists(p.FilePath))
                                {
                                    File.Copy(p.FilePath, destFile, overwrite: true);
                                    Interlocked.Increment(ref successCount);
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning(ex, "Failed to copy photo {File}", p.FilePath);
                            }

                            var processed = Interlocked.Increment(ref processedPhotos);
                            // Updates are throttled to every fifth photo plus the last one. With
                            // 12 photos, the UI updates at 5, 10 and 12.
                            if (processed % 5 == 0 || processed == totalPhotos)
                            {
                                double pct = (double)processed / Math.Max(1, totalPhotos) * 100.0;
                                var currentName = p.FileName;
                                _dispatcher?.TryEnqueue(() =>
                                {
                                    OperationProgress = pct;
                                    OperationProgressPercentText = $"{(int)pct}%";
                                    OperationProgressText = $"Copied {processed} of {totalPhotos} photos...";
                                    OperationCurrentFile = currentName;
                                    syncTask.Progress = pct;
                                    syncTask.Description = $"Copied {processed} of {totalPhotos} photos...";
                                });
                            }
                        }
                    }
                }
                else if (currentAlbum.Photos != null && currentAlbum.Photos.Count > 0)
                {
                    Directory.CreateDirectory(currentDestPath);
                    int total = currentAlbum.Photos.Count;
                    for (int j = 0; j < total; j++)
                    {
                        var p = currentAlbum.Photos[j];
                        var destFile = Path.Combine(currentDestPath, p.FileName);
                        try
                        {
                            if (File.Exists(p.FilePath))
                            {
                                File.Copy(p.FilePath, destFile, overwrite: true);
                                Interlocked.Increment(ref successCount);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Failed to copy photo {File}", p.FilePath);
                        }

                        var processed = Interlocked.Increment(ref processedPhotos);
                        // The flat branch updates progress on the same throttle, against the same
                        // album-wide counter.
                        if (processed % 5 == 0 || processed == totalPhotos)
                        {
                            double pct = (double)processed / Math.Max(1, totalPhotos) * 100.0;
                            var currentName = p.FileName;
                            _dispatcher?.TryEnqueue(() =>
                            {
                                OperationProgress = pct;
                                OperationProgressPercentText = $"{(int)pct}%";
                                OperationProgressText = $"Copied {processed} of {totalPhotos} photos...";
                                OperationCurrentFile = currentName;
                                syncTask.Progress = pct;
                                syncTask.Description = $"Copied {processed} of {totalPhotos} photos...";
                            });
                        }
                    }
                }
            }

            // All directory creation and copying runs on one thread-pool task. An exception that
            // escapes it, such as a failed CreateDirectory, rethrows here and goes to the catch
            // below.
            await Task.Run(() => CopyAlbumPhotos(album, album.DestinationFolderPath));

            // The dialog is shown from a queued async lambda. This method does not wait for the
            // user to close it before the finally block starts its delay.
            _dispatcher?.TryEnqueue(async () =>
            {
                StatusText = $"✅ Save complete! Successfully copied {successCount} photos.";

                // In a desktop WinUI app a ContentDialog needs a XamlRoot to show. It is taken
                // from the main window's content.
                var dialog = new ContentDialog
                {
                    Title = "Save Complete",
                    Content = $"Successfully copied {successCount} photos into destination folders on disk.",
                    CloseButtonText = "Awesome",
                    XamlRoot = App.MainWindow?.Content?.XamlRoot
                };
                await dialog.ShowAsync();
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during physical folder save.");
            // Unlike the success path, this sets the status and shows the dialog directly. That
            // assumes the code after the await is back on the UI thread, which holds when the
            // caller was on it.
            StatusText = $"Error during folder save: {ex.Message}";
            var dialog = new ContentDialog
            {
                Title = "Save Error",
                Content = $"An error occurred while saving to disk: {ex.Message}",
                CloseButtonText = "Close",
                XamlRoot = App.MainWindow?.Content?.XamlRoot
            };
            await dialog.ShowAsync();
        }
        finally
        {
            // This runs after both success and error. The item switches to indeterminate and stays
            // visible for 3 seconds. It is then removed and the shared operation fields are reset,
            // so the returned task completes about 3 seconds after copying ends.
            _dispatcher?.TryEnqueue(() =>
            {
                syncTask.IsIndeterminate = true;
            });
            await Task.Delay(3000);
            _dispatcher?.TryEnqueue(() =>
            {
                BackgroundTasks.Remove(syncTask);
                OperationProgress = 0;
                OperationProgressText = "Ready";
                OperationProgressPercentText = "0%";
                OperationCurrentFile = "";
            });
        }
    }

    private async Task<(List<EventAlbum>? albumsResult, List<EventAlbum> sortedList)> LoadCachedAlbumsBackground(
        List<PhotoScore> photosListCopy,
        string folderPathCopy,
        string sortOptionSnapshot)
    {
        // The map is case-insensitive, so paths that differ only in letter case map to one photo.
        // Photos with an empty path are left out, and for duplicate paths the last photo in the
        // list wins.
        var photoMapByFilePath = new System.Collections.Generic.Dictionary<string, PhotoScore>(StringComparer.OrdinalIgnoreCase);
        foreach (var photo in photosListCopy)
        {
            if (!string.IsNullOrEmpty(photo.FilePath))
            {
                photoMapByFilePath[photo.FilePath] = photo;
            }
        }

        // The cache service receives the folder and the path map. Its result may be null, which is
        // passed back unchanged so the caller can tell "nothing cached" apart from an empty sort.
        var albumsResult = await _cacheService.LoadAlbumsAsync(folderPathCopy, photoMapByFilePath);
        
        // FIRE AND FORGET: Start centroid audit in the background without blocking the UI yield
        _ = Task.Run(async () =>
        {
            try
            {
                // The audit is not awaited, so the albums returned here may be sorted before any
                // corrections it makes. Its failures are only logged.
                await _cacheService.AuditAndCorrectAlbumCentroidsAndLocationsAsync(folderPathCopy);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Background AuditAndCorrectAlbumCentroidsAndLocationsAsync failed.");
            }
        });
        
        // A null or empty result gives an empty sorted list rather than null, so callers can index
        // it without a null check.
        var sortedList = (albumsResult != null && albumsResult.Count > 0)
            ? SortAlbumsList(albumsResult, sortOptionSnapshot)
            : new System.Collections.Generic.List<EventAlbum>();
            
        return (albumsResult, sortedList);
    }

    /// <summary>
    /// Runs synchronously and returns an already completed task. It rebuilds EventAlbums, then
    /// shows at most the first six sorted albums.
    /// </summary>
    private Task PopulateAlbumsUIAsync(List<EventAlbum> albumsList, List<EventAlbum> sortedList, int targetPageSize)
    {
        // The flag is raised only while EventAlbums is cleared and refilled, and lowered once the
        // refill is done.
        _isBulkUpdatingEventAlbums = true;
        EventAlbums.Clear();
        foreach (var album in albumsList)
        {
            EventAlbums.Add(album);
        }
        _isBulkUpdatingEventAlbums = false;
        // The tab visibility, global stats and SubscriptionUsageText are refreshed after the
        // refill so they reflect the new list.
        IsPhotoAlbumsTabVisible = EventAlbums.Count > 0;
        
        UpdateGlobalStats();
        OnPropertyChanged(nameof(SubscriptionUsageText));

        // The whole sorted list is stored here, including the albums about to be displayed, and
        // DisplayedEventAlbums starts empty.
        _pendingAlbumsToLoad = sortedList;
        DisplayedEventAlbums.Clear();

        // PROGRESSIVELY FILL UI WITH 6 IN INITIAL BATCHES
        int initialCount = Math.Min(6, sortedList.Count);
        // With 10 sorted albums, the first 6 are displayed. With 3, all 3 are.
        for (int i = 0; i < initialCount; i++)
        {
            var album = sortedList[i];
            // A targetPageSize of zero or less leaves page sizes unchanged. Only the albums
            // displayed here and their direct sub-albums are adjusted. The rest of the sorted list
            // keeps its current PageSize.
            if (targetPageSize > 0 && album.PageSize != targetPageSize)
            {
                album.PageSize = targetPageSize;
            }
            // ENSURE ALL PROGRESSIVE SUB-ALBUMS USE THE SAME PAGE SIZE
            if (album.SubAlbums != null)
            {
                foreach (var sub in album.SubAlbums)
                {
                    if (targetPageSize > 0 && sub.PageSize != targetPageSize)
                    {
                        sub.PageSize = targetPageSize;
                    }
                }
            }
            DisplayedEventAlbums.Add(album);
        }

        // Clearing the flag after the first batch lets the next load of pending albums start.
        _isLoadingMoreAlbums = false;

        return Task.CompletedTask;
    }
    /// <summary>
    /// FolderPath is read when the save starts, not when the snapshot was taken. Failures are
    /// logged and swallowed, so awaiting this never throws for a failed save.
    /// </summary>
    private async Task SaveAlbumsToCacheBackground(List<EventAlbum> snapshot)
    {
        try
        {
            await _cacheService.SaveAlbumsAsync(FolderPath, snapshot);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save albums to cache after merge.");
        }
    }
}
