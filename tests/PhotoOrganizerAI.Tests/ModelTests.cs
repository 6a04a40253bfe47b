/*
 * Tests the album model and the photo cache without the user interface: the geo fence and place
 * name worked out from an album's photos, the date range and count updated when the view model
 * removes a photo, paging over an album's photos, and the scene and status values written to
 * SQLite and read back. The Photo helper builds a PhotoScore under the temp folder dated June 2024
 * at 10:00, so only the day varies, and leaves coordinates and place empty unless given.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using Xunit;

namespace PhotoOrganizerAI.Tests;

public class ModelTests
{
    private static PhotoScore Photo(string name, double? lat = null, double? lon = null, string? place = null, int day = 1) => new()
    {
        FilePath = Path.Combine(Path.GetTempPath(), name), Latitude = lat, Longitude = lon, LocationName = place,
        DateTaken = new DateTime(2024, 6, day, 10, 0, 0)
    };

    [Fact]
    public void AlbumGeoFenceFollowsItsPhotos()
    {
        // Two photos about 110 m apart in one place: a centroid, a radius of at least 100 m, the first real place name.
        var album = new EventAlbum { Name = "Walk" };
        // The latitudes 48.8580 and 48.8590 average to the 48.8585 centroid checked below;
        // "Unknown" is passed over when the place name is chosen.
        album.AddPhotos(new[] { Photo("a.jpg", 48.8580, 2.2945, "Unknown"), Photo("b.jpg", 48.8590, 2.2945, "Eiffel Tower") });
        album.RecalculateGeoProperties();
        Assert.Equal(48.8585, album.CentroidLatitude!.Value, 6);
        Assert.Equal(2.2945, album.CentroidLongitude!.Value, 6);
        Assert.Equal(100.0, album.GeoFenceRadiusMeters);
        Assert.Equal("Eiffel Tower", album.DominantLocationName);
        Assert.Equal("📍 Eiffel Tower • ~100m radius", album.GeoFenceSummaryText);

        // Photos in two cities: no fence, the places joined.
        var trip = new EventAlbum { Name = "Trip" };
        // "Paris" and "paris" count as one place, so the name is built from two places, not three.
        trip.AddPhotos(new[] { Photo("p.jpg", 48.85, 2.35, "Paris"), Photo("l.jpg", 45.76, 4.84, "Lyon"), Photo("p2.jpg", 48.86, 2.35, "paris") });
        trip.RecalculateGeoProperties();
        Assert.Null(trip.CentroidLatitude);
        Assert.Null(trip.GeoFenceRadiusMeters);
        Assert.Equal("Paris & Lyon", trip.DominantLocationName);
        Assert.Equal("📍 Paris & Lyon", trip.GeoFenceSummaryText);

        // No coordinates: the fence is cleared, the name still comes from the labels.
        var noGps = new EventAlbum { CentroidLatitude = 1, CentroidLongitude = 1, GeoFenceRadiusMeters = 500 };
        // The album starts with a fence set, so the test shows that photos without coordinates
        // clear it; "Rome" is expected over "Scenic Spot".
        noGps.AddPhotos(new[] { Photo("x.jpg", place: "Scenic Spot"), Photo("y.jpg", place: "Rome") });
        noGps.RecalculateGeoProperties();
        Assert.Equal((null, null, "Rome"), (noGps.CentroidLatitude, noGps.GeoFenceRadiusMeters, noGps.DominantLocationName));
        Assert.Equal("📍 Rome", noGps.GeoFenceSummaryText);
    }

    [Fact]
    public async Task AlbumDateRangeFollowsItsPhotos()
    {
        var services = AppHost.Start();
        var vm = services.ViewModel();
        var first = Photo("d1.jpg", day: 1);
        var last = Photo("d9.jpg", day: 9);
        var album = new EventAlbum { Name = "June" };
        album.Photos.Add(first);
        album.Photos.Add(Photo("d4.jpg", day: 4));
        album.Photos.Add(last);
        vm.EventAlbums.Add(album);

        // Subscribed before the removal, so only notifications raised by the command are recorded.
        var changed = new List<string?>();
        album.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        // Removing the last-dated photo through the view model must shrink the range to end on day
        // 4 and refresh the count text.
        await vm.RemovePhotoFromAlbumCommand.ExecuteAsync(last);
        Assert.Equal($"{first.DateTaken:g} - {new DateTime(2024, 6, 4, 10, 0, 0):g}", album.DateRangeText);
        Assert.Contains(nameof(EventAlbum.DateRangeText), changed);
        Assert.Equal("2 Photos", album.PhotoCountText);
    }

    [Fact]
    public void AlbumPagesThroughItsPhotos()
    {
        var album = new EventAlbum { PageSize = 2 };
        var photos = Enumerable.Range(0, 5).Select(i => Photo($"{i}.jpg")).ToList();
        // "0.JPG" differs from "0.jpg" only in case, and the count of 5 expects it to be left out.
        album.AddPhotos(photos.Concat(new[] { Photo("0.JPG") }));
        Assert.Equal(5, album.Photos.Count);
        // Five photos at two per page make three pages: two, two, then one.
        Assert.Equal((1, 3, "Page 1 of 3", true, false, true), (album.CurrentPage, album.TotalPages, album.PageText, album.HasPagination, album.HasPrevPage, album.HasNextPage));
        Assert.Equal(new[] { "0.jpg", "1.jpg" }, album.DisplayedPhotos.Select(p => p.FileName));

        album.NextPage();
        album.NextPage();
        // The third call goes past the last page, and the page is expected to stay at 3.
        album.NextPage();
        Assert.Equal(3, album.CurrentPage);
        Assert.Equal(new[] { "4.jpg" }, album.DisplayedPhotos.Select(p => p.FileName));
        Assert.False(album.HasNextPage);

        album.PrevPage();
        Assert.Equal(new[] { "2.jpg", "3.jpg" }, album.DisplayedPhotos.Select(p => p.FileName));

        // Removing photos clamps the page into range; an emptied album shows page 1 of 1.
        album.CurrentPage = 3;
        // Four photos leave two pages, so the current page 3 is expected to be pulled back to 2.
        album.Photos.RemoveAt(4);
        Assert.Equal((2, 2), (album.CurrentPage, album.TotalPages));
        Assert.Equal(new[] { "2.jpg", "3.jpg" }, album.DisplayedPhotos.Select(p => p.FileName));
        // An empty album still reports one page, with the current page at 1.
        album.Photos.Clear();
        Assert.Equal((1, 1, 0), (album.CurrentPage, album.TotalPages, album.DisplayedPhotos.Count));
    }

    [Fact]
    public async Task SceneTypeAndStatusRoundTripThroughTheCacheSql()
    {
        var services = AppHost.Start();
        var folder = AppHost.NewFolder();
        var cache = services.GetRequiredService<CacheService>();
        await cache.InitializeAsync(folder);

        var path = AppHost.WriteImage(folder, "doc.jpg", 5, 32);
        var fi = new FileInfo(path);
        var score = new PhotoScore
        {
            FilePath = path, FileSizeBytes = fi.Length, LastModifiedUtc = fi.LastWriteTimeUtc, OverallScore = 40,
            SceneType = SceneType.Mountain | SceneType.Water | SceneType.Landscape, Status = PhotoStatus.ClosedEyes
        };
        await cache.SaveScoreAsync(score);
        // Flushed so the row is on disk before a separate read-only connection opens the database.
        await cache.FlushToDiskAsync();

        // Stored as INTEGER and read back by both readers: the column reader and the bulk loader.
        var dbPath = CacheService.GetFolderDbPath(folder);
        using (var conn = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly;Pooling=False"))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT typeof(SceneType), SceneType, typeof(Status), Status FROM PhotoCache";
            using var r = cmd.ExecuteReader();
            Assert.True(r.Read());
            // The three scene flags combine to 22 and ClosedEyes is stored as 4, both in columns
            // SQLite types as integer.
            Assert.Equal(("integer", 22L, "integer", 4L), (r.GetString(0), r.GetInt64(1), r.GetString(2), r.GetInt64(3)));
        }
        var read = Assert.Single(await cache.GetCachedScoresAsync(new[] { path }));
        Assert.Equal((score.SceneType, PhotoStatus.ClosedEyes), (read.SceneType, read.Status));
        // A new cache (the next start of the program) loads the row from disk.
        var restarted = ActivatorUtilities.CreateInstance<CacheService>(services);
        await restarted.InitializeAsync(folder);
        await restarted.LoadAllCachedScoresAsync();
        var loaded = Assert.Single(restarted.GetAllCachedScores());
        Assert.Equal((score.SceneType, PhotoStatus.ClosedEyes), (loaded.SceneType, loaded.Status));
        // Passes only if every bit of SceneType.All is set in the flags read back.
        Assert.True(loaded.SceneType.HasFlag(SceneType.All));

        // Clearing the analysis resets both to 0: no scene, Keep.
        await cache.ClearAnalysisDataAsync();
        // Read again after clearing, to check both columns went back to 0.
        read = Assert.Single(await cache.GetCachedScoresAsync(new[] { path }));
        Assert.Equal((SceneType.None, PhotoStatus.Keep), (read.SceneType, read.Status));
    }
}
