/*
 * Keeps the selected photo, the selected tab and several saved options in sync with the view and
 * with stored settings. When a photo is selected, it is marked active and a cluster of related
 * photos is built from the whole library. Membership comes from shared duplicate group ids,
 * similar-path lists read in both directions, name-and-size matches, duplicate folder lists, equal
 * perceptual hashes, and one extra expansion pass. The cluster is then sorted into
 * ActiveClusterGroupPhotos and summarised in a status text. The tab flags are computed properties
 * with no notifications of their own, so the tab-change handler raises them by hand; other
 * handlers save values through _settingsService when it is set and re-run the matching filter or
 * sort.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Channels;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls;

namespace PhotoOrganizerAI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Setting SelectedPhoto runs OnSelectedPhotoChanged, which rebuilds the whole cluster panel,
    /// so each assignment costs several passes over the library.
    /// </summary>
    [ObservableProperty]
    private PhotoScore? selectedPhoto;

    /// <summary>
    /// Saved as a setting, and each change re-raises every tab-dependent flag below.
    /// </summary>
    [ObservableProperty]
    private int selectedTabIndex;

    // Tabs: 0 culler, 1 albums, 2 map, 3 faces.
    public bool IsCullerTabSelected => SelectedTabIndex == 0;
    public bool IsAlbumsTabSelected => SelectedTabIndex == 1;
    public bool IsMapsTabSelected => SelectedTabIndex == 2;
    public bool IsFacesTabSelected => SelectedTabIndex == 3;

    // Sidebar sections shown for the selected tab.
    public bool IsLayoutAndSizingVisible => IsCullerTabSelected || IsAlbumsTabSelected || IsMapsTabSelected;
    public bool IsFilterAndSortVisible => IsCullerTabSelected || IsAlbumsTabSelected;
    public bool IsUiThemeVisible => IsCullerTabSelected || IsAlbumsTabSelected || IsMapsTabSelected;
    public bool IsBulkCullingVisible => IsCullerTabSelected;
    public bool IsEventAlbumToolsVisible => IsAlbumsTabSelected;
    public bool IsDuplicatesToolsVisible => IsCullerTabSelected;
    public bool IsSelectionOverlayVisible => IsCullerTabSelected || IsAlbumsTabSelected;
    public bool IsFaceToolsVisible => IsFacesTabSelected;
    /// <summary>
    /// Hidden while a face identity is selected, so on the faces tab it also needs a notification
    /// whenever SelectedFaceIdentity changes, not only on tab change.
    /// </summary>
    public bool IsFacesSortVisible => IsFacesTabSelected && SelectedFaceIdentity == null;

    public bool IsSearchQueryNotEmpty => !string.IsNullOrEmpty(AlbumSearchQuery);
    public bool IsCullerSearchQueryNotEmpty => !string.IsNullOrEmpty(CullerSearchQuery);
    /// <summary>
    /// Invariant culture keeps the text stable across locales, for example 12.5 hours becomes
    /// "12.5" rather than "12,5".
    /// </summary>
    public string MinimumClusterSizePreset => MinimumClusterSize.ToString(CultureInfo.InvariantCulture);
    public string EventDurationPreset => EventDurationLengthHours.ToString(CultureInfo.InvariantCulture);

    [ObservableProperty]
    private string selectedSortOption = "Threshold, descending";

    [ObservableProperty]
    private string selectedSceneOption = "All Photos";

    partial void OnSelectedPhotoChanged(PhotoScore? value)
    {
        // The previous photo is cleared before the new one is set, so reselecting the same photo
        // leaves it active; in the reverse order it would end up inactive.
        if (_previousSelectedPhoto != null)
        {
            _previousSelectedPhoto.IsActive = false;
        }

        if (value != null)
        {
            value.IsActive = true;
        }

        _previousSelectedPhoto = value;

        // Cleared before the null check, so deselecting also empties the cluster panel.
        ActiveClusterGroupPhotos.Clear();

        if (value == null)
        {
            SelectedClusterStatusText = "Select a photo to view details & cluster";
            return;
        }

        // Prefers the full library list, so the cluster can include photos that the current filter
        // hides; it falls back to a copy of Photos when that list is empty.
        var all = _allPhotosList.Count > 0 ? _allPhotosList : Photos.ToList();
        // Keyed by file path ignoring case, so the steps below can add the same photo repeatedly
        // without duplicates, and "C:\A.jpg" and "c:\a.jpg" count as one entry; photos with an
        // empty path are never added.
        var cluster = new Dictionary<string, PhotoScore>(StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrEmpty(value.FilePath))
        {
            cluster[value.FilePath] = value;
        }

        // 1. Add photos in the same duplicate group
        if (!string.IsNullOrEmpty(value.DuplicateGroupId))
        {
            foreach (var p in all)
            {
                if (!p.IsDeleted &&
                    !string.IsNullOrEmpty(p.DuplicateGroupId) &&
                    string.Equals(p.DuplicateGroupId, value.DuplicateGroupId, StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrEmpty(p.FilePath))
                    {
                        cluster[p.FilePath] = p;
                    }
                }
            }
        }

        // 2. Add direct similar photos listed in SimilarPhotoPaths
        if (value.SimilarPhotoPaths != null && value.SimilarPhotoPaths.Count > 0)
        {
            // A set gives constant-time lookups while scanning the whole library.
            var similarSet = new HashSet<string>(value.SimilarPhotoPaths, StringComparer.OrdinalIgnoreCase);
            foreach (var p in all)
            {
                if (!p.IsDeleted &&
                    !string.IsNullOrEmpty(p.FilePath) &&
                    similarSet.Contains(p.FilePath))
                {
                    cluster[p.FilePath] = p;
                }
            }
        }

        // 2b. Reverse-lookup: other photos whose SimilarPhotoPaths points at this photo
        if (!string.IsNullOrEmpty(value.FilePath))
        {
            foreach (var p in all)
            {
                if (!p.IsDeleted
                    && !string.IsNullOrEmpty(p.FilePath)
                    && p.SimilarPhotoPaths != null
                    && p.SimilarPhotoPaths.Count > 0)
                {
                    // Catches one-way links: if B lists A but A does not list B, selecting A still
                    // pulls in B.
                    bool mentionsValue = p.SimilarPhotoPaths.Any(sp => string.Equals(sp, value.FilePath, StringComparison.OrdinalIgnoreCase));
                    if (mentionsValue)
                    {
                        cluster[p.FilePath] = p;
                    }
                }
            }
        }

        // 3. Add duplicates matching by name and size, or listed in the duplicate folders list
        if (value.DuplicateFoldersPath != null && value.DuplicateFoldersPath.Count > 0)
        {
            foreach (var p in all)
            {
                if (!p.IsDeleted && !string.IsNullOrEmpty(p.FilePath))
                {
                    // Name and size are compared only when the selected photo has duplicate folder
                    // entries; IMG_1.jpg at 2048 bytes in two different folders matches here.
                    if (string.Equals(p.FileName, value.FileName, StringComparison.OrdinalIgnoreCase) &&
                        p.FileSizeBytes == value.FileSizeBytes)
                    {
                        cluster[p.FilePath] = p;
                    }
                    else if (value.DuplicateFoldersPath.Any(dfp =>
                        string.Equals(dfp, p.FilePath, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(dfp, p.FolderPath, StringComparison.OrdinalIgnoreCase)))
                    {
                        cluster[p.FilePath] = p;
                    }
                }
            }
        }

        // 4. Reverse-lookup duplicates: other photos whose DuplicateFoldersPath contains this photo's path or folder
        foreach (var p in all)
        {
            if (!p.IsDeleted && !string.IsNullOrEmpty(p.FilePath) &&
                p.DuplicateFoldersPath != null && p.DuplicateFoldersPath.Count > 0)
            {
                if (string.Equals(p.FileName, value.FileName, StringComparison.OrdinalIgnoreCase) &&
                    p.FileSizeBytes == value.FileSizeBytes)
                {
                    cluster[p.FilePath] = p;
                }
                else if (!string.IsNullOrEmpty(value.FilePath))
                {
                    if (p.DuplicateFoldersPath.Any(dfp =>
                        string.Equals(dfp, value.FilePath, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(dfp, value.FolderPath, StringComparison.OrdinalIgnoreCase)))
                    {
                        cluster[p.FilePath] = p;
                    }
                }
            }
        }

        // 5. Add photos that share the same perceptual hash
        if (value.PerceptualHash != 0)
        {
            foreach (var p in all)
            {
                if (!p.IsDeleted &&
                    !string.IsNullOrEmpty(p.FilePath) &&
                    p.PerceptualHash != 0 &&
                    p.PerceptualHash == value.PerceptualHash)
                {
                    cluster[p.FilePath] = p;
                }
            }
        }

        // 6. Transitive closure: pull in any other photo that shares a DuplicateGroupId
        //    with ANY photo already in the cluster.
        var clusterSnapshot = cluster.Values.ToList();
        var groupIdsInCluster = new HashSet<string>(
            clusterSnapshot.Where(d => !string.IsNullOrEmpty(d.DuplicateGroupId))
                           .Select(d => d.DuplicateGroupId!),
            StringComparer.OrdinalIgnoreCase);

        // Also collect SimilarPhotoPaths across all members — if A lists B, pull B in.
        var similarPathsInCluster = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in clusterSnapshot)
        {
            if (d.SimilarPhotoPaths != null)
            {
                foreach (var sp in d.SimilarPhotoPaths)
                {
                    similarPathsInCluster.Add(sp);
                }
            }
        }

        if (groupIdsInCluster.Count > 0 || similarPathsInCluster.Count > 0)
        {
            foreach (var p in all)
            {
                if (p.IsDeleted || string.IsNullOrEmpty(p.FilePath)) continue;
                // Skips members already present, so the entries added by earlier steps are kept.
                if (cluster.ContainsKey(p.FilePath)) continue;

                bool shareGroupId = !string.IsNullOrEmpty(p.DuplicateGroupId)
                                    && groupIdsInCluster.Contains(p.DuplicateGroupId);
                bool listedAsSimilar = similarPathsInCluster.Contains(p.FilePath);

                if (shareGroupId || listedAsSimilar)
                {
                    cluster[p.FilePath] = p;
                }
            }
        }

        // Best-flagged photos come first, then higher OverallScore, then larger files; between two
        // unflagged photos scoring 0.8, a 5 MB file sorts ahead of a 3 MB one.
        var sortedCluster = cluster.Values
            .Where(p => !p.IsDeleted)
            .OrderByDescending(p => p.IsBestInGroup)
            .ThenByDescending(p => p.OverallScore)
            .ThenByDescending(p => p.FileSizeBytes)
            .ToList();

        if (sortedCluster.Count > 1)
        {
            // When no member is flagged, the top-sorted photo is marked best on the model itself,
            // so the flag stays after the selection changes; a one-photo cluster is never marked.
            if (!sortedCluster.Any(p => p.IsBestInGroup))
            {
                sortedCluster[0].IsBestInGroup = true;
            }
        }

        foreach (var p in sortedCluster)
        {
            ActiveClusterGroupPhotos.Add(p);
            if (!p.ThumbnailLoaded)
            {
                // The thumbnail load is started without being awaited, so selection returns at
                // once and thumbnails fill in later.
                _ = LoadThumbnailAsync(p, 512);
            }
        }

        if (sortedCluster.Count > 1)
        {
            // These counts can overlap, and sim includes any member that is neither best nor a bad
            // duplicate. For example, if three photos with no Duplicate, Similar or Keep status
            // are one best, one bad duplicate and one plain, the text reads "Cluster · 3 photos (1
            // keep, 1 dup, 1 sim)".
            var dupCount = sortedCluster.Count(p => p.Status == PhotoStatus.Duplicate || p.IsBadDuplicate);
            var simCount = sortedCluster.Count(p => p.Status == PhotoStatus.Similar || (!p.IsBestInGroup && !p.IsBadDuplicate));
            var keepCount = sortedCluster.Count(p => p.IsBestInGroup || p.IsUserKeep || p.Status == PhotoStatus.Keep);

            if (dupCount > 0 && simCount > 0)
            {
                SelectedClusterStatusText = $"Cluster · {sortedCluster.Count} photos ({keepCount} keep, {dupCount} dup, {simCount} sim)";
            }
            else if (dupCount > 0)
            {
                SelectedClusterStatusText = $"Duplicate Cluster · {sortedCluster.Count} photos ({keepCount} keep, {dupCount} dup)";
            }
            else
            {
                SelectedClusterStatusText = $"Similar Cluster · {sortedCluster.Count} photos ({keepCount} keep, {simCount} sim)";
            }
        }
        else
        {
            // Also reached when the cluster is empty, as for a pathless photo with no related
            // photos.
            SelectedClusterStatusText = "Standalone Photo (No duplicates detected)";
        }

        // These properties are derived from the rebuilt cluster, so they are raised only after it
        // is complete.
        OnPropertyChanged(nameof(HasSelectedPhotoDuplicates));
        OnPropertyChanged(nameof(SelectedPhotoIsBest));
        OnPropertyChanged(nameof(SelectedPhotoIsBadDuplicate));
        OnPropertyChanged(nameof(BestPhotoInActiveGroup));
    }

    partial void OnIsPremiumSubscribedChanged(bool value)
    {
        // Failures are logged rather than thrown, because this runs inside the property setter.
        try
        {
            _settingsService?.Set(PremiumSubscriptionKey, value.ToString());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save subscription state to LocalSettings.");
        }

        // Guarded separately, so a failed save still refreshes whether the subscribe command can
        // run.
        try
        {
            SubscribePremiumCommand.NotifyCanExecuteChanged();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "SubscribePremiumCommand.NotifyCanExecuteChanged failed.");
        }
    }

    [ObservableProperty]
    private int minimumClusterSize = 5;

    partial void OnMinimumClusterSizeChanged(int value)
    {
        // Saved with invariant culture, so reading it back does not depend on the locale's number
        // format.
        _settingsService?.Set("MinimumClusterSize", value.ToString(CultureInfo.InvariantCulture));
        OnPropertyChanged(nameof(MinimumClusterSizePreset));
    }

    [ObservableProperty]
    private double eventDurationLengthHours = 12.0;

    partial void OnEventDurationLengthHoursChanged(double value)
    {
        _settingsService?.Set("EventDurationLengthHours", value.ToString(CultureInfo.InvariantCulture));
        OnPropertyChanged(nameof(EventDurationPreset));
    }

    [ObservableProperty]
    private string albumSearchQuery = string.Empty;

    partial void OnAlbumSearchQueryChanged(string value)
    {
        // Re-filters the albums on every change to the query, then updates the clear-button flag.
        ApplyAlbumFilter();
        OnPropertyChanged(nameof(IsSearchQueryNotEmpty));
    }

    [ObservableProperty]
    private string selectedAlbumSortOption = "Date (Oldest First)";

    partial void OnSelectedAlbumSortOptionChanged(string value)
    {
        _settingsService?.Set("SelectedAlbumSortOption", value);
        ApplyAlbumFilter();
    }

    [ObservableProperty]
    private string selectedFacesSortOption = "Face Count (Descending)";

    partial void OnSelectedFacesSortOptionChanged(string value)
    {
        ApplyFacesFilterAndSort();
    }

    [ObservableProperty]
    private string cullerSearchQuery = string.Empty;

    partial void OnCullerSearchQueryChanged(string value)
    {
        // Passes -1 where no progress operation was begun, unlike the scene handler, which passes
        // the token returned by BeginProgress.
        ApplyFilter(-1);
        OnPropertyChanged(nameof(IsCullerSearchQueryNotEmpty));
        OnPropertyChanged(nameof(IsDuplicatesFilterActive));
    }

    /// <summary>
    /// Being async void, all property notifications fire synchronously before the first await, and
    /// a failure in the later loads cannot be caught by whoever set the property.
    /// </summary>
    async partial void OnSelectedTabIndexChanged(int value)
    {
        _settingsService?.Set("SelectedTabIndex", value.ToString(CultureInfo.InvariantCulture));
        OnPropertyChanged(nameof(IsCullerTabSelected));
        OnPropertyChanged(nameof(IsAlbumsTabSelected));
        OnPropertyChanged(nameof(IsMapsTabSelected));
        OnPropertyChanged(nameof(IsFacesTabSelected));
        OnPropertyChanged(nameof(IsLayoutAndSizingVisible));
        OnPropertyChanged(nameof(IsFilterAndSortVisible));
        OnPropertyChanged(nameof(IsFacesSortVisible));
        OnPropertyChanged(nameof(IsUiThemeVisible));
        OnPropertyChanged(nameof(IsBulkCullingVisible));
        OnPropertyChanged(nameof(IsEventAlbumToolsVisible));
        OnPropertyChanged(nameof(IsDuplicatesToolsVisible));
        OnPropertyChanged(nameof(IsSelectionOverlayVisible));
        OnPropertyChanged(nameof(IsFaceToolsVisible));
        OnPropertyChanged(nameof(IsCullerPaginationFooterVisible));
        UpdateExpanderStates();

        // Selects the first photo at once, then again at low priority after the rebind, so the
        // selection lands on the list the culler shows once it settles.
        if (value == 0 && DisplayedPhotos != null && DisplayedPhotos.Count > 0)
        {
            SelectedPhoto = DisplayedPhotos[0];

            // Select the first photo again once the re-bind has settled.
            Helpers.UiDispatcher.PostSync(() =>
            {
                if (DisplayedPhotos != null && DisplayedPhotos.Count > 0)
                {
                    SelectedPhoto = DisplayedPhotos[0];
                }
            }, Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, "OnSelectedTabIndexChanged");
        }
        else if (value == 1)
        {
            // Albums load from the cache only when none are shown yet and the library has photos.
            if (EventAlbums.Count == 0 && _allPhotosList != null && _allPhotosList.Count > 0)
            {
                await LoadCachedAlbumsAsync();
            }
        }
        else if (value == 3)
        {
            // Face identities are reloaded on every visit to the faces tab.
            await LoadFaceIdentitiesAsync();
        }
    }

    async partial void OnSelectedSceneOptionChanged(string value)
    {
        // Skipped while saved settings are being applied, so restoring does not save again or
        // start a filter.
        if (_isApplyingSettings) return;
        _settingsService?.Set("SelectedSceneOption", value);

        // The token ties the later ApplyFilter call to this progress display.
        int filterToken = BeginProgress("Applying Filter", "Filtering: " + (string.IsNullOrEmpty(value) ? "All Photos" : value) + "...", true);

        // The short delay gives the progress display a chance to render before filtering starts;
        // it is skipped when there is no dispatcher.
        if (_dispatcher != null)
        {
            await Task.Delay(30);
        }

        UpdateFilterAxesFromSelection(value);

        // Clearing the visible page is queued on the UI dispatcher rather than done inline.
        _dispatcher?.TryEnqueue(() =>
        {
            DisplayedPhotos.Clear();
            PageImageCountText = string.Empty;
        });

        ApplyFilter(filterToken);
    }

    partial void OnSelectedSortOptionChanged(string value)
    {
        // Saves the option before the filter that reads it is re-run.
        _settingsService?.Set("SelectedSortOption", value);
        ApplyFilter(-1);
    }

    partial void OnSelectedDetailSortOptionChanged(string? value)
    {
        // Re-sorts the detail view whenever its sort option changes; the returned task is not
        // awaited.
        ApplyDetailSortAndRenderAsync();
    }
}
