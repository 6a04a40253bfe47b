using System.Collections.ObjectModel;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using PhotoOrganizerAI.CloudStandIn;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using Xunit;

namespace PhotoOrganizerAI.Tests;

public class AccountTests
{
    /// <summary>
    /// A declined sign-in adds no profile and leaves profile id 1 current. An accepted one saves a
    /// Google profile whose stored token bytes do not contain the access token as UTF-8 text, yet
    /// still decrypt back to that token through AuthenticationService.
    /// </summary>
    [Fact]
    public async Task SignInSavesTheProfileWithItsTokenEncrypted()
    {
        using var signIn = new SignInStandIn();
        using var cloud = new CloudApiStandIn();
        var (services, vm) = await AppHost.StartWithStandInsAsync(signIn, cloud);

        // A declined sign-in saves nothing.
        signIn.Deny = true;
        await vm.LoginGoogleCommand.ExecuteAsync(null);
        Assert.Empty(vm.GoogleProfiles);
        Assert.Equal(1, vm.CurrentProfileId);

        signIn.Deny = false;
        await vm.LoginGoogleCommand.ExecuteAsync(null);

        var cache = services.GetRequiredService<CacheService>();
        var saved = (await cache.GetProfilesAsync()).Single(p => p.Provider == "Google");
        Assert.Equal(saved.Id, vm.CurrentProfileId);
        Assert.Equal(signIn.Email, saved.Email);
        var token = signIn.LastAccessToken!;
        // This only shows the token is not stored verbatim as UTF-8; the next line proves the
        // stored form still round-trips.
        Assert.DoesNotContain(token, Encoding.UTF8.GetString(saved.EncryptedToken!));
        Assert.Equal(token, services.GetRequiredService<AuthenticationService>().DecryptToken(saved.EncryptedToken!));
        Assert.Contains(vm.GoogleProfiles, p => p.Id == saved.Id && p.IsActive);
    }

    /// <summary>
    /// Two sign-ins in a row leave the later Microsoft profile current.
    /// </summary>
    [Fact]
    public async Task ProfilesSwitchSignOutAndRemove()
    {
        using var signIn = new SignInStandIn();
        using var cloud = new CloudApiStandIn();
        var (services, vm) = await AppHost.StartWithStandInsAsync(signIn, cloud);
        var settings = services.GetRequiredService<LocalSettingsService>();
        var cache = services.GetRequiredService<CacheService>();

        signIn.Email = "google@standin.test";
        await vm.LoginGoogleCommand.ExecuteAsync(null);
        signIn.Email = "microsoft@standin.test";
        await vm.LoginMicrosoftCommand.ExecuteAsync(null);
        var google = vm.GoogleProfiles.Single();
        var microsoft = vm.MicrosoftProfiles.Single();
        Assert.Equal(microsoft.Id, vm.CurrentProfileId);
        // A library of three photos in the Microsoft profile; the Google profile has none.
        var folder = LibraryTests.WritePhotos(3, withCopy: false);
        await cache.InitializeAsync(folder);
        foreach (var name in new[] { "p0.jpg", "p1.jpg", "p2.jpg" })
            await cache.SaveScoreAsync(new PhotoScore { FilePath = Path.Combine(folder, name) });
        await cache.FlushToDiskAsync();
        vm.FolderPath = folder;
        await vm.InitialCacheLoadTaskForTests;
        Assert.Equal((3, 3), (vm.TotalPhotos, vm.TotalPhotosCount));
        await vm.ScanCommand.ExecuteAsync(null); // sets the trial scan area to this library

        // About's statistics follow the switch too.
        await vm.SwitchProfileCommand.ExecuteAsync(google);
        // The Google profile has no library yet, so switching to it drops both counts to zero.
        Assert.Equal((google.Id, 0, 0), (vm.CurrentProfileId, vm.TotalPhotos, vm.TotalPhotosCount));
        // The Google profile's own library lies outside that area and gets the area a browse gives it.
        vm.FolderPath = LibraryTests.WritePhotos(2, withCopy: false);
        await vm.InitialCacheLoadTaskForTests;
        await vm.ScanCommand.ExecuteAsync(null);
        Assert.Equal(2, vm.TotalPhotos);
        Assert.Equal("google@standin.test", vm.ActiveProfileEmail);
        // The settings path contains the active account's email, which keeps each profile's
        // settings apart.
        Assert.Contains("google@standin.test", settings.SettingsPath);
        Assert.Equal(google.Id, Assert.Single(vm.ActiveProfiles).Id);

        // Signing out the active account hands over to the local profile and keeps its cache.
        var googleCache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhotoOrganizerAI", "google@standin.test", "Cache");
        Directory.CreateDirectory(googleCache);
        await vm.SignOutProfileCommand.ExecuteAsync(google);
        Assert.Equal(1, vm.CurrentProfileId);
        Assert.Empty(vm.GoogleProfiles);
        Assert.True(Directory.Exists(googleCache));

        // Removing another account also deletes its cache on this device.
        var microsoftCache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhotoOrganizerAI", "microsoft@standin.test", "Cache");
        Directory.CreateDirectory(microsoftCache);
        await vm.RemoveProfileCommand.ExecuteAsync(microsoft);
        Assert.Empty(vm.MicrosoftProfiles);
        Assert.False(Directory.Exists(microsoftCache));
        // With both accounts gone, only profile id 1 is left in the cache.
        Assert.DoesNotContain(await cache.GetProfilesAsync(), p => p.Id > 1);
    }

