using Hardware.Info;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OpenCvSharp;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using Xunit;

namespace PhotoOrganizerAI.Tests;

public class ServiceTests
{
    /// <summary>A small image of random coloured blocks (seeded), so the analysis has edges to score.</summary>
    private static string WriteImage(string folder, string name, int seed, int size = 96)
    {
        var path = Path.Combine(folder, name);
        using var mat = new Mat(size, size, MatType.CV_8UC3);
        var rnd = new Random(seed);
        for (int y = 0; y < size; y += 8)
            for (int x = 0; x < size; x += 8)
                Cv2.Rectangle(mat, new Rect(x, y, 8, 8), new Scalar(rnd.Next(256), rnd.Next(256), rnd.Next(256)), -1);
        Cv2.ImWrite(path, mat);
        return path;
    }

    [Fact]
    public async Task ScanFindsScoresGroupsDuplicatesAndPagesFromTheDatabase()
    {
        var services = AppHost.Start();
        var folder = AppHost.NewFolder();
        var a = WriteImage(folder, "a.jpg", 1);
        var copy = Path.Combine(folder, "a_copy.jpg");
        File.Copy(a, copy);
        var b = WriteImage(folder, "b.jpg", 2);
        var broken = Path.Combine(folder, "broken.jpg");
        File.WriteAllBytes(broken, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a photo");

        var scan = services.GetRequiredService<ScanService>();
        var photos = await scan.ScanFolderAsync(new ScanSettings { FolderPath = folder });

        // The unreadable file is kept for review, unscored; the text file is not a photo.
        Assert.Equal(4, photos.Count);
        Assert.Equal(PhotoStatus.Review, photos.Single(p => p.FilePath == broken).Status);
        photos = photos.Where(p => p.FilePath != broken).ToList();
        Assert.All(photos, p => Assert.True(p.OverallScore > 0 && p.Width == 96 && p.PerceptualHash != 0));
        var pair = photos.Where(p => p.FilePath != b).ToList();
        Assert.Single(pair.Select(p => p.DuplicateGroupId).Distinct());
        Assert.NotNull(pair[0].DuplicateGroupId);
        Assert.Single(pair, p => p.IsBestInGroup && p.Status == PhotoStatus.Keep);
        Assert.Single(pair, p => !p.IsBestInGroup && p.Status == PhotoStatus.Duplicate);
        var other = photos.Single(p => p.FilePath == b);
        Assert.Null(other.DuplicateGroupId);
        Assert.Equal(PhotoStatus.Review, other.Status); // 96 px: low resolution
        // Each photo's thumbnail is stored with it.
        var thumb = await services.GetRequiredService<CacheService>().GetThumbnailAsync(b, 512);
        using (var decoded = Cv2.ImDecode(thumb!, ImreadModes.Color)) Assert.Equal(96, decoded.Width);
        // Every photo is indexed for the semantic search.
        Assert.Equal(3, services.GetRequiredService<MultimodalVisionService>().Index.Count);

        // The culler's first page is read from the folder's database on disk, best first, with the groups saved.
        var top = DbCullerPaginationService.GetTop2500PhotoScores(folder, services.GetRequiredService<ILogger<ScanService>>());
        Assert.Equal(broken, top[^1].FilePath);
        Assert.Equal(photos.OrderByDescending(p => p.OverallScore).Select(p => p.FilePath), top.SkipLast(1).Select(p => p.FilePath));
        Assert.Equal(PhotoStatus.Duplicate, top.Single(p => !p.IsBestInGroup && p.DuplicateGroupId != null).Status);

        // A second scan of the unchanged folder answers from the cache, groups included.
        var again = await scan.ScanFolderAsync(new ScanSettings { FolderPath = folder });
        Assert.Equal(photos.Select(p => (p.FilePath, p.DuplicateGroupId, p.Status)).OrderBy(t => t.FilePath),
                     again.Where(p => p.FilePath != broken).Select(p => (p.FilePath, p.DuplicateGroupId, p.Status)).OrderBy(t => t.FilePath));
    }

    [Fact]
    public async Task CacheSavesAlbumCopiesOverTheirRows()
    {
        var services = AppHost.Start();
        var folder = AppHost.NewFolder();
        var cache = services.GetRequiredService<CacheService>();
        await cache.InitializeAsync(folder);
        var root = new EventAlbum { Name = "Trip" };
        var sub = new EventAlbum { Name = "Day 3" };
        root.AddSubAlbums(new[] { sub });
        await cache.SaveAlbumsAsync(folder, new List<EventAlbum> { root });
        var dict = new Dictionary<string, PhotoScore>();

        // The view model saves copies without row ids: a renamed copy keeps its sub-album, one without it deletes it.
        var copy = new EventAlbum { AlbumGuid = root.AlbumGuid, Name = "Paris trip" };
        copy.AddSubAlbums(new[] { new EventAlbum { AlbumGuid = sub.AlbumGuid, Name = "Day 3" } });
        await cache.SaveAlbumsAsync(folder, new List<EventAlbum> { copy });
        var reloaded = Assert.Single(await cache.LoadAlbumsAsync(folder, dict));
        Assert.Equal(("Paris trip", "Day 3"), (reloaded.Name, Assert.Single(reloaded.SubAlbums).Name));
        copy.SubAlbums.Clear();
        await cache.SaveAlbumsAsync(folder, new List<EventAlbum> { copy });
        Assert.Empty(Assert.Single(await cache.LoadAlbumsAsync(folder, dict)).SubAlbums);

        // Another profile with the same account email shares the folder's database; it has no albums and gets none of these.
        cache.ActiveProfileId++;
        Assert.Empty(await cache.LoadAlbumsAsync(folder, dict));
    }

    [Fact]
    public void HnswIndexFindsTheNearestVectors()
    {
        var services = AppHost.Start();
        var index = services.GetRequiredService<MultimodalVisionService>().Index;
        index.Clear();
        var rnd = new Random(7);
        var vectors = Enumerable.Range(0, 300).Select(_ => Enumerable.Range(0, 512).Select(_ => (float)(rnd.NextDouble() * 2 - 1)).ToArray()).ToList();
        for (int i = 0; i < vectors.Count; i++) index.Add(i, vectors[i]);

        for (int q = 0; q < 300; q += 15)
        {
            // A slightly disturbed copy of vector q finds q first, nearest first.
            var query = vectors[q].Select(v => v + (float)(rnd.NextDouble() * 0.1 - 0.05)).ToArray();
            var hits = index.SearchKnn(query, 5);
            Assert.Equal(5, hits.Count);
            Assert.Equal(q, hits[0].Id);
            Assert.True(hits[0].Distance < 0.01f);
            Assert.Equal(hits.OrderBy(h => h.Distance).Select(h => h.Id), hits.Select(h => h.Id));
        }

        // Adding an id again replaces its vector.
        index.Add(0, vectors[1]);
        Assert.Equal(300, index.Count);
        Assert.Contains(index.SearchKnn(vectors[1], 2), h => h.Id == 0 && h.Distance < 0.001f);

        // Adding again the id of the entry point, whichever of two it is, keeps the other reachable.
        index.Clear();
        index.Add(0, vectors[0]);
        index.Add(1, vectors[1]);
        foreach (int again in new[] { 0, 1 })
        {
            index.Add(again, vectors[again]);
            Assert.Equal(0, index.SearchKnn(vectors[0], 1)[0].Id);
            Assert.Equal(1, index.SearchKnn(vectors[1], 1)[0].Id);
        }
    }

    [Fact]
    public async Task HardwareIsClassifiedFromTheRealMachine()
    {
        var services = AppHost.Start();
        var hardware = services.GetRequiredService<IHardwareClassificationService>();

        var facts = new HardwareInfo();
        facts.RefreshCPUList();
        facts.RefreshMemoryStatus();
        // The machine's own count, which an affinity mask or quota can make larger than this process's share.
        var threads = facts.CpuList.Single().NumberOfLogicalProcessors;

        // The description names the machine's CPU and memory once the background refresh has read them.
        var ramGb = facts.MemoryStatus.TotalPhysical / (1024UL * 1024 * 1024);
        await AppHost.Until(() => hardware.GetHardwareDescription().Contains($"({threads} threads), RAM: {ramGb}GB"));

        var tier = hardware.ClassifySystem();
        Assert.True(Enum.IsDefined(tier));
        var profile = hardware.GetOptimalPipelineBounds();
        Assert.Equal(0.85, profile.TargetSaturation);
        Assert.InRange(profile.DecodeWorkers, 4, 32);
        Assert.InRange(profile.IoWorkers, 6, 48);
        Assert.InRange(profile.ComputeWorkers, 4, 64);
        // A saturation beyond the safe range is clamped.
        Assert.Equal(0.95, hardware.GetOptimalPipelineBounds(2.0).TargetSaturation);
    }

    [Fact]
    public void SettingsAreSavedPerProfileAndReloaded()
    {
        var services = AppHost.Start();
        var settings = services.GetRequiredService<LocalSettingsService>();
        settings.Set("AppTheme", "Dark");
        settings.Set("ThumbnailSizePreset", "3");
        settings.Remove("ThumbnailSizePreset");

        settings.ReloadFromDisk();
        Assert.Equal("Dark", settings.Get("AppTheme"));
        Assert.Null(settings.Get("ThumbnailSizePreset"));

        // Another profile has its own settings file; coming back finds the first profile's values.
        settings.SetProfileEmail("someone@example.com");
        Assert.Null(settings.Get("AppTheme"));
        settings.Set("AppTheme", "Light");
        settings.SetProfileEmail("");
        Assert.Equal("Dark", settings.Get("AppTheme"));
    }

    [Fact]
    public async Task LicenceFallsBackToTrialOffWindows()
    {
        var services = AppHost.Start();
        var store = services.GetRequiredService<StoreService>();
        var settings = services.GetRequiredService<LocalSettingsService>();

        Assert.False(store.IsMockMode);
        Assert.False(await store.CheckSubscriptionAsync());
        Assert.Equal("Active", settings.GetTrialStatus());
        Assert.InRange(settings.GetTrialDaysRemaining(), LocalSettingsService.TrialDurationDays - 1, LocalSettingsService.TrialDurationDays);
        Assert.Equal(StoreService.TrialAlbumsLimit, await store.GetTrialAlbumRemainingAsync());

        // A developer mock grant left in the settings does not unlock, and is reset to trial.
        settings.ActivatePremium(DateTimeOffset.UtcNow.AddDays(30), isMockGrant: true);
        Assert.False(await store.CheckSubscriptionAsync());
        Assert.Equal(("false", "Active"), (settings.Get(LocalSettingsService.PremiumSubscribedKey), settings.GetTrialStatus()));

        // Nor does a subscription flag without a valid expiry date.
        settings.Set(LocalSettingsService.PremiumSubscribedKey, "true");
        settings.Set(LocalSettingsService.PremiumExpiryKey, "never");
        Assert.False(await store.CheckSubscriptionAsync());
        Assert.Equal("false", settings.Get(LocalSettingsService.PremiumSubscribedKey));
    }

    [Fact]
    public async Task ModelsAbsentGiveNeutralResults()
    {
        var services = AppHost.Start();
        var folder = AppHost.NewFolder();
        var path = WriteImage(folder, "face.jpg", 3, 128);
        using var mat = Cv2.ImRead(path);

        var scenes = services.GetRequiredService<SceneClassifierService>();
        Assert.Equal((SceneType.None, string.Empty), scenes.ClassifyAndDetectSubject(mat));
        Assert.Equal(2, scenes.ClassifyAndDetectSubjectBatch(new List<Mat> { mat, mat }).Count(r => r == (SceneType.None, string.Empty)));

        // Without SigLIP, embeddings come from the projection: deterministic unit vectors that still index and search.
        var vision = services.GetRequiredService<MultimodalVisionService>();
        await vision.WaitForInitializationAsync();
        var e1 = vision.GenerateImageEmbedding(mat);
        Assert.Equal(512, e1.Length);
        Assert.Equal(e1, vision.GenerateImageEmbedding(mat));
        Assert.Equal(1.0, Math.Sqrt(e1.Sum(v => (double)v * v)), 3);
        vision.IndexPhoto(path, e1);
        var hit = Assert.Single(vision.SearchPhotos("a photo"));
        Assert.Equal(path, hit.FilePath);
        Assert.Empty(vision.SearchPhotos("   "));
    }
}
