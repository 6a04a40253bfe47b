/*
 * Holds the view model's photo collections, filter summary texts and hardware diagnostic texts as
 * source-generated observable properties, and works out from several other state values whether a
 * duplicates filter is in effect. RefreshHardwareDiagnostics asks the optional hardware
 * classification service for a tier, a description and a pipeline profile. It then formats them
 * into a short status, a tier name and a multi-section details text. Without that service it fills
 * the same properties from the processor count alone. The constructor here forwards every argument
 * to a longer overload, adding two null arguments at the end.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using System.Runtime.InteropServices;

namespace PhotoOrganizerAI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates public DisplayedPhotos and Photos properties with change notification
    /// from these fields. Both start as empty collections, so bindings never see null before
    /// anything is loaded.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<PhotoScore> _displayedPhotos = [];

    [ObservableProperty]
    private ObservableCollection<PhotoScore> _photos = [];

    [ObservableProperty]
    private string? _taskbarTitle;

    [ObservableProperty]
    private string? _activeFilterDisplayName;

    [ObservableProperty]
    private string? _filteredCountText;
    [ObservableProperty]
    private string? _activeFilterSummaryText;

    /// <summary>
    /// Recomputed on every read. It is true when _dupFilter is anything but None, when the scene
    /// option or active filter name contains "Duplicates", or when the culler search contains
    /// "dup", all compared case-insensitively. A search of "Dupe" therefore counts as active.
    /// </summary>
    public bool IsDuplicatesFilterActive
    {
        get
        {
            return _dupFilter != DupFilter.None ||
                   (!string.IsNullOrEmpty(SelectedSceneOption) && SelectedSceneOption.Contains("Duplicates", StringComparison.OrdinalIgnoreCase)) ||
                   (!string.IsNullOrEmpty(ActiveFilterDisplayName) && ActiveFilterDisplayName.Contains("Duplicates", StringComparison.OrdinalIgnoreCase)) ||
                   (!string.IsNullOrEmpty(CullerSearchQuery) && (CullerSearchQuery.Contains("dup", StringComparison.OrdinalIgnoreCase) || CullerSearchQuery.Contains("duplicate", StringComparison.OrdinalIgnoreCase)));
        }
    }

    /// <summary>
    /// These defaults are what the UI shows until RefreshHardwareDiagnostics runs. The tier default
    /// matches the Tier3 label in the switch below.
    /// </summary>
    [ObservableProperty]
    private string _hardwareStatusShort = "CPU: Ready";

    [ObservableProperty]
    private string _hardwareTierName = "Tier 3 · Balanced Performance (60%)";

    [ObservableProperty]
    private string _hardwareDescription = "";

    [ObservableProperty]
    private string _hardwarePipelineDetails = "";

    [ObservableProperty]
    private PipelineHardwareProfile? _activeHardwareProfile;

    /// <summary>
    /// Reads current hardware profile from DI and updates diagnostic properties.
    /// </summary>
    public void RefreshHardwareDiagnostics()
    {
        // Any exception is logged as a warning and swallowed. Properties assigned before the throw
        // keep their new values, so a failure while building the details leaves
        // ActiveHardwareProfile and the tier texts updated but the previous pipeline details in
        // place.
        try
        {
            if (_hardwareClassification != null)
            {
                var tier = _hardwareClassification.ClassifySystem();
                var desc = _hardwareClassification.GetHardwareDescription();
                var profile = _hardwareClassification.GetOptimalPipelineBounds(0.85);

                ActiveHardwareProfile = profile;

                // Four tiers get their own labels; Tier1 and any other enum value fall to the
                // default arm.
                var tierName = tier switch
                {
                    HardwareTier.Tier5_100Percent => "Tier 5 · Maximum Throughput (100%)",
                    HardwareTier.Tier4_80Percent => "Tier 4 · High Performance (80%)",
                    HardwareTier.Tier3_60Percent => "Tier 3 · Balanced Performance (60%)",
                    HardwareTier.Tier2_40Percent => "Tier 2 · Moderate Performance (40%)",
                    _ => "Tier 1 · Low-Power Performance (20%)"
                };

                HardwareTierName = tierName;
                HardwareDescription = desc;

                var logicalCores = Environment.ProcessorCount;
                // If _gpu or its DeviceInfo is null, the comparison with true is false and the
                // label falls back to "CPU SIMD". The match on "DirectML" is case-sensitive.
                var gpuDevice = _gpu?.DeviceInfo?.Contains("DirectML") == true ? "DirectML GPU" : "CPU SIMD";

                // The tier number is the enum's underlying integer divided by 20 with integer
                // division, so any remainder is dropped. The P0 format renders a saturation of 0.6
                // as about 60%, with spacing set by the current culture.
                HardwareStatusShort = $"Tier {((int)tier / 20)} ({profile.TargetSaturation:P0}) · {logicalCores} Threads · {gpuDevice}";

                // The details text is built in full and then assigned once, so bindings receive a
                // single change for the whole block.
                var details = new System.Text.StringBuilder();
                details.AppendLine("🖥️ SYSTEM SPECIFICATIONS");
                details.AppendLine($"• {desc}");
                details.AppendLine($"• Acceleration: Direct3D 12 DirectML + AVX2 SIMD (Capped at {profile.TargetSaturation:P0} saturation)");
                details.AppendLine();
                details.AppendLine("⚡ HARDWARE TIER CLASSIFICATION");
                details.AppendLine($"• Current Tier: {HardwareTierName}");
                details.AppendLine($"• Target Saturation: {profile.TargetSaturation:P0} Peak Hardware Saturation");
                details.AppendLine();
                details.AppendLine("⚙️ ACTIVE PIPELINE WORKERS & BOUNDS");
                details.AppendLine($"• Disk I/O Workers: {profile.IoWorkers} concurrent threads (Windows SequentialScan async I/O)");
                details.AppendLine($"• Image Decode Workers: {profile.DecodeWorkers} threads (AVX2 SIMD downsampling)");
                details.AppendLine($"• Decode RAM Semaphore Guard: Max {profile.DecodeSemaphoreBound} simultaneous full-res decodes");
                details.AppendLine($"• GPU DirectML Staging Pool: {profile.GpuStagingSlots} concurrent VRAM slots");
                details.AppendLine($"• Compute AI/CV Workers: {profile.ComputeWorkers} threads (Batched MobileNetV2 + Classical CV)");
                details.AppendLine($"• Resource Cleanup Workers: {profile.CleanupWorkers} threads");
                details.AppendLine();
                details.AppendLine("📦 BOUNDED CHANNEL CAPACITIES (BACKPRESSURE)");
                // N0 inserts group separators and no decimals, so 10000 shows as "10,000" under an
                // English culture.
                details.AppendLine($"• Discovery Channel: {profile.DiscoveryChannelCapacity:N0} items");
                details.AppendLine($"• Byte Stream Channel: {profile.BytesChannelCapacity:N0} items (~150 MB max RAM)");
                details.AppendLine($"• Decoded 1024px Mat Channel: {profile.DecodedChannelCapacity:N0} items (~50 MB max RAM)");
                details.AppendLine($"• Computed Scores Channel: {profile.ComputedChannelCapacity:N0} items");
                details.AppendLine($"• SQLite WAL Save Channel: {profile.DbSaveChannelCapacity:N0} items");

                HardwarePipelineDetails = details.ToString();
            }
            else
            {
                // Without a classification service no profile is computed, and
                // ActiveHardwareProfile keeps whatever value it had. Every text here comes from
                // Environment.ProcessorCount.
                HardwareStatusShort = $"CPU: {Environment.ProcessorCount} Cores · DirectML Ready";
                HardwareTierName = "Standard Hardware Profile";
                HardwareDescription = $"CPU: {Environment.ProcessorCount} Cores";
                HardwarePipelineDetails = $"System: {Environment.ProcessorCount} logical processor threads.\nDirectML Direct3D 12 Hardware Acceleration enabled.";
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to refresh hardware diagnostics in ViewModel.");
        }
    }

    /// <summary>
    /// Delegates to the fuller constructor with null vision and face services.
    /// </summary>
    public MainViewModel(ILogger<MainViewModel> logger, ScanService scanService, CacheService cacheService, 
        ThumbnailService thumbnailService, GpuAccelerationService gpu, StoreService storeService,
        AuthenticationService authService, LocalSettingsService settingsService, LocationService locationService, 
        ActivityLogService activityLogService, CloudSyncService cloudSyncService, ExifWriterService exifWriterService, 
        IHardwareClassificationService? hardwareClassification = null) : this(logger, scanService, cacheService, thumbnailService, gpu, storeService, authService, settingsService, locationService, activityLogService, cloudSyncService, exifWriterService, hardwareClassification, null, null)
    { }
}
