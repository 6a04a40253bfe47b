/*
 * Opens folders and files for the user and refreshes face suggestions. To launch the duplicates
 * analyzer, a starting folder is resolved from remembered paths, with a folder picker as the last
 * resort, and then handed to OpenClusteredDuplicatesDialogAsync. The settings and AppData helpers
 * pass a path to the Windows launcher. Each method catches and logs its own exceptions instead of
 * rethrowing.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;

namespace PhotoOrganizerAI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private async Task SelectClusteredDuplicatesTargetAsync()
    {
        try
        {
            // The folder is chosen in this order: the normalized target path, then the last
            // audited folder, then FolderPath, each used only if it names an existing directory.
            string sourceFolder = NormalizePathOrUrl(ClusteredDuplicatesTargetPath);
            if (string.IsNullOrWhiteSpace(sourceFolder) || !Directory.Exists(sourceFolder))
            {
                sourceFolder = LastAuditedFolderPath;
            }

            if (string.IsNullOrWhiteSpace(sourceFolder) || !Directory.Exists(sourceFolder))
            {
                sourceFolder = FolderPath;
            }

            if (string.IsNullOrWhiteSpace(sourceFolder) || !Directory.Exists(sourceFolder))
            {
                var picker = new Windows.Storage.Pickers.FolderPicker();
                picker.FileTypeFilter.Add("*");

                // Desktop WinUI pickers need an owner window handle, so without a main window the
                // picker is left uninitialized.
                var hwnd = App.MainWindow != null ? WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow) : IntPtr.Zero;
                if (hwnd != IntPtr.Zero)
                {
                    WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
                }

                var folder = await picker.PickSingleFolderAsync();
                if (folder == null)
                {
                    return;
                }

                sourceFolder = folder.Path;
                // Only a picked folder is saved as the target; fallback paths leave the property
                // unchanged.
                ClusteredDuplicatesTargetPath = sourceFolder;
            }

            await OpenClusteredDuplicatesDialogAsync(sourceFolder);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error launching clustered duplicates analyzer");
            StatusText = $"Analyzer error: {ex.Message}";
        }
    }

    public async Task OpenAppSettingsFolder()
    {
        try
        {
            // Launches the settings file itself with its default app; an empty or missing path
            // does nothing.
            if (!string.IsNullOrEmpty(_settingsService.SettingsPath) &&
                File.Exists(_settingsService.SettingsPath))
            {
                var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(_settingsService.SettingsPath);
                await Windows.System.Launcher.LaunchFileAsync(file);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to open settings.json");
        }
    }

    public async Task OpenUserAppDataFolder()
    {
        try
        {
            var appDataDir = UserAppDataFolderPath;
            // Creates the folder if it is absent so the lookup below can find it; an existing
            // folder is left as is.
            Directory.CreateDirectory(appDataDir);
            var appDataFolder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(appDataDir);
            await Windows.System.Launcher.LaunchFolderAsync(appDataFolder);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to open user AppData folder: {Path}", UserAppDataFolderPath);
        }
    }

    private async Task RefreshSuggestedFaces()
    {
        // Skips when there is no embedding or when the list already holds 15 or more suggestions.
        if (SelectedFaceIdentity?.RepresentativeEmbedding == null || SuggestedFaces.Count >= 15)
            return;

        try
        {
            // Asks the cache for at most 50 faces within distance 0.5 of the representative
            // embedding.
            var similarFaces = await _cacheService.GetSimilarFacesAsync(
                SelectedFaceIdentity.RepresentativeEmbedding,
                currentIdentityId: SelectedFaceIdentity.Id,
                maxDistance: 0.5,
                limit: 50
            );

            // An empty result keeps the current suggestions.
            if (similarFaces.Count > 0)
            {
                _dispatcher?.TryEnqueue(() =>
                {
                    // The selection may have changed during the await, so it is checked again on
                    // the UI thread before the list is replaced.
                    if (SelectedFaceIdentity?.RepresentativeEmbedding == null) return;
                    SuggestedFaces.Clear();
                    foreach (var face in similarFaces) SuggestedFaces.Add(face);
                    _logger?.LogDebug("Refreshed Suggested Matches to {Count} faces", similarFaces.Count);
                });
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to refresh suggested faces");
        }
    }
}
