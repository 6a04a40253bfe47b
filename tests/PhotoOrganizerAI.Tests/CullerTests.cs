/*
 * Drives MainViewModel's culler grid on a folder built by LibraryTests.ScannedAsync, checking
 * filters, sorting, search, paging, selection, duplicate review, opening, copy and move, deletes,
 * locations and EXIF rereads. Each test takes the view model, the folder and the service container
 * from that scan and works on the view model's public commands and properties. Behind uses
 * reflection to run the private method a picker command would run, so no folder picker has to
 * open. Row flushes the cache and reloads it before looking a photo up, so a test reads what was
 * saved rather than the object it already holds. PhotoLauncher.LauncherHandler is a static that
 * one test replaces and then resets in a finally block.
 */
using System.Reflection;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using PhotoOrganizerAI.Helpers;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using PhotoOrganizerAI.ViewModels;
using Xunit;

namespace PhotoOrganizerAI.Tests;

/// <summary>
/// The culler grid on a scanned folder of p0, p1, p2 and "p0 copy" (an exact copy of p0).
/// </summary>
public class CullerTests
{
    /// <summary>
    /// Single throws when no photo or more than one photo has the name, so every lookup also
    /// asserts that the name is unique in the scan.
    /// </summary>
    private static PhotoScore Photo(MainViewModel vm, string name) => vm.Photos.Single(p => p.FileName == name);

    /// <summary>The private method a picker command runs once the picker has returned.</summary>
    private static Task Behind(MainViewModel vm, string method, params object[] args) =>
        (Task)typeof(MainViewModel).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(vm, args)!;

    /// <summary>The photo's row as the database holds it, or null.</summary>
    private static async Task<PhotoScore?> Row(IServiceProvider services, string path)
    {
        var cache = services.GetRequiredService<CacheService>();
        // Flushing first lets pending saves reach the store; the reload then makes
        // GetAllCachedScores show stored rows, so a removed photo comes back as null.
        await cache.FlushAndWaitAsync();
        await cache.LoadAllCachedScoresAsync();
        return cache.GetAllCachedScores().SingleOrDefault(p => p.FilePath == path);
    }

    [Fact]
    public async Task GridFiltersSearchesAndSorts()
    {
        // ScannedAsync returns the view model, the photo folder and the services; this test needs
        // only the view model.
        var (vm, _, _) = await LibraryTests.ScannedAsync();

        // p0 and "p0 copy" form the only duplicate pair, so the filter leaves exactly those two,
        // and both names start with p0.
        vm.SelectedSceneOption = "Duplicates";
        Assert.Equal(2, vm.FilteredCount);
        Assert.All(vm.DisplayedPhotos, p => Assert.StartsWith("p0", p.FileName));
        // Leaving out the keeper of the pair leaves only its copy, which is not best in its group.
        vm.SelectedSceneOption = "Duplicates, No Keep";
        Assert.False(Assert.Single(vm.DisplayedPhotos).IsBestInGroup);
        vm.SelectedSceneOption = "With Location";
        Assert.Equal(0, vm.FilteredCount);
        // No scanned photo has coordinates, so this filter and All Photos both match all four.
        vm.SelectedSceneOption = "Without Location without Coordinates";
        Assert.Equal(4, vm.FilteredCount);
        vm.SelectedSceneOption = "All Photos";
        Assert.Equal(4, vm.FilteredCount);

        vm.SelectedSortOption = "Size, ascending";
        // The expected value is the grid's own values sorted, so the check holds whatever sizes
        // and scores the scan produced.
        Assert.Equal(vm.DisplayedPhotos.Select(p => p.FileSizeBytes).Order(), vm.DisplayedPhotos.Select(p => p.FileSizeBytes));
        vm.SelectedSortOption = "Threshold, descending";
        Assert.Equal(vm.DisplayedPhotos.Select(p => p.OverallScore).OrderDescending(), vm.DisplayedPhotos.Select(p => p.OverallScore));

        vm.CullerSearchQuery = "p1"; // no vision model: the text match alone answers
        Assert.Equal("p1.jpg", Assert.Single(vm.DisplayedPhotos).FileName);
        vm.CullerSearchQuery = "";
        Assert.Equal(4, vm.FilteredCount);
    }

