/*
 * Holds the instance state of the main view model, which derives from the toolkit's
 * ObservableObject. That state covers the service objects it works through, one cancellation
 * source per long-running operation, the current filter choices, remembered layout widths, and
 * many flags and counters for the screens it drives. These are plain private fields with no
 * [ObservableProperty] attribute, so assigning one raises no property-change notice by itself.
 */
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.Web.WebView2.Core;
using Microsoft.Windows.ApplicationModel.WindowsAppRuntime;
using Microsoft.Windows.Storage.Pickers;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using PhotoOrganizerAI.Utilities;
using Windows.Foundation;
using WinRT.Interop;

namespace PhotoOrganizerAI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// A 64-bit tick count. ProgressThrottleMs beside it is a fixed 150 milliseconds, and as a
    /// const it is inlined wherever it is referenced.
    /// </summary>
    private long _lastProgressTickTicks;
    private const int ProgressThrottleMs = 150;

    /// <summary>
    /// The photo and camera-raw extensions that the folder audits and the best-photo move look for,
    /// compared without regard to case.
    /// </summary>
    private static readonly HashSet<string> AuditImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".webp", ".heic", ".heif", ".bmp", ".tiff", ".tif",
        ".dng", ".cr2", ".cr3", ".nef", ".arw", ".rw2", ".orf", ".pef", ".raf"
    };

    /// <summary>
    /// Lists files through all subfolders, skipping the folders that cannot be read.
    /// </summary>
    private static readonly EnumerationOptions ReadableSubfolders = new() { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };

    /// <summary>
    /// Readonly service fields can be set only in a constructor or field initializer, so each keeps
    /// one instance for the view model's whole life. The dispatcher field below is not readonly and
    /// can be assigned later.
    /// </summary>
    private readonly ILogger<MainViewModel> _logger;
    private readonly ScanService _scanService;
    private readonly CacheService _cacheService;
    private readonly ThumbnailService _thumbnailService;
    private readonly GpuAccelerationService _gpu;
    private readonly StoreService _storeService;
    private readonly AuthenticationService _authService;
    private DispatcherQueue _dispatcher;

    /// <summary>
    /// Each long-running operation has its own cancellation source, so cancelling one leaves the
    /// tokens of the others untouched. Every one of these fields is null until a source is assigned
    /// to it.
    /// </summary>
    private CancellationTokenSource _scanCts;
    private CancellationTokenSource _organizeCts;
    private CancellationTokenSource _authCts;
    private CancellationTokenSource _contactSyncCts;

    private bool _geocodingUiAttached;

    private int _progressToken;
    private long _operationStartTicks;
    /// <summary>
    /// The timer reference is null until a DispatcherTimer is created and stored here.
    /// </summary>
    private DispatcherTimer _operationTimer;
    private int _lastControlsLayoutWidth;
    private int _lastSelectionLayoutWidth;
    private bool _hasManualThresholdAdjustment;
    private int _lastGridLayoutWidth;
    private bool _isUpdatingExpanders;
    private bool _cullerCapacityInitialized;
    private int _lastKnownCullerPageSize;
    private bool _isLoadingMoreAlbums;
    /// <summary>
    /// Trial scan area: the folders a trial user has chosen and the date window they may scan.
    /// </summary>
    private readonly List<string> _premiumFolders = new();
    /// <summary>
    /// Both ends of the trial date window hold DateTime.MinValue until assigned, so a fresh
    /// instance starts with a window whose two ends are equal.
    /// </summary>
    private DateTime _premiumFrom;
    private DateTime _premiumTo;
    /// <summary>
    /// A compile-time constant string, inlined at each place it is used.
    /// </summary>
    private const string PremiumSubscriptionKey = "IsPremiumSubscribed";
    /// <summary>
    /// Marked volatile so that a write made on one thread is seen by reads on other threads rather
    /// than a cached value.
    /// </summary>
    private volatile bool _isBulkUpdatingEventAlbums;
    private BackgroundTaskItem _geocodeTask;
    private bool _isApplyingTheme;
    private int _themeIndex;
    private Window _window;

    /// <summary>
    /// The filter choices start at their default values. The enum fields start at whichever member
    /// equals zero, and the subject filter starts at null.
    /// </summary>
    private SceneType _sceneFilter;
    private DupFilter _dupFilter;
    private QualityFilter _qualityFilter;
    private string _subjectFilter;
    private LocationFilter _locationFilter;
    private int _filterVersion;

    private readonly LocalSettingsService _settingsService;
    private readonly LocationService _locationService;
    private readonly ActivityLogService _activityLogService;
    private readonly CloudSyncService _cloudSyncService;
    private CancellationTokenSource _cloudSyncDebounceCts;
    private bool _isUpdatingStatusFromService;
    private readonly ExifWriterService _exifWriterService;
    private readonly MultimodalVisionService _multimodalVisionService;
    private readonly IHardwareClassificationService _hardwareClassification;
    private readonly FaceRecognitionService _faceRecognitionService;
    private CancellationTokenSource _autoLoadCts;
    private bool _isApplyingSettings;
    /// <summary>
    /// Counters such as the version and scanned-count fields start at zero on each new instance.
    /// </summary>
    private int _albumFilterVersion;
    private int _scannedCount;
    private PhotoScore _previousSelectedPhoto;
    private bool _saveDebounceLoopStarted;
    private bool _isLoadingMoreIdentityFaces;
    /// <summary>
    /// Starts true, unlike most flags here, which start false. _displayCropGallery further down
    /// also starts true.
    /// </summary>
    private bool _isFaceDetailShowingPhoto = true;
    private FaceIdentity _currentFaceFilter;
    private bool _isCullerLoadingMore;
    private PauseTokenSource _scanPts;
    private bool _isPaused;
    /// <summary>
    /// The double fields for scroller width and photo scale start at 0.0 until a value is stored.
    /// </summary>
    private double _albumScrollerWidth;
    private int _combinedProcessedPhotos;
    private int _combinedTotalPhotos;
    private int _estimatedBulkProcessTimeMs;
    private bool _isScoringHardwareHeavyAi;
    private bool _isScoringHardwareModerateAi;
    private double _currentPhotoScale;
    private bool _isDupFilterInitialized;
    private bool _isLocationFilterInitialized;
    private int _albumsNavIndex;
    private int _toolsNavIndex;
    private int _importExportNavIndex;
    private int _settingsNavIndex;
    private int _googleFolderStructureSelectedIndex;
    private int _microsoftFolderStructureSelectedIndex;
    private int _zipName1CategoryIndex;
    private FaceIdentity _pendingMeaningfulNameIdentity;
    private bool _isCullerNavigationLocked;
    private bool _isZoomedIn;
    /// <summary>
    /// Null until image bytes are assigned. Because it is an array reference, any holder of the
    /// same array sees changes to its contents.
    /// </summary>
    private byte[] _targetCropImageBytes;
    private bool _isAutoDetectFacesChecked;
    private bool _isClusterFacesChecked;
    private int _selectedSceneTagCount;
    private int _selectedSubjectTagCount;
    private int _newProfileTypeIndex;
    private bool _displayCropGallery = true;
    private bool _displayUploadOverlay;
    private bool _isQualityFilterInitialized;
    private PhotoScore _leftComparePhoto;
    private PhotoScore _rightComparePhoto;
    private bool _isCloudCheckOnLeftInCompare;
    private bool _isCloudCheckOnRightInCompare;
    private bool _isComparingLoadingLeft;
    private bool _isComparingLoadingRight;
    private bool _isComparePhotosOverlayVisible;
    private PhotoScore _aiPhotoOfDay;
    private bool _isAiPhotoOfDayLoading;
    private bool _isAiPhotoOfDayVisible;
    private bool _isUpdatingExpandersInternal;
    /// <summary>
    /// The hardware profile reference is null until a profile is stored, and the offload flags
    /// after it start false.
    /// </summary>
    private PipelineHardwareProfile _activeHwProfile;
    private bool _isScoringAiVramOffloaded;
    private bool _isScoringRawLowRamOffloaded;
    private int _queuedSubjectsCount;
    private bool _isQueueingSubjects;
}
