/*
 * Handles the main view model's commands: starting or stopping a scan, copying or moving selected
 * photos, deleting photos by score threshold or by the current filter, and choosing folders. Copy
 * and move run their file I/O on a thread-pool task inside a progress display. They give clashing
 * file names numbered suffixes. The two delete commands ask for confirmation only when a XamlRoot
 * exists, ask the scan service to delete the files, and prune _allPhotosList under _allPhotosLock.
 * They then refresh albums, selection, count and filter on the UI thread.
 */
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using WindowsFile = Windows.Storage.StorageFile;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using Windows.Storage;
using Windows.Graphics.Imaging;
using Microsoft.UI.Dispatching;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Channels;
using System.Runtime.ExceptionServices;
using System.Linq;
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace PhotoOrganizerAI.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Works as one toggle: during a scan it asks to stop, otherwise it runs ScanCommand. The
    /// finally clears IsScanning so the toggle works again after an error or cancellation, and any
    /// exception becomes status text instead of propagating.
    /// </summary>
    [RelayCommand] private async Task ToggleScanningAsync()
    {
        if (IsScanning)
        {
            // IsScanning is not changed here; the invocation that started the scan clears it in
            // its finally once ScanCommand returns.
            await ConfirmStopScanAsync(App.MainWindow?.Content?.XamlRoot);
            return;
        }
        IsScanning = true;
        try { await ScanCommand.ExecuteAsync(null); }
        catch (Exception ex) { StatusText = $"Scan info: {ex.Message}"; }
        finally { IsScanning = false; }
    }

    /// <summary>
    /// Stopping calls Cancel on _scanCts and Resume on _scanPts together; both are
    /// null-conditional, so with no scan state this does nothing. Without a XamlRoot it stops at
    /// once without asking.
    /// </summary>
    private async Task ConfirmStopScanAsync(XamlRoot? xamlRoot)
    {
        if (xamlRoot != null)
        {
            var dlg = new ContentDialog
            {
                Title = "Cancel Scan?",
                Content = "Are you sure you want to stop the current scan? Progress will be saved.",
                PrimaryButtonText = "Stop Scan",
                CloseButtonText = "Continue Scanning",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = xamlRoot,
            };
            // Only "Stop Scan" cancels; the default Close button or dismissing the dialog leaves
            // the scan running.
            if (await dlg.ShowAsync() == ContentDialogResult.Primary)
            {
                _scanCts?.Cancel();
                _scanPts?.Resume();
            }
        }
        else
        {
            _scanCts?.Cancel();
            _scanPts?.Resume();
        }
    }

    [RelayCommand] private async Task CopySelectedAsync()
    {
        // The selection is captured before the picker opens, so changes made while the picker is
        // shown do not affect this copy.
        var selected = _allPhotosList.Where(p => p.IsSelected).ToList();
        if (selected.Count == 0) { StatusText = "No photos selected to copy."; return; }
        var picker = new FolderPicker { FileTypeFilter = { "*" } };
        // The FolderPicker must be given the window handle before it is shown; here App.MainWindow
        // is assumed non-null.
        IntPtr hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow!);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
        var destFolder = await picker.PickSingleFolderAsync();
        // A cancelled picker returns null, and the command ends without changing the status text.
        if (destFolder == null) return;
        await DoCopyPhotosAsync(selected, destFolder.Path);
    }

    /// <summary>
    /// Copies the photos into destDir; the library keeps pointing at the originals.
    /// </summary>
    private async Task DoCopyPhotosAsync(List<PhotoScore> selected, string destDir)
    {
        // Used only in messages: "D:\Photos\Trip" gives "Trip".
        var destName = System.IO.Path.GetFileName(destDir);
        StatusText = $"Copying {selected.Count} selected photos to {destName}…";
        int success = 0, fail = 0;
        BeginProgress($"Copying {selected.Count} Photos...", $"Photo 0 of {selected.Count}");
        Exception? copyEx = null;
        try
        {
            // The counters are updated inside the background loop and read only after the await. A
            // failing file is logged and counted, and the loop goes on to the next photo.
            await Task.Run(() =>
            {
                foreach (var photo in selected)
                {
                    try
                    {
                        // Each name is checked against the files already in the folder, so two
                        // selected photos both named IMG_1.jpg end up as IMG_1.jpg and
                        // IMG_1_1.jpg. File.Copy never overwrites here.
                        string destPath = GalleryFileOperations.ResolveNonConflictPath(
                            System.IO.Path.Combine(destDir, photo.FileName));
                        System.IO.File.Copy(photo.FilePath, destPath);
                        success++;
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex, "Error copying {File}", photo.FileName);
                        fail++;
                    }
                }
            });
        }
        catch (Exception ex) { copyEx = ex; }
        // The delay and EndProgress run before any captured task exception is rethrown, so the
        // progress display closes either way. ExceptionDispatchInfo keeps the exception's original
        // stack trace.
        await Task.Delay(300);
        EndProgress();
        if (copyEx != null) ExceptionDispatchInfo.Capture(copyEx).Throw();
        // Example: 5 selected with 1 failure gives "Copied 4 photo(s), 1 failed."
        StatusText = fail == 0
            ? $"✅ Copied {success} photo(s) to {destName}."
            : $"⚠️ Copied {success} photo(s), {fail} failed.";
    }

    /// <summary>
    /// Moves the photo files into destDir, then removes them from the library (their old paths are
    /// gone).
    /// </summary>
    private async Task DoMovePhotosAsync(List<PhotoScore> selected, string destDir)
    {
        var destName = System.IO.Path.GetFileName(destDir);
        StatusText = $"Moving {selected.Count} selected photos to {destName}…";
        // Only photos whose move succeeded are collected, so only those are removed from the
        // library; failed ones keep their paths.
        var moved = new List<PhotoScore>();
        int fail = 0;
        // The token from BeginProgress is passed to EndProgress in the finally.
        int token = BeginProgress($"Moving {selected.Count} Photos...", $"Photo 0 of {selected.Count}");
        try
        {
            await Task.Run(() =>
            {
                foreach (var photo in selected)
                {
                    try
                    {
                        string destPath = GalleryFileOperations.ResolveNonConflictPath(
                            System.IO.Path.Combine(destDir, photo.FileName));
                        System.IO.File.Move(photo.FilePath, destPath);
                        moved.Add(photo);
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex, "Error moving {File}", photo.FileName);
                        fail++;
                    }
                }
            });
            // This runs inside the try, so progress closes even if removal throws; in that case
            // the final status line is not reached.
            if (moved.Count > 0) await RemovePhotosAsync(moved);
        }
        finally { EndProgress(token); }
        // Example: 3 selected and all moved gives "Moved 3 photo(s) to Trip."
        StatusText = fail == 0
            ? $"✅ Moved {moved.Count} photo(s) to {destName}."
            : $"⚠️ Moved {moved.Count} photo(s), {fail} failed.";
    }

    /// <summary>
    /// The loop has no upper bound and returns the first free suffix: if "C:\out\a.jpg" and
    /// "a_1.jpg" exist, it returns "C:\out\a_2.jpg". A name is only checked, not reserved, at the
    /// moment of the call.
    /// </summary>
    private static class GalleryFileOperations
    {
        /// <summary>
        /// Returns path, or name_1.ext, name_2.ext ... when a file of that name already exists.
        /// </summary>
        public static string ResolveNonConflictPath(string path)
        {
            if (!System.IO.File.Exists(path)) return path;
            // GetDirectoryName returns null for a root path; the empty string then makes Combine
            // return the bare candidate name.
            string dir = System.IO.Path.GetDirectoryName(path) ?? string.Empty;
            string name = System.IO.Path.GetFileNameWithoutExtension(path);
            string ext = System.IO.Path.GetExtension(path);
            for (int i = 1; ; i++)
            {
                string candidate = System.IO.Path.Combine(dir, $"{name}_{i}{ext}");
                if (!System.IO.File.Exists(candidate)) return candidate;
            }
        }
    }

    [RelayCommand]
    private async Task DeleteBelowThresholdAsync()
    {
        // The comparison is strict: with threshold 50, a score of 49.9 is deleted and 50 is kept.
        // Photos flagged IsUserKeep are never included.
        var toDelete = _allPhotosList.Where(p => !p.IsUserKeep && p.OverallScore < FilterThreshold).ToList();
        if (toDelete.Count == 0) { StatusText = "No photos below threshold (kept items skipped)."; return; }
        var xamlRoot = App.MainWindow?.Content?.XamlRoot;
        // With no XamlRoot the dialog is skipped and deletion goes ahead without confirmation.
        if (xamlRoot != null)
        {
            var dlg = new ContentDialog
            {
                Title = "Delete Photos Below Threshold",
                Content = $"Are you sure you want to permanently delete all {toDelete.Count} photos with scores below the selected threshold ({FilterThreshold})? This will delete the physical files from your drive and cannot be undone.",
                PrimaryButtonText = "Delete All",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = xamlRoot
            };
            var result = await dlg.ShowAsync();
            if (result != ContentDialogResult.Primary) return;
        }
        // Case-insensitive matching lets the list removal find each path whatever its letter case.
        var paths = toDelete.Select(p => p.FilePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        try
        {
            StatusText = $"Deleting {toDelete.Count} photos below threshold…";
            // If this throws, the list is not pruned and the catch shows the message.
            await _scanService.DeletePhotosAsync(paths);
            lock (_allPhotosLock)
            {
                // The lock keeps this removal from overlapping other writers of _allPhotosList
                // that use the same lock.
                _allPhotosList.RemoveAll(p => paths.Contains(p.FilePath));
            }
            // View refresh and the count update run on the UI thread, or inline without a
            // dispatcher.
            RunOnUi(() => 
            {
                // As RemovePhotosAsync does: the deleted photos leave the albums and the selection.
                foreach (var p in toDelete) { p.IsSelected = false; RemovePhotoFromAlbums(p); }
                // The count comes from the pruned list, and ApplyFilter rebuilds the visible set
                // without the deleted photos.
                TotalPhotos = _allPhotosList.Count;
                ApplyFilter(-1);
            });
            StatusText = $"Deleted {toDelete.Count} photos below threshold.";
        }
        catch (Exception ex) { StatusText = $"Delete error: {ex.Message}"; }
    }

    [RelayCommand]
    private async Task DeleteAllFilteredAsync()
    {
        // The candidates here are the photos the current filter shows, not all photos, minus those
        // flagged IsUserKeep.
        var toDelete = _currentFilteredList.Where(p => !p.IsUserKeep).ToList();
        if (toDelete.Count == 0) { StatusText = "No photos to delete globally (kept items are protected)."; return; }
        var xamlRoot = App.MainWindow?.Content?.XamlRoot;
        // As in the threshold delete, a missing XamlRoot skips the confirmation.
        if (xamlRoot != null)
        {
            var dlg = new ContentDialog
            {
                Title = "Delete All Filtered Photos",
                Content = $"Are you sure you want to permanently delete all {toDelete.Count} filtered photos? This will delete the physical files from your drive and cannot be undone.",
                PrimaryButtonText = "Delete All",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = xamlRoot
            };
            var result = await dlg.ShowAsync();
            if (result != ContentDialogResult.Primary) return;
        }
        // Same path matching as the threshold delete: case-insensitive.
        var paths = toDelete.Select(p => p.FilePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        try
        {
            StatusText = $"Deleting {toDelete.Count} photos globally…";
            // A failure here skips the list and view updates and ends in the catch.
            await _scanService.DeletePhotosAsync(paths);
            lock (_allPhotosLock) 
            {
                _allPhotosList.RemoveAll(p => paths.Contains(p.FilePath));
            }
            // Same UI-thread cleanup as the threshold delete.
            RunOnUi(() => 
            {
                // As RemovePhotosAsync does: the deleted photos leave the albums and the selection.
                foreach (var p in toDelete) { p.IsSelected = false; RemovePhotoFromAlbums(p); }
                TotalPhotos = _allPhotosList.Count;
                ApplyFilter(-1);
            });
            StatusText = $"Deleted {toDelete.Count} photos globally.";
        }
        catch (Exception ex) { StatusText = $"Delete error: {ex.Message}"; }
    }

    /// <summary>
    /// Only picks a folder and stores its path in FolderPath; no files are moved here.
    /// </summary>
    [RelayCommand]
    private async Task FolderAlbumMoveAsync()
    {
        var picker = new FolderPicker
        {
            FileTypeFilter = { "*" },
            CommitButtonText = "Select the source directory of photos"
        };
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow!);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
        var folder = await picker.PickSingleFolderAsync();
        // Cancelling leaves FolderPath unchanged.
        if (folder != null)
        {
            FolderPath = folder.Path;
        }
    }

    /// <summary>
    /// Stores the chosen folder in EventAlbumFolderPath; cancelling leaves it unchanged.
    /// </summary>
    [RelayCommand]
    private async Task PickEventAlbumFolderAsync()
    {
        var picker = new FolderPicker
        {
            FileTypeFilter = { "*" },
            CommitButtonText = "Select the destination directory where photo albums are stored"
        };
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow!);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
        var folder = await picker.PickSingleFolderAsync();
        if (folder != null)
        {
            EventAlbumFolderPath = folder.Path;
        }
    }

    /// <summary>
    /// Unlike the other pickers, this one tolerates a missing main window. Any picker exception is
    /// logged and shown as status text.
    /// </summary>
    [RelayCommand]
    private async Task PickClusteredTargetFolderAsync()
    {
        try
        {
            var picker = new FolderPicker();
            picker.FileTypeFilter.Add("*");
            // With no main window the handle stays IntPtr.Zero and the picker is shown without
            // being initialized.
            var hwnd = App.MainWindow != null ? WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow) : IntPtr.Zero;
            if (hwnd != IntPtr.Zero)
            {
                WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
            }

            var folder = await picker.PickSingleFolderAsync();
            if (folder != null)
            {
                // The full path is stored, but the status shows only the folder name.
                ClusteredDuplicatesTargetPath = folder.Path;
                StatusText = $"Selected folder: {folder.Name}";
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error picking folder for clustered duplicates analyzer");
            StatusText = $"Folder picker error: {ex.Message}";
        }
    }
}
