using Microsoft.Extensions.DependencyInjection;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using PhotoOrganizerAI.ViewModels;
using Xunit;

namespace PhotoOrganizerAI.Tests;

public class AlbumTests
{
    static readonly DateTime March = new(2024, 3, 2, 9, 0, 0), June = new(2024, 6, 1, 10, 0, 0), August = new(2024, 8, 15, 9, 0, 0);
    const double ParisLat = 48.8566, ParisLon = 2.3522, RomeLat = 41.9028, RomeLon = 12.4964;

    /// <summary>Photos an hour apart from start at one place; with files, small images on disk.</summary>
    static List<PhotoScore> Shots(string dir, string prefix, DateTime start, double? lat, double? lon, bool files = false, int count = 5)
    {
        Directory.CreateDirectory(dir);
        var list = new List<PhotoScore>();
        for (int i = 0; i < count; i++)
        {
            var path = Path.Combine(dir, $"{prefix}{i}.jpg");
            if (files) AppHost.WriteImage(dir, $"{prefix}{i}.jpg", i, 32);
            list.Add(new PhotoScore { FilePath = path, DateTaken = start.AddHours(i), Latitude = lat, Longitude = lon });
        }
        return list;
    }

    /// <summary>
    /// The library as the app opens it: the photos' rows in the folder's cache, then the profile's
    /// reload, which loads them and builds the albums (Paris in June, Rome in August, each photo
    /// set in its own subfolder).
    /// </summary>
    static async Task<(IServiceProvider Services, MainViewModel Vm, string Folder)> LibraryAsync(bool files = false)
    {
        var folder = AppHost.NewFolder("library");
        var services = AppHost.Start();
        var vm = services.ViewModel();
        vm.FolderPath = folder;
        await vm.InitialCacheLoadTaskForTests;
        await vm.InitializeGlobalAsync();
        var cache = services.GetRequiredService<CacheService>();
        foreach (var p in Shots(Path.Combine(folder, "a"), "p", June, ParisLat, ParisLon, files)
                     .Concat(Shots(Path.Combine(folder, "b"), "r", August, RomeLat, RomeLon, files)))
            await cache.SaveScoreAsync(p);
        await vm.ReloadAppStateAsync((await cache.GetLastActiveProfileAsync())!);
        Assert.Equal(2, vm.EventAlbums.Count);
        return (services, vm, folder);
    }

    /// <summary>Closes the window, which saves and flushes the cache as MainWindow does, and opens a new session over the same app data.</summary>
    static async Task<MainViewModel> NextSessionAsync(MainViewModel vm)
    {
        await vm.ForceSaveAlbumsAsync();
        await vm.FlushCacheAsync();
        var services = App.ConfigureServices();
        typeof(App).GetProperty(nameof(App.Services))!.SetValue(null, services);
        var next = services.ViewModel();
        await next.InitializeGlobalAsync();
        return next;
    }

    [Fact]
    public async Task ScanPhotosBecomeAlbumsByTimeAndPlace()
    {
        var vm = AppHost.Start().ViewModel();
        var dir = AppHost.NewFolder();
        var paris = Shots(dir, "p", June, ParisLat, ParisLon);
        var rome = Shots(dir, "r", August, RomeLat, RomeLon);
        // One Paris shot without coordinates takes the event's place.
        paris[2].Latitude = paris[2].Longitude = null;
        var undated = new PhotoScore { FilePath = Path.Combine(dir, "x.jpg") };

        await vm.AutoClusterSpatiotemporalEventsAsync([.. rome, undated, .. paris]);

        Assert.Equal(["Paris, Ile-de-France, France, 2024", "Rome, Lazio, Italy, 2024", "Unclassified photos"], vm.EventAlbums.Select(a => a.Name));
        var (a, b, rest) = (vm.EventAlbums[0], vm.EventAlbums[1], vm.EventAlbums[2]);
        Assert.Equal($"{June:g} - {June.AddHours(4):g}", a.DateRangeText);
        Assert.Equal($"{August:g} - {August.AddHours(4):g}", b.DateRangeText);
        Assert.Equal(paris, a.Photos);
        Assert.Equal(ParisLat, paris[2].Latitude!.Value, 3);
        Assert.Equal([undated], rest.Photos);
        Assert.Equal(Path.Combine(Path.GetTempPath(), a.Name), a.DestinationFolderPath);
        Assert.True(vm.IsPhotoAlbumsTabVisible);
    }

