/*
 * Reacts to changes of the view model's observable properties and runs the photo commands of the
 * main window. Most property handlers save the new value through _settingsService and then refresh
 * whatever depends on it: ScanCommand's enabled state, the filters, the face list, the map photos
 * or the shared AppLayoutConfig grid sizes. The commands read the current selection through
 * GetAllSelectedPhotos, ask the user through the nested UiDialogHelper or a folder picker, and
 * pass the work to the Do...Async methods. A scan checkpoint left in settings drives the resume
 * prompt, and all three of its answers set FolderPath and start ScanCommand; CancelScanAsync and
 * TogglePauseScan act on the running scan through _scanCts and _scanPts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoOrganizerAI.Helpers;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using PhotoOrganizerAI.Utilities;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Microsoft.Win32;
using PhotoOrganizerAI.ViewModels;

namespace PhotoOrganizerAI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    partial void OnFolderPathChanged(string? value)
    {
        // The path is saved before anything else, so it persists even if one of the later steps
        // throws or returns early.
        _settingsService.Set("FolderPath", value);
        
        try
        {
            // CanScan reads FolderPath, so ScanCommand must re-query it here; an exception here is
            // only logged and does not stop the cache load below.
            ScanCommand.NotifyCanExecuteChanged();
        }
        catch (Exception ex) { _logger.LogDebug(ex, "ScanCommand.NotifyCanExecuteChanged failed on FolderPath change."); }
        
        // Auto-load cache when the user changed the folder (not while settings are being restored)
        if (!_isApplyingSettings && !string.IsNullOrWhiteSpace(value) && Directory.Exists(value) && !ForceRescan)
        {
            // The task is kept in InitialCacheLoadTaskForTests so a caller can await it; the
            // handler itself does not. No load starts while settings are being applied, for a
            // blank path, for a folder that does not exist, or when ForceRescan is on.
            InitialCacheLoadTaskForTests = AutoLoadCacheAsync(value);
        }
    }

    partial void OnEventAlbumFolderPathChanged(string? value)
    {
        _settingsService.Set("EventAlbumFolderPath", value);
    }

    partial void OnIsScanningChanged(bool value)
    {
        try
        {
            // CanScan also requires IsScanning to be false, so the Scan button is re-enabled or
            // disabled on every toggle.
            ScanCommand.NotifyCanExecuteChanged();
        }
        catch (Exception ex) { _logger.LogDebug(ex, "ScanCommand.NotifyCanExecuteChanged failed on IsScanning toggle."); }
    }

    partial void OnProgressPercentChanged(int value)
    {
        // ProgressPercentText is derived from ProgressPercent, so the binding must be told that it
        // changed as well.
        OnPropertyChanged(nameof(ProgressPercentText));
    }

    partial void OnShowBucketChanged(bool value)
    {
        try
        {
            // A failure while re-filtering is logged as a warning and is not rethrown to the
            // setter that toggled ShowBucket.
            ApplyFilter(-1);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "ApplyFilter failed on ShowBucket toggle."); }
    }

    partial void OnForceRescanChanged(bool value)
    {
        // The value is stored as the string "True" or "False" from bool.ToString.
        _settingsService?.Set("ForceRescan", value.ToString());
        
        if (value)
        {
            // _allPhotosList is guarded by _allPhotosLock, so it is cleared under that lock; the
            // bound collections and counters after it are reset outside the lock.
            lock (_allPhotosLock)
            {
                _allPhotosList.Clear();
            }
            Photos.Clear();
            DisplayedPhotos.Clear();
            TotalPhotos = 0;
            FilteredCount = 0;
            SelectedCount = 0;
            HasResults = false;
            HasSelection = false;
            // Filtering runs only after the list and counters are zeroed, so it works on the empty
            // state and the grids show no stale photos before the forced rescan.
            ApplyFilter(-1);
        }
    }

    partial void OnAutoWriteLocationToExifChanged(bool value)
    {
        _settingsService?.Set("AutoWriteLocationToExif", value.ToString());
    }

    partial void OnOperationProgressChanged(double value)
    {
        // The cast truncates rather than rounds, so a progress of 42.9 shows as "42%".
        OperationProgressPercentText = $"{(int)value}%";
    }

    partial void OnFaceIdentitiesChanged(ObservableCollection<FaceIdentity> oldValue, ObservableCollection<FaceIdentity> newValue)
    {
        if (oldValue != null)
        {
            // The old collection is unhooked first so its later edits no longer call
            // FaceIdentities_CollectionChanged and update the stats of a list that is no longer
            // shown.
            oldValue.CollectionChanged -= FaceIdentities_CollectionChanged;
        }
        if (newValue != null)
        {
            newValue.CollectionChanged += FaceIdentities_CollectionChanged;
        }
        // The totals are recomputed at once for the new collection, including when it is null.
        UpdateGlobalStats();
    }

    partial void OnShowSinglePhotoFacesChanged(bool value)
    {
        // Turning single-photo faces on or off re-runs the same filter and sort that the search
        // query uses.
        ApplyFacesFilterAndSort();
    }

    partial void OnFacesSearchQueryChanged(string? value)
    {
        ApplyFacesFilterAndSort();
    }

    partial void OnStatusTextChanged(string? value)
    {
        // Only user-facing status text reaches the activity log: text set while
        // _isUpdatingStatusFromService is true, blank text, or a missing log service is skipped.
        if (!_isUpdatingStatusFromService && _activityLogService != null && !string.IsNullOrWhiteSpace(value))
        {
            // Skip high-frequency intermediate progress updates to prevent flooding the event log! 
            if (value.StartsWith("Stage ", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("Scanning photo", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("processed)", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("Clustering faces in background", StringComparison.OrdinalIgnoreCase))
            {
                // Progress messages such as "Scanning photo 10 of 500" change many times a second
                // and return here without being logged.
                return;
            }

            // Severity is chosen by keywords. The error words are tested first, so "Save failed"
            // is logged as Error even though it also contains "Save"; "Scan complete" has no error
            // word and becomes Success; anything else stays Info.
            StatusSeverity severity = StatusSeverity.Info;
            if (value.Contains("⏳", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("error", StringComparison.OrdinalIgnoreCase) || 
                value.Contains("failed", StringComparison.OrdinalIgnoreCase) || 
                value.Contains("cannot", StringComparison.OrdinalIgnoreCase))
            {
                severity = StatusSeverity.Error;
            }
            else if (value.Contains("✅", StringComparison.OrdinalIgnoreCase) ||
                     value.Contains("success", StringComparison.OrdinalIgnoreCase) || 
                     value.Contains("saved", StringComparison.OrdinalIgnoreCase) || 
                     value.Contains("complete", StringComparison.OrdinalIgnoreCase))
            {
                severity = StatusSeverity.Success;
            }

            // Remove emojis and formatting markers
            string cleanText = value.Replace("⏳ ", "").Replace("✅ ", "").Replace("✅ ", "").Replace("⚠️ ", "");
            
            // The log gets the text without the leading markers, while StatusText itself keeps
            // them.
            _activityLogService.LogAction(cleanText, severity);
        }
    }

    partial void OnEnableCloudSyncChanged(bool value)
    {
        // The setting is stored before the sync starts, so it persists even if the sync fails.
        _settingsService?.Set("EnableCloudSync", value.ToString());
        // A sync starts only when the option is turned on and CurrentProfileId is not 1; turning
        // it off only stores the setting.
        if (value && CurrentProfileId != 1)
        {
            // The call is not awaited, so the setter returns at once.
            SyncSettingsToCloudAsync();
        }
    }

    partial void OnIsCullerPaginationEnabledChanged(bool value)
    {
        _settingsService?.Set("IsCullerPaginationEnabled", value.ToString());
        // Switching pagination changes how the culler grid is paged, so the filter is applied
        // again.
        ApplyFilter(-1);
    }

    partial void OnTotalPhotosChanged(int oldValue, int newValue)
    {
        // HasScannedPhotos is derived from TotalPhotos and has to be re-announced on each change.
        OnPropertyChanged(nameof(HasScannedPhotos));
        // The expanders are updated only when the count crosses zero: 0→120 or 120→0 updates them,
        // 120→130 does not.
        if (oldValue == 0 || newValue == 0)
        {
            UpdateExpanderStates();
        }
    }

    partial void OnAppThemeChanged(string? value)
    {
        _settingsService?.Set("AppTheme", value);
        // The theme name is raised to ThemeChanged subscribers as it is, including a null value.
        ThemeChanged?.Invoke(this, value!);
    }

    partial void OnFaceMatchThresholdChanged(double value)
    {
        // Invariant culture keeps the decimal point as "." so the stored value reads back the same
        // under any regional setting; the other double settings below follow the same rule.
        _settingsService?.Set("FaceMatchThreshold", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    partial void OnFaceDetectionMaxImageSizeChanged(double value)
    {
        _settingsService?.Set("FaceDetectionMaxImageSize", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
    
    partial void OnEnableDecodeSemaphoreChanged(bool value)
    {
        _settingsService?.Set("EnableDecodeSemaphore", value.ToString());
    }

    partial void OnDecodeSemaphoreBoundChanged(double value)
    {
        _settingsService?.Set("DecodeSemaphoreBound", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    partial void OnResumeScanOnAbruptClosureChanged(bool value)
    {
        _settingsService?.Set("ResumeScanOnAbruptClosure", value.ToString());
    }

    partial void OnCullerThumbnailSizePresetChanged(int value)
    {
        // The preset number is saved even if it is outside 0–5; such a value changes no size and
        // leaves AppLayoutConfig untouched.
        _settingsService?.Set("CullerThumbnailSizePreset", value.ToString());

        bool applied = false;
        switch (value)
        {
            case 0: // Extremely Small
                // In every culler preset the image size is 17 less than the item size; for example
                // preset 2 gives a 250 cell, a 233 image and a 400 decode target.
                CullerGridItemSize = 150;
                CullerGridImageSize = 133;
                CullerThumbnailDpiTargetSize = 200;
                applied = true;
                break;
            case 1: // Tiny
                CullerGridItemSize = 195;
                CullerGridImageSize = 178;
                CullerThumbnailDpiTargetSize = 300;
                applied = true;
                break;
            case 2: // Small
                CullerGridItemSize = 250;
                CullerGridImageSize = 233;
                CullerThumbnailDpiTargetSize = 400;
                applied = true;
                break;
            case 3: // Medium
                CullerGridItemSize = 400;
                CullerGridImageSize = 383;
                CullerThumbnailDpiTargetSize = 500;
                applied = true;
                break;
            case 4: // Large
                CullerGridItemSize = 500;
                CullerGridImageSize = 483;
                CullerThumbnailDpiTargetSize = 600;
                applied = true;
                break;
            case 5: // Massive
                CullerGridItemSize = 700;
                CullerGridImageSize = 683;
                CullerThumbnailDpiTargetSize = 800;
                applied = true;
                break;
        }

        if (applied)
        {
            // Only the two grid sizes are copied into the shared AppLayoutConfig; the decode
            // target size stays on the view model.
            AppLayoutConfig.Instance.CullerGridItemSize = CullerGridItemSize;
            AppLayoutConfig.Instance.CullerGridImageSize = CullerGridImageSize;
        }
    }

    partial void OnAlbumThumbnailSizePresetChanged(int value)
    {
        // Unlike the culler presets, every value here is copied into AppLayoutConfig, even when
        // the preset matches no case and the current sizes stay as they are.
        _settingsService?.Set("AlbumThumbnailSizePreset", value.ToString());

        switch (value)
        {
            case 0: // Tiny
                // Only the Small and Default presets set AlbumPageSize; the other presets keep
                // whatever page size was set last, and that value is copied into AppLayoutConfig
                // below.
                AlbumGridItemSize = 130;
                AlbumGridImageSize = 115;
                AlbumThumbnailDpiTargetSize = 200;
                break;
            case 1: // Small
                AlbumGridItemSize = 165;
                AlbumGridImageSize = 150;
                AlbumThumbnailDpiTargetSize = 280;
                AlbumPageSize = 39;
                break;
            case 2: // Default (Large)
                AlbumGridItemSize = 250;
                AlbumGridImageSize = 233;
                AlbumThumbnailDpiTargetSize = 400;
                AlbumPageSize = 27;
                break;
            case 3: // Large
                AlbumGridItemSize = 300;
                AlbumGridImageSize = 283;
                AlbumThumbnailDpiTargetSize = 500;
                break;
            case 4: // Extreme (Massive)
                AlbumGridItemSize = 400;
                AlbumGridImageSize = 383;
                AlbumThumbnailDpiTargetSize = 600;
                break;
            case 5: // Massive (Giant)
                AlbumGridItemSize = 500;
                AlbumGridImageSize = 483;
                AlbumThumbnailDpiTargetSize = 800;
                break;
        }

        AppLayoutConfig.Instance.AlbumGridItemSize = AlbumGridItemSize;
        AppLayoutConfig.Instance.AlbumGridImageSize = AlbumGridImageSize;
        AppLayoutConfig.Instance.AlbumPageSize = AlbumPageSize;
    }

    partial void OnMapThumbnailSizePresetChanged(int value)
    {
        // The presets differ only in marker size and decode target; each one sets the same
        // thumbnail count.
        _settingsService?.Set("MapThumbnailSizePreset", value.ToString());

        switch (value)
        {
            case 0: // Tiny
                MapThumbnailPopupSize = 90;  // Marker footprint
                MapThumbnailCount = 75;
                MapThumbnailDpiTargetSize = 200;
                break;
            case 1: // Small
                MapThumbnailPopupSize = 110; // Marker footprint
                MapThumbnailCount = 75;
                MapThumbnailDpiTargetSize = 280;
                break;
            case 2: // Default (Large)
                MapThumbnailPopupSize = 130; // Marker footprint
                MapThumbnailCount = 75;
                MapThumbnailDpiTargetSize = 350;
                break;
            case 3: // Large
                MapThumbnailPopupSize = 160; // Marker footprint
                MapThumbnailCount = 75;
                MapThumbnailDpiTargetSize = 500;
                break;
            case 4: // Extreme
                MapThumbnailPopupSize = 200; // Marker footprint
                MapThumbnailCount = 75;
                MapThumbnailDpiTargetSize = 600;
                break;
            case 5: // Massive (Giant)
                MapThumbnailPopupSize = 280; // Marker footprint
                MapThumbnailCount = 75;
                MapThumbnailDpiTargetSize = 800;
                break;
        }

        // The map is refreshed only when photos are loaded; the refresh runs without being
        // awaited, so the setter returns before it ends.
        if (_allPhotosList != null && _allPhotosList.Count > 0)
        {
            _ = UpdateMapPhotosAsync();
        }
    }

    partial void OnMapTileSizeChanged(double value)
    {
        _settingsService?.Set("MapTileSize", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    partial void OnIsDirectoryScanningExpandedChanged(bool value)
    {
        // Each expander's open or closed state is saved under its own property name, so the panel
        // layout is restored on the next start.
        SaveExpanderState("IsDirectoryScanningExpanded", value);
    }

    partial void OnIsLayoutSizingExpandedChanged(bool value)
    {
        SaveExpanderState("IsLayoutSizingExpanded", value);
    }

    partial void OnIsFilterSortExpandedChanged(bool value)
    {
        SaveExpanderState("IsFilterSortExpanded", value);
    }

    partial void OnIsUIThemeExpandedChanged(bool value)
    {
        SaveExpanderState("IsUIThemeExpanded", value);
    }

    partial void OnIsBulkCullingExpandedChanged(bool value)
    {
        SaveExpanderState("IsBulkCullingExpanded", value);
    }

    partial void OnIsEventAlbumToolsExpandedChanged(bool value)
    {
        SaveExpanderState("IsEventAlbumToolsExpanded", value);
    }

    [RelayCommand]
    private async Task MoveAllSelectedAsync()
    {
        // The selection is copied into a list so the move works on a fixed set even if the
        // selection changes while the picker is open.
        var selected = GetAllSelectedPhotos().ToList();
        if (selected.Count == 0)
        {
            await UiDialogHelper.ShowMessageDialogAsync(
                "Selection Required", 
                "Please select at least one photo to move.", 
                App.MainWindow?.Content?.XamlRoot
            );
            return;
        }

        // A FolderPicker in a desktop WinUI app needs the owner window handle before it is shown,
        // and it needs at least one file type filter; "*" accepts all types.
        var folderPicker = new FolderPicker();
        folderPicker.FileTypeFilter.Add("*");
        if (App.MainWindow != null)
        {
            var winHandle = WindowNative.GetWindowHandle(App.MainWindow);
            InitializeWithWindow.Initialize(folderPicker, winHandle);
        }

        var folder = await folderPicker.PickSingleFolderAsync();

        // Closing the picker returns null, and the command then ends without moving anything.
        if (folder != null && !string.IsNullOrEmpty(folder.Path))
        {
            await DoMovePhotosAsync(selected, folder.Path);
        }
    }

    [RelayCommand]
    private async Task CopyAllSelectedAsync()
    {
        var selected = GetAllSelectedPhotos().ToList();
        if (selected.Count == 0)
        {
            await UiDialogHelper.ShowMessageDialogAsync(
                "Selection Required", 
                "Please select at least one photo to copy.", 
                App.MainWindow?.Content?.XamlRoot
            );
            return;
        }

        // Create a native folder picker using Microsoft.Windows.SDK.NET/Windows.Storage.Pickers
        var folderPicker = new FolderPicker();
        folderPicker.FileTypeFilter.Add("*");
        if (App.MainWindow != null)
        {
            var winHandle = WindowNative.GetWindowHandle(App.MainWindow);
            InitializeWithWindow.Initialize(folderPicker, winHandle);
        }

        var folder = await folderPicker.PickSingleFolderAsync();

        // As with the move, a cancelled picker or an empty path ends the command quietly.
        if (folder != null && !string.IsNullOrEmpty(folder.Path))
        {
            await DoCopyPhotosAsync(selected, folder.Path);
        }
    }

    [RelayCommand]
    private async Task DeleteAllGlobalAsync()
    {
        var selected = GetAllSelectedPhotos().ToList();
        if (selected.Count == 0)
        {
            await UiDialogHelper.ShowMessageDialogAsync(
                "Selection Required", 
                "Please select at least one photo to delete.", 
                App.MainWindow?.Content?.XamlRoot
            );
            return;
        }

        // The second argument is false here, while DeleteSelectedAsync and
        // DeleteSpecificPhotoAsync use the default value of that parameter.
        await DoDeletePhotosAsync(selected, false);
    }

    public void SyncSelectionFromGrid(IEnumerable<PhotoScore> selected)
    {
        // The count is recomputed from the view model's own selection; the grid items passed in
        // are not read.
        UpdateSelectionCount();
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task DeleteSelectedAsync()
    {
        // Unlike DeleteAllGlobalAsync, an empty selection shows no dialog here, since the command
        // is disabled unless HasSelection is true.
        var selected = GetAllSelectedPhotos().ToList();
        if (selected.Count > 0)
            await DoDeletePhotosAsync(selected);
    }

    [RelayCommand]
    private async Task DeleteSpecificPhotoAsync(PhotoScore photo)
    {
        if (photo == null) return;

        var selected = GetAllSelectedPhotos().ToList();
        // A photo that belongs to the selection takes the whole selection with it: with A, B and C
        // selected, deleting B deletes all three, while deleting D deletes only D.
        if (selected.Count == 0 || !selected.Contains(photo))
        {
            selected = new List<PhotoScore> { photo };
        }

        await DoDeletePhotosAsync(selected);
    }

    [RelayCommand]
    private async Task OpenPhotoAsync(PhotoScore photo)
    {
        if (photo == null || string.IsNullOrEmpty(photo.FilePath)) return;

        // The extension is checked before the disk, so a non-image path gets a status message even
        // if the file exists.
        if (!ImageFileExtensions.IsImage(photo.FilePath))
        {
            StatusText = $"Cannot open: '{photo.FileName}' is not a recognised image file.";
            return;
        }

        // A file that no longer exists is skipped without any message.
        if (!File.Exists(photo.FilePath))
        {
            return;
        }

        // PhotoLauncher reports failure as false instead of throwing, and only that case sets an
        // error status.
        if (!await PhotoLauncher.LaunchPhotoAsync(photo.FilePath, _logger))
        {
            StatusText = $"Error opening photo '{photo.FileName}'.";
        }
    }

    [RelayCommand]
    private async Task RevealInExplorerAsync(PhotoScore photo)
    {
        if (photo == null || string.IsNullOrEmpty(photo.FilePath))
        {
            return;
        }

        if (!File.Exists(photo.FilePath))
        {
            await UiDialogHelper.ShowMessageDialogAsync("File Not Found", $"The file '{photo.FileName}' no longer exists at '{photo.FilePath}'.", App.MainWindow?.Content?.XamlRoot);
            return;
        }

        // The work runs at once through ScanExecutor, and its errors are caught inside, so the
        // command itself does not fail.
        await ScanExecutor.ExecuteAsync(
            $"RevealInExplorer({photo.FilePath})",
            async ct =>
            {
                try
                {
                    StatusText = $"Revealing file in Explorer: {photo.FileName}";
                    
                    // "/select," makes Explorer open the containing folder with the file
                    // highlighted; the quotes keep paths with spaces as a single argument.
                    var psi = new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = $"/select,\"{photo.FilePath}\"",
                        UseShellExecute = false
                    };
                    Process.Start(psi);
                    StatusText = $"Selected in Explorer: {photo.FileName}";
                    _activityLogService.LogAction($"Revealed in Explorer: {photo.FileName}", StatusSeverity.Info);
                }
                catch (Exception ex)
                {
                    StatusText = $"Error revealing file: {ex.Message}";
                    _activityLogService.LogAction($"Failed to reveal {photo.FileName} in Explorer: {ex.Message}", StatusSeverity.Error);
                    await UiDialogHelper.ShowMessageDialogAsync("System Error", $"Failed to reveal file in Explorer.\n\nDetails: {ex.Message}", App.MainWindow?.Content?.XamlRoot);
                }
            }
        );
    }

    private void OnPhotoScored(object? sender, PhotoScore score)
    {
        // Photos are counted with Interlocked because this handler can be raised from several scan
        // threads at once, and each call gets its own count.
        int count = Interlocked.Increment(ref _scannedCount);
        // Without a subscription the scan is cancelled once 5,000 photos are counted. Each later
        // call, for example photo 5,001, passes the test again.
        if (!IsPremiumSubscribed && count >= 5000)
        {
            _scanCts?.Cancel();
            // The dialog is queued on the UI thread because this handler may run on a worker
            // thread.
            _dispatcher?.TryEnqueue(() =>
            {
                _ = ShowTrialUpgradeDialogAsync("Trial Limit Reached", "You have reached the trial limit of 5,000 photos. Upgrade now for $24.99/one-time to scan unlimited photos and access all premium features!");
            });
        }
    }

    public async Task CheckForInterruptedScanAsync(Microsoft.UI.Xaml.XamlRoot? explicitXamlRoot = null)
    {
        try
        {
            // With the setting off, any checkpoint that is left is removed so it cannot prompt
            // once the setting is turned back on.
            if (!ResumeScanOnAbruptClosure)
            {
                // If the setting is inactive, ensure the orphaned checkpoint is cleared and do not prompt
                _settingsService.ClearActiveScanCheckpoint();
                return;
            }
            
            var checkpoint = _settingsService.GetActiveScanCheckpoint();
            if (checkpoint == null || string.IsNullOrWhiteSpace(checkpoint.FolderPath))
            {
                return;
            }
            
            // Since checkpoint files are auto-deleted on standard close, a surviving checkpoint indicates an abrupt closure
            
            if (!System.IO.Directory.Exists(checkpoint.FolderPath))
            {
                // A checkpoint whose folder is missing is kept, not cleared, and no prompt is
                // shown.
                return;
            }
            
            // A checkpoint that recorded no files has nothing to resume, so it is cleared.
            if (checkpoint.TotalFiles <= 0)
            {
                _settingsService.ClearActiveScanCheckpoint();
                return;
            }
            
            // Wait a short delay to ensure the window is fully rendered before opening the interrupted session dialog
            await System.Threading.Tasks.Task.Delay(500);
            
            // ContentDialog must be shown on the UI thread, so a call from a background thread
            // queues the dialog there and returns without waiting for it.
            if (_dispatcher != null && !_dispatcher.HasThreadAccess)
            {
                _dispatcher.TryEnqueue(async () =>
                {
                    await ShowInterruptedScanDialogAsync(checkpoint, explicitXamlRoot);
                });
                return;
            }
            
            await ShowInterruptedScanDialogAsync(checkpoint, explicitXamlRoot);
        }
        catch (Exception ex)
        {
            // Every failure in this check is only logged, so start-up goes on without the prompt.
            _logger?.LogDebug(ex, "CheckForInterruptedScanAsync encountered an error.");
        }
    }

    private async Task ShowInterruptedScanDialogAsync(ActiveScanCheckpoint checkpoint, Microsoft.UI.Xaml.XamlRoot? explicitXamlRoot)
    {
        try
        {
            var title = "Resume Scanning?";
            var message = $"You stopped the scan of '{checkpoint.FolderPath}' before it finished ({checkpoint.ScannedFiles}/{checkpoint.TotalFiles} files processed).\n\nWould you like to resume where you left off, check for recent changes, or discard the session?";
            var result = await UiDialogHelper.ShowCustomDialogAsync(
                () => UiDialogHelper.ShowYesNoCancelDialogAsync(
                    title,
                    message,
                    yesText: "Resume Session",
                    noText: "Check for Changes",
                    cancelText: "Clear Session",
                    explicitXamlRoot: explicitXamlRoot
                )
            );
            
            // No window to ask in: nothing is decided and the checkpoint stays for the check that has one.
            if (result == null) return;

            // Resume keeps the checkpoint in settings, so the scan started below can pick up where
            // it stopped.
            if (result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
            {
                // Resume: Set the directory and trigger a scan with LastFolderPath set to null
                // This bypasses the "Changes Detected" landing prompt and starts resumption immediately.
                StatusText = $"Resuming interrupted scan for '{checkpoint.FolderPath}'...";
                
                // Setting FolderPath runs OnFolderPathChanged, which saves the path and may start
                // a cache load unless ForceRescan is on.
                FolderPath = checkpoint.FolderPath;
                // When the checkpoint has no album folder, the value stored under
                // "LastEventAlbumFolderPath" is used, or an empty string if there is none.
                EventAlbumFolderPath = string.IsNullOrWhiteSpace(checkpoint.EventAlbumFolderPath) 
                    ? (_settingsService.Get("LastEventAlbumFolderPath") ?? string.Empty) 
                    : checkpoint.EventAlbumFolderPath;
                
                // Fire scan (this will clear LastFolderPath in ScanAsync, triggering resumption in EventDrivenPhotoScannerCore)
                _ = ScanCommand.ExecuteAsync(null);
            }
            else if (result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Secondary)
            {
                // Check for Changes: Run a quick reconciliation scan (Stage 1)
                StatusText = $"Checking for changes in '{checkpoint.FolderPath}'...";
                
                // The same folder and album path are restored as for Resume; the difference is
                // that the checkpoint is cleared before the scan starts.
                FolderPath = checkpoint.FolderPath;
                EventAlbumFolderPath = string.IsNullOrWhiteSpace(checkpoint.EventAlbumFolderPath) 
                    ? (_settingsService.Get("LastEventAlbumFolderPath") ?? string.Empty) 
                    : checkpoint.EventAlbumFolderPath;
                
                // Clear the checkpoint so it doesn't linger
                _settingsService.ClearActiveScanCheckpoint();
                
                // Fire scan (this runs a normal/fast scan, detecting any changes)
                _ = ScanCommand.ExecuteAsync(null);
            }
            else
            {
                // Clear Session (Cancel): Delete checkpoint so it's forgotten
                _settingsService.ClearActiveScanCheckpoint();
                // Even after the session is cleared, the branch below still restores the folder
                // and starts a scan.
                StatusText = "Interrupted session cleared.";
                
                FolderPath = checkpoint.FolderPath;
                EventAlbumFolderPath = string.IsNullOrWhiteSpace(checkpoint.EventAlbumFolderPath) 
                    ? (_settingsService.Get("LastEventAlbumFolderPath") ?? string.Empty) 
                    : checkpoint.EventAlbumFolderPath;
                
                // As in the other two branches, the scan is started and not awaited, so the dialog
                // method returns at once.
                _ = ScanCommand.ExecuteAsync(null);
            }
        }
        catch (Exception ex)
        {
            // Any error from the dialog or from starting the scan is only logged.
            _logger?.LogDebug(ex, "ShowInterruptedScanDialogAsync encountered an error.");
        }
    }

    private bool CanScan()
    {
        // ScanCommand is re-notified whenever IsScanning or FolderPath changes, the two values
        // this test reads.
        return !IsScanning && !string.IsNullOrWhiteSpace(FolderPath);
    }

    [RelayCommand]
    private async Task CancelScanAsync(Microsoft.UI.Xaml.XamlRoot? xamlRoot = null)
    {
        // With no scan started, ExecutionTask is null and the completed task stands in for it, so
        // no dialog is shown.
        var taskToWait = ScanCommand.ExecutionTask ?? Task.CompletedTask;
        if (!taskToWait.IsCompleted)
        {
            // This token only closes the "Stopping" dialog; cancelling it does not affect the
            // scan.
            var cts = new CancellationTokenSource();
            var dialogTask = UiDialogHelper.ShowProgressDialogAsync(
                "Stopping Scan...",
                "Please wait while we cleanly stop running engines and clean up database handles...",
                xamlRoot: xamlRoot,
                showProgress: false,
                onCancel: () => { },
                closeToken: cts.Token);

            // The scan is cancelled only once; a token that has already been cancelled is left as
            // it is.
            if (_scanCts != null && !_scanCts.IsCancellationRequested)
            {
                _scanCts.Cancel();
            }

            try
            {
                // The wait ends when the scan finishes or when the user hides the dialog,
                // whichever happens first; after a hide the command returns while the scan may
                // still be stopping.
                await Task.WhenAny(taskToWait, dialogTask);
            }
            finally
            {
                // Signal the closing task that the underlying operation has finished
                cts.Cancel();
                // Awaiting the dialog after its token is cancelled makes sure it has closed before
                // the command completes.
                await dialogTask;
            }
        }
    }

    [RelayCommand]
    public void TogglePauseScan()
    {
        // Outside a scan, or with no pause source, the toggle does nothing, so IsScanPaused cannot
        // change while no scan is running.
        if (!IsScanning || _scanPts == null) return;

        if (IsScanPaused)
        {
            // The pause source and IsScanPaused change together, so the button text and glyph
            // always match the scan's real state.
            _scanPts.Resume();
            IsScanPaused = false;
            PauseScanButtonText = "Pause";
            PauseScanGlyph = "\uE769"; // Pause
            PauseScanButtonToolTip = "Pause Scanning";
            StatusText = "Scanning resumed...";
        }
        else
        {
            _scanPts.Pause();
            IsScanPaused = true;
            PauseScanButtonText = "Resume";
            PauseScanGlyph = "\uE768"; // Play
            PauseScanButtonToolTip = "Resume Scanning";
            StatusText = "Scan paused. Press Resume to continue.";
        }
    }

    /// <summary>
    /// Runs the work at once; the description is its label and is not otherwise used.
    /// </summary>
    private static class ScanExecutor
    {
        /// <summary>
        /// The work receives CancellationToken.None, so it cannot be cancelled through this token,
        /// and any exception it throws reaches the caller.
        /// </summary>
        public static Task ExecuteAsync(string description, Func<CancellationToken, Task> work) => work(CancellationToken.None);
    }

    /// <summary>
    /// The dialogs of the commands above. With no XamlRoot (no window) no dialog is shown: a message
    /// is skipped, a question answers null (no answer) and a progress dialog only waits for its close token.
    /// </summary>
    private static class UiDialogHelper
    {
        public static async Task ShowMessageDialogAsync(string title, string message, XamlRoot? xamlRoot)
        {
            // With no window, the message is skipped instead of raising an error.
            if (xamlRoot == null) return;
            var dialog = new ContentDialog { Title = title, Content = message, CloseButtonText = "OK", XamlRoot = xamlRoot };
            await dialog.ShowAsync();
        }

        /// <summary>
        /// The delegate is invoked directly, and its result, including null, is returned as it is.
        /// </summary>
        public static Task<ContentDialogResult?> ShowCustomDialogAsync(Func<Task<ContentDialogResult?>> showDialog) => showDialog();

        public static async Task<ContentDialogResult?> ShowYesNoCancelDialogAsync(string title, string message, string yesText, string noText, string cancelText, XamlRoot? explicitXamlRoot)
        {
            // An explicit root is used first; otherwise the main window's root is used, and with
            // neither the method returns null, which the resume prompt treats as no answer.
            var root = explicitXamlRoot ?? App.MainWindow?.Content?.XamlRoot;
            if (root == null) return null;
            var dialog = new ContentDialog
            {
                Title = title,
                Content = message,
                PrimaryButtonText = yesText,
                SecondaryButtonText = noText,
                CloseButtonText = cancelText,
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = root
            };
            // Primary is the default button, so pressing Enter chooses the first option, which in
            // the resume prompt is Resume Session.
            return await dialog.ShowAsync();
        }

        /// <summary>
        /// Shows the message until closeToken is cancelled; closing it earlier calls onCancel.
        /// </summary>
        public static async Task ShowProgressDialogAsync(string title, string message, XamlRoot? xamlRoot, bool showProgress, Action onCancel, CancellationToken closeToken)
        {
            var root = xamlRoot ?? App.MainWindow?.Content?.XamlRoot;
            // A token that was cancelled before the call means the work is already done, so no
            // dialog is shown.
            if (closeToken.IsCancellationRequested) return;
            if (root == null)
            {
                // No window: nothing to show, the task just lasts until closeToken is cancelled.
                try { await Task.Delay(Timeout.Infinite, closeToken); } catch (OperationCanceledException) { }
                return;
            }
            var panel = new StackPanel { Spacing = 12 };
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
            if (showProgress) panel.Children.Add(new ProgressBar { IsIndeterminate = true });
            var dialog = new ContentDialog { Title = title, Content = panel, CloseButtonText = "Hide", XamlRoot = root };
            // The token may be cancelled on any thread, so the dialog is hidden through its own
            // dispatcher queue. Disposing the registration after the dialog closes stops a later
            // cancel from touching it.
            using var registration = closeToken.Register(() => dialog.DispatcherQueue.TryEnqueue(() => dialog.Hide()));
            await dialog.ShowAsync();
            // onCancel runs only when the user closed the dialog before the token was cancelled,
            // not when it was hidden because the work finished.
            if (!closeToken.IsCancellationRequested) onCancel();
        }
    }
}
