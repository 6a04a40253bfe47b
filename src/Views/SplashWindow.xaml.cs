using System;
using System.IO;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

namespace PhotoOrganizerAI.Views;

public sealed partial class SplashWindow : Window
{
    private static readonly ILogger? _logger = App.Services?.GetService(typeof(ILogger<SplashWindow>)) as ILogger;

    public SplashWindow()
    {
        InitializeComponent();

        // v8.1.5: Splash is display-only, no title bar.
        // App icon is set via AppWindow.SetIcon with ICO file.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(null);

        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        var appWindowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd);
        var appWindow = AppWindow.GetFromWindowId(appWindowId);

        if (appWindow is not null)
        {
            if (appWindow.Presenter is OverlappedPresenter presenter)
            {
                // Removing the border and title bar together with the flags below makes the splash
                // fixed and always on top.
                presenter.SetBorderAndTitleBar(hasBorder: false, hasTitleBar: false);
                presenter.IsResizable = false;
                presenter.IsMaximizable = false;
                presenter.IsMinimizable = false;
                presenter.IsAlwaysOnTop = true;
            }

            // Size the window to match the splash image's native aspect ratio.
            // Read PNG header to get actual pixel dimensions, then scale down
            // while preserving proportions. Never upscale.
            int splashWidth = 700;
            int splashHeight = 700;
            try
            {
                var splashPath = Path.Combine(AppContext.BaseDirectory, "Assets", "splash-screen.png");
                if (File.Exists(splashPath))
                {
                    var size = GetPngDimensions(splashPath);
                    if (size.HasValue)
                    {
                        int imgW = size.Value.Width;
                        int imgH = size.Value.Height;
                        // A zero height gives an infinite or NaN aspect, and the sizing below then
                        // produces unusable values. Only an exception reaching the catch falls
                        // back to the defaults.
                        double imgAspect = (double)imgW / imgH;

                        // Cap at 40% of work area
                        var da = DisplayArea.GetFromWindowId(appWindowId, DisplayAreaFallback.Primary);
                        // The cap is 40% of the work area but never more than 600 px. On a
                        // 1920x1040 work area that gives maxW = 600 and maxH = 416.
                        int maxW = da is not null
                            ? Math.Min((int)(da.WorkArea.Width * 0.40), 600)
                            : 600;
                        int maxH = da is not null
                            ? Math.Min((int)(da.WorkArea.Height * 0.40), 600)
                            : 600;

                        // Fit image within max bounds preserving aspect ratio
                        if (imgAspect >= 1.0)
                        {
                            // Landscape or square: width is the limiting dimension
                            splashWidth = Math.Min(imgW, maxW);
                            // Example: a 1200x800 image with maxW 600 and maxH 416 becomes
                            // 600x400. A 300x200 image stays 300x200, because Min never scales up.
                            splashHeight = (int)Math.Round(splashWidth / imgAspect);
                            // A wide cap can still produce a height above maxH on short screens,
                            // so height is clamped and width recomputed to keep the ratio.
                            if (splashHeight > maxH)
                            {
                                splashHeight = maxH;
                                splashWidth = (int)Math.Round(splashHeight * imgAspect);
                            }
                        }
                        else
                        {
                            // Portrait: height is the limiting dimension
                            splashHeight = Math.Min(imgH, maxH);
                            splashWidth = (int)Math.Round(splashHeight * imgAspect);
                            // Mirror of the landscape case: a narrow work area can push the width
                            // past maxW.
                            if (splashWidth > maxW)
                            {
                                splashWidth = maxW;
                                splashHeight = (int)Math.Round(splashWidth / imgAspect);
                            }
                        }
                    }
                }
            }
            catch (Exception sizeEx) { _logger?.LogDebug(sizeEx, "Splash image size determination failed, using defaults"); }

            // This runs even when the PNG read fails, so the window always gets a size: the fitted
            // one or 700x700.
            appWindow.Resize(new Windows.Graphics.SizeInt32(splashWidth, splashHeight));

            // Center on primary monitor work area.
            var centerDisplay = DisplayArea.GetFromWindowId(appWindowId, DisplayAreaFallback.Primary);
            if (centerDisplay is not null)
            {
                var workArea = centerDisplay.WorkArea;
                // Centering uses the splash size computed above rather than re-reading the window
                // size. The display is fetched again because the earlier lookup only happens when
                // the image parses.
                appWindow.Move(new Windows.Graphics.PointInt32(
                    workArea.X + (workArea.Width - splashWidth) / 2,
                    workArea.Y + (workArea.Height - splashHeight) / 2));
            }

            // App icon (.ico file) for the taskbar
            try
            {
                var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "photos-organizer-icon.ico");
                // A missing icon file is skipped silently. Only SetIcon errors are logged, and
                // they never abort construction.
                if (File.Exists(iconPath)) appWindow.SetIcon(iconPath);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "SplashWindow SetIcon failed");
            }
        }
    }

    /// <summary>
    /// Read width and height from a PNG file by parsing the IHDR chunk.
    /// Returns null if the file is not a valid PNG.
    /// </summary>
    private static (int Width, int Height)? GetPngDimensions(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // PNG header: 8 bytes signature + IHDR chunk (4 len + 4 type + 13 data)
            // IHDR data: width (4 bytes, big-endian) + height (4 bytes, big-endian) starting at offset 16
            var header = new byte[24];
            // Checks only the first four signature bytes and takes the IHDR chunk at its fixed
            // position, without checking the chunk type or length. Width and height come from
            // bytes 16-23. A short read or a non-PNG file returns null, so the caller keeps the
            // 700x700 default.
            if (fs.Read(header, 0, 24) == 24 &&
                header[0] == 0x89 && header[1] == 0x50 && header[2] == 0x4E && header[3] == 0x47) // PNG magic
            {
                // PNG stores these big-endian. Because of the shift by 24, a high bit set in byte
                // 16 produces a negative int.
                int width = (header[16] << 24) | (header[17] << 16) | (header[18] << 8) | header[19];
                int height = (header[20] << 24) | (header[21] << 16) | (header[22] << 8) | header[23];
                return (width, height);
            }
        }
        catch (Exception ex) { _logger?.LogDebug(ex, "PNG dimension parse error for '{Path}'", path); }
        return null;
    }
}