    [Fact]
    public async Task TrialKeepsAtMostOneHundredAlbums()
    {
        var vm = AppHost.Start().ViewModel();
        var dir = AppHost.NewFolder();
        var photos = Enumerable.Range(0, 101).SelectMany(i => Shots(dir, $"e{i}_", March.AddDays(3 * i), ParisLat, ParisLon)).ToList();

        await vm.AutoClusterSpatiotemporalEventsAsync(photos);
        Assert.False(vm.IsPremiumSubscribed);
        Assert.Equal(100, vm.EventAlbums.Count);

        // 101 albums in a library's cache (stored Z to A) load as 100, and the view pages through those 100 only.
        var folder = AppHost.NewFolder("library");
        var services = AppHost.Start();
        vm = services.ViewModel();
        vm.FolderPath = folder;
        await vm.InitialCacheLoadTaskForTests;
        await vm.InitializeGlobalAsync();
        await services.GetRequiredService<CacheService>().SaveAlbumsAsync(folder, [.. Enumerable.Range(0, 101).Select(i => new EventAlbum { Name = $"Album {100 - i:D3}" })]);
        await vm.LoadCachedAlbumsAsync();
        Assert.Equal(100, vm.EventAlbums.Count);
        while (vm.DisplayedEventAlbums.Count < 100) vm.LoadMoreAlbums();
        Assert.Equal(vm.EventAlbums.OrderBy(a => a.Name), vm.DisplayedEventAlbums);
    }

    [Fact]
    public async Task AlbumsAreSortedSearchedAndPaged()
    {
        var vm = AppHost.Start().ViewModel();
        var dir = AppHost.NewFolder();
        // Eight events a week apart, the last one in Rome.
        var photos = Enumerable.Range(0, 8).SelectMany(i => i == 7
            ? Shots(dir, "r", August, RomeLat, RomeLon)
            : Shots(dir, $"e{i}_", March.AddDays(7 * i), ParisLat, ParisLon)).ToList();
        await vm.AutoClusterSpatiotemporalEventsAsync(photos);

        // The first page of six albums, oldest first; scrolling loads the rest.
        Assert.Equal(vm.EventAlbums.Take(6), vm.DisplayedEventAlbums);
        vm.LoadMoreAlbums();
        Assert.Equal(vm.EventAlbums, vm.DisplayedEventAlbums);

        vm.SelectedAlbumSortOption = "Date (Newest First)";
        await vm.AlbumFilterTaskForTests!;
        Assert.Equal(vm.EventAlbums[7], vm.DisplayedEventAlbums[0]);

        vm.AlbumSearchQuery = "rome";
        await vm.AlbumFilterTaskForTests!;
        Assert.Equal([vm.EventAlbums[7]], vm.DisplayedEventAlbums);
    }

