/*
 * Runs a full folder scan as a UI command. It first checks the trial state and the folder, may
 * offer to wipe the profile's caches, and then resets the cancel and pause sources, the progress
 * fields and the photo lists. While not premium it widens the trial scan area, then hands a
 * ScanSettings with that area filter to the scan service on a background thread, reporting
 * throttled progress and a smoothed ETA. After the scan it fills the grid and loads or rebuilds
 * event albums, face identities and albums recovered from the album folder. On cancellation it
 * reloads the saved library; either way the finally block stops the timer, unhooks PhotoScored,
 * leaves scan mode and re-queries CanScan.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using PhotoOrganizerAI.Utilities;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.Versioning;
using WinRT;

namespace PhotoOrganizerAI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The generated ScanCommand runs this only while CanScan allows; uiElement must be a XamlRoot
    /// or a FrameworkElement to host the wipe prompt, and any other value, null included, skips the
    /// prompt so caches are kept.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanScan))]
    private async Task ScanAsync(object? uiElement)
    {
        // The trial gate comes before any state change, so an expired, non-premium profile leaves
        // the current grid and progress untouched.
        if (!IsPremiumSubscribed && IsTrialExpired)
        {
            await ShowTrialUpgradeDialogAsync("Trial Expired", "Your 7-day trial period has ended. Upgrade now for $24.99/one-time to continue scanning and analyzing unlimited photos!");
            return;
        }

        // An empty or missing folder also returns before the cancel and pause sources are
        // replaced.
        if (string.IsNullOrWhiteSpace(FolderPath) || !Directory.Exists(FolderPath))
        {
            StatusText = "Please select a valid folder.";
            return;
        }

        bool wipeCaches = false;
        XamlRoot? root = null;
        if (uiElement is Microsoft.UI.Xaml.XamlRoot explicitRoot)
        {
            root = explicitRoot;
        }
        else if (uiElement is Microsoft.UI.Xaml.FrameworkElement fe)
        {
            root = fe.XamlRoot;
        }

        // Without a root there is no prompt, so wipeCaches stays false and existing caches are
        // preserved.
        if (root != null)
        {
            try
            {
                var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
                {
                    Title = "All backed up ? Wiping all old db caches!",
                    Content = "Would you like to wipe all old database caches before scanning?\n\n• Select 'Yes' Fresh Scan, Remove all DBs.\n• Select 'No' Preserve existing db",
                    PrimaryButtonText = "Yes",
                    CloseButtonText = "No",
                    DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close,
                    XamlRoot = root
                };

                var res = await dialog.ShowAsync();
                // Only the primary "Yes" button wipes; closing the dialog or pressing Enter picks
                // the default Close button, which means "No".
                if (res == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
                {
                    wipeCaches = true;
                }
            }
            catch (Exception ex)
            {
                // A failure to show the dialog is treated as "No" and the scan continues.
                _logger.LogWarning(ex, "Notice: ContentDialog for wiping caches could not be displayed, proceeding with upgrade as necessary.");
            }
        }

        // Setting ForceRescan along with clearing the checkpoint keeps the resume branch below
        // from restoring counts of a library that no longer exists.
        if (wipeCaches)
        {
            StatusText = "Wiping all old database caches for profile...";
            await _cacheService.WipeProfileCachesAsync();
            ResetWorkspaceCollections();
            _settingsService?.ClearActiveScanCheckpoint();
            ForceRescan = true;
        }

        // Cancel any previous scan
        _scanCts?.Cancel();
        // The previous source is cancelled before being replaced, so an earlier scan still running
        // stops at its next token check.
        _scanCts = new CancellationTokenSource();
        var ct = _scanCts.Token;

        // Reset pause token
        _scanPts = new PauseTokenSource();
        // The pause UI is put back to its running state to match the fresh PauseTokenSource.
        IsScanPaused = false;
        PauseScanButtonText = "Pause";
        PauseScanGlyph = "\uE769";
        PauseScanButtonToolTip = "Pause Scanning";

        IsScanning = true;
        HasResults = false;

        // Check for partial resumable scan checkpoint in settings
        var pending = _settingsService?.GetActiveScanCheckpoint();
        // Resume only for the same folder (case-insensitive), without a forced rescan and with
        // positive counts; for 250 of 1,000 files ScanProgress is 25.0 and ProgressPercent is
        // Floor(2.5) × 10 = 20.
        if (pending != null && string.Equals(pending.FolderPath, FolderPath, StringComparison.OrdinalIgnoreCase) && !ForceRescan && pending.TotalFiles > 0 && pending.ScannedFiles > 0)
        {
            ScanCurrentCount = pending.ScannedFiles;
            ScanTotalCount = pending.TotalFiles;
            ScanProgress = ((double)pending.ScannedFiles / pending.TotalFiles) * 100.0;
            ProgressPercent = (int)(Math.Floor(ScanProgress / 10.0) * 10.0);
            ScanStage = "Resuming scan…";
            ScanProgressText = $"Resuming scan  ·  {pending.ScannedFiles:N0} / {pending.TotalFiles:N0}";
        }
        else
        {
            ScanProgress = 0;
            ProgressPercent = 0;
            ScanCurrentCount = 0;
            ScanTotalCount = 0;
            ScanStage = "Starting scan…";
            ScanProgressText = "Starting scan…";
        }
        StatusText = $"Scanning {Path.GetFileName(FolderPath)}…";
        // Cleared under _allPhotosLock, the same lock that guards the assignment of the scan
        // result further down.
        lock (_allPhotosLock) { _allPhotosList.Clear(); }
        Photos.Clear();
        DisplayedPhotos.Clear();
        // The ETA below stays zero until _scannedCount passes 3.
        _scannedCount = 0;

        // A library folder outside every allowed folder (restored at start, or another profile's library)
        // gets the trial scan area BrowseFolderAsync gives it: that folder added, the last two years.
        // Folders are compared without a trailing separator, so "E:\" covers "E:\DCIM\a.jpg".
        bool InArea(string path) => _premiumFolders.Any(f => path.StartsWith(
            f.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        // The folder gets a trailing separator so it matches its own entry: "E:\Photos" becomes
        // "E:\Photos\", which starts with the trimmed entry "E:\Photos" plus "\". A folder outside
        // every entry is added, and the date window is reset to today minus two years through
        // today for all allowed folders.
        if (!IsPremiumSubscribed && !InArea(FolderPath + Path.DirectorySeparatorChar))
        {
            _premiumFolders.Add(FolderPath);
            _premiumFrom = DateTime.Today.AddYears(-2);
            _premiumTo = DateTime.Today;
        }

        // UseGpu is always true here, and the cast of FaceDetectionMaxImageSize to int drops any
        // fraction.
        var settings = new ScanSettings
        {
            FolderPath = FolderPath, UseGpu = true, ForceRescan = ForceRescan,
            EnableFaceDetection = EnableFaceDetection, FaceMatchThreshold = FaceMatchThreshold,
            FaceDetectionMaxImageSize = (int)FaceDetectionMaxImageSize,
            EnableDuplicateDetection = EnableDuplicateDetection,
            EnableSimilarityDetection = EnableSimilarityDetection,
            DuplicateThreshold = DuplicateThreshold,
            SimilarityThreshold = SimilarityThreshold,
            IsCullerPaginationEnabled = IsCullerPaginationEnabled,
            // The trial scan area BrowseFolderAsync set: while not premium, only photos in the
            // allowed folders taken inside _premiumFrom…_premiumTo are scanned.
            ScanArea = IsPremiumSubscribed ? null : p =>
            {
                // The taken date as the scan read it (EXIF, else the file's write time in UTC), as a local day.
                var day = (p.DateTaken.Kind == DateTimeKind.Utc ? p.DateTaken.ToLocalTime() : p.DateTaken).Date;
                // Both ends are inclusive and both are midnight dates, so a photo taken any time
                // today still passes, and the path must also lie under an allowed folder.
                return day >= _premiumFrom && day <= _premiumTo
                    && InArea(p.FilePath);
            }
        };

        // Start ETA timer
        long scanStartTick = Environment.TickCount64;
        // activeElapsedMs counts only unpaused time; the timer lambda captures these locals and
        // updates them across ticks.
        long activeElapsedMs = 0;
        long lastActiveTick = Environment.TickCount64;
        ScanTimeElapsedText = "Time Elapsed: 00:00:00";
        DispatcherTimer? scanTimer = null;
        try
        {
            scanTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Each tick adds the time since the last tick only while not paused, but
            // lastActiveTick always moves forward, so a paused stretch is dropped rather than
            // added later; with a null _dispatcher the text is never updated.
            scanTimer.Tick += (s, e) =>
            {
                _ = _dispatcher?.TryEnqueue(() =>
                {
                    long now = Environment.TickCount64;
                    if (!IsScanPaused)
                    {
                        activeElapsedMs += (now - lastActiveTick);
                    }
                    lastActiveTick = now;

                    TimeSpan elapsed = TimeSpan.FromMilliseconds(activeElapsedMs);
                    ScanTimeElapsedText = $"Time Elapsed: {elapsed:hh\\:mm\\:ss}";
                });
            };
            scanTimer.Start();
        }
        catch (Exception ex)
        {
            // Creating the timer can fail without a UI thread; the scan then runs with no live
            // elapsed time.
            _logger.LogTrace(ex, "DispatcherTimer initialization skipped (test/non-UI environment).");
        }

        // Progress<T> posts the callback to the context captured here, so the property updates run
        // on the calling UI thread.
        var progress = new Progress<ScanProgress>(p =>
        {
            // Current is the 1-based file in progress, so processedIdx counts finished files; with
            // Total 1,000 and Current 251, the percent is 25, and an update happens only when its
            // tens digit passes the last one (2 > 1) or the stage changes. Current 260 then gives
            // 2 == 2 and is skipped, and the 100L keeps the product from overflowing int.
            int processedIdx = p.Current > 0 ? p.Current - 1 : 0;
            int processedPercent = p.Total > 0 ? (int)(processedIdx * 100L / p.Total) : 0;
            if (processedPercent / 10 > _lastReportedThumbnail / 10 || p.Stage != _lastReportedStage)
            {
                _lastReportedThumbnail = processedPercent;
                _lastReportedStage = p.Stage;
                ScanStage = p.Stage;
                ScanFile = p.CurrentFile;
                ScanCurrentCount = p.Current > 0 ? Math.Max(0, p.Current - 1) : 0;
                ScanTotalCount = p.Total;

                // Calculate ETA
                double newETA = 0;
                // The rate is files per active second: 300 files in 60,000 ms is 5 per second, so
                // with Total 1,000 the 700 remaining files give 140 seconds.
                if (_scannedCount > 3 && processedIdx > 0 && activeElapsedMs > 0)
                {
                    double rate = processedIdx / (activeElapsedMs / 1000.0);
                    if (rate > 0)
                    {
                        int remaining = p.Total - processedIdx;
                        newETA = remaining / rate;
                    }
                }

                // Smooth the ETA with exponential moving average
                if (_smoothedETA < 1)
                    _smoothedETA = newETA;
                else
                    _smoothedETA = 0.6 * newETA + 0.4 * _smoothedETA;
                ETARemaining = _smoothedETA;

                // Uses the same finished count as ScanCurrentCount; ProgressPercent is floored to
                // whole tens, so 37.5 shows 30.
                ScanProgress = p.Total > 0 ? ((double)Math.Max(0, p.Current - 1) / p.Total) * 100 : 0;
                ProgressPercent = (int)(Math.Floor(ScanProgress / 10) * 10);
                ScanProgressText = $"{ScanStage}  ·  {ScanCurrentCount:N0} / {ScanTotalCount:N0}";
                StatusText = $"{ScanStage}  ·  {ScanCurrentCount:N0} of {ScanTotalCount:N0}";
            }
        });

        // Subscribed per scan and removed in finally, so repeated scans do not stack handlers.
        _scanService.PhotoScored += OnPhotoScored;
        // Stays -1 for the first ApplyFilter call; a real token comes from BeginProgress after the
        // album work.
        int scanGridToken = -1;

        try
        {
            // Paired with ExitScanMode in finally, which runs on success, cancellation and error
            // alike.
            _thumbnailService.EnterScanMode();
            var pauseToken = _scanPts.Token;

            // Run scan on background thread
            var photos = await Task.Run(() => _scanService.ScanFolderAsync(settings, progress, ct, pauseToken));

            List<PhotoScore> finalResult = photos;

            // Enforce 5,000-photo hard pagination/caution if non-premium trial mode
            if (!IsPremiumSubscribed && finalResult.Count > 5000)
            {
                finalResult = finalResult.Take(5000).ToList();
                _ = ShowTrialUpgradeDialogAsync("Trial Limit Reached", "Your directory contains more than 5,000 photos. In trial mode, only the first 5,000 photos are analyzed and loaded. Upgrade now for $24.99/one-time to unlock unrestricted access!");
            }

            // The list and TotalPhotos are set together under the lock so readers never see one
            // without the other.
            lock (_allPhotosLock)
            {
                _allPhotosList = finalResult;
                TotalPhotos = finalResult.Count;
            }

            await RunOnUiAsync(() =>
            {
                // Populate the Photos grid with the scanned results
                Photos = new ObservableCollection<PhotoScore>(_allPhotosList);
                HasResults = _allPhotosList.Count > 0;
                ApplyFilter(scanGridToken);

                return Task.CompletedTask;
            });

            if (EnableFaceDetection)
            {
                _faceRecognitionService?.TriggerBackgroundClustering();
            }

            // The final time is wall-clock time since scanStartTick, so unlike the live counter it
            // includes paused time.
            if (scanTimer != null)
            {
                scanTimer.Stop();
            }
            var ts = TimeSpan.FromMilliseconds(Environment.TickCount64 - scanStartTick);
            ScanTimeElapsedText = $"Time Elapsed: {ts:hh\\:mm\\:ss}";
            // The quarantine message needs both a non-empty file list and a quarantine directory.
            if (_scanService.LastQuarantinedFiles.Count > 0 && !string.IsNullOrEmpty(_scanService.LastQuarantineDirectory))
            {
                StatusText = $" {finalResult.Count} Photos scanned in {ts.TotalSeconds:F0}s ({_scanService.LastQuarantinedFiles.Count} damaged/unsupported files quarantined to _DamagedOrUnsupported_Photos)";
                _activityLogService.LogAction($"⚠️ Quarantined {_scanService.LastQuarantinedFiles.Count} damaged or unsupported files to {_scanService.LastQuarantineDirectory}", StatusSeverity.Warning);
            }
            else
            {
                StatusText = $" {finalResult.Count} Photos successfully scanned in {ts.TotalSeconds:F0} Seconds";
            }

            // Load cached albums and organize new events if needed
            UpdateProgress(0, "Stage 5/6: Loading cached event albums...");
            // Cached albums are loaded first; clustering runs only when there are none or when
            // more photos were scanned than the albums hold, as with 1,200 photos against 1,000.
            await LoadCachedAlbumsAsync();

            int totalAlbumPhotos = EventAlbums.Sum(a => a.TotalPhotosCount);
            if (EventAlbums.Count == 0 || finalResult.Count > totalAlbumPhotos)
            {
                if (finalResult.Count > 0)
                {
                    UpdateProgress(0, "Stage 5/6: Organizing spatiotemporal event albums & computing geo-fences...");
                    StatusText = $"Stage 5/6: Organizing spatiotemporal & multi-modal event albums for {finalResult.Count:N0} photos…";
                    await AutoClusterSpatiotemporalEventsAsync(finalResult, ct, pauseToken);
                }
            }

            if (EnableFaceDetection)
            {
                UpdateProgress(0, "Stage 6/6: Loading face identities...");
                await LoadFaceIdentitiesAsync();
                _faceRecognitionService?.TriggerBackgroundClustering();
            }

            // Scan EventAlbumFolderPath directory for missing albums
            if (!string.IsNullOrEmpty(EventAlbumFolderPath) && Directory.Exists(EventAlbumFolderPath))
            {
                // Subfolders of the album folder that no album is named after become "Imported"
                // albums. The folder, the names and the photo list are copied first so the
                // background task does not read view-model state.
                try
                {
                    string eventFolderCopy = EventAlbumFolderPath;
                    var existingAlbumNames = new HashSet<string>(EventAlbums.Select(a => a.Name), StringComparer.OrdinalIgnoreCase);
                    var photosListSnapshot = _allPhotosList.ToList();

                    var newlyFoundAlbums = await Task.Run(() =>
                    {
                        var albums = new List<EventAlbum>();
                        var subdirs = Directory.GetDirectories(eventFolderCopy);
                        foreach (var sub in subdirs)
                        {
                            var dirName = Path.GetFileName(sub);
                            // Album names are compared case-insensitively, so "Trip" and "trip"
                            // count as the same album.
                            if (existingAlbumNames.Contains(dirName)) continue;

                            var files = Directory.GetFiles(sub)
                                .Where(p => ScanSettings.DefaultExtensions.Contains(Path.GetExtension(p).ToLowerInvariant()))
                                .ToList();

                            // The separator suffix keeps "Trip2\a.jpg" from matching the subfolder
                            // "Trip", while still matching photos at any depth below it.
                            var matched = photosListSnapshot.Where(p => p.FilePath.StartsWith(sub + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                                                                      p.FilePath.Equals(sub, StringComparison.OrdinalIgnoreCase))
                                                         .ToList();

                            // Directory.GetFiles without options lists only the subfolder's own
                            // files, so an album is made when that level has images or when
                            // scanned photos lie anywhere below it; the thumbnail prefers a
                            // scanned photo.
                            if (files.Count > 0 || matched.Count > 0)
                            {
                                // files holds only ScanSettings.DefaultExtensions, which lists no video type.
                                int videoCount = 0;

                                var album = new EventAlbum
                                {
                                    Name = dirName,
                                    DominantLocationName = "Imported",
                                    StartDate = DateTime.Now,
                                    EndDate = DateTime.Now,
                                    Photos = new ObservableCollection<PhotoScore>(matched),
                                    VideoCount = videoCount,
                                    ThumbnailPath = matched.FirstOrDefault()?.FilePath ?? files.FirstOrDefault()
                                };
                                albums.Add(album);
                            }
                        }
                        return albums;
                    });

                    if (newlyFoundAlbums.Count > 0)
                    {
                        await RunOnUiAsync(() =>
                        {
                            foreach (var newAlbum in newlyFoundAlbums)
                            {
                                // Checked again on the UI thread because EventAlbums can change
                                // after the name set was taken.
                                if (!EventAlbums.Any(a => a.Name.Equals(newAlbum.Name, StringComparison.OrdinalIgnoreCase)))
                                {
                                    EventAlbums.Add(newAlbum);
                                }
                            }

                            return Task.CompletedTask;
                        });

                        UpdateProgress(0, "Updating database with restored albums...");
                        // A failed save is only logged; the recovered albums stay in memory for
                        // this session.
                        List<EventAlbum> albumSnapshot = CloneAlbumsSnapshot();
                        try
                        {
                            await _cacheService.SaveAlbumsAsync(FolderPath, albumSnapshot);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Failed to save auto-recreated albums.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error scanning EventAlbumFolderPath for missing albums.");
                }
            }

            // Log top results
            if (_logger.IsEnabled(LogLevel.Information))
            {
                // The IsEnabled check skips building the top-ten string when Information is off.
                try
                {
                    var top10 = finalResult.Take(10).Select(p => $"{p.FileName}:{p.OverallScore:F0}");
                    _logger.LogInformation("Scan complete: {Count} photos. Top: {Top}",
                        finalResult.Count, string.Join(",", top10));
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to format top scan results log line.");
                }
            }

            // Update Map markers & Global Portfolio Stats dashboard
            UpdateMapPhotosAsync();
            // The activity history is cleared after this, which also removes the quarantine
            // warning logged above.
            UpdateGlobalStats();

            // Clear runtime scan action logs on successful folder scan completion to keep UI fresh
            _activityLogService?.ClearHistory();

            // Pre-generate thumbnails in background
            _ = Task.Run(() => _thumbnailService.PreloadAllThumbnailsAsync());

            // Build the photo grid
            scanGridToken = BeginProgress("Building Photo Grid", $"Preparing {finalResult.Count:N0} photos...", true);
            // Awaiting the delay lets the UI render the progress indicator before the grid is
            // rebuilt.
            await Task.Delay(30);
            // The grid is rebuilt from finalResult, this time with the real progress token.
            Photos = new ObservableCollection<PhotoScore>(finalResult);
            HasResults = finalResult.Count > 0;
            ApplyFilter(scanGridToken);
        }
        catch (OperationCanceledException)
        {
            // The lists were cleared when the scan started: the grid shows the library as it is saved.
            await AutoLoadCacheAsync(settings.FolderPath);
            StatusText = "Scan cancelled.";
        }
        catch (Exception ex)
        {
            // Other errors leave the lists as far as they got before the failure and show the
            // message in StatusText.
            _logger.LogError(ex, "Scan error");
            StatusText = $"Error: {ex.Message}";
        }
        finally
        {
            // The timer is stopped here as well because an exception can skip the stop above.
            if (scanTimer != null)
            {
                scanTimer.Stop();
            }
            _scanService.PhotoScored -= OnPhotoScored;
            IsScanning = false;
            _thumbnailService.ExitScanMode();
            // NotifyCanExecuteChanged is queued on the dispatcher so ScanCommand re-reads CanScan
            // after IsScanning turns false.
            _dispatcher?.TryEnqueue(() =>
            {
                ScanCommand.NotifyCanExecuteChanged();
            });
        }
    }
}
