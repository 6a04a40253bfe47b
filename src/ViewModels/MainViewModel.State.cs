/*
 * Holds the observable state of the main view model: progress for long operations, scan progress
 * and settings, thumbnail and layout sizes, sidebar expander states, licence details, face
 * identities and library totals. Each [ObservableProperty] field is turned by the CommunityToolkit
 * source generator into a PascalCase property that raises PropertyChanged, and
 * [NotifyPropertyChangedFor] also raises it for the dependent computed properties.
 * UpdateGlobalStats recomputes the library totals on the UI thread and runs whenever the face
 * identity collection reports a change. BeginProgress hands out a token for the shared progress
 * display, and CancelOperation cancels the running work and ends that display.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using PhotoOrganizerAI.Helpers;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PhotoOrganizerAI.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Backing fields for the general operation progress display; only the generated properties
        /// raise change notifications, so assigning the fields directly would not update bindings.
        /// </summary>
        [ObservableProperty] private string _operationCurrentFile = "";
        [ObservableProperty] private string _operationProgressPercentText = "";
        [ObservableProperty] private string _operationElapsedText = "";
        [ObservableProperty] private bool _isOperationCancellable;
        [ObservableProperty] private bool _isOperationIndeterminate;
        [ObservableProperty] private bool _isOperationActive;
        [ObservableProperty] private int _duplicatesCount;
        [ObservableProperty] private bool _isIndexPopupOpen;
        [ObservableProperty] private string _operationTitle = "";
        [ObservableProperty] private double _operationProgress;
        [ObservableProperty] private string _operationProgressText = "";

        [ObservableProperty] private string? _folderPath;
        [ObservableProperty] private string? _eventAlbumFolderPath;
        // The folder or file the duplicates analyzer and folder audit work on, used by the culler,
        // album and audit parts alike.
        [ObservableProperty] private string _clusteredDuplicatesTargetPath = "";
        [ObservableProperty] private string _lastAuditedFolderPath = "";
        [ObservableProperty] private bool _isPhotoAlbumsTabVisible;

        // Scan state
        [ObservableProperty] private bool _isScanning;
        [ObservableProperty] private bool _isScanPaused;
        [ObservableProperty] private double _scanProgress;
        [ObservableProperty] private int _scanCurrentCount;
        [ObservableProperty] private int _scanTotalCount;
        [ObservableProperty] private string _scanStage = "";
        [ObservableProperty] private string _scanProgressText = "";
        [ObservableProperty] private string _scanFile = "";
        /// <summary>
        /// The generator makes this ETARemaining, capitalising only the first letter after the
        /// underscore.
        /// </summary>
        [ObservableProperty] private double _eTARemaining;
        [ObservableProperty] private int _progressPercent;
        /// <summary>
        /// Plain fields with no generated property, so changing them raises no notification.
        /// </summary>
        private double _smoothedETA;
        private int _lastReportedThumbnail;
        private string? _lastReportedStage;

        // Scan settings (persisted)
        [ObservableProperty] private double _faceMatchThreshold = FaceRecognitionService.DefaultMatchThreshold;
        [ObservableProperty] private double _faceDetectionMaxImageSize = 512;
        [ObservableProperty] private bool _enableDecodeSemaphore = true;
        /// <summary>
        /// Defaults to the logical processor count but is stored as a double, so code that needs a
        /// whole count must convert it.
        /// </summary>
        [ObservableProperty] private double _decodeSemaphoreBound = Environment.ProcessorCount;
        [ObservableProperty] private bool _resumeScanOnAbruptClosure = true;

        // Thumbnail size presets (0-5) and the sizes they set
        [ObservableProperty] private int _cullerThumbnailSizePreset = 2;
        [ObservableProperty] private int _albumThumbnailSizePreset = 2;
        [ObservableProperty] private int _mapThumbnailSizePreset = 2;
        [ObservableProperty] private int _cullerGridItemSize = AppLayoutConfig.Instance.CullerGridItemSize;
        [ObservableProperty] private int _cullerGridImageSize = AppLayoutConfig.Instance.CullerGridImageSize;
        [ObservableProperty] private int _cullerThumbnailDpiTargetSize = 400;
        [ObservableProperty] private int _albumGridItemSize = AppLayoutConfig.Instance.AlbumGridItemSize;
        [ObservableProperty] private int _albumGridImageSize = AppLayoutConfig.Instance.AlbumGridImageSize;
        [ObservableProperty] private int _albumPageSize = AppLayoutConfig.Instance.AlbumPageSize;
        [ObservableProperty] private int _albumThumbnailDpiTargetSize = 400;
        [ObservableProperty] private int _mapThumbnailPopupSize = 130;
        [ObservableProperty] private int _mapThumbnailCount = 75;
        [ObservableProperty] private int _mapThumbnailDpiTargetSize = 350;
        [ObservableProperty] private double _mapTileSize = 50;

        // Sidebar expanders
        [ObservableProperty] private bool _isDirectoryScanningExpanded = true;
        [ObservableProperty] private bool _isUIThemeExpanded = true;
        [ObservableProperty] private bool _isLayoutSizingExpanded;
        [ObservableProperty] private bool _isFilterSortExpanded;
        [ObservableProperty] private bool _isBulkCullingExpanded;
        [ObservableProperty] private bool _isEventAlbumToolsExpanded;

        [ObservableProperty] private bool _hasBackgroundTasks;

        // Licence state: IsTrialExpired is read from the local licence record each time.
        [ObservableProperty] private bool _isPremiumSubscribed;
        /// <summary>
        /// Returns true when _settingsService is null. It is a plain computed property, so nothing
        /// here raises a change notification for it and bindings refresh only when notified
        /// elsewhere.
        /// </summary>
        public bool IsTrialExpired => _settingsService?.IsTrialExpired() ?? true;
        [ObservableProperty] private string _trialStatus = "Unknown";
        [ObservableProperty] private string _trialStartDate = "";
        [ObservableProperty] private string _premiumExpiryDate = "";
        [ObservableProperty] private string _lastCheckedTime = "";
        [ObservableProperty] private string _currentDatabaseName = "";

        // Selected photo's duplicate/similar cluster
        public ObservableCollection<PhotoScore> ActiveClusterGroupPhotos { get; } = new();
        [ObservableProperty] private string _selectedClusterStatusText = "Select a photo to view details & cluster";

        /// <summary>
        /// Nullable but starts as an empty collection; replacing it raises PropertyChanged for the
        /// whole collection.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<FaceIdentity>? _faceIdentities = new();

        [ObservableProperty]
        private bool _showSinglePhotoFaces = false;

        [ObservableProperty]
        private int _recurringIdentitiesCount;

        [ObservableProperty]
        private int _singlePhotoIdentitiesCount;

        /// <summary>
        /// Each change also raises PropertyChanged for IsFacesSearchQueryNotEmpty, keeping that
        /// computed value in step.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsFacesSearchQueryNotEmpty))]
        private string? _facesSearchQuery;

        /// <summary>
        /// False for both null and "", true for any other text, including whitespace.
        /// </summary>
        public bool IsFacesSearchQueryNotEmpty => !string.IsNullOrEmpty(FacesSearchQuery);

        /// <summary>
        /// Ignores the change details and recomputes all totals for any add, remove, replace or
        /// reset.
        /// </summary>
        private void FaceIdentities_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateGlobalStats();
        }

        [ObservableProperty]
        private int _totalFacesCount;

        [ObservableProperty]
        private int _identifiedFacesCount;

        [ObservableProperty]
        private int _totalPeople;

        [ObservableProperty]
        private int _totalPhotosCount;

        [ObservableProperty]
        private int _totalAlbumsCount;

        [ObservableProperty]
        private int _totalPhotosWithLocation;

        /// <summary>
        /// Runs the body through UiDispatcher.EnsureOnUi, labelled "UpdateGlobalStats", so the
        /// setters raise PropertyChanged on the UI thread. A null source gives 0 instead of
        /// throwing.
        /// </summary>
        public void UpdateGlobalStats()
        {
            UiDispatcher.EnsureOnUi(() =>
            {
                // Counts _allFaceIdentities, not the bound FaceIdentities collection.
                TotalPeople = _allFaceIdentities?.Count ?? 0;
                TotalPhotosCount = _allPhotosList?.Count ?? 0;
                TotalAlbumsCount = EventAlbums?.Count ?? 0;
                // A photo counts only with both coordinates: of 10 photos where 3 have both and 1
                // has only a latitude, the total is 3.
                TotalPhotosWithLocation = _allPhotosList?.Count(p => p.Latitude.HasValue && p.Longitude.HasValue) ?? 0;
            }, "UpdateGlobalStats");
        }

        /// <summary>
        /// Changing the selection also raises PropertyChanged for IsFacesSortVisible.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsFacesSortVisible))]
        private FaceIdentity? _selectedFaceIdentity;

        [ObservableProperty]
        private ObservableCollection<DetectedFace>? _selectedIdentityFaces = new();

        [ObservableProperty]
        private ObservableCollection<DetectedFace>? _suggestedFaces = new();

        /// <summary>
        /// Starts at 1.
        /// </summary>
        [ObservableProperty]
        private int _maxParallelism = 1;

        [ObservableProperty]
        private bool _enableCloudSync;

        /// <summary>
        /// One change raises PropertyChanged for both visibility properties below.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsCullerPaginationControlsVisible))]
        [NotifyPropertyChangedFor(nameof(IsCullerPaginationFooterVisible))]
        private bool _isCullerPaginationEnabled;

        /// <summary>
        /// Mirrors IsCullerPaginationEnabled directly.
        /// </summary>
        public bool IsCullerPaginationControlsVisible => IsCullerPaginationEnabled;

        /// <summary>Pagination footer visible when pagination is enabled (culler tab only).</summary>
        public bool IsCullerPaginationFooterVisible => IsCullerTabSelected && IsCullerPaginationEnabled;

        /// <summary>
        /// Resolves when the initial cache load finishes.
        /// Intended for UI automation tests.
        /// </summary>
        public Task InitialCacheLoadTaskForTests { get; private set; } = Task.CompletedTask;

        /// <summary>
        /// Face, duplicate and similarity detection all start switched off.
        /// </summary>
        [ObservableProperty] 
        private bool _enableFaceDetection = false;

        [ObservableProperty] 
        private bool _enableDuplicateDetection = false;

        [ObservableProperty] 
        private bool _enableSimilarityDetection = false;

        /// <summary>
        /// The duplicate threshold starts higher than the similarity threshold (0.99 against 0.92).
        /// </summary>
        [ObservableProperty] 
        private double _duplicateThreshold = 0.99;

        [ObservableProperty] 
        private double _similarityThreshold = 0.92;

        [ObservableProperty]
        private ObservableCollection<PhotoScore>? _selectedIdentityPhotoScores;

        /// <summary>
        /// The generator exposes this as CancelOperationCommand. Both cancellation sources are
        /// cancelled when present, then EndProgress gets -1 instead of a token returned by
        /// BeginProgress.
        /// </summary>
        [RelayCommand]
        private void CancelOperation()
        {
            _organizeCts?.Cancel();
            _authCts?.Cancel();
            EndProgress(-1);
        }

        /// <summary>
        /// Starts the shared progress display with the given title and text on the UI thread.
        /// Returns a token that <see cref="EndProgress"/> accepts to release it.
        /// </summary>
        public int BeginProgress(string title, string text, bool indeterminate = true)
        {
            // Interlocked.Increment gives each call a distinct token even when called from several
            // threads at once, and the token exists before any marshalling, so the caller gets it
            // straight away.
            int token = Interlocked.Increment(ref _progressToken);
            var d = _dispatcher;
            // When a dispatcher exists and this is not its thread, the start is queued and the
            // token returned at once, so the display may appear after this method returns. A null
            // dispatcher or UI-thread caller runs the start inline.
            if (d != null && !d.HasThreadAccess)
            {
                d.TryEnqueue(() => BeginProgressOnUi(token, title, text, indeterminate));
                return token;
            }
            BeginProgressOnUi(token, title, text, indeterminate);
            return token;
        }
    }
}
