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
        var pair = vm.Photos.Where(p => p.FileName.StartsWith("p0")).ToList();
        Assert.Equal(2, pair.Count);
        Assert.NotNull(pair[0].DuplicateGroupId);
        Assert.Equal(pair[0].DuplicateGroupId, pair[1].DuplicateGroupId);
        Assert.Single(pair, p => p.IsBestInGroup);
        Assert.All(vm.Photos.Where(p => !p.FileName.StartsWith("p0")), p => Assert.Null(p.DuplicateGroupId));
    }

    [Fact]
    public async Task ScanPausesResumesAndStops()
    {
        var vm = AppHost.Start().ViewModel();
        // Enough photos that neither scan can end before the test pauses or stops it, however loaded the machine.
        vm.FolderPath = WritePhotos(40);
        await vm.InitialCacheLoadTaskForTests;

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
        Assert.Equal(0, vm.TotalPhotos); // nothing of a stopped scan is loaded

        scan = vm.ScanCommand.ExecuteAsync(null);
        vm.TogglePauseScan();
        vm.TogglePauseScan();
        Assert.False(vm.IsScanPaused);
        Assert.Equal("Pause", vm.PauseScanButtonText);
        await vm.ToggleScanningCommand.ExecuteAsync(null); // stop while scanning: ConfirmStopScanAsync, no window to ask
        await scan;
        Assert.False(vm.IsScanning);
        Assert.Equal(0, vm.TotalPhotos);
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
        await vm.CheckForInterruptedScanAsync();
        await (vm.ScanCommand.ExecutionTask ?? Task.CompletedTask);

        Assert.Equal(dir, vm.FolderPath);
        Assert.Equal(4, vm.TotalPhotos);
        Assert.Null(settings.GetActiveScanCheckpoint());
    }
}