    [Fact]
    public async Task GridPagesAndScrollsOn()
    {
        var (vm, _, _) = await LibraryTests.ScannedAsync();

        // Four photos at three per page give two pages: the first holds three photos and the
        // second holds one.
        vm.PageSize = 3;
        vm.IsCullerPaginationEnabled = true;
        Assert.Equal(2, vm.TotalPages);
        Assert.Equal(3, vm.DisplayedPhotos.Count);
        var first = vm.DisplayedPhotos.ToList();
        vm.NextPageCommand.Execute(null);
        Assert.Equal(2, vm.CurrentPage);
        Assert.DoesNotContain(Assert.Single(vm.DisplayedPhotos), first);
        Assert.Equal("4–4  of  4 photos", vm.PageImageCountText); // the count text follows the page
        vm.NextPageCommand.Execute(null);
        // Turning past the last page leaves the view on page 2.
        Assert.Equal(2, vm.CurrentPage);
        vm.PrevPageCommand.Execute(null);
        Assert.Equal(first, vm.DisplayedPhotos);
        Assert.Equal("1–3  of  4 photos", vm.PageImageCountText);
        vm.RefreshPageCommand.Execute(null);
        Assert.Equal(first, vm.DisplayedPhotos);

        vm.IsCullerPaginationEnabled = false; // infinite scroll: one batch, then the next
        Assert.Equal(3, vm.DisplayedPhotos.Count);
        vm.NextPageCommand.Execute(null); // the Right key: no pages to turn
        Assert.Equal(3, vm.DisplayedPhotos.Count);
        // Loading more appends the next batch of up to three photos, and only one is left, giving
        // 3 + 1 = 4.
        vm.LoadMoreCullerPhotos();
        Assert.Equal(4, vm.DisplayedPhotos.Count);
        Assert.Equal("4 of 4 photos (Infinite Scroll)", vm.PageImageCountText);
    }

    [Fact]
    public async Task PhotosAreSelectedAndCounted()
    {
        var (vm, _, _) = await LibraryTests.ScannedAsync();

        // The same command selects all four photos and, when run again, clears the selection.
        vm.SelectAllCommand.Execute(null);
        Assert.Equal(4, vm.SelectedCount);
        Assert.True(vm.DeleteSelectedCommand.CanExecute(null));
        vm.SelectAllCommand.Execute(null); // toggles off
        Assert.Equal(0, vm.SelectedCount);
        Assert.False(vm.HasSelection);

        vm.SelectBelowThresholdCommand.Execute(null); // the bad copy of the duplicate pair
        Assert.Equal(PhotoStatus.Duplicate, Assert.Single(vm.DisplayedPhotos, p => p.IsSelected).Status);
        vm.SelectNoneCommand.Execute(null);
        Assert.Equal(0, vm.SelectedCount);

        // Setting IsSelected by hand does not change the count on its own; SyncSelectionFromGrid
        // is passed the ticked photos, and the count then reads 1.
        var ticked = Photo(vm, "p2.jpg");
        ticked.IsSelected = true; // a grid checkbox
        vm.SyncSelectionFromGrid(new[] { ticked });
        Assert.Equal(1, vm.SelectedCount);
        Assert.Equal(ticked, Assert.Single(vm.GetAllSelectedPhotos()));
    }

    [Fact]
    public async Task SelectedPhotoShowsItsClusterAndOpensCompare()
    {
        var (vm, _, _) = await LibraryTests.ScannedAsync();
        // The pair has exactly one photo that is best in its group; the two Single calls assert
        // this.
        var pair = vm.Photos.Where(p => p.FileName.StartsWith("p0")).ToList();
        var best = pair.Single(p => p.IsBestInGroup);
        var bad = pair.Single(p => !p.IsBestInGroup);

        // Selecting the copy that is not best makes both photos of its cluster the active group.
        vm.SelectedPhoto = bad;
        Assert.Equal(pair.OrderBy(p => p.FilePath), vm.ActiveClusterGroupPhotos.OrderBy(p => p.FilePath));
        Assert.True(vm.SelectedPhotoIsBadDuplicate);
        Assert.Equal(best, vm.BestPhotoInActiveGroup);
        vm.SwitchToBestDuplicateCommand.Execute(null);
        Assert.Equal(best, vm.SelectedPhoto);
        Assert.True(vm.SelectedPhotoIsBest);

        vm.SelectedPhoto = Photo(vm, "p1.jpg");
        Assert.False(vm.HasSelectedPhotoDuplicates);

        // The photo passed to the command becomes compare side A, and closing compare mode clears
        // it.
        vm.OpenCompareModeCommand.Execute(bad);
        Assert.True(vm.CompareMode);
        Assert.Equal(bad, vm.ComparePhotoA);
        vm.CloseCompareModeCommand.Execute(null);
        Assert.False(vm.CompareMode);
        Assert.Null(vm.ComparePhotoA);
    }

