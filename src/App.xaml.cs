using System;
using System.IO;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PhotoOrganizerAI.Logging;
using PhotoOrganizerAI.Services;
using PhotoOrganizerAI.ViewModels;
using PhotoOrganizerAI.Views;

namespace PhotoOrganizerAI;

public partial class App : Application
{
    /// <summary>
    /// Null until OnLaunched creates the main window, and it stays null when the OS check fails.
    /// </summary>
    public static Window? MainWindow { get; private set; }

    /// <summary>
    /// Static convenience accessor for ILogger resolved from the root service provider.
    /// Returns null safe when Services has not yet been initialized (pre-launch).
    /// </summary>
    public static Microsoft.Extensions.Logging.ILogger? Logger
        => Services?.GetService<Microsoft.Extensions.Logging.ILogger<App>>();

    // Reentrancy guard — prevents recursion if Logger itself throws inside the handler
    private static readonly ThreadLocal<bool> _isLoggingException = new(() => false);

    public App()
    {
        // Services is assigned before any handler is attached. Exceptions raised before that point
        // resolve no logger, and only CrashLogger sees them.
        this.InitializeComponent();

        // Must run before ConfigureServices()
        ProgramInitializer.Initialize();

        // Initialize has already run by this point, so anything it tries to log goes through
        // App.Logger while Services is still null.
        Services = ConfigureServices();

        // 1. Catch UI thread exceptions
        this.UnhandledException += App_UnhandledException;

        // 2. Catch background thread exceptions (domain-wide)
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

        // 3. Catch async task exceptions
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

        // 4. Trace selected first-chance exceptions
        AppDomain.CurrentDomain.FirstChanceException += CurrentDomain_FirstChanceException;
    }

    private void App_UnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        // This is a per-thread flag, so an exception raised while this thread is already logging
        // is dropped rather than re-entering. Other threads still log on their own.
        if (_isLoggingException.Value) return;