    [Fact]
    public async Task AlbumsExpandCollapseAndSelectTheirPhotos()
    {
        var vm = AppHost.Start().ViewModel();
        var dir = AppHost.NewFolder();
        await vm.AutoClusterSpatiotemporalEventsAsync([.. Shots(dir, "p", June, ParisLat, ParisLon), .. Shots(dir, "r", August, RomeLat, RomeLon)]);
        var trip = vm.EventAlbums[0];
        var sub = vm.CreateNewAlbum(trip)!;

        vm.CollapseAllAlbumsCommand.Execute(null);
        Assert.All(vm.GetAllAlbumsFlattened(), a => Assert.False(a.IsExpanded));
        vm.ExpandParentAlbumCommand.Execute(sub);
        Assert.True(trip.IsExpanded && sub.IsExpanded && trip.SubAlbums[0].IsExpanded);
        Assert.False(vm.EventAlbums[1].IsExpanded);

        // Selecting an album selects the photos of its sub-albums too.
        vm.SelectAllInAlbumGlobalCommand.Execute(trip);
        Assert.All(trip.SubAlbums[0].Photos, p => Assert.True(p.IsAlbumSelected));
        vm.DeselectAllInAlbumCommand.Execute(trip);
        Assert.All(trip.SubAlbums[0].Photos, p => Assert.False(p.IsAlbumSelected));
    }

    [Fact]
    public async Task AlbumsAreCreatedAndInsertedIntoOthers()
    {
        var vm = AppHost.Start().ViewModel();
        var dir = AppHost.NewFolder();
        vm.EventAlbumFolderPath = dir;
        var paris = Shots(dir, "p", June, ParisLat, ParisLon);
        await vm.AutoClusterSpatiotemporalEventsAsync([.. paris, .. Shots(dir, "r", August, RomeLat, RomeLon)]);
        var (trip, rome) = (vm.EventAlbums[0], vm.EventAlbums[1]);

        var created = vm.CreateNewAlbum("Weekend")!;
        Assert.Same(created, vm.EventAlbums[0]);
        await vm.AlbumFilterTaskForTests!;
        Assert.Contains(created, vm.DisplayedEventAlbums);
        Assert.Equal(dir, created.DestinationFolderPath);

        // A sub-album in an album with photos: its photos move to an "(Original Photos)" child.
        var sub = vm.CreateNewAlbum(trip)!;
        Assert.Empty(trip.Photos);
        Assert.Equal([trip.Name + " (Original Photos)", "New Sub-Album"], trip.SubAlbums.Select(a => a.Name));
        Assert.Equal(paris, trip.SubAlbums[0].Photos);

        // An inserted album's folder is its name made a folder name.
        rome.Name = "Rome / Lazio";
        await vm.InsertSelectedAlbumsAsync(trip, [rome]);
        Assert.DoesNotContain(rome, vm.EventAlbums);
        Assert.Same(rome, trip.SubAlbums[2]);
        Assert.Equal(Path.Combine(trip.DestinationFolderPath, "Rome _ Lazio"), rome.DestinationFolderPath);
        Assert.Equal(10, trip.TotalPhotosCount);

        // An album never goes into its own descendant.
        await vm.InsertSelectedAlbumsAsync(sub, [trip]);
        Assert.Contains(trip, vm.EventAlbums);
        Assert.Empty(sub.SubAlbums);

        // An album two levels down is deleted from its own parent.
        var deep = vm.CreateNewAlbum(sub)!;
        await vm.DeleteSpecificAlbumCommand.ExecuteAsync(deep);
        Assert.Empty(sub.SubAlbums);
    }

