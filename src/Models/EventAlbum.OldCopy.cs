/*
 * Observable album model whose generated properties carry identity, grid sizes, geofence data and
 * a cached JSON string, with computed text for the geofence and the date range and a simple paging
 * view over Photos. The Photos and SubAlbums setters and the IsExpanded, CurrentPage and PageSize
 * change hooks raise notifications for the derived properties that read them. Those properties
 * hold no state of their own, so bindings see new values only when these notifications fire. A
 * change to PageSize also resets CurrentPage to 1.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PhotoOrganizerAI.Models {
    public partial class EventAlbum : ObservableObject {
        [ObservableProperty]
        private int id;

        [ObservableProperty]
        private Guid? albumGuid;

        [ObservableProperty]
        private string name = string.Empty;

        [ObservableProperty]
        private bool isCheckedForMerge;

        [ObservableProperty]
        private double gridItemSize = 150.0;

        [ObservableProperty]
        private double gridImageSize = 150.0;

        [ObservableProperty]
        private string? cachedPhotosJson;

        private ObservableCollection<PhotoScore> photos = new();
        public ObservableCollection<PhotoScore> Photos {
            get => photos;
            set {
                // SetProperty returns true only when the reference changes, so the count texts are
                // re-announced only then; adding to the existing collection raises nothing here.
                if (SetProperty(ref photos, value)) {
                    OnPropertyChanged(nameof(TotalPhotosCount));
                    OnPropertyChanged(nameof(PhotoCountText));
                }
            }
        }

        private ObservableCollection<EventAlbum> subAlbums = new();
        public ObservableCollection<EventAlbum> SubAlbums {
            get => subAlbums;
            set {
                if (SetProperty(ref subAlbums, value)) {
                    OnPropertyChanged(nameof(TotalPhotosCount));
                    OnPropertyChanged(nameof(PhotoCountText));
                }
            }
        }

        [ObservableProperty]
        private double? centroidLatitude;

        [ObservableProperty]
        private double? centroidLongitude;

        [ObservableProperty]
        private double geoFenceRadiusMeters;

        [ObservableProperty]
        private string? dominantLocationName;

        [ObservableProperty]
        private string? clusterEventName;

        [ObservableProperty]
        private bool isSpatiotemporalEvent;

        public string GeoFenceSummaryText {
            get {
                // A summary appears only when both centroid coordinates are known and the radius
                // is positive; zero or negative radius yields an empty string.
                if (!CentroidLatitude.HasValue || !CentroidLongitude.HasValue || GeoFenceRadiusMeters <= 0) {
                    return "";
                }
                
                // Below 1000 the radius stays in meters with one decimal, otherwise it is shown in
                // kilometers with up to two decimals: 850.25 gives "850.3m", 1234.5 gives
                // "1.23km".
                string radiusText = GeoFenceRadiusMeters < 1000 
                    ? $"{GeoFenceRadiusMeters:0.#}m" 
                    : $"{GeoFenceRadiusMeters / 1000.0:0.##}km";
                    
                // A blank name and the literal "Unknown Location" both end up as "Unknown
                // Location".
                string locationText = string.IsNullOrWhiteSpace(DominantLocationName) || DominantLocationName == "Unknown Location" 
                    ? "Unknown Location" 
                    : DominantLocationName;

                return $"Geofence area: {radiusText} radius near {locationText}";
            }
        }

        public string DateRangeText {
            get {
                if (Photos == null || Photos.Count == 0) return "";
                // Photos without DateTaken are ignored; if none have a date the text is empty.
                var datesList = Photos.Where(p => p.DateTaken.HasValue).Select(p => p.DateTaken!.Value).ToList();
                if (datesList.Count == 0) return "";
                var minDate = datesList.Min();
                var maxDate = datesList.Max();
                // A cluster name containing a hyphen replaces all other formatting, but only once
                // at least one dated photo exists.
                if (ClusterEventName?.Contains("-") == true) {
                    return ClusterEventName;
                }
                if (!string.IsNullOrWhiteSpace(DominantLocationName) && DominantLocationName != "Unknown Location") {
                    // With a usable location, a single-day range shows one full date; otherwise
                    // the start date without year and the end date with year, both followed by " |
                    // " and the location.
                    if (minDate.Date == maxDate.Date) {
                        return $"{minDate:MMM d, yyyy} | {DominantLocationName}";
                    } else {
                        return $"{minDate:MMM d} to {maxDate:MMM d, yyyy} | {DominantLocationName}";
                    }
                }
                if (minDate.Date == maxDate.Date) {
                    return minDate.ToString("MMM d, yyyy");
                }
                // Without a location the range is shortened by what the ends share: same month
                // repeats only the end day and year, same year drops the start year, different
                // years show both years.
                if (minDate.Year == maxDate.Year) {
                    if (minDate.Month == maxDate.Month) {
                        return $"{minDate:MMM d} - {maxDate:d, yyyy}";
                    }
                    return $"{minDate:MMM d} - {maxDate:MMM d, yyyy}";
                }
                return $"{minDate:MMM d, yyyy} - {maxDate:MMM d, yyyy}";
            }
        }

        [ObservableProperty]
        private string? destinationFolderPath;

        /// <summary>
        /// Counts recurse through every nested sub-album, so the total covers the whole tree.
        /// </summary>
        public int TotalPhotosCount => Photos.Count + SubAlbums.Sum(sub => sub.TotalPhotosCount);

        public string PhotoCountText => TotalPhotosCount == 1 ? "1 photo" : $"{TotalPhotosCount} photos";

        [ObservableProperty]
        private bool isExpanded = false;

        public bool IsExpandedAndNoSubAlbums => IsExpanded && !SubAlbums.Any();
        public bool IsExpandedAndHasSubAlbums => IsExpanded && SubAlbums.Any();

        partial void OnIsExpandedChanged(bool value) {
            OnPropertyChanged(nameof(IsExpandedAndNoSubAlbums));
            OnPropertyChanged(nameof(IsExpandedAndHasSubAlbums));
        }

        [ObservableProperty]
        private bool isRenaming = false;

        [ObservableProperty]
        private int currentPage = 1;

        /// <summary>
        /// With this default, any album under 200000 photos fits on one page.
        /// </summary>
        [ObservableProperty]
        private int pageSize = 200000;

        /// <summary>
        /// Zero or negative page size means one page; otherwise pages round up, so 450 photos at
        /// size 200 give 3, and an empty album gives 0.
        /// </summary>
        public int TotalPages => PageSize <= 0 ? 1 : (int)Math.Ceiling(Photos.Count / (double)PageSize);
        public bool HasPagination => Photos.Count > PageSize;
        public bool HasPrevPage => CurrentPage > 1;
        public bool HasNextPage => CurrentPage < TotalPages;
        public string PageText => $"Page {CurrentPage} of {TotalPages}";

        public ObservableCollection<PhotoScore> DisplayedPhotos {
            get {
                // Non-positive page size returns the Photos collection itself; otherwise each read
                // builds a new collection, so edits to it never reach Photos. Page 3 at size 200
                // skips 400 and takes 200.
                if (PageSize <= 0) return Photos;
                int start = (CurrentPage - 1) * PageSize;
                return new ObservableCollection<PhotoScore>(Photos.Skip(start).Take(PageSize));
            }
        }

        partial void OnCurrentPageChanged(int value) {
            // DisplayedPhotos is recomputed on every read, so these notifications are what make
            // bindings fetch the new page.
            OnPropertyChanged(nameof(DisplayedPhotos));
            OnPropertyChanged(nameof(HasPrevPage));
            OnPropertyChanged(nameof(HasNextPage));
            OnPropertyChanged(nameof(PageText));
        }

        partial void OnPageSizeChanged(int value) {
            OnPropertyChanged(nameof(TotalPages));
            OnPropertyChanged(nameof(HasPagination));
            OnPropertyChanged(nameof(HasPrevPage));
            OnPropertyChanged(nameof(HasNextPage));
            OnPropertyChanged(nameof(PageText));
            // Setting CurrentPage raises its own change hook only if the page was not already 1,
            // so DisplayedPhotos is announced explicitly afterwards to cover that case.
            CurrentPage = 1;
            OnPropertyChanged(nameof(DisplayedPhotos));
        }
    }
}