    [Fact]
    public async Task OpenHandsOnlyExistingImagesToTheLauncher()
    {
        var (vm, dir, _) = await LibraryTests.ScannedAsync();
        var launched = new List<string>();
        // The handler's closure reads answer on every call, so setting answer to false later makes
        // the launcher report failure without the handler being replaced.
        var answer = true;
        PhotoLauncher.LauncherHandler = (path, _) => { launched.Add(path); return Task.FromResult(answer); };
        try
        {
            var photo = Photo(vm, "p1.jpg");
            await vm.OpenPhotoCommand.ExecuteAsync(photo);
            Assert.Equal(photo.FilePath, Assert.Single(launched));

            var text = Path.Combine(dir, "notes.txt");
            File.WriteAllText(text, "x");
            // The text file exists but is refused with a Cannot open status; the missing file is
            // not launched either, so the launched list still holds one path.
            await vm.OpenPhotoCommand.ExecuteAsync(new PhotoScore { FilePath = text });
            Assert.StartsWith("Cannot open", vm.StatusText);
            await vm.OpenPhotoCommand.ExecuteAsync(new PhotoScore { FilePath = Path.Combine(dir, "gone.jpg") });
            Assert.Single(launched);

            answer = false;
            await vm.OpenPhotoCommand.ExecuteAsync(photo);
            Assert.StartsWith("Error opening photo", vm.StatusText);
        }
        finally { PhotoLauncher.LauncherHandler = null; }
    }

    [Fact]
    public async Task SelectedPhotosAreCopiedAndMovedToTheChosenFolder()
    {
        var (vm, dir, services) = await LibraryTests.ScannedAsync();
        var p1 = Photo(vm, "p1.jpg");
        var p2 = Photo(vm, "p2.jpg");
        var dest = AppHost.NewFolder("dest");
        File.WriteAllText(Path.Combine(dest, "p1.jpg"), "taken");

        p1.IsSelected = p2.IsSelected = true;
        // This calls the private copy step directly with the selection and the destination,
        // skipping the picker.
        await Behind(vm, "DoCopyPhotosAsync", vm.GetAllSelectedPhotos(), dest);
        Assert.True(File.Exists(p1.FilePath));
        // p1.jpg is already taken in dest, so the copy gets the numbered name p1_1.jpg and the
        // placeholder file stays as it was.
        Assert.True(File.Exists(Path.Combine(dest, "p1_1.jpg"))); // the name in use is not overwritten
        Assert.True(File.Exists(Path.Combine(dest, "p2.jpg")));
        // Copying leaves the library at four photos; the move below takes p2 out of the library
        // and removes its row.
        Assert.Equal(4, vm.TotalPhotos);

        var moveTo = AppHost.NewFolder("moved");
        await Behind(vm, "DoMovePhotosAsync", new List<PhotoScore> { p2 }, moveTo);
        Assert.False(File.Exists(Path.Combine(dir, "p2.jpg")));
        Assert.True(File.Exists(Path.Combine(moveTo, "p2.jpg")));
        Assert.Equal(3, vm.TotalPhotos);
        Assert.Null(await Row(services, Path.Combine(dir, "p2.jpg")));
    }

    [Fact]
    public async Task RemovingFromTheLibraryKeepsTheFiles()
    {
        var (vm, _, services) = await LibraryTests.ScannedAsync();
        var p1 = Photo(vm, "p1.jpg");
        var p2 = Photo(vm, "p2.jpg");

        Assert.Contains(p1, vm.EventAlbums.SelectMany(a => a.Photos)); // the scan's albums
        p1.IsSelected = true;
        // IsSelected was set by hand, so the count is updated before DeleteSelected reads it.
        vm.UpdateSelectionCount();
        // Both commands take the photos out of the grid, the albums, the selection and the
        // database, while the files stay on disk.
        await vm.DeleteSelectedCommand.ExecuteAsync(null);
        await vm.DeleteSingleCommand.ExecuteAsync(p2);

        Assert.Equal(2, vm.TotalPhotos);
        Assert.Equal(2, vm.FilteredCount);
        Assert.DoesNotContain(vm.DisplayedPhotos, p => p == p1 || p == p2);
        Assert.DoesNotContain(vm.EventAlbums.SelectMany(a => a.Photos.Concat(a.SubAlbums.SelectMany(s => s.Photos))), p => p == p1 || p == p2);
        Assert.False(p1.IsSelected);
        Assert.True(File.Exists(p1.FilePath) && File.Exists(p2.FilePath));
        Assert.Null(await Row(services, p1.FilePath));
        Assert.Null(await Row(services, p2.FilePath));
    }