    [Fact]
    public async Task MergedAlbumsUnmergeToTheirFormerShape()
    {
        var vm = AppHost.Start().ViewModel();
        var dir = AppHost.NewFolder();
        await vm.AutoClusterSpatiotemporalEventsAsync([.. Shots(dir, "p", June, ParisLat, ParisLon), .. Shots(dir, "r", August, RomeLat, RomeLon), .. Shots(dir, "m", March, ParisLat, ParisLon)]);
        var before = vm.EventAlbums.Select(a => (a.Name, a.DestinationFolderPath, Photos: a.Photos.ToList())).ToList();
        var (march, rome) = (vm.EventAlbums[0], vm.EventAlbums[2]);

        rome.IsCheckedForMerge = march.IsCheckedForMerge = true;
        await vm.MergeSelectedAlbumsCommand.ExecuteAsync(null);

        // In the trial a merge names no new theme: the later album goes into the earliest one.
        Assert.Equal([march, vm.EventAlbums[1]], vm.EventAlbums);
        Assert.Equal(before[0].Name, march.Name);
        Assert.Same(rome, Assert.Single(march.SubAlbums));
        Assert.Equal(Path.Combine(march.DestinationFolderPath, rome.Name), rome.DestinationFolderPath);

        await vm.UnmergeAlbumCommand.ExecuteAsync(march);

        await vm.AlbumFilterTaskForTests!;
        var after = vm.EventAlbums.OrderBy(a => a.Photos.Min(p => p.DateTaken)).Select(a => (a.Name, a.DestinationFolderPath, Photos: a.Photos.ToList())).ToList();
        Assert.Equal(before.Select(b => (b.Name, b.DestinationFolderPath)), after.Select(b => (b.Name, b.DestinationFolderPath)));
        Assert.Equal(before.Select(b => b.Photos), after.Select(b => b.Photos));
        Assert.All(vm.EventAlbums, a => Assert.Empty(a.SubAlbums));

        // A source two levels down leaves its parent for the target.
        var inner = vm.CreateNewAlbum(vm.CreateNewAlbum("Outer"))!;
        var deep = vm.CreateNewAlbum(inner)!;
        deep.IsCheckedForMerge = march.IsCheckedForMerge = true;
        await vm.MergeSelectedAlbumsCommand.ExecuteAsync(null);
        Assert.Empty(inner.SubAlbums);
        Assert.Same(deep, Assert.Single(march.SubAlbums));
    }

    [Fact]
    public async Task PhotosAreCutCopiedPastedAndDraggedBetweenAlbums()
    {
        var (_, vm, _) = await LibraryAsync();
        var (paris, rome) = (vm.EventAlbums[0], vm.EventAlbums[1]);
        var (p0, p1, r0) = (paris.Photos[0], paris.Photos[1], rome.Photos[0]);

        p0.IsAlbumSelected = p1.IsAlbumSelected = true;
        vm.CutPhotosCommand.Execute(paris);
        await vm.PastePhotosCommand.ExecuteAsync(rome);
        Assert.Equal(3, paris.Photos.Count);
        Assert.Equal(7, rome.Photos.Count);
        Assert.Contains(p0, rome.Photos);

        // A copy leaves the photo where it was; the album menu copies the album's selection.
        vm.CopyPhotosCommand.Execute(r0);
        await vm.PastePhotosCommand.ExecuteAsync(paris);
        Assert.Contains(r0, paris.Photos);
        Assert.Contains(r0, rome.Photos);
        await vm.PastePhotosCommand.ExecuteAsync(paris); // the same copy again adds nothing
        Assert.Single(paris.Photos, p => p == r0);
        p0.IsAlbumSelected = true;
        vm.CopyPhotosCommand.Execute(rome);
        await vm.PastePhotosCommand.ExecuteAsync(paris);
        Assert.Contains(p0, paris.Photos);
        Assert.Contains(p0, rome.Photos);
        // Cut and pasted into its own album, a photo stays there.
        r0.IsAlbumSelected = true;
        vm.CutPhotosCommand.Execute(rome);
        await vm.PastePhotosCommand.ExecuteAsync(rome);
        Assert.Contains(r0, rome.Photos);

        // Dragging photos from one album onto another moves them; the albums tab stays in view.
        await vm.MovePhotosToAlbumAsync([p1.FilePath], paris, rome.AlbumGuid);
        Assert.DoesNotContain(p1, rome.Photos);
        Assert.Contains(p1, paris.Photos);
        Assert.True(vm.IsAlbumsTabSelected);

        // Photos checked in the culler are added, one is removed, and the album is split at a photo.
        await vm.RemovePhotoFromAlbumCommand.ExecuteAsync(p1);
        p1.IsSelected = true;
        await vm.AddSelectedToAlbumCommand.ExecuteAsync(rome);
        Assert.Contains(p1, rome.Photos);
        var tail = rome.Photos.Skip(3).ToList();
        await vm.SplitPhotoFromAlbumCommand.ExecuteAsync(tail[0]);
        Assert.Equal(tail, vm.EventAlbums[^1].Photos);
        Assert.EndsWith("(Split)", vm.EventAlbums[^1].Name);
        Assert.DoesNotContain(tail[0], rome.Photos);
    }

