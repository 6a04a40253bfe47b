using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using PhotoOrganizerAI.ViewModels;
using Xunit;

namespace PhotoOrganizerAI.Tests;

public class LibraryTests
{
    /// <summary>Distinct 64x64 pictures p0..p(n-1), plus "p0 copy.jpg", an exact copy of p0.</summary>
    internal static string WritePhotos(int count = 3, bool withCopy = true, string? dir = null)
    {
        dir ??= AppHost.NewFolder();
        for (int i = 0; i < count; i++) AppHost.WriteImage(dir, $"p{i}.jpg", i, 64);
        if (withCopy) File.Copy(Path.Combine(dir, "p0.jpg"), Path.Combine(dir, "p0 copy.jpg"));
        return dir;
    }

    /// <summary>A view model whose library folder (chosen as BrowseFolderAsync sets it) has been scanned.</summary>
    internal static async Task<(MainViewModel Vm, string Dir, IServiceProvider Services)> ScannedAsync(int count = 3)
    {
        var services = AppHost.Start();
        var vm = services.ViewModel();
        var dir = WritePhotos(count);
        vm.FolderPath = dir;
        await vm.InitialCacheLoadTaskForTests;
        await vm.ScanCommand.ExecuteAsync(null);
        return (vm, dir, services);
    }

    [Fact]
    public async Task ChosenFolderOpensItsCachedLibraryBestFirst()
    {
        var services = AppHost.Start();
        var vm = services.ViewModel();
        var dir = AppHost.NewFolder();
        var cache = services.GetRequiredService<CacheService>();
        cache.ActiveProfileId = vm.CurrentProfileId; // rows of the current (guest) profile
        await cache.InitializeAsync(dir);
        cache.StartWriteQueue();
        cache.EnqueueSaveBatch(Enumerable.Range(0, 3)
            .Select(i => new PhotoScore { FilePath = Path.Combine(dir, $"p{i}.jpg"), OverallScore = 10 * i }).ToList());
        await cache.FlushAndWaitAsync();
        await cache.FlushAndStopWriteQueueAsync(); // as a closed session leaves it

        vm.FolderPath = dir; // what BrowseFolderAsync sets once the picker returns
        await vm.InitialCacheLoadTaskForTests;

        Assert.Equal(3, vm.TotalPhotos);
        Assert.Equal(3, vm.FilteredCount);
        Assert.Equal(20, vm.DisplayedPhotos[0].OverallScore);

        vm.SetDuplicateAsBest(vm.SelectedPhoto); // a choice made before any scan is saved
        await cache.FlushAndWaitAsync();
        await cache.LoadAllCachedScoresAsync();
        Assert.True(cache.GetAllCachedScores().Single(p => p.OverallScore == 20).IsUserKeep);
    }

    [Fact]
    public async Task ScanCountsScoresAndGroupsDuplicates()
    {
        var (vm, dir, _) = await ScannedAsync();

        Assert.False(vm.IsScanning);
        Assert.True(vm.ScanCommand.CanExecute(null));
        Assert.Equal(4, vm.TotalPhotos);
        Assert.Equal(4, vm.FilteredCount);
        Assert.All(vm.Photos, p => Assert.True(p.OverallScore > 0 || p.Status == PhotoStatus.Duplicate));
        Assert.All(vm.Photos, p => Assert.True(p.IsLowResolution)); // measured on the full-size image
        var pair = vm.Photos.Where(p => p.FileName.StartsWith("p0")).ToList();
        Assert.Equal(2, pair.Count);
        Assert.NotNull(pair[0].DuplicateGroupId);
        Assert.Equal(pair[0].DuplicateGroupId, pair[1].DuplicateGroupId);
        Assert.Single(pair, p => p.IsBestInGroup);
        Assert.All(vm.Photos.Where(p => !p.FileName.StartsWith("p0")), p => Assert.Null(p.DuplicateGroupId));

        // Rescans over the cached scores (each finds a new photo) give the same scores and groups;
        // the copy whose partner is replaced leaves the group.
        var before = vm.Photos.ToDictionary(p => p.FileName, p => (p.OverallScore, p.DuplicateGroupId, p.Status));
        for (int i = 0; i < 2; i++)
        {
            AppHost.WriteImage(dir, $"n{i}.jpg", 50 + i, 64);
            await vm.ScanCommand.ExecuteAsync(null);
        }
        Assert.Equal(before, vm.Photos.Where(p => before.ContainsKey(p.FileName)).ToDictionary(p => p.FileName, p => (p.OverallScore, p.DuplicateGroupId, p.Status)));
        var left = pair.Single(p => !p.IsBestInGroup).FileName;
        AppHost.WriteImage(dir, pair.Single(p => p.IsBestInGroup).FileName, 99, 64);
        await vm.ScanCommand.ExecuteAsync(null);
        Assert.Null(vm.Photos.Single(p => p.FileName == left).DuplicateGroupId);
        Assert.NotEqual(PhotoStatus.Duplicate, vm.Photos.Single(p => p.FileName == left).Status);
    }

