/*
 * Builds event albums from folders on disk and moves album photos into a folder tree that mirrors
 * the album hierarchy. FindNewEventAlbumsAsync scans the top-level subfolders of the event folder
 * on a background task and matches their images to cached scores. It then hands the new albums to
 * the UI dispatcher. Both move methods count leaf-album photos first so progress can be shown as a
 * percentage. They then move files recursively on a background task and finally queue a UI
 * callback that saves a cloned album snapshot and reports the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PhotoOrganizerAI.Models;

namespace PhotoOrganizerAI.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Finds subfolders in the configured Event photos folder (or root folder) that are NOT existing albums yet,
    /// and compiles them into brand new albums list.
    /// </summary>
    public async Task FindNewEventAlbumsAsync()
    {
        _logger.LogInformation("Scanning Event folder for newly dropped subfolders to pull in as albums...");
        
        // EventAlbumFolderPath takes priority, and FolderPath is used only when it is null. A
        // missing folder ends the scan silently, with no log entry or status change.
        string eventFolderCopy = EventAlbumFolderPath ?? FolderPath;
        if (!Directory.Exists(eventFolderCopy))
        {
            return;
        }

        // 1. First, query photos in database DISREGARDING paths to get absolute snapshot of all files
        // The cache publishes its scores as a complete snapshot, so the read takes no lock.
        List<PhotoScore> photosListSnapshot = await Task.Run(() => _cacheService.GetAllCachedScores());

        // Subfolders are matched to album names ignoring case, so a folder "Wedding" is skipped
        // when an album "wedding" already exists.
        var existingAlbumNames = new HashSet<string>(EventAlbums.Select(a => a.Name), StringComparer.OrdinalIgnoreCase);

        _logger.LogInformation("Scanning Windows drive { Path } for new albums...", eventFolderCopy);
        var newlyFoundAlbums = await Task.Run(() =>
        {
            var albums = new List<EventAlbum>();
            // The folder is checked again inside the task because it can be removed after the
            // first check.
            if (!Directory.Exists(eventFolderCopy))
            {
                return albums;
            }

            var subDirs = Directory.GetDirectories(eventFolderCopy, "*", SearchOption.TopDirectoryOnly);
            var photosByPathDict = new Dictionary<string, PhotoScore>(StringComparer.OrdinalIgnoreCase);
            var photosByNameDict = new Dictionary<string, PhotoScore>(StringComparer.OrdinalIgnoreCase);
            // On duplicate paths the last record in the snapshot wins the path index, while the
            // name index keeps the first, as the check below shows.
            foreach (var p in photosListSnapshot)
            {
                if (!string.IsNullOrEmpty(p.FilePath))
                {
                    photosByPathDict[p.FilePath] = p;
                }
                if (!string.IsNullOrEmpty(p.FileName) && !photosByNameDict.ContainsKey(p.FileName))
                {
                    photosByNameDict[p.FileName] = p;
                }
            }

            foreach (var subDir in subDirs)
            {
                string folderName = Path.GetFileName(subDir);
                if (existingAlbumNames.Contains(folderName))
                {
                    continue;
                }

                // Only files directly inside each subfolder are taken, and only .jpg, .jpeg and
                // .png, compared without case. Nested folders and other formats are ignored.
                List<string> imageFiles = Directory.GetFiles(subDir, "*.*", SearchOption.TopDirectoryOnly)
                    .Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (imageFiles.Count == 0)
                {
                    continue;
                }

                // Build this new album reading from database first
                var photosList = new List<PhotoScore>();
                foreach (var file in imageFiles)
                {
                    string fileName = Path.GetFileName(file);
                    // A path match wins over a file-name match; the name index keeps only the
                    // first photo seen per name, and a name match is used only when that record's
                    // file is no longer on disk.
                    if (photosByPathDict.TryGetValue(file, out var existing) ||
                        (photosByNameDict.TryGetValue(fileName, out existing) && !File.Exists(existing.FilePath)))
                    {
                        // The matched cached record itself is updated with the new path, so the
                        // same object is shared by the new album.
                        existing.FilePath = file;
                        photosList.Add(existing);
                    }
                    else
                    {
                        // New photo on drive not in DB
                        photosList.Add(new PhotoScore { FilePath = file });
                    }
                }

                if (photosList.Count > 0)
                {
                    var album = new EventAlbum
                    {
                        Name = folderName,
                        DestinationFolderPath = subDir,
                        Photos = new System.Collections.ObjectModel.ObservableCollection<PhotoScore>(photosList)
                    };
                    albums.Add(album);
                }
            }
            return albums;
        });

        // Store new albums in memory properties
        _dispatcher?.TryEnqueue(() =>
        {
            // Albums reach EventAlbums and DisplayedEventAlbums only through this queued callback.
            // When _dispatcher is null, nothing is added even though the log line below still
            // reports the count.
            foreach (var album in newlyFoundAlbums)
            {
                EventAlbums.Add(album);
                DisplayedEventAlbums.Add(album);
            }
        });

        _logger.LogInformation("Found {Count} new event albums on { Path }.", newlyFoundAlbums.Count, eventFolderCopy);
    }

    /// <summary>
    /// Moves physical photo files on drive from their current locations to new organized subfolders 
    /// corresponding to their event albums under the given base folder.
    /// </summary>
    public async Task MoveToAlbumFoldersAsync(string targetBaseFolder, XamlRoot? xamlRoot)
    {
        if (string.IsNullOrWhiteSpace(targetBaseFolder))
        {
            throw new ArgumentException("Target base folder cannot be empty.");
        }

        _logger.LogInformation("Moving physical photo files to album folders inside {Path}...", targetBaseFolder);
        StatusText = "🚀 Physical file move starting...";

        // Gather ALL files including child sub-albums
        int totalPhotosToMove = 0;
        // Only leaf albums add photos to the total. An album that has sub-albums counts its
        // children alone, matching MoveAlbumRecursive, which returns before touching such an
        // album's own Photos.
        void CountRecursive(EventAlbum current)
        {
            if (current.SubAlbums != null && current.SubAlbums.Count > 0)
            {
                foreach (var s in current.SubAlbums) CountRecursive(s);
            }
            else
            {
                totalPhotosToMove += current.Photos.Count;
            }
        }
        foreach (var a in EventAlbums) CountRecursive(a);

        int successCount = 0;
        int movedCount = 0;

        // DestinationFolderPath is set on every album visited, including parent albums, and the
        // folder is created before any child is handled, so empty branches still get a directory.
        void MoveAlbumRecursive(EventAlbum current, string currentDestPath)
        {
            Directory.CreateDirectory(currentDestPath);
            current.DestinationFolderPath = currentDestPath;

            if (current.SubAlbums != null && current.SubAlbums.Count > 0)
            {
                for (int i = 0; i < current.SubAlbums.Count; i++)
                {
                    var subAlbum = current.SubAlbums[i];
                    // Sub-album names go through the same cleanup as top-level names: null becomes
                    // "Album", invalid file-name characters become '_', and ".." becomes "__". On
                    // Windows, "Trip: A/B" gives "Trip_ A_B".
                    string subFolderName = subAlbum.Name ?? "Album";
                    foreach (var c in Path.GetInvalidFileNameChars())
                    {
                        subFolderName = subFolderName.Replace(c, '_');
                    }
                    subFolderName = subFolderName.Replace("..", "__");

                    MoveAlbumRecursive(subAlbum, Path.Combine(currentDestPath, subFolderName));
                }
                return;
            }

            int photoCount = current.Photos.Count;
            for (int i = 0; i < photoCount; i++)
            {
                var photo = current.Photos[i];
                string destPath = Path.Combine(currentDestPath, photo.FileName);
                try
                {
                    // Missing sources and photos already at their destination (compared without
                    // case) are skipped. They still advance movedCount but not successCount, so
                    // the final message can report fewer than the total.
                    if (File.Exists(photo.FilePath) && !string.Equals(photo.FilePath, destPath, StringComparison.OrdinalIgnoreCase))
                    {
                        // An existing file at the destination is kept and this photo gets a
                        // numbered name instead, "a_1.jpg" beside "a.jpg".
                        destPath = GetAvailableMovePath(destPath);
                        // Overwrite is false, so a file created at destPath after
                        // GetAvailableMovePath checked it makes Move throw. The catch below logs
                        // that and carries on with the next photo.
                        File.Move(photo.FilePath, destPath, false);
                        photo.FilePath = destPath;
                        // The updated path is queued for saving per photo here, apart from the
                        // album snapshot saved at the end.
                        _cacheService.EnqueueSave(photo);
                        successCount++;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to move photo {File}", photo.FilePath);
                }

                movedCount++;
                // The total is never zero here because this loop only runs for a photo that was
                // counted. For example, the 3rd of 12 photos gives 3 / 12 * 100 = 25.
                double pct = (double)movedCount / totalPhotosToMove * 100;
                // The name and percentage are copied into locals so the queued UI update shows
                // this photo's values.
                string currentName = photo.FileName;
                _dispatcher?.TryEnqueue(() =>
                {
                    OperationProgress = pct;
                    OperationProgressText = $"Moving photo {movedCount} of {totalPhotosToMove}...";
                    OperationCurrentFile = currentName;
                });
            }
        }

        await Task.Run(() =>
        {
            // Every top-level album gets its own folder under targetBaseFolder. Two albums whose
            // cleaned names match share one folder, and GetAvailableMovePath keeps their files
            // from overwriting each other.
            foreach (var album in EventAlbums)
            {
                // Create nested sub-folders representing the album structure
                string albumFolderName = album.Name ?? "Album";
                foreach (var c in Path.GetInvalidFileNameChars())
                {
                    albumFolderName = albumFolderName.Replace(c, '_');
                }
                albumFolderName = albumFolderName.Replace("..", "__");

                string albumDestPath = Path.Combine(targetBaseFolder, albumFolderName);

                // Perform recursive physical move
                MoveAlbumRecursive(album, albumDestPath);
            }

            // The awaited task finishes once this callback is queued, not when it runs, so callers
            // of this method do not wait for the snapshot save or the dialog.
            _dispatcher?.TryEnqueue(async () =>
            {
                // The snapshot is cloned on the UI thread before the save runs in the background,
                // which keeps the save working on a fixed copy of the album tree.
                var snapshot = CloneAlbumsSnapshot();

                // Save all moved scores back to SQLite databases
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Save failures are only logged, so the status text and dialog below still
                        // report the moved count.
                        await _cacheService.SaveAlbumsAsync(FolderPath, snapshot);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to save albums to cache after move.");
                    }
                });

                StatusText = $"✅ Moved {successCount} photos to organized album folders.";

                if (xamlRoot != null)
                {
                    var dialog = new ContentDialog
                    {
                        Title = "Move Complete",
                        Content = $"Successfully moved {successCount} photos to {targetBaseFolder}.",
                        CloseButtonText = "Awesome",
                        XamlRoot = xamlRoot
                    };
                    await dialog.ShowAsync();
                }
            });
        });
    }

    /// <summary>
    /// Moves only selected albums (and their subfolders) to a specified folder path.
    /// </summary>
    public async Task MoveSelectedAlbumsToFolderAsync(List<EventAlbum> selectedAlbums, string targetBaseFolder, XamlRoot? xamlRoot)
    {
        if (selectedAlbums == null || selectedAlbums.Count == 0)
        {
            throw new ArgumentException("Selected albums list cannot be empty.");
        }
        if (string.IsNullOrWhiteSpace(targetBaseFolder))
        {
            throw new ArgumentException("Target base folder cannot be empty.");
        }

        _logger.LogInformation("Moving {Count} selected albums to {Path}...", selectedAlbums.Count, targetBaseFolder);
        StatusText = "🚀 Moving selected albums to drive...";

        // Find top-level albums (those selected and whose parents are NOT in the selected list)
        var albumsToMove = selectedAlbums.Where(album =>
        {
            // Top-level albums are always kept. A nested album is kept only when no other selected
            // album holds it at any depth. Selecting album A and its child B moves only A, and B
            // still lands inside A's folder through the recursion.
            if (EventAlbums.Contains(album))
            {
                return true;
            }

            return !selectedAlbums.Any(other => !ReferenceEquals(other, album) && ContainsDescendantAlbum(other, album));
        }).ToList();

        // 1. Calculate total physical photos count including nested
        int totalPhotosToMove = 0;
        // The counting and moving helpers repeat those in MoveToAlbumFoldersAsync, but they start
        // from the filtered albumsToMove list rather than from every album.
        void CountRecursive(EventAlbum current)
        {
            if (current.SubAlbums != null && current.SubAlbums.Count > 0)
            {
                foreach (var s in current.SubAlbums)
                    CountRecursive(s);
            }
            else
            {
                totalPhotosToMove += current.Photos.Count;
            }
        }
        foreach (var a in albumsToMove)
        {
            CountRecursive(a);
        }

        int successCount = 0;
        int movedCount = 0;

        // Children of a moved album always go under its folder, so a nested album selected alone
        // is placed directly under targetBaseFolder and loses its parent folder level.
        void MoveAlbumRecursive(EventAlbum current, string currentDestPath)
        {
            Directory.CreateDirectory(currentDestPath);
            current.DestinationFolderPath = currentDestPath;

            if (current.SubAlbums != null && current.SubAlbums.Count > 0)
            {
                for (int i = 0; i < current.SubAlbums.Count; i++)
                {
                    var subAlbum = current.SubAlbums[i];
                    string subFolderName = subAlbum.Name ?? "Album";
                    foreach (var c in Path.GetInvalidFileNameChars())
                    {
                        subFolderName = subFolderName.Replace(c, '_');
                    }
                    subFolderName = subFolderName.Replace("..", "__");

                    MoveAlbumRecursive(subAlbum, Path.Combine(currentDestPath, subFolderName));
                }
                return;
            }

            int photoCount = current.Photos.Count;
            for (int i = 0; i < photoCount; i++)
            {
                var photo = current.Photos[i];
                string destPath = Path.Combine(currentDestPath, photo.FileName);
                try
                {
                    if (File.Exists(photo.FilePath) && !string.Equals(photo.FilePath, destPath, StringComparison.OrdinalIgnoreCase))
                    {
                        destPath = GetAvailableMovePath(destPath);
                        File.Move(photo.FilePath, destPath, false);
                        photo.FilePath = destPath;
                        _cacheService.EnqueueSave(photo);
                        successCount++;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to move photo {File}", photo.FilePath);
                }

                movedCount++;
                double pct = (double)movedCount / totalPhotosToMove * 100;
                string currentName = photo.FileName;
                _dispatcher?.TryEnqueue(() =>
                {
                    OperationProgress = pct;
                    OperationProgressText = $"Moving photo {movedCount} of {totalPhotosToMove}...";
                    OperationCurrentFile = currentName;
                });
            }
        }

        // Run high-performance physical move in background
        await Task.Run(() =>
        {
            // Each remaining album goes to a folder named after it directly under
            // targetBaseFolder, after the same name cleanup.
            foreach (var album in albumsToMove)
            {
                string albumFolderName = album.Name ?? "Album";
                foreach (var c in Path.GetInvalidFileNameChars())
                {
                    albumFolderName = albumFolderName.Replace(c, '_');
                }
                albumFolderName = albumFolderName.Replace("..", "__");

                string albumDestPath = Path.Combine(targetBaseFolder, albumFolderName);
                MoveAlbumRecursive(album, albumDestPath);
            }

            _dispatcher?.TryEnqueue(async () =>
            {
                var snapshot = CloneAlbumsSnapshot();

                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _cacheService.SaveAlbumsAsync(FolderPath, snapshot);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to save albums to cache after move.");
                    }
                });

                // The album count reported is the number selected, which can be larger than
                // albumsToMove when some selections were nested inside others.
                StatusText = $"✅ Moved {successCount} photos from {selectedAlbums.Count} selected album(s) to drive.";

                if (xamlRoot != null)
                {
                    var dialog = new ContentDialog
                    {
                        Title = "Move Complete",
                        Content = $"Successfully moved {successCount} photos from {selectedAlbums.Count} selected albums to {targetBaseFolder}.",
                        CloseButtonText = "Awesome",
                        XamlRoot = xamlRoot
                    };
                    await dialog.ShowAsync();
                }
            });
        });
    }

    /// <summary>
    /// Searches the whole sub-album tree depth first, checking direct children before recursing. It
    /// returns false for a null SubAlbums list and stops at the first match.
    /// </summary>
    private static bool ContainsDescendantAlbum(EventAlbum parent, EventAlbum target)
    {
        if (parent.SubAlbums == null)
        {
            return false;
        }
        return parent.SubAlbums.Contains(target) || parent.SubAlbums.Any(s => ContainsDescendantAlbum(s, target));
    }

    /// <summary>
    /// Returns the path unchanged when no file exists there. Otherwise it tries numbered names in
    /// order, so with a.jpg and a_1.jpg both present it returns a_2.jpg.
    /// </summary>
    private static string GetAvailableMovePath(string path)
    {
        if (!File.Exists(path))
        {
            return path;
        }
        string dir = Path.GetDirectoryName(path) ?? string.Empty;
        // Only the last extension is split off, so "a.tar.gz" gives name "a.tar" and ext ".gz",
        // and the first candidate is "a.tar_1.gz".
        string name = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);
        int n = 1;
        string candidate;
        do
        {
            // A path with no directory part gives an empty dir, and Combine then yields the bare
            // numbered file name.
            candidate = Path.Combine(dir, $"{name}_{n}{ext}");
            n++;
        } while (File.Exists(candidate));
        return candidate;
    }
}
