using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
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

    public static MainViewModel ViewModel(this IServiceProvider services) => services.GetRequiredService<MainViewModel>();

    /// <summary>A new empty folder for the photos a test writes.</summary>
    public static string NewFolder(string name = "photos")
    {
        var dir = Path.Combine(Path.GetTempPath(), "poai-tests", Guid.NewGuid().ToString("N"), name);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