        try
        {
            _isLoggingException.Value = true;

            // Step 1 — log synchronously
            var logger = Services?.GetService(typeof(ILogger<App>)) as ILogger;
            logger?.LogError(e.Exception, "Unhandled UI exception: {Message}", e.Exception?.Message);
            // The null-forgiving operator only silences the compiler. The exception from the event
            // args is passed as is.
            Logging.CrashLogger.Write(e.Exception!, "UI UnhandledException");

            // Step 2 — let fatal exceptions through, mark the rest handled
            if (e.Exception is not (System.OutOfMemoryException or System.AccessViolationException))
            {
                // OutOfMemoryException and AccessViolationException stay unhandled, so the process
                // still terminates. Every other exception is swallowed and the app keeps running.
                e.Handled = true;
            }

            // Step 3 — async dialog, never blocks
            var dispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
            // The dialog is queued rather than shown here, so the handler returns first. The
            // lambda captures e and logger and runs after the finally block has cleared the guard.
            // If this thread has no dispatcher queue, no dialog is shown.
            dispatcherQueue?.TryEnqueue(() =>
            {
                try
                {
                    // MainWindow is null before OnLaunched and on the unsupported-OS path, so
                    // nothing is shown in those cases.
                    if (MainWindow?.Content?.XamlRoot != null)
                    {
                        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
                        {
                            Title   = "Unexpected Error",
                            Content = e.Exception?.Message ?? "An unexpected application error occurred.",
                            CloseButtonText = "Close",
                            XamlRoot = MainWindow.Content.XamlRoot
                        };
                        _ = dialog.ShowAsync();
                    }
                }
                catch (Exception innerEx)
                {
                    logger?.LogWarning(innerEx, "Unhandled exception dialog display failed");
                }
            });
        }
        catch (Exception logEx)
        {
            Logging.CrashLogger.Write(logEx, "App_UnhandledException_Failure");
        }
        finally
        {
            _isLoggingException.Value = false;
        }
    }

    private void CurrentDomain_UnhandledException(object sender, System.UnhandledExceptionEventArgs e)
    {
        if (_isLoggingException.Value) return;

        try
        {
            _isLoggingException.Value = true;
            // ExceptionObject can be a non-Exception object. In that case ex is null and only the
            // message and flag are logged.
            var ex = e.ExceptionObject as Exception;
            var logger = Services?.GetService(typeof(ILogger<App>)) as ILogger;
            logger?.LogCritical(ex, "[FATAL] Unhandled domain exception — process is terminating: {IsTerminating}", e.IsTerminating);
            // This writes through CrashLogger as well as ILogger, so a record exists even when
            // Services was never built.
            Logging.CrashLogger.WriteFatal(ex, "Domain UnhandledException", e.IsTerminating);
        }
        catch (Exception logEx)
        {
            // Secondary safety — CrashLogger is dependency-free (no DI needed)
            Logging.CrashLogger.WriteFatal(logEx, "Domain_UnhandledException_Failure", true);
        }
        finally
        {
            _isLoggingException.Value = false;
        }
    }

    private void TaskScheduler_UnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
    {
        if (_isLoggingException.Value) return;

        try
        {
            _isLoggingException.Value = true;
            var logger = Services?.GetService(typeof(ILogger<App>)) as ILogger;
            logger?.LogError(e.Exception, "Unobserved background task exception: {Message}", e.Exception?.Message);
            Logging.CrashLogger.Write(e.Exception, "TaskScheduler UnobservedTaskException");
            // Marking the exception observed stops it from being escalated when the faulted task
            // is finalized.
            e.SetObserved();
        }
        catch (Exception logEx)
        {
            Logging.CrashLogger.Write(logEx, "TaskScheduler_UnobservedTaskException_Failure");
        }
        finally
        {
            _isLoggingException.Value = false;
        }
    }

    private void CurrentDomain_FirstChanceException(object? sender, System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs e)
    {
        // First-chance fires for every throw, including ones that are caught later. The guard also
        // keeps exceptions thrown by the logging below from re-triggering this handler.
        if (_isLoggingException.Value) return;

        // Skip expected, non-actionable exceptions
        if (e.Exception is OperationCanceledException or System.Threading.ThreadAbortException) return;

        // WinRT error code that is normal at startup — not actionable:
        //   0x80073D54 = Package.Current not available (unpackaged / sideloaded app)
        if (e.Exception.HResult == unchecked((int)0x80073D54)) return;

        // Socket-level I/O: expected noise when browser tabs close connections abruptly.
        // Covers both bare SocketException and IOException wrapping one as inner exception.
        if (e.Exception is System.IO.IOException ioe &&
            ioe.InnerException is System.Net.Sockets.SocketException) return;
        if (e.Exception is System.Net.Sockets.SocketException) return;

        // ObjectName is matched by substring, and a null ObjectName never matches, so only
        // disposal of these listener types is skipped.
        if (e.Exception is ObjectDisposedException ode && (ode.ObjectName?.Contains("HttpRequestQueue") == true || ode.ObjectName?.Contains("HttpListener") == true)) return;

        try
        {
            _isLoggingException.Value = true;

            // Critical system exceptions worth tracing
            if (e.Exception is NullReferenceException or AccessViolationException or
                System.Runtime.InteropServices.SEHException or OutOfMemoryException or
                StackOverflowException ||
                (e.Exception is InvalidOperationException && !e.Exception.Message.Contains("Package.Current")))
            {
                var logger = Services?.GetService(typeof(ILogger<App>)) as ILogger;
                logger?.LogWarning(e.Exception, "[FirstChance] {ExType} on thread '{Thread}'",
                    e.Exception.GetType().Name, System.Threading.Thread.CurrentThread.Name ?? System.Threading.Thread.CurrentThread.ManagedThreadId.ToString());
                Logging.CrashLogger.Write(e.Exception, "FirstChance:" + e.Exception.GetType().Name);
            }
        }
        catch (Exception logEx)
        {
            Logging.CrashLogger.Write(logEx, "CurrentDomain_FirstChanceException_Failure");
        }
        finally
        {
            _isLoggingException.Value = false;
        }
    }

    /// <summary>
    /// Null until the constructor builds the provider. Every reader checks for null, because
    /// handlers and Initialize can run earlier.
    /// </summary>
    public static IServiceProvider? Services { get; private set; } = null;

    internal static IServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();

        // Logging
        services.AddLogging(builder =>
        {
            builder.SetMinimumLevel(LogLevel.Information);
            builder.AddProfileFileLogger();
        });

        // Core Services
        // A settings folder the user chose (SettingsStore) overrides the default settings file.
        services.AddSingleton(sp => new LocalSettingsService(sp.GetRequiredService<ILogger<LocalSettingsService>>(), SettingsStore.Instance.CustomSettingsPath));
        // Every service is a singleton, so one instance is shared for the process lifetime.
        services.AddSingleton<GpuAccelerationService>();
        services.AddSingleton<IHardwareClassificationService, HardwareClassificationService>();
        services.AddSingleton<CacheService>();
        services.AddSingleton<SceneClassifierService>();
        services.AddSingleton<MultimodalVisionService>();
        services.AddSingleton<FaceRecognitionService>();
        services.AddSingleton<ImageAnalysisService>();
        services.AddSingleton<ThumbnailService>();
        services.AddSingleton<ScanService>();
        services.AddSingleton<StoreService>();
        services.AddSingleton<GeoSpatialService>();
        services.AddSingleton<LocationService>();
        services.AddSingleton<ExifWriterService>();
        services.AddSingleton<ActivityLogService>();
        services.AddSingleton<IInputService, InputService>();
        services.AddSingleton<AuthenticationService>();
        services.AddSingleton<CloudSyncService>();
        services.AddSingleton<ContactSyncService>();

        // ViewModels
        services.AddSingleton<MainViewModel>();

        // Singletons are constructed on first resolve, not here, so a failing constructor surfaces
        // at its first use.
        return services.BuildServiceProvider();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Windows 11+ Guard: 21H2 is Build 22000.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
        {
            var logger = Services?.GetService(typeof(ILogger<App>)) as ILogger;
            logger?.LogCritical("Photo Organizer AI requires Windows 11 (Build 22000 or higher). Current OS build: {Build}", Environment.OSVersion.Version.Build);

            // Create an incompatible OS notification window
            var unsupportedWindow = new Window();

            // Colors are given as alpha, red, green, blue, with alpha 255 meaning fully opaque.
            var rootGrid = new Grid { Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 32, 32, 32)) };
            var stackPanel = new StackPanel
            {
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
                VerticalAlignment   = Microsoft.UI.Xaml.VerticalAlignment.Center,
                Spacing             = 16,
                MaxWidth            = 460
            };

            stackPanel.Children.Add(new Microsoft.UI.Xaml.Controls.FontIcon
            {
                Glyph      = "\uE7BA",
                FontSize   = 48,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 185, 0))
            });

            stackPanel.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text                = "Windows 11 Required",
                FontSize            = 20,
                FontWeight          = Microsoft.UI.Text.FontWeights.Bold,
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
                Foreground          = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255))
            });

            stackPanel.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text       = $"Photo Organizer AI is designed exclusively for Windows 11 (Build 22000 or higher).\n\n" +
                             $"Your current operating system build is {Environment.OSVersion.Version.Build} (Windows 10). " +
                             $"Please upgrade to Windows 11 to run this application.",
                FontSize   = 13,
                TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 204, 204, 204))
            });

            var exitButton = new Microsoft.UI.Xaml.Controls.Button
            {
                Content             = "Exit Application",
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
                Padding             = new Microsoft.UI.Xaml.Thickness(16, 8, 16, 8)
            };
            // Exits the process directly, because no other window or service is open on this path.
            exitButton.Click += (s, e) => Environment.Exit(0);

            stackPanel.Children.Add(exitButton);
            rootGrid.Children.Add(stackPanel);
            unsupportedWindow.Content = rootGrid;
            unsupportedWindow.Title = "Photo Organizer AI - Windows 11 Required";
            unsupportedWindow.Activate();
            // Returns without creating MainWindow, so MainWindow stays null for the rest of the
            // run.
            return;
        }

        // The splash shows while the main window and its view model are built.
        var splash = new SplashWindow();
        splash.Activate();

        MainWindow = new MainWindow();

        // Maximize the main window when it uses an overlapped presenter
        var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(
            Win32Interop.GetWindowIdFromWindow(WinRT.Interop.WindowNative.GetWindowHandle(MainWindow)));

        // Only an overlapped presenter can be maximized. Any other presenter leaves the window at
        // its default size.
        if (appWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
        {
            presenter.Maximize();
        }

        MainWindow.Activate();
        splash.Close();
    }
}