    [Fact]
    public async Task RenamedAlbumsDestinationFollowsAndIsSaved()
    {
        var (services, vm, folder) = await LibraryAsync();
        var album = vm.EventAlbums[0];
        var sub = vm.CreateNewAlbum(album)!;

        album.Name = "Summer in Paris";

        Assert.Equal(Path.Combine(folder, "Summer in Paris"), album.DestinationFolderPath);
        Assert.Equal(Path.Combine(folder, "Summer in Paris", sub.Name), sub.DestinationFolderPath);
        // The debounced save puts the new name in the cache.
        var cache = services.GetRequiredService<CacheService>();
        var none = new Dictionary<string, PhotoScore>();
        await AppHost.Until(async () => (await cache.LoadAlbumsAsync(folder, none)).Any(a => a.Name == "Summer in Paris"));

        // The folders are named after the albums, without the characters a folder name cannot hold.
        sub.Name = "Day 1/2 Beach";
        album.Name = "Paris / Rome 2023";
        Assert.Equal(Path.Combine(folder, "Paris _ Rome 2023"), album.DestinationFolderPath);
        Assert.Equal(Path.Combine(folder, "Paris _ Rome 2023", "Day 1_2 Beach"), sub.DestinationFolderPath);
    }

    [Fact]
    public async Task AlbumThumbnailsRefreshAndAMissingFolderIsReported()
    {
        var (_, vm, _) = await LibraryAsync(files: true);
        var album = vm.EventAlbums[0];

        // The bitmaps themselves need WinUI; the refresh clears and reloads every photo of the album.
        await vm.RefreshAlbumThumbnailsCommand.ExecuteAsync(album);
        Assert.Equal($"Refreshed thumbnails for album '{album.Name}'.", vm.StatusText);

        // The album was never written to disk, so its folder cannot be opened.
        await vm.OpenAlbumFolderCommand.ExecuteAsync(album);
        Assert.EndsWith($"Folder does not exist: {album.DestinationFolderPath}", vm.StatusText);
    }

    [Fact]
    public async Task AlbumsAreRemovedKeepingFilesOrDeletedFromDisk()
    {
        var (_, vm, folder) = await LibraryAsync(files: true);
        var (paris, rome) = (vm.EventAlbums[0], vm.EventAlbums[1]);

        // Removing a sub-album, then its parent, leaves the other albums shown.
        var outer = vm.CreateNewAlbum("Outer")!;
        var sub = vm.CreateNewAlbum(outer)!;
        await vm.AlbumFilterTaskForTests!;
        await vm.RemoveAlbumCommand.ExecuteAsync(sub);
        await AppHost.Until(() => outer.SubAlbums.Count == 0);
        Assert.Equal(3, vm.DisplayedEventAlbums.Count);
        await vm.RemoveAlbumCommand.ExecuteAsync(outer);
        await AppHost.Until(() => !vm.EventAlbums.Contains(outer));

        // Removing an album keeps its photos on disk and in the library.
        await vm.RemoveAlbumCommand.ExecuteAsync(paris);
        await AppHost.Until(() => !vm.EventAlbums.Contains(paris));
        Assert.All(paris.Photos, p => Assert.True(File.Exists(p.FilePath)));
        Assert.Equal(10, vm.TotalPhotos);

        // Deleting one from disk removes its files and the folder they leave empty.
        var romeFiles = rome.Photos.Select(p => p.FilePath).ToList();
        await vm.DeleteAlbumFromDiskCommand.ExecuteAsync(rome);
        Assert.Empty(vm.EventAlbums);
        Assert.All(romeFiles, f => Assert.False(File.Exists(f)));
        Assert.False(Directory.Exists(Path.Combine(folder, "b")));
        Assert.True(Directory.Exists(Path.Combine(folder, "a")));
        Assert.Equal(5, vm.TotalPhotos);
    }

