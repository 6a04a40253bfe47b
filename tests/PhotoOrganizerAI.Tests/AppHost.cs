using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OpenCvSharp;
using PhotoOrganizerAI.CloudStandIn;
using PhotoOrganizerAI.Services;
using PhotoOrganizerAI.ViewModels;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PhotoOrganizerAI.Tests;

/// <summary>
/// The program's own wiring (App.ConfigureServices) over a fresh app-data folder, as App's constructor builds it.
/// </summary>
internal static class AppHost
{
    [ModuleInitializer]
    internal static void UseTemporaryAppData() => NewAppData();

    /// <summary>Points LocalApplicationData (XDG_DATA_HOME on Linux) at a new empty folder.</summary>
    public static string NewAppData()
    {
        var dir = Path.Combine(Path.GetTempPath(), "poai-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        return dir;
    }

    /// <summary>A new container in a new app-data folder, published as App.Services like App does.</summary>
    public static IServiceProvider Start()
    {
        NewAppData();
        var services = App.ConfigureServices();
        typeof(App).GetProperty(nameof(App.Services))!.SetValue(null, services);
        return services;
    }

    /// <summary>
    /// Start() with the sign-in and cloud settings pointing at the stand-ins, set before the services that read them are
    /// built. App registers AuthenticationService with the system browser, so the view model is built from the container's
    /// services with an AuthenticationService whose browser is the stand-in's.
    /// </summary>
    public static async Task<(IServiceProvider Services, MainViewModel Vm)> StartWithStandInsAsync(SignInStandIn signIn, CloudApiStandIn cloud)
    {
        var services = Start();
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

    public static MainViewModel ViewModel(this IServiceProvider services) => services.GetRequiredService<MainViewModel>();

    /// <summary>A new empty folder for the photos a test writes.</summary>
    public static string NewFolder(string name = "photos")
    {
        var dir = Path.Combine(Path.GetTempPath(), "poai-tests", Guid.NewGuid().ToString("N"), name);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Writes coloured rectangles drawn from a seed: one seed is one picture; size and blur make other copies of it.</summary>
    public static string WriteImage(string dir, string name, int seed, int size = 96, int blur = 0)
    {
        var rng = new Random(seed);
        using var m = new Mat(size, size, MatType.CV_8UC3, Scalar.All(0));
        for (int i = 0; i < 6; i++)
            Cv2.Rectangle(m, new Rect(rng.Next(size / 2), rng.Next(size / 2), size / 4 + rng.Next(size / 2), size / 4 + rng.Next(size / 2)),
                new Scalar(rng.Next(256), rng.Next(256), rng.Next(256)), -1);
        if (blur > 0) Cv2.GaussianBlur(m, m, new Size(blur, blur), 0);
        var path = Path.Combine(dir, name);
        Cv2.ImWrite(path, m);
        return path;
    }

    /// <summary>Waits up to five seconds for what the program finishes in the background, then asserts it.</summary>
    public static Task Until(Func<bool> condition) => Until(() => Task.FromResult(condition()));

    public static async Task Until(Func<Task<bool>> condition)
    {
        for (int i = 0; i < 500 && !await condition(); i++) await Task.Delay(10);
        Assert.True(await condition());
    }
}
