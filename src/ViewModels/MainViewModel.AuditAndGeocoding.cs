/*
 * Supports photo scanning, cleanup of photos missing from albums, and background location lookup.
 * The nested state object fills in each photo's size, fallback score and perceptual hash in place.
 * It collects photos into a path-deduplicated pool and matches hashes against on-disk hashes,
 * first exactly and then through buckets keyed by the top 16 bits. The delete and move helpers act
 * on files first; their matching Remove methods then drop every listed path from
 * MissingFromAlbumsPhotos and set the status text. The endless geocoding loop resolves one photo
 * at a time under _allPhotosLock, copies the name to nearby unresolved photos, and discards the
 * batch if the active profile changes midway.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenCvSharp;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Windows.Storage.Pickers;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using PhotoOrganizerAI.Utilities;

namespace PhotoOrganizerAI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private sealed partial class PhotoAnalysisState(MainViewModel owner)
    {
        /// <summary>
        /// Incremented with Interlocked in AnalyzePhoto, so photos can be analysed from several
        /// threads; totalUnscanned is the progress denominator and needs setting before the first
        /// call.
        /// </summary>
        internal int processedCount;
        internal int totalUnscanned;
        internal readonly List<PhotoScore> analysisPool = new();
        /// <summary>
        /// Companion to analysisPool: the set rejects repeated paths case-insensitively, while the
        /// list keeps insertion order.
        /// </summary>
        internal readonly HashSet<string> poolSet = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Paths listed here are excluded by every IsUnprocessed predicate below.
        /// </summary>
        internal readonly HashSet<string> processed = new(StringComparer.OrdinalIgnoreCase);
        internal HashSet<ulong> diskExactHashes = new();
        /// <summary>
        /// Keyed by the top 16 bits of each disk hash, so MatchesDiskHash only runs similarity
        /// checks within one bucket.
        /// </summary>
        internal Dictionary<ulong, List<ulong>> diskHashBuckets = new();
        /// <summary>
        /// Paths present here get a +2 bonus in GetSelectionScore.
        /// </summary>
        internal Dictionary<string, PhotoScore> albumPathMap = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Fills in only the values that are still missing, so calling it again on an analysed
        /// photo changes nothing except the progress count.
        /// </summary>
        internal void AnalyzePhoto(PhotoScore p)
        {
            // If the size can't be read, the failure is only trace-logged and the size stays at or
            // below zero.
            if (p.FileSizeBytes <= 0 && File.Exists(p.FilePath))
            {
                try
                {
                    p.FileSizeBytes = new FileInfo(p.FilePath).Length;
                }
                catch (Exception ex)
                {
                    owner._logger?.LogTrace(ex, "Could not query FileInfo length for {File}", p.FilePath);
                }
            }

            // Fallback score from file size alone: 3 MB gives 50 + min(30, 15) = 65, 6 MB or more
            // caps at 80, and a zero size gives 50.
            if (p.OverallScore <= 0)
            {
                double sizeMb = p.FileSizeBytes / (1024d * 1024d);
                p.SharpnessScore = Math.Clamp(50d + Math.Min(30d, sizeMb * 5d), 10d, 95d);
                p.FocusScore = p.SharpnessScore;
                p.OverallScore = p.SharpnessScore;
            }

            if (p.PerceptualHash == 0UL && File.Exists(p.FilePath))
            {
                // Blocks on the async loader to get a decoded Mat; the hash is set only when
                // decoding succeeds and a GPU service exists, otherwise it stays 0 and a later
                // call tries again.
                try
                {
                    using Mat mat = ImageDecoder.LoadAccelerated1024MatAsync(p.FilePath, null, 128, 0).GetAwaiter().GetResult().Item1;
                    if (mat != null && !mat.Empty() && owner._gpu != null)
                    {
                        p.PerceptualHash = owner._gpu.ComputePerceptualHash(mat);
                    }
                }
                catch (Exception ex)
                {
                    owner._logger?.LogTrace(ex, "pHash computation skipped for {Path}", p.FilePath);
                }
            }

            int done = Interlocked.Increment(ref processedCount);
            // Reports progress every 32 photos and on the last one, mapping into the 10–55 range:
            // 64 of 128 gives 10 + 0.5 × 45 = 32.5.
            if (done % 32 == 0 || done == totalUnscanned)
            {
                double progress = 10d + (double)done / totalUnscanned * 45d;
                owner.UpdateProgress(progress, $"Analyzing photo {done} of {totalUnscanned}", $"{p.FileName} · Score: {p.OverallScore:F0} · pHash: {p.PerceptualHash:X16}");
            }
        }

        internal void AddToPool(PhotoScore p)
        {
            // Empty paths are ignored, and for duplicate paths only the first PhotoScore is kept.
            if (!string.IsNullOrEmpty(p.FilePath) && poolSet.Add(p.FilePath))
            {
                analysisPool.Add(p);
            }
        }

        internal bool MatchesDiskHash(ulong hash)
        {
            if (diskExactHashes.Contains(hash))
            {
                return true;
            }

            // Keeps the top 16 bits, e.g. 0xABCD1234… becomes 0xABCD000000000000; a near match
            // that differs in those bits lands in another bucket and isn't compared.
            ulong bucketKey = hash & 0xFFFF000000000000UL;
            if (diskHashBuckets.TryGetValue(bucketKey, out var bucket))
            {
                for (int i = 0; i < bucket.Count; i++)
                {
                    // Any bucket entry scoring at least 0.88 counts as a match, and the search
                    // stops there.
                    if (GpuAccelerationService.HashSimilarity(hash, bucket[i]) >= 0.88)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A size of zero or less marks a photo whose size could not be read, so it is left out.
        /// </summary>
        internal bool IsUnprocessedWithSize(PhotoScore p) => !processed.Contains(p.FilePath) && p.FileSizeBytes > 0;

        internal bool IsUnprocessedWithHash(PhotoScore p) => !processed.Contains(p.FilePath) && p.PerceptualHash != 0UL;

        internal bool IsUnprocessedHashed(PhotoScore p) => !processed.Contains(p.FilePath) && p.PerceptualHash != 0UL;

        internal bool IsUnprocessed(PhotoScore p) => !processed.Contains(p.FilePath);

        /// <summary>
        /// Example: a photo with value 7.5 whose path is in albumPathMap scores 9.5.
        /// </summary>
        internal double GetSelectionScore(PhotoScore p) => albumPathMap.ContainsKey(p.FilePath) ? p.PhotoValueScore + 2d : p.PhotoValueScore;
    }

    /// <summary>
    /// Counts only files that existed and were deleted; failures are logged and skipped, yet
    /// progress is still reported for every item. An empty list returns 0 with no progress calls.
    /// </summary>
    private int DeleteMissingPhotosFromDisk(List<AuditClusterItem> items)
    {
        int deleted = 0;
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            try
            {
                if (File.Exists(item.FilePath))
                {
                    File.Delete(item.FilePath);
                    deleted++;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed deleting missing file: {File}", item.FilePath);
            }

            // Using i + 1 makes the last item report exactly 100.
            double progress = (double)(i + 1) / items.Count * 100d;
            UpdateProgress(progress, $"Deleting missing photo {i + 1} of {items.Count}", $"{item.FileName} · Deleted from disk");
        }
        return deleted;
    }

    private void RemoveDeletedMissingPhotos(List<AuditClusterItem> items, int deleted)
    {
        // Every listed path is removed from the collection, whether or not its file was deleted;
        // the count is used only in the status text.
        var paths = new HashSet<string>(items.Select(i => i.FilePath), StringComparer.OrdinalIgnoreCase);
        // ToList snapshots the matches first, because removing from the collection while
        // enumerating it would throw.
        foreach (var photo in MissingFromAlbumsPhotos.Where(p => paths.Contains(p.FilePath)).ToList())
        {
            MissingFromAlbumsPhotos.Remove(photo);
        }
        StatusText = $"🗑️ Deleted {deleted} missing photos from disk.";
    }

    /// <summary>
    /// Moves files into destinationFolder under their own names, counting only successful moves.
    /// </summary>
    private int MoveMissingPhotosToFolder(List<AuditClusterItem> items, string destinationFolder)
    {
        int moved = 0;
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            try
            {
                if (File.Exists(item.FilePath))
                {
                    string destination = Path.Combine(destinationFolder, Path.GetFileName(item.FilePath));
                    // On a name clash the file gets a suffix of _ plus the local date and time to
                    // the millisecond; if that name also exists, File.Move throws and the item is
                    // logged and skipped.
                    if (File.Exists(destination))
                    {
                        string name = Path.GetFileNameWithoutExtension(item.FilePath);
                        string extension = Path.GetExtension(item.FilePath);
                        destination = Path.Combine(destinationFolder, $"{name}_{DateTime.Now:yyyyMMdd_HHmmssfff}{extension}");
                    }
                    File.Move(item.FilePath, destination);
                    moved++;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed moving file {File} to {Dest}", item.FilePath, destinationFolder);
            }

            double progress = (double)(i + 1) / items.Count * 100d;
            UpdateProgress(progress, $"Moving photo {i + 1} of {items.Count}", $"{item.FileName} · Moved to {Path.GetFileName(destinationFolder)}");
        }
        return moved;
    }

    private void RemoveMovedMissingPhotos(List<AuditClusterItem> items, string destinationFolder, int moved)
    {
        // As with deletion, all listed paths leave the collection whether or not the move
        // succeeded.
        var paths = new HashSet<string>(items.Select(i => i.FilePath), StringComparer.OrdinalIgnoreCase);
        foreach (var photo in MissingFromAlbumsPhotos.Where(p => paths.Contains(p.FilePath)).ToList())
        {
            MissingFromAlbumsPhotos.Remove(photo);
        }
        StatusText = $"📦 Moved {moved} photos to '{Path.GetFileName(destinationFolder)}'.";
    }

    [RelayCommand]
    private async Task AuditExternalFolderAsync()
    {
        try
        {
            var folderPicker = new FolderPicker();
            folderPicker.FileTypeFilter.Add("*");

            // Desktop pickers must be tied to a window handle; with no main window the picker is
            // used uninitialised.
            nint hwnd = App.MainWindow != null ? WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow) : IntPtr.Zero;
            if (hwnd != IntPtr.Zero)
            {
                WinRT.Interop.InitializeWithWindow.Initialize(folderPicker, hwnd);
            }

            // Cancelling returns null, which leaves everything unchanged; otherwise the string
            // overload audits the chosen path.
            var folder = await folderPicker.PickSingleFolderAsync();
            if (folder != null)
            {
                await AuditExternalFolderAsync(folder.Path);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error picking folder for audit");
            StatusText = $"Audit error: {ex.Message}";
        }
    }

    /// <summary>
    /// Never returns; each pass picks one target, resolves it, and applies the result to nearby
    /// photos.
    /// </summary>
    private async Task BackgroundGeocodingLoopAsync()
    {
        while (true)
        {
            try
            {
                await Task.Delay(100);

                // The profile is captured here and checked three times, so results from before a
                // profile switch never reach the new profile's photos or cache.
                int activeProfileAtStart = CurrentProfileId;
                PhotoScore? target = null;
                lock (_allPhotosLock)
                {
                    // The selected photo goes first, so what the user is viewing resolves before
                    // the rest of the list.
                    if (SelectedPhoto != null && NeedsGeocoding(SelectedPhoto))
                    {
                        target = SelectedPhoto;
                    }
                    else
                    {
                        target = _allPhotosList.FirstOrDefault(NeedsGeocoding);
                    }
                }

                // When idle, the busy flag is cleared and the task item removed, then the loop
                // waits 2 seconds rather than 100 ms.
                if (target == null)
                {
                    RunOnUi(() => IsGeocoding = false);
                    if (_geocodeTask != null)
                    {
                        var taskToRemove = _geocodeTask;
                        _geocodeTask = null;
                        RunOnUi(() => BackgroundTasks.Remove(taskToRemove));
                    }
                    await Task.Delay(2000);
                    continue;
                }

                if (CurrentProfileId != activeProfileAtStart || _cacheService.ActiveProfileId != activeProfileAtStart)
                {
                    continue;
                }

                RunOnUi(() => IsGeocoding = true);
                // Creates one background task item per busy stretch; it is reused until the loop
                // goes idle.
                if (_geocodeTask == null)
                {
                    _geocodeTask = new BackgroundTaskItem
                    {
                        Name = "Updating Location Information",
                        Description = "Reverse geocoding GPS coordinates",
                        IsIndeterminate = true
                    };
                    RunOnUi(() => BackgroundTasks.Add(_geocodeTask));
                }

                // The coordinates were checked through NeedsGeocoding when the target was picked.
                string loc = await _locationService.GetLocationNameAsync(target.Latitude.Value, target.Longitude.Value, CancellationToken.None);

                if (CurrentProfileId != activeProfileAtStart || _cacheService.ActiveProfileId != activeProfileAtStart)
                {
                    _logger.LogInformation("Background geocode batch discarded: profile switched from {OldProfile} to {NewProfile}.", activeProfileAtStart, CurrentProfileId);
                    continue;
                }

                List<PhotoScore> nearbyPhotos;
                lock (_allPhotosLock)
                {
                    // Nearby means within 0.005 degrees on both axes: a photo at 48.8600 against a
                    // target at 48.8566 differs by 0.0034 and is included.
                    nearbyPhotos = _allPhotosList.Where(p => IsNearbyUnresolvedPhoto(p, target)).ToList();
                }
                // The target is added separately in case IsMissingLocation excludes it.
                if (!nearbyPhotos.Contains(target))
                {
                    nearbyPhotos.Add(target);
                }

                if (CurrentProfileId != activeProfileAtStart || _cacheService.ActiveProfileId != activeProfileAtStart)
                {
                    _logger.LogInformation("Background geocode batch discarded: profile switched from {OldProfile} to {NewProfile}.", activeProfileAtStart, CurrentProfileId);
                    continue;
                }

                // An empty result is stored as "Unresolved" in both the photos and the cache, so
                // the lookup is not repeated after a restart.
                if (!string.IsNullOrEmpty(loc))
                {
                    foreach (var photo in nearbyPhotos)
                    {
                        var p = photo;
                        RunOnUi(() => p.LocationName = loc);
                    }
                    // UI objects are updated on the UI thread, while the cache is written in one
                    // bulk call for the whole group.
                    await _cacheService.UpdatePhotoLocationsBulkAsync(nearbyPhotos.Select(p => p.FilePath), loc);
                    UpdateGlobalStats();

                    if (AutoWriteLocationToExif)
                    {
                        var photosToWrite = nearbyPhotos.ToList();
                        // Metadata writing runs fire-and-forget on a copy of the list, with the
                        // captured profile passed along.
                        _ = Task.Run(() => WriteLocationMetadataAsync(photosToWrite, loc, activeProfileAtStart));
                    }
                }
                else
                {
                    foreach (var photo in nearbyPhotos)
                    {
                        var p = photo;
                        RunOnUi(() => p.LocationName = "Unresolved");
                    }
                    await _cacheService.UpdatePhotoLocationsBulkAsync(nearbyPhotos.Select(p => p.FilePath), "Unresolved");
                }
            }
            catch (Exception ex)
            {
                // Errors end only the current pass; the loop carries on after the next delay.
                _logger.LogWarning(ex, "Background geocoding loop encountered an error.");
            }
        }
    }

    // "Unresolved" is not included, so a failed lookup is not picked again.
    private static bool NeedsGeocoding(PhotoScore p) => HasCoordinates(p) && string.IsNullOrEmpty(p.LocationName);

    /// <summary>
    /// Compares a square in degrees, not a distance, and assumes both photos have coordinates.
    /// </summary>
    private static bool IsNearbyUnresolvedPhoto(PhotoScore p, PhotoScore target) =>
        IsMissingLocation(p) && Math.Abs(p.Latitude!.Value - target.Latitude!.Value) < 0.005 && Math.Abs(p.Longitude!.Value - target.Longitude!.Value) < 0.005;

    [RelayCommand]
    private async Task BrowseClusteredDuplicatesTargetAsync()
    {
        try
        {
            var filePicker = new FileOpenPicker();
            // Lists common image and camera raw extensions, with "*" added afterwards so any file
            // can be picked.
            foreach (var extension in new[] { ".jpg", ".jpeg", ".png", ".webp", ".heic", ".heif", ".bmp", ".tiff", ".tif", ".dng", ".cr2", ".cr3", ".nef", ".arw", ".rw2", ".orf", ".pef", ".raf" })
            {
                filePicker.FileTypeFilter.Add(extension);
            }
            filePicker.FileTypeFilter.Add("*");

            nint hwnd = App.MainWindow != null ? WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow) : IntPtr.Zero;
            if (hwnd != IntPtr.Zero)
            {
                WinRT.Interop.InitializeWithWindow.Initialize(filePicker, hwnd);
            }

            var file = await filePicker.PickSingleFileAsync();
            if (file != null)
            {
                // Only stores the chosen path; no analysis runs here.
                ClusteredDuplicatesTargetPath = file.Path;
                StatusText = $"Selected file: {file.Name}";
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error picking file for clustered duplicates analyzer");
            StatusText = $"File picker error: {ex.Message}";
        }
    }
}
