/*
 * Handles disk-level actions on the photo library. Deleting an album removes its photos through
 * the scan service and the view model, drops the album, then deletes any folder left empty. A
 * sweep removes empty folders under a folder chosen from the configured paths or from a picker.
 * Other actions reveal a photo in Explorer and save album state to the cache. Each dialog needs
 * the main window's XamlRoot; without one, the confirmation and result dialogs are skipped and the
 * action runs silently, while failures are reported through the logger and StatusText.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;
using PhotoOrganizerAI.Models;

namespace PhotoOrganizerAI.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        [RelayCommand]
        private async Task DeleteAlbumFromDiskAsync(EventAlbum album)
        {
            // A null album (for example, from an empty command parameter) is ignored.
            if (album == null) return;

            // Without a XamlRoot no confirmation is shown and the deletion goes ahead.
            var xamlRoot = App.MainWindow?.Content?.XamlRoot;
            if (xamlRoot != null)
            {
                var dialog = new ContentDialog
                {
                    Title = "Remove Album From Disk",
                    Content = $"Are you sure you want to permanently delete ALL photos in the album \"{album.Name}\" from your drive? The album's folder will also be deleted if it becomes empty. This cannot be undone.",
                    PrimaryButtonText = "Delete Permanently",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = xamlRoot
                };
                var result = await dialog.ShowAsync();
                // Cancel, Escape or a light dismiss all return something other than Primary, so
                // only the explicit delete button continues.
                if (result != ContentDialogResult.Primary) return;
            }

            var photos = new List<PhotoScore>();
            // The photos are gathered from the album and any nested albums, so their folders can
            // be found before the album is removed.
            GatherPhotosRecursively(album, photos);

            // Distinct uses ordinal, case-sensitive comparison, so two paths that differ only by
            // case are both checked. Each check is harmless because a folder that is already gone
            // is skipped.
            var directories = photos
                .Select(p => Path.GetDirectoryName(p.FilePath))
                .Where(d => !string.IsNullOrWhiteSpace(d))
                .Distinct()
                .ToList();

            if (photos.Count > 0)
            {
                // The files are deleted through the scan service first. Then DoDeletePhotosAsync
                // is called with the same list.
                await _scanService.DeletePhotosAsync(photos.Select(p => p.FilePath), null);
                await DoDeletePhotosAsync(photos, true);
            }

            // The album's destination folder is also checked, even when it held none of the
            // photos, so an empty album folder is cleaned up too. Contains is an exact string
            // match.
            if (!string.IsNullOrWhiteSpace(album.DestinationFolderPath) && !directories.Contains(album.DestinationFolderPath))
            {
                directories.Add(album.DestinationFolderPath);
            }

            // The album is removed from the view model before the folders are deleted, whether or
            // not any folder deletion later fails.
            DoDeleteSelectedAlbums(new List<EventAlbum> { album });

            foreach (var dir in directories)
            {
                try
                {
                    if (!Directory.Exists(dir)) continue;

                    var files = Directory.GetFiles(dir);
                    // A folder with any subfolder is kept, even if that subfolder is empty. Only
                    // leaf folders are deleted.
                    if (Directory.GetDirectories(dir).Length != 0) continue;

                    // A folder counts as empty if it has no files, or only a Thumbs.db file in any
                    // letter case. For example, a folder holding just "thumbs.DB" is deleted, but
                    // one holding Thumbs.db and a.jpg is kept.
                    if (files.Length == 0 || (files.Length == 1 && Path.GetFileName(files[0]).Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)))
                    {
                        try
                        {
                            // Setting the attributes to just Directory clears ReadOnly, Hidden and
                            // System in one step. A failure here is only logged, and the delete is
                            // still attempted.
                            if ((File.GetAttributes(dir) & (System.IO.FileAttributes.ReadOnly | System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System)) != 0)
                            {
                                File.SetAttributes(dir, System.IO.FileAttributes.Directory);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Could not reset attributes on directory {Dir}", dir);
                        }
                        // Recursive delete is needed so that a remaining Thumbs.db goes with the
                        // folder.
                        Directory.Delete(dir, true);
                    }
                }
                catch (Exception ex)
                {
                    // Each folder fails on its own, so one locked folder does not stop the others.
                    _logger.LogWarning(ex, "Failed to delete empty directory {Path}", dir);
                }
            }
        }

        [RelayCommand]
        private async Task RemoveEmptyDirectoriesAsync()
        {
            // The picker returns null when the user cancels.
            static async Task<string?> PickFolderPathAsync()
            {
                var picker = new FolderPicker();
                // A file type filter must be set, or the folder picker throws.
                picker.FileTypeFilter.Add("*");
                var hwnd = App.MainWindow != null ? WindowNative.GetWindowHandle(App.MainWindow) : IntPtr.Zero;
                if (hwnd != IntPtr.Zero)
                {
                    // In a desktop WinUI app the picker must be tied to a window handle before it
                    // is shown. When there is no main window, this step is skipped.
                    InitializeWithWindow.Initialize(picker, hwnd);
                }
                var picked = await picker.PickSingleFolderAsync();
                return picked?.Path;
            }

            try
            {
                var targetPath = NormalizePathOrUrl(ClusteredDuplicatesTargetPath);
                // The folder is chosen from the first existing path in this order: the normalized
                // clustered-duplicates target, FolderPath, then EventAlbumFolderPath.
                // LastAuditedFolderPath is used last without a check, which is why the next test
                // checks it again.
                string? folder = !string.IsNullOrWhiteSpace(targetPath) && Directory.Exists(targetPath) ? targetPath
                    : !string.IsNullOrWhiteSpace(FolderPath) && Directory.Exists(FolderPath) ? FolderPath
                    : !string.IsNullOrWhiteSpace(EventAlbumFolderPath) && Directory.Exists(EventAlbumFolderPath) ? EventAlbumFolderPath
                    : LastAuditedFolderPath;

                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                {
                    folder = await PickFolderPathAsync();
                    if (folder == null) return;
                }

                var xamlRoot = App.MainWindow?.Content?.XamlRoot;
                if (xamlRoot != null)
                {
                    var confirmDialog = new ContentDialog
                    {
                        Title = "Remove Empty Directories",
                        Content = $"Are you sure you want to scan and remove all empty subdirectories recursively under:\n\n{folder}\n\nNote: Non-empty folders and photos will NOT be modified.",
                        PrimaryButtonText = "Remove Empty Folders",
                        SecondaryButtonText = "Choose Different Folder...",
                        CloseButtonText = "Cancel",
                        DefaultButton = ContentDialogButton.Primary,
                        XamlRoot = xamlRoot
                    };
                    var confirmResult = await confirmDialog.ShowAsync();
                    // None means Cancel or a dismiss. Secondary lets the user pick another folder,
                    // and that folder is used without a second confirmation.
                    if (confirmResult == ContentDialogResult.None) return;

                    if (confirmResult == ContentDialogResult.Secondary)
                    {
                        folder = await PickFolderPathAsync();
                        if (folder == null) return;
                    }
                }

                // The result lists the paths of the removed folders. Its count decides which
                // summary dialog is shown.
                var removed = await RemoveEmptyDirectoriesDetailedAsync(folder);

                if (xamlRoot != null)
                {
                    if (removed.Count > 0)
                    {
                        var panel = new StackPanel { Spacing = 12, MaxWidth = 550 };
                        panel.Children.Add(new TextBlock
                        {
                            Text = $"Successfully removed {removed.Count:N0} empty folder(s) under:\n{folder}",
                            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                            TextWrapping = TextWrapping.Wrap
                        });
                        // The list uses a read-only TextBox so the paths can be selected and
                        // copied. NoWrap keeps each long path on one line.
                        var listBox = new TextBox
                        {
                            Text = string.Join(Environment.NewLine, removed),
                            IsReadOnly = true,
                            AcceptsReturn = true,
                            MaxHeight = 280,
                            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
                            FontSize = 12,
                            TextWrapping = TextWrapping.NoWrap
                        };
                        panel.Children.Add(listBox);

                        var resultDialog = new ContentDialog
                        {
                            Title = "Empty Folders Removed",
                            Content = panel,
                            CloseButtonText = "Close",
                            DefaultButton = ContentDialogButton.Close,
                            XamlRoot = xamlRoot
                        };
                        await resultDialog.ShowAsync();
                    }
                    else
                    {
                        var summaryDialog = new ContentDialog
                        {
                            Title = "Empty Folders Cleanup Summary",
                            Content = $"No empty directories were found under:\n\n{folder}",
                            CloseButtonText = "Close",
                            DefaultButton = ContentDialogButton.Close,
                            XamlRoot = xamlRoot
                        };
                        await summaryDialog.ShowAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                // The logger is called with a null check here, unlike the other methods.
                _logger?.LogError(ex, "Error initiating empty directory removal");
                StatusText = $"Error cleaning empty folders: {ex.Message}";
            }
        }

        private async Task RevealPhotoInExplorerAsync(PhotoScore photo)
        {
            // A null photo, an empty path or a missing file returns silently, with no status
            // message.
            if (photo == null || string.IsNullOrEmpty(photo.FilePath) || !File.Exists(photo.FilePath)) return;

            try
            {
                var file = await StorageFile.GetFileFromPathAsync(photo.FilePath);
                var options = new Windows.System.FolderLauncherOptions();
                // ItemsToSelect makes Explorer open the containing folder with this file
                // highlighted.
                options.ItemsToSelect.Add(file);

                var directory = Path.GetDirectoryName(photo.FilePath);
                if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
                {
                    var folder = await StorageFolder.GetFolderFromPathAsync(directory);
                    await Windows.System.Launcher.LaunchFolderAsync(folder, options);
                }
                else
                {
                    // When the folder cannot be resolved, the file is opened with its default app
                    // instead.
                    await Windows.System.Launcher.LaunchFileAsync(file);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to reveal photo in Explorer: {Path}", photo.FilePath);
                StatusText = $"Error revealing file: {ex.Message}";
            }
        }

        [RelayCommand]
        private async Task SaveAlbumsStateAsync()
        {
            // An empty album list skips the cache write entirely, so no empty state is saved over
            // an earlier one.
            if (EventAlbums.Count == 0)
            {
                StatusText = "No albums to save.";
                return;
            }

            try
            {
                var snapshot = CloneAlbumsSnapshot();
                // The cache entry is keyed by the current FolderPath and receives the result of
                // CloneAlbumsSnapshot.
                await _cacheService.SaveAlbumsAsync(FolderPath, snapshot, false);
                // The status is set before the dialog, so it is updated even when no window is
                // available.
                StatusText = "✅ Album state successfully saved.";

                var xamlRoot = App.MainWindow?.Content?.XamlRoot;
                if (xamlRoot != null)
                {
                    var dialog = new ContentDialog
                    {
                        Title = "State Saved",
                        Content = "The current state of your Photo Albums has been successfully saved.",
                        CloseButtonText = "OK",
                        XamlRoot = xamlRoot
                    };
                    await dialog.ShowAsync();
                }
            }
            catch (Exception ex)
            {
                // The error stays in the status bar and no dialog is shown.
                StatusText = $"Error saving album state: {ex.Message}";
                _logger.LogError(ex, "Failed to save albums state.");
            }
        }
    }
}