    [Fact]
    public async Task DeletingRemovesTheFilesButSparesKeptPhotos()
    {
        var (vm, _, services) = await LibraryTests.ScannedAsync();
        var p1 = Photo(vm, "p1.jpg");
        // Unlike removal from the library, this command deletes the file itself.
        await vm.DeletePhotoCommand.ExecuteAsync(p1);
        Assert.False(File.Exists(p1.FilePath));
        Assert.Equal(3, vm.TotalPhotos);
        Assert.Null(await Row(services, p1.FilePath));

        // The bulk deletes take the deleted photos out of the albums and the selection too.
        IEnumerable<PhotoScore> InAlbums() => vm.EventAlbums.SelectMany(a => a.Photos.Concat(a.SubAlbums.SelectMany(s => s.Photos)));
        // Distinct counts each photo once, however many albums or sub-albums list it.
        Assert.Equal(3, InAlbums().Distinct().Count());
        foreach (var p in vm.Photos) p.IsSelected = true;
        var p2 = Photo(vm, "p2.jpg");
        // The search narrows the view to p2 alone, so the deletes in view below can only reach p2,
        // even though every photo is selected.
        vm.CullerSearchQuery = "p2";
        // The 90 bucket holds scores from 90 up to, not including, 100.
        p2.OverallScore = 100;
        // With the 90 bucket shown, p2's score of 100 falls outside the view, so the delete finds
        // nothing and p2's file stays.
        vm.ShowBucket = true;
        vm.FilterThreshold = 90;
        await vm.DeletePhotosInViewCommand.ExecuteAsync(null);
        Assert.True(File.Exists(p2.FilePath));
        vm.ShowBucket = false;
        // With the bucket off and a threshold of 0, p2 is in view and is deleted, along with its
        // album entries and its selection.
        vm.FilterThreshold = 0;
        await vm.DeletePhotosInViewCommand.ExecuteAsync(null);
        Assert.False(File.Exists(p2.FilePath));
        Assert.DoesNotContain(p2, InAlbums());
        Assert.DoesNotContain(p2, vm.GetAllSelectedPhotos());
        Assert.False(p2.IsSelected);
        vm.CullerSearchQuery = "";

        // After p1 and p2 are gone, only the p0 pair is left, and exactly one of the two is the
        // keeper.
        var best = vm.Photos.Single(p => p.IsBestInGroup);
        vm.FilterThreshold = 101; // every score is below it
        // The copy scores below 101 and is deleted; the keeper is also below 101 but is spared, so
        // one jpg is left in the folder.
        await vm.DeleteBelowThresholdCommand.ExecuteAsync(null);
        Assert.Equal(best, Assert.Single(vm.DisplayedPhotos));
        Assert.True(File.Exists(best.FilePath)); // kept photos are never deleted
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(best.FilePath)!, "*.jpg"));
        Assert.Equal(best, Assert.Single(InAlbums().Distinct()));
        // The keeper is still selected from the select-all above, because it was never deleted.
        Assert.Equal(best, Assert.Single(vm.GetAllSelectedPhotos()));

        // With IsUserKeep cleared, the last photo is no longer spared, and deleting all filtered
        // photos empties the library.
        best.IsUserKeep = false;
        await vm.DeleteAllFilteredCommand.ExecuteAsync(null);
        Assert.False(File.Exists(best.FilePath));
        Assert.Equal(0, vm.TotalPhotos);
        Assert.Empty(InAlbums());
        Assert.Empty(vm.GetAllSelectedPhotos());
    }

    [Fact]
    public async Task DuplicateReviewPicksTheKeeperAndDropsTheBadCopy()
    {
        var services = AppHost.Start();
        var vm = services.ViewModel();
        // This test builds its own folder: two photos without a copy, plus an exact copy of p0 in
        // a Duplicates subfolder, and the scan finds all three.
        var dir = LibraryTests.WritePhotos(2, withCopy: false);
        var dupDir = Directory.CreateDirectory(Path.Combine(dir, "Duplicates")).FullName;
        File.Copy(Path.Combine(dir, "p0.jpg"), Path.Combine(dupDir, "p0.jpg"));
        vm.FolderPath = dir;
        await vm.InitialCacheLoadTaskForTests;
        await vm.ScanCommand.ExecuteAsync(null);
        var original = vm.Photos.Single(p => p.FilePath == Path.Combine(dir, "p0.jpg"));
        var copy = vm.Photos.Single(p => p.FilePath == Path.Combine(dupDir, "p0.jpg"));

        vm.SelectedPhoto = original;
        // SelectedPhoto is set first, so the group the copy is promoted in is the original's.
        vm.SetDuplicateAsBest(copy);
        Assert.True(copy.IsBestInGroup && copy.IsUserKeep);
        Assert.False(original.IsBestInGroup);
        // Row reads the stored row, showing that the keep flag was saved and not only set on the
        // object.
        Assert.True((await Row(services, copy.FilePath))!.IsUserKeep); // each choice is saved

        // A rescan that finds a new, unrelated photo keeps the choice; no score is penalised twice.
        var scores = (original.OverallScore, copy.OverallScore);
        AppHost.WriteImage(dir, "n.jpg", 50, 64);
        await vm.ScanCommand.ExecuteAsync(null);
        original = vm.Photos.Single(p => p.FilePath == original.FilePath);
        copy = vm.Photos.Single(p => p.FilePath == copy.FilePath);
        Assert.True(copy.IsBestInGroup && copy.IsUserKeep && copy.Status == PhotoStatus.Keep);
        // Only the original loses 20 points, and the result is floored at 0: a captured score of
        // 70 must read 50, and 12 must read 0, while the copy's score is unchanged.
        Assert.Equal((Math.Max(0, scores.Item1 - 20), scores.Item2), (original.OverallScore, copy.OverallScore));
        vm.SelectedPhoto = null; // the selection still holds the photo object from before the rescan
        vm.SelectedPhoto = original;
        // Marking the current keeper as bad hands the keep flag back to the original, and that
        // flag is saved as well.
        vm.MarkDuplicateAsBad(copy);
        Assert.True(original.IsBestInGroup); // the group is never left without a keeper
        Assert.Equal(PhotoStatus.Duplicate, copy.Status);
        Assert.True((await Row(services, original.FilePath))!.IsUserKeep);

        vm.SetDuplicateAsBest(copy);
        await vm.ResolveDuplicatesInFolderSameScoreCommand.ExecuteAsync(null); // the copy in "Duplicates" goes
        Assert.True(original.IsBestInGroup);
        Assert.Equal(PhotoStatus.Duplicate, copy.Status);
        Assert.False(copy.IsBestInGroup);
        Assert.False((await Row(services, copy.FilePath))!.IsUserKeep);

        // The original's group loses its bad copy from the library, so the count goes from 4 (p0,
        // p1, n and the copy) to 3, and the copy's file stays.
        await vm.DeleteBadDuplicatesInGroupAsync();
        Assert.Equal(3, vm.TotalPhotos);
        Assert.True(copy.IsDeleted);
        Assert.True(File.Exists(copy.FilePath)); // taken out of the library only

        vm.SelectedPhoto = vm.Photos.Single(p => p.FileName == "p1.jpg"); // no copies: nothing to delete
        await vm.DeleteBadDuplicatesInGroupAsync();
        Assert.Equal(3, vm.TotalPhotos);
    }

    [Fact]
    public async Task ManualLocationIsGeocodedAndStored()
    {
        var (vm, _, services) = await LibraryTests.ScannedAsync();
        var photo = Photo(vm, "p1.jpg");
        vm.SelectedPhoto = photo;

        // The place name is turned into coordinates that must lie within 0.1 degrees of the
        // expected values, and the name and latitude are checked in the stored row.
        await vm.UpdateManualLocationCommand.ExecuteAsync("Paris");
        Assert.Equal(48.85, photo.Latitude!.Value, 0.1);
        Assert.Equal(2.35, photo.Longitude!.Value, 0.1);
        Assert.StartsWith("Paris", photo.LocationName);
        Assert.False(vm.IsGeocoding);
        var row = await Row(services, photo.FilePath);
        Assert.Equal(photo.LocationName, row!.LocationName);
        Assert.Equal(photo.Latitude, row.Latitude);

        await vm.UpdateManualLocationCommand.ExecuteAsync("Qqxyzzy Nowhere"); // no such place: the label stays, no coordinates
        Assert.Equal("Qqxyzzy Nowhere", photo.LocationName);
        Assert.Null(photo.Latitude);
        Assert.Equal("Could not find coordinates for that location.", vm.StatusText);
    }

    [Fact]
    public async Task SelectedPhotosRereadTheirExif()
    {
        var (vm, _, services) = await LibraryTests.ScannedAsync();
        var photo = Photo(vm, "p1.jpg");
        // The EXIF is written after the scan, so the photo object still holds the old camera make
        // until the metadata is read again.
        WriteCameraMake(photo.FilePath, "TestCam");
        Assert.NotEqual("TestCam", photo.CameraMake);

        photo.IsSelected = true;
        vm.UpdateSelectionCount();
        // Only selected photos are reread, which is why p1 was selected and the count updated
        // first; the new make reaches both the object and the row.
        await vm.UpdateMetadataCommand.ExecuteAsync(null);

        Assert.Equal("TestCam", photo.CameraMake);
        Assert.Equal("Metadata updated for 1 photo(s).", vm.StatusText);
        Assert.Equal("TestCam", (await Row(services, photo.FilePath))!.CameraMake);
    }

    [Fact]
    public async Task LocationAuditRenamesPhotosTheirCoordinatesContradict()
    {
        var (vm, _, services) = await LibraryTests.ScannedAsync();
        var wrong = Photo(vm, "p1.jpg");
        var right = Photo(vm, "p2.jpg");
        (wrong.Latitude, wrong.Longitude, wrong.LocationName) = (48.85, 2.35, "Rome, Italy");
        (right.Latitude, right.Longitude, right.LocationName) = (48.85, 2.35, "Paris, Ile-de-France, France");
        var cache = services.GetRequiredService<CacheService>();
        // Both photos are saved with the same coordinates but different place names; the audit
        // reports one mismatch and gives p1 the Paris name, in memory and in its row.
        await cache.SaveScoreAsync(wrong);
        await cache.SaveScoreAsync(right);

        Assert.Equal(1, await vm.AuditAndResolveLocationMismatchesAsync());
        Assert.Equal("Paris, Ile-de-France, France", wrong.LocationName);
        Assert.Equal("Paris, Ile-de-France, France", (await Row(services, wrong.FilePath))!.LocationName);
    }

    /// <summary>Puts an EXIF block holding only the camera make right after the JPEG's start marker.</summary>
    private static void WriteCameraMake(string jpeg, string make)
    {
        // The value ends in a zero byte, and that byte is counted in the length written below, so
        // "TestCam" gives 8 bytes.
        var value = Encoding.ASCII.GetBytes(make + "\0");
        var tiff = new List<byte> { (byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0, 1, 0 };
        tiff.AddRange(new byte[] { 0x0F, 0x01, 2, 0 });
        tiff.AddRange(BitConverter.GetBytes(value.Length));
        // 26 is the number of bytes the list already holds when the value is appended (10 + 4 + 4
        // + 4 + 4), so this offset, counted from the start of the TIFF data, points at the string.
        tiff.AddRange(BitConverter.GetBytes(26));
        tiff.AddRange(new byte[4]);
        tiff.AddRange(value);
        var app1 = new List<byte> { 0xFF, 0xE1 };
        // The segment length counts its own two bytes, the six bytes of "Exif\0\0" and the TIFF
        // data, but not the marker: for "TestCam" the TIFF data is 26 + 8 = 34 bytes and the
        // length is 42.
        int length = 2 + 6 + tiff.Count;
        // The length is written as two bytes, high byte first.
        app1.Add((byte)(length >> 8));
        app1.Add((byte)length);
        app1.AddRange(Encoding.ASCII.GetBytes("Exif\0\0"));
        app1.AddRange(tiff);
        var bytes = File.ReadAllBytes(jpeg);
        // The file's first two bytes, its start marker, stay in front; the new segment follows
        // them, and then the rest of the original file.
        File.WriteAllBytes(jpeg, bytes.Take(2).Concat(app1).Concat(bytes.Skip(2)).ToArray());
    }
}
