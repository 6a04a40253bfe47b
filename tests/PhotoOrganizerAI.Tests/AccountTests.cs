using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.CloudStandIn;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using PhotoOrganizerAI.ViewModels;
using Xunit;

namespace PhotoOrganizerAI.Tests;

public class AccountTests
{
    /// <summary>
    /// The app's container with the sign-in and cloud settings pointing at the stand-ins, set before
    /// the services that read them are built. App registers AuthenticationService with the system
    /// browser, so the view model is built from the container's services with an AuthenticationService
    /// whose browser is the stand-in's.
    /// </summary>
    private static async Task<(IServiceProvider Services, MainViewModel Vm)> StartAsync(SignInStandIn signIn, CloudApiStandIn cloud)
    {
        var services = AppHost.Start();
        var settings = services.GetRequiredService<LocalSettingsService>();
        settings.Set(AuthenticationService.SignInEndpointKey, signIn.BaseAddress);
        settings.Set(AuthenticationService.CloudApiEndpointKey, cloud.BaseAddress);
        settings.Set("GoogleClientId", "test-client");
        settings.Set("MicrosoftClientId", "test-client");
        var auth = new AuthenticationService(services.GetRequiredService<ILogger<AuthenticationService>>(), settings, null, SignInStandIn.OpenAsBrowserAsync);
        var vm = ActivatorUtilities.CreateInstance<MainViewModel>(services, auth);
        await vm.InitializeGlobalAsync();
        return (services, vm);
    }

    [Fact]
    public async Task SignInSavesTheProfileWithItsTokenEncrypted()
    {
        using var signIn = new SignInStandIn();
        using var cloud = new CloudApiStandIn();
        var (services, vm) = await StartAsync(signIn, cloud);

        await vm.LoginGoogleCommand.ExecuteAsync(null);

        var cache = services.GetRequiredService<CacheService>();
        var saved = (await cache.GetProfilesAsync()).Single(p => p.Provider == "Google");
        Assert.Equal(saved.Id, vm.CurrentProfileId);
        Assert.Equal(signIn.Email, saved.Email);
        var token = signIn.LastAccessToken!;
        Assert.DoesNotContain(token, Encoding.UTF8.GetString(saved.EncryptedToken!));
        var auth = new AuthenticationService(services.GetRequiredService<ILogger<AuthenticationService>>(), services.GetRequiredService<LocalSettingsService>());
        Assert.Equal(token, auth.DecryptToken(saved.EncryptedToken!));
        Assert.Contains(vm.GoogleProfiles, p => p.Id == saved.Id && p.IsActive);
    }

    [Fact]
    public async Task ProfilesSwitchSignOutAndRemove()
    {
        using var signIn = new SignInStandIn();
        using var cloud = new CloudApiStandIn();
        var (services, vm) = await StartAsync(signIn, cloud);
        var settings = services.GetRequiredService<LocalSettingsService>();
        var cache = services.GetRequiredService<CacheService>();

        signIn.Email = "google@standin.test";
        await vm.LoginGoogleCommand.ExecuteAsync(null);
        signIn.Email = "microsoft@standin.test";
        await vm.LoginMicrosoftCommand.ExecuteAsync(null);
        var google = vm.GoogleProfiles.Single();
        var microsoft = vm.MicrosoftProfiles.Single();
        Assert.Equal(microsoft.Id, vm.CurrentProfileId);

        await vm.SwitchProfileCommand.ExecuteAsync(google);
        Assert.Equal(google.Id, vm.CurrentProfileId);
        Assert.Equal("google@standin.test", vm.ActiveProfileEmail);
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
        Assert.DoesNotContain(await cache.GetProfilesAsync(), p => p.Id > 1);
    }
}
