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
            string sourceFolder = NormalizePathOrUrl(ClusteredDuplicatesTargetPath);
            // The candidates are tried in order: the saved target, then the last audited folder,
            // then the main folder. The picker appears only when none of them exists on disk.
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

                // A desktop WinUI picker needs an owner window handle. Without a main window the
                // picker is shown uninitialized.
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
                // The picked folder is remembered so that the next launch skips the picker while
                // it still exists.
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
            // A missing or unset settings file makes this a silent no-op.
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
            // The folder is created first so that launching works on a first run. This is a no-op
            // if it already exists.
            Directory.CreateDirectory(appDataDir);
            var appDataFolder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(appDataDir);
            await Windows.System.Launcher.LaunchFolderAsync(appDataFolder);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to open user AppData folder: {Path}", UserAppDataFolderPath);
        }
    }

    private async Task OrganizeByEventsAsync()
    {
        // The full scanned list is preferred over Photos, so current view filters do not limit
        // what gets organized.
        var allPhotos = _allPhotosList.Count > 0 ? _allPhotosList : Photos.ToList();
        var allNonDeleted = allPhotos.Where(p => !p.IsDeleted).ToList();
        if (allNonDeleted.Count == 0)
        {
            StatusText = "No scanned photos found to organize.";
            return;
        }

        if (EventAlbums.Count > 0)
        {
            var resetXamlRoot = App.MainWindow?.Content?.XamlRoot;
            if (resetXamlRoot != null)
            {
                var dialog = new ContentDialog
                {
                    Title = "Reset Albums?",
                    Content = "This process resets all current album information. Any manual changes you have made to your albums will be lost.\n\nDo you want to continue?",
                    PrimaryButtonText = "Yes, Continue",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = resetXamlRoot
                };

                // Only the primary button proceeds. Cancel, Escape or closing the dialog aborts,
                // and Close is the default button. Without a XamlRoot the reset proceeds without
                // asking.
                if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                {
                    StatusText = "Organize by events cancelled.";
                    return;
                }
            }
        }

        // A DateTaken equal to default(DateTime) counts as undated. Clustering still receives
        // every non-deleted photo, dated or not.
        var datedPhotos = allNonDeleted.Where(p => p.DateTaken != default).OrderBy(p => p.DateTaken).ToList();
        var undatedPhotos = allNonDeleted.Where(p => p.DateTaken == default).ToList();
        // The destination is checked after the confirmation, but no album state has changed yet,
        // so returning here loses nothing.
        if (string.IsNullOrWhiteSpace(EventAlbumFolderPath) || !Directory.Exists(EventAlbumFolderPath))
        {
            StatusText = "⚠️ Please select a valid event album destination folder.";
            return;
        }

        string destDir = EventAlbumFolderPath;

        StatusText = "Clustering photos logically...";
        BeginProgress("Organizing Photos By Events...", "Grouping photos by dates...", true);
        IsOperationCancellable = true;

        // Cancelling the previous source first stops any earlier organize run, including its
        // background EXIF loop, which polls _organizeCts.
        _organizeCts?.Cancel();
        _organizeCts = new System.Threading.CancellationTokenSource();
        var token = _organizeCts.Token;

        try
        {
            // ClusterPhotos takes no token, so cancelling cannot interrupt a clustering run
            // already in progress. The token only stops the task if it has not started yet, which
            // surfaces as OperationCanceledException below.
            var (generatedAlbums, photosToWriteLocation, photosToWrite) = await Task.Run(() =>
            {
                var albums = _eventClusteringService.ClusterPhotos(allNonDeleted, destDir);
                return (albums, new List<(string Path, double? Lat, double? Lon, string? Name)>(), new List<PhotoScore>());
            }, token);

            // A cancel that arrives during clustering is caught here, so nothing is cached or
            // shown for that run.
            if (token.IsCancellationRequested) return;

            if (photosToWriteLocation.Count > 0)
            {
                await _cacheService.UpdatePhotoGeocodingBulkAsync(photosToWriteLocation);

                if (AutoWriteLocationToExif)
                {
                    var writeList = photosToWrite.ToList();
                    _ = Task.Run(async () =>
                    {
                        foreach (var p in writeList)
                        {
                            if (_organizeCts?.Token.IsCancellationRequested == true) break;
                            var termStr = p.LocationTerms?
                                .OrderByDescending(t => t.Score)
                                .FirstOrDefault()?.Value.ToString() ?? "";
                            var result = await _metadataService.WriteMetadataAsync(p.Path, (p.DateTaken != default ? p.DateTaken : null), p.Latitude, p.Longitude, p.LocationName, termStr);
                            if (result.Success) await _cacheService.UpdateExifStatusAsync(p.Path, true);
                        }
                    });
                }
            }

            await RunOnUiAsync(() => {
                // Every flag is cleared first so that photos missing from the new albums end up
                // unorganized. Matching uses exact path string equality.
                foreach (var fp in allNonDeleted) fp.IsEventOrganized = false;
                foreach (var album in generatedAlbums)
                {
                    foreach (var path in album.PhotoPaths)
                    {
                        var matched = allNonDeleted.FirstOrDefault(p => p.Path == path);
                        if (matched != null) matched.IsEventOrganized = true;
                    }
                }
                ApplyFilters();
                return Task.CompletedTask;
            });

            // Save albums to cache
            await _cacheService.SaveAlbumsAsync(FolderPath, generatedAlbums, append: true);

            // EventAlbums is replaced only after the cache save succeeds. If the save throws, the
            // old albums stay visible. Albums are listed newest first.
            await RunOnUiAsync(() => {
                EventAlbums.Clear();
                foreach (var a in generatedAlbums.OrderByDescending(a => a.AlbumDate))
                    EventAlbums.Add(a);
                return Task.CompletedTask;
            });

            StatusText = $"✅ Successfully organized {allNonDeleted.Count} photos into {generatedAlbums.Count} event albums!";
        }
        catch (OperationCanceledException)
        {
            StatusText = "Organizing photos by events was cancelled.";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to organize photos by events.");
            StatusText = $"Error organizing photos: {ex.Message}";
        }
        finally
        {
            // The progress display is always closed, whether the run finished, was cancelled or
            // failed.
            EndProgress(-1);
            IsOperationCancellable = false;
        }
    }

    private async Task RefreshSuggestedFaces()
    {
        // Refreshing is skipped once 15 or more suggestions are shown. A refresh can grow a
        // shorter list to as many as 50 faces with similarity of at least 0.5.
        if (SelectedFaceIdentity?.RepresentativeEmbedding == null || SuggestedFaces.Count >= 15)
            return;

        try
        {
            var similarFaces = await _cacheService.GetSimilarFacesAsync(
                SelectedFaceIdentity.RepresentativeEmbedding,
                excludeIdentityId: SelectedFaceIdentity.Id,
                threshold: 0.5,
                limit: 50
            );

            if (similarFaces.Count > 0)
            {
                // With no dispatcher the results are silently discarded. With no results the
                // existing suggestions are left untouched.
                _dispatcher?.TryEnqueue(() =>
                {
                    // The identity may have been deselected between the query and this dispatch.
                    // If so, the stale results are dropped.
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
