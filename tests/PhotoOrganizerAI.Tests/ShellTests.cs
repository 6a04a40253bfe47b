using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using OpenCvSharp;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using PhotoOrganizerAI.ViewModels;
using Xunit;

namespace PhotoOrganizerAI.Tests;

/// <summary>
/// Start and shell jobs and the map tab, through the view model App builds. Tests that await nothing still
/// return a Task: xunit waits out the async void work a void test starts, here each settings save's 3-second cloud-sync wait.
/// </summary>
public class ShellTests
{
    private static readonly DateTime Day = new(2024, 5, 17, 10, 0, 0);

    /// <summary>
    /// A library of three 64x64 photos cached for the local profile: one in Paris, one without GPS, one at (0,0);
    /// the settings point at it, as a previous session left them.
    /// </summary>
    private static async Task<string> CachedLibraryAsync(IServiceProvider services)
    {
        var folder = AppHost.NewFolder();
        var cache = services.GetRequiredService<CacheService>();
        await cache.InitializeGlobalAsync();
        await cache.InitializeAsync(folder);
        (string Name, double? Lat, double? Lon, double Score)[] rows = { ("paris.jpg", 48.85, 2.35, 80), ("nogps.jpg", null, null, 60), ("zero.jpg", 0, 0, 40) };
        foreach (var (name, lat, lon, score) in rows)
        {
            var path = AppHost.WriteImage(folder, name, (int)score, 64);
            await cache.SaveScoreAsync(new PhotoScore
            {
                FilePath = path, OverallScore = score, Latitude = lat, Longitude = lon,
                DateTaken = Day, LastModifiedUtc = File.GetLastWriteTimeUtc(path), FileSizeBytes = new FileInfo(path).Length
            });
        }
        await cache.FlushToDiskAsync();
        services.GetRequiredService<LocalSettingsService>().Set("FolderPath", folder);
        return folder;
    }

    /// <summary>The start reopens the last profile and its cached library, and ends the start-up progress.</summary>
    [Fact]
    public async Task StartRestoresTheLastProfileAndItsLibrary()
    {
        var services = AppHost.Start();
        var folder = await CachedLibraryAsync(services);
        var vm = services.ViewModel();
        Assert.True(vm.IsOperationActive); // "Starting Photo Organizer AI"

        await vm.InitializeGlobalAsync();

        Assert.Equal(1, vm.CurrentProfileId);
        Assert.Equal(folder, vm.FolderPath);
        Assert.Equal(3, vm.TotalPhotos);
        Assert.False(vm.IsOperationActive);
    }

    /// <summary>At start, a checkpoint with nothing to resume, or with resuming turned off, is discarded without a prompt.</summary>
    [Fact]
    public async Task StartDiscardsCheckpointsThatCannotBeResumed()
    {
        var services = AppHost.Start();
        var vm = services.ViewModel();
        var settings = services.GetRequiredService<LocalSettingsService>();
        var folder = AppHost.NewFolder();

        settings.SaveActiveScanCheckpoint(new ActiveScanCheckpoint { FolderPath = folder, TotalFiles = 0 });
        await vm.CheckForInterruptedScanAsync();
        Assert.Null(settings.GetActiveScanCheckpoint());

        settings.SaveActiveScanCheckpoint(new ActiveScanCheckpoint { FolderPath = folder, TotalFiles = 10, ScannedFiles = 4 });
        vm.ResumeScanOnAbruptClosure = false;
        await vm.CheckForInterruptedScanAsync();
        Assert.Null(settings.GetActiveScanCheckpoint());
    }

