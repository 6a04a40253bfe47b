/*
 * Loads the current folder's albums from the cache, keeps change handlers on every album in the
 * tree, and provides the commands that nest, unmerge, delete, expand and select albums and move
 * photos between them. The root albums live in EventAlbums, and most commands walk their SubAlbums
 * recursively. Removals also touch DisplayedEventAlbums and _pendingAlbumsToLoad. Tree edits run
 * through RunOnUiAsync. Persistence passes a detached copy from CloneAlbumsSnapshot to
 * _cacheService, either directly or through the debounced save loop started by DebounceSaveAlbums.
 * HookAlbumProperties tracks subscribed albums in _hookedAlbums so that renames, photo changes and
 * child changes each schedule a save.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Windows.Storage.Pickers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PhotoOrganizerAI.Helpers;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using PhotoOrganizerAI.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Text.Json;
using System.Diagnostics;


using Microsoft.UI.Xaml;
using Microsoft.UI.Dispatching;
using System.Runtime.Versioning;

namespace PhotoOrganizerAI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Reads cached albums on the thread pool from copies of shared state. If any are found, it
    /// shows them (capped at 100 without a premium subscription). If none are found but photos
    /// exist, it builds albums by clustering. If there are no photos either, it clears the album
    /// views.
    /// </summary>
    public async Task LoadCachedAlbumsAsync()
    {
        if (string.IsNullOrEmpty(FolderPath)) return;

        // Prevent stacking concurrent reloads when selection changes rapidly
        await _loadCachedAlbumsLock.WaitAsync();
        // The try starts only after the lock is taken, so the finally block releases it exactly
        // once. Any failure is logged as a warning and is not thrown to the caller.
        try
        {
            // Skip reloading while deferred albums for this folder are still waiting to be hydrated
            if (EventAlbums.Count > 0 && _pendingAlbumsToLoad != null && _pendingAlbumsToLoad.Count > 0)
            {
                // Returning here still runs the finally block, so the lock is released.
                return;
            }

            // FolderPath and the photo list are captured before Task.Run, so the background load
            // works on fixed values even if the folder changes meanwhile.
            var folderPathCopy = FolderPath;
            List<PhotoScore> photosListCopy;
            lock (_allPhotosLock)
            {
                // The copy is made under _allPhotosLock, so the background work never enumerates
                // the live list.
                photosListCopy = _allPhotosList.ToList();
            }
            // A null sort option falls back to "Date (Oldest First)".
            var sortOptionSnapshot = SelectedAlbumSortOption ?? "Date (Oldest First)";

            // LoadCachedAlbumsBackground returns the albums as loaded and a separately sorted
            // list, and both are used below.
            var (loadedAlbums, sortedAlbums) = await Task.Run(() => LoadCachedAlbumsBackground(photosListCopy, folderPathCopy, sortOptionSnapshot));

            if (loadedAlbums != null && loadedAlbums.Count > 0)
            {
                var albumsList = loadedAlbums;
                // With 150 cached albums and no subscription, only the first 100 in loaded order
                // are kept. The dialog call is not awaited, so population continues without
                // waiting for it.
                if (!IsPremiumSubscribed && albumsList.Count > 100)
                {
                    albumsList = albumsList.Take(100).ToList();
                    ShowTrialUpgradeDialogAsync("Trial Limit Reached", "Your cached event albums exceed the trial limit of 100. Loading only the first 100. Upgrade now for $24.99/one-time to load unlimited albums!");
                }

                var sortedList = sortedAlbums;
                // The sorted list is cut to the albums kept in the loaded list, in sorted order.
                // With 140 sorted and 100 kept, those 100 remain.
                if (sortedList.Count > albumsList.Count)
                {
                    // List.Contains is a linear search, so this filter's cost grows with sorted
                    // count times kept count.
                    sortedList = sortedList.Where(albumsList.Contains).ToList();
                }

                // A page size of zero or less falls back to the value from AppLayoutConfig.
                var targetPageSize = AlbumPageSize > 0 ? AlbumPageSize : AppLayoutConfig.Instance.AlbumPageSize;
                // Population runs on the UI thread because it fills bound collections.
                await RunOnUiAsync(() => PopulateAlbumsUIAsync(albumsList, sortedList, targetPageSize));
                return;
            }

            // With nothing cached but photos loaded, albums are generated by clustering those
            // photos instead.
            if (photosListCopy.Count > 0)
            {
                await AutoClusterSpatiotemporalEventsAsync(photosListCopy);
                return;
            }

            // With no cache and no photos, both album lists are emptied and the albums tab is
            // hidden.
            await RunOnUiAsync(() =>
            {
                EventAlbums.Clear();
                DisplayedEventAlbums.Clear();
                IsPhotoAlbumsTabVisible = false;
                UpdateGlobalStats();
                return Task.CompletedTask;
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load cached albums for {Folder}", FolderPath);
        }
        finally
        {
            _loadCachedAlbumsLock.Release();
        }
    }

    private void TriggerLoadThumbnailsForAlbums()
    {
    }

    /// <summary>
    /// Walks the tree depth first, parent before children, so a checked parent and its checked
    /// child are both returned, parent first.
    /// </summary>
    private List<EventAlbum> GetCheckedAlbumsRecursive()
    {
        var result = new List<EventAlbum>();
        void Traverse(EventAlbum album)
        {
            if (album == null) return;
            if (album.IsCheckedForMerge) result.Add(album);
            if (album.SubAlbums != null)
            {
                foreach (var subalbum in album.SubAlbums) Traverse(subalbum);
            }
        }

        foreach (var album in EventAlbums) Traverse(album);
        return result;
    }

    /// <summary>
    /// Creates a detached deep snapshot of all root albums and their children to avoid 
    /// InvalidOperationException during background cache serialization enumeration.
    /// </summary>
    public List<EventAlbum> CloneAlbumsSnapshot()
    {
        var list = new List<EventAlbum>();
        // Null roots are skipped, so the snapshot can hold fewer entries than EventAlbums.
        foreach (var album in EventAlbums)
        {
            if (album == null) continue;
            list.Add(CloneAlbumRecursive(album));
        }
        return list;
    }

    /// <summary>
    /// Moves multiple albums under a target album in a single pass.
    /// </summary>
    public async Task AddAlbumsToTargetAsync(EventAlbum target, List<EventAlbum> sourceList)
    {
        // A null target or a null or empty source list does nothing.
        if (target == null || sourceList == null || sourceList.Count == 0) return;

        // Each source is detached from wherever it sits and then appended to the target in list
        // order, and its destination path is rebuilt under the target's path.
        foreach (var source in sourceList)
        {
            // Remove from root collection or any parent tree
            if (EventAlbums.Contains(source))
            {
                EventAlbums.Remove(source);
            }
            else
            {
                RemoveAlbumFromTree(source);
            }

            target.SubAlbums.Add(source);
            UpdateDestinationFolderPathRecursive(source, target.DestinationFolderPath);
        }
        await Task.CompletedTask;
    }

    private void OnAlbumDisplayedPhotosCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
    }

    private void LoadAlbumThumbnailsOnDemand()
    {
    }

    /// <summary>
    /// Subscribes the album and, recursively, all of its subalbums. The _hookedAlbums check stops
    /// an album from being subscribed twice. Listening to SubAlbums changes lets children added
    /// later be hooked by OnSubAlbumsCollectionChanged.
    /// </summary>
    private void HookAlbumProperties(EventAlbum album)
    {
        if (album == null || _hookedAlbums.Contains(album)) return;
        _hookedAlbums.Add(album);

        album.PropertyChanged += OnAlbumPropertyChanged;
        if (album.Photos != null)
        {
            album.Photos.CollectionChanged += OnAlbumPhotosCollectionChanged;
        }
        if (album.DisplayedPhotos != null)
        {
            album.DisplayedPhotos.CollectionChanged += OnAlbumDisplayedPhotosCollectionChanged;
        }
        if (album.SubAlbums != null)
        {
            album.SubAlbums.CollectionChanged += OnSubAlbumsCollectionChanged;
            foreach (var sub in album.SubAlbums)
            {
                HookAlbumProperties(sub);
            }
        }
    }

    /// <summary>
    /// Reverses HookAlbumProperties for the album and all its subalbums. Albums not in
    /// _hookedAlbums are left alone, so repeated calls are harmless.
    /// </summary>
    private void UnhookAlbumProperties(EventAlbum album)
    {
        if (album == null || !_hookedAlbums.Contains(album)) return;
        _hookedAlbums.Remove(album);

        album.PropertyChanged -= OnAlbumPropertyChanged;
        if (album.Photos != null)
        {
            album.Photos.CollectionChanged -= OnAlbumPhotosCollectionChanged;
        }
        if (album.DisplayedPhotos != null)
        {
            album.DisplayedPhotos.CollectionChanged -= OnAlbumDisplayedPhotosCollectionChanged;
        }
        if (album.SubAlbums != null)
        {
            album.SubAlbums.CollectionChanged -= OnSubAlbumsCollectionChanged;
            foreach (var sub in album.SubAlbums)
            {
                UnhookAlbumProperties(sub);
            }
        }
    }

    private void OnAlbumPhotosCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Any add, remove or reset in an album's photos schedules a save.
        DebounceSaveAlbums();
    }

    /// <summary>
    /// A rename rebuilds destination paths and schedules a save. A replaced DisplayedPhotos
    /// collection gets the handler attached to the new instance.
    /// </summary>
    private void OnAlbumPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(EventAlbum.Name))
        {
            // Update child folder paths when an album is renamed
            if (sender is EventAlbum changedAlbum && !string.IsNullOrEmpty(changedAlbum.DestinationFolderPath))
            {
                // The album keeps its parent directory, and only the last path segment changes to
                // the new name, made a folder name.
                var parentDir = Path.GetDirectoryName(changedAlbum.DestinationFolderPath);
                // For example, "D:\Out\Trip" renamed to "Beach Day" becomes "D:\Out\" plus
                // SanitizeFolderName("Beach Day"). A path with no parent directory is left
                // unchanged.
                if (!string.IsNullOrEmpty(parentDir))
                {
                    changedAlbum.DestinationFolderPath = Path.Combine(parentDir, SanitizeFolderName(changedAlbum.Name));
                    // Only direct children are given new paths here, each being the renamed
                    // album's new path plus the child's own sanitized name. A null child name is
                    // treated as empty.
                    if (changedAlbum.SubAlbums != null)
                    {
                        foreach (var child in changedAlbum.SubAlbums)
                        {
                            child.DestinationFolderPath = Path.Combine(changedAlbum.DestinationFolderPath, SanitizeFolderName(child.Name ?? string.Empty));
                        }
                    }
                }
            }
            // The save is scheduled for every rename, including albums without a destination path.
            DebounceSaveAlbums();
        }
        else if (e.PropertyName == nameof(EventAlbum.DisplayedPhotos))
        {
            if (sender is EventAlbum changedAlbum && changedAlbum.DisplayedPhotos != null)
            {
                // Removing before adding keeps the new collection from holding the handler twice.
                changedAlbum.DisplayedPhotos.CollectionChanged -= OnAlbumDisplayedPhotosCollectionChanged;
                changedAlbum.DisplayedPhotos.CollectionChanged += OnAlbumDisplayedPhotosCollectionChanged;
            }
        }
    }

    private void OnSubAlbumsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
        {
            // Unhook subalbums that are no longer in the tree
            var toUnhook = _hookedAlbums.Where(a => a != null && !EventAlbums.Contains(a) && !EventAlbums.Any(r => r.SubAlbums != null && r.SubAlbums.Contains(a))).ToList();
            foreach (var a in toUnhook) UnhookAlbumProperties(a);
        }
        else
        {
            if (e.OldItems != null)
            {
                // The typed foreach casts each item, so every item in these lists is expected to
                // be an EventAlbum.
                foreach (EventAlbum deleted in e.OldItems)
                {
                    UnhookAlbumProperties(deleted);
                }
            }
            if (e.NewItems != null)
            {
                foreach (EventAlbum added in e.NewItems)
                {
                    HookAlbumProperties(added);
                }
            }
        }

        // Each structural change to a child list schedules a save, whatever the action.
        DebounceSaveAlbums();
    }

    /// <summary>
    /// Each call posts a signal to _saveSignal. The first call also sets the flag and starts
    /// SaveDebounceLoopAsync on the thread pool. Later calls only post, leaving the single loop to
    /// consume the signals.
    /// </summary>
    private void DebounceSaveAlbums()
    {
        _saveSignal.Writer.TryWrite(true);

        if (!_saveDebounceLoopStarted)
        {
            _saveDebounceLoopStarted = true;
            _ = Task.Run(SaveDebounceLoopAsync);
        }
    }

    [RelayCommand]
    private async Task UnmergeFromParentAsync(EventAlbum album)
    {
        if (album == null) return;

        await RunOnUiAsync(() =>
        {
            // The new parent folder is the directory of the album's destination path, or
            // FolderPath if that is empty. If original source paths exist, the first one wins:
            // "C:\Photos\2020\img.jpg" gives "C:\Photos\2020".
            var parentFolder = Path.GetDirectoryName(album.DestinationFolderPath ?? string.Empty) ?? FolderPath ?? string.Empty;
            if (album.OriginalSourcePaths != null && album.OriginalSourcePaths.Count > 0)
            {
                var originalPath = album.OriginalSourcePaths.First();
                parentFolder = Path.GetDirectoryName(originalPath) ?? parentFolder;
            }

            // Find its parent
            bool removed = false;
            // A root album is removed and added again, so it moves to the end of EventAlbums.
            if (EventAlbums.Contains(album))
            {
                EventAlbums.Remove(album);
                DisplayedEventAlbums.Remove(album);
                removed = true;
            }
            else
            {
                removed = RemoveAlbumFromTree(album);
            }

            // If the album is found nowhere in the tree, nothing is moved, but the save below
            // still runs.
            if (removed)
            {
                UpdateDestinationFolderPathRecursive(album, parentFolder);
                EventAlbums.Add(album);
            }
            return Task.CompletedTask;
        });

        await _cacheService.SaveAlbumsAsync(FolderPath, CloneAlbumsSnapshot());
    }

    [RelayCommand]
    private async Task UnmergeSelectedAlbumsAsync(object? parameter)
    {
        List<EventAlbum> selectedAlbums;
        if (parameter is IEnumerable<EventAlbum> checkedAlbums)
        {
            selectedAlbums = new List<EventAlbum>(checkedAlbums);
        }
        else
        {
            selectedAlbums = GetCheckedAlbumsRecursive();
        }

        if (selectedAlbums.Count == 0)
        {
            StatusText = "Unmerge requires at least 1 checked album.";
            return;
        }

        await RunOnUiAsync(() =>
        {
            foreach (var album in selectedAlbums)
            {
                var parentFolder = Path.GetDirectoryName(album.DestinationFolderPath ?? string.Empty) ?? FolderPath ?? string.Empty;
                if (album.OriginalSourcePaths != null && album.OriginalSourcePaths.Count > 0)
                {
                    var originalPath = album.OriginalSourcePaths.First();
                    parentFolder = Path.GetDirectoryName(originalPath) ?? parentFolder;
                }

                bool removed = false;
                if (EventAlbums.Contains(album))
                {
                    EventAlbums.Remove(album);
                    DisplayedEventAlbums.Remove(album);
                    removed = true;
                }
                else
                {
                    removed = RemoveAlbumFromTree(album);
                }

                if (removed)
                {
                    UpdateDestinationFolderPathRecursive(album, parentFolder);
                    EventAlbums.Add(album);
                }
            }
            SelectedTabIndex = 1; // Switch to Photo Albums Hierarchy Tab
            return Task.CompletedTask;
        });

        await _cacheService.SaveAlbumsAsync(FolderPath, CloneAlbumsSnapshot());
    }

    [RelayCommand]
    private void ExpandAllAlbums()
    {
        foreach (var album in EventAlbums)
        {
            SetAlbumExpandedRecursively(album, true);
        }
    }

    [RelayCommand]
    private void CollapseAllAlbums()
    {
        foreach (var album in EventAlbums)
        {
            SetAlbumExpandedRecursively(album, false);
        }
    }

    [RelayCommand]
    private void ExpandParentAlbum(EventAlbum targetAlbum)
    {
        if (targetAlbum == null) return;
        var topParent = FindTopLevelAlbum(targetAlbum);
        if (topParent != null) SetAlbumExpandedRecursively(topParent, true);
    }

    [RelayCommand]
    private void CollapseParentAlbum(EventAlbum targetAlbum)
    {
        if (targetAlbum == null) return;
        var topParent = FindTopLevelAlbum(targetAlbum);
        if (topParent != null) SetAlbumExpandedRecursively(topParent, false);
    }

    /// <summary>
    /// There is no null check here, so callers must pass a non-null album.
    /// </summary>
    private void SetAlbumExpandedRecursively(EventAlbum album, bool expand)
    {
        album.IsExpanded = expand;
        if (album.SubAlbums != null)
        {
            foreach (var sub in album.SubAlbums)
            {
                SetAlbumExpandedRecursively(sub, expand);
            }
        }
    }

    /// <summary>
    /// Searches depth first and is true only for a proper descendant. An album is not its own
    /// descendant unless it lists itself.
    /// </summary>
    private bool IsDescendantAlbum(EventAlbum parent, EventAlbum target)
    {
        if (parent.SubAlbums == null) return false;
        if (parent.SubAlbums.Contains(target)) return true;
        foreach (var sub in parent.SubAlbums)
        {
            if (IsDescendantAlbum(sub, target)) return true;
        }
        return false;
    }

    [RelayCommand]
    private async Task DeleteSelectedAlbumAsync(object? parameter)
    {
        List<EventAlbum> selectedAlbums;

        if (parameter is IEnumerable<EventAlbum> checkedAlbums)
        {
            selectedAlbums = new List<EventAlbum>(checkedAlbums);
        }
        else
        {
            selectedAlbums = GetAllAlbumsFlattened().Where(a => a.IsSelected).ToList();
            if (selectedAlbums.Count == 0)
            {
                var checkedAlbumsList = GetAllAlbumsFlattened().Where(a => a.IsCheckedForMerge).ToList();
                if (checkedAlbumsList.Count > 0) selectedAlbums = checkedAlbumsList;
            }
        }

        if (selectedAlbums.Count == 0)
        {
            StatusText = "⚠️ No albums selected for deletion.";
            return;
        }

        await RunOnUiAsync(() =>
        {
            DoDeleteSelectedAlbums(selectedAlbums);
            return Task.CompletedTask;
        });
        await Task.CompletedTask;
    }

    /// <summary>
    /// Removes the album from the album tree; its files stay on disk (DeleteAlbumFromDiskAsync deletes them).
    /// </summary>
    [RelayCommand]
    private Task RemoveAlbumAsync(EventAlbum album)
    {
        if (album == null) return Task.CompletedTask;

        var title = album.IsSelected ? "Delete Checked Albums" : "Delete " + album.Name ?? "";

        UiDispatcher.Post(async () =>
        {
            var choice = await ShowConfirmationDialogAsync(title,
                $"Are you sure you want to permanently delete '{album.Name}' from the {FolderPath} folder?");
            if (!choice)
            {
                StatusText = "Delete cancelled.";
                return;
            }
            await RunOnUiAsync(async () =>
            {
                RemoveAlbumFromTree(album);
                EventAlbums.Remove(album);
                // Once the last root album is gone, the displayed list is cleared and the albums
                // tab is hidden.
                if (EventAlbums.Count == 0)
                {
                    DisplayedEventAlbums.Clear();
                    IsPhotoAlbumsTabVisible = false;
                }
                UpdateGlobalStats();

            });
        });

        return Task.CompletedTask;
    }

    private async Task<bool> ShowConfirmationDialogAsync(string title, string message)
    {
        // Without a window no dialog can be shown, so the action goes ahead, as elsewhere.
        var xamlRoot = App.MainWindow?.Content?.XamlRoot;
        // With no XamlRoot there is no dialog, and the result is true.
        return xamlRoot == null || await DialogService.Instance.ConfirmDestructiveAsync(title, message, "Yes", xamlRoot, isDanger: true);
    }

    [RelayCommand]
    private async Task DeleteSpecificAlbumAsync(EventAlbum album)
    {
        if (album == null) return;

        await RunOnUiAsync(() =>
        {
            DoDeleteSelectedAlbums(new List<EventAlbum> { album });
            return Task.CompletedTask;
        });
        await Task.CompletedTask;
    }

    /// <summary>
    /// A root album is dropped from the root, displayed and pending lists. A nested album is cut
    /// from its root's tree, its photos are removed from that root's own Photos, and the root's
    /// date range is recomputed.
    /// </summary>
    private void DoDeleteSelectedAlbums(List<EventAlbum> selected)
    {
        try
        {
            foreach (var album in selected)
            {
                if (EventAlbums.Contains(album))
                {
                    EventAlbums.Remove(album);
                    DisplayedEventAlbums.Remove(album);
                    _pendingAlbumsToLoad?.Remove(album);
                }
                else
                {
                    foreach (var root in EventAlbums)
                    {
                        // Only the first root that contains the album is updated, and the break
                        // stops the search.
                        if (IsDescendantAlbum(root, album))
                        {
                            RemoveAlbumFromTree(album);
                            if (root.Photos != null && album.Photos != null)
                            {
                                foreach (var photo in album.Photos)
                                {
                                    root.Photos.Remove(photo);
                                }
                            }
                            if (root.Photos != null)
                            {
                                // Remaining photos dated 3 Jan and 10 Jan give "first - last" in
                                // the general date format. An empty list gives an empty string.
                                var sortedPhotos = root.Photos.OrderBy(p => p.DateTaken).ToList();
                                root.DateRangeText = sortedPhotos.Count > 0 ? $"{sortedPhotos[0].DateTaken:g} - {sortedPhotos[sortedPhotos.Count - 1].DateTaken:g}" : string.Empty;
                            }
                            root.NotifyChanges();
                            break;
                        }
                    }
                }
            }

            // The snapshot is taken here, before Task.Run, so the background save serializes the
            // copy and not the live collections. A failure there is logged only.
            var albumsSnapshot = CloneAlbumsSnapshot();
            _ = Task.Run(async () =>
            {
                try
                {
                    await _cacheService.SaveAlbumsAsync(FolderPath, albumsSnapshot, false);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to save albums to cache after album deletion.");
                }
            });

            // The count is the number of albums requested, whether or not each one was found.
            StatusText = $"🗑 Successfully deleted {selected.Count} album(s).";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error deleting selected albums");
            StatusText = "❌ Error deleting albums: " + ex.Message;
        }
    }

    /// <summary>
    /// Photos are matched by file path against _allPhotosList, and paths with no matching photo are
    /// ignored. If none match, nothing happens.
    /// </summary>
    public async Task MovePhotosToAlbumAsync(List<string> filePaths, EventAlbum destAlbum, string? sourceAlbumGuid = null)
    {
        if (destAlbum == null || filePaths == null || filePaths.Count == 0) return;

        var photosToMove = _allPhotosList.Where(p => filePaths.Contains(p.FilePath)).ToList();
        if (photosToMove.Count == 0) return;

        var sourceGuidCopy = sourceAlbumGuid;

        await RunOnUiAsync(async () =>
        {
            // The source album is looked up by GUID. Photos are removed from its Photos by
            // instance and from its DisplayedPhotos by path.
            if (!string.IsNullOrEmpty(sourceGuidCopy))
            {
                var srcAlbum = GetAllAlbumsFlattened().FirstOrDefault(a => a.AlbumGuid == sourceGuidCopy);
                if (srcAlbum != null && srcAlbum.Photos != null)
                {
                    foreach (var photo in photosToMove)
                    {
                        if (srcAlbum.Photos.Contains(photo))
                        {
                            srcAlbum.Photos.Remove(photo);
                        }
                    }
                    if (srcAlbum.DisplayedPhotos != null)
                    {
                        // Iterating backward keeps RemoveAt from shifting items that have not been
                        // checked yet.
                        for (int i = srcAlbum.DisplayedPhotos.Count - 1; i >= 0; i--)
                        {
                            if (filePaths.Contains(srcAlbum.DisplayedPhotos[i].FilePath))
                            {
                                srcAlbum.DisplayedPhotos.RemoveAt(i);
                            }
                        }
                    }
                }
            }

            if (destAlbum.Photos == null) destAlbum.Photos = new System.Collections.ObjectModel.ObservableCollection<PhotoScore>();
            if (destAlbum.DisplayedPhotos == null) destAlbum.DisplayedPhotos = new System.Collections.ObjectModel.ObservableCollection<PhotoScore>();

            int destArrStart = 0;
            // If any moved photo has no DateTaken, EXIF is refreshed for all of them. A failure is
            // logged and the move continues.
            if (photosToMove.Any(p => p.DateTaken == default))
            {
                try
                {
                    var analysisService = App.Services.GetRequiredService<ImageAnalysisService>();
                    foreach (var p in photosToMove) await analysisService.RefreshExifAsync(p);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to load EXIF dates during reconcile move");
                }
            }

            foreach (var photo in photosToMove)
            {
                if (!destAlbum.Photos.Contains(photo))
                {
                    // The index always equals the current count, so each new photo is appended.
                    destArrStart = destAlbum.Photos.Count;
                    var destArrIndex = Math.Clamp(destArrStart, 0, destAlbum.Photos.Count);
                    destAlbum.Photos.Insert(destArrIndex, photo);
                }
                // Duplicates are checked separately for each collection, so a photo already in one
                // is still added to the other.
                if (!destAlbum.DisplayedPhotos.Contains(photo))
                {
                    var destDispIndex = Math.Clamp(destAlbum.DisplayedPhotos.Count, 0, destAlbum.DisplayedPhotos.Count);
                    destAlbum.DisplayedPhotos.Insert(destDispIndex, photo);
                }
            }

            // The save is awaited inside the UI delegate, before the status text and tab change.
            await _cacheService.SaveAlbumsAsync(FolderPath, CloneAlbumsSnapshot());

            StatusText = $"✅ {photosToMove.Count} Photos Moved to '{destAlbum.Name}'";
            SelectedTabIndex = 1; // Switch to Photo Albums Hierarchy Tab
        });
    }

    [RelayCommand]
    private async Task OpenAlbumFolderAsync(EventAlbum album)
    {
        if (album == null) return;

        string? folderPath = album.DestinationFolderPath;
        if (string.IsNullOrEmpty(folderPath) && album.Photos != null && album.Photos.Count > 0)
        {
            folderPath = Path.GetDirectoryName(album.Photos.First().FilePath);
        }

        if (string.IsNullOrEmpty(folderPath))
        {
            StatusText = "⚠️ No destination folder path set for this album.";
            return;
        }

        if (!Directory.Exists(folderPath))
        {
            StatusText = $"⚠️ Folder does not exist: {folderPath}";
            return;
        }

        try
        {
            // The path is resolved to a StorageFolder first because the launcher takes a folder
            // object and not a string.
            var storageFolder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(folderPath);
            var options = new Windows.System.FolderLauncherOptions();
            await Windows.System.Launcher.LaunchFolderAsync(storageFolder, options);
            StatusText = $"📂 Opened folder: {folderPath}";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open folder: {Folder}", folderPath);
            StatusText = $"⚠️ Failed to open folder: {ex.Message}";
        }
        await Task.CompletedTask;
    }

    [RelayCommand]
    private async Task RefreshAlbumThumbnailsAsync(EventAlbum album)
    {
        if (album == null) return;

        var photos = new List<PhotoScore>();
        void Collect(EventAlbum a)
        {
            if (a.Photos != null) photos.AddRange(a.Photos);
            if (a.DisplayedPhotos != null) photos.AddRange(a.DisplayedPhotos);
            if (a.SubAlbums != null) foreach (var sub in a.SubAlbums) Collect(sub);
        }
        Collect(album);

        if (photos.Count == 0)
        {
            StatusText = $"Album '{album.Name}' has no photos to refresh.";
            return;
        }

        StatusText = $"Refreshing {photos.Count} thumbnails for '{album.Name}'...";

        RunOnUi(() =>
        {
            foreach (var p in photos)
            {
                p.DeleteThumbnail(_thumbnailService);
            }
        });

        // A 50 ms pause separates deleting the old thumbnails from loading new ones.
        await Task.Delay(50);

        var service = _thumbnailService;
        if (service != null)
        {
            foreach (var p in photos)
            {
                // Loads are started at size 512 and not awaited, so the final status is set before
                // they finish.
                _ = p.LoadThumbnailAsync(service, 512);
            }
        }

        StatusText = $"Refreshed thumbnails for album '{album.Name}'.";
    }

    /// <summary>
    /// Lists every album at any depth in pre-order, with each album before its subalbums and roots
    /// in EventAlbums order.
    /// </summary>
    public List<EventAlbum> GetAllAlbumsFlattened()
    {
        var flattened = new List<EventAlbum>();
        void Traverse(EventAlbum a)
        {
            if (a == null) return;
            flattened.Add(a);
            if (a.SubAlbums != null)
            {
                foreach (var sub in a.SubAlbums)
                {
                    Traverse(sub);
                }
            }
        }
        foreach (var root in EventAlbums)
        {
            Traverse(root);
        }
        return flattened;
    }

    /// <summary>
    /// A root album is removed from the root, displayed and pending lists. Otherwise the album is
    /// removed from the first SubAlbums list found to contain it. Returns false if it is nowhere in
    /// the tree.
    /// </summary>
    private bool RemoveAlbumFromTree(EventAlbum albumToRemove)
    {
        if (EventAlbums.Contains(albumToRemove))
        {
            EventAlbums.Remove(albumToRemove);
            DisplayedEventAlbums.Remove(albumToRemove);
            _pendingAlbumsToLoad?.Remove(albumToRemove);
            return true;
        }

        foreach (var parent in EventAlbums)
        {
            bool removed = false;
            void TraverseAndRemove(EventAlbum current)
            {
                // Once the album has been removed, every later call returns at once, so only the
                // first parent found loses it.
                if (removed) return;
                if (current.SubAlbums != null && current.SubAlbums.Contains(albumToRemove))
                {
                    current.SubAlbums.Remove(albumToRemove);
                    removed = true;
                    return;
                }
                if (current.SubAlbums != null)
                {
                    foreach (var child in current.SubAlbums)
                    {
                        TraverseAndRemove(child);
                    }
                }
            }
            TraverseAndRemove(parent);
            if (removed) return true;
        }
        return false;
    }

    public async Task InsertSelectedAlbumsAsync(EventAlbum targetAlbum, List<EventAlbum> albumsToInsert)
    {
        // If the target holds its own photos, they move into a new child named "<name> (Original
        // Photos)". For example, "Trip" with 30 photos gains a child "Trip (Original Photos)"
        // holding all 30, and its own Photos becomes empty.
        if (targetAlbum == null || albumsToInsert == null || albumsToInsert.Count == 0) return;

        bool isAlsoAlbum = false;
        if (targetAlbum.Photos != null && targetAlbum.Photos.Count > 0)
        {
            var originalPhotosAlbum = new EventAlbum
            {
                Name = targetAlbum.Name + " (Original Photos)",
                Photos = new ObservableCollection<PhotoScore>(targetAlbum.Photos),
                DestinationFolderPath = targetAlbum.DestinationFolderPath,
                DateRangeText = targetAlbum.DateRangeText
            };

            targetAlbum.Photos.Clear();

            if (targetAlbum.SubAlbums == null)
            {
                targetAlbum.SubAlbums = new ObservableCollection<EventAlbum>();
            }
            targetAlbum.SubAlbums.Add(originalPhotosAlbum);
            isAlsoAlbum = true;
        }

        foreach (var a in albumsToInsert)
        {
            // An album that is the target itself, or for which IsDescendant(a, targetAlbum) holds,
            // is skipped with a status message.
            if (a == targetAlbum || IsDescendant(a, targetAlbum))
            {
                StatusText = $"⚠️ Cannot insert '{a.Name}' into '{targetAlbum.Name}' to prevent circular nesting.";
                continue;
            }

            RemoveAlbumFromTree(a);

            if (targetAlbum.SubAlbums == null)
            {
                targetAlbum.SubAlbums = new ObservableCollection<EventAlbum>();
            }
            targetAlbum.SubAlbums.Add(a);
            UpdateDestinationFolderPathRecursive(a, targetAlbum.DestinationFolderPath);
            // Clearing the check keeps the inserted album out of the next checked-album selection.
            a.IsCheckedForMerge = false;
            isAlsoAlbum = true;
        }

        // This is true if an original-photos child was created or any album was inserted. In that
        // case the target is expanded and a snapshot is saved in the background.
        if (isAlsoAlbum)
        {
            targetAlbum.IsExpanded = true;

            targetAlbum.NotifyChanges();

            var albumsSnapshot = CloneAlbumsSnapshot();
            _ = Task.Run(async () =>
            {
                try
                {
                    await _cacheService.SaveAlbumsAsync(FolderPath, albumsSnapshot, false);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to save albums after Insert.");
                }
            });
            // The count is the number of albums passed in, including skipped ones, and this
            // message replaces any skip message.
            StatusText = $"✅ Inserted {albumsToInsert.Count} album(s) into '{targetAlbum.Name}'.";
        }

    }

    /// <summary>
    /// Selects all displayed photos in the given album or in the album containing the given photo.
    /// </summary>
    [RelayCommand]
    public void AlbumSelectAll(object? parameter)
    {
        EventAlbum? album = null;
        if (parameter is EventAlbum directAlbum)
        {
            album = directAlbum;
        }
        else if (parameter is PhotoScore photo)
        {
            album = FindAlbumForPhoto(EventAlbums, photo);
        }

        if (album != null)
        {
            foreach (var p in album.DisplayedPhotos)
            {
                p.IsSelected = true;
            }
        }
    }

    /// <summary>
    /// Deselects all displayed photos in the given album or in the album containing the given photo.
    /// </summary>
    [RelayCommand]
    public void AlbumDeselectAll(object? parameter)
    {
        EventAlbum? album = null;
        if (parameter is EventAlbum directAlbum)
        {
            album = directAlbum;
        }
        else if (parameter is PhotoScore photo)
        {
            album = FindAlbumForPhoto(EventAlbums, photo);
        }

        if (album != null)
        {
            foreach (var p in album.DisplayedPhotos)
            {
                p.IsSelected = false;
            }
        }
    }
}
