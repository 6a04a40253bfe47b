/*
 * Provides the view model's delete commands: photos in the current view, checked albums with their
 * photos and emptied folders, a single photo, or just an album grouping. Each command asks for
 * confirmation in a ContentDialog when a XamlRoot is available, and otherwise goes ahead without
 * asking. File work goes through _scanService. The shared _allPhotosList is changed only under
 * _allPhotosLock. Deleted photos are then taken out of the albums, and the totals, filter,
 * selection count and status text are refreshed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PhotoOrganizerAI.Models;

namespace PhotoOrganizerAI.ViewModels;

/// <summary>
/// Main view model for the Photo Organizer application.
/// Handles photo scanning, display, selection, and user interactions.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    #region Commands

    /// <summary>
    /// Permanently deletes every photo visible in the current view (kept photos are protected).
    /// </summary>
    [RelayCommand]
    private async Task DeletePhotosInViewAsync()
    {
        IEnumerable<PhotoScore> candidates;
        if (ShowBucket)
        {
            // In bucket mode the view is a band ten points wide from the threshold. For example,
            // threshold 70 keeps scores in [70, 80).
            double lower = FilterThreshold;
            // At threshold 100 both bounds are 100, so the strict upper test can never pass. The
            // extra clause lets a score of exactly 100 through.
            double upper = FilterThreshold == 100 ? 100 : FilterThreshold + 10;
            candidates = _currentFilteredList.Where(p =>
                p.OverallScore >= lower && (p.OverallScore < upper || (lower == 100d && p.OverallScore <= 100d)));
        }
        else
        {
            // Outside bucket mode, everything at or above the threshold counts as visible.
            candidates = _currentFilteredList.Where(p => p.OverallScore >= FilterThreshold);
        }

        // Photos the user marked as kept are never deleted, even when they are visible.
        var toDelete = candidates.Where(p => !p.IsUserKeep).ToList();
        if (toDelete.Count == 0)
        {
            StatusText = "No photos to delete in view (kept items are protected).";
            return;
        }

        // With no XamlRoot there is no dialog, and the deletion goes ahead without confirmation.
        XamlRoot? xamlRoot = App.MainWindow?.Content?.XamlRoot;
        if (xamlRoot != null)
        {
            var dialog = new ContentDialog
            {
                Title = "Delete Photos in View",
                Content = $"Are you sure you want to permanently delete the {toDelete.Count} photos visible in the current view? This will delete the physical files from your drive and cannot be undone.",
                PrimaryButtonText = "Delete All",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = xamlRoot
            };

            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                return;
        }

        // A case-insensitive set makes paths that differ only in letter case match the list
        // entries below. Duplicate paths collapse into one entry.
        var paths = toDelete.Select(p => p.FilePath).ToHashSet(StringComparer.OrdinalIgnoreCase);

        try
        {
            StatusText = $"Deleting {toDelete.Count} photos…";
            await _scanService.DeletePhotosAsync(paths, null);

            // The list is only pruned after the files are deleted. If DeletePhotosAsync throws,
            // the in-memory list keeps every photo.
            lock (_allPhotosLock)
            {
                _allPhotosList.RemoveAll(p => paths.Contains(p.FilePath));
            }

            // Selection and album cleanup run before the count and filter are refreshed, so the
            // refreshed view no longer includes the removed photos.
            RunOnUi(() =>
            {
                // As RemovePhotosAsync does: the deleted photos leave the albums and the selection.
                foreach (var p in toDelete) { p.IsSelected = false; RemovePhotoFromAlbums(p); }
                TotalPhotos = _allPhotosList.Count;
                ApplyFilter(-1);
                UpdateSelectionCount();
            });

            StatusText = $"Deleted {toDelete.Count} photos.";
        }
        catch (Exception ex)
        {
            // Any failure is shown in the status text instead of being rethrown, so the command
            // ends normally.
            StatusText = "Delete error: " + ex.Message;
        }
    }

    /// <summary>
    /// Permanently deletes the checked albums, all of their photos and the folders left empty.
    /// </summary>
    [RelayCommand]
    private async Task DeleteSelectedAlbumsAsync(object? parameter)
    {
        var selectedAlbums = GetCheckedAlbumsRecursive();
        if (selectedAlbums.Count == 0)
        {
            StatusText = "⚠\uFE0F Please select at least 1 album using the checkboxes to delete.";
            return;
        }

        // A XamlRoot passed as the command parameter takes precedence over the main window's.
        // Without either, only the album groupings are removed; no photo files or folders are
        // deleted.
        XamlRoot? xamlRoot = parameter as XamlRoot ?? App.MainWindow?.Content?.XamlRoot;
        if (xamlRoot == null)
        {
            DoDeleteSelectedAlbums(selectedAlbums);
            return;
        }

        // The photos of every checked album, sub-albums included, are gathered for both the dialog
        // summary and the deletion. Each album gets one summary line, such as "- Trip: 12
        // photo(s)".
        int totalPhotoCount = 0;
        var summary = new StringBuilder();
        var photosToDelete = new List<PhotoScore>();
        foreach (var album in selectedAlbums)
        {
            var albumPhotos = new List<PhotoScore>();
            GatherPhotosRecursively(album, albumPhotos);
            totalPhotoCount += albumPhotos.Count;
            photosToDelete.AddRange(albumPhotos);
            summary.AppendLine($"- {album.Name ?? "Unnamed"}: {albumPhotos.Count} photo(s)");
        }

        var dialog = new ContentDialog
        {
            Title = "Delete Selected Albums",
            Content = $"Are you sure you want to permanently delete the {selectedAlbums.Count} selected album(s) and ALL {totalPhotoCount} photos from your drive?\n\n{summary}\nThis will delete the physical files and empty folders. This cannot be undone.",
            PrimaryButtonText = "Delete Permanently",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = xamlRoot
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;

        // The candidate folders are the distinct parent directories of the deleted photos. Each
        // album's destination folder is added below when it is not already in the list.
        var folders = photosToDelete
            .Select(p => Path.GetDirectoryName(p.FilePath))
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Distinct()
            .ToList();

        foreach (var album in selectedAlbums)
        {
            if (!string.IsNullOrWhiteSpace(album.DestinationFolderPath) && !folders.Contains(album.DestinationFolderPath))
            {
                folders.Add(album.DestinationFolderPath);
            }
        }

        // Files are deleted on disk first, and the view's photo data is updated after. Albums with
        // no photos skip both steps but are still removed.
        if (photosToDelete.Count > 0)
        {
            await _scanService.DeletePhotosAsync(photosToDelete.Select(p => p.FilePath), null);
            await DoDeletePhotosAsync(photosToDelete, true);
        }

        DoDeleteSelectedAlbums(selectedAlbums);

        // Folders are handled only after all files are gone, so a folder emptied by this deletion
        // qualifies.
        foreach (var folder in folders)
        {
            try
            {
                if (folder != null && Directory.Exists(folder))
                {
                    string[] files = Directory.GetFiles(folder);
                    // A folder counts as empty when it has no subdirectories and either no files
                    // or just a Thumbs.db. A folder holding Thumbs.db plus one photo is kept.
                    if (Directory.GetDirectories(folder).Length == 0 &&
                        (files.Length == 0 ||
                         (files.Length == 1 && Path.GetFileName(files[0]).Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase))))
                    {
                        try
                        {
                            // Read-only, hidden or system attributes are replaced with plain
                            // Directory before deleting. If this fails, a warning is logged and
                            // the delete is still attempted.
                            if ((File.GetAttributes(folder) & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System)) != 0)
                            {
                                File.SetAttributes(folder, FileAttributes.Directory);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Could not reset attributes on directory {Dir}", folder);
                        }

                        // A recursive delete also removes a leftover Thumbs.db.
                        Directory.Delete(folder, true);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure on one folder is logged, and the loop moves on to the next folder.
                _logger.LogWarning(ex, "Failed to delete empty directory {Path}", folder);
            }
        }
    }

    /// <summary>
    /// Deletes a single photo after confirmation and removes it from all albums.
    /// </summary>
    [RelayCommand]
    private async Task DeletePhotoAsync(PhotoScore photo)
    {
        if (photo == null)
            return;

        XamlRoot? xamlRoot = App.MainWindow?.Content?.XamlRoot;
        if (xamlRoot != null)
        {
            var dialog = new ContentDialog
            {
                Title = "Delete Photo",
                Content = "Are you sure you want to delete '" + photo.FileName + "'? This will move the physical file to your Recycle Bin.",
                PrimaryButtonText = "Delete",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = xamlRoot
            };

            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                return;
        }

        try
        {
            // The photo is dropped from the scan cache before its file is deleted.
            await _scanService.RemovePhotosFromCacheOnlyAsync(new List<string> { photo.FilePath });
            await _scanService.DeletePhotoAsync(photo.FilePath);

            // The photo is flagged as deleted so that any holder of this object can tell it is
            // gone.
            photo.IsDeleted = true;

            lock (_allPhotosLock)
            {
                _allPhotosList.Remove(photo);
                TotalPhotos = _allPhotosList.Count;
            }

            RemovePhotoFromAlbums(photo);

            TotalPhotos = _allPhotosList.Count;
            // The filter is reapplied so the removed photo leaves the visible list, and the
            // selection count is then recomputed without it.
            ApplyFilter(-1);
            UpdateSelectionCount();
            StatusText = "Deleted: " + photo.FileName;
        }
        catch (Exception ex)
        {
            StatusText = "Delete error: " + ex.Message;
        }
    }

    /// <summary>
    /// Removes a photo from every album it is in.
    /// </summary>
    private void RemovePhotoFromAlbums(PhotoScore photo)
    {
        // Only top-level albums and their direct sub-albums are visited.
        foreach (var album in EventAlbums)
        {
            RemovePhotoFromAlbum(album, photo);

            if (album.SubAlbums != null)
            {
                foreach (var subAlbum in album.SubAlbums)
                {
                    RemovePhotoFromAlbum(subAlbum, photo);
                }
            }
        }
    }

    /// <summary>
    /// Removes a photo from an album and refreshes the album's date range.
    /// </summary>
    private static void RemovePhotoFromAlbum(EventAlbum album, PhotoScore photo)
    {
        // Albums that lack the photo are left untouched, so no date range is recomputed for them.
        if (album.Photos == null || !album.Photos.Contains(photo))
            return;

        album.Photos.Remove(photo);
        // The range runs from the earliest to the latest remaining DateTaken in general date/time
        // format. It becomes empty once the album has no photos.
        var ordered = album.Photos.OrderBy(p => p.DateTaken).ToList();
        album.DateRangeText = ordered.Count > 0
            ? $"{ordered[0].DateTaken:g} - {ordered[ordered.Count - 1].DateTaken:g}"
            : string.Empty;
        // NotifyChanges is called explicitly because Photos and DateRangeText were changed
        // directly on the album.
        album.NotifyChanges();
    }

    /// <summary>
    /// Removes an album grouping after confirmation; the photo files stay on disk.
    /// </summary>
    [RelayCommand]
    private async Task DeleteAlbumAsync(EventAlbum album)
    {
        if (album == null)
            return;

        XamlRoot? xamlRoot = App.MainWindow?.Content?.XamlRoot;
        if (xamlRoot != null)
        {
            var dialog = new ContentDialog
            {
                Title = "Delete Album",
                Content = "Are you sure you want to delete \"" + album.Name + "\"? This will only remove its grouping, and won't delete the physical photo files on disk.",
                PrimaryButtonText = "Delete",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = xamlRoot
            };

            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                return;
        }

        // The shared album-removal path is reused with a one-element list. No file deletion is
        // called here.
        DoDeleteSelectedAlbums(new List<EventAlbum> { album });
    }

    #endregion
}