    /// <summary>
    /// Checks that settings reach the cloud file, that tokens are refreshed and saved again, and
    /// that a pull never overwrites the premium keys.
    /// </summary>
    [Fact]
    public async Task SettingsArePushedToAndPulledFromTheCloudKeepingTheLicenceLocal()
    {
        using var signIn = new SignInStandIn();
        using var cloud = new CloudApiStandIn();
        var (services, vm) = await AppHost.StartWithStandInsAsync(signIn, cloud);
        var settings = services.GetRequiredService<LocalSettingsService>();
        vm.EnableCloudSync = true;
        // Tokens that expire within five minutes are refreshed before each call and saved.
        signIn.ExpiresInSeconds = 60;
        cloud.Contacts.Add(new StandInContact { DisplayName = "Ann Lee", Email = "ann@standin.test" });
        await vm.LoginMicrosoftCommand.ExecuteAsync(null);
        var profile = vm.MicrosoftProfiles.Single();
        // The contact sync the sign-in starts has used its token once the contacts are stored.
        await AppHost.Until(async () => (await services.GetRequiredService<CacheService>().GetContactsAsync(profile.Id)).Count > 0);

        settings.Set("PreferredLanguage", "de");
        await vm.SyncSettingsToCloudAsync();
        var pushed = JsonSerializer.Deserialize<Dictionary<string, string>>(cloud.OneDriveSettingsFile!)!;
        Assert.Equal("de", pushed["PreferredLanguage"]);
        // An expiry of 60 seconds falls inside the five-minute window, so a refresh happens. The
        // bearer token the cloud received, and the token the profile row stores encrypted, both
        // equal the latest token.
        Assert.True(signIn.RefreshCount > 0);
        Assert.Equal(signIn.LastAccessToken, cloud.LastBearerToken);
        var saved = (await services.GetRequiredService<CacheService>().GetProfilesAsync()).Single(p => p.Id == profile.Id);
        Assert.Equal(signIn.LastAccessToken, services.GetRequiredService<AuthenticationService>().DecryptToken(saved.EncryptedToken!));

        // Another device changed the settings and its file claims premium: the setting comes down,
        // the licence keys stay as this device has them.
        pushed["PreferredLanguage"] = "fr";
        pushed[LocalSettingsService.PremiumSubscribedKey] = "True";
        pushed[LocalSettingsService.PremiumExpiryKey] = DateTimeOffset.UtcNow.AddYears(50).ToString("o");
        cloud.OneDriveSettingsFile = JsonSerializer.SerializeToUtf8Bytes(pushed);
        // The reload pulls the edited file: PreferredLanguage becomes "fr", while the premium flag
        // and an expiry fifty years out are ignored, and IsPremiumSubscribed stays false.
        await vm.ReloadAppStateAsync(profile);
        Assert.Equal("fr", settings.Get("PreferredLanguage"));
        Assert.NotEqual("True", settings.Get(LocalSettingsService.PremiumSubscribedKey));
        Assert.False(vm.IsPremiumSubscribed);

        // Google Drive: the first push creates the file in the app-data folder and uploads it; a
        // device that has not cached the file id finds it by listing.
        signIn.Email = "google@standin.test";
        await vm.LoginGoogleCommand.ExecuteAsync(null);
        settings.Set("PreferredLanguage", "it");
        await vm.SyncSettingsToCloudAsync();
        Assert.Equal("it", JsonSerializer.Deserialize<Dictionary<string, string>>(cloud.GoogleDriveSettingsFile!)!["PreferredLanguage"]);
        // Without a cached file id the pull has to find the file by listing. The reload replacing
        // the local "es" with the cloud's "it" shows the file was found and read.
        settings.Remove("GoogleDriveFileId");
        settings.Set("PreferredLanguage", "es");
        await vm.ReloadAppStateAsync(vm.GoogleProfiles.Single());
        Assert.Equal("it", settings.Get("PreferredLanguage"));
    }

