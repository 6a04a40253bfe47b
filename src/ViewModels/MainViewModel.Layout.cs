/*
 * Handles two layout jobs for the main view model: remembering which settings expanders are open,
 * and sizing the culler grid to the space it has. Expander states are saved and read under keys of
 * the form "{context}_{expanderName}". The context is "NoPhotos" when no photos are loaded, and
 * otherwise the selected tab, so each context keeps its own layout. UpdateCullerGridCapacity turns
 * the viewport size into an item size and a page size. It refreshes the current page only when one
 * of them changes or on the first call.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Linq;
using Windows.Storage;
using Microsoft.UI.Dispatching;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Microsoft.Windows.ApplicationModel.Resources;
using PhotoOrganizerAI.Services;
using PhotoOrganizerAI.Models;

namespace PhotoOrganizerAI.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        public event EventHandler<string>? ThemeChanged;

        public event EventHandler<EventAlbum>? ScrollToAlbumRequested;

        private void SaveExpanderState(string expanderName, bool value)
        {
            // The flag is set only while UpdateExpanderStatesInternal assigns the expander
            // properties, so calls made during that load store nothing.
            if (_isUpdatingExpanders) return;
            // This is the same context choice as the loader, and Maps is the fallback when neither
            // the culler nor the albums tab is selected; for example,
            // "AlbumsTab_IsUIThemeExpanded".
            string suffix = TotalPhotos == 0 ? "NoPhotos" : (IsCullerTabSelected ? "CullerTab" : (IsAlbumsTabSelected ? "AlbumsTab" : "MapsTab"));
            _settingsService?.Set($"{suffix}_{expanderName}", value.ToString());
        }

        private bool GetExpanderState(string key, bool defaultValue)
        {
            // A null settings service, a missing key or a value that is not "True"/"False" all
            // give the default.
            if (_settingsService != null && _settingsService.TryGet(key, out string val) && bool.TryParse(val, out bool result))
                return result;
            return defaultValue;
        }

        public void UpdateExpanderStates()
        {
            if (_dispatcher != null)
            {
                // When a dispatcher exists, the update is queued rather than run inline, so the
                // properties have not changed yet when this method returns.
                _dispatcher.TryEnqueue(() => UpdateExpanderStatesInternal());
            }
            else
            {
                UpdateExpanderStatesInternal();
            }
        }

        private void UpdateExpanderStatesInternal()
        {
            // The finally block clears the flag on the early return and on any exception, so later
            // saves are not blocked.
            _isUpdatingExpanders = true;
            try
            {
                if (TotalPhotos == 0)
                {
                    IsDirectoryScanningExpanded = GetExpanderState("NoPhotos_IsDirectoryScanningExpanded", true);
                    IsUIThemeExpanded = GetExpanderState("NoPhotos_IsUIThemeExpanded", true);
                    IsLayoutSizingExpanded = GetExpanderState("NoPhotos_IsLayoutSizingExpanded", false);
                    IsFilterSortExpanded = GetExpanderState("NoPhotos_IsFilterSortExpanded", false);
                    IsBulkCullingExpanded = GetExpanderState("NoPhotos_IsBulkCullingExpanded", false);
                    IsEventAlbumToolsExpanded = GetExpanderState("NoPhotos_IsEventAlbumToolsExpanded", false);
                    return;
                }

                // With photos loaded, the defaults depend on the tab: filter and bulk culling
                // start open only on the culler tab, and event album tools only on the albums tab.
                string suffix = IsCullerTabSelected ? "CullerTab" : (IsAlbumsTabSelected ? "AlbumsTab" : "MapsTab");

                IsDirectoryScanningExpanded  = GetExpanderState($"{suffix}_IsDirectoryScanningExpanded",  false);
                IsUIThemeExpanded            = GetExpanderState($"{suffix}_IsUIThemeExpanded",  true);
                IsLayoutSizingExpanded       = GetExpanderState($"{suffix}_IsLayoutSizingExpanded",  true);

                IsFilterSortExpanded         = GetExpanderState($"{suffix}_IsFilterSortExpanded",  IsCullerTabSelected);
                IsBulkCullingExpanded        = GetExpanderState($"{suffix}_IsBulkCullingExpanded",  IsCullerTabSelected);
                IsEventAlbumToolsExpanded    = GetExpanderState($"{suffix}_IsEventAlbumToolsExpanded",  IsAlbumsTabSelected);
            }
            finally
            {
                _isUpdatingExpanders = false;
            }
        }

        public void UpdateCullerGridCapacity(double width, double height)
        {
            // A zero or negative size is ignored and changes nothing.
            if (width <= 0 || height <= 0) return;

            // Presets 0-5 map to fixed sizes, and any other value falls back to 250.
            double baseItemSize = CullerThumbnailSizePreset == 0 ? 150 : (CullerThumbnailSizePreset == 1 ? 195 : (CullerThumbnailSizePreset == 2 ? 250 : (CullerThumbnailSizePreset == 3 ? 400 : (CullerThumbnailSizePreset == 4 ? 500 : (CullerThumbnailSizePreset == 5 ? 700 : 250)))));

            // FIXED VIEWPORT MATH: Create a stable layout mathematically immune to scrollbars or text wrapping.
            double safeWidth = Math.Max(baseItemSize, width - 54);
            // Example with preset 2 (250), width 1054 and height 754: safeWidth 1000 gives 4
            // columns, item size 250, rows floor(750/250) = 3, and capacity 12.
            int targetCols = Math.Max(1, (int)Math.Round(safeWidth / baseItemSize));

            // Math.Floor perfectly calculates the size of the item columns to fit.
            double currentItemSize = Math.Floor(safeWidth / targetCols);

            // Remove exactly 4 vertical pixels so visual items never exceed the height threshold.
            int currentRows = Math.Max(1, (int)Math.Floor((height - 4) / currentItemSize));
            int currentCapacity = targetCols * currentRows;

            bool capacityChanged = false;

            // Changes of 2 pixels or less keep the current item size, but the page size is still
            // checked below.
            if (Math.Abs(CullerGridItemSize - currentItemSize) > 2)
            {
                CullerGridItemSize = (int)currentItemSize;
                // The image size follows the item size, so 250 gives 233.
                CullerGridImageSize = (int)currentItemSize - 33 + 16;
                capacityChanged = true;
            }

            {
                // Update page size and total pages IMMEDIATELY if capacity changed
                if (PageSize != currentCapacity)
                {
                    PageSize = currentCapacity;
                    capacityChanged = true;

                    if (_currentFilteredList != null && PageSize > 0)
                    {
                        // Example: 100 filtered photos with a page size of 12 give 9 pages, and a
                        // current page past that is pulled back to the last page.
                        TotalPages = Math.Max(1, (int)Math.Ceiling((double)_currentFilteredList.Count / PageSize));
                        if (CurrentPage > TotalPages) CurrentPage = TotalPages;
                    }
                }
                
                // Always save current capacity
                if (currentCapacity > 0) _lastKnownCullerPageSize = currentCapacity;
            }

            // The sizes are copied to the shared AppLayoutConfig on every call with a positive
            // width and height, even when they are unchanged.
            AppLayoutConfig.Instance.CullerGridItemSize = CullerGridItemSize;
            AppLayoutConfig.Instance.CullerGridImageSize = CullerGridImageSize;

            if (!_cullerCapacityInitialized)
            {
                // The first valid call always counts as a change, so the initial page is loaded
                // once the size is known.
                _cullerCapacityInitialized = true;
                capacityChanged = true;
            }

            // The refresh is skipped when there are no photos or when an operation is active.
            if (capacityChanged && PageSize > 0 && _allPhotosList != null && _allPhotosList.Count > 0 && !IsOperationActive)
            {
                RefreshPage();
            }
        }
    }
}