    /// <summary>A trial scan takes only photos in the allowed folders taken inside the window.</summary>
    [Fact]
    public async Task TrialScansOnlyItsScanArea()
    {
        var dir = WritePhotos(1, withCopy: false);
        var allowed = WritePhotos(2, withCopy: false, dir: Directory.CreateDirectory(Path.Combine(dir, "a")).FullName);
        File.SetLastWriteTimeUtc(Path.Combine(allowed, "p1.jpg"), DateTime.UtcNow.AddYears(-3)); // no EXIF: taken when written

        // A library restored at start, with no browse this session: that folder, the last two years
        // (given with a trailing separator, as a drive root such as E:\ is).
        var restored = AppHost.Start().ViewModel();
        restored.FolderPath = dir + Path.DirectorySeparatorChar;
        await restored.InitialCacheLoadTaskForTests;
        await restored.ScanCommand.ExecuteAsync(null);
        Assert.Equal(["p0.jpg", "p0.jpg"], restored.Photos.Select(p => p.FileName));

        // The area BrowseFolderAsync sets for a trial user once the picker (which needs a window) returns;
        // a library inside it is scanned within that area.
        var vm = AppHost.Start().ViewModel();
        FieldInfo Field(string name) => typeof(MainViewModel).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!;
        ((List<string>)Field("_premiumFolders").GetValue(vm)!).Add(dir);
        Field("_premiumFrom").SetValue(vm, DateTime.Today.AddYears(-2));
        Field("_premiumTo").SetValue(vm, DateTime.Today);
        vm.FolderPath = allowed;
        await vm.InitialCacheLoadTaskForTests;

        await vm.ScanCommand.ExecuteAsync(null);
        Assert.Equal(Path.Combine(allowed, "p0.jpg"), Assert.Single(vm.Photos).FilePath);
    }

    [Fact]
    public async Task ScanPausesResumesAndStops()
    {
        var (vm, dir, services) = await ScannedAsync(); // 4 photos saved
        var cache = services.GetRequiredService<CacheService>();
        // Enough new photos that neither scan can end before the test pauses or stops it, however loaded the machine.
        WritePhotos(40, dir: Directory.CreateDirectory(Path.Combine(dir, "more")).FullName);

        var scan = vm.ScanCommand.ExecuteAsync(null);
        Assert.True(vm.IsScanning);
        vm.TogglePauseScan();
        Assert.True(vm.IsScanPaused);
        Assert.Equal("Resume", vm.PauseScanButtonText);
        await Task.Delay(1500);
        Assert.False(scan.IsCompleted);
        await vm.CancelScanCommand.ExecuteAsync(null); // stops a paused scan too
        await scan;
        Assert.False(vm.IsScanning);
        var saved = cache.GetAllCachedScores().Count;
        Assert.Equal((saved, saved), (vm.TotalPhotos, vm.FilteredCount)); // the grid shows the library as it is saved
        Assert.Equal(Math.Min(saved, vm.PageSize), vm.DisplayedPhotos.Count);
        Assert.InRange(saved, 4, 45);

        scan = vm.ScanCommand.ExecuteAsync(null);
        vm.TogglePauseScan();
        vm.TogglePauseScan();
        Assert.False(vm.IsScanPaused);
        Assert.Equal("Pause", vm.PauseScanButtonText);
        await vm.ToggleScanningCommand.ExecuteAsync(null); // stop while scanning: ConfirmStopScanAsync, no window to ask
        await scan;
        Assert.False(vm.IsScanning);
        saved = cache.GetAllCachedScores().Count;
        Assert.Equal((saved, saved), (vm.TotalPhotos, vm.FilteredCount));
        Assert.Equal(Math.Min(saved, vm.PageSize), vm.DisplayedPhotos.Count);
    }

    [Fact]
    public async Task InterruptedScanIsTakenUpAgainAtStart()
    {
        var services = AppHost.Start();
        var dir = WritePhotos(2, withCopy: false);
        var vm = services.ViewModel();
        vm.FolderPath = dir;
        await vm.InitialCacheLoadTaskForTests;
        await vm.ScanCommand.ExecuteAsync(null);
        WritePhotos(4, withCopy: false, dir: dir); // p2, p3 were not reached before the crash
        var settings = services.GetRequiredService<LocalSettingsService>();
        settings.SaveActiveScanCheckpoint(new ActiveScanCheckpoint { FolderPath = dir, TotalFiles = 4, ScannedFiles = 2 });

        vm.ResumeScanOnAbruptClosure = true;
        await vm.CheckForInterruptedScanAsync(); // no window to ask in: nothing is decided for the user
        Assert.NotNull(settings.GetActiveScanCheckpoint());
        Assert.Equal(2, vm.TotalPhotos);
        await vm.ScanCommand.ExecuteAsync(null); // what "Resume Session" runs

        Assert.Equal(dir, vm.FolderPath);
        Assert.Equal(4, vm.TotalPhotos);
        Assert.Null(settings.GetActiveScanCheckpoint());
    }
}
