/*
 * Moves event-album photos on disk into a folder the user picks, rebuilding each album's folder
 * chain below it, and carries XMP/JSON sidecars along. Both move commands follow the same
 * sequence: pick a folder, count photos through the album tree, confirm in a dialog when a
 * XamlRoot exists, call BeginProgress, move files on a thread-pool thread, then pass the list of
 * (old path, photo) pairs to SaveMovedAlbumPhotosAsync. Each moved PhotoScore has its FilePath
 * rewritten in place, so that list and the album objects share the same photo objects. Once
 * progress has begun, EndProgress runs in finally after a short delay.
 */
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoOrganizerAI.Helpers;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using System.Diagnostics;
using System.IO;
using WinRT.Interop;
using Windows.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PhotoOrganizerAI.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// The toolkit generates MoveAllAlbumsCommand from this method. It walks every album in
        /// EventAlbums and its sub-albums, and each album gets its own folder under the picked
        /// base.
        /// </summary>
        [RelayCommand]
        public async Task MoveAllAlbumsAsync()
        {
            // An empty album list stops with a status message before any picker opens.
            if (EventAlbums.Count == 0) { StatusText = "No albums found to move."; return; }

            // This is captured before the picker. When it is null, the confirmation dialog is
            // skipped and the move starts without asking.
            var xamlRoot = App.MainWindow?.Content?.XamlRoot;

            // Ask user to select base destination folder
            var picker = new Windows.Storage.Pickers.FolderPicker { FileTypeFilter = { "*" } };
            // A WinUI desktop picker must be bound to the owning window handle before it can be
            // shown.
            var hwnd = WindowNative.GetWindowHandle(App.MainWindow);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
            var pickedFolder = await picker.PickSingleFolderAsync();
            // Cancelling the picker returns before progress starts, so no EndProgress call is
            // needed on this path.
            if (pickedFolder == null) return;
            string targetBaseFolder = pickedFolder.Path;

            // Calculate total photos
            int totalPhotosToMove = 0;
            // This local recursive counter adds each album's photo count, treating null Photos as
            // zero, then descends into SubAlbums. The total is used only for the dialog text and
            // the zero check.
            void CountRecursive(EventAlbum a)
            {
                totalPhotosToMove += a.Photos?.Count ?? 0;
                foreach (var sub in a.SubAlbums) CountRecursive(sub);
            }
            foreach (var a in EventAlbums) CountRecursive(a);

            // If the whole tree has no photos, the command ends with no status message.
            if (totalPhotosToMove == 0) return;

            if (xamlRoot != null)
            {
                var confirm = new ContentDialog
                {
                    Title = "Move All Albums",
                    Content = $"Are you sure you want to physically move all event albums to {targetBaseFolder}? This will move {totalPhotosToMove} photos from their current locations.",
                    PrimaryButtonText = "Move All",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = xamlRoot
                };
                var result = await confirm.ShowAsync();
                // Any result other than the primary button cancels, including closing the dialog.
                if (result != ContentDialogResult.Primary) return;
            }

            BeginProgress("Moving All Albums...", "Starting physical photo move...");
            int successCount = 0;
            int movedCount = 0;
            // Holds the original path and the updated photo for each successful move. It is filled
            // on the background thread and handed to SaveMovedAlbumPhotosAsync only after the
            // whole walk completes.
            var moved = new List<(string OldPath, PhotoScore Photo)>();

            try
            {
                // The file-system work runs off the UI thread. The awaited task completes only
                // after every album has been walked.
                await Task.Run(() =>
                {
                    recurse(EventAlbums);

                    // The walk is depth-first: an album's own photos are moved before its
                    // sub-albums are visited.
                    void recurse(IEnumerable<EventAlbum> albums)
                    {
                        foreach (var album in albums)
                        {
                            if (album.Photos != null)
                            {
                                foreach (var photo in album.Photos)
                                {
                                    // Each photo has its own try block, so a failure sets
                                    // StatusText and the walk continues with the next photo.
                                    try
                                    {
                                        string currentPath = photo.FilePath;
                                        string fileName = Path.GetFileName(currentPath);

                                        // For example, an album at Top\2023\Trip with Top as the
                                        // scan folder gives segments 2023 and Trip, so the
                                        // destination is Base\2023\Trip. With no segments, the
                                        // sanitized album name becomes a single folder under the
                                        // base.
                                        var segments = GetAlbumSegmentsRelativeToScanTopFolder(album);
                                        string relativePath = segments.Length > 0
                                            ? Path.Combine(segments)
                                            : SanitizeFolderName(album.Name ?? "Unknown Album");

                                        string destFolderPath = Path.Combine(targetBaseFolder, relativePath);

                                        // Prevent double-copying or moving if already in the destination folder structure
                                        if (currentPath.StartsWith(destFolderPath, StringComparison.OrdinalIgnoreCase))
                                        {
                                            // The check is a case-insensitive string prefix, so a
                                            // photo already anywhere below the destination folder
                                            // stays put and is not added to the moved list.
                                            continue;
                                        }

                                        // CreateDirectory builds every missing level of the nested
                                        // relative path in one call.
                                        if (!Directory.Exists(destFolderPath))
                                        {
                                            Directory.CreateDirectory(destFolderPath);
                                        }

                                        string destFilePath = Path.Combine(destFolderPath, fileName);

                                        // Handle name collisions in target folder
                                        int counter = 1;
                                        string nameOnly = Path.GetFileNameWithoutExtension(fileName);
                                        string extOnly = Path.GetExtension(fileName);
                                        // For example, if Base\Trip\IMG.jpg exists, the loop tries
                                        // IMG_1.jpg, IMG_2.jpg and so on. It stops after trying
                                        // IMG_999.jpg, when the counter reaches 1000.
                                        while (File.Exists(destFilePath))
                                        {
                                            fileName = $"{nameOnly}_{counter}{extOnly}";
                                            destFilePath = Path.Combine(destFolderPath, fileName);
                                            counter++;
                                            if (counter > 999) break;
                                        }

                                        // This is still true only when every one of those names is
                                        // taken. The photo then stays in its source folder.
                                        if (File.Exists(destFilePath))
                                        {
                                            continue; // Drop if can't find available name
                                        }

                                        // Control extended metadata files (XMP, JSON) updates
                                        MediaMetadataExtractor.TryRelocateSidecarExtended(
                                            currentPath,
                                            destFolderPath,
                                            destFilePath,
                                            updateReferences: true,
                                            moveSidecarFile: true);

                                        // Move the primary file
                                        File.Move(currentPath, destFilePath);

                                        // The in-memory photo now points at the new file, so any
                                        // later code reading FilePath sees the moved path.
                                        photo.FilePath = destFilePath;
                                        moved.Add((currentPath, photo));
                                        successCount++;
                                        movedCount++;
                                    }
                                    catch (Exception ex)
                                    {
                                        // Each failing photo overwrites StatusText, so only the
                                        // last error message stays visible.
                                        StatusText = $"Error moving albums: {ex.Message}";
                                    }
                                }
                            }
                            // Sub-albums are walked with their own segments, so nested albums keep
                            // their nested layout under the base.
                            if (album.SubAlbums.Count > 0)
                            {
                                recurse(album.SubAlbums);
                            }
                        }
                    }
                });
                // This is called even when no photo moved, in which case the list is empty.
                await SaveMovedAlbumPhotosAsync(moved);
            }
            catch (Exception ex)
            {
                // Catches a failure of the background task as a whole, or of the save step.
                StatusText = $"Error moving albums: {ex.Message}";
            }
            finally
            {
                // The short pause comes before EndProgress. Because it sits in finally, it also
                // runs after errors.
                await Task.Delay(300);
                EndProgress();
            }
        }

        /// <summary>
        /// The toolkit generates MoveSelectedAlbumsCommand from this method. It moves only the
        /// checked albums' trees, each into one destination folder computed from the checked album
        /// itself.
        /// </summary>
        [RelayCommand]
        public async Task MoveSelectedAlbumsAsync()
        {
            // This returns checked albums at every depth. An empty result stops with a warning
            // before any picker is shown.
            var selectedAlbums = GetCheckedAlbumsRecursive();

            if (selectedAlbums.Count == 0)
            {
                StatusText = "⚠️ Please select at least 1 album using the checkboxes to move.";
                return;
            }

            // Uniqueness filter: only count DIRECTLY selected albums, not those already checked via inherited ancestor checkbox state
            var albumsToMove = selectedAlbums.Where(a => !a.IsInheritedChecked).ToList();

            var xamlRoot = App.MainWindow?.Content?.XamlRoot;

            // Ask user to select base destination folder
            var picker = new Windows.Storage.Pickers.FolderPicker { FileTypeFilter = { "*" } };
            var hwnd = WindowNative.GetWindowHandle(App.MainWindow);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
            var pickedFolder = await picker.PickSingleFolderAsync();
            if (pickedFolder == null) return;
            string targetBaseFolder = pickedFolder.Path;

            // Calculate total photos
            int totalPhotosToMove = 0;
            // This is the same counter as above, but it tolerates a null SubAlbums list. It runs
            // over albumsToMove only, so albums checked through an ancestor are counted via that
            // ancestor.
            void CountRecursive(EventAlbum a)
            {
                totalPhotosToMove += a.Photos?.Count ?? 0;
                if (a.SubAlbums != null)
                {
                    foreach (var sub in a.SubAlbums) CountRecursive(sub);
                }
            }
            foreach (var album in albumsToMove)
            {
                CountRecursive(album);
            }

            // Unlike the move-all command, a selection with no photos reports a warning.
            if (totalPhotosToMove == 0)
            {
                StatusText = "⚠️ Selected album(s) have no photos to move.";
                return;
            }

            // Confirm with user
            if (xamlRoot != null)
            {
                // The album count in the dialog comes from selectedAlbums, which includes
                // inherited selections. The photo total comes from albumsToMove.
                var confirm = new ContentDialog
                {
                    Title = "Move Selected Albums",
                    Content = $"Are you sure you want to physically move the {selectedAlbums.Count} selected albums to {targetBaseFolder}? This will move {totalPhotosToMove} photos from their current locations.",
                    PrimaryButtonText = "Move Selected",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = xamlRoot
                };
                var result = await confirm.ShowAsync();
                if (result != ContentDialogResult.Primary) return;
            }

            BeginProgress($"Moving {selectedAlbums.Count} Selected Album(s)...", $"Starting physical photo move...");
            int successCount = 0;
            int movedCount = 0;
            var moved = new List<(string OldPath, PhotoScore Photo)>();

            try
            {
                // The scan folder is computed once per run: FolderPath with a trailing separator
                // added when missing, or the user's Pictures folder when FolderPath is empty. The
                // trailing separator stops C:\Photos from prefix-matching C:\Photos2\x.jpg.
                await Task.Run(() =>
                {
                    // Append a guaranteed terminating slash to ensure folder scoping precision
                    string topFolderAligned = !string.IsNullOrEmpty(FolderPath)
                        ? (FolderPath.EndsWith(Path.DirectorySeparatorChar) || FolderPath.EndsWith(Path.AltDirectorySeparatorChar)
                            ? FolderPath
                            : FolderPath + Path.DirectorySeparatorChar)
                        : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

                    // 1. Move physical files of the selected albums in background thread (one-time operation)
                    foreach (var album in albumsToMove)
                    {
                        // Calculate album segments and preserve relative hierarchy structure
                        var segments = GetAlbumSegmentsRelativeToScanTopFolder(album);
                        // The destination is computed once for each checked album and reused for
                        // every photo in its subtree.
                        string relativePath = segments.Length > 0
                            ? Path.Combine(segments)
                            : SanitizeFolderName(album.Name ?? "Unknown Album");

                        string destFolderPath = Path.Combine(targetBaseFolder, relativePath);

                        // Recurse into this selected album's tree (or if it's the root, its entire drive tree)
                        recurse(album.Photos, album.SubAlbums);

                        // This recursive walker receives only photos and sub-albums, so the
                        // checked album's destFolderPath and root test apply throughout its
                        // subtree. For example, if Trip is checked and has sub-album Day1, Day1's
                        // photos also go into Trip's destination unless the root mapping applies.
                        void recurse(IEnumerable<PhotoScore>? photos, IEnumerable<EventAlbum>? subAlbums)
                        {
                            // Process photos in this album node
                            if (photos != null)
                            {
                                foreach (var photo in photos)
                                {
                                    movedCount++;

                                    try
                                    {
                                        string currentPath = photo.FilePath;
                                        string fileName = Path.GetFileName(currentPath);
                                        // A path that ends in a separator yields an empty file
                                        // name, and such entries are skipped.
                                        if (string.IsNullOrEmpty(fileName)) continue;

                                        // Prevent double-copying/mirroring root and column folders into subfolders!
                                        if (STANDARD_AND_CURRENT_PANORAMA_FOLDER_NAMES.Contains(fileName.ToLowerInvariant()))
                                            continue;

                                        // Hard Drive / Root Volume Case: If album is representing the root drive itself,
                                        // physically map photos inside their actual nested folder block directory!
                                        // Also fixes Pictures root photos!
                                        string currentDir = Path.GetDirectoryName(currentPath) ?? "";
                                        // This is the folder this photo will go to. It differs
                                        // from destFolderPath only in the root-drive case below.
                                        string morphedDestFolderPath;

                                        // The album counts as the scan root when it is named Root
                                        // Drive, when its FolderPath begins with Root_Drive, or
                                        // when its destination path equals the root of FolderPath.
                                        bool isRootMappingFix = (album.Name == "Root Drive" ||
                                                               album.FolderPath?.StartsWith("Root_Drive") == true ||
                                                               album.DestinationFolderPath == Path.GetPathRoot(FolderPath ?? ""));

                                        // In that case the photo keeps its folder chain below the
                                        // scan folder. For example, with FolderPath C:\Photos, the
                                        // photo C:\Photos\2023\Trip\a.jpg has currentDir minus
                                        // C:\Photos\ equal to 2023\Trip, so it goes to
                                        // Base\2023\Trip.
                                        if (isRootMappingFix && !string.IsNullOrWhiteSpace(FolderPath) &&
                                            currentDir.StartsWith(topFolderAligned, StringComparison.OrdinalIgnoreCase))
                                        {
                                            string relativeSubPath = currentDir.Substring(topFolderAligned.Length);
                                            morphedDestFolderPath = Path.Combine(targetBaseFolder, relativeSubPath);
                                        }
                                        else
                                        {
                                            morphedDestFolderPath = destFolderPath;
                                        }

                                        // Prevent double-copying or moving if already in the destination folder structure
                                        if (currentPath.StartsWith(morphedDestFolderPath, StringComparison.OrdinalIgnoreCase))
                                        {
                                            // A case-insensitive prefix test: a photo already
                                            // under its target folder is left in place and not
                                            // recorded as moved.
                                            continue;
                                        }

                                        // Fallback top level if target cannot be resolved
                                        if (currentPath.StartsWith(destFolderPath, StringComparison.OrdinalIgnoreCase))
                                        {
                                            // This is reached only when the mapped folder differs
                                            // from destFolderPath but the photo already lies under
                                            // destFolderPath. The target then becomes
                                            // destFolderPath itself, so the photo moves up into
                                            // that folder's top level.
                                            morphedDestFolderPath = destFolderPath;
                                        }

                                        if (!Directory.Exists(morphedDestFolderPath))
                                        {
                                            Directory.CreateDirectory(morphedDestFolderPath);
                                        }

                                        string morphedDestFilePath = Path.Combine(morphedDestFolderPath, fileName);

                                        // Handle name collisions in target folder
                                        int counter = 1;
                                        string nameOnly = Path.GetFileNameWithoutExtension(fileName);
                                        string extOnly = Path.GetExtension(fileName);
                                        // Uses the same collision scheme as the move-all command:
                                        // name_1 through name_999 are tried, and the photo is
                                        // skipped if the last one also exists.
                                        while (File.Exists(morphedDestFilePath))
                                        {
                                            fileName = $"{nameOnly}_{counter}{extOnly}";
                                            morphedDestFilePath = Path.Combine(morphedDestFolderPath, fileName);
                                            counter++;
                                            if (counter > 999) break;
                                        }

                                        if (File.Exists(morphedDestFilePath))
                                        {
                                            continue; // Drop if can't find available name
                                        }

                                        // Relocate auxiliary sidecars (XMP, JSON, Burst images & Thumbnails)
                                        MediaMetadataExtractor.TryRelocateSidecarExtended(
                                            currentPath,
                                            morphedDestFolderPath,
                                            morphedDestFilePath,
                                            updateReferences: true,
                                            moveSidecarFile: true);

                                        // Physical move
                                        File.Move(currentPath, morphedDestFilePath);

                                        // Update cached PhotoScore FilePath
                                        photo.FilePath = morphedDestFilePath;
                                        // The photo is recorded only after File.Move returns, so
                                        // the list holds just the files whose main move went
                                        // through.
                                        moved.Add((currentPath, photo));
                                        successCount++;


                                    }
                                    catch (Exception ex)
                                    {
                                        // As in the move-all walk, each failing photo replaces the
                                        // previous error text, and processing continues.
                                        StatusText = $"Error saving selected albums: {ex.Message}";
                                    }
                                }
                            }

                            // Process sub-albums recursively in this album node
                            if (subAlbums != null)
                            {
                                foreach (var subAlbum in subAlbums)
                                {
                                    // Each sub-album is walked with the same checked album's
                                    // destination and root test.
                                    recurse(subAlbum.Photos, subAlbum.SubAlbums);
                                }
                            }
                        }
                    }
                });
                // The save runs once, after all checked albums have been processed.
                await SaveMovedAlbumPhotosAsync(moved);
            }
            catch (Exception ex)
            {
                StatusText = $"Error saving selected albums: {ex.Message}";
            }
            finally
            {
                // This pause and EndProgress run on success and on error alike.
                await Task.Delay(300);
                EndProgress();
            }
        }

        // Names of the panorama column folders a tour album keeps; no tour-album layout is defined
        // in this source, so the set is empty.
        private static readonly HashSet<string> STANDARD_AND_CURRENT_PANORAMA_FOLDER_NAMES = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The album's folder chain below the event-album folder (or the scan top folder), for
        /// example Top\2023\Trip gives 2023 and Trip. Empty when the album lies elsewhere.
        /// </summary>
        private string[] GetAlbumSegmentsRelativeToScanTopFolder(EventAlbum album)
        {
            // The segments are taken from DestinationFolderPath. An empty one gives no segments,
            // so callers fall back to the sanitized album name.
            var albumPath = album.DestinationFolderPath;
            if (string.IsNullOrWhiteSpace(albumPath)) return Array.Empty<string>();
            // EventAlbumFolderPath is tried before FolderPath, and the first top folder that
            // contains the album decides the segments.
            foreach (var top in new[] { EventAlbumFolderPath, FolderPath })
            {
                if (string.IsNullOrWhiteSpace(top)) continue;
                var rel = Path.GetRelativePath(top, albumPath);
                // Path.GetRelativePath returns "." for the top folder itself, a leading ".." for a
                // path outside it, and a rooted path for a different drive; all three are
                // rejected. For example, top C:\Top and album C:\Top\2023\Trip give 2023\Trip,
                // which splits into 2023 and Trip.
                if (rel != "." && !rel.StartsWith("..") && !Path.IsPathRooted(rel))
                    return rel.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            }
            // If no top folder contains the album, an empty array is returned, and the caller
            // falls back to the album name.
            return Array.Empty<string>();
        }

        /// <summary>
        /// Moves or copies the XMP/JSON sidecars of a photo (photo.jpg.xmp or photo.xmp) next to its
        /// new path, renamed with it; with updateReferences the old file name inside is replaced.
        /// </summary>
        private static class MediaMetadataExtractor
        {
            /// <summary>
            /// Each extension is tried under two naming patterns for every photo.
            /// </summary>
            private static readonly string[] SidecarExtensions = { ".xmp", ".json" };

            /// <summary>
            /// For example, moving IMG.jpg to IMG_1.jpg tries IMG.jpg.xmp to IMG_1.jpg.xmp and
            /// IMG.xmp to IMG_1.xmp, then the same two pairs for .json. The method returns true
            /// when at least one sidecar was written, moved or copied.
            /// </summary>
            public static bool TryRelocateSidecarExtended(string sourceFilePath, string destFolder, string destFilePath, bool updateReferences, bool moveSidecarFile)
            {
                bool relocated = false;
                string srcDir = Path.GetDirectoryName(sourceFilePath) ?? string.Empty;
                string srcName = Path.GetFileName(sourceFilePath);
                string destName = Path.GetFileName(destFilePath);
                foreach (var ext in SidecarExtensions)
                {
                    var pairs = new[]
                    {
                        (srcName + ext, destName + ext),
                        (Path.GetFileNameWithoutExtension(srcName) + ext, Path.GetFileNameWithoutExtension(destName) + ext)
                    };
                    foreach (var (src, dst) in pairs)
                    {
                        var srcPath = Path.Combine(srcDir, src);
                        var dstPath = Path.Combine(destFolder, dst);
                        // A sidecar that is absent, or whose target name is already taken, is left
                        // alone.
                        if (!File.Exists(srcPath) || File.Exists(dstPath)) continue;
                        try
                        {
                            // When the name changed and references are to be updated, the new
                            // sidecar is written from the old text with every occurrence of the
                            // old file name replaced, and the source is then deleted if moving.
                            // Otherwise the file is moved or copied unchanged.
                            if (updateReferences && srcName != destName)
                            {
                                File.WriteAllText(dstPath, File.ReadAllText(srcPath).Replace(srcName, destName));
                                if (moveSidecarFile) File.Delete(srcPath);
                            }
                            else if (moveSidecarFile) File.Move(srcPath, dstPath);
                            else File.Copy(srcPath, dstPath);
                            // An error on one pair is swallowed and leaves relocated unchanged;
                            // the remaining pairs still run.
                            relocated = true;
                        }
                        catch (Exception) { }
                    }
                }
                return relocated;
            }
        }

        /// <summary>
        /// A missing or empty path does nothing, and an unsaved folder only sets status
        /// text.
        /// </summary>
        public async Task OpenAlbumDestinationFolderAsync(EventAlbum album)
        {
            if (album == null || string.IsNullOrEmpty(album.DestinationFolderPath)) return;
            if (!Directory.Exists(album.DestinationFolderPath))
            {
                StatusText = $"Folder not yet saved to disk: {album.DestinationFolderPath}";
                return;
            }
            try
            {
                // The path is resolved to a StorageFolder and handed to the system launcher. Any
                // failure is logged as a warning with the path and also shown in StatusText.
                var folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(album.DestinationFolderPath);
                await Windows.System.Launcher.LaunchFolderAsync(folder);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to open album folder: {Path}", album.DestinationFolderPath);
                StatusText = $"Error opening folder: {ex.Message}";
            }
        }

        /// <summary>
        /// Uses LastAuditedFolderPath when it names an existing folder; otherwise it asks with a
        /// picker. The folder is then handed to MoveBestGoodScorePhotosToAlbumsAsync, and any
        /// exception from that is logged and shown as a move error.
        /// </summary>
        public async Task MoveBestPhotosToAlbumsPromptAsync()
        {
            try
            {
                string folder = LastAuditedFolderPath;
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                {
                    var picker = new Windows.Storage.Pickers.FolderPicker();
                    picker.FileTypeFilter.Add("*");
                    // Without a main window the handle is zero, and the picker is shown without
                    // being bound to a window.
                    var hwnd = App.MainWindow != null ? WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow) : IntPtr.Zero;
                    if (hwnd != IntPtr.Zero) WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

                    var picked = await picker.PickSingleFolderAsync();
                    // Cancelling the picker ends quietly, with no status change.
                    if (picked == null) return;
                    folder = picked.Path;
                }
                await MoveBestGoodScorePhotosToAlbumsAsync(folder);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error launching MoveBestPhotosToAlbumsPrompt");
                StatusText = $"Move error: {ex.Message}";
            }
        }
    }
}
