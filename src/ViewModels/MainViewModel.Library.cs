/*
 * Loads a folder's cached photo library into the view model and handles the UI plumbing around it:
 * window initialization, restoring settings, cancelling and flushing per-profile jobs, clearing
 * the workspace, the folder picker, filter axes and paging commands. AutoLoadCacheAsync opens the
 * database through the cache service and reads scores on a worker thread. It stores them in
 * _allPhotosList under _allPhotosLock, loads albums, map data and faces, then passes its progress
 * token to ApplyFilter, which ends that progress from then on. RunOnUi, RunOnUiAsync and
 * WaitForIdleAsync run their work inline until Initialize has set a dispatcher. The cancellation
 * sources are shared fields that each cancelling method replaces or sets to null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Runtime;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using WinRT.Interop;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using PhotoOrganizerAI.Services;

using PhotoOrganizerAI.Models;
using Windows.Storage.Pickers;

namespace PhotoOrganizerAI.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Loads the cached library for folderPath. inheritedToken lets a caller that already began a
    /// progress operation reuse it, but only while it still equals _progressToken; otherwise a new
    /// progress operation is begun. _autoLoadLock serializes runs, and each new call cancels the
    /// token source of the call before it.
    /// </summary>
    private async Task AutoLoadCacheAsync(string folderPath, int inheritedToken = -1)
    {
        // The earlier source is cancelled before this call waits on the lock, so a queued earlier
        // load finds its own token cancelled once it gets the lock and returns, and only the
        // latest request actually loads.
        _autoLoadCts?.Cancel();
        var cts = new CancellationTokenSource();
        _autoLoadCts = cts;

        await _autoLoadLock.WaitAsync();
        int myToken = -1;
        // Set just before ApplyFilter takes over myToken; while it is still false, the finally
        // block ends the progress itself, so an early return or an exception cannot leave the
        // indicator open.
        bool handedOffToApplyFilter = false;
        try
        {
            // A later call replaced and cancelled this source while this one waited on the lock,
            // so this run is stale.
            if (cts.Token.IsCancellationRequested) return;

            // Example: a caller passes 7 while _progressToken is still 7, so the bar is reset to 0
            // under that token; if another operation had since moved _progressToken to 8, a fresh
            // token is requested instead.
            if (inheritedToken >= 0 && inheritedToken == _progressToken)
            {
                myToken = inheritedToken;
                UpdateProgress(0, "Opening database...", "");
            }
            else
            {
                myToken = BeginProgress("Loading Cached Library", "Opening database...");
            }

            // Explicitly initialize the database before thumbnails, albums and faces are loaded.
            _cacheService.ActiveProfileId = CurrentProfileId;
            await _cacheService.InitializeAsync(folderPath);
            // Choices made before any scan (best/bad duplicates) are saved through the write
            // queue, so it runs from the moment the library is opened.
            _cacheService.StartWriteQueue();
            // Only the file name of the opened database is stored under CurrentDatabaseName, not
            // its full path.
            _settingsService.Set("CurrentDatabaseName", Path.GetFileName(_cacheService.CurrentDatabasePath));
            await _cacheService.SaveDatabaseNameToPreferencesAsync();

            // Progress<T> captures the synchronization context present when it is constructed, so
            // reports made from the worker thread below are posted back to this method's context.
            var dbProgress = new Progress<double>(p =>
            {
                UpdateProgress(p, $"Reading database ({p:F0}%)...", "");
            });

            // Reading the database, resetting recent location names against a cutoff two days
            // before now (UTC) and filtering all run off the calling thread. Only entries with a
            // non-empty path and an extension found in ScanSettings.DefaultExtensions (compared
            // case-insensitively) are kept, ordered by highest OverallScore first.
            List<PhotoScore> scores = await Task.Run(async () =>
            {
                await _cacheService.LoadAllCachedScoresAsync(dbProgress);
                await _cacheService.ResetRecentLocationNamesAsync(DateTime.UtcNow.AddDays(-2));
                var ext = ScanSettings.DefaultExtensions.ToHashSet(StringComparer.OrdinalIgnoreCase);
                return _cacheService.GetAllCachedScores()
                    .Where(c => !string.IsNullOrEmpty(c.FilePath) && ext.Contains(Path.GetExtension(c.FilePath)))
                    .OrderByDescending(p => p.OverallScore)
                    .ToList();
            });

            // An empty result, meaning nothing cached or no entry with a supported extension, ends
            // the load with a prompt to scan; albums, map data and faces are not loaded.
            if (scores.Count == 0)
            {
                StatusText = "No cached results — click Scan to analyse photos.";
                EndProgress(myToken);
                return;
            }

            UpdateProgress(95, "Sorting and preparing photo grid...");
            
            // The list is swapped under _allPhotosLock, so readers that take the same lock see
            // either the old list or the new one. Without a subscription it is cut to the first
            // 5000 entries, and because scores is sorted by descending OverallScore those are the
            // 5000 highest-scoring photos.
            lock (_allPhotosLock) 
            { 
                _allPhotosList = scores; 
                if (!IsPremiumSubscribed && _allPhotosList.Count > 5000)
                {
                    _allPhotosList = _allPhotosList.Take(5000).ToList();
                }
            }

            // The test uses scores, not the trimmed list, so the dialog appears only when more
            // than 5000 entries were cached. The dialog is not awaited, so loading carries on
            // while it is shown.
            if (!IsPremiumSubscribed && scores.Count > 5000)
            {
                _ = ShowTrialUpgradeDialogAsync("Trial Limit Reached", "Your cached library contains more than 5,000 photos. In trial mode, only the first 5,000 photos are loaded. Upgrade now for $24.99/one-time to unlock unrestricted access!");
            }

            // This is the trimmed count: for example, 7200 cached photos without a subscription
            // give 5000.
            TotalPhotos = _allPhotosList.Count;

            // Load the persisted albums before ApplyFilter so the Events tab is
            // populated as soon as it opens.
            UpdateProgress(90, "Loading event albums...");
            await LoadCachedAlbumsAsync();

            // Load map GPS photos and face identities before the first page is rendered.
            UpdateProgress(95, "Loading face identities & map data...");
            await UpdateMapPhotosAsync();
            ResetFacesTabState();
            await LoadFaceIdentitiesAsync();
            UpdateGlobalStats();

            UpdateProgress(98, $"Rendering {_allPhotosList.Count:N0} photos...");
            handedOffToApplyFilter = true;
            // ApplyFilter receives myToken and from this point is responsible for ending that
            // progress operation.
            ApplyFilter(myToken);

            // Fire-and-forget follow-up work. After a short delay, thumbnail preloading, optional
            // face clustering, the location audit and profile loading run one after another. A
            // failure is logged and skips the remaining steps without affecting the load that has
            // already finished.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(500); // Let initial UI renders finish
                    await _thumbnailService.PreloadAllThumbnailsAsync();

                    // Trigger background face clustering for photos already in the cache.
                    if (EnableFaceDetection)
                        _faceRecognitionService?.TriggerBackgroundClustering();
                    await AuditAndResolveLocationMismatchesAsync();

                    await LoadProfilesAsync();
                }
                catch (Exception ex) { _logger.LogWarning(ex, "Background startup tasks failed."); }
            });
        }
        catch (Exception ex)
        {
            // Any failure while opening or reading the database shows the same prompt as an empty
            // cache.
            _logger.LogWarning(ex, "Auto-load cache failed for {Folder}", folderPath);
            StatusText = "No cached results — click Scan to analyse photos.";
            EndProgress(myToken);
        }
        finally
        {
            if (!handedOffToApplyFilter)
            {
                EndProgress(myToken);
            }
            // Released last, so a waiting load cannot start until this one has settled its
            // progress state.
            _autoLoadLock.Release();
        }
    }

    /// <summary>
    /// Unlike FlushCacheAsync, this makes no call to stop the write queue before flushing.
    /// </summary>
    public void FlushCacheSync() => _cacheService.FlushToDiskSync();
    
    /// <summary>
    /// Flushes and stops the write queue first, then writes to disk; in this file, only
    /// AutoLoadCacheAsync starts the queue again.
    /// </summary>
    public async Task FlushCacheAsync()
    {
        await _cacheService.FlushAndStopWriteQueueAsync();
        await _cacheService.FlushToDiskAsync();
    }

    /// <summary>Called by MainWindow after construction to wire up the UI thread dispatcher and window.</summary>
    public void Initialize(DispatcherQueue dispatcher, Window window)
    {
        // A non-null _dispatcher is what switches RunOnUi, RunOnUiAsync and WaitForIdleAsync from
        // running inline to marshalling onto the dispatcher.
        _dispatcher = dispatcher;
        _window = window;
        
        Helpers.UiDispatcher.Initialize(dispatcher, _logger);

        // If getting the window handle fails, the error is logged and the rest of initialization
        // still runs.
        try
        {
            nint hwnd = WindowNative.GetWindowHandle(window);
            _storeService.InitializeWithWindow(hwnd);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to initialize StoreService with window handle during initialization.");
        }

        _= Task.Run(BackgroundGeocodingLoopAsync);

        // When no face service was injected, it is resolved from App.Services instead; if neither
        // gives one, face processing and its event subscriptions are skipped.
        var faceService = _faceRecognitionService ?? App.Services?.GetService(typeof(FaceRecognitionService)) as FaceRecognitionService;
        if (faceService != null)
        {
            _ = Task.Run(() => faceService.StartBackgroundProcessingLoopAsync());
            // Subscribe to the two separate events:
            // - FacesClustered: identity clustering finished → reload faces from DB
            // - BackgroundStatusChanged: processing status changed → just update status bar text
            faceService.FacesClustered -= OnBackgroundFacesClustered;
            // Each handler is removed before it is added, so running Initialize more than once
            // still leaves one subscription per event.
            faceService.FacesClustered += OnBackgroundFacesClustered;

            faceService.BackgroundStatusChanged -= OnBackgroundFaceStatusChanged;
            faceService.BackgroundStatusChanged += OnBackgroundFaceStatusChanged;
        }

        // The interrupted-scan check and the subscription refresh both start without being
        // awaited, so Initialize returns before either finishes.
        _ = Task.Run(() => CheckForInterruptedScanAsync());

        _ = RefreshSubscriptionStateAsync();
    }

    /// <summary>
    /// The status assignment is marshalled to the dispatcher, and _isUpdatingStatusFromService is
    /// true only around it, so code reacting to StatusText changes can check the flag. When no
    /// dispatcher has been set yet, the status is dropped.
    /// </summary>
    private void OnBackgroundFaceStatusChanged(object? sender, string status)
    {
        try
        {
            _dispatcher?.TryEnqueue(() =>
            {
                _isUpdatingStatusFromService = true;
                StatusText = status;
                _isUpdatingStatusFromService = false;
            });
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Failed to update status from background face recognition.");
        }
    }

    /// <summary>
    /// An async void event handler has no task a caller could observe, so the try/catch keeps a
    /// failed reload from escaping as an unobserved exception.
    /// </summary>
    private async void OnBackgroundFacesClustered(object? sender, EventArgs e)
    {
        try
        {
            // Simply reload the face groups from the updated DB — don't touch StatusText here.
            await LoadFaceIdentitiesAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to refresh faces following background clustering notification.");
        }
    }

    /// <summary>
    /// Points the settings at the file in the storage folder the user chose, then reloads them.
    /// </summary>
    public void ApplyEnvironment(SettingsStorageMode mode, string folder, string tag)
    {
        // Only Custom mode points the settings file at folder; in any other mode the current path
        // is kept and the settings are simply reloaded.
        if (mode == SettingsStorageMode.Custom)
            _settingsService.SetSettingsPath(Path.Combine(folder, SettingsStore.SettingsFileName));
        LoadSettingsFromService();
    }

    private void LoadSettingsFromService()
    {
        // _isApplyingSettings stays true for the whole restore and is reset in finally even if a
        // setter throws, so property-change code can tell restored values apart from edits.
        _isApplyingSettings = true;
        try
        {
            var folderPath = _settingsService.Get("FolderPath");
            // A stored folder that no longer exists on disk is cleared instead of restored; the
            // same rule applies to the event album folder.
            if (!string.IsNullOrWhiteSpace(folderPath) && Directory.Exists(folderPath))
            {
                FolderPath = folderPath;
            }
            else
            {
                FolderPath = string.Empty;
            }

            var evAlbumPath = _settingsService.Get("EventAlbumFolderPath");
            if (!string.IsNullOrWhiteSpace(evAlbumPath) && Directory.Exists(evAlbumPath))
            {
                EventAlbumFolderPath = evAlbumPath;
            }
            else
            {
                EventAlbumFolderPath = string.Empty;
            }

            TrialStatus = _settingsService.Get("TrialStatus") ?? "Unknown";
            TrialStartDate = _settingsService.Get("TrialStartDate") ?? "";
            // A missing or unparsable value leaves IsPremiumSubscribed as it was.
            if (bool.TryParse(_settingsService.Get(PremiumSubscriptionKey), out var subStatus))
            {
                IsPremiumSubscribed = subStatus;
            }
            PremiumExpiryDate = _settingsService.Get("PremiumExpiryDate") ?? "";
            CurrentDatabaseName = _settingsService.Get("CurrentDatabaseName") ?? "";
            LastCheckedTime = _settingsService.Get("LastCheckedTime") ?? "";

            var theme = _settingsService.Get("AppTheme");
            if (!string.IsNullOrEmpty(theme)) AppTheme = theme;

            // Each numeric setting is applied only when it parses and lies in range; otherwise the
            // current value stays. The presets accept 0 to 5, so a stored "6" or "abc" is ignored.
            if (int.TryParse(_settingsService.Get("CullerThumbnailSizePreset"), out var cullerSize) && cullerSize >= 0 && cullerSize <= 5)
                CullerThumbnailSizePreset = cullerSize;

            if (int.TryParse(_settingsService.Get("AlbumThumbnailSizePreset"), out var albumSize) && albumSize >= 0 && albumSize <= 5)
                AlbumThumbnailSizePreset = albumSize;

            if (int.TryParse(_settingsService.Get("MapThumbnailSizePreset"), out var mapSize) && mapSize >= 0 && mapSize <= 5)
                MapThumbnailSizePreset = mapSize;

            // Doubles are parsed with the invariant culture, so a value stored as "12.5" reads the
            // same under a locale that uses a comma as its decimal separator.
            if (double.TryParse(_settingsService.Get("MapTileSize"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var mapTileSz) && mapTileSz >= 0 && mapTileSz <= 100.0)
                MapTileSize = mapTileSz;

            // The threshold, sizes and semaphore bound must be strictly positive; zero or negative
            // stored values are ignored.
            if (double.TryParse(_settingsService.Get("FaceMatchThreshold"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var thr) && thr > 0)
                FaceMatchThreshold = thr;

            if (double.TryParse(_settingsService.Get("FaceDetectionMaxImageSize"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var detectMax) && detectMax > 0)
                FaceDetectionMaxImageSize = detectMax;
            
            if (bool.TryParse(_settingsService.Get("EnableDecodeSemaphore"), out var enableDecodeSemaphore))
                EnableDecodeSemaphore = enableDecodeSemaphore;

            if (double.TryParse(_settingsService.Get("DecodeSemaphoreBound"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var decodeSemaphoreBound) && decodeSemaphoreBound > 0)
                DecodeSemaphoreBound = decodeSemaphoreBound;

            if (int.TryParse(_settingsService.Get("MinimumClusterSize"), out var minCluster) && minCluster >= 1)
                MinimumClusterSize = minCluster;

            // The event duration must be at least 1 hour, so a stored 0.5 is ignored.
            if (double.TryParse(_settingsService.Get("EventDurationLengthHours"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var eventDuration) && eventDuration >= 1.0)
                EventDurationLengthHours = eventDuration;

            // The two preset properties are notified explicitly after the values above may have
            // changed.
            OnPropertyChanged(nameof(MinimumClusterSizePreset));
            OnPropertyChanged(nameof(EventDurationPreset));

            if (bool.TryParse(_settingsService.Get("ForceRescan"), out var frc))
                ForceRescan = frc;
            if (bool.TryParse(_settingsService.Get("AutoWriteLocationToExif"), out var autoWrite))
                AutoWriteLocationToExif = autoWrite;
            if (bool.TryParse(_settingsService.Get("EnableCloudSync"), out var cloudSync))
                EnableCloudSync = cloudSync;
            if (bool.TryParse(_settingsService.Get("IsCullerPaginationEnabled"), out var paginationEnabled))
                IsCullerPaginationEnabled = paginationEnabled;
            if (bool.TryParse(_settingsService.Get("ResumeScanOnAbruptClosure"), out var resumeOnClosure))
                ResumeScanOnAbruptClosure = resumeOnClosure;

            // Restore last active filter/sort selection
            var savedFilter = _settingsService.Get("SelectedSceneOption");
            // Only the filter name is persisted, so the filter axes are rebuilt from it here.
            if (!string.IsNullOrEmpty(savedFilter))
            {
                SelectedSceneOption = savedFilter;
                UpdateFilterAxesFromSelection(savedFilter);
            }
            var savedSort = _settingsService.Get("SelectedSortOption");
            if (!string.IsNullOrEmpty(savedSort)) SelectedSortOption = savedSort;
            var savedAlbumSort = _settingsService.Get("SelectedAlbumSortOption");
            if (!string.IsNullOrEmpty(savedAlbumSort)) SelectedAlbumSortOption = savedAlbumSort;
            // Only tab indexes from 0 to 2 are restored.
            if (int.TryParse(_settingsService.Get("SelectedTabIndex"), out var savedTab) && savedTab >= 0 && savedTab <= 2)
                SelectedTabIndex = savedTab;
        }
        finally
        {
            _isApplyingSettings = false;
        }
    }

    /// <summary>
    /// Posts action to the UI thread at low priority through UiDispatcher.PostSync, or runs it
    /// inline on the current thread when no dispatcher has been set.
    /// </summary>
    private void RunOnUi(Action action)
    {
        if (_dispatcher is not null)
            Helpers.UiDispatcher.PostSync(action, Microsoft.UI.Dispatching.DispatcherQueuePriority.Low);
        else
            action();
    }

    /// <summary>
    /// Completes once the dispatcher reaches a low-priority callback, so loops that await it let
    /// higher-priority UI work run in between. If enqueueing fails, the task completes at once so
    /// the caller cannot hang; with no dispatcher it is already complete.
    /// </summary>
    private Task WaitForIdleAsync()
    {
        if (_dispatcher is null) return Task.CompletedTask;
        var tcs = new TaskCompletionSource();
        if (!_dispatcher.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => tcs.TrySetResult()))
        {
            tcs.TrySetResult();
        }
        return tcs.Task;
    }

    /// <summary>
    /// Cancels background scanning, thumbnail loading, face detection, and continuous timer jobs 
    /// associated with the current profile, and flushes the cache queue to unlock profile databases.
    /// </summary>
    public async Task CancelAndFlushCurrentProfileJobsAsync()
    {
        try
        {
            // Each source is cancelled and then set to null. Cancel can throw, for example on a
            // disposed source; that is logged at debug level and the remaining sources are still
            // cancelled.
            if (_scanCts != null)
            {
                try { _scanCts.Cancel(); } catch (Exception ex) { _logger.LogDebug(ex, "Cancel _scanCts notice."); }
                _scanCts = null;
            }
            // IsScanning and IsLoggingIn are cleared straight away rather than after the cancelled
            // work has unwound.
            IsScanning = false;

            if (_organizeCts != null)
            {
                try { _organizeCts.Cancel(); } catch (Exception ex) { _logger.LogDebug(ex, "Cancel _organizeCts notice."); }
                _organizeCts = null;
            }

            if (_autoLoadCts != null)
            {
                try { _autoLoadCts.Cancel(); } catch (Exception ex) { _logger.LogDebug(ex, "Cancel _autoLoadCts notice."); }
                _autoLoadCts = null;
            }

            if (_cloudSyncDebounceCts != null)
            {
                try { _cloudSyncDebounceCts.Cancel(); } catch (Exception ex) { _logger.LogDebug(ex, "Cancel _cloudSyncDebounceCts notice."); }
                _cloudSyncDebounceCts = null;
            }

            if (_contactSyncCts != null)
            {
                try { _contactSyncCts.Cancel(); } catch (Exception ex) { _logger.LogDebug(ex, "Cancel _contactSyncCts notice."); }
                _contactSyncCts = null;
            }

            if (_authCts != null)
            {
                try { _authCts.Cancel(); } catch (Exception ex) { _logger.LogDebug(ex, "Cancel _authCts notice."); }
                _authCts = null;
            }
            IsLoggingIn = false;

            // The background task list and geocoding state are reset through the UI thread.
            RunOnUi(() =>
            {
                BackgroundTasks.Clear();
                HasBackgroundTasks = false;
                _geocodeTask = null;
                IsGeocoding = false;
            });

            // The flush comes before the session reset, so data still in the cache is written
            // before the reset. After ConfigureAwait(false), the continuation may run off the UI
            // context. A failure is logged and does not propagate.
            try
            {
                await _cacheService.FlushToDiskAsync().ConfigureAwait(false);
                await _cacheService.ResetSessionAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to flush and reset cache prior to profile switch/sign-out.");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error occurred while cancelling background jobs for profile.");
        }
    }

    /// <summary>
    /// Clears all in-memory photo lists, grids, events, and map items to prepare for a clean workspace switch.
    /// </summary>
    public void ResetWorkspaceCollections()
    {
        // Both version counters are incremented atomically before anything is cleared, so a filter
        // or album-filter pass comparing against the version it started with can detect the
        // change.
        System.Threading.Interlocked.Increment(ref _filterVersion);
        System.Threading.Interlocked.Increment(ref _albumFilterVersion);
        
        RunOnUi(() =>
        {
            // _isBulkUpdatingEventAlbums stays true while the collections are emptied and is reset
            // in finally even if a step throws.
            _isBulkUpdatingEventAlbums = true;
            try
            {
                Photos.Clear();
                DisplayedPhotos.Clear();
                EventAlbums.Clear();
                DisplayedEventAlbums.Clear();
                _pendingAlbumsToLoad = new List<EventAlbum>();
                // _allPhotosList is cleared under the same lock that AutoLoadCacheAsync uses when
                // it assigns the list.
                lock (_allPhotosLock)
                {
                    _allPhotosList.Clear();
                }
                _currentFilteredList.Clear();
                MapPhotos.Clear();
                ResetFacesTabState();
                BackgroundTasks.Clear();
                HasBackgroundTasks = false;
                _geocodeTask = null;
                IsGeocoding = false;
                TotalPhotos = 0;
                FilteredCount = 0;
                SelectedCount = 0;
                HasResults = false;
                HasSelection = false;
                // About's and the people strip's counts follow the emptied lists.
                TotalFacesCount = 0;
                IdentifiedFacesCount = 0;
                UpdateGlobalStats();
                // Cleared so that culler capacity is initialized again for the next library.
                _cullerCapacityInitialized = false;
            }
            finally
            {
                _isBulkUpdatingEventAlbums = false;
            }
        });
    }

    /// <summary>
    /// Adds sourceItems to targetCollection in batches, updates the operation progress after each
    /// batch and awaits WaitForIdleAsync so the UI can process other work. cancelCheck is checked
    /// before each batch, so cancelling stops at a batch boundary and keeps the items already
    /// added. Example: 60 items with batchSize 25 give batches of 25, 25 and 10, reported as 42%,
    /// 83% and 100%.
    /// </summary>
    private async Task RenderCollectionIncrementallyAsync<T>(
        ObservableCollection<T> targetCollection,
        IList<T> sourceItems,
        string operationTitle,
        int batchSize = 25,
        Func<bool>? cancelCheck = null,
        Action<T>? onItemAdded = null)
    {
        OperationTitle = operationTitle;
        OperationProgress = 0;
        OperationProgressPercentText = "0%";
        IsOperationIndeterminate = false;

        int total = sourceItems.Count;
        // With an empty source, only the progress reset above takes place.
        if (total == 0) return;

        for (int i = 0; i < total; i += batchSize)
        {
            if (cancelCheck?.Invoke() ?? false) break;

            int takeCount = Math.Min(batchSize, total - i);
            for (int j = 0; j < takeCount; j++)
            {
                var item = sourceItems[i + j];
                targetCollection.Add(item);
                onItemAdded?.Invoke(item);
            }

            double percent = ((i + takeCount) * 100.0) / total;
            OperationProgress = percent;
            OperationProgressText = $"Rendering {i + takeCount:N0} of {total:N0}...";
            OperationProgressPercentText = $"{percent:F0}%";

            await WaitForIdleAsync();
        }
    }

    /// <summary>
    /// Runs the async delegate on the UI thread through UiDispatcher.RunAsync, or awaits it inline
    /// when no dispatcher has been set.
    /// </summary>
    private async Task RunOnUiAsync(Func<Task> action, DispatcherQueuePriority priority = DispatcherQueuePriority.Normal)
    {
        if (_dispatcher is not null)
            await Helpers.UiDispatcher.RunAsync(action, priority);
        else
            await action();
    }

    /// <summary>
    /// Overload for a synchronous delegate: marshalled through UiDispatcher.RunSyncAsync when a
    /// dispatcher exists, otherwise run inline.
    /// </summary>
    private async Task RunOnUiAsync(Action action, DispatcherQueuePriority priority = DispatcherQueuePriority.Normal)
    {
        if (_dispatcher is not null)
            await Helpers.UiDispatcher.RunSyncAsync(action, priority);
        else
            action();
    }


    // ── Browse ────────────────────────────────────────────────────────────────

    [RelayCommand]
    private async Task BrowseFolderAsync()
    {
        // The picker needs a window handle, so without a window the command does nothing.
        if (_window is null) return;

        // These local helpers route tab and status changes through RunOnUi, so they work no matter
        // which thread resumes after the picker is awaited.
        void SelectTab(int index)
        {
            RunOnUi(() => SelectedTabIndex = index);
        }

        void SetStatus(string text)
        {
            RunOnUi(() => StatusText = text);
        }

        bool restartAfterBrowse = false;
        // The progress begun here is ended in finally on every path, including a cancelled or
        // failed pick.
        int browseProgressToken = BeginProgress(
            "Opening Folder Picker",
            "Waiting for you to choose a folder...",
            true);

        try
        {
            // Use native WinRT FolderPicker (modern UWP folder picker dialog) accessible from Microsoft.Windows.SDK.NET
            var folderPicker = new Windows.Storage.Pickers.FolderPicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.PicturesLibrary,
                ViewMode = Windows.Storage.Pickers.PickerViewMode.List
            };
            folderPicker.FileTypeFilter.Add("*");

            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(_window);
            // In a desktop app, a WinRT picker must be tied to a window handle before it is shown.
            WinRT.Interop.InitializeWithWindow.Initialize(folderPicker, hwnd);

            var folder = await folderPicker.PickSingleFolderAsync();
            // The picker returns null when the dialog is dismissed without choosing a folder.
            if (folder is null)
            {
                SetStatus("Folder selection cancelled.");
                return;
            }

            var requestedPath = folder.Path;
            // Without a subscription, the requested path is checked by prefix against each entry
            // in _premiumFolders. A trailing backslash is added to both sides, so C:\Photos2 is
            // not counted as inside C:\Photos. An empty _premiumFolders list makes All return
            // true, so the path counts as outside.
            if (!IsPremiumSubscribed)
            {
                var normalizedRequested = requestedPath + @"\";
                var twoYearsAgo = DateTime.Today.AddYears(-2);
                bool isFullyOutside = _premiumFolders.All(f =>
                {
                    var normalizedAllowed = f + @"\";
                    return !normalizedRequested.StartsWith(normalizedAllowed, StringComparison.OrdinalIgnoreCase);
                });

                // A path outside every listed folder is added to the front of the list, and the
                // allowed range becomes two years ago through today.
                if (isFullyOutside)
                {
                    if (!_premiumFolders.Contains(requestedPath))
                    {
                        _premiumFolders.Insert(0, requestedPath);
                    }
                    _premiumFrom = twoYearsAgo;
                    _premiumTo = DateTime.Today;

                    _ = ShowTrialUpgradeDialogAsync("Scan Area Expanded", "You have previously scanned predefined photo folders during your trial period. As a free trial user, you are allowed to leave the predefined photo folders and scan beyond them! However, free trial users were previously allowed to limit their photo scanning up to 2 years prior from today — unfortunately we are unable to scan before this period.\n\nPlease upgrade to Standard Edition below to scan your entire photo library!");
                }
                else
                {
                    // For a path inside a listed folder, the start date only moves forward: a
                    // start three years back becomes two years back, while a start one year back
                    // stays as it is.
                    if (twoYearsAgo > _premiumFrom)
                    {
                        _premiumFrom = twoYearsAgo;
                    }
                    _premiumTo = DateTime.Today;
                }
            }

            restartAfterBrowse = true;
            FolderPath = requestedPath;
            SetStatus($"Selected folder: {Path.GetFileName(requestedPath)}");
            // FolderPath is saved to settings after the property itself has been set.
            _settingsService.Set("FolderPath", FolderPath);
        }
        finally
        {
            EndProgress(browseProgressToken);
            // Setting FolderPath restarts the pipeline: OnFolderPathChanged loads the new folder's
            // cached library.
        }
    }

    /// <summary>
    /// Resets every filter axis to None (the subject filter to null), then sets at most one axis
    /// from the selection name. A name not listed below leaves all axes cleared. Example:
    /// "Duplicates, No Keep" sets only _dupFilter to NoKeep.
    /// </summary>
    public void UpdateFilterAxesFromSelection(string value)
    {
        _sceneFilter = SceneType.None;
        _dupFilter = DupFilter.None;
        _qualityFilter = QualityFilter.None;
        _subjectFilter = null;
        _locationFilter = LocationFilter.None;

        switch (value)
        {
            case "Document":
                _sceneFilter = SceneType.Document;
                break;
            case "Mountains":
                _sceneFilter = SceneType.Mountain;
                break;
            case "Water":
                _sceneFilter = SceneType.Water;
                break;
            case "Rain":
                _sceneFilter = SceneType.Rain;
                break;
            // These event subjects are stored as the raw selection string, not mapped to an enum.
            case "Wedding Ceremony":
            case "Graduation Ceremony":
            case "Birthday Celebration":
            case "Beach Trip":
            case "Mountain Outing":
                _subjectFilter = value;
                break;
            case "With Location":
                _locationFilter = LocationFilter.WithLocation;
                break;
            case "Without Location without Coordinates":
                _locationFilter = LocationFilter.WithoutLocation;
                break;
            case "Without Location with Coordinates":
                _locationFilter = LocationFilter.WithoutLocationWithCoordinates;
                break;
            case "Duplicates":
                _dupFilter = DupFilter.All;
                break;
            case "Duplicates, No Keep":
                _dupFilter = DupFilter.NoKeep;
                break;
            case "Blurry":
                _qualityFilter = QualityFilter.Blurry;
                break;
            case "Too Grainy":
                _qualityFilter = QualityFilter.TooGrainy;
                break;
            case "Poor Focus":
                _qualityFilter = QualityFilter.PoorFocus;
                break;
            case "Red eye":
                _qualityFilter = QualityFilter.RedEye;
                break;
        }

        // Raised so bindings re-read IsDuplicatesFilterActive after the axes have changed.
        OnPropertyChanged(nameof(IsDuplicatesFilterActive));
    }

    /// <summary>
    /// Updates the summary texts right away and sets the window and AppWindow titles to a fixed
    /// string that does not include the filter. Example: ("", 1) gives "Filter: All Photos (1
    /// photo)"; ("Blurry", 1234) gives "1,234 photos", with the N0 group separator taken from the
    /// current culture.
    /// </summary>
    public void UpdateTaskbarFilterStatus(string filterName, int photoCount)
    {
        void applyTitle()
        {
            try
            {
                if (_window != null)
                {
                    _window.Title = "Photo Organizer AI";

                    var hwnd = WindowNative.GetWindowHandle(_window);
                    // When the handle is zero, the AppWindow title is not set.
                    if (hwnd != IntPtr.Zero)
                    {
                        var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(hwnd));
                        if (appWindow != null)
                        {
                            appWindow.Title = "Photo Organizer AI";
                        }
                    }
                }
                else if (App.MainWindow != null)
                {
                    App.MainWindow.Title = "Photo Organizer AI";
                }
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "Updating taskbar title failed.");
            }
        }

        string photoUnit = photoCount == 1 ? "photo" : "photos";
        string displayedFilterName = string.IsNullOrWhiteSpace(filterName) ? "All Photos" : filterName;
        TaskbarTitle = "Photo Organizer AI";
        ActiveFilterDisplayName = displayedFilterName;
        FilteredCountText = $"{photoCount:N0} {photoUnit}";
        ActiveFilterSummaryText = $"Filter: {displayedFilterName} ({photoCount:N0} {photoUnit})";

        // The title change is posted to the dispatcher when one exists; otherwise it runs inline.
        if (_dispatcher != null)
        {
            _dispatcher.TryEnqueue(applyTitle);
        }
        else
        {
            applyTitle();
        }
    }

    public Task? AlbumFilterTaskForTests { get; private set; }

    /// <summary>
    /// Returns without loading when photo is null, no folder is set, or the thumbnail is already
    /// present or marked as loaded. Otherwise the photo loads its own thumbnail through the
    /// thumbnail service at targetSize, which defaults to 512.
    /// </summary>
    private async Task LoadThumbnailAsync(PhotoScore photo, int targetSize = 512)
    {
        if (photo is null || string.IsNullOrEmpty(FolderPath)) return;

        // First check if the VM has it
        if (photo.Thumbnail is not null || photo.ThumbnailLoaded)
            return;

        await photo.LoadThumbnailAsync(_thumbnailService, targetSize);
    }

    // ── Commands ──────────────────────────────────────────────────────────────

    [RelayCommand]
    private void RefreshPage()
    {
        // Reloads the current page from the filtered list; when there are no pages, nothing
        // happens.
        if (TotalPages > 0)
            LoadPage(_currentFilteredList, CurrentPage);
    }

    [RelayCommand]
    private void NextPage()
    {
        // Pages are numbered from 1, so this stops at TotalPages. With pagination off (infinite
        // scroll) the grid has no pages, so this and PrevPage do nothing.
        if (IsCullerPaginationEnabled && CurrentPage < TotalPages)
        {
            CurrentPage++;
            LoadPage(_currentFilteredList, CurrentPage);
        }
    }

    [RelayCommand]
    private void PrevPage()
    {
        // Page 1 is the lower bound, and like NextPage this does nothing while pagination is off.
        if (IsCullerPaginationEnabled && CurrentPage > 1)
        {
            CurrentPage--;
            LoadPage(_currentFilteredList, CurrentPage);
        }
    }

    /// <summary>
    /// The text switches to deselect only when the page is not empty and every photo on it is
    /// selected.
    /// </summary>
    public string SelectAllButtonText =>
        DisplayedPhotos.Count > 0 && DisplayedPhotos.All(p => p.IsSelected) ? "☐ Deselect All on Page" : "☑ Select All on Page";

    [RelayCommand]
    private void SelectAll()
    {
        if (DisplayedPhotos.Count == 0) return;
        // Acts as a toggle for the current page: when every displayed photo is selected they are
        // all deselected, otherwise all are selected. Example: 3 of 4 selected leads to all 4
        // being selected.
        bool allSelected = DisplayedPhotos.All(p => p.IsSelected);
        foreach (var p in DisplayedPhotos) p.IsSelected = !allSelected;
        UpdateSelectionCount();
    }

    [RelayCommand]
    private void SelectNone()
    {
        // Only photos in DisplayedPhotos are cleared; any other photo in _currentFilteredList
        // keeps its selection.
        foreach (var p in DisplayedPhotos) p.IsSelected = false;
        UpdateSelectionCount();
    }

    /// <summary>
    /// Same rule as SelectAllButtonText, but checked over the whole filtered list instead of the
    /// current page.
    /// </summary>
    public string SelectAllGlobalButtonText =>
        _currentFilteredList.Count > 0 && _currentFilteredList.All(p => p.IsSelected) ? "☐ Deselect All (Global)" : "☑ Select All (Global)";
}
