using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.ViewModels;
using Xunit;

namespace PhotoOrganizerAI.Tests;

/// <summary>
/// Folder audit, clustered duplicates and clean-up on a scanned library folder and an external folder holding
/// an exact copy, a renamed copy, a lower-quality copy, a higher-quality copy and new photos.
/// </summary>
public class AuditTests
{
    private static string Photo(string dir, string name, int seed, int size = 96, int blur = 0, int hoursAgo = 0)
    {
        var path = AppHost.WriteImage(dir, name, seed, size, blur);
        // Hours apart, so no two photos form a time burst.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-hoursAgo));
        return path;
    }

    /// <summary>
    /// Library (scanned): a, b, c and a blurred, small d_1. External: an exact copy of a, b renamed, a lower-quality c,
    /// a sharp d_1 and two new photos, one of them named like d_1 without its suffix.
    /// </summary>
    private static async Task<(MainViewModel vm, string lib, string ext)> LibraryAndExternalAsync()
    {
        var vm = AppHost.Start().ViewModel();
        var lib = AppHost.NewFolder("Library");
        var ext = Path.Combine(Path.GetDirectoryName(lib)!, "External");
        Directory.CreateDirectory(ext);
        Photo(lib, "a.jpg", 1, hoursAgo: 10);
        Photo(lib, "b.jpg", 2, hoursAgo: 20);
        Photo(lib, "c.jpg", 3, hoursAgo: 30);
        Photo(lib, "d_1.jpg", 4, size: 64, blur: 5, hoursAgo: 40);
        File.Copy(Path.Combine(lib, "a.jpg"), Path.Combine(ext, "a.jpg"));
        File.Copy(Path.Combine(lib, "b.jpg"), Path.Combine(ext, "b_renamed.jpg"));
        Photo(ext, "c.jpg", 3, size: 64, blur: 7, hoursAgo: 31);
        Photo(ext, "d_1.jpg", 4, size: 128, hoursAgo: 41);
        Photo(ext, "d.jpg", 11, hoursAgo: 50);
        Photo(ext, "new.jpg", 12, hoursAgo: 60);

        vm.FolderPath = lib;
        await vm.InitialCacheLoadTaskForTests;
        await vm.ScanCommand.ExecuteAsync(null);
        Assert.Equal(4, vm.Photos.Count);
        return (vm, lib, ext);
    }

    private static string[] Names(string dir) => Directory.GetFiles(dir).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray()!;

    [Fact]
    public async Task AuditListsExternalPhotosMissingFromTheLibrary()
    {
        var (vm, _, ext) = await LibraryAndExternalAsync();

        await vm.AuditExternalFolderAsync(ext);

        // The exact copy matches by name and size; renamed and re-encoded copies and new photos are missing.
        Assert.Equal(new[] { "b_renamed.jpg", "c.jpg", "d.jpg", "d_1.jpg", "new.jpg" }, vm.MissingFromAlbumsPhotos.Select(p => p.FileName).Order(StringComparer.Ordinal));
        Assert.True(vm.HasAuditResults);
        Assert.Contains("6 photos found on disk. 1 exist in Photo Albums. 5 are MISSING", vm.FolderAuditReportText);
        Assert.Equal(ext, vm.LastAuditedFolderPath);
    }

    [Fact]
    public async Task ClusteredDuplicatesGroupCopiesByNameAndHashAndPickTheKeeper()
    {
        var (vm, lib, ext) = await LibraryAndExternalAsync();
        vm.ClusteredDuplicatesTargetPath = ext;
        await vm.SubmitClusteredDuplicatesAnalyzerCommand.ExecuteAsync(null);
        Assert.Equal(ext, vm.LastAuditedFolderPath);
        // The command reaches the dialog (none opens without a window): no error, and clusters were found.
        Assert.DoesNotMatch("error|No duplicate clusters", vm.StatusText);

        var groups = await vm.AnalyzeClusteredDuplicatesAsync(ext);

        // One group per copied picture (same name+size, same hash, similar hash); the new photos stand alone.
        var byKeeper = groups.ToDictionary(g => g.Items.Single(i => i.IsKeeper).FilePath, g => g.Items.Single(i => !i.IsKeeper));
        Assert.Equal(4, groups.Count);
        Assert.Equal(Path.Combine(ext, "a.jpg"), byKeeper[Path.Combine(lib, "a.jpg")].FilePath);
        Assert.Equal(Path.Combine(ext, "b_renamed.jpg"), byKeeper[Path.Combine(lib, "b.jpg")].FilePath);
        Assert.Equal(Path.Combine(ext, "c.jpg"), byKeeper[Path.Combine(lib, "c.jpg")].FilePath);
        // The sharp external d_1 beats the blurred library copy.
        Assert.Equal(Path.Combine(lib, "d_1.jpg"), byKeeper[Path.Combine(ext, "d_1.jpg")].FilePath);
        // The external photos are analysed as the scan analyses: a byte-identical copy has the library file's fingerprint and
        // score, and the library's file stays the keeper.
        var photos = groups.SelectMany(g => g.Items).ToDictionary(i => i.FilePath, i => i.Photo);
        foreach (var (copy, original) in new[] { ("a.jpg", "a.jpg"), ("b_renamed.jpg", "b.jpg") })
            Assert.Equal((photos[Path.Combine(lib, original)].PerceptualHash, photos[Path.Combine(lib, original)].OverallScore), (photos[Path.Combine(ext, copy)].PerceptualHash, photos[Path.Combine(ext, copy)].OverallScore));

        // Library files are in the albums, external ones missing; the copies that lose are pre-selected duplicates.
        foreach (var item in groups.SelectMany(g => g.Items))
        {
            Assert.Equal(item.FilePath.StartsWith(lib) ? AuditPhotoOrigin.InAlbums : AuditPhotoOrigin.MissingOnDisk, item.Origin);
            Assert.Equal(!item.IsKeeper, item.IsDuplicate && item.IsSelected);
        }
    }

