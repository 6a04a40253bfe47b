/*
 * Cleans up photos in the Missing audit category and marks duplicates by a folder rule. The
 * combined clean-up runs three phases in a fixed order: swap better copies into albums, delete
 * lower-quality exact-named copies, then delete same-hash copies. It runs under a progress token
 * and refreshes album views on the dispatcher afterwards. The exact-named delete compares each
 * Missing item with the best-scoring photo of the same name, taken from a library snapshot copied
 * under _allPhotosLock. The folder rule walks duplicate groups on a worker thread, marks matching
 * members as Duplicate, queues each change for the cache service, and then reapplies the UI
 * filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using PhotoOrganizerAI.Models;
using Microsoft.UI.Dispatching;

namespace PhotoOrganizerAI.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Returns how many files the delete routine reports removed, or 0 when groups is null or
    /// nothing qualifies.
    /// </summary>
    public async Task<int> DeleteLowerQualityExactNamedInMissingAsync(IEnumerable<AuditClusterGroup> groups)
    {
        if (groups == null) return 0;

        // The snapshot is copied inside the lock so later filtering never touches the shared list;
        // it falls back to Photos when _allPhotosList is empty and leaves out deleted photos.
        List<PhotoScore> allPool;
        lock (_allPhotosLock)
        {
            allPool = (_allPhotosList.Count > 0 ? _allPhotosList.ToList() : Photos.ToList()).Where(p => !p.IsDeleted).ToList();
        }

        // Map filenames to maximum score replica in the entire library
        var bestScoreMap = new Dictionary<string, PhotoScore>(StringComparer.OrdinalIgnoreCase);
        // Name comparison ignores case, and a strict > keeps the first photo seen on a tie. For
        // example, "IMG_1.jpg" at 7.2 and "img_1.JPG" at 8.0 leave the 8.0 copy in the map.
        foreach (var p in allPool)
        {
            if (string.IsNullOrEmpty(p.FileName)) continue;
            if (!bestScoreMap.TryGetValue(p.FileName, out var existing) || p.OverallScore > existing.OverallScore)
            {
                bestScoreMap[p.FileName] = p;
            }
        }

        var toDelete = new List<AuditClusterItem>();
        foreach (var group in groups)
        {
            foreach (var item in group.Items)
            {
                // A copy already swapped or deleted (an earlier clean-up phase) is skipped: the delete
                // routine would otherwise fall back to a different file named like it.
                if (item.Origin != AuditPhotoOrigin.MissingOnDisk || !File.Exists(item.FilePath)) continue;
                // A Missing item whose name has no photo in the library snapshot is left alone.
                if (!bestScoreMap.TryGetValue(item.FileName, out var bestCopy)) continue;

                // Only delete if the missing photo has lower or equal score than its best copy
                if (item.Photo.OverallScore <= bestCopy.OverallScore ||
                    (Math.Abs(item.Photo.OverallScore - bestCopy.OverallScore) < 0.1 && item.Photo.FileSizeBytes <= bestCopy.FileSizeBytes))
                {
                    toDelete.Add(item);
                }
            }
        }

        // Nothing is deleted here, and only the status text changes.
        if (toDelete.Count == 0)
        {
            StatusText = "No lower-quality exact-named duplicate photos found in Missing.";
            return 0;
        }

        // The actual disk deletion and its count come from the shared delete routine.
        int deleted = await DeleteSelectedMissingFromDiskAsync(toDelete);
        StatusText = $"🗑️ Deleted {deleted} lower-quality exact-named duplicate photos from Missing on disk.";
        return deleted;
    }

    /// <summary>
    /// Returns the three phase counts; a null groups returns zeros before any progress is shown.
    /// </summary>
    public async Task<(int swappedCount, int deletedExactCount, int deletedHashCount)> CleanAllExactNamedAndSameHashInMissingAsync(IEnumerable<AuditClusterGroup> groups)
    {
        if (groups == null) return (0, 0, 0);

        int token = BeginProgress("⚡ Clean All Dups (Exact + Same-Hash)", "Initializing cleanup pipeline...", false);

        try
        {
            // Step 1: Swap Phase (Highest quality exact-named copy located in Missing replaces Album copies)
            UpdateProgress(10, "⚡ Phase 1/3: Swapping higher-quality exact-named photos into albums...", "Evaluating candidates...");
            // The swap must run first: phase 2 skips items whose file no longer exists, so copies
            // the swap has already handled are not deleted afterwards.
            int swappedCount = await BatchSwapAllHigherQualityExactNamedAsync(groups);

            // Step 2: Exact-named delete (lower-quality duplicates with the same name in the Missing folder)
            UpdateProgress(50, "🗑️ Phase 2/3: Deleting lower-quality exact-named photos from Missing...", "Analyzing exact matches...");
            int deletedExactCount = await DeleteLowerQualityExactNamedInMissingAsync(groups);

            // Step 3: Same-Hash Duplicate Delete (Delete copies located in Missing that are identical duplicates of existing albums)
            UpdateProgress(80, "✨ Phase 3/3: Deleting identical same-hash duplicate photos from Missing...", "Analyzing visual hashes...");
            int deletedHashCount = await DeleteSameHashMissingPhotosAsync(groups);

            StatusText = $"⚡ Cleaned in Missing: {swappedCount} swapped into albums, {deletedExactCount} exact-named and {deletedHashCount} same-hash copies deleted.";

            // One refresh after all phases: each album is notified, stats are recomputed, the
            // album filter is awaited, and only then is the photo filter reapplied.
            await RunOnUiAsync(async () =>
            {
                foreach (var album in EventAlbums)
                    album.NotifyChanges();
                UpdateGlobalStats();
                await ApplyAlbumFilterAsync();
                ApplyFilter(-1);
            }, DispatcherQueuePriority.Normal);

            return (swappedCount, deletedExactCount, deletedHashCount);
        }
        finally
        {
            // Ending the progress token in finally closes the progress display even when a phase
            // throws.
            EndProgress(token);
        }
    }

    /// <summary>
    /// Folds both delete counts into one, so (3, 2, 4) from the full clean-up becomes (3, 6).
    /// </summary>
    public async Task<(int swappedCount, int deletedCount)> CleanAllExactNamedInMissingAsync(IEnumerable<AuditClusterGroup> groups)
    {
        var (swappedCount, deletedExactCount, deletedHashCount) = await CleanAllExactNamedAndSameHashInMissingAsync(groups);
        return (swappedCount, deletedExactCount + deletedHashCount);
    }

    /// <summary>
    /// A blank folder name falls back to "Duplicates" before the shared folder rule runs.
    /// </summary>
    [RelayCommand]
    public async Task ResolveDuplicatesInFolderSameScoreAsync(string folderName = "Duplicates")
    {
        string target = string.IsNullOrWhiteSpace(folderName) ? "Duplicates" : folderName;
        await BatchResolveDuplicatesByFolderRuleAsync(target, FolderDuplicateRuleMode.SameScoreMarkDuplicate);
    }

    /// <summary>
    /// A blank folder name falls back to "similar" before the shared folder rule runs.
    /// </summary>
    [RelayCommand]
    public async Task ResolveSimilarInFolderLowerScoreAsync(string folderName = "similar")
    {
        string target = string.IsNullOrWhiteSpace(folderName) ? "similar" : folderName;
        await BatchResolveDuplicatesByFolderRuleAsync(target, FolderDuplicateRuleMode.LowerScoreMarkDuplicate);
    }

    /// <summary>
    /// Returns how many photos were newly marked Duplicate; the empty-name fallback matters when it
    /// is called directly rather than through the commands.
    /// </summary>
    public async Task<int> BatchResolveDuplicatesByFolderRuleAsync(string targetFolderName, FolderDuplicateRuleMode mode)
    {
        if (string.IsNullOrWhiteSpace(targetFolderName)) targetFolderName = "Duplicates";

        List<PhotoScore> pool;
        lock (_allPhotosLock)
        {
            // Deleted photos stay in this copy and are filtered out inside the worker.
            pool = _allPhotosList.Count > 0 ? _allPhotosList.ToList() : Photos.ToList();
        }

        int updatedCount = 0;
        // updatedCount is only written inside this worker and is read after the await, so the
        // status message sees the final total.
        await Task.Run(() =>
        {
            var affectedGroups = pool.Where(p => !p.IsDeleted && !string.IsNullOrEmpty(p.DuplicateGroupId))
                                     .GroupBy(p => p.DuplicateGroupId)
                                     .ToList();

            foreach (var group in affectedGroups)
            {
                var items = group.ToList();
                if (items.Count <= 1) continue;

                // The group's anchor is the photo flagged best, or the highest-scoring one when
                // none is flagged; its score is the reference for both modes.
                var targetItem = items.FirstOrDefault(x => x.IsBestInGroup) ?? items.OrderByDescending(x => x.OverallScore).First();
                double groupMaxScore = targetItem.OverallScore;

                foreach (var item in items)
                {
                    // Matching is a case-insensitive substring test on either path, so
                    // "Duplicates" also matches a folder named "Old Duplicates".
                    bool isInFolder = (item.FolderPath?.Contains(targetFolderName, StringComparison.OrdinalIgnoreCase) == true) ||
                                      (item.FilePath?.Contains(targetFolderName, StringComparison.OrdinalIgnoreCase) == true);

                    if (isInFolder)
                    {
                        if (mode == FolderDuplicateRuleMode.SameScoreMarkDuplicate)
                        {
                            // This accepts any score at or below the reference plus anything less
                            // than 0.1 above it. For example, with a maximum of 7.0, a member at
                            // 7.05 still qualifies.
                            if (Math.Abs(item.OverallScore - groupMaxScore) < 0.1 || item.OverallScore <= groupMaxScore)
                            {
                                // When the anchor itself sits in the target folder, the best
                                // member whose FolderPath lies outside it is promoted to keep.
                                // Reassigning targetItem then lets the old anchor be demoted by
                                // the next check; with no such member, the anchor stays kept.
                                if (item == targetItem)
                                {
                                    var alternative = items.Where(x => x != item && (x.FolderPath == null || !x.FolderPath.Contains(targetFolderName, StringComparison.OrdinalIgnoreCase)))
                                                           .OrderByDescending(x => x.OverallScore)
                                                           .FirstOrDefault();
                                    if (alternative != null)
                                    {
                                        alternative.IsBestInGroup = true;
                                        alternative.IsUserKeep = true;
                                        alternative.Status = PhotoStatus.Keep;
                                        _cacheService.EnqueueSave(alternative);
                                        groupMaxScore = alternative.OverallScore;
                                        targetItem = alternative;
                                    }
                                }

                                // The current anchor is never demoted, so each group keeps at
                                // least one photo.
                                if (item != targetItem)
                                {
                                    item.IsBestInGroup = false;
                                    item.IsUserKeep = false;
                                    item.Status = PhotoStatus.Duplicate;
                                    _cacheService.EnqueueSave(item);
                                    updatedCount++;
                                }
                            }
                        }
                        else if (mode == FolderDuplicateRuleMode.LowerScoreMarkDuplicate)
                        {
                            // Only strictly lower scores are marked, so ties and the anchor itself
                            // are kept.
                            if (item.OverallScore < groupMaxScore)
                            {
                                item.IsBestInGroup = false;
                                item.IsUserKeep = false;
                                item.Status = PhotoStatus.Duplicate;
                                _cacheService.EnqueueSave(item);
                                updatedCount++;
                            }
                        }
                    }
                }
            }
        });

        // The refresh runs on the UI thread; re-raising the selection handler updates an open
        // cluster view with the new statuses.
        await RunOnUiAsync(() =>
        {
            ApplyFilter(-1);
            if (ActiveClusterGroupPhotos.Count > 0 && SelectedPhoto != null)
            {
                OnSelectedPhotoChanged(SelectedPhoto);
            }
        }, DispatcherQueuePriority.Normal);

        // The message names the rule that ran, and any other mode gets a generic text.
        string msg = mode switch
        {
            FolderDuplicateRuleMode.SameScoreMarkDuplicate => $"⚖️ Processed: Marked {updatedCount} duplicate(s) from folder '{targetFolderName}' with equal/lower scores.",
            FolderDuplicateRuleMode.LowerScoreMarkDuplicate => $"📉 Processed: Marked {updatedCount} lower-score photo(s) from folder '{targetFolderName}' as duplicates.",
            _ => $"Updated {updatedCount} photos according to folder rule."
        };
        StatusText = msg;
        return updatedCount;
    }
}