    /// <summary>The tab index drives the tab flags and the sidebar sections, and the tab is restored on the next start.</summary>
    [Fact]
    public Task TabsSwitchTheSidebarSections()
    {
        var services = AppHost.Start();
        var vm = services.ViewModel();
        var changed = new List<string?>();
        vm.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        var expected = new (bool Culler, bool Albums, bool Maps, bool Faces, bool Layout, bool Filter, bool Bulk, bool Album, bool FaceTools)[]
        {
            (true, false, false, false, true, true, true, false, false),
            (false, true, false, false, true, true, false, true, false),
            (false, false, true, false, true, false, false, false, false),
            (false, false, false, true, false, false, false, false, true),
        };
        for (int i = 3; i >= 0; i--)
        {
            vm.SelectedTabIndex = i;
            var e = expected[i];
            Assert.Equal(e, (vm.IsCullerTabSelected, vm.IsAlbumsTabSelected, vm.IsMapsTabSelected, vm.IsFacesTabSelected,
                vm.IsLayoutAndSizingVisible, vm.IsFilterAndSortVisible, vm.IsBulkCullingVisible, vm.IsEventAlbumToolsVisible, vm.IsFaceToolsVisible));
        }
        Assert.Contains(nameof(MainViewModel.IsFaceToolsVisible), changed);

        vm.SelectedTabIndex = 2;
        Assert.Equal(2, App.ConfigureServices().ViewModel().SelectedTabIndex); // the next start
        return Task.CompletedTask;
    }

    /// <summary>The about dialog's statistics count the library's photos and the geotagged ones.</summary>
    [Fact]
    public async Task AboutStatisticsCountTheLibrary()
    {
        var services = AppHost.Start();
        await CachedLibraryAsync(services);
        var vm = services.ViewModel();
        await vm.InitializeGlobalAsync();

        Assert.Equal(3, vm.TotalPhotosCount);
        Assert.Equal(2, vm.TotalPhotosWithLocation);
        Assert.Equal(vm.EventAlbums.Count, vm.TotalAlbumsCount);
    }

    /// <summary>The settings land in settings.json and a new start reads them back; relocating moves later settings to the chosen folder.</summary>
    [Fact]
    public async Task SettingsPersistAndFollowTheRelocatedFile()
    {
        var services = AppHost.Start();
        var vm = services.ViewModel();
        var settings = services.GetRequiredService<LocalSettingsService>();
        vm.AppTheme = "Dark";
        vm.CullerThumbnailSizePreset = 4;
        vm.AlbumThumbnailSizePreset = 1;
        vm.IsUIThemeExpanded = false;
        vm.MinimumClusterSize = 12;
        vm.ResumeScanOnAbruptClosure = false;

        var json = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(settings.SettingsPath))!;
        Assert.Equal("settings.json", Path.GetFileName(settings.SettingsPath));
        Assert.Equal("Dark", json["AppTheme"]);
        Assert.Equal("False", json["NoPhotos_IsUIThemeExpanded"]);

        var again = App.ConfigureServices().ViewModel(); // a new start over the same app data
        Assert.Equal(("Dark", 4, 1, false, 12, false),
            (again.AppTheme, again.CullerThumbnailSizePreset, again.AlbumThumbnailSizePreset, again.IsUIThemeExpanded, again.MinimumClusterSize, again.ResumeScanOnAbruptClosure));

        // Relocating, as MainView.OpenSettings_Click does with the folder the picker returns.
        var defaultPath = settings.SettingsPath;
        var chosen = AppHost.NewFolder("settings");
        var target = Path.Combine(chosen, SettingsStore.SettingsFileName);
        File.Copy(defaultPath, target);
        var store = SettingsStore.Instance;
        try
        {
            store.SetAndPersist(SettingsStorageMode.Custom, chosen, store.Tag);
            vm.ApplyEnvironment(store.Mode, chosen, store.Tag);
            vm.AppTheme = "Light";
            var moved = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(target))!;
            Assert.Equal(("Light", "4"), (moved["AppTheme"], moved["CullerThumbnailSizePreset"]));
            Assert.Contains("\"Dark\"", File.ReadAllText(defaultPath));
            string? shown = null;
            vm.ShowSettingsRequested += path => shown = path;
            vm.OpenSettingsCommand.Execute(null);
            Assert.Equal(target, shown);

