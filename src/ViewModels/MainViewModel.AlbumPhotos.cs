/*
 * Album operations for the main view model: ordering albums, checking photos in albums, building a
 * one-photo album for a map date, moving album files to disk, and adding, removing or splitting
 * photos. Edits change the EventAlbums tree in memory first, then refresh each touched album's
 * date range and notifications. Persistence goes through _cacheService.SaveAlbumsAsync with a
 * snapshot from CloneAlbumsSnapshot. Add, remove and split start that save as a background task
 * that only logs failures. Disk moves run ApplyAlbumFilesAsync and then SaveMovedAlbumPhotosAsync,
 * so the cached rows and albums follow the photos' new paths.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml.Input;

namespace PhotoOrganizerAI.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Returns a new ordered list and leaves the input list as it was. Each album is keyed by the
    /// median capture date of every dated photo in its tree, sub-albums included; photos whose
    /// DateTaken is default do not count.
    /// </summary>
    private List<EventAlbum> SortAlbumsList(List<EventAlbum> result, string sortOption)
    {
        // Built once before sorting, so the recursive date walk runs one time per album rather
        // than once per comparison.
        var dateRanges = new Dictionary<EventAlbum, (bool HasDate, DateTime MedianDate)>();
        foreach (var album in result)
        {
            var allDates = new List<DateTime>();
            // Local recursive walker that adds into allDates of the current album. Null Photos or
            // SubAlbums are skipped.
            void CollectDates(EventAlbum a)
            {
                if (a.Photos != null)
                {
                    foreach (var p in a.Photos)
                    {
                        if (p.DateTaken != default(DateTime))
                        {
                            allDates.Add(p.DateTaken);
                        }
                    }
                }
                if (a.SubAlbums != null)
                {
                    foreach (var sub in a.SubAlbums)
                    {
                        CollectDates(sub);
                    }
                }
            }
            CollectDates(album);

            if (allDates.Count > 0)
            {
                allDates.Sort();
                // Index Count / 2 picks the upper middle for even counts. Four dates Jan 1, Feb 1,
                // Mar 1, Apr 1 give index 2, which is Mar 1. Three dates give index 1.
                dateRanges[album] = (true, allDates[allDates.Count / 2]);
            }
            else
            {
                // An album with no dated photo gets HasDate false, so the date sorts place it
                // after every dated album.
                dateRanges[album] = (false, DateTime.MinValue);
            }
        }

        if (sortOption == "Date (Newest First)")
        {
            // OrderByDescending on HasDate puts true before false, so undated albums come last.
            // Then albums sort by median date, and name breaks ties.
            return result.OrderByDescending(a => dateRanges[a].HasDate).ThenByDescending(a => dateRanges[a].MedianDate).ThenBy(a => a.Name).ToList();
        }
        else if (sortOption == "Date (Oldest First)")
        {
            return result.OrderByDescending(a => dateRanges[a].HasDate).ThenBy(a => dateRanges[a].MedianDate).ThenBy(a => a.Name).ToList();
        }
        else if (sortOption == "Name (A-Z)")
        {
            return result.OrderBy(a => a.Name).ToList();
        }
        else if (sortOption == "Name (Z-A)")
        {
            return result.OrderByDescending(a => a.Name).ToList();
        }
        else if (sortOption == "Photo Count (High to Low)")
        {
            // TotalPhotosCount is used here, not the dated-photo count, so albums with undated
            // photos still rank by size.
            return result.OrderByDescending(a => a.TotalPhotosCount).ToList();
        }
        else if (sortOption == "Photo Count (Low to High)")
        {
            return result.OrderBy(a => a.TotalPhotosCount).ToList();
        }

        // Fallback
        return result.OrderByDescending(a => dateRanges[a].HasDate).ThenByDescending(a => dateRanges[a].MedianDate).ToList();
    }

    /// <summary>
    /// Checks only the photos in DisplayedPhotos. Sub-albums and photos outside that collection
    /// keep their state.
    /// </summary>
    [RelayCommand]
    private void SelectAllInAlbumPage(EventAlbum album)
    {
        if (album == null)
        {
            return;
        }
        foreach (var photo in album.DisplayedPhotos)
        {
            photo.IsAlbumSelected = true;
        }
    }

    /// <summary>
    /// Checks every photo in the album and in all of its nested sub-albums.
    /// </summary>
    [RelayCommand]
    private void SelectAllInAlbumGlobal(EventAlbum album)
    {
        if (album == null)
        {
            return;
        }
        SelectAllInAlbumRecursive(album, true);
    }

    [RelayCommand]
    private void DeselectAllInAlbum(EventAlbum album)
    {
        if (album == null)
        {
            return;
        }
        SelectAllInAlbumRecursive(album, false);
    }

    /// <summary>
    /// Depth-first walk that sets IsAlbumSelected on every photo in the album and its descendants.
    /// Photos is read without a null test, while SubAlbums is tested first.
    /// </summary>
    private void SelectAllInAlbumRecursive(EventAlbum album, bool isSelected)
    {
        foreach (var photo in album.Photos)
        {
            photo.IsAlbumSelected = isSelected;
        }
        if (album.SubAlbums != null)
        {
            foreach (var subAlbum in album.SubAlbums)
            {
                SelectAllInAlbumRecursive(subAlbum, isSelected);
            }
        }
    }

    /// <summary>
    /// The payload is split on '|' and only its first part is used, as a date string.
    /// </summary>
    [RelayCommand]
    private void OpenMapDateAlbum(string payload)
    {
        var parts = payload.Split('|');
        var dateStr = parts[0];
        
        // Matching compares against DateTaken formatted as "MMM dd, yyyy", for example "Mar 05,
        // 2021". The payload text must be in that exact form under the current culture, or no
        // photo matches.
        var photos = _allPhotosList.Where(p => p.DateTaken.ToString("MMM dd, yyyy") == dateStr).ToList();
        if (photos.Count == 0) return;

        var mapAlbum = new EventAlbum
        {
            Name = "📍 " + dateStr,
            DestinationFolderPath = this.EventAlbumFolderPath
        };
        // Take(1) keeps only the photo with the highest OverallScore, so the album always holds
        // one photo.
        var topCandidates = photos.OrderByDescending(p => p.OverallScore).Take(1).ToList();
        mapAlbum.AddPhotos(topCandidates);
        mapAlbum.DateRangeText = $"Top {topCandidates.Count} best photo from this location.";

        // Switches to the albums tab and makes it visible before the new album is added.
        SelectedTabIndex = 1; // Photo Albums tab index
        IsPhotoAlbumsTabVisible = true;
        // The album is inserted first in the list and the filter is reapplied on the UI thread.
        RunOnUi(() =>
        {
            EventAlbums.Insert(0, mapAlbum);
            ApplyAlbumFilter();
        });
    }

    /// <summary>
    /// Persists the current album state before asking the user anything, then runs the action
    /// chosen in the dialog. The two check actions only change IsCheckedForMerge on albums and move
    /// no files.
    /// </summary>
    [RelayCommand]
    private async Task SaveAllAlbumsToDiskAsync()
    {
        // Save albums state FIRST before performing any operation, ensuring we don't block GUI reads!
        var snapshot = CloneAlbumsSnapshot();
        await _cacheService.SaveAlbumsAsync(FolderPath, snapshot, false);
        // Flushes the cache right after the async save, so the saved state is on record even if
        // the user cancels the dialog.
        FlushCacheSync();

        var selectionResult = await ShowMoveAlbumSelectionDialogAsync();
        if (!selectionResult.Confirmed)
        {
            StatusText = "Move operation canceled.";
            return;
        }

        var action = selectionResult.Action;

        if (action == "move_all")
        {
            await MoveAllAlbumsAsync();
        }
        else if (action == "move_selected")
        {
            await MoveSelectedAlbumsAsync();
        }
        else if (action == "select_all")
        {
            // Collects the whole tree, top-level albums and every nested sub-album, so nested
            // albums are checked too.
            var allAlbumsToSelect = new List<EventAlbum>();
            void FlattenAlbumsForSelect(ObservableCollection<EventAlbum> collection)
            {
                if (collection == null) return;
                foreach (var a in collection)
                {
                    allAlbumsToSelect.Add(a);
                    if (a.SubAlbums != null && a.SubAlbums.Count > 0)
                    {
                        FlattenAlbumsForSelect(a.SubAlbums);
                    }
                }
            }
            FlattenAlbumsForSelect(EventAlbums);

            foreach (var album in allAlbumsToSelect)
            {
                album.IsCheckedForMerge = true;
            }
            StatusText = "All movable albums checked for move.";
        }
        else if (action == "deselect_all")
        {
            // Same flattening as the check branch, so every album at any depth is unchecked.
            var allAlbumsToDeselect = new List<EventAlbum>();
            void FlattenAlbumsForDeselect(ObservableCollection<EventAlbum> collection)
            {
                if (collection == null) return;
                foreach (var a in collection)
                {
                    allAlbumsToDeselect.Add(a);
                    if (a.SubAlbums != null && a.SubAlbums.Count > 0)
                    {
                        FlattenAlbumsForDeselect(a.SubAlbums);
                    }
                }
            }
            FlattenAlbumsForDeselect(EventAlbums);

            foreach (var album in allAlbumsToDeselect)
            {
                album.IsCheckedForMerge = false;
            }
            StatusText = "All albums unchecked for move.";
        }
    }

    /// <summary>
    /// Moves one album's files, including those of its sub-albums, to disk and records the new
    /// paths. The state is saved before the move so the pre-move layout is on record.
    /// </summary>
    [RelayCommand]
    private async Task SaveSingleAlbumAsync(EventAlbum album)
    {
        if (album == null) return;

        // Save album state FIRST before performing any operation
        var snapshot = CloneAlbumsSnapshot();
        await _cacheService.SaveAlbumsAsync(FolderPath, snapshot, false);

        BeginProgress($"Saving Album: {album.Name}...", $"Saving {album.Name}...", false);
        // Filled by ApplyAlbumFilesAsync with each photo's old path. It is declared outside
        // Task.Run so the cache update can read it after the file work ends.
        var moved = new List<(string OldPath, PhotoScore Photo)>();
        try
        {
            // The file moves run on a thread-pool thread so the UI stays responsive while files
            // are copied.
            await Task.Run(async () =>
            {
                // The album's own DestinationFolderPath wins. EventAlbumFolderPath is used only
                // when that is null or empty.
                var destinationSubFolder = !string.IsNullOrEmpty(album.DestinationFolderPath) ? album.DestinationFolderPath : EventAlbumFolderPath;
                if (string.IsNullOrEmpty(destinationSubFolder))
                {
                    StatusText = "Error: Event albums destination folder path is empty.";
                    return;
                }

                bool applied = await ApplyAlbumFilesAsync(album, destinationSubFolder, moved);
                if (applied)
                {
                    // HasBeenMoved is set only when every photo in the tree was placed. A partial
                    // failure leaves it unset, but the photos that did move are still recorded in
                    // moved.
                    album.HasBeenMoved = true;
                    StatusText = $"Album '{album.Name}' saved to disk successfully.";
                }
                else
                {
                    StatusText = $"Failed to save album '{album.Name}'.";
                }
            });
            // Runs even when applied is false, so the photos that were moved still get their new
            // paths saved.
            await SaveMovedAlbumPhotosAsync(moved);
        }
        catch (Exception ex)
        {
            StatusText = $"Error saving album: {ex.Message}";
        }
        finally
        {
            // A short pause before EndProgress keeps the final status visible briefly.
            await Task.Delay(300);
            EndProgress(-1);
        }
    }

    /// <summary>
    /// Shows a modal choice of four actions and returns the chosen action key. It returns (false,
    /// empty) on cancel or when no window content is available.
    /// </summary>
    private async Task<(bool Confirmed, string Action)> ShowMoveAlbumSelectionDialogAsync()
    {
        // Without a window no choice can be made, so nothing is moved.
        var xamlRoot = App.MainWindow?.Content?.XamlRoot;
        if (xamlRoot == null) return (false, string.Empty);

        // The keys are listed in the same order as the radio button labels, and the selected index
        // maps one to the other.
        var actions = new[] { "move_all", "move_selected", "select_all", "deselect_all" };
        var choices = new RadioButtons
        {
            Header = "Choose how to save the event albums to disk:",
            ItemsSource = new[] { "Move all albums", "Move checked albums", "Check all albums for move", "Uncheck all albums" },
            SelectedIndex = 0
        };
        var dialog = new ContentDialog
        {
            Title = "Save Albums to Disk",
            Content = choices,
            PrimaryButtonText = "OK",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return (false, string.Empty);
        // Math.Max turns an index of -1 (no selection) into 0, which means "move_all".
        return (true, actions[Math.Max(0, choices.SelectedIndex)]);
    }

    /// <summary>
    /// Moves the album's photos into destinationFolder and each sub-album's photos into its own
    /// folder; a clashing name gets a _1, _2 ... suffix and the sidecars move along. True when
    /// every photo was placed. Each moved photo is added to moved with the path it left.
    /// </summary>
    private Task<bool> ApplyAlbumFilesAsync(EventAlbum album, string destinationFolder, List<(string OldPath, PhotoScore Photo)> moved)
    {
        // Captured by the local Apply function, so a failure at any depth turns the overall result
        // false.
        bool allMoved = true;
        void Apply(EventAlbum current, string folder)
        {
            // Creates the folder, including missing parents, before any move into it; this does
            // nothing if the folder already exists.
            Directory.CreateDirectory(folder);
            // ToList iterates over a copy of the collection, so changing photo.FilePath inside the
            // loop does not disturb the enumeration.
            foreach (var photo in current.Photos.ToList())
            {
                try
                {
                    // A photo already in its album folder stays where it is.
                    if (string.Equals(Path.GetDirectoryName(photo.FilePath), folder, StringComparison.OrdinalIgnoreCase)) continue;

                    string destPath = GalleryFileOperations.ResolveNonConflictPath(Path.Combine(folder, Path.GetFileName(photo.FilePath)));

                    // The sidecar is relocated to match destPath before the image itself moves,
                    // while photo.FilePath still names the source file.
                    MediaMetadataExtractor.TryRelocateSidecarExtended(photo.FilePath, folder, destPath, updateReferences: true, moveSidecarFile: true);
                    File.Move(photo.FilePath, destPath);
                    // Recorded before FilePath is overwritten, so the tuple holds the path the
                    // photo left.
                    moved.Add((photo.FilePath, photo));
                    photo.FilePath = destPath;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to move {File} into its album folder", photo.FilePath);
                    allMoved = false;
                }
            }

            foreach (var sub in current.SubAlbums)
            {
                // A sub-album without its own destination goes into a subfolder of the parent's
                // folder, named from its sanitized name, or "SubAlbum" when the name is null.
                Apply(sub, !string.IsNullOrWhiteSpace(sub.DestinationFolderPath)
                    ? sub.DestinationFolderPath
                    : Path.Combine(folder, SanitizeFolderName(sub.Name ?? "SubAlbum")));
            }
        }

        Apply(album, destinationFolder);
        // All work above is synchronous, so the task is already complete when returned.
        return Task.FromResult(allMoved);
    }

    /// <summary>
    /// After album files were moved, the library's rows and the saved albums take the photos' new
    /// paths: the rows of the paths they left are dropped, and the albums holding them lose the
    /// photo list they were loaded with, which still names the old paths.
    /// </summary>
    private async Task SaveMovedAlbumPhotosAsync(List<(string OldPath, PhotoScore Photo)> moved)
    {
        if (moved.Count == 0) return;
        // Old-path rows go first, so the rows saved next under the new paths are not also deleted.
        await _cacheService.DeleteFromCacheAsync(moved.Select(m => m.OldPath));
        foreach (var (_, photo) in moved) await _cacheService.SaveScoreAsync(photo);
        var photos = moved.Select(m => m.Photo).ToHashSet();
        // Clearing CachedPhotosJson on every album, at any depth, that holds a moved photo makes
        // the next save write the photo list from the current Photos.
        foreach (var a in GetAllAlbumsFlattened().Where(a => a.Photos.Any(photos.Contains))) a.CachedPhotosJson = null;
        // Uses the default save overload, unlike the other calls in this file, which pass false.
        await _cacheService.SaveAlbumsAsync(FolderPath, CloneAlbumsSnapshot());
    }

    /// <summary>
    /// Adds the Culler-tab photos that are selected and not deleted to the given album, then clears
    /// their selection.
    /// </summary>
    [RelayCommand]
    private async Task AddSelectedToAlbumAsync(EventAlbum album)
    {
        if (album == null) return;

        var selected = _allPhotosList.Where(p => p.IsSelected && !p.IsDeleted).ToList();
        if (selected.Count == 0)
        {
            StatusText = "No photos selected in Culler tab to add.";
            return;
        }

        int addedCount = 0;
        foreach (var p in selected)
        {
            // Duplicates are found by a case-insensitive file path match, so a photo already in
            // the album is not added twice.
            if (!album.Photos.Any(ap => ap.FilePath.Equals(p.FilePath, StringComparison.OrdinalIgnoreCase)))
            {
                album.Photos.Add(p);
                if (!p.ThumbnailLoaded)
                {
                    LoadThumbnailAsync(p);
                }
                addedCount++;
            }
            // Every selected photo is unselected, including those that were already in the album.
            p.IsSelected = false; // Deselect the checkbox after adding
        }

        if (addedCount > 0)
        {
            // The range runs from the earliest to the latest DateTaken, in general ("g") format,
            // across the whole album after the additions.
            var sortedPhotos = album.Photos.OrderBy(p => p.DateTaken).ToList();
            album.DateRangeText = sortedPhotos.Count > 0 
                ? $"{sortedPhotos[0].DateTaken:g} - {sortedPhotos[sortedPhotos.Count - 1].DateTaken:g}" 
                : string.Empty;
            album.NotifyChanges();
            
            // The snapshot is taken on the calling thread before the background save begins. The
            // save is not awaited, and its errors are only logged.
            var snapshot = CloneAlbumsSnapshot();
            _ = Task.Run(async () =>
            {
                try
                {
                    await _cacheService.SaveAlbumsAsync(FolderPath, snapshot, false);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to save albums to cache after photo addition.");
                }
            });

            UpdateSelectionCount();
            StatusText = $"Added {addedCount} photos to album '{album.Name}'.";
        }
        else
        {
            StatusText = "All selected photos were already in this album.";
        }
    }

    [RelayCommand]
    private async Task RemovePhotoFromAlbumAsync(PhotoScore photo)
    {
        if (photo == null) return;
        // Acts on the album found by FindParentAlbum. A photo that no album holds does nothing.
        var album = FindParentAlbum(photo);
        if (album == null) return;

        if (album.Photos.Remove(photo))
        {
            var sortedPhotos = album.Photos.OrderBy(p => p.DateTaken).ToList();
            album.DateRangeText = sortedPhotos.Count > 0 
                ? $"{sortedPhotos[0].DateTaken:g} - {sortedPhotos[sortedPhotos.Count - 1].DateTaken:g}" 
                : string.Empty;
            album.NotifyChanges();

            // The filtered view is rebuilt only when a search query is active, since a removal can
            // change which albums match it.
            if (!string.IsNullOrWhiteSpace(AlbumSearchQuery))
            {
                ApplyAlbumFilter();
            }
            
            var snapshot = CloneAlbumsSnapshot();
            _ = Task.Run(async () =>
            {
                try
                {
                    await _cacheService.SaveAlbumsAsync(FolderPath, snapshot, false);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to save albums to cache after photo removal.");
                }
            });
            
            StatusText = $"Removed photo '{photo.FileName}' from album '{album.Name}'.";
        }
    }

    /// <summary>
    /// Bulk form of the single removal. The HashSet makes each touched album get its date range and
    /// notifications refreshed once, however many photos left it.
    /// </summary>
    private async Task RemovePhotosFromAlbumAsync(List<PhotoScore> photosToRemove)
    {
        if (photosToRemove == null || photosToRemove.Count == 0) return;

        var affectedAlbums = new HashSet<EventAlbum>();
        bool anyRemoved = false;

        foreach (var p in photosToRemove)
        {
            var album = FindParentAlbum(p);
            if (album != null)
            {
                if (album.Photos.Remove(p))
                {
                    affectedAlbums.Add(album);
                    anyRemoved = true;
                }
            }
        }

        if (affectedAlbums.Count > 0)
        {
            foreach (var album in affectedAlbums)
            {
                var sortedPhotos = album.Photos.OrderBy(p => p.DateTaken).ToList();
                album.DateRangeText = sortedPhotos.Count > 0 
                    ? $"{sortedPhotos[0].DateTaken:g} - {sortedPhotos[sortedPhotos.Count - 1].DateTaken:g}" 
                    : string.Empty;
                album.NotifyChanges();
            }

            if (anyRemoved && !string.IsNullOrWhiteSpace(AlbumSearchQuery))
            {
                ApplyAlbumFilter();
            }
            
            var snapshot = CloneAlbumsSnapshot();
            _ = Task.Run(async () =>
            {
                try
                {
                    await _cacheService.SaveAlbumsAsync(FolderPath, snapshot, false);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to update album cache after bulk removing photos.");
                }
            });
            
            // The count shown is the size of the request, including photos that no album held.
            StatusText = $"Removed {photosToRemove.Count} photo(s) from their albums.";
        }
    }

    /// <summary>
    /// Splits an album at the given photo: that photo and every photo after it in album order go to
    /// a new top-level album.
    /// </summary>
    [RelayCommand]
    private async Task SplitPhotoFromAlbumAsync(PhotoScore photo)
    {
        if (photo == null) return;

        if (!IsPremiumSubscribed)
        {
            // Without a premium subscription, splitting is refused once the top-level album count
            // reaches 100. Sub-albums are not counted.
            if (EventAlbums.Count >= 100)
            {
                await ShowTrialUpgradeDialogAsync("Trial Limit Reached", "You have reached the trial limit of 100 event albums. " +
                    "Splitting albums is not allowed in trial mode when you have 100 or more albums. " +
                    "Upgrade now for $24.99/one-time to manage unlimited albums!");
                return;
            }
        }

        var album = FindParentAlbum(photo);
        if (album == null) return;

        int index = album.Photos.IndexOf(photo);
        if (index < 0) return;

        // Example: with ten photos and the chosen photo at index 6, photos 6 to 9 move to the new
        // album and 0 to 5 stay.
        var photosToSplit = album.Photos.Skip(index).ToList();
        if (photosToSplit.Count == 0) return;

        // Removal runs from the end backwards, so each RemoveAt leaves the indexes still to be
        // removed in place.
        for (int i = album.Photos.Count - 1; i >= index; i--)
        {
            album.Photos.RemoveAt(i);
        }

        var sortedLeft = album.Photos.OrderBy(p => p.DateTaken).ToList();
        album.DateRangeText = sortedLeft.Count > 0 
            ? $"{sortedLeft[0].DateTaken:g} - {sortedLeft[sortedLeft.Count - 1].DateTaken:g}" 
            : string.Empty;
        album.NotifyChanges();

        var autoNamedRight = DetermineClusterEventName(photosToSplit);
        var locationRight = GetCleanLocationName(photosToSplit);
        var yearRight = photosToSplit[0].DateTaken.Year;
        var safeEventNameRight = !string.IsNullOrWhiteSpace(autoNamedRight);
        var safeLocationRight = !string.IsNullOrWhiteSpace(locationRight);
        // The name is built from whichever parts exist. An event name "Wedding", a location
        // "Paris" and a year of 2021 give "Wedding, Paris, 2021 (Split)". With neither part it
        // becomes "Photos, 2021 (Split)". The year comes from the first split-off photo.
        var autoNewName = safeEventNameRight && safeLocationRight 
            ? $"{autoNamedRight}, {locationRight}, {yearRight} (Split)" 
            : (safeEventNameRight ? $"{autoNamedRight}, {yearRight} (Split)" : (safeLocationRight ? $"{locationRight}, {yearRight} (Split)" : $"Photos, {yearRight} (Split)"));
        var escapedAutoNewName = autoNewName;
        // Characters not allowed in file names become '_', and ".." becomes "__", so the name can
        // serve as a single folder segment.
        foreach(var c in Path.GetInvalidFileNameChars())
        {
            escapedAutoNewName = escapedAutoNewName.Replace(c, '_');
        }
        escapedAutoNewName = escapedAutoNewName.Replace("..", "__");
        // The new folder sits beside the original album's folder. If the album has no
        // DestinationFolderPath, GetDirectoryName returns null and EventAlbumFolderPath is used.
        var autoDest = Path.Combine(Path.GetDirectoryName(album.DestinationFolderPath) ?? EventAlbumFolderPath ?? string.Empty, escapedAutoNewName);

        // The new album holds the split-off photos in their original order. Its date range uses
        // the first and last of them in that order, not sorted by date.
        var newGroup = new ObservableCollection<PhotoScore>(photosToSplit);
        var newAlbum = new EventAlbum
        {
            Name = autoNewName,
            Photos = newGroup,
            DestinationFolderPath = autoDest,
            DateRangeText = $"{photosToSplit[0].DateTaken:g} - {photosToSplit[photosToSplit.Count - 1].DateTaken:g}"
        };
        // Appended at the end of EventAlbums. The album filter is not reapplied here.
        EventAlbums.Add(newAlbum);

        foreach (var p in newGroup)
        {
            if (!p.ThumbnailLoaded)
            {
                LoadThumbnailAsync(p);
            }
        }

        var snapshot = CloneAlbumsSnapshot();
        _ = Task.Run(async () =>
        {
            try
            {
                await _cacheService.SaveAlbumsAsync(FolderPath, snapshot, false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save albums to cache after album split.");
            }
        });

        StatusText = $"Successfully split '{album.Name}' into new album '{autoNewName}'.";
    }
}