public static class ProgramInitializer
{
    // Guard against double initialization
    private static bool s_initialized = false;

    /// <summary>
    /// Sets up the process-level WinAppSDK bootstrap, COM wrappers, and dispatcher context.
    /// This method is idempotent.
    /// </summary>
    public static void Initialize()
    {
        if (s_initialized) return;
        // The flag is set before the work starts, so a failure partway through is not retried on a
        // later call.
        s_initialized = true;

        // Generate the .ico from the PNG when it is missing
        EnsureIconFile();

        // Register COM wrappers and set up the dispatcher context
        WinRT.ComWrappersSupport.InitializeComWrappers();
        // This is null on a thread without a dispatcher queue. In that case the current
        // synchronization context is left unchanged.
        var dispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        if (dispatcherQueue != null)
        {
            System.Threading.SynchronizationContext.SetSynchronizationContext(new Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(dispatcherQueue));
        }
    }

    /// <summary>
    /// Ensures the .ico file exists alongside the PNG.
    /// </summary>
    private static void EnsureIconFile()
    {
        try
        {
            var baseDir = AppContext.BaseDirectory;

            // Locate PNG relative to the app — falls back to the project root
            var pngPath = Path.Combine(baseDir, "Assets", "photos-organizer-icon.png");
            var icoPath = Path.Combine(baseDir, "Assets", "photos-organizer-icon.ico");

            // Walk up to project root (contains PhotoOrganizerAI.csproj)
            string? projectRoot = baseDir;
            // Climbs parent directories until the csproj is found. At the filesystem root
            // GetDirectoryName returns null, which stops the loop with no project root.
            while (projectRoot != null && !File.Exists(Path.Combine(projectRoot, "PhotoOrganizerAI.csproj")))
                projectRoot = Path.GetDirectoryName(projectRoot);

            // The PNG is only copied from the project tree when the output folder lacks it. An
            // existing output copy is never refreshed.
            if (projectRoot != null && !File.Exists(pngPath))
            {
                var rootPngPath = Path.Combine(projectRoot, "Assets", "photos-organizer-icon.png");
                if (File.Exists(rootPngPath))
                {
                    Directory.CreateDirectory(Path.Combine(baseDir, "Assets"));
                    File.Copy(rootPngPath, pngPath, overwrite: true);
                }
            }

            // Generate .ico from PNG (single entry PNG-in-ICON)
            if (File.Exists(pngPath) && !File.Exists(icoPath))
            {
                ConvertPngToIco(pngPath, icoPath);
            }

            // Also copy the .ico into the project's Assets and VisualAssets folders
            if (projectRoot != null)
            {
                var rootIco = Path.Combine(projectRoot, "Assets", "photos-organizer-icon.ico");
                var visualAssetsIco = Path.Combine(projectRoot, "VisualAssets", "photos-organizer-icon.ico");
                // Each project copy is made only when the target is absent, so existing project
                // icons are left untouched.
                if (File.Exists(icoPath) && !File.Exists(rootIco))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(rootIco)!);
                    File.Copy(icoPath, rootIco, overwrite: true);
                }
                if (File.Exists(icoPath) && !File.Exists(visualAssetsIco))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(visualAssetsIco)!);
                    File.Copy(icoPath, visualAssetsIco, overwrite: true);
                }
            }
        }
        catch (Exception ex)
        {
            // All errors are swallowed so that icon problems never stop startup.
            App.Logger?.LogWarning(ex, "Failed to generate .ico from .png");
        }
    }

    /// <summary>
    /// Convert a PNG file to a minimal single-entry ICO (PNG embedded in ICONDIR).
    /// </summary>
    private static void ConvertPngToIco(string pngPath, string icoPath)
    {
        var pngBytes = File.ReadAllBytes(pngPath);

        // Read PNG dimensions from IHDR chunk (bytes 16-23)
        var width  = pngBytes.Length >= 24 ? (pngBytes[16] << 24 | pngBytes[17] << 16 | pngBytes[18] << 8 | pngBytes[19]) : 0;
        var height = pngBytes.Length >= 24 ? (pngBytes[20] << 24 | pngBytes[21] << 16 | pngBytes[22] << 8 | pngBytes[23]) : 0;

        // ICONDIR (6 bytes)
        // bytes 0-1: reserved (0)
        // bytes 2-3: type (1 = icon)
        // bytes 4-5: count (1 image)

        // ICONDIRENTRY (16 bytes)
        // byte 0: width (0 = 256 or use actual if <256)
        // byte 1: height
        // byte 2: color count (0 = 256)
        // byte 3: reserved (0)
        // bytes 4-5: planes (1)
        // bytes 6-7: bit depth (32)
        // bytes 8-11: size of image data
        // bytes 12-15: offset to image data

        // ICONDIR: 6 bytes
        // ICONDIRENTRY: 16 bytes
        // Image data starts at offset 22

        using var fs = new FileStream(icoPath, FileMode.Create, FileAccess.Write, FileShare.None);
        using var bw = new BinaryWriter(fs);

        // ICONDIR
        bw.Write((ushort)0);         // reserved
        bw.Write((ushort)1);         // type = icon
        bw.Write((ushort)1);         // count = 1

        // ICONDIRENTRY
        bw.Write((byte)(width >= 256 ? 0 : width));    // width
        bw.Write((byte)(height >= 256 ? 0 : height));   // height
        bw.Write((byte)0);           // color count
        bw.Write((byte)0);           // reserved
        bw.Write((ushort)1);         // planes
        bw.Write((ushort)32);        // bit depth
        // The size is the whole PNG file, because the image data is the PNG bytes embedded
        // unchanged.
        bw.Write((uint)pngBytes.Length);  // size of image
        // Data follows the 6-byte ICONDIR and one 16-byte entry, so it starts at 22. Adding a
        // second entry would move this offset.
        bw.Write((uint)22);          // offset (6 + 16 = 22)

        // PNG data
        bw.Write(pngBytes);
    }
}