            // The next start opens the relocated file and keeps it through the start's profile load.
            var restarted = App.ConfigureServices();
            Assert.Equal(target, restarted.GetRequiredService<LocalSettingsService>().SettingsPath);
            Assert.Equal("Light", restarted.ViewModel().AppTheme);
            await restarted.ViewModel().InitializeGlobalAsync();
            Assert.Equal((target, "Light"), (restarted.GetRequiredService<LocalSettingsService>().SettingsPath, restarted.ViewModel().AppTheme));
        }
        finally
        {
            store.SetAndPersist(SettingsStorageMode.Default, string.Empty, store.Tag);
        }
    }

    /// <summary>The theme reaches the window through ThemeChanged; size presets and the grid capacity set the item sizes and page sizes.</summary>
    [Fact]
    public Task ThemeAndSizePresetsSetTheLayout()
    {
        var vm = AppHost.Start().ViewModel();
        string? theme = null;
        vm.ThemeChanged += (_, t) => theme = t;
        vm.AppTheme = "Dark";
        Assert.Equal("Dark", theme);

        int[] cullerSizes = { 150, 195, 250, 400, 500, 700 };
        for (int preset = 5; preset >= 0; preset--)
        {
            vm.CullerThumbnailSizePreset = preset;
            Assert.Equal((cullerSizes[preset], cullerSizes[preset] - 17), (vm.CullerGridItemSize, vm.CullerGridImageSize));
        }
        Assert.Equal(150, AppLayoutConfig.Instance.CullerGridItemSize);

        // 1000 px wide at 250 px: 4 columns of 236 px, 3 rows.
        vm.CullerThumbnailSizePreset = 2;
        vm.UpdateCullerGridCapacity(1000, 800);
        Assert.Equal((236, 219, 12), (vm.CullerGridItemSize, vm.CullerGridImageSize, vm.PageSize));
        Assert.Equal(236, AppLayoutConfig.Instance.CullerGridItemSize);

        // Albums at 220 px: 4 columns of 218 px; at 165 px a 3-column grid takes the fixed page of 39.
        vm.AlbumThumbnailSizePreset = 2;
        vm.UpdateAlbumGridCapacity(1000, 900);
        Assert.Equal((218, 201, 12), (vm.AlbumGridItemSize, vm.AlbumGridImageSize, vm.AlbumPageSize));
        vm.AlbumThumbnailSizePreset = 1;
        vm.UpdateAlbumGridCapacity(600, 900);
        Assert.Equal((157, 39), (vm.AlbumGridItemSize, vm.AlbumPageSize));
        return Task.CompletedTask;
    }

    /// <summary>Progress tokens, clamping and cancelling; status lines go to the activity history, which can be cleared.</summary>
    [Fact]
    public async Task ProgressStatusAndActivityHistory()
    {
        var services = AppHost.Start();
        var vm = services.ViewModel();
        var log = services.GetRequiredService<ActivityLogService>();

        int first = vm.BeginProgress("Copying", "Preparing...", indeterminate: true);
        int second = vm.BeginProgress("Moving", "Preparing...", indeterminate: false);
        vm.UpdateProgress(120, "Moving photos", "a.jpg");
        Assert.Equal(("Moving", 100.0, "100%", "a.jpg"), (vm.OperationTitle, vm.OperationProgress, vm.OperationProgressPercentText, vm.OperationCurrentFile));
        vm.EndProgress(first); // a stale token leaves the newer operation showing
        Assert.True(vm.IsOperationActive);
        vm.EndProgress(second);
        Assert.False(vm.IsOperationActive);
        vm.BeginProgress("Signing In", "Waiting...");
        vm.CancelOperationCommand.Execute(null);
        Assert.False(vm.IsOperationActive);

        vm.StatusText = "Save failed: disk full";
        vm.StatusText = "✅ Albums saved";
        vm.StatusText = "Scanning photo 3 of 9";
        var history = log.GetHistory();
        Assert.Equal(new[] { ("Save failed: disk full", StatusSeverity.Error), ("Albums saved", StatusSeverity.Success) },
            history.Select(m => (m.Message, m.Severity)));
        Assert.Equal("Albums saved", vm.ActivityHistory[0].Message);

        // The next start shows the history kept on disk.
        await log.SaveTaskForTests!;
        var next = App.ConfigureServices().ViewModel();
        await AppHost.Until(() => next.ActivityHistory.Count >= 2);
        Assert.Equal(history.Select(m => m.Message), next.ActivityHistory.Select(m => m.Message));

        vm.ClearHistoryCommand.Execute(null);
        await log.SaveTaskForTests!;
        Assert.Empty(vm.ActivityHistory);
        Assert.Empty(log.GetHistory());
        var logFile = Path.Combine(vm.UserAppDataFolderPath, "activity_log.json");
        Assert.Empty(JsonSerializer.Deserialize<List<StatusMessage>>(File.ReadAllText(logFile))!);
    }

    /// <summary>What the window saves on closing (albums, cache) is on disk for the next start.</summary>
    [Fact]
    public async Task SaveOnExitKeepsAlbumsForTheNextStart()
    {
        var services = AppHost.Start();
        var folder = await CachedLibraryAsync(services);
        var vm = services.ViewModel();
        await vm.InitializeGlobalAsync();

        var paris = vm.DisplayedPhotos.Single(p => p.FileName == "paris.jpg");
        var album = vm.CreateNewAlbum("Trip to Paris")!;
        album.AddPhotos(new List<PhotoScore> { paris });
        await vm.ForceSaveAlbumsAsync();
        paris.OverallScore = 99;
        await services.GetRequiredService<CacheService>().SaveScoreAsync(paris); // in the in-memory cache until flushed
        await vm.FlushCacheAsync();

        var next = App.ConfigureServices().GetRequiredService<CacheService>();
        await next.InitializeGlobalAsync();
        await next.InitializeAsync(folder);
        await next.LoadAllCachedScoresAsync();
        var albums = await next.LoadAlbumsAsync(folder, next.GetAllCachedScores().ToDictionary(p => p.FilePath));
        var saved = Assert.Single(albums, a => a.Name == "Trip to Paris");
        Assert.Equal("paris.jpg", Assert.Single(saved.Photos).FileName);
        Assert.Equal(99, next.GetAllCachedScores().Single(p => p.FilePath == paris.FilePath).OverallScore);
    }

    /// <summary>The diagnostics text names the tier, the pipeline bounds and the compute device.</summary>
    [Fact]
    public Task HardwareDiagnosticsDescribeTheMachine()
    {
        var vm = AppHost.Start().ViewModel();
        vm.HardwareTierName = "";
        vm.RefreshHardwareDiagnostics();

        Assert.NotNull(vm.ActiveHardwareProfile);
        Assert.StartsWith("Tier ", vm.HardwareTierName);
        Assert.Matches(@"^Tier [1-5] \(\d+ ?%\) · " + Environment.ProcessorCount + " Threads · (CPU SIMD|DirectML GPU)$", vm.HardwareStatusShort);
        Assert.Contains($"Disk I/O Workers: {vm.ActiveHardwareProfile!.IoWorkers} concurrent", vm.HardwarePipelineDetails);
        Assert.Contains(vm.HardwareTierName, vm.HardwarePipelineDetails);
        return Task.CompletedTask;
    }

    /// <summary>The map gets the geotagged photos, a date's thumbnails as base64, and a date opens as an album.</summary>
    [Fact]
    public async Task MapMarkersThumbnailsAndDateAlbum()
    {
        var services = AppHost.Start();
        await CachedLibraryAsync(services);
        var vm = services.ViewModel();
        await vm.InitializeGlobalAsync();

        await vm.UpdateMapPhotosAsync();
        Assert.Equal("paris.jpg", Assert.Single(vm.MapPhotos).FileName);

        var dateKey = Day.ToString("MMM dd, yyyy");
        using var thumbs = JsonDocument.Parse(await vm.GetMapThumbnailsBase64Async(dateKey));
        Assert.Equal(3, thumbs.RootElement.GetArrayLength());
        var best = thumbs.RootElement[0];
        Assert.Equal("paris.jpg", best.GetProperty("FileName").GetString());
        using (var image = Cv2.ImDecode(Convert.FromBase64String(best.GetProperty("Base64").GetString()!), ImreadModes.Color))
            Assert.False(image.Empty());

        vm.OpenMapDateAlbumCommand.Execute(dateKey + "|48.85|2.35");
        Assert.Equal(1, vm.SelectedTabIndex);
        var album = vm.EventAlbums[0];
        Assert.Equal("📍 " + dateKey, album.Name);
        Assert.Equal("paris.jpg", Assert.Single(album.Photos).FileName);
    }
}
