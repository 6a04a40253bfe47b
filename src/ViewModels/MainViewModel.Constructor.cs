/*
 * Holds the main view model's bindable state and builds it: sign-in profiles, credit usage, AI
 * tuning values, album, face and culler collections, and photo metadata fields. The constructor
 * stores the injected services, reads the GPU device info and refreshes hardware diagnostics. It
 * then subscribes to settings saves, cache corruption reports and activity log events, and loads
 * the saved activity history on a pool thread. Handlers that can fire off the UI thread change
 * bound collections through the current thread's DispatcherQueue, else the stored _dispatcher,
 * else inline. Each settings save restarts a three second wait, and the cloud sync runs only when
 * a wait ends uncancelled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace PhotoOrganizerAI.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        // Authentication and Multi-Profile Tracking
        public ObservableCollection<Profile> ActiveProfiles { get; } = new();
        public ObservableCollection<Profile> GoogleProfiles { get; } = new();
        public ObservableCollection<Profile> MicrosoftProfiles { get; } = new();
        [ObservableProperty] public partial int SelectedProfileIndex { get; set; } = 1;
        [ObservableProperty] public partial string SignInButtonText { get; set; } = "Sign In";
        [ObservableProperty] public partial string GoogleEmail { get; set; } = string.Empty;
        [ObservableProperty] public partial string MicrosoftEmail { get; set; } = string.Empty;
        [ObservableProperty] public partial string SignInMicrosoftButtonText { get; set; } = "Sign in with Microsoft";
        [ObservableProperty] public partial string SignInGoogleButtonText { get; set; } = "Sign in with Google";
        [ObservableProperty] public partial string Tier { get; set; } = string.Empty;

        // Usage credit tracking
        [ObservableProperty] public partial int CreditQuota { get; set; } = 1;
        [ObservableProperty] public partial int CreditsUsed { get; set; } = 1;
        [ObservableProperty] public partial double CreditUsagePercentage { get; set; } = 0.0;
        /// <summary>
        /// Starts as an empty array so callers can enumerate it before any licence data arrives,
        /// and only this class can replace it through the private setter.
        /// </summary>
        public IReadOnlyList<LicenseInfo> ActiveLicenses { get; private set; } = Array.Empty<LicenseInfo>();

        // UI Localization & Theming
        [ObservableProperty] public partial string SelectedLanguageCode { get; set; } = string.Empty;
        [ObservableProperty] public partial string SelectedLanguageName { get; set; } = "System";
        [ObservableProperty] public partial string? AppTheme { get; set; } = "Default";

        // AI HYPER-PARAMETERS
        [ObservableProperty] public partial double QualityThresholdCull { get; set; } = 0.36;
        /// <summary>
        /// The MVVM Toolkit source generator writes these partial properties' bodies, including
        /// change notification, and the initializers are the values in effect until something
        /// assigns them.
        /// </summary>
        [ObservableProperty] public partial double EmbeddingSimilarityThreshold { get; set; } = 0.95;
        [ObservableProperty] public partial double FaceClusterThreshold { get; set; } = 0.85;
        [ObservableProperty] public partial double BurstWindowSeconds { get; set; } = 4;
        [ObservableProperty] public partial double MaxSimilarPerCluster { get; set; } = 512;
        [ObservableProperty] public partial double PsnrDuplicateThreshold { get; set; } = 25.0;
        [ObservableProperty] public partial bool IsPrefilterEnabled { get; set; } = true;
        [ObservableProperty] public partial int AutoSaveDebounceSeconds { get; set; } = 1;
        [ObservableProperty] public partial bool IsAutoSaveEnabled { get; set; } = true;
        [ObservableProperty] public partial int OverlayDebounceMilliseconds { get; set; } = 400;
        [ObservableProperty] public partial int PreloadDelayMilliseconds { get; set; } = 400;
        [ObservableProperty] public partial int PreloadBatchSize { get; set; } = 10;
        [ObservableProperty] public partial int KeyboardSpacebarResetMilliseconds { get; set; } = 120;
        [ObservableProperty] public partial int BackgroundInitDelayMilliseconds { get; set; } = 350;
        [ObservableProperty] public partial int ThumbnailWidth { get; set; } = 250;
        [ObservableProperty] public partial int ThumbnailHeight { get; set; } = 233;
        [ObservableProperty] public partial int ThumbnailSpacing { get; set; } = 2;
        [ObservableProperty] public partial int AlbumThumbnailWidth { get; set; } = 250;
        [ObservableProperty] public partial int AlbumThumbnailHeight { get; set; } = 233;
        [ObservableProperty] public partial int AlbumThumbnailSpacing { get; set; } = 2;
        [ObservableProperty] public partial string AiDebugMessage { get; set; } = "Select a photo to edit cluster";

        /// <summary>
        /// Seeded with twelve labels. Assigning a new collection raises PropertyChanged for
        /// EditableClasses, while Add or Remove on the current one raises only CollectionChanged.
        /// </summary>
        [ObservableProperty] public partial ObservableCollection<string> EditableClasses { get; set; } = new(new[] {
            "Duplicate", "Similar", "Keep", "Delete", "Grainy", "LowResolution", "Landscape", "Portrait", "Document", "Food", "Action", "Night"
        });

        [ObservableProperty] public partial string TagInputText { get; set; } = string.Empty;

        // EventAlbums Tab
        [ObservableProperty] private ObservableCollection<EventAlbum> eventAlbums = new();
        /// <summary>
        /// Field-style [ObservableProperty] members like this generate a PascalCase public
        /// property, here DisplayedEventAlbums, that bindings and code should use instead of the
        /// field.
        /// </summary>
        [ObservableProperty] private ObservableCollection<EventAlbum> displayedEventAlbums = new();
        /// <summary>
        /// A plain List with no change notification, so filling it does not touch the UI by itself.
        /// </summary>
        private List<EventAlbum> _pendingAlbumsToLoad = new();
        [ObservableProperty] public partial int EventDurationHours { get; set; } = 8;
        [ObservableProperty] public partial double EventGapHours { get; set; } = 8;
        public List<string> AlbumSortOptions { get; } = ["Date (Newest First)", "Date (Oldest First)", "Name (A-Z)", "Name (Z-A)", "Photo Count (High to Low)", "Photo Count (Low to High)"];

        [ObservableProperty] public partial ObservableCollection<BackgroundTaskItem> BackgroundTasks { get; set; } = new();

        /// <summary>
        /// Eleven fixed steps from 0 to 100 in tens.
        /// </summary>
        public ObservableCollection<int> ThresholdOptions { get; } = new(new[] { 0, 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 });
        public List<string> ClusterSizePresets { get; } = ["1", "5", "10", "100", "1000", "10000"];
        public List<string> EventDurationPresets { get; } = ["5", "8", "10", "15", "24"];
        [ObservableProperty] public partial string PendingClusterSize { get; set; } = string.Empty;
        [ObservableProperty] public partial string SelectedFilterName { get; set; } = "All Photos";
        [ObservableProperty] public partial string AppTitle { get; set; } = "Photo Organizer AI";
        [ObservableProperty] public partial string SelectedViewName { get; set; } = "All Photos";
        [ObservableProperty] public partial string GridStats { get; set; } = "0 photos";
        [ObservableProperty] public partial string PaginationBarText { get; set; } = "Filter: All Photos (0 photos)";
        [ObservableProperty] public partial string SelectedSortName { get; set; } = "Threshold, descending";
        private List<PhotoScore> _allPhotosList = new();
        /// <summary>
        /// A private object lets lock statements that use it stay clear of locks that outside code
        /// takes on this instance.
        /// </summary>
        private readonly object _allPhotosLock = new();
        private List<PhotoScore> _currentFilteredList = new();
        public ObservableCollection<StatusMessage> ActivityHistory { get; } = new();
        [ObservableProperty] public partial string HardwareName { get; set; } = "Hardware Profile Active";
        [ObservableProperty] public partial string ActivityLogTabButtonText { get; set; } = "Hardware Diagnostics Active";
        [ObservableProperty] public partial string HardwareDetails { get; set; } = string.Empty;
        /// <summary>
        /// A SemaphoreSlim with one slot acts as a mutex that, unlike lock, can be held across
        /// await, so only one holder runs at a time.
        /// </summary>
        private readonly SemaphoreSlim _autoLoadLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _loadCachedAlbumsLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Records every album whose properties have been hooked, because a Reset notification
        /// carries no OldItems and this set is the only way to find what must be unhooked.
        /// </summary>
        private readonly HashSet<EventAlbum> _hookedAlbums = new();
        /// <summary>
        /// volatile makes each read see the latest assigned ClipboardState reference across
        /// threads. It starts with an empty item list, false and null.
        /// </summary>
        private volatile ClipboardState _clipboard = new([], false, null);
        /// <summary>
        /// Capacity one with DropOldest means writes never wait and signals coalesce. Three writes
        /// before the reader runs leave one pending item, so the reader handles one signal for the
        /// whole burst.
        /// </summary>
        private readonly Channel<bool> _saveSignal = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropOldest
        });
        // Metadata Display Fields
        [ObservableProperty] private string metaFilename = string.Empty;
        /// <summary>
        /// Each of these private fields generates a matching public property, such as MetaModified,
        /// with change notification, and all start empty apart from showMetaCrop.
        /// </summary>
        [ObservableProperty] private string metaModified = string.Empty;
        [ObservableProperty] private string metaCrop = string.Empty;
        [ObservableProperty] private string metaSize = string.Empty;
        [ObservableProperty] private string metaMegapixels = string.Empty;
        [ObservableProperty] private string metaType = string.Empty;
        [ObservableProperty] private string metaCreated = string.Empty;
        [ObservableProperty] private bool showMetaCrop = true;
        [ObservableProperty] private string metaCameraModel = string.Empty;
        [ObservableProperty] private string metaLens = string.Empty;
        [ObservableProperty] private string metaFocalLength = string.Empty;
        [ObservableProperty] private string metaAperture = string.Empty;
        [ObservableProperty] private string metaShutterSpeed = string.Empty;
        [ObservableProperty] private string metaIso = string.Empty;
        [ObservableProperty] private string metaOrientation = string.Empty;
        [ObservableProperty] private string metaDateTaken = string.Empty;
        [ObservableProperty] private string metaLocation = string.Empty;

        // Scan controls
        [ObservableProperty] private string scanTimeElapsedText = "Time Elapsed: 00:00:00";
        [ObservableProperty] private string pauseScanButtonText = "Pause";
        [ObservableProperty] private string pauseScanGlyph = "\uE769";
        [ObservableProperty] private string pauseScanButtonToolTip = "Pause Scanning";

        // Faces Tab View
        public List<string> FacesSortOptions { get; } = ["Face Count (Descending)", "Face Count (Ascending)", "Age (Youngest to Oldest)", "Age (Oldest to Youngest)"];
        [ObservableProperty] public partial ObservableCollection<FaceIdentity> AllFaces { get; set; } = new();
        [ObservableProperty] public partial string TagFilterText { get; set; } = string.Empty;
        [ObservableProperty] public partial ObservableCollection<DetectedFace> LoadedFaces { get; set; } = new();
        [ObservableProperty] public partial ObservableCollection<DetectedFace> DisplayedFaces { get; set; } = new();
        [ObservableProperty] public partial int FacesPageSize { get; set; } = 4;
        [ObservableProperty] public partial bool IsFacesLoading { get; set; } = true;
        [ObservableProperty] public partial bool IsFacesLoadingOverlayVisible { get; set; } = true;
        [ObservableProperty] public partial bool FacesHasMore { get; set; } = false;
        [ObservableProperty] public partial ObservableCollection<PhotoScore> FacePhotos { get; set; } = new();
        [ObservableProperty] public partial string FacesStatusText { get; set; } = "Ready";
        private List<DetectedFace> _loadedDetailFaces = new();

        [ObservableProperty] private string detailSortComboText = "Quality (Highest first)";
        public List<string> DetailSortOptions { get; } = new()
        {
            "Quality (Highest first)",
            "Quality (Lowest first)",
            "Age (Youngest first)",
            "Age (Oldest first)",
            "Emotion (Happy)",
            "Emotion (Neutral)",
            "Emotion (Smiling)",
            "Emotion (Surprised)",
            "Emotion (Thoughtful)"
        };

        [ObservableProperty] public partial ObservableCollection<PhotoScore> DuplicatePhotos { get; set; } = new();
        [ObservableProperty] public partial ObservableCollection<PhotoScore> SimilarPhotos { get; set; } = new();
        [ObservableProperty] public partial ObservableCollection<PhotoScore> LowQualityPhotos { get; set; } = new();
        /// <summary>
        /// A plain List with a public setter, so replacing it or changing its contents raises no
        /// PropertyChanged or CollectionChanged.
        /// </summary>
        public List<PhotoScore> MapPhotos { get; set; } = new();

        [ObservableProperty] public partial ObservableCollection<PhotoScore> PendingCullerPhotos { get; set; } = new();
        private List<FaceIdentity> _allFaceIdentities = new();
        private List<PhotoScore> _pendingCullerPhotosToLoad = new();
        /// <summary>
        /// The generated ActiveProfilePictureUrl starts null until a value is assigned.
        /// </summary>
        [ObservableProperty] private string? activeProfilePictureUrl;

        // Expander states & AI captions
        [ObservableProperty] private bool hardwareExpanderIsExpanded = true;
        [ObservableProperty] private bool scoresExpanderIsExpanded = true;
        [ObservableProperty] private bool locationExpanderIsExpanded = true;
        [ObservableProperty] private string aiClusterSizeCaption = string.Empty;
        [ObservableProperty] private string aiBufferWindowCaption = string.Empty;
        [ObservableProperty] private string aiPrefilterSensitivityCaption = string.Empty;
        [ObservableProperty] private ObservableCollection<string> availableLanguages = new();
        /// <summary>
        /// The face recognition service is optional and defaults to null, so
        /// _faceRecognitionService may hold null while every other service is supplied.
        /// </summary>
        public MainViewModel(
            ILogger<MainViewModel> logger,
            ScanService scanService,
            CacheService cacheService,
            ThumbnailService thumbnailService,
            GpuAccelerationService gpu,
            StoreService storeService,
            AuthenticationService authService,
            LocalSettingsService settingsService,
            LocationService locationService,
            ActivityLogService activityLogService,
            CloudSyncService cloudSyncService,
            ExifWriterService exifWriterService,
            IHardwareClassificationService hardwareClassification,
            MultimodalVisionService multimodalVisionService,
            FaceRecognitionService? faceRecognitionService = null)
        {
            // Each injected service is stored before any event subscription below, so handlers
            // that fire early already find their services set.
            _logger = logger;
            _scanService = scanService;
            _cacheService = cacheService;
            _thumbnailService = thumbnailService;
            _gpu = gpu;
            _storeService = storeService;
            _authService = authService;
            _settingsService = settingsService;
            _locationService = locationService;
            _activityLogService = activityLogService;
            _cloudSyncService = cloudSyncService;
            _exifWriterService = exifWriterService;
            _hardwareClassification = hardwareClassification;
            _multimodalVisionService = multimodalVisionService;
            _faceRecognitionService = faceRecognitionService;
            // DeviceInfo is assigned before RefreshHardwareDiagnostics runs, so anything that call
            // reads from DeviceInfo is already set.
            DeviceInfo = gpu.DeviceInfo;
            RefreshHardwareDiagnostics();

            // Subscribe to settings saved event to automatically sync settings to cloud after 3 seconds debounce
            _settingsService.SettingsSaved += OnSettingsSaved;

            // Subscribe to central cache corruption event to alert user via dialog
            _cacheService.OnDatabaseCorruptionDetected += async (msg) =>
            {
                // The message argument is ignored, so every corruption report shows the same
                // dialog.
                await ShowDatabaseCorruptionDialogAsync();
            };

            // Load activity log history from storage on background thread, then marshal each
            // entry to the UI thread via a single DispatcherQueue capture.
            DispatcherQueue? _uiDispatcher = null;
            // Any exception from the lookup is swallowed and leaves _uiDispatcher null, which has
            // the same effect as a thread with no queue.
            try
            {
                // This captures the dispatcher only when the view model is built on a thread that
                // has one. Otherwise (no window) it stays null and the history is copied inline.
                _uiDispatcher = DispatcherQueue.GetForCurrentThread();
            }
            catch (Exception)
            {
            }
            // Not awaited, so the constructor returns before the history is loaded, and an
            // exception inside the task never reaches the caller.
            Task.Run(async () =>
            {
                await _activityLogService.LoadHistoryAsync();
                // The snapshot is taken only after LoadHistoryAsync completes, so it holds the
                // loaded entries.
                var history = _activityLogService.GetHistory();
                // Clearing first makes Refill replace the collection's contents rather than append
                // to entries already there.
                void Refill()
                {
                    ActivityHistory.Clear();
                    foreach (var msg in history)
                    {
                        ActivityHistory.Add(msg);
                    }
                }
                // Without a dispatcher Refill runs here on the pool thread. With one it runs later
                // on that dispatcher's thread.
                if (_uiDispatcher is null) Refill();
                else _uiDispatcher.TryEnqueue(Refill);
            });

            // Subscribe to real-time activity logs
            _activityLogService.OnNewMessage += (s, msg) =>
            {
                // The queue comes from the raising thread when it has one, else from the stored
                // _dispatcher. With neither, the update runs inline on whatever thread raised the
                // event.
                DispatcherQueue? q = null;
                try
                {
                    q = DispatcherQueue.GetForCurrentThread();
                }
                catch (Exception ex)
                {
                    _logger.LogTrace(ex, "DispatcherQueue.GetForCurrentThread not available on background thread.");
                }
                q ??= _dispatcher;
                if (q == null)
                {
                    // Inserting at index zero keeps the newest message first.
                    ActivityHistory.Insert(0, msg);
                    // The flag is true only while StatusText is assigned, so code reacting to that
                    // assignment can tell the text came from the log service.
                    _isUpdatingStatusFromService = true;
                    StatusText = msg.Message;
                    _isUpdatingStatusFromService = false;
                    return;
                }
                // Even when the raising thread owns the queue, the update is deferred to a later
                // dispatcher turn instead of running inline.
                q.TryEnqueue(() =>
                {
                    ActivityHistory.Insert(0, msg);
                    _isUpdatingStatusFromService = true;
                    StatusText = msg.Message;
                    _isUpdatingStatusFromService = false;
                });
            };

            // Resolves the queue the same way as the new-message handler: current thread first,
            // then _dispatcher, and inline when neither exists.
            _activityLogService.OnHistoryCleared += (s, e) =>
            {
                DispatcherQueue? q = null;
                try
                {
                    q = DispatcherQueue.GetForCurrentThread();
                }
                catch (Exception ex)
                {
                    _logger.LogTrace(ex, "DispatcherQueue.GetForCurrentThread not available on background thread.");
                }
                q ??= _dispatcher;
                if (q == null)
                {
                    ActivityHistory.Clear();
                    return;
                }
                q.TryEnqueue(() =>
                {
                    ActivityHistory.Clear();
                });
            };

            // Unlike the two handlers above, this one drops the loaded items when no dispatcher
            // can be found and never applies them inline.
            _activityLogService.OnHistoryLoaded += (s, items) =>
            {
                DispatcherQueue? q = null;
                try
                {
                    q = DispatcherQueue.GetForCurrentThread();
                }
                catch (Exception ex)
                {
                    _logger.LogTrace(ex, "DispatcherQueue.GetForCurrentThread not available on background thread.");
                }
                q ??= _dispatcher;
                if (q == null) return;
                // Clearing before adding replaces the whole history with the loaded items.
                q.TryEnqueue(() =>
                {
                    ActivityHistory.Clear();
                    foreach (var msg in items)
                    {
                        ActivityHistory.Add(msg);
                    }
                });
            };

            // Initialize progress on startup
            BeginProgress("Starting Photo Organizer AI", "Initializing last open workspace...", true);

            // Initialize local sliders and combobox settings from disk
            LoadSettingsFromService();

            // Monitor collection changes to keep HasBackgroundTasks updated
            BackgroundTasks.CollectionChanged += (s, e) =>
            {
                // Count is read when the queued lambda runs, not when the event fired. Removing
                // the last task therefore sets HasBackgroundTasks to false once the queue gets to
                // it.
                DispatcherQueue? q = null;
                try
                {
                    q = DispatcherQueue.GetForCurrentThread();
                }
                catch (Exception ex)
                {
                    _logger.LogTrace(ex, "DispatcherQueue.GetForCurrentThread not available on background thread.");
                }
                q ??= _dispatcher;
                if (q == null)
                {
                    HasBackgroundTasks = BackgroundTasks.Count > 0;
                    return;
                }
                q.TryEnqueue(() =>
                {
                    HasBackgroundTasks = BackgroundTasks.Count > 0;
                });
            };

            // Keeps _hookedAlbums and the per-album property hooks matched to the collection's
            // contents, then refreshes derived UI state.
            EventAlbums.CollectionChanged += (s, e) =>
            {
                // During a bulk update the visibility, filter and stats refreshes are skipped, but
                // hooking and unhooking below still run for each change.
                if (!this._isBulkUpdatingEventAlbums)
                {
                    IsPhotoAlbumsTabVisible = EventAlbums.Count > 0;
                }

                // Clear raises Reset without OldItems, so every tracked album is unhooked from
                // _hookedAlbums. The loop walks a copy, so the set can change during the loop
                // without breaking the enumeration.
                if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
                {
                    foreach (var album in _hookedAlbums.ToList())
                    {
                        UnhookAlbumProperties(album);
                    }
                    _hookedAlbums.Clear();
                }
                else
                {
                    // A Replace carries both lists, so the old album is unhooked before the new
                    // one is hooked. A Move carries the same album in both and leaves it hooked.
                    if (e.OldItems != null)
                    {
                        foreach (var item in e.OldItems)
                        {
                            if (item is EventAlbum oldAlbum)
                            {
                                UnhookAlbumProperties(oldAlbum);
                            }
                        }
                    }
                    if (e.NewItems != null)
                    {
                        foreach (var item in e.NewItems)
                        {
                            if (item is EventAlbum newAlbum)
                            {
                                HookAlbumProperties(newAlbum);
                            }
                        }
                    }
                }

                // Runs after the hooks are updated, so the filter and stats see the collection as
                // it now stands.
                if (!this._isBulkUpdatingEventAlbums)
                {
                    ApplyAlbumFilter();
                    UpdateGlobalStats();
                    // SubscriptionUsageText change notification is raised by name here alongside
                    // the filter and stats refresh.
                    OnPropertyChanged(nameof(SubscriptionUsageText));
                }
            };

            // Apply expander states
            UpdateExpanderStates();
        }

        /// <summary>
        /// Debounces settings saves. Each call cancels the previous wait and starts a new three
        /// second one. Saves at 0 s and 2 s cancel the first wait, so one sync runs at about 5 s.
        /// As async void, the event raiser does not wait for it.
        /// </summary>
        private async void OnSettingsSaved()
        {
            _cloudSyncDebounceCts?.Cancel();
            _cloudSyncDebounceCts = new CancellationTokenSource();
            var token = _cloudSyncDebounceCts.Token;
            try
            {
                await Task.Delay(3000, token);
                // Also covers a cancellation that lands after the delay completes but before this
                // line runs, so a superseded wait never triggers a sync.
                if (!token.IsCancellationRequested)
                {
                    await SyncSettingsToCloudAsync();
                }
            }
            catch (TaskCanceledException)
            {
            }
        }
    }
}
