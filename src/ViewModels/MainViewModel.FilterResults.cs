/*
 * Shows an already filtered list of photos in the grid, either as the first page or as the first
 * infinite-scroll batch. It resets the displayed collection and paging counts, then waits for any
 * missing thumbnails of the visible photos. Because a newer filter run can start during that wait,
 * each run carries a version number and compares it with _filterVersion. A run whose version no
 * longer matches stops adding photos and skips the selection, count-text, taskbar and log updates.
 * Progress shows a rendering message, then "Ready." once the UI goes idle, and is then ended.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using OpenCvSharp;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using DateTimeOffsetCollection = System.Collections.Generic.List<System.DateTimeOffset>;
namespace PhotoOrganizerAI.ViewModels
{
    /// <summary>
    /// Main view-model for the application.
    /// </summary>
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Shows the filtered photos in the grid (page or first infinite-scroll batch), unless a
        /// newer filter run has started, and ends the run's progress.
        /// </summary>
        private async Task PopulatePhotosUiCoreAsync(List<PhotoScore> filtered, int myVersion, int myProgressToken = -1)
        {
            try
            {
                _currentFilteredList = filtered;

                // Show progress for UI update
                UpdateProgress(0, $"Rendering {filtered.Count:N0} photos...", "");

                // Update UI on dispatcher
                foreach (var p in DisplayedPhotos)
                    p.PropertyChanged -= Photo_PropertyChanged;

                // Handlers were detached just above, so photos leaving the grid no longer call
                // Photo_PropertyChanged.
                DisplayedPhotos.Clear();

                FilteredCount = filtered.Count;

                HasResults = filtered.Count > 0;

                // Update pagination info (Defensive against initialization order)
                if (PageSize == 0)
                {
                    // If not yet set, restore last known setting from persistence
                    // or default to 24 if this is a fresh start.
                    PageSize = _lastKnownCullerPageSize > 0 ? _lastKnownCullerPageSize : 24;
                }

                // Rounds up so a partial last page counts. For example, 100 photos with PageSize
                // 24 gives ceiling(4.17) = 5 pages, and 0 photos still gives 1 page. A PageSize
                // that is not positive yields 1.
                TotalPages = PageSize > 0 ? Math.Max(1, (int)Math.Ceiling(filtered.Count / (double)PageSize)) : 1;
                CurrentPage = 1;

                List<PhotoScore> visible;
                if (IsCullerPaginationEnabled)
                {
                    visible = filtered.Take(PageSize).ToList();
                }
                else
                {
                    // The first batch uses PageSize, or 50 when PageSize is not positive.
                    var infiniteScrollSize = PageSize > 0 ? PageSize : 50;
                    visible = filtered.Take(infiniteScrollSize).ToList();
                    // A separate copy of the whole filtered list is kept as the source for later
                    // batches. Clearing the loading flag lets the next scroll request start a
                    // batch.
                    _pendingCullerPhotosToLoad = filtered.ToList();
                    _isCullerLoadingMore = false;
                }

                // Pre-warm un-cached thumbnails so they render without hitching during virtualization
                var uncachedToWarm = visible.Where(p => !p.ThumbnailLoaded).ToList();
                if (uncachedToWarm.Count > 0)
                {
                    if (IsOperationActive) OperationProgressText = "Loading thumbnails...";
                    // Thumbnails load at size 512, all at once, and WhenAll waits for every one.
                    // If a load throws, the exception reaches the catch below.
                    var thumbTasks = uncachedToWarm.Select(p => LoadThumbnailAsync(p, 512)).ToList();
                    await Task.WhenAll(thumbTasks);
                }

                // Re-bind and update UI synchronously on the Dispatcher thread to prevent flashing.
                // A run that a newer one overtook during the thumbnail wait adds nothing.
                foreach (var p in visible)
                {
                    // Once a newer run has started, the loop stops. Photos already added by this
                    // run stay in the grid.
                    if (myVersion != _filterVersion) break;
                    // Removing the handler before adding it keeps a photo from being subscribed
                    // twice.
                    p.PropertyChanged -= Photo_PropertyChanged;
                    p.PropertyChanged += Photo_PropertyChanged;
                    DisplayedPhotos.Add(p);
                }

                if (myVersion == _filterVersion)
                {
                    // If nothing is selected, the first shown photo is selected. If the selected
                    // photo is no longer in the filtered list, the first shown photo is selected
                    // instead, or none when the grid is empty.
                    if (SelectedPhoto == null && DisplayedPhotos.Count > 0)
                        SelectedPhoto = DisplayedPhotos[0];
                    else if (SelectedPhoto != null && !filtered.Contains(SelectedPhoto))
                        SelectedPhoto = DisplayedPhotos.FirstOrDefault();

                    UpdateSelectionCount();

                    if (IsCullerPaginationEnabled)
                    {
                        int endOnPage = Math.Min(PageSize, filtered.Count);
                        // The visible range is capped at the total. For example, PageSize 24 with
                        // 100 photos gives "1–24 of 100 photos", and 10 photos gives "1–10 of 10
                        // photos".
                        PageImageCountText = filtered.Count > 0 ? $"1–{endOnPage}  of  {filtered.Count} photos" : "0 photos";
                    }
                    else
                    {
                        // Counts only the photos added so far, which is the first batch.
                        PageImageCountText = filtered.Count > 0 ? $"{DisplayedPhotos.Count} of {filtered.Count} photos (Infinite Scroll)" : "0 photos";
                    }
                    HasResults = filtered.Count > 0;

                    // Update taskbar filter status
                    string filterText;
                    // Only one label is chosen, in this order: search text, duplicates, quality,
                    // location, subject, scene. If none applies, the scene option text is used, or
                    // "All Photos" when that is blank.
                    if (!string.IsNullOrWhiteSpace(CullerSearchQuery))
                        filterText = $"Search: {CullerSearchQuery.Trim()}";
                    else if (_dupFilter == DupFilter.All) filterText = "Duplicates";
                    else if (_dupFilter == DupFilter.NoKeep) filterText = "Duplicates, No Keep";
                    else if (_qualityFilter != QualityFilter.None) filterText = _qualityFilter switch
                    {
                        QualityFilter.Blurry => "Blurry",
                        QualityFilter.TooGrainy => "Too Grainy",
                        QualityFilter.PoorFocus => "Poor Focus",
                        QualityFilter.RedEye => "Red eye",
                        _ => _qualityFilter.ToString()
                    };
                    else if (_locationFilter != LocationFilter.None) filterText = _locationFilter switch
                    {
                        LocationFilter.WithLocation => "With Location",
                        LocationFilter.WithoutLocationWithCoordinates => "Without Location with Coordinates",
                        _ => "Without Location without Coordinates"
                    };
                    else if (!string.IsNullOrEmpty(_subjectFilter)) filterText = _subjectFilter;
                    else if (_sceneFilter != SceneType.None) filterText = _sceneFilter switch
                    {
                        SceneType.Document => "Document",
                        SceneType.Mountain => "Mountains",
                        SceneType.Water => "Water",
                        SceneType.Rain => "Rain",
                        _ => _sceneFilter.ToString()
                    };
                    else
                        filterText = string.IsNullOrWhiteSpace(SelectedSceneOption) ? "All Photos" : SelectedSceneOption;
                    
                    UpdateTaskbarFilterStatus(filterText, filtered.Count);
                    // Raised so that bindings re-read the duplicates state after this run.
                    OnPropertyChanged(nameof(IsDuplicatesFilterActive));

                    _logger.LogInformation(
                        "ApplyFilter v{V}: scene={S} dup={D} count={C}",
                        myVersion, _sceneFilter, _dupFilter, filtered.Count);
                }

                // Show complete state briefly before hiding
                if (IsOperationActive)
                {
                    UpdateProgress(100, "Ready.", "");
                    // Idle, then a short delay, then idle again, so "Ready." stays visible after
                    // rendering settles and before progress ends.
                    await WaitForIdleAsync(); // Wait until UI is responsive
                    await Task.Delay(100);    // Extra breather for rendering
                    await WaitForIdleAsync(); // Wait for rendering to settle
                }

                // Ends this run's own progress token, then separately decrements the permanent
                // progress state.
                EndProgress(myProgressToken);
                EndProgress(); // Also decrement the permanent progress state
            }
            catch (Exception ) { 
                // On failure the exception is swallowed and only this run's token is ended. The
                // permanent progress state and the grid are left as they were.
                EndProgress(myProgressToken);
            }
        }
    }
}