    /// <summary>
    /// With the mock Store off, every status text reports Trial, a purchase request does not return
    /// Succeeded, and the subscribe command leaves no premium state and no active licences.
    /// </summary>
    [Fact]
    public async Task TheSubscriptionCheckAnswersTrialWithoutTheStore()
    {
        var services = AppHost.Start();
        var vm = services.ViewModel();
        await vm.InitializeGlobalAsync();
        var store = services.GetRequiredService<StoreService>();

        Assert.False(store.IsMockMode);
        await vm.RefreshSubscriptionStateAsync();
        Assert.False(vm.IsPremiumSubscribed);
        Assert.Equal("Trial", vm.SubscriptionStatusText);
        Assert.Equal("Trial", vm.LicenseTypeText);
        // Only the prefix is fixed; the usage figures that follow it are not checked.
        Assert.StartsWith("Trial · ", vm.SubscriptionUsageText);

        // Without the Store a purchase cannot complete and grants nothing.
        var status = await store.RequestSubscriptionPurchaseAsync();
        Assert.NotEqual(Windows.Services.Store.StorePurchaseStatus.Succeeded, status);
        await vm.SubscribePremiumCommand.ExecuteAsync(null);
        await vm.RefreshSubscriptionStateAsync();
        Assert.False(vm.IsPremiumSubscribed);
        Assert.Empty(vm.ActiveLicenses);
    }

    /// <summary>
    /// Writes one photo and one album more than each trial cap, then compares how a trial reload
    /// and a premium reload count them.
    /// </summary>
    [Fact]
    public async Task TrialCapsTheLibraryAt5000PhotosAnd100Albums()
    {
        var services = AppHost.Start();
        var vm = services.ViewModel();
        await vm.InitializeGlobalAsync();
        var cache = services.GetRequiredService<CacheService>();
        var folder = AppHost.NewFolder();
        await cache.InitializeAsync(folder);
        // OverallScore cycles through 0 to 99, and each photo is taken one hour after the one
        // before.
        var photos = Enumerable.Range(0, 5001).Select(i => new PhotoScore
        {
            FilePath = Path.Combine(folder, $"p{i}.jpg"),
            OverallScore = i % 100,
            DateTaken = new DateTime(2024, 1, 1).AddHours(i)
        }).ToList();
        // The write queue is started before the batch is enqueued. FlushAndWaitAsync returns only
        // after the batch is written, so the reload below sees all 5001 rows.
        cache.StartWriteQueue();
        cache.EnqueueSaveBatch(photos);
        await cache.FlushAndWaitAsync();
        // Album i holds photos i*10 to i*10+9, so the 101 albums use photos 0 to 1009. Each
        // album's DateRangeText is the "g" form of its first photo's DateTaken.
        var albums = Enumerable.Range(0, 101).Select(i => new EventAlbum
        {
            Name = $"Event {i}",
            Photos = new ObservableCollection<PhotoScore>(photos.Skip(i * 10).Take(10)),
            DestinationFolderPath = Path.Combine(folder, "Albums", $"Event {i}"),
            DateRangeText = photos[i * 10].DateTaken.ToString("g")
        }).ToList();
        await cache.SaveAlbumsAsync(folder, albums);

        vm.FolderPath = folder;
        await vm.InitialCacheLoadTaskForTests;
        var local = (await cache.GetProfilesAsync()).Single(p => p.Id == 1);
        // Profile id 1 is reloaded with no licence, so both caps apply: 5000 photos and 100
        // albums.
        await vm.ReloadAppStateAsync(local);
        Assert.Equal(5000, vm.TotalPhotos);
        Assert.Equal(100, vm.EventAlbums.Count);

        // A premium licence (here only the test's mock Store grants one) lifts both caps.
        services.GetRequiredService<StoreService>().IsMockMode = true;
        // The same reload, with only the mock mode changed, now returns all 5001 photos and 101
        // albums, so the caps come from the subscription state alone.
        await vm.ReloadAppStateAsync(local);
        Assert.Equal(5001, vm.TotalPhotos);
        Assert.Equal(101, vm.EventAlbums.Count);
    }
}
