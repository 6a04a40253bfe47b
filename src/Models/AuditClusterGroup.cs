/*
 * Groups the audit items of one cluster and splits them into two display columns: album items,
 * whose origin is InAlbums or Both, and missing items, whose origin is MissingOnDisk.
 * SynchronizeColumns rebuilds both columns from Items, sorting each one and row-aligning missing
 * items against album items. RefreshMetrics calls it and then raises change notifications for
 * every computed count and text. The computed properties read Items directly and raise nothing
 * themselves, so after Items changes a caller must call RefreshMetrics for bound views to update.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PhotoOrganizerAI.Models;

/// <summary>
/// Grouped cluster of photos for the duplicate/similarity audit.
/// </summary>
public partial class AuditClusterGroup : ObservableObject
{
    public string ClusterId { get; set; } = string.Empty;
    public string BaseName { get; set; } = string.Empty;
    public string FolderPath { get; set; } = string.Empty;

    /// <summary>
    /// The toolkit generates public IsExpanded, Title, TimeRangeText and HasCrossMatch properties
    /// from these fields, and each raises a change notification when its value changes.
    /// </summary>
    [ObservableProperty]
    private bool _isExpanded;
    
    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _timeRangeText = string.Empty;

    [ObservableProperty]
    private bool _hasCrossMatch;

    /// <summary>
    /// Items is the source of truth; InAlbumItems and MissingItems are rebuilt from it by
    /// SynchronizeColumns, so anything added only to a column is lost on the next sync.
    /// </summary>
    public ObservableCollection<AuditClusterItem> Items { get; set; } = new();
    public ObservableCollection<AuditClusterItem> InAlbumItems { get; set; } = new();
    public ObservableCollection<AuditClusterItem> MissingItems { get; set; } = new();

    public int TotalCount => Items.Count;
    /// <summary>
    /// Both counts on the album side, matching the album column filter in SynchronizeColumns.
    /// </summary>
    public int InAlbumsCount => Items.Count(i => i.Origin == AuditPhotoOrigin.InAlbums || i.Origin == AuditPhotoOrigin.Both);
    public int MissingCount => Items.Count(i => i.Origin == AuditPhotoOrigin.MissingOnDisk);
    public int DuplicatesCount => Items.Count(i => i.IsDuplicate);

    public bool HasInAlbumItems => InAlbumItems.Count > 0;
    public bool HasMissingItems => MissingItems.Count > 0;
    public bool HasBothColumns => HasInAlbumItems && HasMissingItems;

    /// <summary>
    /// Only items flagged IsDuplicate are summed; keepers and similar items add nothing.
    /// </summary>
    public long TotalRecoverableBytes => Items.Where(i => i.IsDuplicate).Sum(i => i.Photo.FileSizeBytes);
    
    public string FormattedRecoverableSize
    {
        get
        {
            // Example: 1,572,864 bytes gives 1.5 and shows "1.5 MB recoverable"; 512,000 bytes
            // gives about 0.49, so it falls to the KB branch and shows "500 KB recoverable"; zero
            // bytes shows "0 KB recoverable".
            double mb = TotalRecoverableBytes / (1024.0 * 1024.0);
            return mb >= 1.0 ? $"{mb:F1} MB recoverable" : $"{(TotalRecoverableBytes / 1024.0):F0} KB recoverable";
        }
    }

    public string SummaryText => $"{TotalCount} photos ({InAlbumsCount} in Albums, {MissingCount} Missing · {DuplicatesCount} duplicates)";

    /// <summary>
    /// Matches by position, not by reference: row n of MissingItems is the partner chosen for row n
    /// of InAlbumItems, as long as partners remain.
    /// </summary>
    public void SynchronizeColumns()
    {
        // 1. Get sorted lists
        var sortedInAlbums = Items
            .Where(i => i.Origin == AuditPhotoOrigin.InAlbums || i.Origin == AuditPhotoOrigin.Both)
            .OrderBy(i => i.DateTaken)
            .ThenByDescending(i => i.IsKeeper)
            .ThenByDescending(i => i.Photo.PhotoValueScore)
            .ToList();

        var sortedMissing = Items
            .Where(i => i.Origin == AuditPhotoOrigin.MissingOnDisk)
            .OrderBy(i => i.DateTaken)
            .ThenByDescending(i => i.IsKeeper)
            .ThenByDescending(i => i.Photo.PhotoValueScore)
            .ToList();

        // 2. Reorder sortedMissing to row-align with sortedInAlbums:
        var alignedMissing = new List<AuditClusterItem>();
        var availableMissing = new List<AuditClusterItem>(sortedMissing);

        // Each album item takes at most one remaining missing item, tried in order: the same file
        // name ignoring case; the first within 2 seconds of its date; the closest in time among
        // those whose hash similarity is at least 0.85; and otherwise simply the closest in time.
        // Because the last step accepts any remaining item, with 3 album items and 2 missing items
        // the first two album rows get partners and the third has none.
        foreach (var inAlbum in sortedInAlbums)
        {
            AuditClusterItem? match = availableMissing.FirstOrDefault(m => 
                string.Equals(m.FileName, inAlbum.FileName, StringComparison.OrdinalIgnoreCase));

            if (match == null)
            {
                match = availableMissing.FirstOrDefault(m => 
                    Math.Abs((m.DateTaken - inAlbum.DateTaken).TotalSeconds) <= 2.0);
            }

            // A hash of zero is treated as absent on both sides and skips the hash step.
            if (match == null && inAlbum.Photo.PerceptualHash != 0)
            {
                match = availableMissing
                    .Where(m => m.Photo.PerceptualHash != 0 && Services.GpuAccelerationService.HashSimilarity(inAlbum.Photo.PerceptualHash, m.Photo.PerceptualHash) >= 0.85)
                    .OrderBy(m => Math.Abs((m.DateTaken - inAlbum.DateTaken).TotalSeconds))
                    .FirstOrDefault();
            }

            if (match == null && availableMissing.Count > 0)
            {
                match = availableMissing.OrderBy(m => Math.Abs((m.DateTaken - inAlbum.DateTaken).TotalSeconds)).FirstOrDefault();
            }

            if (match != null)
            {
                alignedMissing.Add(match);
                // Removing the match ensures each missing item is placed in only one row.
                availableMissing.Remove(match);
            }
        }

        // Missing items left over once every album item is paired are appended after the aligned
        // rows, ordered by date.
        foreach (var m in availableMissing.OrderBy(i => i.DateTaken))
        {
            alignedMissing.Add(m);
        }

        // 3. Update collections in-place
        InAlbumItems.Clear();
        foreach (var item in sortedInAlbums)
        {
            InAlbumItems.Add(item);
        }

        MissingItems.Clear();
        foreach (var item in alignedMissing)
        {
            MissingItems.Add(item);
        }
    }

    /// <summary>
    /// The columns are synced first so HasInAlbumItems, HasMissingItems and HasBothColumns already
    /// reflect the new columns when their notifications fire.
    /// </summary>
    public void RefreshMetrics()
    {
        SynchronizeColumns();
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(InAlbumsCount));
        OnPropertyChanged(nameof(MissingCount));
        OnPropertyChanged(nameof(DuplicatesCount));
        OnPropertyChanged(nameof(TotalRecoverableBytes));
        OnPropertyChanged(nameof(FormattedRecoverableSize));
        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(HasInAlbumItems));
        OnPropertyChanged(nameof(HasMissingItems));
        OnPropertyChanged(nameof(HasBothColumns));
    }
}
