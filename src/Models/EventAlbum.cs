/*
 * Observable album model holding photos and nested sub-albums, with geographic analysis and a
 * paged, reference-counted view of its photos. Geography uses Haversine distances to judge whether
 * the GPS photos fit within a 5 km spread; RecalculateGeoProperties stores the centroid, radius
 * and location name, and GeoFenceSummaryText turns them into display text, deriving missing values
 * itself. Photo collection changes clear CachedPhotosJson, rebuild the single DisplayedPhotos
 * collection in place and raise NotifyChanges, while AddPhotos and AddSubAlbums hold back per-item
 * handling and refresh once at the end. Photos leaving the current page release their thumbnail
 * reference, and TriggerDisplayedPhotosLoad and BoostPhotosResolution load thumbnails for the
 * page. Property notifications raised off the main window's thread are queued onto its dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PhotoOrganizerAI.Models;

public partial class EventAlbum : ObservableObject
{
    /// <summary>
    /// One threshold serves both the centroid-to-photo check and the photo-to-photo check;
    /// exceeding it in either marks the album as spanning several locations.
    /// </summary>
    public const double CentroidMaxDistanceThresholdKm = 5.0;

    /// <summary>
    /// Each new instance gets a fresh 32-hex-digit identifier without hyphens; the setter lets a
    /// loader overwrite it.
    /// </summary>
    public string AlbumGuid { get; set; } = Guid.NewGuid().ToString("N");

    public EventAlbum()
    {
        // The backing field is hooked directly because the Photos setter, which normally moves the
        // subscription, is not run for the initial collection.
        _photos.CollectionChanged += OnPhotosCollectionChanged;
        SubAlbums.CollectionChanged += OnSubAlbumsCollectionChanged;
    }

    public long Id { get; set; }

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private bool _isCheckedForMerge = false;

    [ObservableProperty]
    private int _gridItemSize = 280;

    [ObservableProperty]
    private int _gridImageSize = 263;

    public string? CachedPhotosJson { get; set; }

    private ObservableCollection<PhotoScore> _photos = new();
    public ObservableCollection<PhotoScore> Photos
    {
        get => _photos;
        set
        {
            // The handler is detached from the outgoing collection before the swap; after a
            // successful swap it is attached to the new one and the page is rebuilt from it.
            if (_photos != null)
            {
                _photos.CollectionChanged -= OnPhotosCollectionChanged;
            }
            if (SetProperty(ref _photos, value))
            {
                if (_photos != null)
                {
                    _photos.CollectionChanged += OnPhotosCollectionChanged;
                }
                UpdateDisplayedPhotos();
            }
        }
    }
    public ObservableCollection<EventAlbum> SubAlbums { get; set; } = new();

    /// <summary>
    /// Each geo field re-announces GeoFenceSummaryText when set, so RecalculateGeoProperties
    /// refreshes the summary just by assigning.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GeoFenceSummaryText))]
    private double? _centroidLatitude;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GeoFenceSummaryText))]
    private double? _centroidLongitude;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GeoFenceSummaryText))]
    private double? _geoFenceRadiusMeters;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GeoFenceSummaryText))]
    private string? _dominantLocationName;

    [ObservableProperty]
    private string? _clusterEventName;

    [ObservableProperty]
    private bool _isSpatiotemporalEvent = true;

    /// <summary>
    /// Calculates the Haversine distance between two geographic coordinates in kilometers.
    /// This formula models the Earth as a perfect sphere with radius R = 6371 km.
    /// </summary>
    public static double CalculateDistanceKm(double lat1, double lon1, double lat2, double lon2)
    {
        // Degree differences become radians; a is the haversine of the central angle and c the
        // angle itself. One degree of latitude along a meridian gives c of about 0.01745 rad, so
        // about 111.19 km.
        double dLat = (lat2 - lat1) * Math.PI / 180.0;
        double dLon = (lon2 - lon1) * Math.PI / 180.0;

        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                   Math.Cos(lat1 * Math.PI / 180.0) * Math.Cos(lat2 * Math.PI / 180.0) *
                   Math.Sin(dLon / 2) * Math.Sin(dLon / 2);

        double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        const double earthRadiusKm = 6371.0;

        return earthRadiusKm * c;
    }

    /// <summary>
    /// Photos lacking either coordinate are skipped; an empty or null list gives 0.
    /// </summary>
    public static double ComputeMaxDistanceKm(IReadOnlyList<PhotoScore> gpsPhotos, double centerLat, double centerLon)
    {
        if (gpsPhotos == null || gpsPhotos.Count == 0) return 0.0;
        double maxDist = 0.0;
        foreach (var p in gpsPhotos)
        {
            if (p.Latitude.HasValue && p.Longitude.HasValue)
            {
                double dist = CalculateDistanceKm(centerLat, centerLon, p.Latitude.Value, p.Longitude.Value);
                if (dist > maxDist) maxDist = dist;
            }
        }
        return maxDist;
    }

    /// <summary>
    /// Calculates the maximum pairwise (point-to-point) distance between all GPS photos.
    /// This guarantees that no two photos within the event are more than the max distance apart.
    /// This is strictly more conservative than checking only the distance from the centroid,
    /// because it flags non-contiguous pins as multi-location even if they are close enough to
    /// the mathematical mean center.
    /// </summary>
    public static double ComputeMaxPairwiseDistanceKm(IReadOnlyList<PhotoScore> gpsPhotos)
    {
        // Every pair is compared once, so cost grows with the square of the photo count; fewer
        // than two photos give 0. Two photos 4 km east and 4 km west of the centroid pass the 5 km
        // centroid check but measure 8 km apart here.
        if (gpsPhotos == null || gpsPhotos.Count < 2) return 0.0;
        double maxDist = 0.0;
        for (int i = 0; i < gpsPhotos.Count; i++)
        {
            var p1 = gpsPhotos[i];
            if (!p1.Latitude.HasValue || !p1.Longitude.HasValue) continue;
            for (int j = i + 1; j < gpsPhotos.Count; j++)
            {
                var p2 = gpsPhotos[j];
                if (!p2.Latitude.HasValue || !p2.Longitude.HasValue) continue;
                double dist = CalculateDistanceKm(p1.Latitude.Value, p1.Longitude.Value, p2.Latitude.Value, p2.Longitude.Value);
                if (dist > maxDist) maxDist = dist;
            }
        }
        return maxDist;
    }

    /// <summary>
    /// Names are trimmed, generic labels are dropped, and duplicates are removed without regard to
    /// case, keeping the first spelling seen. One name is returned alone, two are joined with "
    /// &amp; ", three or four with " • ", and six names give the first three plus "(+3 more)".
    /// </summary>
    public static string FormatMultiLocationString(IEnumerable<PhotoScore> photos)
    {
        if (photos == null) return string.Empty;
        var genericBlacklist = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "Unknown", "Unresolved", "Scenic Spot", "Office", "Event Hall", "Seaside", "Mountains", "Beach", "None"
        };

        var uniqueNames = new List<string>();
        foreach (var p in photos)
        {
            if (string.IsNullOrWhiteSpace(p.LocationName)) continue;
            var clean = p.LocationName.Trim();
            
            // Reject generic AI descriptors or visual scene descriptors
            if (genericBlacklist.Contains(clean)) continue;
            // The duplicate check is a linear scan with a case-insensitive comparer, so a name
            // differing only in case keeps its first spelling.
            if (uniqueNames.Contains(clean, System.StringComparer.OrdinalIgnoreCase)) continue;
            
            uniqueNames.Add(clean);
        }

        if (uniqueNames.Count == 0) return string.Empty;
        if (uniqueNames.Count == 1) return uniqueNames[0];
        if (uniqueNames.Count == 2) return $"{uniqueNames[0]} & {uniqueNames[1]}";
        
        if (uniqueNames.Count <= 4)
        {
            return string.Join(" • ", uniqueNames);
        }
        
        // Cap at 3 names + "(+X more)"
        var top3 = uniqueNames.Take(3);
        return $"{string.Join(" • ", top3)} (+{uniqueNames.Count - 3} more)";
    }

    public string GeoFenceSummaryText
    {
        get
        {
            // A blank, "Unknown" or "Scenic Spot" name falls back first to the names of this
            // album's photos, then to up to three distinct usable names from direct sub-albums.
            string locName = !string.IsNullOrWhiteSpace(DominantLocationName) ? DominantLocationName.Trim() : string.Empty;

            // Fallback logic: if DominantLocationName is still generic/unknown/empty or invalid, scan Photos and SubAlbums
            if (string.IsNullOrWhiteSpace(locName) || 
                locName == "Unknown" || 
                locName == "Scenic Spot")
            {
                locName = FormatMultiLocationString(Photos);

                // Fallback to sub-albums if Photos has no valid location
                if (string.IsNullOrWhiteSpace(locName) && SubAlbums != null && SubAlbums.Count > 0)
                {
                    var subLocs = SubAlbums
                        .Select(s => s.DominantLocationName)
                        .Where(l => !string.IsNullOrWhiteSpace(l) && l != "Unknown" && l != "Scenic Spot")
                        .Distinct(System.StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    if (subLocs.Count > 0)
                    {
                        locName = string.Join(" • ", subLocs.Take(3));
                    }
                }
            }

            // Only photos with both coordinates take part in the distance checks below.
            var gpsPhotos = Photos?.Where(p => p.Latitude.HasValue && p.Longitude.HasValue).ToList() ?? new List<PhotoScore>();
            bool isDynamicMultiLocation = false;
            // The spread is judged only with at least two GPS photos; without a stored centroid,
            // the plain mean of their coordinates stands in.
            if (gpsPhotos.Count > 1 && (CentroidLatitude.HasValue || gpsPhotos.Count > 0))
            {
                double cLat = CentroidLatitude ?? gpsPhotos.Average(p => p.Latitude!.Value);
                double cLon = CentroidLongitude ?? gpsPhotos.Average(p => p.Longitude!.Value);
                double maxDist = ComputeMaxDistanceKm(gpsPhotos, cLat, cLon);
                double maxPairwise = ComputeMaxPairwiseDistanceKm(gpsPhotos);
                if (maxDist > CentroidMaxDistanceThresholdKm || maxPairwise > CentroidMaxDistanceThresholdKm)
                {
                    isDynamicMultiLocation = true;
                }
            }

            // For multi-location albums or albums with no stored centroid, a usable name is shown
            // without any radius; a multi-location album with no name gets the generic trip label,
            // and otherwise the code goes on to the radius.
            if (isDynamicMultiLocation || !CentroidLatitude.HasValue)
            {
                if (!string.IsNullOrWhiteSpace(locName) && locName != "Unknown" && locName != "Scenic Spot")
                {
                    return $"📍 {locName}";
                }
                if (isDynamicMultiLocation)
                {
                    return "📍 Multi-Location Trip";
                }
            }

            // Without a stored radius, one is derived from the farthest photo with a 100 m floor,
            // but only when a centroid is stored: a farthest photo 0.042 km away gives 100 m, one
            // 0.35 km away gives 350 m.
            double? radius = GeoFenceRadiusMeters;
            if (!radius.HasValue || radius.Value <= 0)
            {
                if (gpsPhotos.Count > 0 && CentroidLatitude.HasValue && CentroidLongitude.HasValue)
                {
                    double maxDist = ComputeMaxDistanceKm(gpsPhotos, CentroidLatitude.Value, CentroidLongitude.Value);
                    radius = Math.Max(100.0, maxDist * 1000.0);
                }
            }

            // F0 rounds the radius to whole meters.
            var radiusStr = radius.HasValue && radius.Value > 0 ? $" • ~{radius.Value:F0}m radius" : string.Empty;

            if (!string.IsNullOrWhiteSpace(locName) && locName != "Unknown" && locName != "Scenic Spot")
            {
                return $"📍 {locName}{radiusStr}";
            }
            
            if (radius.HasValue && radius.Value > 0)
            {
                return $"📍 ~{radius.Value:F0}m radius";
            }

            // Empty when there is neither a usable name nor a positive radius.
            return string.Empty;
        }
    }

    /// <summary>
    /// The centroid is the arithmetic mean of the coordinates. A spread over 5 km clears the
    /// centroid and radius and sets the name to the multi-location string, which may be empty.
    /// Otherwise the mean, a radius floored at 100 m and the first photo name that is not blank,
    /// Unknown, Scenic Spot or Unresolved are stored; when no such name exists, the previous name
    /// is kept. With no GPS photos the geo fields are cleared under the same name rule, and with no
    /// photos only the final notification runs.
    /// </summary>
    public void RecalculateGeoProperties()
    {
        if (Photos != null && Photos.Count > 0)
        {
            var gpsPhotos = Photos.Where(p => p.Latitude.HasValue && p.Longitude.HasValue).ToList();
            if (gpsPhotos.Count > 0)
            {
                double avgLat = gpsPhotos.Average(p => p.Latitude!.Value);
                double avgLon = gpsPhotos.Average(p => p.Longitude!.Value);

                double maxDistKm = ComputeMaxDistanceKm(gpsPhotos, avgLat, avgLon);
                double maxPairwiseKm = ComputeMaxPairwiseDistanceKm(gpsPhotos);

                if (maxDistKm > CentroidMaxDistanceThresholdKm || maxPairwiseKm > CentroidMaxDistanceThresholdKm)
                {
                    CentroidLatitude = null;
                    CentroidLongitude = null;
                    GeoFenceRadiusMeters = null;
                    DominantLocationName = FormatMultiLocationString(Photos);
                }
                else
                {
                    CentroidLatitude = avgLat;
                    CentroidLongitude = avgLon;
                    GeoFenceRadiusMeters = Math.Max(100.0, maxDistKm * 1000.0);
                    
                    var firstMeaningful = Photos.FirstOrDefault(p => 
                        !string.IsNullOrWhiteSpace(p.LocationName) && 
                        p.LocationName != "Unknown" && 
                        p.LocationName != "Scenic Spot" && 
                        p.LocationName != "Unresolved");
                    if (firstMeaningful != null && !string.IsNullOrWhiteSpace(firstMeaningful.LocationName))
                    {
                        DominantLocationName = firstMeaningful.LocationName.Trim();
                    }
                }
            }
            else
            {
                CentroidLatitude = null;
                CentroidLongitude = null;
                GeoFenceRadiusMeters = null;

                var firstMeaningful = Photos.FirstOrDefault(p => 
                    !string.IsNullOrWhiteSpace(p.LocationName) && 
                    p.LocationName != "Unknown" && 
                    p.LocationName != "Scenic Spot" && 
                    p.LocationName != "Unresolved");
                if (firstMeaningful != null && !string.IsNullOrWhiteSpace(firstMeaningful.LocationName))
                {
                    DominantLocationName = firstMeaningful.LocationName.Trim();
                }
            }
        }

        // Raised explicitly because with no photos no geo field is assigned, so the property
        // attributes would not fire.
        OnPropertyChanged(nameof(GeoFenceSummaryText));
    }

    /// <summary>
    /// Set by AddPhotos so per-item collection events skip their work during a batch.
    /// </summary>
    private bool _isBulkUpdatingPhotos;

    /// <summary>
    /// Any change to the photo list makes the cached JSON stale, so it is dropped before the page
    /// and derived texts are refreshed.
    /// </summary>
    private void OnPhotosCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (_isBulkUpdatingPhotos) return;
        CachedPhotosJson = null;
        UpdateDisplayedPhotos();
        NotifyChanges();
    }

    private void OnSubAlbumsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Raising SubAlbums itself makes bindings re-read the collection and the flags that depend
        // on its count.
        OnPropertyChanged(nameof(SubAlbums));
        NotifyChanges();
    }

    /// <summary>
    /// The handler is detached during the batch so one notification follows all additions; albums
    /// already present according to Contains are skipped.
    /// </summary>
    public void AddSubAlbums(IEnumerable<EventAlbum> albums)
    {
        SubAlbums.CollectionChanged -= OnSubAlbumsCollectionChanged;
        foreach (var album in albums)
        {
            if (!SubAlbums.Contains(album))
            {
                SubAlbums.Add(album);
            }
        }
        SubAlbums.CollectionChanged += OnSubAlbumsCollectionChanged;
        OnPropertyChanged(nameof(SubAlbums));
        NotifyChanges();
    }

    /// <summary>
    /// Photos whose FilePath matches one already present, ignoring case, are skipped, including
    /// repeats within the batch. Clones are added rather than the given instances. The finally
    /// block always clears the flag and does one cache reset, page rebuild and notification, even
    /// if adding throws.
    /// </summary>
    public void AddPhotos(IEnumerable<PhotoScore> photos)
    {
        if (photos == null) return;
        _isBulkUpdatingPhotos = true;
        try
        {
            var existingPaths = new HashSet<string>(Photos.Select(p => p.FilePath), StringComparer.OrdinalIgnoreCase);
            foreach (var photo in photos)
            {
                if (!existingPaths.Contains(photo.FilePath))
                {
                    var clone = photo.Clone();
                    Photos.Add(clone);
                    existingPaths.Add(clone.FilePath);
                }
            }
        }
        finally
        {
            _isBulkUpdatingPhotos = false;
            CachedPhotosJson = null;
            UpdateDisplayedPhotos();
            NotifyChanges();
        }
    }

    /// <summary>
    /// Re-announces the derived display properties so bindings recompute them after bulk or
    /// structural changes.
    /// </summary>
    public void NotifyChanges()
    {
        OnPropertyChanged(nameof(IsExpandedAndNoSubAlbums));
        OnPropertyChanged(nameof(IsExpandedAndHasSubAlbums));
        OnPropertyChanged(nameof(PhotoCountText));
        OnPropertyChanged(nameof(DateRangeText));
        OnPropertyChanged(nameof(GeoFenceSummaryText));
    }

    /// <summary>
    /// Recursively releases all decoded bitmap thumbnails in this album and all subalbums.
    /// </summary>
    public void ClearAllThumbnails()
    {
        // Forces every photo to drop its thumbnail, then recurses into each sub-album, so the
        // whole tree is cleared.
        if (Photos != null)
        {
            foreach (var p in Photos)
            {
                p.ClearThumbnailForce();
            }
        }
        if (SubAlbums != null)
        {
            foreach (var sub in SubAlbums)
            {
                sub.ClearAllThumbnails();
            }
        }
    }

    /// <summary>
    /// When a main window dispatcher exists and the caller is on another thread, the notification
    /// is queued and raised later on the dispatcher thread. Any exception while reaching the
    /// dispatcher is swallowed and the event is raised on the current thread instead.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        try
        {
            var dq = App.MainWindow?.DispatcherQueue;
            if (dq != null && !dq.HasThreadAccess)
            {
                dq.TryEnqueue(() => base.OnPropertyChanged(e));
                return;
            }
        }
        catch (Exception) { }
        
        base.OnPropertyChanged(e);
    }

    /// <summary>
    /// Expanding starts thumbnail loads for the current page; collapsing does nothing here.
    /// </summary>
    partial void OnIsExpandedChanged(bool value)
    {
        if (value)
        {
            TriggerDisplayedPhotosLoad();
        }
    }

    /// <summary>
    /// Albums start expanded, and changes re-announce the two combined expansion flags.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsExpandedAndNoSubAlbums))]
    [NotifyPropertyChangedFor(nameof(IsExpandedAndHasSubAlbums))]
    private bool _isExpanded = true;

    /// <summary>
    /// The service comes from the application's service provider; without it nothing loads. Each
    /// displayed photo with no thumbnail and no load in progress takes a reference and starts a
    /// 512-pixel load, which is not awaited.
    /// </summary>
    public void TriggerDisplayedPhotosLoad()
    {
        if (DisplayedPhotos == null || DisplayedPhotos.Count == 0) return;
        var ts = App.Services?.GetService(typeof(Services.ThumbnailService)) as Services.ThumbnailService;
        if (ts != null)
        {
            foreach (var photo in DisplayedPhotos)
            {
                if (photo.Thumbnail == null && !photo.IsThumbnailLoading)
                {
                    photo.AddThumbnailRef();
                    photo.LoadThumbnailAsync(ts, 512, false);
                }
            }
        }
    }

    /// <summary>
    /// Photos below the target size that are not loading are upgraded, adding a reference only if
    /// they hold none. Only expanded sub-albums are visited, recursively.
    /// </summary>
    public void BoostPhotosResolution(Services.ThumbnailService ts, int targetSize = 1024)
    {
        if (ts == null) return;
        if (DisplayedPhotos != null)
        {
            foreach (var photo in DisplayedPhotos)
            {
                if (photo.CurrentThumbnailSize < targetSize && !photo.IsThumbnailLoading)
                {
                    if (!photo.HasThumbnailRef)
                    {
                        photo.AddThumbnailRef();
                    }
                    photo.LoadHighResolutionAsync(ts, targetSize);
                }
            }
        }

        if (SubAlbums != null)
        {
            foreach (var sub in SubAlbums)
            {
                if (sub != null && sub.IsExpanded)
                {
                    sub.BoostPhotosResolution(ts, targetSize);
                }
            }
        }
    }

    [ObservableProperty]
    private bool _isRenaming = false;

    public bool IsExpandedAndNoSubAlbums => IsExpanded && SubAlbums.Count == 0;
    public bool IsExpandedAndHasSubAlbums => IsExpanded && SubAlbums.Count > 0;

    /// <summary>
    /// Setting a page rebuilds the view, which may clamp the stored value back into the range from
    /// 1 to TotalPages.
    /// </summary>
    private int _currentPage = 1;
    public int CurrentPage
    {
        get => _currentPage;
        set
        {
            if (SetProperty(ref _currentPage, value))
            {
                UpdateDisplayedPhotos();
            }
        }
    }

    /// <summary>
    /// Values below 1 are stored as 1, so PageSize is always at least 1.
    /// </summary>
    private int _pageSize = 21;
    public int PageSize
    {
        get => _pageSize;
        set
        {
            if (value < 1) value = 1;
            if (SetProperty(ref _pageSize, value))
            {
                OnPropertyChanged(nameof(TotalPages));
                UpdateDisplayedPhotos();
            }
        }
    }

    /// <summary>
    /// An empty album counts as one page; 50 photos at size 21 round up from 2.38 to 3 pages.
    /// </summary>
    public int TotalPages => Photos.Count > 0 ? (int)Math.Ceiling((double)Photos.Count / PageSize) : 1;

    public bool HasPagination => Photos.Count > PageSize;
    public bool HasPrevPage => CurrentPage > 1;
    public bool HasNextPage => CurrentPage < TotalPages;
    public string PageText => $"Page {CurrentPage} of {TotalPages}";

    private ObservableCollection<PhotoScore> _displayedPhotos = new();
    public ObservableCollection<PhotoScore> DisplayedPhotos
    {
        get => _displayedPhotos;
        set => SetProperty(ref _displayedPhotos, value);
    }

    private readonly object _displayedPhotosLock = new();

    /// <summary>
    /// The lock serializes rebuilds of the shared DisplayedPhotos collection. With no photos the
    /// page is cleared and reset to 1. Otherwise the page is clamped to between 1 and TotalPages,
    /// and the slice is taken: 50 photos, page 3, size 21 skip 42 and take 8.
    /// </summary>
    public void UpdateDisplayedPhotos()
    {
        lock (_displayedPhotosLock)
        {
            if (_displayedPhotos == null)
            {
                _displayedPhotos = new ObservableCollection<PhotoScore>();
            }

            if (Photos == null || Photos.Count == 0)
            {
                if (DisplayedPhotos.Count > 0)
                {
                    DisplayedPhotos.Clear();
                }
                _currentPage = 1;
                OnPropertyChanged(nameof(CurrentPage));
                OnPropertyChanged(nameof(TotalPages));
                OnPropertyChanged(nameof(HasPagination));
                OnPropertyChanged(nameof(HasPrevPage));
                OnPropertyChanged(nameof(HasNextPage));
                OnPropertyChanged(nameof(PageText));
                return;
            }

            if (_currentPage < 1)
            {
                _currentPage = 1;
                OnPropertyChanged(nameof(CurrentPage));
            }
            var tp = TotalPages;
            if (_currentPage > tp)
            {
                _currentPage = tp;
                OnPropertyChanged(nameof(CurrentPage));
            }

            int ps = Math.Max(1, PageSize);
            var expectedPage = Photos.Skip((_currentPage - 1) * ps).Take(ps).ToList();

            // Check if the exact same photos (references and order) are already displayed
            bool isAlreadyDisplayed = _displayedPhotos.Count == expectedPage.Count;
            // When the same photo instances are already shown in the same order, only the paging
            // texts are re-announced, so bound views are not reset.
            if (isAlreadyDisplayed)
            {
                for (int i = 0; i < expectedPage.Count; i++)
                {
                    if (!ReferenceEquals(_displayedPhotos[i], expectedPage[i]))
                    {
                        isAlreadyDisplayed = false;
                        break;
                    }
                }
            }

            if (isAlreadyDisplayed)
            {
                OnPropertyChanged(nameof(TotalPages));
                OnPropertyChanged(nameof(HasPagination));
                OnPropertyChanged(nameof(HasPrevPage));
                OnPropertyChanged(nameof(HasNextPage));
                OnPropertyChanged(nameof(PageText));
                return;
            }

            if (_displayedPhotos != null)
            {
                // Photos leaving the page release their thumbnail reference; photos that stay keep
                // theirs.
                foreach (var photo in _displayedPhotos)
                {
                    if (!expectedPage.Contains(photo))
                    {
                        photo.ReleaseThumbnailRef();
                    }
                }
            }

            // The collection is refilled in place rather than replaced, so bound views keep the
            // same instance; this raises one reset and then one add per photo.
            DisplayedPhotos.Clear();
            foreach (var photo in expectedPage)
            {
                DisplayedPhotos.Add(photo);
            }
            
            OnPropertyChanged(nameof(TotalPages));
            OnPropertyChanged(nameof(HasPagination));
            OnPropertyChanged(nameof(HasPrevPage));
            OnPropertyChanged(nameof(HasNextPage));
            OnPropertyChanged(nameof(PageText));
        }
    }

    /// <summary>
    /// Moves forward only while a later page exists, so at the last page nothing happens.
    /// </summary>
    public void NextPage()
    {
        if (CurrentPage < TotalPages)
        {
            CurrentPage++;
        }
    }

    /// <summary>
    /// Moves back only above page 1.
    /// </summary>
    public void PrevPage()
    {
        if (CurrentPage > 1)
        {
            CurrentPage--;
        }
    }

    public string DestinationFolderPath { get; set; } = string.Empty;
    public string? FolderPath { get; set; }

    /// <summary>
    /// The album's destination folders before each merge into another album, oldest first; an
    /// unmerge restores the album next to the first.
    /// </summary>
    public List<string>? OriginalSourcePaths { get; set; }

    /// <summary>
    /// Counts the album's saves to the cache.
    /// </summary>
    public int Version { get; set; }

    public bool IsSelected { get; set; }
    public bool IsInheritedChecked { get; set; }
    public bool HasBeenMoved { get; set; }
    public bool IsAlbumLimited { get; set; }

    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public int VideoCount { get; set; }
    public string? ThumbnailPath { get; set; }

    private string _dateRangeText = string.Empty;
    /// <summary>
    /// Stored text set from outside; nothing in this model computes it from the photos, though
    /// NotifyChanges re-announces it.
    /// </summary>
    public string DateRangeText
    {
        get => _dateRangeText;
        set => SetProperty(ref _dateRangeText, value);
    }

    public int TotalPhotosCount
    {
        get
        {
            // A null Photos counts as zero, and every sub-album adds its own recursive total.
            int count = Photos?.Count ?? 0;
            if (SubAlbums != null)
            {
                foreach (var sub in SubAlbums)
                {
                    count += sub.TotalPhotosCount;
                }
            }
            return count;
        }
    }

    /// <summary>
    /// The count is followed by "Photos" for every value, with no singular form.
    /// </summary>
    public string PhotoCountText => $"{TotalPhotosCount} Photos";
}
