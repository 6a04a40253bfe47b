/*
 * Holds one photo's analysis scores, EXIF details, selection state and duplicate-group state as an
 * observable model for UI binding, and adds thumbnail loading, a portrait-aware value score and a
 * text search matcher. Generated observable properties and hand-written setters raise change
 * notifications, and the OnPropertyChanged override moves them onto the main window's dispatcher
 * queue when they are raised off the UI thread. Thumbnail loads share one lock, one cancellation
 * source and a generation counter, so each new request or clear invalidates older ones. Search
 * runs from MatchesSearchQuery through TokenizeQuery into MatchesSingleToken, which in turn calls
 * MatchesSceneCategory and MatchesTag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Globalization;
using System.IO;
using Windows.Foundation;
using Windows.Storage.Streams;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoOrganizerAI.Services;
using System.Text.Json.Serialization;

namespace PhotoOrganizerAI.Models
{
    public partial class PhotoScore : ObservableObject
    {
        /// <summary>
        /// FilePath is this photo's identity. Equals and GetHashCode compare it case-insensitively.
        /// FileName, FolderPath, the thumbnail service calls and most search filters all derive
        /// from it.
        /// </summary>
        public string FilePath { get; set; } = string.Empty;
        public string FileName => Path.GetFileName(FilePath);
        /// <summary>
        /// Path.GetDirectoryName returns null for a root path, so the empty-string fallback lets
        /// the search code call Contains on FolderPath without a null check.
        /// </summary>
        public string FolderPath => Path.GetDirectoryName(FilePath) ?? string.Empty;

        /// <summary>
        /// The generated properties for these fields raise change notifications through the
        /// OnPropertyChanged override below. The percent strings, thresholds and clamping in this
        /// class treat the scores as values on a 0 to 100 scale.
        /// </summary>
        [ObservableProperty] private long fileSizeBytes;
        [ObservableProperty] private double overallScore;
        [ObservableProperty] private double sharpnessScore;
        [ObservableProperty] private double focusScore;
        [ObservableProperty] private double exposureScore;
        [ObservableProperty] private double compositionScore;
        [ObservableProperty] private double faceQualityScore;
        [ObservableProperty] private double eyeOpenScore;
        [ObservableProperty] private double smileScore;
        [ObservableProperty] private bool hasFaces;
        [ObservableProperty] private int faceCount;
        [ObservableProperty] private bool hasRedEye;
        [ObservableProperty] private PhotoStatus status;

        // Head pose
        [ObservableProperty] private string postureCategory = "Unknown";
        /// <summary>
        /// These photo-level pose values are used by ComputePhotoValueScore when no per-face list
        /// exists. The default AngleQualityScore of 100 means a photo without pose data gets the
        /// highest pose score rather than a pose penalty.
        /// </summary>
        [ObservableProperty] private double angleQualityScore = 100.0;
        [ObservableProperty] private double poseRollAngle;
        [ObservableProperty] private double poseYawRatio = 0.5;
        [ObservableProperty] private double posePitchRatio = 0.5;
        /// <summary>
        /// May be null. Every reader in this class checks for null and treats it like an empty
        /// list. Clone does not carry it over.
        /// </summary>
        public List<DetectedFace> ExtractedFaces { get; set; }

        // EXIF data
        [ObservableProperty] private string? cameraMake;
        [ObservableProperty] private string? cameraModel;
        [ObservableProperty] private string? aperture;
        [ObservableProperty] private string? focalLength;
        [ObservableProperty] private string? shutterSpeed;
        /// <summary>
        /// The generated property is named ISO. Clone and the fallback search refer to it by that
        /// name.
        /// </summary>
        [ObservableProperty] private int? iSO;
        [ObservableProperty] private double? latitude;
        [ObservableProperty] private double? longitude;
        [ObservableProperty] private string? locationName;

        /// <summary>
        /// Both coordinates are formatted with the invariant culture, so the query always uses a
        /// dot as the decimal separator (48.5, never 48,5) whatever the user's locale. Without both
        /// coordinates the property returns an empty string, not null.
        /// </summary>
        public string? LocationLink => Latitude.HasValue && Longitude.HasValue
            ? $"https://www.google.com/maps/search/?api=1&query={Latitude.Value.ToString(CultureInfo.InvariantCulture)},{Longitude.Value.ToString(CultureInfo.InvariantCulture)}"
            : string.Empty;

        public bool HasLocation => Latitude.HasValue && Longitude.HasValue;
        /// <summary>
        /// Only the camera model, aperture and shutter speed count here. A photo with just a camera
        /// make, focal length or ISO reports false, and that result also decides the is:exif search
        /// filter.
        /// </summary>
        public bool HasExif => !string.IsNullOrEmpty(CameraModel) ||
                               !string.IsNullOrEmpty(Aperture) ||
                               !string.IsNullOrEmpty(ShutterSpeed);

        [ObservableProperty] private bool isActive;   // which photo is in preview

        /// <summary>
        /// Tags may be null. MatchesTag treats null and empty the same way. Clone copies the tags
        /// into a new collection, so editing a clone's tags leaves the original untouched.
        /// </summary>
        [ObservableProperty]
        private System.Collections.ObjectModel.ObservableCollection<string>? tags;

        private bool _isSelected;
        /// <summary>
        /// A real change also re-raises CheckboxVisible, which depends on this value. SetProperty
        /// returns false when the value is unchanged, so in that case neither notification is sent.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (SetProperty(ref _isSelected, value))
                    OnPropertyChanged(nameof(CheckboxVisible));
            }
        }
        private bool _isAlbumSelected;
        /// <summary>
        /// Mirrors IsSelected for the album checkbox: a change re-raises AlbumCheckboxVisible.
        /// </summary>
        public bool IsAlbumSelected
        {
            get => _isAlbumSelected;
            set
            {
                if (SetProperty(ref _isAlbumSelected, value))
                    OnPropertyChanged(nameof(AlbumCheckboxVisible));
            }
        }

        /// <summary>
        /// Replaced by the two load methods and cleared by ClearThumbnailForce. ThumbnailLoaded is
        /// set to true with every successful assignment and to false when the thumbnail is cleared.
        /// </summary>
        [ObservableProperty] private BitmapImage? thumbnail;
        [ObservableProperty] private bool thumbnailLoaded;

        // Cached thumbnail bytes
        public byte[]? GeneratedThumbnailBytes { get; set; }

        /// <summary>
        /// Guards the cancellation source, the generation counter and the loading flag. Starting a
        /// load, finishing it and clearing the thumbnail therefore cannot interleave on these
        /// fields.
        /// </summary>
        private readonly object _thumbnailLock = new object();
        /// <summary>
        /// Marked volatile because the early-exit checks and IsThumbnailLoading read it outside the
        /// lock.
        /// </summary>
        private volatile bool _isLoadingThumbnail;
        private System.Threading.CancellationTokenSource? _thumbnailCts;
        /// <summary>
        /// The pixel size that the shown Thumbnail was requested at. A value of 0 means no image is
        /// shown.
        /// </summary>
        private int _currentThumbnailSize;
        /// <summary>
        /// The size requested by the load in flight. A later request for the same size or smaller
        /// returns without starting a second load.
        /// </summary>
        private int _loadingTargetSize;
        /// <summary>
        /// Incremented by every started load and by every clear. A finishing load applies its
        /// bitmap, and clears the loading flag, only if its captured number still equals this
        /// value.
        /// </summary>
        private int _requestGeneration;
        public int CurrentThumbnailSize => _currentThumbnailSize;

        /// <summary>
        /// Makes sure a thumbnail of at least targetSize pixels is shown. It returns early when the
        /// current image or a load in flight already covers that size, unless forceUpgrade is set.
        /// Otherwise it tries the service's in-memory cache, then cancels any earlier load and asks
        /// svc.LoadThumbnailAsync for a new bitmap. Exceptions are logged and swallowed, so a
        /// failed load leaves the previous image in place and the caller sees no error.
        /// </summary>
        public async System.Threading.Tasks.Task LoadThumbnailAsync(ThumbnailService svc, int targetSize = 512, bool forceUpgrade = false)
        {
            if (Thumbnail != null && _currentThumbnailSize >= targetSize && !forceUpgrade)
                return;

            if (_isLoadingThumbnail && _loadingTargetSize >= targetSize && !forceUpgrade)
                return;

            // Check cache first
            var cachedBmp = svc.GetCachedBitmap(FilePath);
            if (cachedBmp != null)
            {
                // The cached bitmap is taken to be 512 pixels. With nothing shown yet, a request
                // for 256 or 512 uses it and returns. A request for 1024 skips it and goes on to
                // load the larger image.
                if (_currentThumbnailSize < targetSize && targetSize > 512)
                {
                    // We have a small thumbnail cached, but we need a large one.
                    // Fall through to background load to get the high-res version.
                }
                else
                {
                    Thumbnail = cachedBmp;
                    ThumbnailLoaded = true;
                    // Recording at least 512 lets a later request up to 512 return at the first
                    // check instead of touching the cache again.
                    _currentThumbnailSize = Math.Max(_currentThumbnailSize, 512);
                    if (_currentThumbnailSize >= targetSize && !forceUpgrade)
                        return;
                }
            }

            // Checked again after the cache lookup, to catch a load that another caller started
            // during that lookup.
            if (_isLoadingThumbnail && _loadingTargetSize >= targetSize && !forceUpgrade)
                return;

            System.Threading.CancellationToken ct;
            int generation;
            // The previous source is cancelled and disposed before the new one is made, which
            // stops the older load. The new generation number is copied into a local so the code
            // after the await can tell whether a newer request or a clear arrived in the meantime.
            lock (_thumbnailLock)
            {
                _thumbnailCts?.Cancel();
                _thumbnailCts?.Dispose();
                _thumbnailCts = new System.Threading.CancellationTokenSource();
                ct = _thumbnailCts.Token;

                generation = ++_requestGeneration;
                _isLoadingThumbnail = true;
                _loadingTargetSize = targetSize;
            }

            try
            {
                var bmp = await svc.LoadThumbnailAsync(FilePath, targetSize, ct);
                // A bitmap that arrives after its token was cancelled is dropped, because a newer
                // request or a clear has taken over the thumbnail.
                if (bmp != null && !ct.IsCancellationRequested)
                {
                    // On the UI thread the result is applied directly. From any other thread the
                    // same assignment is handed to Helpers.UiDispatcher.PostSync at normal
                    // priority, so Thumbnail is only set on the UI thread.
                    if (Helpers.UiDispatcher.HasThreadAccess)
                    {
                        lock (_thumbnailLock)
                        {
                            // Example: if request 5 finishes after request 6 has started, 5 does
                            // not equal 6, so the older bitmap does not overwrite the newer one.
                            if (generation == _requestGeneration)
                            {
                                Thumbnail = bmp;
                                ThumbnailLoaded = true;
                                _currentThumbnailSize = targetSize;
                            }
                        }
                    }
                    else
                    {
                        Helpers.UiDispatcher.PostSync(() => 
                        {
                            lock (_thumbnailLock)
                            {
                                if (generation == _requestGeneration)
                                {
                                    Thumbnail = bmp;
                                    ThumbnailLoaded = true;
                                    _currentThumbnailSize = targetSize;
                                }
                            }
                        }, Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal, "LoadThumbnailAsync");
                    }
                }
            }
            catch (System.OperationCanceledException)
            {
                // Cancellation is the normal result when a newer request or a clear supersedes
                // this one, so it is logged only at trace level.
                App.Logger?.LogTrace("LoadThumbnailAsync cancelled for {FilePath}", FilePath);
            }
            catch (Exception ex)
            {
                App.Logger?.LogDebug(ex, "LoadThumbnailAsync failed for {FilePath}", FilePath);
            }
            finally
            {
                // Only the current request clears the flag. A superseded request finishing late
                // would otherwise mark the newer load as done, and a duplicate load could then
                // start.
                lock (_thumbnailLock)
                {
                    if (generation == _requestGeneration)
                    {
                        _isLoadingThumbnail = false;
                    }
                }
            }
        }

        /// <summary>
        /// Asks svc.LoadFullImageAsync for an image of highResSize pixels, using the same
        /// cancellation and generation scheme as LoadThumbnailAsync. A successful result or a
        /// cancellation ends the method. A null bitmap or any other exception falls through to
        /// LoadThumbnailAsync at the same size.
        /// </summary>
        public async System.Threading.Tasks.Task LoadHighResolutionAsync(ThumbnailService svc, int highResSize = 1024)
        {
            if (Thumbnail != null && _currentThumbnailSize >= highResSize)
                return;

            if (_isLoadingThumbnail && _loadingTargetSize >= highResSize)
                return;

            System.Threading.CancellationToken ct;
            int generation;
            lock (_thumbnailLock)
            {
                _thumbnailCts?.Cancel();
                _thumbnailCts?.Dispose();
                _thumbnailCts = new System.Threading.CancellationTokenSource();
                ct = _thumbnailCts.Token;

                generation = ++_requestGeneration;
                _isLoadingThumbnail = true;
                _loadingTargetSize = highResSize;
            }

            try
            {
                var bmp = await svc.LoadFullImageAsync(FilePath, highResSize, ct);
                if (bmp != null && !ct.IsCancellationRequested)
                {
                    if (Helpers.UiDispatcher.HasThreadAccess)
                    {
                        lock (_thumbnailLock)
                        {
                            if (generation == _requestGeneration)
                            {
                                Thumbnail = bmp;
                                ThumbnailLoaded = true;
                                _currentThumbnailSize = highResSize;
                            }
                        }
                    }
                    else
                    {
                        Helpers.UiDispatcher.PostSync(() => 
                        {
                            lock (_thumbnailLock)
                            {
                                if (generation == _requestGeneration)
                                {
                                    Thumbnail = bmp;
                                    ThumbnailLoaded = true;
                                    _currentThumbnailSize = highResSize;
                                }
                            }
                        }, Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal, "LoadHighResolutionAsync");
                    }
                    // Returning here skips the fallback below. A bitmap discarded because of
                    // cancellation does not reach this line; it is caught by the cancellation
                    // check further down.
                    return;
                }
            }
            catch (System.OperationCanceledException)
            {
                App.Logger?.LogTrace("LoadHighResolutionAsync cancelled for {FilePath}", FilePath);
                return;
            }
            catch (Exception ex)
            {
                App.Logger?.LogDebug(ex, "LoadHighResolutionAsync fallback to standard for {FilePath}", FilePath);
            }
            finally
            {
                lock (_thumbnailLock)
                {
                    if (generation == _requestGeneration)
                    {
                        _isLoadingThumbnail = false;
                    }
                }
            }

            // If we couldn't load the high-res version, fall back to standard.
            if (ct.IsCancellationRequested)
                return;
            // Skipped when the token was cancelled, because a newer request or ClearThumbnailForce
            // now owns the thumbnail. forceUpgrade makes LoadThumbnailAsync ignore its size-based
            // early exits and try again at highResSize.
            await LoadThumbnailAsync(svc, highResSize, forceUpgrade: true);
        }

        private long _allocatedMemoryPressure;
        /// <summary>
        /// A count of holders of the thumbnail, changed with Interlocked by the add and release
        /// methods and read through HasThumbnailRef. ClearThumbnailForce resets it to zero.
        /// </summary>
        private int _thumbnailRef;

        public bool HasThumbnailRef => _thumbnailRef > 0;
        public bool IsThumbnailLoading => _isLoadingThumbnail;

        public void AddThumbnailRef() => System.Threading.Interlocked.Increment(ref _thumbnailRef);
        
        /// <summary>
        /// An unmatched release would take the count to -1. Resetting it to 0 keeps HasThumbnailRef
        /// false rather than letting a later add land on zero.
        /// </summary>
        public void ReleaseThumbnailRef()
        {
            if (System.Threading.Interlocked.Decrement(ref _thumbnailRef) < 0)
                _thumbnailRef = 0;
        }

        /// <summary>
        /// Drops the image and the service's in-memory copy, so the next load reads the thumbnail anew.
        /// </summary>
        public void DeleteThumbnail(ThumbnailService? svc)
        {
            ClearThumbnailForce();
            // Dropping the service's copy is needed because LoadThumbnailAsync consults
            // svc.GetCachedBitmap first and would otherwise restore the old bitmap straight away.
            svc?.RemoveFromMemory(FilePath);
        }

        /// <summary>
        /// Resets all thumbnail state at once. Incrementing the generation inside the lock makes
        /// any load still awaiting see a stale number and leave Thumbnail alone, and cancelling its
        /// token makes it drop the result earlier still. The reference count is zeroed as well, so
        /// HasThumbnailRef reads false afterwards.
        /// </summary>
        public void ClearThumbnailForce()
        {
            lock (_thumbnailLock)
            {
                _requestGeneration++; // invalidate any in-flight load
                _thumbnailCts?.Cancel();
                _thumbnailCts?.Dispose();
                _thumbnailCts = null;
                _isLoadingThumbnail = false;
                _thumbnailRef = 0;
            }
            Thumbnail = null;
            ThumbnailLoaded = false;
            _currentThumbnailSize = 0;

            if (_allocatedMemoryPressure > 0)
            {
                GC.RemoveMemoryPressure(_allocatedMemoryPressure);
                _allocatedMemoryPressure = 0;
            }
        }

        [ObservableProperty] private bool isDeleted;

        [ObservableProperty] private bool hasCutFaces;
        /// <summary>
        /// Starts empty, never null. HasDuplicateGroup, IsSimilarInDuplicateGroup and the "similar"
        /// search terms count its entries.
        /// </summary>
        public List<string> SimilarPhotoPaths { get; set; } = new();

        [ObservableProperty] private bool isUserKeep;

        /// <summary>
        /// StatusLabel returns "Keep" whenever IsUserKeep is set, so its binding has to refresh
        /// each time this flag changes.
        /// </summary>
        partial void OnIsUserKeepChanged(bool value) => OnPropertyChanged(nameof(StatusLabel));

        [ObservableProperty] private bool isLowResolution;
        [ObservableProperty] private bool isGrainy;

        // Scene & Subject classes
        [ObservableProperty] private SceneType sceneType;
        [ObservableProperty] private bool isHovered;
        [ObservableProperty] private Point pointerCenter = new Point(0.5, 0.5);

        // Duplicate Group Folders Tracking
        private readonly Lock _duplicateLock = new();
        private readonly List<string> _duplicateFoldersPath = new();
        /// <summary>
        /// Each get returns a new copy, so callers can enumerate it without holding the lock.
        /// Changes made to the returned list do not reach the photo, and every read allocates,
        /// including the read inside HasDuplicateGroup.
        /// </summary>
        public List<string> DuplicateFoldersPath
        {
            get
            {
                using (_duplicateLock.EnterScope())
                {
                    return new List<string>(_duplicateFoldersPath);
                }
            }
        }

        public string DuplicateFoldersPathDisplay
        {
            get
            {
                using (_duplicateLock.EnterScope())
                {
                    // With two recorded folders A and B this reads "A; B". With none it shows the
                    // placeholder text.
                    return _duplicateFoldersPath.Count == 0 ? "No duplicate folders..." : string.Join("; ", _duplicateFoldersPath);
                }
            }
        }

        /// <summary>
        /// Blank paths are ignored, and so are paths already present in another letter case: adding
        /// "trips" after "Trips" changes nothing and sends no notification. The notifications are
        /// raised while the lock is held.
        /// </summary>
        public void AddDuplicateFolderPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            using (_duplicateLock.EnterScope())
            {
                if (!_duplicateFoldersPath.Contains(path, StringComparer.OrdinalIgnoreCase))
                {
                    _duplicateFoldersPath.Add(path);
                    OnPropertyChanged(nameof(DuplicateFoldersPath));
                    OnPropertyChanged(nameof(DuplicateFoldersPathDisplay));
                }
            }
        }

        /// <summary>
        /// Always raises both notifications, even when the list was already empty.
        /// </summary>
        public void ClearDuplicateFoldersPath()
        {
            using (_duplicateLock.EnterScope())
            {
                _duplicateFoldersPath.Clear();
                OnPropertyChanged(nameof(DuplicateFoldersPath));
                OnPropertyChanged(nameof(DuplicateFoldersPathDisplay));
            }
        }
        /// <summary>
        /// Unlike SceneLabel, which is empty for SceneType.None, this returns the word "None", so
        /// bindings and the scene search see a visible value.
        /// </summary>
        public string DisplaySceneLabel => SceneType == SceneType.None ? "None" : SceneLabel;
        [ObservableProperty] private string? detectedSubject = string.Empty;

        /// <summary>
        /// Depends on two inputs, so both the IsSelected setter and OnIsHoveredChanged re-raise it.
        /// </summary>
        public bool CheckboxVisible => IsSelected || IsHovered;
        public bool AlbumCheckboxVisible => IsAlbumSelected || IsHovered;

        private string? _duplicateGroupId;
        /// <summary>
        /// A changed group id re-raises the role properties derived from it, so badges refresh
        /// without the caller notifying them.
        /// </summary>
        public string? DuplicateGroupId
        {
            get => _duplicateGroupId;
            set
            {
                if (SetProperty(ref _duplicateGroupId, value))
                {
                    OnPropertyChanged(nameof(HasDuplicateGroup));
                    OnPropertyChanged(nameof(IsBestInDuplicateGroup));
                    OnPropertyChanged(nameof(IsBadDuplicate));
                    OnPropertyChanged(nameof(DuplicateRoleBadge));
                }
            }
        }

        private bool _isBestInGroup;
        /// <summary>
        /// Changing the best flag flips the photo between keep and delete roles, so every role
        /// property and the recommendation text are re-raised.
        /// </summary>
        public bool IsBestInGroup
        {
            get => _isBestInGroup;
            set
            {
                if (SetProperty(ref _isBestInGroup, value))
                {
                    OnPropertyChanged(nameof(IsBestInDuplicateGroup));
                    OnPropertyChanged(nameof(IsBadDuplicate));
                    OnPropertyChanged(nameof(IsSimilarInDuplicateGroup));
                    OnPropertyChanged(nameof(DuplicateRoleBadge));
                    OnPropertyChanged(nameof(DuplicateRecommendation));
                }
            }
        }

        /// <summary>
        /// Any one of five signals puts the photo in a group: a group id, a Duplicate or Similar
        /// status, similar paths, or recorded duplicate folders. A photo with only one similar path
        /// and Status Keep still counts.
        /// </summary>
        public bool HasDuplicateGroup => !string.IsNullOrEmpty(DuplicateGroupId) || Status == PhotoStatus.Duplicate || Status == PhotoStatus.Similar || SimilarPhotoPaths.Count > 0 || DuplicateFoldersPath.Count > 0;
        public bool IsBestInDuplicateGroup => HasDuplicateGroup && IsBestInGroup;
        /// <summary>
        /// Example: a grouped photo that is not best and has Status Duplicate is bad. The same
        /// photo with Status Similar is not bad; it is similar.
        /// </summary>
        public bool IsBadDuplicate => HasDuplicateGroup && !IsBestInGroup && Status != PhotoStatus.Similar;
        /// <summary>
        /// A photo with no group id but with similar paths counts as similar even when its status
        /// is Duplicate, so with that combination IsBadDuplicate and this property are both true.
        /// </summary>
        public bool IsSimilarInDuplicateGroup => HasDuplicateGroup && !IsBestInGroup && (Status == PhotoStatus.Similar || (string.IsNullOrEmpty(DuplicateGroupId) && SimilarPhotoPaths.Count > 0));

        /// <summary>
        /// Checked in order, so best wins over bad and bad wins over similar. Example: a photo that
        /// is both bad and similar by the rules above shows the delete badge. A photo in no group
        /// shows nothing.
        /// </summary>
        public string DuplicateRoleBadge
            => IsBestInGroup ? "👑 Best (Keep)" :
               IsBadDuplicate ? "🗑️ Duplicate (Delete)" :
               IsSimilarInDuplicateGroup ? "📸 Similar" : string.Empty;

        /// <summary>
        /// Any photo that is neither best nor bad gets the similar-shot text, including one that
        /// belongs to no group.
        /// </summary>
        public string DuplicateRecommendation
            => IsBestInGroup ? "Highest quality photo in this duplicate/similar set. Recommended to keep." :
               IsBadDuplicate ? "Lower rating duplicate. Recommended to delete." :
               "Visually similar shot. Review composition & expressions.";

        [ObservableProperty] private int gridImageSize = 260;
        [ObservableProperty] private int gridItemSize = 280;
        /// <summary>
        /// Math.Round rounds halves to even, so 72.5 shows "72%". The F0 strings below round halves
        /// away from zero, so the same value would show "73%".
        /// </summary>
        public string ScorePercent => $"{Math.Round(OverallScore):0}%";
        public string SharpnessPercent => $"{SharpnessScore:F0}%";
        public string ExposurePercent => $"{ExposureScore:F0}%";
        public string CompositionPercent => $"{CompositionScore:F0}%";
        public string FocusPercent => $"{FocusScore:F0}%";

        /// <summary>
        /// Recomputed on every read, with no change notification of its own. Bindings refresh it
        /// only when something else re-raises it.
        /// </summary>
        public double PhotoValueScore => ComputePhotoValueScore();

        /// <summary>
        /// Blends OverallScore with a portrait score built from pose, smile and eye values plus
        /// bonuses and penalties. Photos with no face signal return OverallScore clamped to 0 to
        /// 100. With a per-face list the pose and smile values come from counting faces; without
        /// one they come from the photo-level pose fields.
        /// </summary>
        public double ComputePhotoValueScore()
        {
            double fallback = OverallScore;
            // All three face signals must be absent before the plain score is used. FaceCount
            // alone above zero is enough to take the portrait path.
            if (!HasFaces && FaceCount == 0 && (ExtractedFaces == null || ExtractedFaces.Count == 0))
            {
                return Math.Clamp(fallback, 0, 100);
            }

            double poseScore;
            double smileScore;
            double eyeScore;
            double groupBonus = 0.0;

            if (ExtractedFaces != null && ExtractedFaces.Count > 0)
            {
                int totalFaces = ExtractedFaces.Count;
                int facingCount = 0;
                int smilingCount = 0;
                double sumAngle = 0;

                foreach (var face in ExtractedFaces)
                {
                    // A face counts as facing if any of these holds: a frontal posture name, an
                    // AngleScore of 75 or more, or yaw within 0.18 and pitch within 0.20 of the
                    // centred value 0.5. Example: yaw 0.62 and pitch 0.45 qualify; yaw 0.70 does
                    // not.
                    bool isFacing =
                        string.Equals(face.PostureCategory, "Frontal_Level", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(face.PostureCategory, "Frontal_Up", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(face.PostureCategory, "Frontal_Down", StringComparison.OrdinalIgnoreCase) ||
                        face.AngleScore >= 75.0 ||
                        (Math.Abs(face.YawRatio - 0.5) <= 0.18 && Math.Abs(face.PitchRatio - 0.5) <= 0.20);

                    if (isFacing) facingCount++;
                    // Faces with no angle score (zero or less) are given 90 if facing and 40 if
                    // not, so missing data does not pull the average down to zero.
                    sumAngle += face.AngleScore > 0 ? face.AngleScore : (isFacing ? 90.0 : 40.0);

                    // Only Happy and Surprise emotion labels count as smiling.
                    if (string.Equals(face.EmotionLabel, "Happy", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(face.EmotionLabel, "Surprise", StringComparison.OrdinalIgnoreCase))
                    {
                        smilingCount++;
                    }
                }

                double facingRatio = (double)facingCount / totalFaces;
                double smileProb = (double)smilingCount / totalFaces;
                double avgIndividualAngle = sumAngle / totalFaces;

                // Example: with 2 faces, both facing and an average angle of 80, poseScore = 1 ×
                // 50 + 80 × 0.5 = 90.
                poseScore = (facingRatio * 50.0) + (avgIndividualAngle * 0.5);
                double smileEmotionScore = smileProb * 100.0;
                // Example: with SmileScore 70 and both faces Happy, the blend is 35 + 50 = 85 and
                // Max keeps 85. The emotion share can only raise the smile value above SmileScore,
                // never lower it.
                smileScore = Math.Max(SmileScore, SmileScore * 0.5 + smileEmotionScore * 0.5);
                eyeScore = EyeOpenScore;

                // Groups of two or more faces all facing the camera get +8, and +7 more if every
                // face smiles or SmileScore is at least 40. A single face never gets these.
                if (totalFaces > 1 && facingCount == totalFaces)
                {
                    groupBonus += 8.0;
                    if (smilingCount == totalFaces || SmileScore >= 40.0)
                        groupBonus += 7.0;
                }
            }
            else
            {
                bool isFacingCamera =
                    string.Equals(PostureCategory, "Frontal_Level", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(PostureCategory, "Frontal_Up", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(PostureCategory, "Frontal_Down", StringComparison.OrdinalIgnoreCase);

                // A frontal posture lifts the pose score to at least 85. Example: Frontal_Level
                // with AngleQualityScore 70 gives 85, while a non-frontal posture keeps 70.
                poseScore = isFacingCamera ? Math.Max(AngleQualityScore, 85.0) : AngleQualityScore;
                smileScore = SmileScore;
                eyeScore = EyeOpenScore;
            }

            double penalty = 0.0;
            // Eye penalties are tiered: 35 for a ClosedEyes status or an eye score below 35, 15
            // for an eye score from 35 up to 50, and none from 50 up.
            if (Status == PhotoStatus.ClosedEyes || eyeScore < 35.0)
                penalty += 35.0;
            else if (eyeScore < 50.0)
                penalty += 15.0;

            if (HasCutFaces)
                penalty += 15.0;

            // Uses the photo-level PostureCategory even when the per-face list was used above. A
            // poseScore below 50 alone is also enough for the 12-point penalty.
            if (PostureCategory.Contains("Turned", StringComparison.OrdinalIgnoreCase) ||
                PostureCategory.Contains("Profile", StringComparison.OrdinalIgnoreCase) ||
                poseScore < 50.0)
                penalty += 12.0;

            // The smile bonus is 15 from 60 up or 8 from 30 up. Pose at 80 or more adds 12 and
            // eyes at 75 or more add 8, all on top of any group bonus.
            double bonus = groupBonus;
            if (smileScore >= 60.0)
                bonus += 15.0;
            else if (smileScore >= 30.0)
                bonus += 8.0;

            if (poseScore >= 80.0)
                bonus += 12.0;

            if (eyeScore >= 75.0)
                bonus += 8.0;

            // Continuing the two-face example with EyeOpenScore 80 and no penalties: 31.5 + 29.75
            // + 24 + 50 (15 + 15 + 12 + 8) = 135.25, clamped to 100. With OverallScore 60 the
            // result is 60 × 0.4 + 100 × 0.6 = 84.
            double rawPhotoValue = (poseScore * 0.35) + (smileScore * 0.35) + (eyeScore * 0.30) + bonus - penalty;
            rawPhotoValue = Math.Clamp(rawPhotoValue, 0.0, 100.0);

            // Blend original baseline generic score with pose-aware portrait score (40% overall, 60% portrait pose-aware)
            return Math.Clamp((fallback * 0.40) + (rawPhotoValue * 0.60), 0.0, 100.0);
        }

        public string PhotoValuePercent => $"{Math.Round(PhotoValueScore)}%";

        /// <summary>
        /// Builds a short label list for portraits, for example "😊 Smiling · 👁️ Alert Eyes · 👥 2/3
        /// Facing". Photos with no face signal get an empty string, the same test
        /// ComputePhotoValueScore uses.
        /// </summary>
        public string PortraitAttributesSummary
        {
            get
            {
                if (!HasFaces && FaceCount == 0 && (ExtractedFaces == null || ExtractedFaces.Count == 0))
                    return string.Empty;

                var parts = new List<string>();

                // Smile / Emotion
                if (SmileScore >= 50.0 || (ExtractedFaces != null && ExtractedFaces.Any(f => string.Equals(f.EmotionLabel, "Happy", StringComparison.OrdinalIgnoreCase))))
                    parts.Add("😊 Smiling");

                // Eyes Open / Closed
                if (Status == PhotoStatus.ClosedEyes || EyeOpenScore < 35.0)
                    parts.Add("🙈 Closed Eyes");
                else if (EyeOpenScore >= 75.0)
                    parts.Add("👁️ Alert Eyes");

                // Pose / Gaze
                if (PostureCategory.Contains("Turned", StringComparison.OrdinalIgnoreCase))
                {
                    parts.Add("👤 Turned Away");
                }
                else if (AngleQualityScore >= 80.0 || PostureCategory.StartsWith("Frontal", StringComparison.OrdinalIgnoreCase))
                {
                    // An empty but non-null face list gives a total of 0, so such a photo reads
                    // "Facing Camera" even when FaceCount is larger. FaceCount is used only when
                    // the list is null.
                    int total = ExtractedFaces?.Count ?? FaceCount;
                    if (total > 1)
                    {
                        // Without a face list every counted face is reported as facing, for
                        // example "3/3 Facing" when FaceCount is 3.
                        int facingCount = ExtractedFaces?.Count(f => f.PostureCategory.StartsWith("Frontal", StringComparison.OrdinalIgnoreCase) || f.AngleScore >= 75.0) ?? total;
                        parts.Add($"👥 {facingCount}/{total} Facing");
                    }
                    else
                    {
                        parts.Add("👀 Facing Camera");
                    }
                }

                return string.Join(" · ", parts);
            }
        }
        /// <summary>
        /// Values without a named case fall to ToString. When ToString yields comma-separated
        /// names, they are joined with '+', for example "Mountain, Water" becomes "Mountain+Water".
        /// </summary>
        public string SceneLabel => SceneType switch
        {
            SceneType.None => string.Empty,
            SceneType.Document => "Document",
            SceneType.Mountain => "Mountain",
            SceneType.Water => "Water",
            SceneType.Rain => "Rain",
            _ => SceneType.ToString().Replace(", ", "+")
        };

        public ulong PerceptualHash { get; set; }
        public byte[]? AverageHash { get; set; }
        public ulong DHash { get; set; }
        public ulong WHash { get; set; }
        public double ContrastScore { get; set; }
        public double TechnicalQuality { get; set; }
        public bool IsSmartKeeper { get; set; }
        public float[]? Embedding { get; set; }
        public bool IsMissingFile { get; set; }
        public string? Folder { get; set; }
        public EventAlbum? AlbumReference { get; set; }
        public string? ContactEmail { get; set; }
        public string? ContactPhone { get; set; }

        /// <summary>
        /// The face identities (clusters) whose faces were found in this photo.
        /// </summary>
        public List<int> FaceClusterIds => ExtractedFaces?.Where(f => f.IdentityId.HasValue).Select(f => f.IdentityId!.Value).Distinct().ToList() ?? new List<int>();

        /// <summary>
        /// The date search filters and the fallback search format this value with the current
        /// culture, so month names follow the user's language.
        /// </summary>
        public DateTime DateTaken { get; set; }
        public DateTime LastModifiedUtc { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        /// <summary>
        /// Uses the multiplication sign, so a fallback search for "1920×1080" matches but
        /// "1920x1080" with the letter x does not.
        /// </summary>
        public string Resolution => $"{Width}×{Height}";
        /// <summary>
        /// Sizes of 1,048,576 bytes or more show in MB, smaller ones in KB, each with one decimal.
        /// Example: 2,621,440 bytes gives "2.5 MB" and 512,000 bytes gives "500.0 KB".
        /// </summary>
        public string FileSizeMB => FileSizeBytes >= 1048576 ? $"{FileSizeBytes / 1048576.0:F1} MB" : $"{FileSizeBytes / 1024.0:F1} KB";

        public string StatusLabel
        {
            get
            {
                // A user keep outranks every status. Statuses without their own case, Keep among
                // them, also read "Keep".
                if (IsUserKeep) return "Keep";
                return Status switch
                {
                    PhotoStatus.Duplicate => "Duplicate",
                    PhotoStatus.Similar => "Similar",
                    PhotoStatus.Blurry => "Blurry",
                    PhotoStatus.PoorFocus => "Poor Focus",
                    PhotoStatus.ClosedEyes => "Eyes Closed",
                    PhotoStatus.Review => "Review",
                    _ => "Keep"
                };
            }
        }

        /// <summary>
        /// Two instances for the same file, differing only in path letter case, are equal. Hash
        /// sets and dictionaries therefore hold one entry per file, and GetHashCode below uses the
        /// same comparer to stay consistent.
        /// </summary>
        public override bool Equals(object? obj)
        {
            return obj is PhotoScore other && string.Equals(FilePath, other.FilePath, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(FilePath);
        }

        /// <summary>
        /// When a notification is raised from a background thread, it is queued on the main
        /// window's dispatcher and this call returns before handlers run. If there is no main
        /// window or queue, or reading it throws, the event is raised on the calling thread
        /// instead.
        /// </summary>
        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            try
            {
                var queue = App.MainWindow?.DispatcherQueue;
                if (queue is not null && !queue.HasThreadAccess)
                {
                    queue.TryEnqueue(() => base.OnPropertyChanged(e));
                    return;
                }
            }
            catch (Exception) { }

            base.OnPropertyChanged(e);
        }

        /// <summary>
        /// SceneLabel and DisplaySceneLabel are both computed from SceneType, so each change must
        /// re-raise them.
        /// </summary>
        partial void OnSceneTypeChanged(SceneType value)
        {
            OnPropertyChanged(nameof(SceneLabel));
            OnPropertyChanged(nameof(DisplaySceneLabel));
        }

        /// <summary>
        /// Both checkbox visibilities include the hover state, so hovering shows or hides both
        /// checkboxes.
        /// </summary>
        partial void OnIsHoveredChanged(bool value)
        {
            OnPropertyChanged(nameof(CheckboxVisible));
            OnPropertyChanged(nameof(AlbumCheckboxVisible));
        }

        /// <summary>
        /// Makes a detached copy of the analysis data. Tags, SimilarPhotoPaths and the duplicate
        /// folders get new collections, while AverageHash still refers to the same array. Members
        /// left out of the initializer, such as ExtractedFaces, DHash, WHash, Embedding and the
        /// thumbnail state, keep their defaults in the copy.
        /// </summary>
        public PhotoScore Clone()
        {
            var photoScore = new PhotoScore
            {
                FilePath = FilePath,
                FileSizeBytes = FileSizeBytes,
                OverallScore = OverallScore,
                SharpnessScore = SharpnessScore,
                FocusScore = FocusScore,
                ExposureScore = ExposureScore,
                CompositionScore = CompositionScore,
                FaceQualityScore = FaceQualityScore,
                EyeOpenScore = EyeOpenScore,
                SmileScore = SmileScore,
                HasFaces = HasFaces,
                FaceCount = FaceCount,
                HasRedEye = HasRedEye,
                Status = Status,
                CameraMake = CameraMake,
                CameraModel = CameraModel,
                Aperture = Aperture,
                FocalLength = FocalLength,
                ShutterSpeed = ShutterSpeed,
                ISO = ISO,
                Latitude = Latitude,
                Longitude = Longitude,
                LocationName = LocationName,
                IsActive = IsActive,
                Tags = Tags != null ? new System.Collections.ObjectModel.ObservableCollection<string>(Tags) : null,
                IsDeleted = IsDeleted,
                HasCutFaces = HasCutFaces,
                IsUserKeep = IsUserKeep,
                IsLowResolution = IsLowResolution,
                IsGrainy = IsGrainy,
                PostureCategory = PostureCategory,
                AngleQualityScore = AngleQualityScore,
                PoseRollAngle = PoseRollAngle,
                PoseYawRatio = PoseYawRatio,
                PosePitchRatio = PosePitchRatio,
                SceneType = SceneType,
                DetectedSubject = DetectedSubject,
                DuplicateGroupId = DuplicateGroupId,
                IsBestInGroup = IsBestInGroup,
                PerceptualHash = PerceptualHash,
                AverageHash = AverageHash,
                DateTaken = DateTaken,
                LastModifiedUtc = LastModifiedUtc,
                Width = Width,
                Height = Height,
                GridImageSize = GridImageSize,
                GridItemSize = GridItemSize
            };

            if (SimilarPhotoPaths != null)
            {
                photoScore.SimilarPhotoPaths = new List<string>(SimilarPhotoPaths);
            }

            // Adding through AddDuplicateFolderPath takes the copy's lock and keeps the
            // case-insensitive duplicate rule.
            foreach (var p in DuplicateFoldersPath)
            {
                photoScore.AddDuplicateFolderPath(p);
            }

            // The copy starts with no image and unselected, so it does not share a UI bitmap or
            // selection with the original.
            photoScore.Thumbnail = null;
            photoScore.IsSelected = false;
            photoScore.IsAlbumSelected = false;

            return photoScore;
        }

        /// <summary>
        /// Case-insensitive search over metadata, duplicate groups, scene and tags.
        /// Supports space-separated multi-keyword matching (all tokens must match) and prefix filters such as
        /// is:, tag:, folder:, scene:, subject:, cluster:, status:, camera:, date:, score:, sharpness:, focus:.
        /// </summary>
        public bool MatchesSearchQuery(string query)
        {
            // An empty or blank query matches every photo, so clearing the search box shows
            // everything.
            if (string.IsNullOrWhiteSpace(query))
                return true;

            // The whole trimmed query is tried as one token first. This lets values containing
            // spaces, such as "folder:Car Photos" or "missing in:Trips", match before the
            // tokenizer would split them apart.
            string q = query.Trim();
            StringComparison comp = StringComparison.OrdinalIgnoreCase;

            // First, see if the entire trimmed query matches as a single token/filter
            if (MatchesSingleToken(q, comp))
                return true;

            // Tokenize query while preserving quoted phrases
            var tokens = TokenizeQuery(q);

            // A query that splits into one token or none was already decided by the whole-query
            // check above.
            if (tokens.Count <= 1)
                return false; // Single token was already checked above

            // Evaluate multi-token queries (e.g. "#car in:Car_Photos" or "is:duplicate keep")
            // Each token must find a match somewhere in the metadata index (implicit AND).
            foreach (var token in tokens)
            {
                // Implicit AND: "is:duplicate keep" matches only photos that satisfy both
                // is:duplicate and keep.
                if (!MatchesSingleToken(token, comp))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Splits a query on whitespace, commas, semicolons, '&amp;' and '+'. Quote characters are
        /// removed, and they keep separators inside a quoted span. Example: in:"Car Photos" beach
        /// becomes the tokens in:Car Photos and beach. An unclosed quote keeps the rest of the
        /// query in one token.
        /// </summary>
        private static List<string> TokenizeQuery(string query)
        {
            var tokens = new List<string>();
            if (string.IsNullOrWhiteSpace(query))
                return tokens;

            bool inQuotes = false;
            var current = new System.Text.StringBuilder();

            for (int i = 0; i < query.Length; i++)
            {
                char c = query[i];

                if (c == '"')
                {
                    inQuotes = !inQuotes;
                    continue;
                }

                bool isSeparator = char.IsWhiteSpace(c) || c == ',' || c == ';' || c == '&' || c == '+';

                if (isSeparator && !inQuotes)
                {
                    // A separator right after a colon is dropped, so "in: Trips" becomes the
                    // single token "in:Trips". Only the first word after the colon joins; a
                    // following word becomes its own token unless it is quoted.
                    if (current.Length > 0 && current[current.Length - 1] == ':')
                    {
                        // Keep ':' attached to media/metadata prefixes like "in:Car Photos"
                        continue;
                    }

                    if (current.Length > 0)
                    {
                        string t = current.ToString().Trim();
                        // The filler words "and" and "with" are discarded, so "#car and in:Trips"
                        // yields two tokens.
                        if (t.Length > 0 && !string.Equals(t, "and", StringComparison.OrdinalIgnoreCase) && !string.Equals(t, "with", StringComparison.OrdinalIgnoreCase))
                        {
                            tokens.Add(t);
                        }
                        current.Clear();
                    }
                }
                else
                {
                    current.Append(c);
                }
            }

            // Flushes the text after the last separator, applying the same filler-word rule.
            if (current.Length > 0)
            {
                string last = current.ToString().Trim();
                if (last.Length > 0 && !string.Equals(last, "and", StringComparison.OrdinalIgnoreCase) && !string.Equals(last, "with", StringComparison.OrdinalIgnoreCase))
                {
                    tokens.Add(last);
                }
            }

            return tokens;
        }

        /// <summary>
        /// Returns true when this photo has a tag that matches <paramref name="tagQuery"/>
        /// (supports partial matching, case-insensitive). Empty query returns false.
        /// </summary>
        public bool MatchesTag(string tagQuery, StringComparison comp = StringComparison.OrdinalIgnoreCase)
        {
            // A photo without tags never matches, whatever the query.
            if (string.IsNullOrWhiteSpace(tagQuery) || Tags == null || Tags.Count == 0)
                return false;

            // A leading '#' is removed so "#beach" and "beach" behave the same. Matching is by
            // substring, so "beach" matches a tag "Beach Day".
            string clean = tagQuery.Trim().TrimStart('#').Trim();
            if (clean.Length == 0)
                return false;

            return Tags.Any(t => !string.IsNullOrWhiteSpace(t) && (t.Contains(clean, comp) || string.Equals(t.Trim(), clean, comp)));
        }

        /// <summary>
        /// Matches this photo against semantic scene categories (e.g. "document", "mountain", "water")
        /// by checking SceneType flags, DetectedSubject labels, and tags.
        /// </summary>
        public bool MatchesSceneCategory(string sceneQuery, StringComparison comp = StringComparison.OrdinalIgnoreCase)
        {
            // An empty query means any scene at all: true whenever a SceneType is set.
            if (string.IsNullOrWhiteSpace(sceneQuery))
                return SceneType != SceneType.None || !string.IsNullOrWhiteSpace(SceneLabel);

            // The query is lower-cased so the synonym switch below matches regardless of how it
            // was typed.
            string q = sceneQuery.Trim().ToLowerInvariant();

            // 1. Check existing explicit SceneType / SceneLabel / DetectedSubject
            if (SceneLabel != null && SceneLabel.Contains(q, comp)) return true;
            // For SceneType.None this label is "None", so queries such as "none" or "no" match
            // photos without a scene here.
            if (DisplaySceneLabel != null && DisplaySceneLabel.Contains(q, comp)) return true;
            if (SceneType.ToString().Contains(q, comp)) return true;

            // 2. Synonyms & semantic vocabulary mapping
            switch (q)
            {
                // Each synonym group checks, in turn, the matching SceneType flag, a substring in
                // DetectedSubject, and finally a tag containing the query word itself. A miss on
                // all three leads to the false at the end.
                case "document":
                case "documents":
                case "doc":
                case "docs":
                case "paper":
                case "papers":
                case "receipt":
                case "receipts":
                case "scan":
                case "scans":
                case "text":
                case "invoice":
                case "form":
                case "letter":
                case "pdf":
                case "notes":
                case "whiteboard":
                case "bill":
                case "contract":
                    if (SceneType.HasFlag(SceneType.Document)) return true;
                    if (DetectedSubject != null && (DetectedSubject.Contains("document", comp) || DetectedSubject.Contains("paper", comp) ||
                        DetectedSubject.Contains("receipt", comp) || DetectedSubject.Contains("text", comp) ||
                        DetectedSubject.Contains("scan", comp) || DetectedSubject.Contains("notes", comp) ||
                        DetectedSubject.Contains("invoice", comp) || DetectedSubject.Contains("pdf", comp) ||
                        DetectedSubject.Contains("whiteboard", comp)))
                        return true;
                    if (MatchesTag(q, comp)) return true;
                    break;

                case "mountain":
                case "mountains":
                case "peak":
                case "peaks":
                case "hill":
                case "hills":
                case "alp":
                case "alps":
                case "cliff":
                case "cliffs":
                case "valley":
                case "valleys":
                case "volcano":
                case "hiking":
                case "hike":
                case "trail":
                    if (SceneType.HasFlag(SceneType.Mountain)) return true;
                    if (DetectedSubject != null && (DetectedSubject.Contains("mountain", comp) || DetectedSubject.Contains("peak", comp) ||
                        DetectedSubject.Contains("hill", comp) || DetectedSubject.Contains("alp", comp) ||
                        DetectedSubject.Contains("cliff", comp) || DetectedSubject.Contains("valley", comp) ||
                        DetectedSubject.Contains("volcano", comp) || DetectedSubject.Contains("hiking", comp) ||
                        DetectedSubject.Contains("trail", comp)))
                        return true;
                    if (MatchesTag(q, comp)) return true;
                    break;

                case "water":
                case "beach":
                case "beaches":
                case "ocean":
                case "oceans":
                case "sea":
                case "seas":
                case "lake":
                case "lakes":
                case "river":
                case "rivers":
                case "coastal":
                case "coast":
                case "shore":
                case "shoreline":
                case "waterfall":
                case "waterfalls":
                case "pond":
                case "stream":
                case "surf":
                case "surfing":
                case "waves":
                case "aquatic":
                    if (SceneType.HasFlag(SceneType.Water)) return true;
                    if (DetectedSubject != null && (DetectedSubject.Contains("water", comp) || DetectedSubject.Contains("beach", comp) ||
                        DetectedSubject.Contains("ocean", comp) || DetectedSubject.Contains("sea", comp) ||
                        DetectedSubject.Contains("lake", comp) || DetectedSubject.Contains("river", comp) ||
                        DetectedSubject.Contains("coast", comp) || DetectedSubject.Contains("shore", comp) ||
                        DetectedSubject.Contains("waterfall", comp) || DetectedSubject.Contains("surf", comp) ||
                        DetectedSubject.Contains("waves", comp) || DetectedSubject.Contains("pond", comp)))
                        return true;
                    if (MatchesTag(q, comp)) return true;
                    break;

                case "rain":
                case "rainy":
                case "raining":
                case "storm":
                case "stormy":
                case "wet":
                case "umbrella":
                case "drizzle":
                case "monsoon":
                case "downpour":
                    if (SceneType.HasFlag(SceneType.Rain)) return true;
                    if (DetectedSubject != null && (DetectedSubject.Contains("rain", comp) || DetectedSubject.Contains("storm", comp) ||
                        DetectedSubject.Contains("umbrella", comp) || DetectedSubject.Contains("wet", comp) ||
                        DetectedSubject.Contains("drizzle", comp) || DetectedSubject.Contains("monsoon", comp)))
                        return true;
                    if (MatchesTag(q, comp)) return true;
                    break;

                // From this group on there is no SceneType flag to test, so only DetectedSubject
                // and tags decide.
                case "nature":
                case "landscape":
                case "landscapes":
                case "scenery":
                case "scenic":
                case "forest":
                case "forests":
                case "tree":
                case "trees":
                case "woods":
                case "jungle":
                case "park":
                case "garden":
                case "flora":
                    if (DetectedSubject != null && (DetectedSubject.Contains("nature", comp) || DetectedSubject.Contains("landscape", comp) ||
                        DetectedSubject.Contains("scenery", comp) || DetectedSubject.Contains("forest", comp) ||
                        DetectedSubject.Contains("tree", comp) || DetectedSubject.Contains("wood", comp) ||
                        DetectedSubject.Contains("jungle", comp) || DetectedSubject.Contains("park", comp) ||
                        DetectedSubject.Contains("garden", comp)))
                        return true;
                    if (MatchesTag(q, comp)) return true;
                    break;

                case "sunset":
                case "sunsets":
                case "sunrise":
                case "sunrises":
                case "sky":
                case "skies":
                case "clouds":
                case "cloudy":
                case "dusk":
                case "dawn":
                case "goldenhour":
                case "sunshine":
                case "sunny":
                    if (DetectedSubject != null && (DetectedSubject.Contains("sunset", comp) || DetectedSubject.Contains("sunrise", comp) ||
                        DetectedSubject.Contains("sky", comp) || DetectedSubject.Contains("cloud", comp) ||
                        DetectedSubject.Contains("dusk", comp) || DetectedSubject.Contains("dawn", comp) ||
                        DetectedSubject.Contains("goldenhour", comp) || DetectedSubject.Contains("sun", comp)))
                        return true;
                    if (MatchesTag(q, comp)) return true;
                    break;

                case "night":
                case "nighttime":
                case "dark":
                case "stars":
                case "starry":
                case "astrophotography":
                case "astronomy":
                case "evening":
                case "midnight":
                    if (DetectedSubject != null && (DetectedSubject.Contains("night", comp) || DetectedSubject.Contains("dark", comp) ||
                        DetectedSubject.Contains("star", comp) || DetectedSubject.Contains("astronomy", comp) ||
                        DetectedSubject.Contains("evening", comp) || DetectedSubject.Contains("midnight", comp)))
                        return true;
                    if (MatchesTag(q, comp)) return true;
                    break;

                case "portrait":
                case "portraits":
                case "selfie":
                case "selfies":
                case "person":
                case "people":
                case "man":
                case "woman":
                case "child":
                case "children":
                case "kid":
                case "kids":
                case "boy":
                case "girl":
                case "baby":
                case "family":
                case "couple":
                case "faces":
                case "face":
                case "headshot":
                    // Any face signal is enough, so "people" matches every photo with a detected
                    // face, whatever its subject or tags.
                    if (HasFaces || FaceCount > 0 || (ExtractedFaces != null && ExtractedFaces.Count > 0)) return true;
                    if (DetectedSubject != null && (DetectedSubject.Contains("portrait", comp) || DetectedSubject.Contains("selfie", comp) ||
                        DetectedSubject.Contains("person", comp) || DetectedSubject.Contains("people", comp) ||
                        DetectedSubject.Contains("baby", comp) || DetectedSubject.Contains("family", comp) ||
                        DetectedSubject.Contains("couple", comp)))
                        return true;
                    if (MatchesTag(q, comp)) return true;
                    break;

                case "animal":
                case "animals":
                case "pet":
                case "pets":
                case "dog":
                case "dogs":
                case "puppy":
                case "puppies":
                case "cat":
                case "cats":
                case "kitten":
                case "kittens":
                case "bird":
                case "birds":
                case "wildlife":
                case "fauna":
                    if (DetectedSubject != null && (DetectedSubject.Contains("animal", comp) || DetectedSubject.Contains("pet", comp) ||
                        DetectedSubject.Contains("dog", comp) || DetectedSubject.Contains("puppy", comp) ||
                        DetectedSubject.Contains("cat", comp) || DetectedSubject.Contains("kitten", comp) ||
                        DetectedSubject.Contains("bird", comp) || DetectedSubject.Contains("wildlife", comp)))
                        return true;
                    if (MatchesTag(q, comp)) return true;
                    break;

                case "food":
                case "dish":
                case "meal":
                case "cuisine":
                case "dinner":
                case "lunch":
                case "breakfast":
                case "cooking":
                case "coffee":
                case "dessert":
                case "snack":
                case "drink":
                case "drinks":
                case "restaurant":
                    if (DetectedSubject != null && (DetectedSubject.Contains("food", comp) || DetectedSubject.Contains("dish", comp) ||
                        DetectedSubject.Contains("meal", comp) || DetectedSubject.Contains("cuisine", comp) ||
                        DetectedSubject.Contains("dinner", comp) || DetectedSubject.Contains("lunch", comp) ||
                        DetectedSubject.Contains("breakfast", comp) || DetectedSubject.Contains("coffee", comp) ||
                        DetectedSubject.Contains("dessert", comp) || DetectedSubject.Contains("snack", comp) ||
                        DetectedSubject.Contains("drink", comp) || DetectedSubject.Contains("restaurant", comp)))
                        return true;
                    if (MatchesTag(q, comp)) return true;
                    break;

                case "architecture":
                case "building":
                case "buildings":
                case "city":
                case "cityscape":
                case "urban":
                case "skyline":
                case "street":
                case "house":
                case "home":
                case "interior":
                case "exterior":
                case "monument":
                case "bridge":
                    if (DetectedSubject != null && (DetectedSubject.Contains("architecture", comp) || DetectedSubject.Contains("building", comp) ||
                        DetectedSubject.Contains("city", comp) || DetectedSubject.Contains("urban", comp) ||
                        DetectedSubject.Contains("skyline", comp) || DetectedSubject.Contains("street", comp) ||
                        DetectedSubject.Contains("house", comp) || DetectedSubject.Contains("monument", comp) ||
                        DetectedSubject.Contains("bridge", comp)))
                        return true;
                    if (MatchesTag(q, comp)) return true;
                    break;

                case "car":
                case "cars":
                case "auto":
                case "automobile":
                case "vehicle":
                case "vehicles":
                case "traffic":
                case "boat":
                case "boats":
                case "ship":
                case "ships":
                case "plane":
                case "airplane":
                case "flight":
                case "train":
                case "bike":
                case "bicycle":
                case "motorcycle":
                    if (DetectedSubject != null && (DetectedSubject.Contains("car", comp) || DetectedSubject.Contains("auto", comp) ||
                        DetectedSubject.Contains("vehicle", comp) || DetectedSubject.Contains("boat", comp) ||
                        DetectedSubject.Contains("ship", comp) || DetectedSubject.Contains("plane", comp) ||
                        DetectedSubject.Contains("train", comp) || DetectedSubject.Contains("bike", comp) ||
                        DetectedSubject.Contains("motorcycle", comp)))
                        return true;
                    if (MatchesTag(q, comp)) return true;
                    break;

                case "wedding":
                case "marriage":
                case "bride":
                case "groom":
                case "graduation":
                case "commencement":
                case "birthday":
                case "party":
                case "concert":
                case "festival":
                case "celebration":
                case "ceremony":
                    if (DetectedSubject != null && (DetectedSubject.Contains("wedding", comp) || DetectedSubject.Contains("marriage", comp) ||
                        DetectedSubject.Contains("bride", comp) || DetectedSubject.Contains("groom", comp) ||
                        DetectedSubject.Contains("graduation", comp) || DetectedSubject.Contains("birthday", comp) ||
                        DetectedSubject.Contains("party", comp) || DetectedSubject.Contains("concert", comp) ||
                        DetectedSubject.Contains("festival", comp) || DetectedSubject.Contains("celebration", comp) ||
                        DetectedSubject.Contains("ceremony", comp)))
                        return true;
                    if (MatchesTag(q, comp)) return true;
                    break;

                case "indoor":
                case "indoors":
                case "inside":
                case "outdoor":
                case "outdoors":
                case "outside":
                    if (DetectedSubject != null && (DetectedSubject.Contains("indoor", comp) || DetectedSubject.Contains("inside", comp) ||
                        DetectedSubject.Contains("outdoor", comp) || DetectedSubject.Contains("outside", comp)))
                        return true;
                    if (MatchesTag(q, comp)) return true;
                    break;

                case "snow":
                case "snowy":
                case "winter":
                case "ice":
                case "frost":
                case "blizzard":
                case "cold":
                    if (DetectedSubject != null && (DetectedSubject.Contains("snow", comp) || DetectedSubject.Contains("winter", comp) ||
                        DetectedSubject.Contains("ice", comp) || DetectedSubject.Contains("frost", comp) ||
                        DetectedSubject.Contains("blizzard", comp) || DetectedSubject.Contains("cold", comp)))
                        return true;
                    if (MatchesTag(q, comp)) return true;
                    break;
            }

            return false;
        }

        /// <summary>
        /// Tests one token in a fixed order: hashtag lookup, bare keyword shortcuts, scene
        /// categories, prefix filters, and finally a broad substring search over the metadata. A
        /// prefix filter returns its own verdict, so a token such as "is:blur" that fails its
        /// filter never reaches the broad search.
        /// </summary>
        private bool MatchesSingleToken(string token, StringComparison comp)
        {
            // Blank tokens count as matches, so they never narrow an AND query.
            if (string.IsNullOrWhiteSpace(token))
                return true;

            token = token.Trim().Trim('"');
            if (token.Length == 0)
                return true;

            // 1. '#' hashtag prefix flexible syntax: #keyword
            if (token.StartsWith("#"))
            {
                // A failed hashtag lookup is not final: the token, still carrying '#', continues
                // through the later steps.
                string hashKw = token.Substring(1).Trim();
                if (MatchesTag(hashKw, comp)) return true;
                if (MatchesSceneCategory(hashKw, comp)) return true;
                if (DetectedSubject != null && DetectedSubject.Contains(hashKw, comp)) return true;
            }

            // 2. Local vocabulary semantic FALLBACK shortcuts (for queries with no prefix filter)
            string lowerTok = token.ToLowerInvariant();
            // The bare keywords are looser than their is: forms. Example: "keep" also matches the
            // best photo of a group, and "duplicate" matches any grouped photo, while is:keep and
            // is:duplicate do not.
            switch (lowerTok)
            {
                case "bad":
                case "trash":
                    if (IsBadDuplicate) return true;
                    break;
                case "dup":
                case "dups":
                case "duplicate":
                case "duplicates":
                    if (Status == PhotoStatus.Duplicate || HasDuplicateGroup || !string.IsNullOrEmpty(DuplicateGroupId)) return true;
                    break;
                case "kept":
                case "keep":
                case "keeps":
                case "userkeep":
                case "keeper":
                case "keepers":
                    if (IsUserKeep || Status == PhotoStatus.Keep || IsBestInGroup) return true;
                    break;
                case "blurry":
                case "blurred":
                case "blur":
                    if (Status == PhotoStatus.Blurry || SharpnessScore < 15.0) return true;
                    break;
                case "poorfocus":
                case "unfocused":
                    if (Status == PhotoStatus.PoorFocus || FocusScore < 20.0) return true;
                    break;
                case "best":
                    if (IsBestInGroup) return true;
                    break;
                case "similar":
                    if (Status == PhotoStatus.Similar || SimilarPhotoPaths.Count > 0) return true;
                    break;
                case "grainy":
                    if (IsGrainy) return true;
                    break;
                case "lowres":
                case "lowresolution":
                    if (IsLowResolution) return true;
                    break;
            }

            // 3. Semantic scene category matching (document, mountain, water, rain, etc.)
            if (MatchesSceneCategory(token, comp)) return true;

            // 4. Explicit Prefix Filters
            if (token.StartsWith("is:", comp))
            {
                // Unknown is: values return false immediately, with no fallback search. Example:
                // is:sharp matches nothing.
                string val = token.Substring(3).Trim().ToLowerInvariant();
                switch (val)
                {
                    case "bad": return IsBadDuplicate;
                    case "dup":
                    case "duplicate":
                    case "duplicates": return Status == PhotoStatus.Duplicate || !string.IsNullOrEmpty(DuplicateGroupId);
                    case "similar": return Status == PhotoStatus.Similar || SimilarPhotoPaths.Count > 0;
                    case "keep":
                    case "kept":
                    case "keeps":
                    case "userkeep": return IsUserKeep || Status == PhotoStatus.Keep;
                    case "blurry":
                    case "blur": return Status == PhotoStatus.Blurry || SharpnessScore < 15.0;
                    case "poorfocus":
                    case "unfocused": return Status == PhotoStatus.PoorFocus || FocusScore < 20.0;
                    // The closed-eyes threshold here is an eye score below 30, while
                    // ComputePhotoValueScore and the summary apply their penalty and label below
                    // 35.
                    case "closedeyes": return Status == PhotoStatus.ClosedEyes || EyeOpenScore < 30.0;
                    case "face":
                    case "faces": return HasFaces || FaceCount > 0 || (ExtractedFaces != null && ExtractedFaces.Count > 0);
                    case "noface":
                    case "nofaces": return !HasFaces && FaceCount == 0 && (ExtractedFaces == null || ExtractedFaces.Count == 0);
                    case "cutface":
                    case "cutfaces": return HasCutFaces;
                    case "best": return IsBestInGroup;
                    case "selected": return IsSelected;
                    case "albumselected": return IsAlbumSelected;
                    case "grainy": return IsGrainy;
                    case "lowres":
                    case "lowresolution": return IsLowResolution;
                    case "redeye": return HasRedEye;
                    case "gps":
                    case "location": return HasLocation;
                    case "exif": return HasExif;
                    case "review": return Status == PhotoStatus.Review;
                    default: return false;
                }
            }
            else if (token.StartsWith("person:", comp) || token.StartsWith("people:", comp) ||
                     token.StartsWith("face:", comp) || token.StartsWith("faces:", comp) ||
                     token.StartsWith("identity:", comp) || token.StartsWith("name:", comp))
            {
                // The value after the first colon is matched as a substring. Example: person:12
                // matches identity ids 12, 112 and 120, as well as emotion, age group and posture
                // labels. An empty value matches any photo with faces.
                string val = token.Substring(token.IndexOf(':') + 1).Trim();
                if (string.IsNullOrWhiteSpace(val))
                    return HasFaces || FaceCount > 0 || (ExtractedFaces != null && ExtractedFaces.Count > 0);

                if (ExtractedFaces != null && ExtractedFaces.Any(f =>
                    (f.IdentityId.HasValue && f.IdentityId.Value.ToString().Contains(val, comp)) ||
                    (f.EmotionLabel != null && f.EmotionLabel.Contains(val, comp)) ||
                    (f.AgeGroup != null && f.AgeGroup.Contains(val, comp)) ||
                    (f.PostureCategory != null && f.PostureCategory.Contains(val, comp))))
                {
                    return true;
                }

                if (DetectedSubject != null && DetectedSubject.Contains(val, comp)) return true;
                if (MatchesTag(val, comp)) return true;
                return false;
            }
            else if (token.StartsWith("cluster:", comp) || token.StartsWith("group:", comp) ||
                     token.StartsWith("duplicate:", comp) || token.StartsWith("dup:", comp) ||
                     token.StartsWith("dups:", comp) || token.StartsWith("duplicates:", comp))
            {
                // An empty value matches any grouped photo. The words best and bad select the
                // role; anything else is searched in the group id, the duplicate folders and the
                // similar paths.
                string val = token.Substring(token.IndexOf(':') + 1).Trim();
                if (string.IsNullOrWhiteSpace(val))
                    return HasDuplicateGroup;

                if (val.Equals("best", comp)) return IsBestInGroup;
                if (val.Equals("bad", comp)) return IsBadDuplicate;

                if (DuplicateGroupId != null && DuplicateGroupId.Contains(val, comp)) return true;

                using (_duplicateLock.EnterScope())
                {
                    if (_duplicateFoldersPath.Any(df => df.Contains(val, comp))) return true;
                }

                if (SimilarPhotoPaths.Any(sp => sp.Contains(val, comp))) return true;
                return false;
            }
            else if (token.StartsWith("scene:", comp))
            {
                // Substring(6) strips the "scene:" prefix; the rest goes to MatchesSceneCategory,
                // where an empty value matches any photo with a scene.
                string val = token.Substring(6).Trim();
                return MatchesSceneCategory(val, comp);
            }
            else if (token.StartsWith("subject:", comp) || token.StartsWith("object:", comp) ||
                     token.StartsWith("find:", comp) || token.StartsWith("item:", comp))
            {
                // The value is tried as a subject substring, then as a scene category, then as a
                // tag.
                string val = token.Substring(token.IndexOf(':') + 1).Trim();
                if (DetectedSubject != null && DetectedSubject.Contains(val, comp)) return true;
                if (MatchesSceneCategory(val, comp)) return true;
                if (MatchesTag(val, comp)) return true;
                return false;
            }
            else if (token.StartsWith("tag:", comp) || token.StartsWith("tags:", comp) ||
                     token.StartsWith("label:", comp) || token.StartsWith("labels:", comp))
            {
                // Passes the value to MatchesTag, so "tag:#beach" works as well.
                string val = token.Substring(token.IndexOf(':') + 1).Trim();
                return MatchesTag(val, comp);
            }
            else if (token.StartsWith("emotion:", comp))
            {
                // The number 8 is the length of "emotion:". Only per-face emotion labels are
                // searched.
                string val = token.Substring(8).Trim();
                return ExtractedFaces != null && ExtractedFaces.Any(f => f.EmotionLabel != null && f.EmotionLabel.Contains(val, comp));
            }
            else if (token.StartsWith("age:", comp))
            {
                string val = token.Substring(4).Trim();
                return ExtractedFaces != null && ExtractedFaces.Any(f => f.AgeGroup != null && f.AgeGroup.Contains(val, comp));
            }
            else if (token.StartsWith("posture:", comp) || token.StartsWith("pose:", comp))
            {
                // The photo-level posture is checked first, then each face's posture.
                string val = token.Substring(token.IndexOf(':') + 1).Trim();
                if (PostureCategory != null && PostureCategory.Contains(val, comp)) return true;
                return ExtractedFaces != null && ExtractedFaces.Any(f => f.PostureCategory != null && f.PostureCategory.Contains(val, comp));
            }
            else if (token.StartsWith("folder:", comp) || token.StartsWith("dir:", comp) ||
                     token.StartsWith("path:", comp) || token.StartsWith("in:", comp) ||
                     token.StartsWith("from:", comp) || token.StartsWith("dupfolder:", comp))
            {
                // Quotes left around the value are removed. The value is then looked for in the
                // folder, the full path, the file name and the recorded duplicate folders.
                string val = token.Substring(token.IndexOf(':') + 1).Trim().Trim('"', '\'');
                if (FolderPath != null && FolderPath.Contains(val, comp)) return true;
                if (FilePath != null && FilePath.Contains(val, comp)) return true;
                if (FileName != null && FileName.Contains(val, comp)) return true;

                using (_duplicateLock.EnterScope())
                {
                    if (_duplicateFoldersPath.Any(df => df.Contains(val, comp))) return true;
                }
                return false;
            }
            else if (token.StartsWith("missing:", comp) || token.StartsWith("missing in:", comp) || token.StartsWith("missing from:", comp))
            {
                // For "missing in:x" the first colon follows "in", so the value is x. A multi-word
                // form like this is reachable only through the whole-query check, because the
                // tokenizer would split it. A tag equal to "Missing" matches whatever the value.
                string val = token.Substring(token.IndexOf(':') + 1).Trim().Trim('"', '\'');
                if (Tags != null && Tags.Any(t => t.Equals("Missing", comp) || t.Contains(val, comp)))
                    return true;
                if (!string.IsNullOrEmpty(val))
                {
                    if (FolderPath.Contains(val, comp) || FilePath.Contains(val, comp))
                        return true;
                }
                return false;
            }
            else if (token.StartsWith("status:", comp) || token.StartsWith("quality:", comp))
            {
                // Matches the enum name or the display label. Example: status:eyes finds a
                // ClosedEyes photo through its label "Eyes Closed".
                string val = token.Substring(token.IndexOf(':') + 1).Trim();
                return Status.ToString().Contains(val, comp) || StatusLabel.Contains(val, comp);
            }
            else if (token.StartsWith("location:", comp) || token.StartsWith("place:", comp) ||
                     token.StartsWith("city:", comp) || token.StartsWith("country:", comp) ||
                     token.StartsWith("state:", comp) || token.StartsWith("gps:", comp) ||
                     token.StartsWith("geo:", comp))
            {
                // Only LocationName is searched; the coordinates are not.
                string val = token.Substring(token.IndexOf(':') + 1).Trim();
                return LocationName != null && LocationName.Contains(val, comp);
            }
            else if (token.StartsWith("camera:", comp) || token.StartsWith("make:", comp) ||
                     token.StartsWith("model:", comp) || token.StartsWith("lens:", comp))
            {
                // Every prefix here, lens: included, searches only the camera make and model.
                string val = token.Substring(token.IndexOf(':') + 1).Trim();
                return (CameraMake != null && CameraMake.Contains(val, comp)) ||
                       (CameraModel != null && CameraModel.Contains(val, comp));
            }
            else if (token.StartsWith("date:", comp) || token.StartsWith("year:", comp) ||
                     token.StartsWith("month:", comp) || token.StartsWith("day:", comp))
            {
                // Example: date:2023-07 matches a photo taken on 2023-07-14, and month:july
                // matches when the current culture names that month July.
                string val = token.Substring(token.IndexOf(':') + 1).Trim();
                return DateTaken.ToString("yyyy-MM-dd").Contains(val, comp) ||
                       DateTaken.Year.ToString().Contains(val, comp) ||
                       DateTaken.ToString("MMMM").Contains(val, comp);
            }
            else if (token.StartsWith("score:", comp) || token.StartsWith("sharpness:", comp) ||
                     token.StartsWith("focus:", comp) || token.StartsWith("exposure:", comp) ||
                     token.StartsWith("composition:", comp) || token.StartsWith("facequality:", comp) ||
                     token.StartsWith("smile:", comp) || token.StartsWith("value:", comp) ||
                     token.StartsWith("photovalue:", comp))
            {
                // The text before the colon picks the score. "score" has no case of its own and
                // falls to OverallScore.
                int colon = token.IndexOf(':');
                string field = token.Substring(0, colon).ToLowerInvariant();
                string val = token.Substring(colon + 1).Trim();

                double targetValue = field switch
                {
                    "sharpness" => SharpnessScore,
                    "focus" => FocusScore,
                    "exposure" => ExposureScore,
                    "composition" => CompositionScore,
                    "facequality" => FaceQualityScore,
                    "smile" => SmileScore,
                    "value" or "photovalue" => PhotoValueScore,
                    _ => OverallScore
                };

                // The two-character operators are tested before ">" and "<", otherwise ">=70"
                // would be read as ">" with the invalid number "=70".
                if (val.StartsWith(">="))
                {
                    if (double.TryParse(val.Substring(2), NumberStyles.Any, CultureInfo.InvariantCulture, out double req))
                        return targetValue >= req;
                }
                else if (val.StartsWith("<="))
                {
                    if (double.TryParse(val.Substring(2), NumberStyles.Any, CultureInfo.InvariantCulture, out double req))
                        return targetValue <= req;
                }
                else if (val.StartsWith(">"))
                {
                    if (double.TryParse(val.Substring(1), NumberStyles.Any, CultureInfo.InvariantCulture, out double req))
                        return targetValue > req;
                }
                else if (val.StartsWith("<"))
                {
                    if (double.TryParse(val.Substring(1), NumberStyles.Any, CultureInfo.InvariantCulture, out double req))
                        return targetValue < req;
                }
                else
                {
                    // A bare number matches within 5 points either side: score:80 matches any
                    // value from 75 to 85.
                    if (double.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out double exact))
                        return Math.Abs(targetValue - exact) <= 5.0;
                }
                // A value that does not parse as a number matches nothing.
                return false;
            }

            // 5. Fallback generic metadata index search
            if (FileName != null && FileName.Contains(token, comp)) return true;
            // The fallback ORs substring matches over names, labels, tags, face attributes, EXIF
            // values and formatted dates, so a plain word such as "canon" or "2021" finds photos
            // by any of them.
            if (FilePath != null && FilePath.Contains(token, comp)) return true;
            if (FolderPath != null && FolderPath.Contains(token, comp)) return true;
            if (DetectedSubject != null && DetectedSubject.Contains(token, comp)) return true;
            if (SceneLabel != null && SceneLabel.Contains(token, comp)) return true;
            if (DisplaySceneLabel != null && DisplaySceneLabel.Contains(token, comp)) return true;
            if (StatusLabel.Contains(token, comp)) return true;
            if (Status.ToString().Contains(token, comp)) return true;
            if (PostureCategory != null && PostureCategory.Contains(token, comp)) return true;
            if (MatchesTag(token, comp)) return true;

            if (ExtractedFaces != null && ExtractedFaces.Any(f =>
                (f.EmotionLabel != null && f.EmotionLabel.Contains(token, comp)) ||
                (f.AgeGroup != null && f.AgeGroup.Contains(token, comp)) ||
                (f.PostureCategory != null && f.PostureCategory.Contains(token, comp))))
            {
                return true;
            }

            if (DuplicateGroupId != null && DuplicateGroupId.Contains(token, comp)) return true;
            if (Resolution != null && Resolution.Contains(token, comp)) return true;
            if (FileSizeMB != null && FileSizeMB.Contains(token, comp)) return true;
            // The raw byte count is searched as digits, separately from the rounded MB or KB text
            // above.
            if (FileSizeBytes.ToString().Contains(token, comp)) return true;
            if (CameraMake != null && CameraMake.Contains(token, comp)) return true;
            if (CameraModel != null && CameraModel.Contains(token, comp)) return true;
            if (Aperture != null && Aperture.Contains(token, comp)) return true;
            if (FocalLength != null && FocalLength.Contains(token, comp)) return true;
            if (ShutterSpeed != null && ShutterSpeed.Contains(token, comp)) return true;
            if (ISO.HasValue && ISO.Value.ToString().Contains(token, comp)) return true;
            if (LocationName != null && LocationName.Contains(token, comp)) return true;
            // The date is searched with and without the time, plus the month name and the year, so
            // "14:30", "2023-07" and "July" each match.
            if (DateTaken.ToString("yyyy-MM-dd HH:mm:ss").Contains(token, comp)) return true;
            if (DateTaken.ToString("yyyy-MM-dd").Contains(token, comp)) return true;
            if (DateTaken.ToString("MMMM").Contains(token, comp)) return true;
            if (DateTaken.Year.ToString().Contains(token, comp)) return true;

            return false;
        }
    }
}