    [Fact]
    public async Task MoveDeleteAndQuickCleanLeaveTheRightFiles()
    {
        var (vm, lib, ext) = await LibraryAndExternalAsync();
        var groups = await vm.AnalyzeClusteredDuplicatesAsync(ext);
        var items = groups.SelectMany(g => g.Items).ToList();
        var missingDups = items.Where(i => i.IsSelected && i.Origin == AuditPhotoOrigin.MissingOnDisk).ToList();
        var albumDups = items.Where(i => i.IsSelected && i.Origin != AuditPhotoOrigin.MissingOnDisk).ToList();
        var dupDir = Path.Combine(ext, "Duplicates");

        // The dialog's buttons: move the selected missing copy of a; quick clean (delete every other missing
        // duplicate); delete the selected in-album duplicate. The move and the delete also get a numbered copy of new.jpg
        // that is no longer on disk, which leaves new.jpg alone.
        AuditClusterItem Gone(string name) => new() { Photo = new PhotoScore { FilePath = Path.Combine(ext, name) } };
        var moveA = missingDups.Where(i => i.FileName == "a.jpg").ToList();
        Assert.Equal(1, await vm.MoveSelectedMissingPhotosAsync([.. moveA, Gone("new_2.jpg")], dupDir));
        Assert.Equal(2, await vm.DeleteSelectedMissingFromDiskAsync([.. missingDups.Except(moveA), Gone("new_3.jpg")]));
        Assert.Equal(1, await vm.DeleteSelectedInAlbumPhotosAsync(albumDups));

        Assert.Equal(new[] { "a.jpg" }, Names(dupDir));
        Assert.Equal(new[] { "d.jpg", "d_1.jpg", "new.jpg" }, Names(ext));
        Assert.Equal(new[] { "a.jpg", "b.jpg", "c.jpg" }, Names(lib));
    }

    [Fact]
    public async Task SwapAndCleanPutsTheBetterCopyInTheAlbumAndDeletesOnlyCopies()
    {
        var (vm, lib, ext) = await LibraryAndExternalAsync();
        var sharp = File.ReadAllBytes(Path.Combine(ext, "d_1.jpg"));
        var groups = await vm.AnalyzeClusteredDuplicatesAsync(ext);

        var (swapped, deletedExact, deletedHash) = await vm.CleanAllExactNamedAndSameHashInMissingAsync(groups);

        Assert.Equal((1, 2, 1), (swapped, deletedExact, deletedHash));
        Assert.Equal(sharp, File.ReadAllBytes(Path.Combine(lib, "d_1.jpg")));
        Assert.Equal(new[] { "a.jpg", "b.jpg", "c.jpg", "d_1.jpg" }, Names(lib));
        // The new photos stay, d.jpg too although d_1.jpg (swapped away) names it once "_1" is cut.
        Assert.Equal(new[] { "d.jpg", "new.jpg" }, Names(ext));
    }

    [Fact]
    public async Task BestScoringMissingPhotosMoveIntoTheirAlbum()
    {
        var (vm, lib, ext) = await LibraryAndExternalAsync();
        // Taken within the time span of the library's album (10 to 40 hours ago), and a blurred photo.
        Photo(ext, "inside.jpg", 13, hoursAgo: 25);
        Photo(ext, "blurred.jpg", 14, blur: 31, hoursAgo: 70);
        await vm.AuditExternalFolderAsync(ext);

        var (moved, skippedDups, skippedLowScore) = await vm.MoveBestGoodScorePhotosToAlbumsAsync(ext, minScoreThreshold: 15, allDiskMissingPhotos: vm.MissingFromAlbumsPhotos.ToList());

        // Scored as a scan scores them: copies of album photos are skipped (renamed b, lower-quality c, sharper d_1: that one
        // is for swapping), the blurred photo scores too low, and the rest move.
        Assert.Equal((3, 3, 1), (moved, skippedDups, skippedLowScore));
        // The photo goes into the album whose dates hold it, in that album's folder.
        var target = Path.Combine(lib, "inside.jpg");
        Assert.Contains(vm.EventAlbums.Single(a => a.Photos.Any(p => p.FileName == "a.jpg")).Photos, p => p.FilePath == target);
        Assert.True(File.Exists(target));
        Assert.False(File.Exists(Path.Combine(ext, "inside.jpg")));
        Assert.Equal(new[] { "b_renamed.jpg", "blurred.jpg", "c.jpg", "d_1.jpg" }, vm.MissingFromAlbumsPhotos.Select(p => p.FileName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task EmptyFoldersAreRemovedAndFoldersWithFilesKept()
    {
        var vm = AppHost.Start().ViewModel();
        var root = AppHost.NewFolder("Tree");
        Directory.CreateDirectory(Path.Combine(root, "empty", "nested", "deeper"));
        Directory.CreateDirectory(Path.Combine(root, "kept", "emptyChild"));
        Photo(Path.Combine(root, "kept"), "p.jpg", 1);

        var removed = await vm.RemoveEmptyDirectoriesAsync(root);

        Assert.Equal(4, removed);
        Assert.Equal(4, vm.LastDeletedEmptyFolders.Count);
        Assert.Equal(new[] { Path.Combine(root, "kept") }, Directory.GetDirectories(root));
        Assert.Empty(Directory.GetDirectories(Path.Combine(root, "kept")));
        Assert.True(Directory.Exists(root));
    }
}
