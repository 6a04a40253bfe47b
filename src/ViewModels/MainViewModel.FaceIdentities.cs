/*
 * Drives the face-identity detail view of the main view model. Selecting an identity loads up to
 * 1500 face crops with their embeddings into _loadedDetailFaces, flags members whose MatchFaces
 * score against the representative embedding is above 0.4, renders them in the chosen sort, and
 * then fills SuggestedFaces from a similar-face lookup. _loadedDetailFaces is the backing list
 * that paging, merging and removal edit, while SelectedIdentityFaces is the displayed, sorted
 * collection that is rebuilt or patched from it. Merge commands assign faces in the cache,
 * recompute the centroid, auto-merge, re-render and refresh suggestions. Remove commands update
 * the cache and both lists and then reload the identities.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using PhotoOrganizerAI.Helpers;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;

namespace PhotoOrganizerAI.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// True when the current identity's cluster contains at least one face whose
    /// distance from the centroid exceeds the matching threshold.
    /// </summary>
    [ObservableProperty]
    public partial bool HasOutliersInSelectedIdentity { get; set; }

    /// <summary>Number of outlier members currently assigned to the selected identity.</summary>
    [ObservableProperty]
    public partial int OutliersCountInSelectedIdentity { get; set; }

    /// <summary>
    /// Filters the photo grid to one identity by setting the face filter and the search text, then
    /// switches to the first tab.
    /// </summary>
    [RelayCommand]
    private void OpenFaceInPhotoGrid(FaceIdentity? identity)
    {
        if (identity == null) return;

        BeginProgress("Opening Photos", $"Loading photos for {identity.Name}...");

        // The identity object is stored before the query text changes, so any filtering that the
        // change starts can use it.
        _currentFaceFilter = identity;

        // The same text (another person of the same name) is no change, so the filter runs here.
        if (CullerSearchQuery == "Person: " + identity.Name) ApplyFilter(-1);
        CullerSearchQuery = "Person: " + identity.Name;

        // Tab index 0 is set through the dispatcher at low priority, after the filter state above
        // is already in place.
        UiDispatcher.PostSync(() => { SelectedTabIndex = 0; }, DispatcherQueuePriority.Low, "OpenFaceInPhotoGrid");
    }

    [RelayCommand]
    private async Task LoadMoreIdentityFacesAsync()
    {
        // The flag stops a second call from reading the same shown count while a batch is still
        // loading, which would add the same faces twice.
        if (_isLoadingMoreIdentityFaces || SelectedFaceIdentity == null) return;
        var allFaces = SelectedFaceIdentity.AssociatedFaces;
        var loaded = SelectedIdentityFaces.Count;
        // Paging stops once the shown count reaches the identity's AssociatedFaces count; for
        // example, with 1520 of 1520 shown, the call returns at once.
        if (loaded >= allFaces.Count) return;
        _isLoadingMoreIdentityFaces = true;

        // Skip uses the count already shown, so each call loads the next 50 faces, with their
        // crops, in the order the first ones were loaded (best quality first), for example faces
        // 1500 to 1549 after the preloaded 1500. They join the loaded faces, so a re-sort keeps
        // them, and are shown at their places in the chosen sort.
        try
        {
            // The request grows with each page: with 1550 shown, 1600 crops are fetched and the
            // first 1550 are skipped.
            var nextBatch = (await _cacheService.GetFaceCropsForIdentityAsync(SelectedFaceIdentity.Id, loaded + 50)).Skip(loaded).ToList();
            _loadedDetailFaces.AddRange(nextBatch);
            await ApplyDetailSortAndRenderAsync(nextBatch);
        }
        finally
        {
            // The flag is reset in finally, so a failed fetch does not block later paging.
            _isLoadingMoreIdentityFaces = false;
        }
    }

    /// <summary>
    /// Reloads suggestions only while some are shown and an identity is open, replacing the list
    /// with up to 50 faces at threshold 0.5. Errors are only logged, because callers start it
    /// without awaiting.
    /// </summary>
    private async Task RefreshSuggestedFacesIfNeededAsync()
    {
        if (HasSuggestedFaces && SelectedFaceIdentity != null)
        {
            try
            {
                var similar = await _cacheService.GetSimilarFacesAsync(
                    SelectedFaceIdentity.RepresentativeEmbedding ?? [], SelectedFaceIdentity.Id, 0.5, 50);

                SuggestedFaces.Clear();
                foreach (var f in similar)
                {
                    SuggestedFaces.Add(f);
                }
                // HasSuggestedFaces is raised by hand after the collection is refilled.
                OnPropertyChanged(nameof(HasSuggestedFaces));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to reload similar faces after adding grouped items");
            }
        }
    }

    /// <summary>
    /// Steps run in a fixed order: clear the old view, load crops and embeddings, set the identity,
    /// flag outliers, render the grid, and then load suggestions.
    /// </summary>
    [RelayCommand]
    private async Task SelectFaceIdentityAsync(FaceIdentity? identity)
    {
        if (identity == null) return;

        var progressToken = BeginProgress("Loading Identity", $"Loading faces for {identity.Name}...");
        try
        {
            // Both collections are cleared first, so the previous identity's faces and suggestions
            // do not stay on screen while loading.
            SelectedIdentityFaces.Clear();
            SuggestedFaces.Clear();
            OnPropertyChanged(nameof(HasSuggestedFaces));

            // 1. Pre-load up to 1500 faces
            var primaryFaces = await _cacheService.GetFaceCropsForIdentityAsync(identity.Id, 1500);
            // Embeddings come from a separate lookup keyed by face id; a crop with no entry keeps
            // its Embedding unchanged, and the outlier pass skips it if that is empty.
            var embeddings = await _cacheService.GetFaceEmbeddingsForIdentityAsync(identity.Id);
            foreach (var f in primaryFaces)
            {
                if (embeddings.TryGetValue(f.Id, out var embedding)) f.Embedding = embedding;
            }
            // The fetched list itself becomes the backing list that paging, merges and removals
            // later edit.
            _loadedDetailFaces = primaryFaces;

            // The identity is set before rendering, because ApplyDetailSortAndRenderAsync returns
            // early while SelectedFaceIdentity is null.
            SelectedFaceIdentity = identity;

            // 2.5 Flag outlier cluster members compared against the identity's representative embedding.
            int outlierCount = 0;
            // Falls back to resolving the service from App.Services when no instance was injected.
            var faceRecognitionService = _faceRecognitionService ?? App.Services?.GetService(typeof(FaceRecognitionService)) as FaceRecognitionService;
            // Without a representative embedding or a service, no face is checked and the count
            // stays 0.
            if (identity.RepresentativeEmbedding?.Length > 0 && faceRecognitionService != null)
            {
                foreach (var f in _loadedDetailFaces)
                {
                    if (f.Embedding?.Length > 0)
                    {
                        var similarity = faceRecognitionService.MatchFaces(f.Embedding, identity.RepresentativeEmbedding);
                        // The test is strictly greater than: a score of 0.45 flags the face, while
                        // 0.40 clears the flag.
                        if (similarity > 0.4)
                        {
                            f.IsOutlier = true;
                            f.OutlierReason = $"Distance {similarity:F2} from cluster centroid (expected \u2264 0.38). Outlier excluded from matching.";
                            outlierCount++;
                        }
                        else
                        {
                            f.IsOutlier = false;
                            f.OutlierReason = string.Empty;
                        }
                    }
                }
            }
            // Both properties are set on every load, so flags from an earlier identity do not
            // carry over.
            HasOutliersInSelectedIdentity = outlierCount > 0;
            OutliersCountInSelectedIdentity = outlierCount;

            // 3. Select Render Step (Grid First)
            await ApplyDetailSortAndRenderAsync();

            // 5. Load Suggested Faces asynchronously (only after the grid is fully rendered)
            if (identity.RepresentativeEmbedding?.Length > 0)
            {
                // Suggestion errors are caught separately, so a failure here is logged while the
                // already rendered grid stays in place.
                try
                {
                    // Match similar face crops (threshold 0.50).
                    var similar = await _cacheService.GetSimilarFacesAsync(
                        identity.RepresentativeEmbedding, identity.Id, 0.5, 50);

                    
                    foreach (var f in similar)
                    {
                        SuggestedFaces.Add(f);
                    }
                    OnPropertyChanged(nameof(HasSuggestedFaces));
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to load similar faces for suggestion");
                }
            }
        }
        catch (Exception ex)
        {
            // Logs any load failure; the finally block ends the progress indicator on success or
            // failure.
            _logger.LogError(ex, "Failed to load face crops for identity");
        }
        finally
        {
            EndProgress(progressToken);
        }
    }

    /// <summary>
    /// Resets the detail view: it clears outlier state, returns to the face view and restores the
    /// default sort for the next identity.
    /// </summary>
    [RelayCommand]
    private void CloseFaceIdentity()
    {
        SelectedFaceIdentity = null;
        HasOutliersInSelectedIdentity = false;
        OutliersCountInSelectedIdentity = 0;
        IsFaceDetailShowingPhoto = false;
        SelectedDetailSortOption = "Quality (Highest first)";
    }

    /// <summary>
    /// The default matches the reset in CloseFaceIdentity and the default branch of the sort
    /// switch.
    /// </summary>
    [ObservableProperty]
    public partial string? SelectedDetailSortOption { get; set; } = "Quality (Highest first)";

    /// <summary>
    /// With no added list, clears the grid and renders the whole sorted list in batches of 50; with
    /// an added batch, only inserts the new faces.
    /// </summary>
    private async Task ApplyDetailSortAndRenderAsync(List<DetectedFace>? added = null)
    {
        if (SelectedFaceIdentity == null || _loadedDetailFaces == null) return;

        // The sort runs on the loaded crops (the first 1500 and those loaded by scrolling), not on
        // every face of the identity.
        IEnumerable<DetectedFace> sortedFaces = _loadedDetailFaces;
        var sortOpt = SelectedDetailSortOption;

        // Any option value not listed, including null, falls to the highest-quality-first default.
        switch (sortOpt)
        {
            case "Quality (Lowest first)":
                sortedFaces = sortedFaces.OrderBy(f => f.QualityScore);
                break;
            case "Age (Youngest first)":
                // GetAgeWeight gives the age ordering; faces in the same age group are ordered by
                // higher quality first.
                sortedFaces = sortedFaces.OrderBy(f => GetAgeWeight(f.AgeGroup)).ThenByDescending(f => f.QualityScore);
                break;
            case "Age (Oldest first)":
                sortedFaces = sortedFaces.OrderByDescending(f => GetAgeWeight(f.AgeGroup)).ThenByDescending(f => f.QualityScore);
                break;
            case "Emotion (Happy)":
                // Sorting a bool descending puts matching faces (true) before the rest, and each
                // group is then ordered by quality.
                sortedFaces = sortedFaces.OrderByDescending(f => f.EmotionLabel == "Happy").ThenByDescending(f => f.QualityScore);
                break;
            case "Emotion (Neutral)":
                sortedFaces = sortedFaces.OrderByDescending(f => f.EmotionLabel == "Neutral").ThenByDescending(f => f.QualityScore);
                break;
            case "Emotion (Smiling)":
                sortedFaces = sortedFaces.OrderByDescending(f => f.EmotionLabel == "Smiling").ThenByDescending(f => f.QualityScore);
                break;
            case "Emotion (Surprised)":
                sortedFaces = sortedFaces.OrderByDescending(f => f.EmotionLabel == "Surprised").ThenByDescending(f => f.QualityScore);
                break;
            case "Emotion (Thoughtful)":
                sortedFaces = sortedFaces.OrderByDescending(f => f.EmotionLabel == "Thoughtful").ThenByDescending(f => f.QualityScore);
                break;
            case "Quality (Highest first)":
            default:
                sortedFaces = sortedFaces.OrderByDescending(f => f.QualityScore);
                break;
        }

        if (added != null)
        {
            // Faces loaded by scrolling go in at their places; the faces already shown stay.
            var order = sortedFaces.ToList();
            for (int i = 0; i < order.Count; i++)
                if (added.Contains(order[i])) SelectedIdentityFaces.Insert(Math.Min(i, SelectedIdentityFaces.Count), order[i]);
            return;
        }

        var loadedFaces = SelectedIdentityFaces;
        // The shown collection is cleared before the incremental render refills it from the sorted
        // copy.
        loadedFaces.Clear();
        var sortedList = sortedFaces.ToList();
        await RenderCollectionIncrementallyAsync(loadedFaces, sortedList, "Loading faces...", batchSize: 50);
    }

    public bool IsFaceDetailShowingPhoto
    {
        get => _isFaceDetailShowingPhoto;
        set
        {
            // The equality guard avoids raising change events when the value is the same.
            if (_isFaceDetailShowingPhoto == value) return;
            _isFaceDetailShowingPhoto = value;
            OnPropertyChanged(nameof(IsFaceDetailShowingPhoto));
            // The derived IsFaceDetailShowingFace is raised too, so bindings to either view state
            // update together.
            OnPropertyChanged(nameof(IsFaceDetailShowingFace));
        }
    }

    /// <summary>
    /// Has no field of its own; it is always the inverse of IsFaceDetailShowingPhoto.
    /// </summary>
    public bool IsFaceDetailShowingFace => !IsFaceDetailShowingPhoto;

    [RelayCommand]
    private async Task RemoveSuggestedFaceAsync(DetectedFace? face)
    {
        // Only a face that is present in the current suggestions, with an identity open, is
        // handled.
        if (face != null && SuggestedFaces.Contains(face) && SelectedFaceIdentity != null)
        {
            // The face leaves the UI before the cache call, so it disappears even if persisting
            // the ignore state fails.
            SuggestedFaces.Remove(face);
            OnPropertyChanged(nameof(HasSuggestedFaces));

            // Persist ignore state so it doesn't reappear on refresh
            try
            {
                await _cacheService.IgnoreFaceSuggestionAsync(SelectedFaceIdentity.Id, face.Id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to ignore face suggestion");
            }
            // Started without awaiting; the refresh logs its own errors.
            _ = RefreshSuggestedFacesIfNeededAsync();
        }
    }

    [RelayCommand]
    private async Task MergeAllSuggestedFacesAsync()
    {
        if (SelectedFaceIdentity == null || SuggestedFaces.Count == 0) return;

        var progressToken = BeginProgress("Merging Faces", "Merging all suggested faces...");
        try
        {
            // Ids are copied before the suggestions are cleared, so the count and the assignment
            // both use the full set.
            var faceIds = SuggestedFaces.Select(f => f.Id).ToList();
            try
            {
                await Task.Run(() => _cacheService.AssignFacesToIdentityAsync(faceIds, SelectedFaceIdentity.Id));
                // Merged faces are appended to the backing list, so the re-render below shows them
                // without a reload.
                foreach (var f in SuggestedFaces)
                {
                    _loadedDetailFaces.Add(f);
                }
                SuggestedFaces.Clear();
                OnPropertyChanged(nameof(HasSuggestedFaces));
                StatusText = $"Merged {faceIds.Count} faces successfully.";

                // Update centroid
                await Task.Run(() => _cacheService.UpdateIdentityCentroidAsync(SelectedFaceIdentity.Id));

                // Auto-merge newly similar faces
                int autoMergedCount = await Task.Run(() => _cacheService.AutoMergeSimilarFacesAsync(SelectedFaceIdentity.Id, 0.40));
                // The auto-merge at 0.40 runs after the centroid update; when it merges any faces,
                // the status replaces the earlier message with both counts.
                if (autoMergedCount > 0)
                {
                    StatusText = $"Merged {faceIds.Count} faces + {autoMergedCount} auto-merged!";
                }

                // The grid is rebuilt from _loadedDetailFaces, which holds the earlier faces plus
                // the merged suggestions.
                await ApplyDetailSortAndRenderAsync();
                _ = RefreshSuggestedFacesIfNeededAsync();
            }
            catch (Exception ex)
            {
                // One catch covers every step: if assignment fails, nothing local has changed yet,
                // but a later failure leaves the merged faces already moved in the local lists.
                _logger.LogError(ex, "Failed to merge suggested faces");
                StatusText = $"Failed to merge faces: {ex.Message}";
            }
        }
        finally
        {
            EndProgress(progressToken);
        }
    }

    [RelayCommand]
    private async Task MergeSelectedSuggestedFacesAsync()
    {
        if (SelectedFaceIdentity == null || SuggestedFaces.Count == 0) return;

        // Only suggestions the user ticked with IsSelectedForMerge are merged; the rest stay as
        // suggestions.
        var selectedFaces = SuggestedFaces.Where(f => f.IsSelectedForMerge).ToList();
        if (selectedFaces.Count == 0)
        {
            StatusText = "Please select at least 1 suggested face to merge.";
            return;
        }

        var progressToken = BeginProgress("Merging Faces", $"Merging {selectedFaces.Count} suggested faces...");
        try
        {
            var faceIds = selectedFaces.Select(f => f.Id).ToList();
            try
            {
                await Task.Run(() => _cacheService.AssignFacesToIdentityAsync(faceIds, SelectedFaceIdentity.Id));
                // The loop runs over the separate selectedFaces list, so removing items from
                // SuggestedFaces inside it is allowed.
                foreach (var f in selectedFaces)
                {
                    _loadedDetailFaces.Add(f);
                    SuggestedFaces.Remove(f);
                }
                OnPropertyChanged(nameof(HasSuggestedFaces));
                StatusText = $"Merged {faceIds.Count} selected faces successfully.";

                // Update centroid
                await Task.Run(() => _cacheService.UpdateIdentityCentroidAsync(SelectedFaceIdentity.Id));

                // Auto-merge newly similar faces
                int autoMergedCount = await Task.Run(() => _cacheService.AutoMergeSimilarFacesAsync(SelectedFaceIdentity.Id, 0.40));
                if (autoMergedCount > 0)
                {
                    StatusText = $"Merged {faceIds.Count} selected + {autoMergedCount} auto-merged!";
                }

                await ApplyDetailSortAndRenderAsync();
                _ = RefreshSuggestedFacesIfNeededAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to merge selected suggested faces");
                StatusText = $"Failed to merge selected faces: {ex.Message}";
            }
        }
        finally
        {
            EndProgress(progressToken);
        }
    }

    [RelayCommand]
    private async Task SaveFaceIdentityAsync()
    {
        if (SelectedFaceIdentity == null) return;
        try
        {
            // The detail view is closed only after the write succeeds; on failure it stays open
            // with an error status.
            await _cacheService.UpdateFaceIdentityAsync(SelectedFaceIdentity);
            StatusText = "Identity saved successfully.";
            CloseFaceIdentity();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save identity");
            StatusText = $"Failed to save identity: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task SetAsMainPictureAsync(DetectedFace? face)
    {
        if (SelectedFaceIdentity == null || face == null) return;
        try
        {
            // The cache is updated first; the card's BestFaceCrop changes only if that call
            // succeeds, so no reload is needed.
            await _cacheService.SetIdentityMainPictureAsync(SelectedFaceIdentity.Id, face.Id);
            SelectedFaceIdentity.BestFaceCrop = face.FaceCropBytes;
            StatusText = "Main picture updated.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to set main picture");
            StatusText = $"Failed to set main picture: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task RemoveFaceKeepPhotoAsync(DetectedFace? face)
    {
        if (SelectedFaceIdentity == null || face == null) return;
        try
        {
            // The face is unassigned in the cache before the local lists change, so a failure
            // leaves both lists untouched.
            await _cacheService.RemoveFaceFromIdentityAsync(face.Id);
            _loadedDetailFaces.Remove(face);
            SelectedIdentityFaces.Remove(face);
            // The statistics and the cards are counted again as the tab's load counts them.
            await LoadFaceIdentitiesAsync();
            StatusText = "Face removed from identity.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove face");
            StatusText = $"Failed to remove face: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task RemoveFaceDeletePhotoAsync(DetectedFace? face)
    {
        if (SelectedFaceIdentity == null || face == null) return;
        try
        {
            // The photo is deleted only when its path is set and the file exists; the face is
            // still unassigned from the identity either way.
            if (!string.IsNullOrEmpty(face.PhotoPath) && File.Exists(face.PhotoPath))
            {
                await _scanService.DeletePhotosAsync([face.PhotoPath]);
            }
            await _cacheService.RemoveFaceFromIdentityAsync(face.Id);
            _loadedDetailFaces.Remove(face);
            SelectedIdentityFaces.Remove(face);
            // Photo-list edits run on the UI thread under _allPhotosLock; only the first photo
            // whose FilePath matches is removed, TotalPhotos is recounted, and the filter is
            // re-run.
            RunOnUi(() =>
            {
                lock (_allPhotosLock)
                {
                    PhotoScore? existing = _allPhotosList.FirstOrDefault(x => x.FilePath == face.PhotoPath);
                    if (existing != null)
                    {
                        _allPhotosList.Remove(existing);
                        DisplayedPhotos.Remove(existing);
                        TotalPhotos = _allPhotosList.Count;
                    }
                }
                ApplyFilter(-1);
            });
            await LoadFaceIdentitiesAsync();
            StatusText = "Face removed and photo deleted from disk.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete face and photo");
            StatusText = $"Failed to delete photo: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task OpenFaceSourcePhotoAsync(DetectedFace? face)
    {
        // Returns silently when the face has no path or the file is gone; a status message appears
        // only when the launcher reports failure.
        if (face == null || string.IsNullOrEmpty(face.PhotoPath)) return;
        if (!File.Exists(face.PhotoPath)) return;
        if (!await Helpers.PhotoLauncher.LaunchPhotoAsync(face.PhotoPath, _logger))
        {
            StatusText = $"Error opening face source photo '{Path.GetFileName(face.PhotoPath)}'.";
        }
    }
}
