/*
 * Splits merged event albums back into their sub-albums, either for one album passed to a command
 * or for every checked album that holds sub-albums. Each path can confirm through a ContentDialog
 * and then sets _isBulkUpdatingEventAlbums. While it is set, sub-albums go in right after their
 * parent in EventAlbums, DisplayedEventAlbums and _pendingAlbumsToLoad, and get new destination
 * folders under the event root. The parent is removed only when all its photos belong to a
 * sub-album. Afterwards the lists are sorted, a snapshot is saved on a background task, and
 * finally the flag is cleared, the filter reapplied and the stats refreshed.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PhotoOrganizerAI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Null input, an album outside EventAlbums and an album without sub-albums each set a status
    /// message and leave all lists untouched.
    /// </summary>
    [RelayCommand]
    private async Task UnmergeAlbumAsync(EventAlbum? album)
    {
        if (album == null) return;

        // Only top-level albums can be unmerged.
        if (!EventAlbums.Contains(album))
        {
            StatusText = "⚠️ UnMerge is only available for top-level merged albums.";
            return;
        }

        if (album.SubAlbums == null || album.SubAlbums.Count == 0)
        {
            StatusText = "⚠️ This album has no sub-albums to unmerge.";
            return;
        }

        // With no XamlRoot on the main window no dialog is shown and the unmerge goes ahead
        // without confirmation.
        var xamlRoot = App.MainWindow?.Content?.XamlRoot;
        if (xamlRoot != null)
        {
            var confirmDialog = new ContentDialog
            {
                Title = "Confirm UnMerge",
                Content = $"Unmerge \"{album.Name}\"? Its {album.SubAlbums.Count} sub-album(s) will be lifted back to the main list and the parent album will be deleted.",
                PrimaryButtonText = "Yes, UnMerge",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = xamlRoot
            };

            var confirmResult = await confirmDialog.ShowAsync();
            if (confirmResult != ContentDialogResult.Primary) return;
        }

        try
        {
            // The finally block resets this flag, so it is cleared on the early return below and
            // on any exception.
            _isBulkUpdatingEventAlbums = true;

            // Looked up again after the awaited dialog; if the album is gone, nothing is changed.
            int mergedAlbumIndex = EventAlbums.IndexOf(album);
            if (mergedAlbumIndex < 0)
            {
                StatusText = "⚠️ Album not found in the main list.";
                return;
            }

            // The copy is taken before Clear so the loop walks a list that the Clear does not
            // empty.
            var subAlbums = album.SubAlbums.ToList();

            album.SubAlbums.Clear();
            // Sub-albums keep their order right after the parent: a parent at index 3 with two
            // sub-albums puts them at 4 and 5.
            int insertCursor = mergedAlbumIndex + 1;
            // Without an event album folder the albums go back beside the merged album's folder.
            string eventRoot = !string.IsNullOrEmpty(EventAlbumFolderPath) ? EventAlbumFolderPath : Path.GetDirectoryName(album.DestinationFolderPath) ?? string.Empty;
            foreach (var subAlbum in subAlbums)
            {
                subAlbum.IsCheckedForMerge = false;
                // A null or empty name gives the event root itself.
                subAlbum.DestinationFolderPath = Path.Combine(eventRoot, subAlbum.Name ?? string.Empty);
                EventAlbums.Insert(insertCursor, subAlbum);
                // The EventAlbums index is reused for the shorter lists, and List.Insert throws
                // past Count, so a list with 3 items skips a cursor of 4.
                if (insertCursor <= DisplayedEventAlbums.Count)
                    DisplayedEventAlbums.Insert(insertCursor, subAlbum);
                if (_pendingAlbumsToLoad != null && insertCursor <= _pendingAlbumsToLoad.Count)
                    _pendingAlbumsToLoad.Insert(insertCursor, subAlbum);
                insertCursor++;
            }

            // A trial merge folds the albums into the earliest one, which keeps photos of its own
            // and stays; a merged theme holds only its sub-albums' photos and goes.
            if (album.Photos.All(p => subAlbums.Any(s => s.Photos.Contains(p))))
            {
                // Photos.All is true for an empty photo list, so a parent with no photos of its
                // own is always removed.
                EventAlbums.Remove(album);
                DisplayedEventAlbums.Remove(album);
                _pendingAlbumsToLoad?.Remove(album);
            }
            // The kept parent is also unchecked, so a later merge does not pick it up by mistake.
            album.IsCheckedForMerge = false;
            // Sorting runs after insertion, so sub-albums may not stay next to where the parent
            // was.
            SortAlbumsChronologicallyInPlace();

            var unmergeSnapshot = CloneAlbumsSnapshot();
            // The save is not awaited, so its exceptions never reach the catch below.
            _ = Task.Run(async () => await _cacheService.SaveAlbumsAsync(FolderPath, unmergeSnapshot, false));

            // The parent's name stays readable here even if the parent was removed from the lists.
            StatusText = $"✅ Unmerged \"{album.Name}\" into {subAlbums.Count} album(s).";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "UnmergeAlbumAsync failed");
            StatusText = $"❌ Error unmerging album: {ex.Message}";
        }
        finally
        {
            _isBulkUpdatingEventAlbums = false;
            ApplyAlbumFilter();
            UpdateGlobalStats();
        }
    }

    /// <summary>
    /// The parameter, if it is a XamlRoot, hosts both the confirm and success dialogs; without one,
    /// neither dialog is shown. Only checked albums with sub-albums are used.
    /// </summary>
    [RelayCommand]
    private async Task UnMergeSelectedAsync(object? parameter)
    {
        var selectedAlbums = GetCheckedAlbumsRecursive();

        // ✅ Filter to ONLY include main albums that actually have sub-albums (merged albums)
        var eligibleAlbumsToUnmerge = selectedAlbums.Where(a => a.SubAlbums != null && a.SubAlbums.Count > 0).ToList();

        if (eligibleAlbumsToUnmerge.Count == 0)
        {
            StatusText = "⚠️ Please select at least 1 merged album (an album containing sub-albums) to unmerge.";
            return;
        }

        if (parameter is XamlRoot xamlRoot)
        {
            var confirmDialog = new ContentDialog
            {
                Title = "Confirm UnMerge",
                Content = $"Are you sure you want to unmerge {eligibleAlbumsToUnmerge.Count} album(s)? Their sub-albums will be extracted back to the main list and the parent albums will be deleted.",
                PrimaryButtonText = "Yes, UnMerge",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = xamlRoot
            };

            var confirmResult = await confirmDialog.ShowAsync();
            if (confirmResult != ContentDialogResult.Primary) return;
        }

        try
        {
            _isBulkUpdatingEventAlbums = true;

            int totalExtracted = 0;

            foreach (var mergedAlbum in eligibleAlbumsToUnmerge)
            {
                int mergedAlbumIndex = EventAlbums.IndexOf(mergedAlbum);
                // Checked albums that are not top level are skipped without a message.
                if (mergedAlbumIndex < 0) continue;

                var subAlbums = mergedAlbum.SubAlbums!.ToList();

                mergedAlbum.SubAlbums.Clear();

                // IndexOf runs fresh for each parent, so insertions made for earlier parents
                // cannot give a stale position.
                int insertCursor = mergedAlbumIndex + 1;
                // Without an event album folder the albums go back beside the merged album's folder.
                string eventRoot = !string.IsNullOrEmpty(EventAlbumFolderPath) ? EventAlbumFolderPath : Path.GetDirectoryName(mergedAlbum.DestinationFolderPath) ?? string.Empty;

                foreach (var subAlbum in subAlbums)
                {
                    subAlbum.IsCheckedForMerge = false;
                    subAlbum.DestinationFolderPath = Path.Combine(eventRoot, subAlbum.Name ?? string.Empty);
                    EventAlbums.Insert(insertCursor, subAlbum);
                    if (insertCursor <= DisplayedEventAlbums.Count)
                        DisplayedEventAlbums.Insert(insertCursor, subAlbum);
                    if (_pendingAlbumsToLoad != null && insertCursor <= _pendingAlbumsToLoad.Count)
                        _pendingAlbumsToLoad.Insert(insertCursor, subAlbum);
                    insertCursor++;
                    // The count covers every sub-album inserted across all parents and is used in
                    // both messages.
                    totalExtracted++;
                }

                if (mergedAlbum.Photos.All(p => subAlbums.Any(s => s.Photos.Contains(p))))
                {
                    EventAlbums.Remove(mergedAlbum);
                    DisplayedEventAlbums.Remove(mergedAlbum);
                    _pendingAlbumsToLoad?.Remove(mergedAlbum);
                }
            }

            // All checked albums are unchecked, including those with no sub-albums.
            foreach (var album in selectedAlbums) album.IsCheckedForMerge = false;
            SortAlbumsChronologicallyInPlace();

            var unmergeSnapshot = CloneAlbumsSnapshot();
            _ = Task.Run(async () => await _cacheService.SaveAlbumsAsync(FolderPath, unmergeSnapshot, false));
            StatusText = $"✅ Successfully unmerged {eligibleAlbumsToUnmerge.Count} album(s) into {totalExtracted} individual albums.";

            // The success dialog is awaited inside try, so an error while showing it is reported
            // through the catch.
            if (parameter is XamlRoot successXamlRoot)
            {
                var successDialog = new ContentDialog
                {
                    Title = "Albums UnMerged",
                    Content = $"Successfully extracted {totalExtracted} sub-albums back to the main list.",
                    CloseButtonText = "OK",
                    XamlRoot = successXamlRoot
                };
                await successDialog.ShowAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to unmerge selected albums");
            StatusText = $"❌ Error unmerging albums: {ex.Message}";
        }
        finally
        {
            // This runs after the success dialog closes, so the filter and stats refresh only
            // then.
            _isBulkUpdatingEventAlbums = false;
            ApplyAlbumFilter();
            UpdateGlobalStats();
        }
    }

    // ---------------------- FILTERS ----------------------

    private enum DupFilter
    {
        /// <summary>
        /// None is the zero default, so an unset field means no duplicate filter.
        /// </summary>
        None = 0,
        All = 1,
        NoKeep = 2,
    }

    /// <summary>
    /// Explicit values keep each option's number fixed even if the members are reordered.
    /// </summary>
    private enum LocationFilter
    {
        None = 0,
        WithLocation = 1,
        WithoutLocation = 2,
        /// <summary>
        /// This is a separate case from WithoutLocation, keyed on coordinates being present.
        /// </summary>
        WithoutLocationWithCoordinates = 3,
    }

    private enum QualityFilter
    {
        /// <summary>
        /// None at zero means no quality filter; each other value picks one defect.
        /// </summary>
        None = 0,
        Blurry = 1,
        TooGrainy = 2,
        PoorFocus = 3,
        RedEye = 4,
    }
}
