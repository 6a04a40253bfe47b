/*
 * Filters, searches and sorts the photo library on a background thread and hands the result to the
 * UI. ApplyFilter stamps each run with a new value of the shared _filterVersion counter and opens
 * a progress indicator. ApplyFilterCoreAsync then narrows _allPhotosList by the search box (person
 * lookup, text match, or text plus semantic similarity), then by at most one category filter, then
 * by the chosen sort. A run whose version is no longer current drops its result, so only the
 * latest request reaches the grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using PhotoOrganizerAI.Helpers;
using WinRT;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Devices.Geolocation;

namespace PhotoOrganizerAI.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Entry point for a filter run: takes a fresh version and a progress token, then awaits
        /// the core work that uses both.
        /// </summary>
        private async Task ApplyFilter()
        {
            // Interlocked gives each concurrent caller a distinct version; any later call makes
            // this one stale, and the stale run discards its results at the version checks in the
            // core.
            var myVersion = Interlocked.Increment(ref _filterVersion);

            // Indeterminate because the run reports no counts while it filters.
            var myProgressToken = BeginProgress("Filtering photos...", "", indeterminate: true);

            await ApplyFilterCoreAsync(myVersion, myProgressToken);
        }

        /// <summary>
        /// Search, category filter and sort of the whole library for filter run myVersion, then the
        /// grid update; the run's progress token is ended on every path. ApplyFilter(int) and
        /// ApplyFilter() both run it.
        /// </summary>
        private async Task ApplyFilterCoreAsync(int myVersion, int myProgressToken)
        {
            // Task.Run keeps the LINQ work, including the semantic search call, off the calling
            // thread; only the grid update is sent back to the UI dispatcher.
            await Task.Run(async () =>
            {
                // Records whether the progress token went on with the results; while false, the
                // finally block must end it itself.
                bool progressHandedOff = false;
                try
                {
                    // Starts from the whole library; each step below wraps the sequence in another
                    // deferred query, evaluated only by a ToList call.
                    IEnumerable<PhotoScore> photosSource = _allPhotosList;

                    if (!string.IsNullOrWhiteSpace(CullerSearchQuery))
                    {
                        var query = CullerSearchQuery.Trim();
                        var comp = StringComparison.OrdinalIgnoreCase;
                        if (query.StartsWith("person:", comp) || query.StartsWith("people:", comp) || query.StartsWith("face:", comp))
                        {
                            // Everything after the first colon, trimmed: "face:  Ana " gives
                            // "Ana", and a bare "person:" gives an empty name.
                            var personName = query.Substring(query.IndexOf(':') + 1).Trim();

                            var targetPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                            // The open person is used only when the query names no one or names
                            // that person exactly, ignoring case.
                            if (_currentFaceFilter != null)
                            {
                                if (string.IsNullOrWhiteSpace(personName) || _currentFaceFilter.Name.Equals(personName, comp))
                                {
                                    foreach (var face in _currentFaceFilter.AssociatedFaces)
                                    {
                                        if (!string.IsNullOrEmpty(face.PhotoPath))
                                        {
                                            targetPaths.Add(face.PhotoPath);
                                        }
                                    }
                                }
                            }

                            // An opened person shows that person's photos only; other identities
                            // are searched when no person is open or the name is another's.
                            if (targetPaths.Count == 0 && _allFaceIdentities != null && _allFaceIdentities.Count > 0)
                            {
                                // An empty name selects every identity; otherwise an identity
                                // matches when its name, email or phone contains the text, so "an"
                                // matches both "Ana" and "Dan".
                                var matchingIdentities = string.IsNullOrWhiteSpace(personName)
                                    ? _allFaceIdentities
                                    : _allFaceIdentities.Where(fi =>
                                        (fi.Name != null && fi.Name.Contains(personName, comp)) ||
                                        (fi.EmailAddress != null && fi.EmailAddress.Contains(personName, comp)) ||
                                        (fi.PhoneNumber != null && fi.PhoneNumber.Contains(personName, comp)));

                                foreach (var identity in matchingIdentities)
                                {
                                    foreach (var face in identity.AssociatedFaces)
                                    {
                                        if (!string.IsNullOrEmpty(face.PhotoPath))
                                        {
                                            targetPaths.Add(face.PhotoPath);
                                        }
                                    }
                                }
                            }

                            // Photos of the matched people are kept, plus any whose own text
                            // matches the full query, prefix included.
                            if (targetPaths.Count > 0)
                            {
                                photosSource = photosSource.Where(p => targetPaths.Contains(p.FilePath) || p.MatchesSearchQuery(query));
                            }
                            else
                            {
                                // With no face hits the search falls back to text matching, trying
                                // both the full query and the bare name.
                                photosSource = photosSource.Where(p => p.MatchesSearchQuery(query) || (!string.IsNullOrWhiteSpace(personName) && p.MatchesSearchQuery(personName)));
                            }
                        }
                        else
                        {
                            // A search without a person prefix clears the open person, so it no
                            // longer limits a later person: query.
                            _currentFaceFilter = null;

                            // Materialized once because it serves both as the fallback result and
                            // as the seed of the combined set below.
                            var matchedByCulled = photosSource.Where(p => p.MatchesSearchQuery(query)).ToList();

                            // Structured prefixes such as score:, date: or folder: use text
                            // matching alone; semantic search runs only for other queries, and
                            // only when the vision service exists.
                            if (_multimodalVisionService != null &&
                                !query.StartsWith("is:", comp) &&
                                !query.StartsWith("score:", comp) &&
                                !query.StartsWith("cluster:", comp) &&
                                !query.StartsWith("group:", comp) &&
                                !query.StartsWith("duplicate:", comp) &&
                                !query.StartsWith("dup:", comp) &&
                                !query.StartsWith("status:", comp) &&
                                !query.StartsWith("date:", comp) &&
                                !query.StartsWith("year:", comp) &&
                                !query.StartsWith("month:", comp) &&
                                !query.StartsWith("folder:", comp) &&
                                !query.StartsWith("dir:", comp) &&
                                !query.StartsWith("path:", comp) &&
                                !query.StartsWith("in:", comp) &&
                                !query.StartsWith("from:", comp) &&
                                !query.StartsWith("missing:", comp))
                            {
                                string semanticQuery = query;
                                // Tag-style prefixes are stripped before the semantic search:
                                // "tag: beach" searches "beach", "#sunset" searches "sunset"; any
                                // other query is searched whole.
                                if (query.StartsWith("subject:", comp) ||
                                    query.StartsWith("object:", comp) ||
                                    query.StartsWith("find:", comp) ||
                                    query.StartsWith("item:", comp) ||
                                    query.StartsWith("scene:", comp) ||
                                    query.StartsWith("tag:", comp) ||
                                    query.StartsWith("tags:", comp) ||
                                    query.StartsWith("label:", comp) ||
                                    query.StartsWith("labels:", comp))
                                {
                                    semanticQuery = query.Substring(query.IndexOf(':') + 1).Trim();
                                }
                                else if (query.StartsWith("#"))
                                {
                                    semanticQuery = query.Substring(1).Trim();
                                }

                                // A query made only of a prefix or "#" leaves nothing to search
                                // semantically, so the text matches stand alone.
                                if (!string.IsNullOrWhiteSpace(semanticQuery))
                                {
                                    // Asks for the 100 most similar photos; an empty answer keeps
                                    // the text matches only.
                                    var semanticResults = _multimodalVisionService.SearchPhotos(semanticQuery, 100);

                                    if (semanticResults.Count > 0)
                                    {
                                        var simDict = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                                        foreach (var res in semanticResults)
                                        {
                                            // Hits under 0.15 similarity are dropped; if a path
                                            // appears twice, the later similarity overwrites the
                                            // earlier.
                                            if (res.Similarity >= 0.15f)
                                            {
                                                simDict[res.FilePath] = res.Similarity;
                                            }
                                        }

                                        // Union of text matches and semantic hits, compared by
                                        // path ignoring case.
                                        var combinedSet = new HashSet<string>(matchedByCulled.Select(p => p.FilePath), StringComparer.OrdinalIgnoreCase);
                                        foreach (var path in simDict.Keys)
                                        {
                                            combinedSet.Add(path);
                                        }

                                        // Text matches rank as 1.0, above every semantic score,
                                        // and the rest follow by similarity: text match, then
                                        // 0.42, then 0.18. The sort further down reorders this,
                                        // and since OrderBy is stable, this ranking only breaks
                                        // its ties.
                                        photosSource = photosSource
                                            .Where(p => combinedSet.Contains(p.FilePath))
                                            .OrderByDescending(p => (p.MatchesSearchQuery(query) ? 1.0f : (simDict.TryGetValue(p.FilePath, out var s) ? s : 0f)))
                                            .ToList();
                                    }
                                    else
                                    {
                                        photosSource = matchedByCulled;
                                    }
                                }
                                else
                                {
                                    photosSource = matchedByCulled;
                                }
                            }
                            else
                            {
                                photosSource = matchedByCulled;
                            }
                        }
                    }
                    else
                    {
                        // An empty search box also clears the open person.
                        _currentFaceFilter = null;
                    }

                    // Only one category filter applies, checked in this order: duplicates, scene,
                    // subject, location, quality.
                    if (_dupFilter != DupFilter.None)
                    {
                        // Groups are counted over the whole library, not the search result,
                        // ignoring deleted photos; a group needs two or more non-deleted members
                        // to count.
                        var validGroupIds = _allPhotosList
                            .Where(p => !p.IsDeleted && !string.IsNullOrEmpty(p.DuplicateGroupId))
                            .GroupBy(p => p.DuplicateGroupId!)
                            .Where(g => g.Count() > 1)
                            .Select(g => g.Key)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);

                        // A group of three with one deleted photo still has two members and is
                        // shown; a lone group member is shown only when its status is Duplicate.
                        photosSource = photosSource.Where(p => p.Status == PhotoStatus.Duplicate || (!string.IsNullOrEmpty(p.DuplicateGroupId) && validGroupIds.Contains(p.DuplicateGroupId)));

                        if (_dupFilter == DupFilter.NoKeep)
                        {
                            // Drops the photos marked to keep, by the user or as best in group,
                            // leaving the ones a cleanup would remove.
                            photosSource = photosSource.Where(p => !p.IsUserKeep && !p.IsBestInGroup);
                        }
                    }
                    else if (_sceneFilter != SceneType.None)
                    {
                        // HasFlag requires every bit of the filter, so a combined filter value
                        // shows only photos that carry all of its scene flags.
                        photosSource = photosSource.Where(p => p.SceneType.HasFlag(_sceneFilter));
                    }
                    else if (!string.IsNullOrEmpty(_subjectFilter))
                    {
                        // Exact subject match, ignoring case, not a substring.
                        photosSource = photosSource.Where(p => string.Equals(p.DetectedSubject, _subjectFilter, StringComparison.OrdinalIgnoreCase));
                    }
                    else if (_locationFilter != LocationFilter.None)
                    {
                        // Three modes: resolved or with coordinates; location missing but
                        // coordinates present; unresolved and without coordinates.
                        if (_locationFilter == LocationFilter.WithLocation)
                            photosSource = photosSource.Where(p => !IsUnresolvedLocation(p) || HasCoordinates(p));
                        else if (_locationFilter == LocationFilter.WithoutLocationWithCoordinates)
                            photosSource = photosSource.Where(p => IsMissingLocation(p) && HasCoordinates(p));
                        else
                            photosSource = photosSource.Where(p => IsUnresolvedLocation(p) && !HasCoordinates(p));
                    }
                    else
                    {
                        switch (_qualityFilter)
                        {
                            case QualityFilter.None:
                                break;
                            case QualityFilter.Blurry:
                                // A sharpness of 14.9 counts as blurry even when the status says
                                // otherwise; 15 does not.
                                photosSource = photosSource.Where(p => p.Status == PhotoStatus.Blurry || p.SharpnessScore < 15);
                                break;
                            case QualityFilter.TooGrainy:
                                photosSource = photosSource.Where(p => p.IsGrainy);
                                break;
                            case QualityFilter.PoorFocus:
                                // Same pattern with a focus cutoff of 20.
                                photosSource = photosSource.Where(p => p.Status == PhotoStatus.PoorFocus || p.FocusScore < 20);
                                break;
                            case QualityFilter.RedEye:
                                photosSource = photosSource.Where(p => p.HasRedEye);
                                break;
                        }
                    }

                    // Both spellings of each option are accepted; "Size" alone sorts largest
                    // first, and any other value, null included, sorts by score, highest first.
                    IOrderedEnumerable<PhotoScore> orderedSource = SelectedSortOption switch
                    {
                        "Date, ascending" => photosSource.OrderBy(p => p.DateTaken),
                        "Date, desending" or "Date, descending" => photosSource.OrderByDescending(p => p.DateTaken),
                        "Threshold, ascending" or "Threshold, asending" => photosSource.OrderBy(p => p.OverallScore),
                        "Threshold, desending" or "Threshold, descending" => photosSource.OrderByDescending(p => p.OverallScore),
                        "Size, ascending" or "Size, asending" => photosSource.OrderBy(p => p.FileSizeBytes),
                        "Size, desending" or "Size, descending" or "Size" => photosSource.OrderByDescending(p => p.FileSizeBytes),
                        _ => photosSource.OrderByDescending(p => p.OverallScore),
                    };

                    // Runs the whole deferred chain here, on the background thread, so the UI
                    // thread receives a finished list.
                    var filtered = orderedSource.ToList();

                    // A newer run has started; returning with the flag still false lets the
                    // finally block end this run's progress.
                    if (myVersion != _filterVersion)
                        return;

                    async Task PopulateUiAsync()
                    {
                        // Checked again on the UI thread, because another run may start between
                        // posting and running.
                        if (myVersion != _filterVersion) return;

                        await PopulatePhotosUiCoreAsync(filtered, myVersion, myProgressToken);
                    }

                    if (_dispatcher != null)
                    {
                        // Set before posting because the finally block runs long before the posted
                        // delegate does, and must not end a token passed on.
                        progressHandedOff = true;
                        UiDispatcher.Post(async () =>
                        {
                            try
                            {
                                await PopulateUiAsync();
                            }
                            catch (Exception uiEx)
                            {
                                // Exceptions from the posted delegate are logged here, as the
                                // surrounding try has already finished when it runs.
                                _logger?.LogError(uiEx, "Unhandled exception in ApplyFilter UI update");
                            }
                        }, DispatcherQueuePriority.Normal, "ApplyFilter");
                    }
                    else
                    {
                        // Without a dispatcher the update runs inline; the flag is set only after
                        // it completes, so a failure leaves the finally block to end the progress.
                        await PopulateUiAsync().ConfigureAwait(false);
                        progressHandedOff = true;
                    }
                }
                catch (Exception ex)
                {
                    // Background failures are logged, not rethrown, so the awaiting caller
                    // completes normally.
                    _logger?.LogError(ex, "Error in ApplyFilter background work");
                }
                finally
                {
                    // Ends the progress only when the token was not passed on with the results.
                    if (!progressHandedOff)
                    {
                        EndProgress(myProgressToken);
                    }
                }
            });
        }
    }
}
