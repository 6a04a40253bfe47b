/*
 * Keeps the Faces tab in step with the face cache. The full set of identities is held in
 * _allFaceIdentities, and ApplyFacesFilterAndSort fills the bound FaceIdentities from it with a
 * filtered and sorted subset. Selection changes on the shown identities feed a debounced count.
 * Commands delete, merge, re-cluster and prune identities through _cacheService and the face
 * recognition service, then reload through LoadFaceIdentitiesAsync so the cards and statistics are
 * rebuilt. Work that reports progress is wrapped in a BeginProgress/EndProgress pair, and changes
 * to UI-bound state are sent to the dispatcher thread when the call starts elsewhere.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using PhotoOrganizerAI.Utilities;

namespace PhotoOrganizerAI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    #region Faces State & Logic

    /// <summary>
    /// Rebuilds FaceIdentities from _allFaceIdentities in four steps: tab counts, visibility
    /// filter, search filter, sort. Other methods call it after any change to the full list.
    /// </summary>
    public void ApplyFacesFilterAndSort()
    {
        // When a dispatcher exists and this thread is not its own, the call queues itself there
        // and returns. When _dispatcher is null, the comparison gives false and the method runs
        // inline.
        if (_dispatcher?.HasThreadAccess == false)
        {
            _ = _dispatcher.TryEnqueue(ApplyFacesFilterAndSort);
            return;
        }

        // Update counts from ALL identities first (before filtering)
        RecurringIdentitiesCount = _allFaceIdentities.Count(f =>
            f.IsUserVerified || (!string.IsNullOrEmpty(f.Name) && f.Name != "Unknown Person") || f.AssociatedFaces.Count >= 2);
        // This predicate is the exact negation of the recurring one above, so the two counts
        // always add up to _allFaceIdentities.Count. An unverified identity named "Unknown Person"
        // with one face counts as single-photo.
        SinglePhotoIdentitiesCount = _allFaceIdentities.Count(f =>
            !f.IsUserVerified && (string.IsNullOrEmpty(f.Name) || f.Name == "Unknown Person") && f.AssociatedFaces.Count < 2);

        // A null query becomes "", which counts as no search.
        var rawQuery = FacesSearchQuery?.Trim() ?? "";
        var query = _allFaceIdentities.AsEnumerable();

        // When toggle is off and NO search query: default view — show only named / verified / recurring.
        // When a search query IS provided: always search across ALL identities regardless of the toggle,
        // so the user can find (and assign a name to) any identity, including previously unnamed ones
        // hidden by the toggle.
        if (!ShowSinglePhotoFaces && string.IsNullOrWhiteSpace(rawQuery))
        {
            query = query.Where(f => f.IsUserVerified || (!string.IsNullOrEmpty(f.Name) && f.Name != "Unknown Person") || f.AssociatedFaces.Count >= 2);
        }

        // The whole trimmed query is tried first as one token. After that, each space-separated
        // token must match (AND). For "is:named alice", the whole string gives the value "named
        // alice", which matches no is: case. The tokens "is:named" and "alice" must then both
        // match.
        if (!string.IsNullOrWhiteSpace(rawQuery))
        {
            var comp = StringComparison.OrdinalIgnoreCase;
            // Splitting is on spaces only, so a quoted phrase that contains a space becomes
            // separate tokens.
            var tokens = rawQuery.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            query = query.Where(f =>
            {
                // If full query matches, accept identity
                if (MatchesSingleFaceToken(f, rawQuery, comp))
                    return true;

                // Or if there are multiple tokens, and all tokens match, accept identity
                if (tokens.Length > 1)
                {
                    // The first token that fails rejects the identity, and the rest are not
                    // checked.
                    foreach (var token in tokens)
                    {
                        if (!MatchesSingleFaceToken(f, token, comp))
                            return false;
                    }
                    return true;
                }

                // A single-token query is the same string as the full query, which has already
                // failed, so there is nothing left to try.
                return false;
            });
        }

        // Apply sorting
        if (SelectedFacesSortOption == "Face Count (Ascending)")
            query = query.OrderByDescending(f => !string.IsNullOrEmpty(f.Name) && f.Name != "Unknown Person").ThenBy(f => f.AssociatedFaces.Count);
        else if (SelectedFacesSortOption == "Age (Youngest to Oldest)")
            query = query.OrderByDescending(f => !string.IsNullOrEmpty(f.Name) && f.Name != "Unknown Person").ThenBy(f => f.AgeSortWeight);
        else if (SelectedFacesSortOption == "Age (Oldest to Youngest)")
            query = query.OrderByDescending(f => !string.IsNullOrEmpty(f.Name) && f.Name != "Unknown Person").ThenByDescending(f => f.AgeSortWeight);
        else
            query = query.OrderByDescending(f => !string.IsNullOrEmpty(f.Name) && f.Name != "Unknown Person").ThenByDescending(f => f.AssociatedFaces.Count);

        // Every sort option puts named identities first and then applies its own key. An
        // unrecognised option falls to the last branch, which orders by face count descending. The
        // collection is emptied and refilled in sorted order.
        FaceIdentities.Clear();
        foreach (var identity in query)
        {
            // Remove first to prevent double-registration
            identity.PropertyChanged -= FaceIdentity_PropertyChanged;
            identity.PropertyChanged += FaceIdentity_PropertyChanged;
            FaceIdentities.Add(identity);
        }
    }

    /// <summary>
    /// Matches one token against one identity. A known prefix (is:, person:/people:/name:, email:,
    /// phone:, count:/faces:) selects one field. Any other text is searched as a substring across
    /// several fields. Comparisons use the comp argument, which is case-insensitive at the call
    /// site.
    /// </summary>
    private static bool MatchesSingleFaceToken(FaceIdentity f, string token, StringComparison comp)
    {
        // Empty or whitespace tokens match every identity.
        if (string.IsNullOrWhiteSpace(token)) return true;
        // Surrounding quotes are removed, so "\"Ann\"" becomes Ann. A token made only of quotes
        // ends up empty and matches everything.
        token = token.Trim().Trim('"');
        if (token.Length == 0) return true;

        // The value is lowercased, so "is:Verified" works. Unknown values such as "is:foo" match
        // nothing. The recurring and single cases repeat the tab-count predicates.
        if (token.StartsWith("is:", comp))
        {
            var val = token.Substring(3).Trim().ToLowerInvariant();
            return val switch
            {
                "verified" => f.IsUserVerified,
                "recurring" => f.IsUserVerified || (!string.IsNullOrEmpty(f.Name) && f.Name != "Unknown Person") || f.AssociatedFaces.Count >= 2,
                "single" => !f.IsUserVerified && (string.IsNullOrEmpty(f.Name) || f.Name == "Unknown Person") && f.AssociatedFaces.Count < 2,
                "unknown" => string.IsNullOrEmpty(f.Name) || f.Name == "Unknown Person",
                "named" => !string.IsNullOrEmpty(f.Name) && f.Name != "Unknown Person",
                _ => false
            };
        }

        if (token.StartsWith("person:", comp) || token.StartsWith("people:", comp) || token.StartsWith("name:", comp))
        {
            // The value starts after the first colon, so the prefix length does not matter. An
            // empty value, as in "name:", matches any identity whose Name is not null, because
            // Contains("") is true.
            var val = token.Substring(token.IndexOf(':') + 1).Trim();
            return (f.Name?.Contains(val, comp) ?? false);
        }
        else if (token.StartsWith("email:", comp))
        {
            // 6 is the length of "email:". A null EmailAddress never matches.
            var val = token.Substring(6).Trim();
            return (f.EmailAddress?.Contains(val, comp) ?? false);
        }
        else if (token.StartsWith("phone:", comp))
        {
            // 6 is the length of "phone:".
            var val = token.Substring(6).Trim();
            return (f.PhoneNumber?.Contains(val, comp) ?? false);
        }
        else if (token.StartsWith("count:", comp) || token.StartsWith("faces:", comp))
        {
            // The value is an optional operator followed by an integer. ">=" and "<=" are tested
            // before ">" and "<" so that ">=3" is not read as ">" followed by "=3". For example,
            // "faces:>=3" matches an identity with 3 associated faces.
            var val = token.Substring(token.IndexOf(':') + 1).Trim();
            var idCount = f.AssociatedFaces.Count;

            if (val.StartsWith(">="))
            {
                if (int.TryParse(val.Substring(2), out var count)) return idCount >= count;
            }
            else if (val.StartsWith("<="))
            {
                if (int.TryParse(val.Substring(2), out var count)) return idCount <= count;
            }
            else if (val.StartsWith(">"))
            {
                if (int.TryParse(val.Substring(1), out var count)) return idCount > count;
            }
            else if (val.StartsWith("<"))
            {
                if (int.TryParse(val.Substring(1), out var count)) return idCount < count;
            }
            else
            {
                // A bare number means an exact count: "count:2" matches only identities with
                // exactly two faces.
                if (int.TryParse(val, out var count)) return idCount == count;
            }
            // A value that does not parse, such as "count:many", matches nothing.
            return false;
        }
        else
        {
            // General free text: match Name, Email, Phone, or Id
            if (f.Name?.Contains(token, comp) ?? false) return true;
            if (f.EmailAddress?.Contains(token, comp) ?? false) return true;
            if (f.PhoneNumber?.Contains(token, comp) ?? false) return true;
            // The text form of Id is searched too, so free text can match part of an identity's
            // Id.
            if (f.Id.ToString().Contains(token, comp)) return true;
            return false;
        }
    }

    /// <summary>
    /// Empties both lists. The tab counts keep their old values until ApplyFacesFilterAndSort runs
    /// again.
    /// </summary>
    internal void ResetFacesTabState()
    {
        _allFaceIdentities.Clear();
        FaceIdentities.Clear();
    }

    /// <summary>
    /// Replaces the full list with the cache's identities once the await completes, then rebuilds
    /// the visible list and counts.
    /// </summary>
    private async Task LoadFacesAsync()
    {
        var identities = await _cacheService.GetAllIdentitiesAsync();
        _allFaceIdentities.Clear();
        foreach (var item in identities)
        {
            _allFaceIdentities.Add(item);
        }

        ApplyFacesFilterAndSort();
    }

    /// <summary>
    /// Only IsSelected changes cause a recount. Edits to a name or other fields do not.
    /// </summary>
    private void FaceIdentity_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(FaceIdentity.IsSelected))
        {
            UpdateFaceSelectionCount();
        }
    }

    /// <summary>
    /// Debounces the selected count. Each call takes a new token, counts the selected identities on
    /// the thread pool and waits 50 ms. It publishes the count only if no newer call has happened
    /// meanwhile. Selecting 100 cards raises 100 calls, and only the last one writes
    /// SelectedFaceIdentitiesCount.
    /// </summary>
    public void UpdateFaceSelectionCount()
    {
        if (_dispatcher?.HasThreadAccess == false)
        {
            _ = _dispatcher.TryEnqueue(UpdateFaceSelectionCount);
            return;
        }

        var token = Interlocked.Increment(ref _updateFaceSelectionToken);
        _ = Task.Run(async () =>
        {
            var count = FaceIdentities.Count(f => f.IsSelected);
            await Task.Delay(50);
            
            // Stale runs stop here without queuing any UI work.
            if (token != _updateFaceSelectionToken)
            {
                return;
            }

            RunOnUi(() =>
            {
                // The token is checked again on the UI thread because a newer call can arrive
                // between the check above and this callback.
                if (token == _updateFaceSelectionToken)
                {
                    SelectedFaceIdentitiesCount = count;
                }
            });
        });
    }

    /// <summary>
    /// Sets StatusText through Helpers.UiDispatcher.EnsureOnUi. The merge-duplicates and outlier
    /// commands use this route, while the other commands assign StatusText directly.
    /// </summary>
    private void SetStatusTextSafe(string text) => Helpers.UiDispatcher.EnsureOnUi(() => StatusText = text);

    [RelayCommand]
    private void SelectAllFaceIdentities()
    {
        // Only identities visible under the current filter are selected. Each change raises
        // PropertyChanged and starts a recount, and the debounce collapses them into one.
        foreach (var identity in FaceIdentities)
        {
            identity.IsSelected = true;
        }
        UpdateFaceSelectionCount();
    }

    [RelayCommand]
    private void DeselectAllFaceIdentities()
    {
        // Only visible identities are cleared. Identities hidden by the filter keep their
        // IsSelected value.
        foreach (var identity in FaceIdentities)
        {
            identity.IsSelected = false;
        }
        UpdateFaceSelectionCount();
    }

    [RelayCommand]
    private async Task DeleteFaceIdentityKeepPhotosAsync(FaceIdentity? identity)
    {
        // A null parameter is ignored. The cache delete runs first, so if it throws, both
        // in-memory lists stay unchanged and the error is shown.
        if (identity == null) return;
        try
        {
            await _cacheService.DeleteIdentityAsync(identity.Id);
            _allFaceIdentities.Remove(identity);
            FaceIdentities.Remove(identity);
            UpdateFaceSelectionCount();
            // The statistics and the cards are counted again as the tab's load counts them.
            await LoadFaceIdentitiesAsync();
            StatusText = "Identity deleted (photos kept).";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete face identity");
            StatusText = $"Error: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task DeleteFaceIdentityAndPhotosAsync(FaceIdentity? identity)
    {
        if (identity == null) return;
        try
        {
            // The identity's photo paths are read before anything is deleted. Only files that
            // still exist on disk are passed to DeletePhotosAsync.
            var photoPaths = await _cacheService.GetPhotosForIdentityAsync(identity.Id);
            var existingPaths = photoPaths.Where(File.Exists).ToList();

            // As RemoveFaceDeletePhoto does: the files, their library rows and their faces go
            // together. The identity is still deleted, and the status reports just the files that
            // were actually removed.
            await _scanService.DeletePhotosAsync(existingPaths);
            // Counts the existing files that are gone after the call. If 5 paths are returned, 4
            // exist and 3 are removed, the status says 3 photos.
            int deletedCount = existingPaths.Count(p => !File.Exists(p));

            // Every returned path is removed from the in-memory library under _allPhotosLock,
            // including paths whose files were already missing. TotalPhotos is updated inside the
            // same lock.
            lock (_allPhotosLock)
            {
                var photosToRemove = _allPhotosList.Where(z => photoPaths.Contains(z.FilePath)).ToList();
                foreach (var p in photosToRemove)
                {
                    _allPhotosList.Remove(p);
                    DisplayedPhotos.Remove(p);
                }
                TotalPhotos = _allPhotosList.Count;
            }
            // A value of -1 makes ApplyFilter use the current _progressToken.
            ApplyFilter(-1);

            // The identity is deleted only after the photo step succeeds. An exception before this
            // point leaves the identity in the cache.
            await _cacheService.DeleteIdentityAsync(identity.Id);
            _allFaceIdentities.Remove(identity);
            FaceIdentities.Remove(identity);
            UpdateFaceSelectionCount();
            await LoadFaceIdentitiesAsync();
            StatusText = $"Identity and {deletedCount} photos deleted.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete face identity and photos");
            StatusText = $"Error: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task ExecuteMergeIdentityAsync(Tuple<FaceIdentity, FaceIdentity>? payload)
    {
        // Item1 is merged into Item2. A null payload or a null member is ignored. No local list is
        // edited here, because the reload rebuilds them.
        if (payload == null || payload.Item1 == null || payload.Item2 == null) return;
        var source = payload.Item1;
        var target = payload.Item2;

        try
        {
            StatusText = $"Merging {source.Name} into {target.Name}...";
            await _cacheService.MergeIdentitiesAsync(target.Id, new[] { source.Id });
            await LoadFaceIdentitiesAsync();
            StatusText = $"Successfully merged into {target.Name}.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to merge identities");
            StatusText = $"Merge Error: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task DeleteSelectedFaceIdentitiesAsync()
    {
        // ToList takes a snapshot of the selection so the loop can remove items from
        // FaceIdentities while it runs.
        var selected = FaceIdentities.Where(f => f.IsSelected).ToList();
        if (!selected.Any()) return;
        try
        {
            foreach (var identity in selected)
            {
                // Deletes run one at a time. If one throws, the identities already deleted stay
                // deleted, no reload happens, and the error is shown.
                await _cacheService.DeleteIdentityAsync(identity.Id);
                _allFaceIdentities.Remove(identity);
                FaceIdentities.Remove(identity);
            }
            UpdateFaceSelectionCount();
            await LoadFaceIdentitiesAsync();
            StatusText = $"Deleted {selected.Count} identities.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete selected identities");
            StatusText = $"Error: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task MergeSelectedFaceIdentitiesAsync(FaceIdentity? targetIdentity)
    {
        // The target counts as part of the selection even if it is not ticked. The merge needs at
        // least two identities in total: a target plus one selected identity gives 2 and merges 1.
        var selected = FaceIdentities.Where(f => f.IsSelected).ToList();
        if (targetIdentity != null && !selected.Contains(targetIdentity))
        {
            selected.Add(targetIdentity);
        }

        if (selected.Count < 2)
        {
            StatusText = "Please select at least 1 other identity to merge into this one.";
            return;
        }

        const string title = "Merging Identities";
        var progressToken = BeginProgress(title,
            $"Merging {selected.Count - 1} identities into '{targetIdentity?.Name ?? selected.First().Name}'...");

        try
        {
            // With no target, the first selected identity in display order becomes the primary.
            var primary = targetIdentity ?? selected.First();
            // Identities are matched by Id, so the primary is excluded even if it is a different
            // object with the same Id.
            var mergeIds = selected.Where(f => f.Id != primary.Id).Select(f => f.Id).ToList();

            await Task.Run(() => _cacheService.MergeIdentitiesAsync(primary.Id, mergeIds));

            // Now mutate the UI: remove merged identities from the collection.
            foreach (var f in selected.Where(f => f.Id != primary.Id)) FaceIdentities.Remove(f);
            // Clearing the primary's flag raises PropertyChanged, which starts a recount if the
            // handler is attached.
            primary.IsSelected = false;

            // The primary's centroid is recomputed from its merged faces before the auto-merge
            // with the fixed 0.4 argument runs against it.
            await Task.Run(() => _cacheService.UpdateIdentityCentroidAsync(primary.Id));
            var autoMergedCount = await Task.Run(() => _cacheService.AutoMergeSimilarFacesAsync(primary.Id, 0.4));

            await LoadFaceIdentitiesAsync();
            UpdateFaceSelectionCount();

            if (autoMergedCount > 0)
            {
                StatusText = $"Merged {mergeIds.Count} identities into '{primary.Name}' (+ {autoMergedCount} auto-merged faces).";
                return;
            }
            StatusText = $"Merged {mergeIds.Count} identities into '{primary.Name}'.";
            return;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to merge selected identities");
            StatusText = "Failed to merge identities: " + ex.Message;
            return;
        }
        finally
        {
            // Every path that reaches the try ends its progress here. The early return for fewer
            // than two identities happens before BeginProgress.
            EndProgress(progressToken);
        }
    }

    [RelayCommand]
    private async Task ReclusterFacesAsync()
    {
        // Resets every face identity, then clusters again with the current FaceMatchThreshold. The
        // service is resolved from App.Services on each run, and progress stays at 50 throughout
        // the clustering.
        var progressToken = BeginProgress("Re-clustering Faces", "Resetting face identities...");
        try
        {
            StatusText = "Resetting face identities...";
            await Task.Run(() => _cacheService.ResetAllFaceIdentitiesAsync());

            StatusText = "Re-clustering faces with current strictness...";
            UpdateProgress(50, "Re-clustering faces with current strictness...");
            var faceRecognition = App.Services.GetRequiredService<FaceRecognitionService>();
            await Task.Run(async () =>
            {
                // The callback is invoked from inside Task.Run, so the status and progress updates
                // are sent back through RunOnUi.
                await faceRecognition.ClusterFacesAsync(FaceMatchThreshold, (count) =>
                {
                    RunOnUi(() =>
                    {
                        StatusText = $"Clustered {count} faces...";
                        UpdateProgress(50, $"Clustered {count} faces...");
                    });
                });
            });
            await LoadFaceIdentitiesAsync();
            StatusText = "Faces re-clustered successfully.";
            return;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to re-cluster faces");
            StatusText = "Failed to re-cluster faces: " + ex.Message;
            return;
        }
        finally
        {
            EndProgress(progressToken);
        }
    }

    [RelayCommand]
    private async Task ReclusterSingleIdentityAsync(FaceIdentity? identity)
    {
        if (identity == null) return;
        var progressToken = BeginProgress("Re-clustering Identity", $"Resetting and re-clustering {identity.Name}...");
        try
        {
            StatusText = $"Resetting identity {identity.Name}...";
            // Only this identity is reset. After that, the same ClusterFacesAsync call as the full
            // re-cluster runs, this time without a progress callback.
            await Task.Run(() => _cacheService.ResetFaceIdentityAsync(identity.Id));

            StatusText = "Re-clustering faces with current strictness...";
            UpdateProgress(50, "Re-clustering faces with current strictness...");
            var faceRecognition = App.Services.GetRequiredService<FaceRecognitionService>();
            await Task.Run(async () =>
            {
                await faceRecognition.ClusterFacesAsync(FaceMatchThreshold);
            });

            // The identity detail view is closed before the reload.
            CloseFaceIdentity();
            await LoadFaceIdentitiesAsync();

            StatusText = "Identity re-clustered successfully.";
            return;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to re-cluster identity");
            StatusText = "Failed to re-cluster identity: " + ex.Message;
            return;
        }
        finally
        {
            EndProgress(progressToken);
        }
    }

    [RelayCommand]
    private async Task MergeSameNameIdentitiesAsync()
    {
        var progressToken = BeginProgress("Merging Duplicate People", "Consolidating face clusters with matching names or emails...");
        try
        {
            var (mergedCount, peopleCount, mergedNames) = await _cacheService.MergeSameNameIdentitiesAsync();
            await LoadFaceIdentitiesAsync();

            if (mergedCount > 0)
            {
                // At most three names are listed. With five merged names the text reads "A, B, C
                // and 2 others". Singular or plural wording is chosen from the counts.
                var summary = string.Join(", ", mergedNames.Take(3));
                if (mergedNames.Count > 3)
                {
                    summary += $" and {mergedNames.Count - 3} others";
                }

                SetStatusTextSafe($"Merged {mergedCount} duplicate cluster{(mergedCount == 1 ? "" : "s")} across {peopleCount} {(peopleCount == 1 ? "person" : "people")} ({summary}).");
                _logger.LogInformation("Merged {Count} duplicate clusters across {People} people: {Summary}", mergedCount, peopleCount, summary);
            }
            else
            {
                SetStatusTextSafe("No duplicate clusters with matching names or emails were found.");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to merge same-name identities");
            SetStatusTextSafe("Failed to merge duplicate people: " + ex.Message);
        }
        finally
        {
            EndProgress(progressToken);
        }
    }

    [RelayCommand]
    private async Task RemoveAllOutliersFromSelectedIdentityAsync()
    {
        // Works on the open identity's loaded detail faces. Only faces already flagged IsOutlier
        // are removed locally, and nothing happens if there are none.
        if (SelectedFaceIdentity == null) return;

        // Find all faces currently marked as outliers
        var outliers = _loadedDetailFaces.Where(f => f.IsOutlier).ToList();
        if (outliers.Count == 0) return;

        var count = outliers.Count;
        var progressToken = BeginProgress("Removing Outliers", $"Removing {count} outlier face(s) from {SelectedFaceIdentity.Name}...");
        try
        {
            // The cache removes outliers using its own 0.4 argument, while the local lists drop
            // the flagged faces. The local lists change only after the cache call succeeds.
            await _cacheService.RemoveAllOutliersFromIdentityAsync(SelectedFaceIdentity.Id, 0.4);

            // Remove from both lists in memory
            foreach (var face in outliers)
            {
                _loadedDetailFaces.Remove(face);
                SelectedIdentityFaces.Remove(face);
            }

            await Task.Run(() => _cacheService.UpdateIdentityCentroidAsync(SelectedFaceIdentity.Id));
            // After the removal, the identity is reported as having no outliers.
            HasOutliersInSelectedIdentity = false;
            OutliersCountInSelectedIdentity = 0;
            SetStatusTextSafe($"Removed {count} outlier face(s) from '{SelectedFaceIdentity.Name}'.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove outliers from identity");
            SetStatusTextSafe("Failed to remove outliers: " + ex.Message);
        }
        finally
        {
            EndProgress(progressToken);
        }
    }

    #endregion

    /// <summary>
    /// Skips entirely while settings are being applied. Each call takes a new number from
    /// _filterVersion and passes it to ApplyFilterCoreAsync together with a progress token. A
    /// negative progressToken means the current _progressToken is used.
    /// </summary>
    private void ApplyFilter(int progressToken = -1)
    {
        if (_isApplyingSettings) return;

        if (string.IsNullOrWhiteSpace(CullerSearchQuery))
        {
            UpdateFilterAxesFromSelection(SelectedSceneOption);
        }

        int myVersion = Interlocked.Increment(ref _filterVersion);
        int myProgressToken = progressToken >= 0 ? progressToken : _progressToken;

        if (_dispatcher != null)
        {
            _ = Task.Run(async () => await ApplyFilterCoreAsync(myVersion, myProgressToken));
        }
        else
        {
            ApplyFilterCoreAsync(myVersion, myProgressToken).ConfigureAwait(false).GetAwaiter().GetResult();
        }
    }
}
