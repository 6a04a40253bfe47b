/*
 * Sizes the album grid to the available window area and pushes the resulting item size and page
 * size into the view model, the shared AppLayoutConfig instance and every known album. Albums are
 * shown in steps: _pendingAlbumsToLoad holds the full ordered list, and DisplayedEventAlbums is
 * kept as its prefix, grown six at a time by LoadMoreAlbums. Filtering and sorting take snapshots
 * of the collections, do the work on a thread-pool thread, then apply the result on the UI thread
 * through RunOnUiAsync. Album creation, filtering and sorting all keep that prefix relationship,
 * so later batches continue from the right index.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PhotoOrganizerAI.Services;
using PhotoOrganizerAI.Models;
using Windows.Storage;
using Microsoft.UI.Xaml;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;

namespace PhotoOrganizerAI.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Picks a nominal card width from the size preset, fits a whole number of columns into the
    /// width, and derives a page size of columns times visible rows. A non-positive width leaves
    /// everything unchanged, and a height of zero or less keeps the default of three rows.
    /// </summary>
    public void UpdateAlbumGridCapacity(double width, double height = 0)
    {
        if (width <= 0) return;

        double targetWidth;
        switch (AlbumThumbnailSizePreset)
        {
            case 0: targetWidth = 130; break; // Extra Small
            case 1: targetWidth = 165; break; // Small
            case 2: targetWidth = 220; break; // Medium
            case 3: targetWidth = 300; break; // Large
            case 4: targetWidth = 400; break; // Extra Large
            case 5: targetWidth = 500; break; // Huge
            default: targetWidth = 220; break;
        }

        // The usable width is never taken below one nominal card, so a very narrow window still
        // gets one full-size column even though it overflows. For example, width 200 at Medium
        // gives max(220, 72) = 220.
        double targetItemSize = Math.Max(targetWidth, width - 128); // 128 = 64px gaps left and right
        // Columns are rounded to the nearest whole number, so cards may shrink or grow from the
        // nominal width: width 1000 at Medium gives 872 / 220 = 3.96, rounded to 4 columns.
        int columns = Math.Max(1, (int)Math.Round(targetItemSize / targetWidth));
        // Flooring keeps columns times item size within the usable width; continuing the example,
        // floor(872 / 4) = 218 px per card and 201 px for the image.
        double physicalItemSizeDouble = Math.Floor(targetItemSize / columns);
        int physicalItemSize = (int)physicalItemSizeDouble;
        // Both sizes are written together only when the item size changed, so the image size
        // always stays 17 below the item size.
        if (AlbumGridItemSize != physicalItemSize)
        {
            AlbumGridItemSize = physicalItemSize;
            AlbumGridImageSize = physicalItemSize - 17; // Scaled to retain tight 4px border frame inset
        }

        // Three rows are used when no height is given or when the remaining height is not larger
        // than one card.
        int estimatedRows = 3;
        if (height > 0)
        {
            double availableHeight = height - 196; // Subtract UI padding & search box height
            if (availableHeight > physicalItemSizeDouble)
            {
                // At least two rows are used once there is room for more than one card; with
                // height 800 and 218 px cards, 604 / 218 = 2.77 floors to 2 rows, so the page size
                // is 4 x 2 = 8.
                estimatedRows = Math.Max(2, (int)Math.Floor(availableHeight / physicalItemSizeDouble));
            }
        }

        int calculatedPageSize = Math.Max(1, columns * estimatedRows);
        int effectivePageSize = calculatedPageSize;

        try
        {
            // For the Small and Medium presets, a fixed page size (39 or 27) replaces the computed
            // one whenever the column count divides it evenly, so every page ends on a full row.
            // At Medium, 3 columns gives 27, while 4 columns gives 27 % 4 = 3 and keeps the
            // computed 8.
            if (AlbumThumbnailSizePreset == 1) // 165px Small Preset
            {
                if (columns > 0 && 39 % columns == 0)
                {
                    effectivePageSize = 39;
                }
                else
                {
                    effectivePageSize = calculatedPageSize;
                }
            }
            else if (AlbumThumbnailSizePreset == 2) // 220px Medium Preset
            {
                if (columns > 0 && 27 % columns == 0)
                {
                    effectivePageSize = 27;
                }
                else
                {
                    effectivePageSize = calculatedPageSize;
                }
            }
            else
            {
                effectivePageSize = calculatedPageSize;
            }
        }
        catch (Exception ex)
        {
            App.Logger?.LogWarning(ex, "Error calculating album page size preset, falling back to automatic fill.");
            effectivePageSize = calculatedPageSize;
        }

        // Last-resort guard: a non-positive result falls back to the computed size, and to 27 if
        // that is also non-positive.
        if (effectivePageSize <= 0) effectivePageSize = calculatedPageSize > 0 ? calculatedPageSize : 27;

        AlbumPageSize = effectivePageSize;
        // Storing the sizes in the shared layout config lets LoadMoreAlbums and the filter read
        // the page size from there when AlbumPageSize on this view model is zero.
        AppLayoutConfig.Instance.AlbumGridItemSize = AlbumGridItemSize;
        AppLayoutConfig.Instance.AlbumGridImageSize = AlbumGridImageSize;
        AppLayoutConfig.Instance.AlbumPageSize = effectivePageSize;

        // Explicitly synchronize dynamically calculated page size to all top-level albums and their sub-albums
        SyncAllAlbumsPageSize(effectivePageSize);
    }

    /// <summary>
    /// Writes the page size onto albums in all three album collections; a non-positive size is
    /// ignored, so albums keep their previous value.
    /// </summary>
    private void SyncAllAlbumsPageSize(int pageSize)
    {
        if (pageSize <= 0) return;

        // Covers the album and its direct sub-albums only; deeper nesting is not visited. Values
        // are assigned only when they differ, so an album that appears in more than one collection
        // is rewritten at most once.
        void ApplyPageSize(EventAlbum album)
        {
            if (album.PageSize != pageSize)
            {
                album.PageSize = pageSize;
            }
            if (album.SubAlbums != null)
            {
                foreach (var sub in album.SubAlbums)
                {
                    if (sub.PageSize != pageSize)
                    {
                        sub.PageSize = pageSize;
                    }
                }
            }
        }

        if (EventAlbums != null)
        {
            foreach (var album in EventAlbums)
            {
                ApplyPageSize(album);
            }
        }

        if (DisplayedEventAlbums != null)
        {
            foreach (var album in DisplayedEventAlbums)
            {
                ApplyPageSize(album);
            }
        }

        if (_pendingAlbumsToLoad != null)
        {
            foreach (var album in _pendingAlbumsToLoad)
            {
                ApplyPageSize(album);
            }
        }
    }

    /// <summary>
    /// Appends the next batch of up to six albums from _pendingAlbumsToLoad to
    /// DisplayedEventAlbums, starting at the index equal to the current displayed count. This only
    /// works while the displayed list is a prefix of the pending list. With 6 shown and 20 pending,
    /// indices 6 to 11 are added.
    /// </summary>
    public void LoadMoreAlbums()
    {
        // _isLoadingMoreAlbums stops overlapping scroll triggers from queuing duplicate batches;
        // it is cleared once the batch is appended or when queuing fails.
        if (_pendingAlbumsToLoad == null || _isLoadingMoreAlbums) return;

        int batchSize = 6;
        int currentCount = DisplayedEventAlbums.Count;
        if (currentCount >= _pendingAlbumsToLoad.Count) return;

        _isLoadingMoreAlbums = true;
        // The page size is read once here and captured by the queued closure, so a resize before
        // the closure runs is not reflected in this batch. Each appended album and its direct
        // sub-albums receive this size as they are shown.
        int targetPageSize = AlbumPageSize > 0 ? AlbumPageSize : AppLayoutConfig.Instance.AlbumPageSize;

        if (_dispatcher != null)
        {
            if (!_dispatcher.TryEnqueue(() =>
            {
                // Counts are read again inside the closure because the displayed list may have
                // changed between queuing and running.
                int curCount = DisplayedEventAlbums.Count;
                int nextCount = Math.Min(_pendingAlbumsToLoad.Count, curCount + batchSize);

                for (int i = curCount; i < nextCount; i++)
                {
                    var alb = _pendingAlbumsToLoad[i];
                    if (targetPageSize > 0 && alb.PageSize != targetPageSize) 
                    {
                        alb.PageSize = targetPageSize;
                    }
                    if (alb.SubAlbums != null)
                    {
                        foreach (var sub in alb.SubAlbums)
                        {
                            if (targetPageSize > 0 && sub.PageSize != targetPageSize) 
                            {
                                sub.PageSize = targetPageSize;
                            }
                        }
                    }
                    DisplayedEventAlbums.Add(alb);
                }
                // The guard is cleared inside the closure, so it stays set until the batch is
                // actually in the displayed list.
                _isLoadingMoreAlbums = false;
            }))
            {
                // The infinite-scroll handler cannot await this closure, so reset the
                // guard before returning or pagination can be wedged forever.
                _isLoadingMoreAlbums = false;
                _logger.LogWarning("LoadMoreAlbums: TryEnqueue rejected — resetting guard to allow retry.");
            }
        }
        else
        {
            // Fallback
            int curCount = DisplayedEventAlbums.Count;
            // Without a dispatcher, the same batch logic runs synchronously on the calling thread.
            int nextCount = Math.Min(_pendingAlbumsToLoad.Count, curCount + batchSize);
            for (int i = curCount; i < nextCount; i++)
            {
                var alb = _pendingAlbumsToLoad[i];
                if (targetPageSize > 0 && alb.PageSize != targetPageSize) 
                {
                    alb.PageSize = targetPageSize;
                }
                if (alb.SubAlbums != null)
                {
                    foreach (var sub in alb.SubAlbums)
                    {
                        if (targetPageSize > 0 && sub.PageSize != targetPageSize) 
                        {
                            sub.PageSize = targetPageSize;
                        }
                    }
                }
                DisplayedEventAlbums.Add(alb);
            }
            _isLoadingMoreAlbums = false;
        }
    }

    /// <summary>
    /// Saves a cloned album tree for the current folder, awaiting both the clone on the UI thread
    /// and the write. Failures are logged and swallowed, so the caller never sees a save error.
    /// </summary>
    public async Task ForceSaveAlbumsAsync()
    {
        try
        {
            // Read the album tree on the UI thread so the snapshot is consistent.
            var albumsSnapshot = await RunOnUiAndReturnAsync(() => CloneAlbumsSnapshot());
            await _cacheService.SaveAlbumsAsync(FolderPath, albumsSnapshot, false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to forcefully save albums on exit.");
        }
    }

    /// <summary>
    /// Exposed through the generated RefreshAlbumCommand; it does nothing when there is no folder
    /// or no album.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAlbumAsync(EventAlbum? album)
    {
        if (string.IsNullOrEmpty(FolderPath)) return;
        if (album == null) return;
        _logger.LogInformation("Refreshing thumbnails for album: {AlbumName}", album.Name);

        // Clear old thumbnails
        album.ClearAllThumbnails();

        // Fetch thumbnails for all photos in album
        if (_thumbnailService is not null)
        {
            // Thumbnails are reloaded one at a time at 512 px, only for the photos in
            // DisplayedPhotos. Without a thumbnail service, the old thumbnails stay cleared and
            // none are reloaded.
            foreach (var photo in album.DisplayedPhotos)
            {
                await photo.LoadThumbnailAsync(_thumbnailService, 512, false);
            }
        }
    }

    /// <summary>
    /// Both public overloads and the command route to CreateNewAlbumInternal; a null or blank name
    /// selects the default name.
    /// </summary>
    public EventAlbum? CreateNewAlbum(EventAlbum? parentAlbum = null) => CreateNewAlbumInternal(null, parentAlbum);

    public EventAlbum? CreateNewAlbum(string? defaultName, EventAlbum? parentAlbum = null) => CreateNewAlbumInternal(defaultName, parentAlbum);

    /// <summary>
    /// The command discards the returned album; callers that need it use CreateNewAlbum.
    /// </summary>
    [RelayCommand]
    private void InsertAlbum(EventAlbum parentAlbum) => CreateNewAlbumInternal(null, parentAlbum);

    /// <summary>
    /// With a parent, adds a sub-album under it; without one, adds a top-level album at the front
    /// of the lists. Either way the new album is returned after DebounceSaveAlbums is called.
    /// </summary>
    private EventAlbum? CreateNewAlbumInternal(string? defaultName, EventAlbum? parentAlbum)
    {
        if (parentAlbum != null)
        {
            // 1. Extract existing photos from parent into a sub-album named after the parent album
            if (parentAlbum.Photos != null && parentAlbum.Photos.Count > 0)
            {
                // A parent that already holds photos has them moved into a new "(Original Photos)"
                // sub-album first, so afterwards the parent holds no photos directly. The new
                // collection copies the photos before the parent's collection is cleared; clearing
                // first would leave the moved sub-album empty.
                var existingSubAlbum = new EventAlbum
                {
                    Name = parentAlbum.Name + " (Original Photos)",
                    Photos = new ObservableCollection<PhotoScore>(parentAlbum.Photos),
                    DestinationFolderPath = parentAlbum.DestinationFolderPath,
                    DateRangeText = parentAlbum.DateRangeText,
                    IsExpanded = true
                };

                // Clear parent album's photos collection
                parentAlbum.Photos.Clear();

                if (parentAlbum.SubAlbums == null)
                {
                    parentAlbum.SubAlbums = new ObservableCollection<EventAlbum>();
                }
                parentAlbum.SubAlbums.Add(existingSubAlbum);
            }

            // 2. Create new empty sub-album inside this parent
            var subAlbum = new EventAlbum
            {
                Name = !string.IsNullOrWhiteSpace(defaultName) ? defaultName : "New Sub-Album",
                DateRangeText = DateTime.Now.ToString("yyyy-MM-dd"),
                DestinationFolderPath = !string.IsNullOrEmpty(parentAlbum.DestinationFolderPath) ? parentAlbum.DestinationFolderPath : EventAlbumFolderPath,
                IsExpanded = true,
                IsSpatiotemporalEvent = true
            };

            // The photo-moving step may already have created SubAlbums, so this check only matters
            // for a parent that had no photos. The original-photos sub-album is therefore added
            // before the new empty one.
            if (parentAlbum.SubAlbums == null)
            {
                parentAlbum.SubAlbums = new ObservableCollection<EventAlbum>();
            }
            parentAlbum.SubAlbums.Add(subAlbum);
            parentAlbum.IsExpanded = true;

            // Notify parent album that its aggregate calculated properties have changed
            parentAlbum.NotifyChanges();

            _logger.LogInformation("Created new sub-album: {AlbumName} inside {ParentAlbumName}", subAlbum.Name, parentAlbum.Name);
            DebounceSaveAlbums();
            return subAlbum;
        }
        else
        {
            // Clear any active search query so the newly added album is shown
            if (!string.IsNullOrEmpty(AlbumSearchQuery))
            {
                AlbumSearchQuery = string.Empty;
            }

            var newAlbum = new EventAlbum
            {
                Name = !string.IsNullOrWhiteSpace(defaultName) ? defaultName : "New Event Album",
                DateRangeText = DateTime.Now.ToString("yyyy-MM-dd"),
                DestinationFolderPath = EventAlbumFolderPath,
                IsExpanded = true,
                IsSpatiotemporalEvent = true
            };

            // Add to both the master list and the displayed list
            EventAlbums.Insert(0, newAlbum);
            // Inserting at index 0 in both DisplayedEventAlbums and _pendingAlbumsToLoad keeps the
            // displayed list a prefix of the pending one, which LoadMoreAlbums relies on. The
            // Contains checks skip the insert when the album is already present.
            if (!DisplayedEventAlbums.Contains(newAlbum))
            {
                DisplayedEventAlbums.Insert(0, newAlbum);
            }
            if (_pendingAlbumsToLoad != null && !_pendingAlbumsToLoad.Contains(newAlbum))
            {
                _pendingAlbumsToLoad.Insert(0, newAlbum);
            }
            IsPhotoAlbumsTabVisible = true;

            _logger.LogInformation("Created new top-level album: {AlbumName}", newAlbum.Name);
            DebounceSaveAlbums();
            return newAlbum;
        }
    }

    /// <summary>
    /// Starts the filter without awaiting it; the task is stored in AlbumFilterTaskForTests so it
    /// can be awaited from outside.
    /// </summary>
    public void ApplyAlbumFilter() => AlbumFilterTaskForTests = ApplyAlbumFilterAsync();

    private async Task ApplyAlbumFilterAsync()
    {
        // Each call takes a new version number, and results from an older call are dropped once a
        // newer call has started. The version is checked after the background work and again on
        // the UI thread, just before the lists are replaced.
        int myVersion = Interlocked.Increment(ref _albumFilterVersion);

        try
        {
            // Snapshot the UI-bound inputs on the UI thread.
            string querySnapshot = AlbumSearchQuery ?? string.Empty;
            // A null sort option falls back to the oldest-first date order.
            string sortOptionSnapshot = SelectedAlbumSortOption ?? "Date (Oldest First)";

            // Take a snapshot of the source album collections on the UI thread.
            // Ensure filtering/sorting operates on the complete catalogue even when we only loaded the first X albums.
            var albumsSnapshot = (EventAlbums?.Where(a => a != null).ToList()) ?? new List<EventAlbum>();
            // When the master list is empty but a pending list exists, the pending list is
            // filtered instead.
            if (albumsSnapshot.Count == 0 && _pendingAlbumsToLoad != null && _pendingAlbumsToLoad.Count > 0)
            {
                albumsSnapshot = _pendingAlbumsToLoad.Where(a => a != null).ToList();
            }

            // Filter and sort the snapshot off the UI thread.
            var newList = await Task.Run(() =>
            {
                // An empty or whitespace-only query skips matching and just sorts the whole
                // snapshot.
                if (string.IsNullOrWhiteSpace(querySnapshot))
                {
                    return SortAlbumsList(albumsSnapshot.ToList(), sortOptionSnapshot);
                }

                // The query is trimmed, so surrounding spaces never prevent a match; each test is
                // a case-insensitive substring check.
                string trimmed = querySnapshot.Trim();
                var filtered = new List<EventAlbum>();

                foreach (var album in albumsSnapshot)
                {
                    if (album == null) continue;

                    // A null field counts as no match through the == true comparison.
                    bool nameMatches = album.Name?.Contains(trimmed, StringComparison.OrdinalIgnoreCase) == true;
                    bool dateMatches = album.DateRangeText?.Contains(trimmed, StringComparison.OrdinalIgnoreCase) == true;
                    bool locationMatches = album.DominantLocationName?.Contains(trimmed, StringComparison.OrdinalIgnoreCase) == true;
                    bool clusterMatches = album.ClusterEventName?.Contains(trimmed, StringComparison.OrdinalIgnoreCase) == true;
                    // An album matches on its own name, date text, location, cluster event name or
                    // any of its photos, or on any direct sub-album's name, date text, location or
                    // photos. Sub-album cluster names are not checked. Photos are copied with
                    // ToList before the scan.
                    bool photoMatches = album.Photos?.ToList().Any(p => p.MatchesSearchQuery(trimmed)) == true;

                    bool subAlbumMatches = album.SubAlbums?.Any(sub =>
                        sub.Name?.Contains(trimmed, StringComparison.OrdinalIgnoreCase) == true ||
                        sub.DateRangeText?.Contains(trimmed, StringComparison.OrdinalIgnoreCase) == true ||
                        sub.DominantLocationName?.Contains(trimmed, StringComparison.OrdinalIgnoreCase) == true ||
                        sub.Photos?.ToList().Any(p => p.MatchesSearchQuery(trimmed)) == true
                    ) == true;

                    // Matching albums keep their snapshot order until SortAlbumsList orders them.
                    if (nameMatches || dateMatches || locationMatches || clusterMatches || photoMatches || subAlbumMatches)
                    {
                        filtered.Add(album);
                    }
                }

                return SortAlbumsList(filtered, sortOptionSnapshot);
            });

            // Abort if a newer filter call has already been issued.
            if (myVersion != _albumFilterVersion) return;

            // Present the new list on the UI thread, applying the album page size to the first batch of 6.
            await RunOnUiAsync(() =>
            {
                // This second version check covers a newer filter that started while this update
                // waited in the dispatcher queue.
                if (myVersion != _albumFilterVersion) return Task.CompletedTask;

                // The page size is set on the first six albums and their direct sub-albums only;
                // later albums receive it in LoadMoreAlbums when they are appended.
                int targetPageSize = AlbumPageSize > 0 ? AlbumPageSize : AppLayoutConfig.Instance.AlbumPageSize;
                int initialCount = Math.Min(6, newList.Count);

                if (targetPageSize > 0)
                {
                    for (int i = 0; i < initialCount; i++)
                    {
                        var alb = newList[i];
                        if (alb.PageSize != targetPageSize) 
                        {
                            alb.PageSize = targetPageSize;
                        }
                        if (alb.SubAlbums != null)
                        {
                            foreach (var sub in alb.SubAlbums)
                            {
                                if (sub.PageSize != targetPageSize) 
                                {
                                    sub.PageSize = targetPageSize;
                                }
                            }
                        }
                    }
                }

                // The full filtered list becomes the pending list, and the displayed list restarts
                // with its first six, so the next LoadMoreAlbums call continues at index 6.
                _pendingAlbumsToLoad = newList;
                DisplayedEventAlbums.Clear();

                for (int i = 0; i < initialCount; i++)
                {
                    DisplayedEventAlbums.Add(newList[i]);
                }
                
                // The guard is reset because the displayed list has just been rebuilt; if it
                // stayed set, LoadMoreAlbums would refuse to page the new list.
                _isLoadingMoreAlbums = false;
                return Task.CompletedTask;
            }, DispatcherQueuePriority.Normal);
        }
        catch (Exception ex)
        {
            // Cancellation is benign; anything else is worth a quiet trace.
            _logger?.LogDebug(ex, "Album filter operation completed or cancelled.");
        }
    }

    /// <summary>
    /// Fire-and-forget entry point; the returned task is discarded, so errors are only logged
    /// inside the async method.
    /// </summary>
    private void SortAlbumsChronologicallyInPlace() => _ = SortAlbumsChronologicallyInPlaceAsync();

    /// <summary>
    /// Re-sorts both album lists by the current sort option while keeping the displayed list a
    /// prefix of the pending list. It then moves displayed cards into place instead of rebuilding
    /// the collection.
    /// </summary>
    private async Task SortAlbumsChronologicallyInPlaceAsync()
    {
        try
        {
            // Snapshot the UI-bound collections, then do the sorting off the UI thread.
            var displayedSnapshot = DisplayedEventAlbums.ToList();
            // The pending list may be null; in that case only the displayed list is sorted and the
            // pending list is left as it is.
            var pendingSnapshot = _pendingAlbumsToLoad?.ToList();
            string sortOption = SelectedAlbumSortOption;

            var (sortedDisplayed, sortedPending) = await Task.Run(() =>
            {
                var sd = SortAlbumsList(displayedSnapshot, sortOption);
                // The pending list starts with the sorted displayed albums, so the displayed list
                // stays its prefix; the albums not yet shown are sorted after them.
                var shown = new HashSet<EventAlbum>(displayedSnapshot, ReferenceEqualityComparer.Instance);
                // Albums are matched by reference, not by Equals. For example, with name order,
                // displayed [C, A] and pending [C, A, D, B] give sd = [A, C] and sp = [A, C, B,
                // D]. B still follows C, so the pending list ends up as two sorted runs, not one.
                var sp = pendingSnapshot != null
                    ? sd.Concat(SortAlbumsList(pendingSnapshot.Where(a => !shown.Contains(a)).ToList(), sortOption)).ToList()
                    : null;
                return (sd, sp);
            });

            // Apply results to the UI thread efficiently.
            await RunOnUiAsync(() =>
            {
                if (sortedPending != null)
                {
                    _pendingAlbumsToLoad = sortedPending;
                }

                // Compute which items moved first to avoid telling the UI collection to reorder cards
                // that did not actually change position.
                bool needsReorder = false;
                // Albums are compared by reference; an equal count with every position matching
                // means no Move calls at all.
                if (sortedDisplayed.Count == DisplayedEventAlbums.Count)
                {
                    for (int i = 0; i < sortedDisplayed.Count; i++)
                    {
                        if (!ReferenceEquals(sortedDisplayed[i], DisplayedEventAlbums[i]))
                        {
                            needsReorder = true;
                            break;
                        }
                    }
                }
                else
                {
                    needsReorder = true;
                }

                if (needsReorder)
                {
                    // Each album is moved from its current index to its sorted index in turn.
                    // Positions before i are already final, so later moves do not disturb them.
                    for (int i = 0; i < sortedDisplayed.Count; i++)
                    {
                        var album = sortedDisplayed[i];
                        int idx = DisplayedEventAlbums.IndexOf(album);
                        // An index of -1 means the album left the displayed list after the
                        // snapshot, so it is skipped. Albums appended since the snapshot end up
                        // after the sorted ones.
                        if (idx != i && idx >= 0)
                        {
                            DisplayedEventAlbums.Move(idx, i);
                        }
                    }
                }
                return Task.CompletedTask;
            }, DispatcherQueuePriority.Normal);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to sort albums chronologically in place.");
        }
    }
}
