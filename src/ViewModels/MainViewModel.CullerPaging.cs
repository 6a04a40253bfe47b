using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using OpenCvSharp;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;

namespace PhotoOrganizerAI.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Used only when pagination is off; it appends the next slice of
        /// _pendingCullerPhotosToLoad to DisplayedPhotos instead of replacing it.
        /// </summary>
        public void LoadMoreCullerPhotos()
        {
            if (IsCullerPaginationEnabled || _isCullerLoadingMore || _pendingCullerPhotosToLoad == null) return;

            // A PageSize of zero or less falls back to batches of 50.
            int batchSize = PageSize > 0 ? PageSize : 50;
            if (DisplayedPhotos.Count >= _pendingCullerPhotosToLoad.Count) return;

            // The flag is raised before the batch is queued, so a second call arriving before the
            // queued batch runs returns at the guard above.
            _isCullerLoadingMore = true;

            void LoadNextBatch()
            {
                // The finally block clears the flag on every exit, including the early return when
                // nothing remains and any exception.
                try
                {
                    // The next batch starts where the displayed list ends, e.g. 100 shown of 130
                    // pending with batch 50 gives count 30, covering indices 100 to 129.
                    int start = DisplayedPhotos.Count;
                    int count = Math.Min(batchSize, _pendingCullerPhotosToLoad.Count - start);
                    if (count <= 0) return;

                    for (int i = 0; i < count; i++)
                    {
                        var p = _pendingCullerPhotosToLoad[start + i];
                        // A photo without its own folder takes the current FolderPath; an existing
                        // Folder is kept.
                        if (!string.IsNullOrEmpty(FolderPath) && string.IsNullOrEmpty(p.Folder))
                            p.Folder = FolderPath;
                        DisplayedPhotos.Add(p);
                    }
                    PageImageCountText = $"{DisplayedPhotos.Count} of {_pendingCullerPhotosToLoad.Count} photos (Infinite Scroll)";

                    // Thumbnail loads are started from a thread-pool task and not awaited, and
                    // photos whose ThumbnailLoaded is true are skipped.
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        for (int i = 0; i < count; i++)
                        {
                            var photo = _pendingCullerPhotosToLoad[start + i];
                            if (!photo.ThumbnailLoaded)
                                _ = LoadThumbnailAsync(photo);
                        }
                    });
                }
                finally { _isCullerLoadingMore = false; }
            }

            // With a dispatcher the batch runs later on its queue and this method returns at once;
            // without one it runs inline.
            if (_dispatcher != null)
            {
                _dispatcher.TryEnqueue(LoadNextBatch);
                return;
            }
            LoadNextBatch();
        }

        /// <summary>
        /// Page is 1-based: page 3 with PageSize 50 skips 100 items and takes up to 50.
        /// </summary>
        private void LoadPage(List<PhotoScore> filtered, int page)
        {
            int start = (page - 1) * PageSize;
            var pageItems = filtered.Skip(start).Take(PageSize).ToList();

            // The whole collection is swapped for a new one holding only this page, unlike the
            // appending done for infinite scroll.
            if (_dispatcher != null)
            {
                _dispatcher.TryEnqueue(() =>
                {
                    DisplayedPhotos = new ObservableCollection<PhotoScore>(pageItems);
                });
            }
            else
            {
                DisplayedPhotos = new ObservableCollection<PhotoScore>(pageItems);
            }
            // The count text names the photos on this page, e.g. page 2 of 130 by 50: "51–100  of  130 photos".
            PageImageCountText = pageItems.Count > 0 ? $"{start + 1}–{start + pageItems.Count}  of  {filtered.Count} photos" : "0 photos";

            // Thumbnails for this page load one after another, each awaited before the next, in a
            // single background task.
            var thumbTasks = pageItems.Where(p => !p.ThumbnailLoaded).ToList();
            if (thumbTasks.Count > 0)
            {
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    foreach (var p in thumbTasks)
                        await LoadThumbnailAsync(p);
                });
            }
        }

        public static string NormalizePathOrUrl(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return string.Empty;
            // Surrounding whitespace goes first, then any quote or backtick characters wrapping
            // the text.
            string cleaned = input.Trim().Trim('"', '\'', '`');
            if (cleaned.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                // Any exception during URL handling leaves cleaned as it stood when the exception
                // was thrown.
                try
                {
                    if (cleaned.StartsWith("file://localhost/", StringComparison.OrdinalIgnoreCase))
                    {
                        cleaned = cleaned.Substring(17);
                        if (cleaned.StartsWith("/")) cleaned = cleaned.TrimStart('/');
                    }
                    else
                    {
                        // A URL that parses as a file URI uses its local path; a "\\localhost\"
                        // prefix of 12 characters is then removed.
                        if (Uri.TryCreate(cleaned, UriKind.Absolute, out var uri) && uri.IsFile)
                        {
                            cleaned = uri.LocalPath;
                            if (cleaned.StartsWith("\\\\localhost\\", StringComparison.OrdinalIgnoreCase))
                                cleaned = cleaned.Substring(12);
                        }
                        else
                        {
                            cleaned = cleaned.Substring(7);
                            if (cleaned.StartsWith("/")) cleaned = cleaned.TrimStart('/');
                        }
                    }
                }
                catch (Exception) { }
            }

            cleaned = cleaned.Trim();
            // An existing file resolves to its containing folder; any other text comes back as
            // cleaned, whether or not it exists.
            if (File.Exists(cleaned))
            {
                string? parent = Path.GetDirectoryName(cleaned);
                if (!string.IsNullOrEmpty(parent)) return parent;
            }
            return cleaned;
        }

        [RelayCommand]
        public async Task SubmitClusteredDuplicatesAnalyzerAsync()
        {
            try
            {
                // Resolution order: the typed path, then FolderPath, then LastAuditedFolderPath,
                // then the folder picker.
                string inputPath = ClusteredDuplicatesTargetPath;
                string resolvedPath = NormalizePathOrUrl(inputPath);

                if (string.IsNullOrWhiteSpace(resolvedPath) || !Directory.Exists(resolvedPath))
                {
                    // The FolderPath and LastAuditedFolderPath fallbacks apply only when nothing
                    // was typed; a typed but invalid path goes straight to the picker.
                    if (string.IsNullOrWhiteSpace(inputPath))
                    {
                        if (!string.IsNullOrWhiteSpace(FolderPath) && Directory.Exists(FolderPath))
                        {
                            resolvedPath = FolderPath;
                            ClusteredDuplicatesTargetPath = FolderPath;
                        }
                        else if (!string.IsNullOrWhiteSpace(LastAuditedFolderPath) && Directory.Exists(LastAuditedFolderPath))
                        {
                            resolvedPath = LastAuditedFolderPath;
                            ClusteredDuplicatesTargetPath = LastAuditedFolderPath;
                        }
                    }
                }

                if (string.IsNullOrWhiteSpace(resolvedPath) || !Directory.Exists(resolvedPath))
                {
                    await PickClusteredTargetFolderAsync();
                    // The picker is read back through ClusteredDuplicatesTargetPath and normalized
                    // the same way as typed input.
                    resolvedPath = NormalizePathOrUrl(ClusteredDuplicatesTargetPath);
                    if (string.IsNullOrWhiteSpace(resolvedPath) || !Directory.Exists(resolvedPath))
                    {
                        StatusText = "Please enter or select a valid photo file, directory, or file:// URL to analyze.";
                        return;
                    }
                }

                // Remembering the folder lets a later blank submission fall back to it.
                LastAuditedFolderPath = resolvedPath;
                await OpenClusteredDuplicatesDialogAsync(resolvedPath, null);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error submitting clustered duplicates analyzer");
                StatusText = "Analyzer error: " + ex.Message;
            }
        }

        /// <summary>
        /// Refilled with the deleted paths on each successful run of
        /// RemoveEmptyDirectoriesDetailedAsync.
        /// </summary>
        public ObservableCollection<string> LastDeletedEmptyFolders { get; } = new();

        /// <summary>
        /// Gives only the number of deleted folders from the detailed variant.
        /// </summary>
        public async Task<int> RemoveEmptyDirectoriesAsync(string rootFolder)
        {
            var result = await RemoveEmptyDirectoriesDetailedAsync(rootFolder);
            return result.Count;
        }

        /// <summary>
        /// Returns an empty list when the folder is missing or an error occurs; EndProgress runs in
        /// every case once progress has begun.
        /// </summary>
        public async Task<List<string>> RemoveEmptyDirectoriesDetailedAsync(string rootFolder)
        {
            if (string.IsNullOrWhiteSpace(rootFolder) || !Directory.Exists(rootFolder))
            {
                StatusText = "Specified folder does not exist.";
                return new List<string>();
            }

            int token = BeginProgress("Cleaning Empty Folders", $"Scanning {Path.GetFileName(rootFolder)}...", false);
            try
            {
                UpdateProgress(10, "Scanning directory hierarchy...", $"Scanning {Path.GetFileName(rootFolder)}");

                // The recursive deletion runs on the thread pool, and the results are copied into
                // LastDeletedEmptyFolders after the await.
                var deletedFolders = await System.Threading.Tasks.Task.Run(() =>
                {
                    DeleteEmptySubdirectoriesRecursive(rootFolder, out var deletedList);
                    return deletedList;
                });

                LastDeletedEmptyFolders.Clear();
                foreach (var f in deletedFolders)
                {
                    LastDeletedEmptyFolders.Add(f);
                }

                _logger?.LogInformation(
                    "RemoveEmptyDirectoriesAsync completed for '{Folder}': {Count} folder(s) removed:\n{Folders}",
                    rootFolder,
                    deletedFolders.Count,
                    string.Join(Environment.NewLine, deletedFolders));

                StatusText = deletedFolders.Count > 0
                    ? $"✅ Successfully removed {deletedFolders.Count:N0} empty folder(s) under '{Path.GetFileName(rootFolder)}'!"
                    : $"ℹ️ No empty folders found under '{Path.GetFileName(rootFolder)}'.";
                return deletedFolders;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error while removing empty directories from {Folder}", rootFolder);
                StatusText = $"Error removing empty folders: {ex.Message}";
                return new List<string>();
            }
            finally
            {
                EndProgress(token);
            }
        }

        /// <summary>
        /// Same removal with the list of deleted paths discarded.
        /// </summary>
        public int DeleteEmptySubdirectoriesRecursive(string rootDir)
        {
            return DeleteEmptySubdirectoriesRecursive(rootDir, out _);
        }

        /// <summary>
        /// Runs at most five passes and stops after the first pass that deletes nothing.
        /// </summary>
        public int DeleteEmptySubdirectoriesRecursive(string rootDir, out List<string> deletedFolders)
        {
            deletedFolders = new List<string>();
            if (!Directory.Exists(rootDir)) return 0;

            int totalDeleted = 0;

            for (int pass = 0; pass < 5; pass++)
            {
                int deletedThisPass = 0;
                // Each pass gets a new context, but all of them share deletedFolders, so the list
                // collects the deletions from every pass.
                var context = new DeleteEmptyFoldersContext { deletedList = deletedFolders };
                EmptyFolderPass(rootDir, true, ref deletedThisPass, ref context);
                totalDeleted += deletedThisPass;
                if (deletedThisPass == 0) break;
            }

            return totalDeleted;
        }
    }
}