    [Fact]
    public async Task AlbumStateIsSavedAndReloadedInANewSession()
    {
        var (_, vm, folder) = await LibraryAsync();
        var (paris, rome) = (vm.EventAlbums[0], vm.EventAlbums[1]);
        var parisFiles = paris.Photos.Select(p => p.FilePath).ToList();
        paris.Name = "Summer in Paris";
        await vm.InsertSelectedAlbumsAsync(paris, [rome]);

        await vm.SaveAlbumsStateCommand.ExecuteAsync(null);
        Assert.Contains("Album state successfully saved.", vm.StatusText);
        var next = await NextSessionAsync(vm);

        var album = Assert.Single(next.EventAlbums);
        Assert.Equal(("Summer in Paris", paris.AlbumGuid, paris.DateRangeText, paris.DestinationFolderPath), (album.Name, album.AlbumGuid, album.DateRangeText, album.DestinationFolderPath));
        Assert.Equal([rome.Name, "Summer in Paris (Original Photos)"], album.SubAlbums.Select(s => s.Name).Order());
        Assert.Equal(parisFiles, album.SubAlbums.Single(s => s.Name != rome.Name).Photos.Select(p => p.FilePath));
        Assert.Equal(10, album.TotalPhotosCount);
        // The event's place is kept with it.
        var reloaded = album.SubAlbums.Single(s => s.Name == rome.Name);
        Assert.Equal((rome.DominantLocationName, rome.CentroidLatitude, rome.GeoFenceRadiusMeters), (reloaded.DominantLocationName, reloaded.CentroidLatitude, reloaded.GeoFenceRadiusMeters));
    }

    [Fact]
    public async Task AnAlbumIsWrittenToDiskAsFolders()
    {
        var (_, first, folder) = await LibraryAsync(files: true);
        await first.InsertSelectedAlbumsAsync(first.EventAlbums[0], [first.EventAlbums[1]]);
        // Albums loaded from the cache, as in any later session.
        var vm = await NextSessionAsync(first);
        var paris = Assert.Single(vm.EventAlbums);

        await vm.SaveSingleAlbumCommand.ExecuteAsync(paris);

        Assert.True(paris.HasBeenMoved);
        foreach (var sub in paris.SubAlbums)
            Assert.All(sub.Photos, p =>
            {
                Assert.Equal(sub.DestinationFolderPath, Path.GetDirectoryName(p.FilePath));
                Assert.True(File.Exists(p.FilePath));
            });
        Assert.Empty(Directory.GetFiles(Path.Combine(folder, "b")));

        // After a restart the library and the albums hold the photos at their new paths.
        var moved = paris.SubAlbums.SelectMany(s => s.Photos).Select(p => p.FilePath).Order().ToList();
        var next = await NextSessionAsync(vm);
        Assert.Equal(moved, Assert.Single(next.EventAlbums).SubAlbums.SelectMany(s => s.Photos).Select(p => p.FilePath).Order());
        Assert.Equal(10, next.TotalPhotos);

        // An album made before the events folder was set is saved into that folder once it is, a
        // sub-album without a folder of its own into one named after it.
        var created = next.CreateNewAlbum("Weekend")!;
        next.CreateNewAlbum(created)!.Name = "Day 1/2";
        Assert.Equal("", created.DestinationFolderPath);
        var events = AppHost.NewFolder("events");
        next.EventAlbumFolderPath = events;
        Assert.Equal(events, next.CreateNewAlbum(created)!.DestinationFolderPath);
        await next.SaveSingleAlbumCommand.ExecuteAsync(created);
        Assert.Equal("Album 'Weekend' saved to disk successfully.", next.StatusText);
        Assert.True(Directory.Exists(Path.Combine(events, "Day 1_2")));
    }
}
