/*
 * Hosts the app's main view. It resolves MainViewModel from App.Services, initializes it with this
 * window's dispatcher queue, and hands it to MainViewHost. It also sets up the custom title bar,
 * the window's size and icon, keyboard shortcuts, and theme syncing. Closing is intercepted so the
 * window stays open while albums are saved, the cache is flushed and settings are synced to the
 * cloud, each step with progress shown, before the process exits.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PhotoOrganizerAI.ViewModels;
using WinRT.Interop;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;
using System.Threading.Tasks;
using PhotoOrganizerAI.Services;
using System.IO;

namespace PhotoOrganizerAI.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Nullable because it is resolved with GetService from a possibly null App.Services; every use
    /// goes through ?. so missing logging is silent.
    /// </summary>
    private readonly ILogger<MainWindow>? _logger;

    public MainViewModel ViewModel { get; }

    public MainWindow()
    {
        _logger = App.Services?.GetService<ILogger<MainWindow>>();
        this.InitializeComponent();
        // Unlike the logger, the view model is mandatory: GetRequiredService throws if it is not
        // registered.
        ViewModel = App.Services!.GetRequiredService<MainViewModel>();
        ViewModel.Initialize(this.DispatcherQueue, this);
        MainViewHost.ViewModel = ViewModel;
        
        // Runs after InitializeComponent because it needs AppTitleDragArea from the XAML.
        SetupWindow();

        // Attaches to Content, which exists only after InitializeComponent; if Content is not a
        // UIElement, no shortcuts are registered.
        SetupKeyboardHandling();
        HookInstantExit();

        // Sincronizar tema con ViewModels
        ViewModel.ThemeChanged += (_, theme) =>
        {
            ApplyTheme(theme);
        };

        // Aplicar tema inicial
        ApplyTheme(ViewModel.AppTheme);
    }

    private void ApplyTheme(string themeStr)
    {
        // Matching is exact and case-sensitive, so "dark" or an empty string falls to Default and
        // the window follows the system theme.
        ElementTheme theme = themeStr switch
        {
            "Light" => ElementTheme.Light,
            "Dark"  => ElementTheme.Dark,
            _       => ElementTheme.Default
        };

        // Aplicar tema a todos los elementos de la ventana
        if (Content is FrameworkElement root)
        {
            root.RequestedTheme = theme;
        }

        // Ajustar SystemBackdrop (Toggle null required to force update)
        this.SystemBackdrop = null;
        this.SystemBackdrop = new MicaBackdrop { Kind = Microsoft.UI.Composition.SystemBackdrops.MicaKind.BaseAlt };

        // Aplicar colores reactivos de los botones de la barra de título
        var appWindowTheme = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(WinRT.Interop.WindowNative.GetWindowHandle(this)));
        // Caption button colors are set by hand because the content extends into the title bar;
        // hover backgrounds are grey 45,45,45 on dark and 230,230,230 on light.
        if (appWindowTheme.TitleBar != null)
        {
            if (theme == ElementTheme.Dark)
            {
                appWindowTheme.TitleBar.ButtonForegroundColor = Microsoft.UI.Colors.White;
                appWindowTheme.TitleBar.ButtonHoverForegroundColor = Microsoft.UI.Colors.White;
                appWindowTheme.TitleBar.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(255, 45, 45, 45);
            }
            else if (theme == ElementTheme.Light)
            {
                appWindowTheme.TitleBar.ButtonForegroundColor = Microsoft.UI.Colors.Black;
                appWindowTheme.TitleBar.ButtonHoverForegroundColor = Microsoft.UI.Colors.Black;
                appWindowTheme.TitleBar.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(255, 230, 230, 230);
            }
            else
            {
                // Default / Follow system
                appWindowTheme.TitleBar.ButtonForegroundColor = null;
                // Null clears the custom colors so the title bar uses its default colors again for
                // the Default theme.
                appWindowTheme.TitleBar.ButtonHoverForegroundColor = null;
                appWindowTheme.TitleBar.ButtonHoverBackgroundColor = null;
            }
        }
    }

    /// <summary>
    /// The close button does not close the window directly. The Closing handler cancels the close,
    /// runs the shutdown steps in order, and then ends the process itself.
    /// </summary>
    private void HookInstantExit()
    {
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd);
        var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(windowId);

        appWindow.Closing += async (sender, args) =>
        {
            // Must be set before the first await; once the async lambda yields, the Closing event
            // has already returned and a later Cancel would be ignored.
            args.Cancel = true; // Cancel the close event immediately
            
            // Mostrar dialog de guardado
            ViewModel.BeginProgress("Saving State", "Saving albums...", true);
            
            // Esperamos un momento para que el usuario vea el dialog
            await Task.Delay(100);

            // 1. Guardar álbumes (lo más importante si el PC se apaga)
            try
            {
                // Each step catches and logs its own failure, so a failed album save still lets
                // the flush and the cloud sync run.
                await Task.Run(() => ViewModel.ForceSaveAlbumsAsync());
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "ForceSaveAlbums failed");
            }

            // 2. Flush database
            this.DispatcherQueue.TryEnqueue(() => ViewModel.UpdateProgress(30, "Flushing database...", ""));
            try
            {
                await Task.Run(() => ViewModel.FlushCacheAsync());
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "FlushCache failed");
            }

            // 3. Sync settings to cloud
            this.DispatcherQueue.TryEnqueue(() => ViewModel.UpdateProgress(70, "Syncing settings to cloud...", ""));
            try
            {
                // The 3-second token bounds only the wait: WaitAsync throws after 3 s while the
                // sync delegate receives no token and is not cancelled. For example, a sync taking
                // 5 s is abandoned at 3 s and logged at debug level.
                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(3)))
                {
                    await Task.Run(ViewModel.SyncSettingsToCloudAsync, cts.Token).WaitAsync(cts.Token);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "Shutdown cloud settings sync completed/aborted");
            }

            // 4. Cleanup ViewModels and timers
            this.DispatcherQueue.TryEnqueue(() => ViewModel.UpdateProgress(100, "Done.", ""));
            // Runs only after the save, flush and sync steps, so the view models are still alive
            // while those steps run.
            MainViewHost.Cleanup();

            // Pequeña pausa tras terminar para que se lea "Done."
            await Task.Delay(150);

            Microsoft.UI.Xaml.Application.Current.Exit();
            // Ends the process with exit code 0 right after asking the XAML application to exit,
            // regardless of any work still pending.
            Environment.Exit(0);
        };
    }

    private void SetupWindow()
    {
        this.ExtendsContentIntoTitleBar = true;
        this.SetTitleBar(AppTitleDragArea);

        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd);
        var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(windowId);
        // The size (1280×860) and position (100,60) are fixed values applied on every launch.
        appWindow.Resize(new Windows.Graphics.SizeInt32(1280, 860));
        appWindow.Move(new Windows.Graphics.PointInt32(100, 60));

        try
        {
            var icoPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "photos-organizer-icon.ico");
            // The icon is optional: it is set only if the file exists, and any exception is logged
            // without blocking startup.
            if (System.IO.File.Exists(icoPath)) appWindow.SetIcon(icoPath);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "MainWindow SetIcon failed");
        }

        this.Title = "Photo Organizer AI";
    }

    /// <summary>
    /// Every value falls back when ViewModel is null, for example face detection true and threshold
    /// 0.36. XamlRoot is set because a ContentDialog in WinUI needs one to be shown.
    /// </summary>
    private async void AppTitleButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new AboutDialog(
            ViewModel?.SubscriptionStatusText ?? "Unknown",
            ViewModel?.PremiumDaysRemainingText ?? string.Empty,
            ViewModel?.LicenseTypeText ?? string.Empty,
            ViewModel?.ActiveLicenses ?? Array.Empty<LicenseInfo>(),
            ViewModel?.ActiveProfileName ?? string.Empty,
            ViewModel?.ActiveProfileEmail ?? string.Empty,
            ViewModel?.TotalPhotosCount ?? 0,
            ViewModel?.TotalPeople ?? 0,
            ViewModel?.TotalAlbumsCount ?? 0,
            ViewModel?.TotalPhotosWithLocation ?? 0,
            ViewModel?.FolderPath ?? string.Empty,
            ViewModel?.CurrentDatabaseName ?? string.Empty,
            ViewModel?.EnableFaceDetection ?? true,
            ViewModel?.FaceMatchThreshold ?? 0.36)
        {
            XamlRoot = (Content as FrameworkElement)?.XamlRoot ?? AppTitleButton.XamlRoot
        };
        await dialog.ShowAsync();
    }

    private void SetupKeyboardHandling()
    {
        if (Content is UIElement content)
        {
            content.KeyDown += async (_, e) =>
            {
                // Ctrl is read from the current keyboard state, not from the event. Shift and Alt
                // are ignored, so Ctrl+Shift+A still matches "Ctrl+A".
                var ctrlPressed = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down);

                // Examples: A alone gives "A" (no case), Ctrl with A gives "Ctrl+A", and Ctrl with
                // Delete gives "Ctrl+Delete", which matches no case.
                var keyCombination = e.Key.ToString();
                if (ctrlPressed) keyCombination = $"Ctrl+{e.Key}";

                switch (keyCombination)
                {
                    case "Delete":
                        // Delete does nothing without a selection and never marks the key as
                        // handled.
                        if (ViewModel.HasSelection)
                        {
                            await ViewModel.DeleteSelectedCommand.ExecuteAsync(null);
                        }
                        break;
                    case "Ctrl+A":
                        // Don't intercept Ctrl+A when a TextBox has focus (file rename/copy dialog).
                        // Let it bubble to the TextBox's native select-all.
                        if (Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement() is TextBox)
                            break;
                        ViewModel.SelectAllCommand.Execute(null);
                        // Only Ctrl+A marks the event handled. The other cases leave it unhandled,
                        // and setting it after an await in this async void handler would come too
                        // late for routing.
                        e.Handled = true;
                        break;
                    case "Ctrl+D":
                        ViewModel.SelectNoneCommand.Execute(null);
                        break;
                    // Unlike Ctrl+A, the arrow cases do not check which element has focus.
                    case "Right":
                        ViewModel.NextPageCommand.Execute(null);
                        break;
                    case "Left":
                        ViewModel.PrevPageCommand.Execute(null);
                        break;
                    case "F5":
                        // The scan is awaited inside the handler, so a second F5 can start before
                        // the first scan finishes, as allowed by the command.
                        await ViewModel.ScanCommand.ExecuteAsync(null);
                        break;
                }
            };
        }
    }
}
