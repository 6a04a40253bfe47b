/*
 * Compares the image files in a folder tree with the photos the view model already holds, lists
 * the ones it cannot match, and offers cleanup actions on that result. AuditExternalFolderAsync
 * scans the folder, matches each file by full path or by lower-cased name plus byte size, fills
 * MissingFromAlbumsPhotos and opens a results dialog whose buttons lead into the cluster analysis
 * and the batch swap. The cluster analysis builds AuditClusterGroup lists, and the delete, move,
 * swap and same-hash delete methods act on the items in them. Every read or change of
 * _allPhotosList here happens inside lock (_allPhotosLock). The long operations bracket their work
 * with a BeginProgress token that is handed back to EndProgress.
 */
using PhotoOrganizerAI.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using CommunityToolkit.WinUI;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Ellipse = Microsoft.UI.Xaml.Shapes.Ellipse;

namespace PhotoOrganizerAI.ViewModels
{
    public partial class MainViewModel
    {
        /// <summary>
        /// Banner text for the last audit. The audit writes its counts into it, and the delete and
        /// move methods overwrite it at the same moment they clear HasAuditResults.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _folderAuditReportText = string.Empty;
        /// <summary>
        /// Set true once an audit has filled MissingFromAlbumsPhotos.
        /// DeleteSelectedMissingFromDiskAsync and MoveSelectedMissingPhotosAsync set it back to
        /// false.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _hasAuditResults;
        /// <summary>
        /// Replaced as a whole on the UI thread at the end of each audit. A successful swap removes
        /// the entry whose path equals the disk copy it consumed.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private System.Collections.ObjectModel.ObservableCollection<PhotoScore> _missingFromAlbumsPhotos = new();

        /// <summary>
        /// Runs the whole audit. It takes a snapshot of the known photos, enumerates image files on
        /// a worker thread, classifies each file as matched or missing, and builds PhotoScore
        /// objects for the missing ones. It then publishes them on the UI thread, ends the progress
        /// bar and shows the results dialog. Any exception ends the progress bar, is logged and is
        /// reported in StatusText instead of being rethrown.
        /// </summary>
        public async Task AuditExternalFolderAsync(string folderPath)
        {
            // A blank or nonexistent folder only sets the status text. No progress starts, and
            // LastAuditedFolderPath keeps its old value.
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            {
                StatusText = $"Folder does not exist: {folderPath}";
                return;
            }

            // ── Photo Albums Audit Logic ──
            LastAuditedFolderPath = folderPath;
            StatusText = $"🔍 Auditing folder against Photo Albums: {folderPath}...";
            // The returned token must reach EndProgress on both the success path and the catch
            // path, or the progress display stays open.
            int auditToken = BeginProgress("Auditing Folder", $"Scanning photos in {Path.GetFileName(folderPath)}...", indeterminate: false);

            try
            {
                List<PhotoScore> allPhotos;
                lock (_allPhotosLock)
                {
                    // The copy is taken under the lock so the matching loop can run without
                    // holding it. When the master list is empty, the bound Photos collection is
                    // used instead.
                    allPhotos = _allPhotosList.Count > 0 ? _allPhotosList.ToList() : Photos.ToList();
                }

                // Build lookup indexes of known photos
                var knownFilePaths = new HashSet<string>(allPhotos.Select(p => p.FilePath).Where(p => !string.IsNullOrEmpty(p)), StringComparer.OrdinalIgnoreCase);
                // The fallback key is the lower-cased name joined to the size. For example,
                // "IMG_0042.JPG" of 2345678 bytes becomes "img_0042.jpg_2345678", so a copy of
                // that file at another path still counts as present.
                var knownSignatures = new HashSet<string>(allPhotos.Select(p => $"{p.FileName.ToLowerInvariant()}_{p.FileSizeBytes}"), StringComparer.OrdinalIgnoreCase);

                var diskFiles = new List<string>();
                // Enumeration runs on the thread pool. diskFiles is written only inside this
                // lambda, and it is read only after the await, so it needs no lock.
                await Task.Run(() =>
                {
                    try
                    {
                        // Enumeration covers all subfolders and skips those it may not read. Another
                        // exception here is logged and stops the scan, so only the files collected
                        // before it get audited.
                        foreach (var file in Directory.EnumerateFiles(folderPath, "*.*", ReadableSubfolders))
                        {
                            // Only files whose extension AuditImageExtensions contains are kept.
                            // Other files are not counted in totalDisk at all.
                            if (AuditImageExtensions.Contains(Path.GetExtension(file)))
                            {
                                diskFiles.Add(file);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(ex, "Directory enumeration error during audit: {Path}", folderPath);
                    }
                });

                // totalDisk counts only the image files collected above, and stays lower if
                // enumeration stopped early.
                int totalDisk = diskFiles.Count;
                var missingFilePaths = new List<string>();
                int existingCount = 0;

                // Step through all files on disk to find which ones are missing from the Photo Albums
                for (int i = 0; i < diskFiles.Count; i++)
                {
                    var filePath = diskFiles[i];
                    bool isMatch = false;

                    // Exact path match first, then filename + size match
                    if (knownFilePaths.Contains(filePath))
                    {
                        existingCount++;
                        isMatch = true;
                    }
                    else
                    {
                        try
                        {
                            // The disk metadata is read only for files whose exact path is
                            // unknown. When the read fails, the failure is logged at debug level
                            // and the file is counted as missing.
                            var fi = new FileInfo(filePath);
                            string sig = $"{fi.Name.ToLowerInvariant()}_{fi.Length}";
                            if (knownSignatures.Contains(sig))
                            {
                                existingCount++;
                                isMatch = true;
                            }
                        }
                        catch (Exception ex) { _logger?.LogDebug(ex, "FileInfo read failed for {File}", filePath); }
                    }

                    // missingFilePaths keeps enumeration order, which is the order the dialog and
                    // MissingFromAlbumsPhotos show later.
                    if (!isMatch)
                    {
                        missingFilePaths.Add(filePath);
                    }

                    // The display refreshes on every 15th file and on the last one. With 40 files,
                    // updates happen at indexes 0, 15, 30 and 39, giving 2.5%, 40%, 77.5% and
                    // 100%.
                    if (i % 15 == 0 || i == diskFiles.Count - 1)
                    {
                        double auditPercent = totalDisk > 0 ? ((i + 1) / (double)totalDisk) * 100.0 : 100.0;
                        string currentAuditFileName = Path.GetFileName(filePath);
                        // The detail line reflects only the file sampled at this index, not a
                        // running tally.
                        string currentAuditStatus = isMatch ? "Match found in Albums" : "Missing in Albums";
                        UpdateProgress(auditPercent, $"Auditing photo {i + 1} of {totalDisk}", $"{currentAuditFileName} · {currentAuditStatus}");
                    }
                }

                int missingCount = missingFilePaths.Count;
                var missingPhotoScores = new List<PhotoScore>();

                foreach (var mp in missingFilePaths)
                {
                    // Each missing entry is built from its path alone, tagged "Missing" and
                    // "Audit", and set to Review. Size and modified time are filled only when
                    // FileInfo can be read; otherwise they stay at their defaults.
                    var ps = new PhotoScore
                    {
                        FilePath = mp,
                        Tags = new System.Collections.ObjectModel.ObservableCollection<string> { "Missing", "Audit" },
                        Status = PhotoStatus.Review
                    };
                    try
                    {
                        var fi = new FileInfo(mp);
                        ps.FileSizeBytes = fi.Length;
                        ps.LastModifiedUtc = fi.LastWriteTimeUtc;
                    }
                    catch (Exception ex) { _logger?.LogDebug(ex, "Failed reading FileInfo for missing file: {File}", mp); }
                    missingPhotoScores.Add(ps);
                }

                // Populate the UI collection and results banner
                await RunOnUiAsync(() =>
                {
                    MissingFromAlbumsPhotos.Clear();
                    foreach (var ps in missingPhotoScores)
                    {
                        MissingFromAlbumsPhotos.Add(ps);
                    }

                    HasAuditResults = true;
                    FolderAuditReportText = $"Audit for '{folderPath}': {totalDisk} photos found on disk. {existingCount} exist in Photo Albums. {missingCount} are MISSING.";
                    StatusText = $"Audit Complete · {missingCount} missing photos found out of {totalDisk} in '{Path.GetFileName(folderPath)}'.";
                });
                
                // Progress ends before the dialog opens, so the progress display is not left
                // running while the user reads the results.
                EndProgress(auditToken);

                // The full missingPhotoScores list is passed on, so the dialog buttons work on
                // every missing file, not only the ones the list shows.
                await ShowAuditResultsDialogAsync(folderPath, totalDisk, existingCount, missingCount, missingPhotoScores);
            }
            catch (Exception ex)
            {
                // The failure path ends the same token that the success path ends at the end of
                // the try.
                EndProgress(auditToken);
                _logger?.LogError(ex, "Folder audit failed for: {Path}", folderPath);
                StatusText = $"Audit failed: {ex.Message}";
            }
        }

        /// <summary>
        /// Builds the results dialog in code and shows it on the UI thread. The Tag
        /// "FolderAuditResultsDialog" is how this method and its buttons find an open copy of the
        /// dialog. Exceptions inside are logged and not rethrown.
        /// </summary>
        private async Task ShowAuditResultsDialogAsync(string folderPath, int totalDisk, int existingCount, int missingCount, List<PhotoScore> missingPhotos)
        {
            await RunOnUiAsync(async () =>
            {
                try
                {
                    var window = App.MainWindow;
                    // Without a window or XamlRoot nothing is shown, and the method returns
                    // quietly.
                    if (window?.Content?.XamlRoot == null) return;

                    // WinUI allows only one ContentDialog open at a time, so an audit dialog still
                    // open from an earlier run is hidden before the new one is shown.
                    var oldDialog = window.Content.XamlRoot.Content.FindDescendants<ContentDialog>().FirstOrDefault(d => d.Tag as string == "FolderAuditResultsDialog");
                    if (oldDialog != null) oldDialog.Hide();

                    var panel = new StackPanel { Spacing = 16 };

                    var summaryText = new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(8, 0, 0, 0),
                        Spacing = 4,
                        Children =
                        {
                            new TextBlock { Text = "✨ Folder Audit Complete", FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.Bold, Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 220, 252, 231)) },
                            new TextBlock { Text = $"{missingCount} photos out of {totalDisk} found on disk are MISSING from Photo Albums", FontSize = 20, FontWeight = Microsoft.UI.Text.FontWeights.Bold, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White), TextWrapping = TextWrapping.Wrap, LineHeight = 26 },
                            new TextBlock { Text = $"✅ {existingCount} matched existing albums  •  📁 Folder: {Path.GetFileName(folderPath)}", FontSize = 12, Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 209, 213, 219)) }
                        }
                    };
                    // The summary text goes in the star-width column. The ellipse and icon have no
                    // column set, so both sit together in the 64-pixel column 0.
                    Grid.SetColumn(summaryText, 1);

                    // Summary card
                    var summaryCard = new Border
                    {
                        Background = new Microsoft.UI.Xaml.Media.LinearGradientBrush
                        {
                            StartPoint = new Windows.Foundation.Point(0, 0),
                            EndPoint = new Windows.Foundation.Point(1, 1),
                            GradientStops = new GradientStopCollection
                            {
                                new GradientStop { Color = Microsoft.UI.ColorHelper.FromArgb(255, 34, 197, 94), Offset = 0 },
                                new GradientStop { Color = Microsoft.UI.ColorHelper.FromArgb(255, 130, 100, 230), Offset = 1 }
                            }
                        },
                        CornerRadius = new Microsoft.UI.Xaml.CornerRadius(24),
                        Padding = new Microsoft.UI.Xaml.Thickness(24),
                        Child = new Grid
                        {
                            ColumnDefinitions =
                            {
                                new ColumnDefinition { Width = new GridLength(64) },
                                new ColumnDefinition { Width = new GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) }
                            },
                            Children =
                            {
                                new Ellipse { Width = 64, Height = 64, Fill = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(50, 255, 255, 255)), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center },
                                new FontIcon { Glyph = "\uE730", FontSize = 32, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                                summaryText
                            }
                        }
                    };
                    panel.Children.Add(summaryCard);

                    var actionRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 8) };
                    
                    var clusterDupesBtn = new Button
                    {
                        Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { new FontIcon { Glyph = "\uE716", FontSize = 14 }, new TextBlock { Text = "View Missing by Duplicate Clusters" } } },
                        Padding = new Thickness(16, 10, 16, 10),
                        CornerRadius = new CornerRadius(12),
                        Style = App.Current.Resources["AccentButtonStyle"] as Microsoft.UI.Xaml.Style
                    };
                    // The results dialog is hidden before the cluster dialog opens, because a
                    // second ContentDialog cannot be shown while this one is open. The same
                    // missing list is passed through to OpenClusteredDuplicatesDialogAsync.
                    clusterDupesBtn.Click += async (s, ev) =>
                    {
                        if (window.Content?.XamlRoot != null)
                        {
                            var dlg = window.Content.XamlRoot.Content.FindDescendants<ContentDialog>().FirstOrDefault(d => d.Tag as string == "FolderAuditResultsDialog");
                            if (dlg != null) dlg.Hide();
                        }
                        await OpenClusteredDuplicatesDialogAsync(folderPath, missingPhotos);
                    };
                    actionRow.Children.Add(clusterDupesBtn);

                    var swapDupesBtn = new Button
                    {
                        Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { new FontIcon { Glyph = "\uE8AB", FontSize = 14 }, new TextBlock { Text = "Batch Swap Higher-Quality Copies" } } },
                        Padding = new Thickness(16, 10, 16, 10),
                        CornerRadius = new CornerRadius(12),
                        Style = App.Current.Resources["AccentButtonStyle"] as Microsoft.UI.Xaml.Style
                    };
                    // The button is disabled while the analysis and the swap run, so repeated
                    // clicks cannot start overlapping swaps. The results dialog stays open during
                    // this.
                    swapDupesBtn.Click += async (s, ev) =>
                    {
                        swapDupesBtn.IsEnabled = false;
                        var groups = await AnalyzeClusteredDuplicatesAsync(folderPath, missingPhotos);
                        // An empty or null cluster result only sets the status text, and nothing
                        // is swapped.
                        if (groups != null && groups.Count > 0)
                        {
                            await BatchSwapAllHigherQualityExactNamedAsync(groups);
                        }
                        else
                        {
                            StatusText = "No duplicate clusters or photo bursts found to swap.";
                        }
                        swapDupesBtn.IsEnabled = true;
                    };
                    actionRow.Children.Add(swapDupesBtn);
                    panel.Children.Add(actionRow);

                    var listView = new ListView
                    {
                        Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 30, 30, 36)),
                        CornerRadius = new CornerRadius(20),
                        MaxHeight = 360,
                        BorderThickness = new Thickness(1),
                        BorderBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 45, 45, 55)),
                        FontSize = 12,
                        FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("JetBrains Mono, Segoe UI, Consolas")
                    };
                    
                    // Only the first 150 missing files are listed. Sizes use integer KB, so
                    // 2345678 bytes shows as 2290 KB.
                    var displayList = missingPhotos.Take(150).Select(p => p.FileName + " · " + (p.FileSizeBytes / 1024) + " KB").ToList();
                    // When nothing is missing, the list shows a single message line instead of
                    // staying empty.
                    if (displayList.Count == 0) displayList.Add("No missing photos — every file on disk is listed in your Photo Albums!");
                    listView.ItemsSource = displayList;
                    panel.Children.Add(listView);

                    var closeBtn = new Button
                    {
                        Content = "Done",
                        Style = App.Current.Resources["AccentButtonStyle"] as Microsoft.UI.Xaml.Style,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Padding = new Thickness(24, 8, 24, 8),
                        CornerRadius = new CornerRadius(12)
                    };
                    // The dialog is found through the open popups of the XamlRoot, not the visual
                    // tree search the other buttons use. In both cases the lookup key is the Tag.
                    closeBtn.Click += (s, e) => { if (window.Content?.XamlRoot != null) { var dlg = VisualTreeHelper.GetOpenPopupsForXamlRoot(window.Content.XamlRoot).Select(p => p.Child).OfType<ContentDialog>().FirstOrDefault(d => d.Tag as string == "FolderAuditResultsDialog"); if (dlg != null) dlg.Hide(); } };

                    // The close button sits in the last auto-width column, and the star column in
                    // the middle pushes it to the right edge.
                    var footer = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } }, Children = { closeBtn } };
                    Grid.SetColumn(closeBtn, 2);
                    panel.Children.Add(footer);

                    // The Tag set here is the key every lookup above depends on. Changing it in
                    // one place breaks hiding from the other places.
                    var dialog = new ContentDialog
                    {
                        XamlRoot = window.Content.XamlRoot,
                        Content = panel,
                        MaxWidth = 700,
                        Background = Application.Current.Resources["CardBackgroundFillColorDefaultBrush"] as Microsoft.UI.Xaml.Media.Brush,
                        Tag = "FolderAuditResultsDialog"
                    };
                    // ShowAsync is awaited inside the UI-thread lambda, so the lambda finishes
                    // only when the dialog closes.
                    await dialog.ShowAsync();
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Failed to render folder audit dialog");
                }
            });
        }

        /// <summary>
        /// Runs the analysis with the progress bar shown, then shows AuditDuplicatesDialog. When
        /// no cluster has two or more photos, it reports that in the status text and returns
        /// without a dialog.
        /// </summary>
        public async Task OpenClusteredDuplicatesDialogAsync(string folderPath, List<PhotoScore>? diskMissingPhotos = null)
        {
            // Same folder check as the audit: a bad path only sets the status text, and no
            // progress starts.
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            {
                StatusText = $"Folder does not exist: {folderPath}";
                return;
            }

            // The progress token is ended right after the analysis, before the empty check, so
            // both the empty path and the dialog path leave no progress running.
            int token = BeginProgress("Clustering Duplicates & Bursts", $"Analyzing duplicate bursts in {Path.GetFileName(folderPath)}...", indeterminate: false);

            try
            {
                // AnalyzeClusteredDuplicatesAsync logs its own failures, so an analysis error
                // arrives here as an empty list rather than an exception.
                var clusterGroups = await AnalyzeClusteredDuplicatesAsync(folderPath, diskMissingPhotos);
                EndProgress(token);

                if (clusterGroups == null || clusterGroups.Count == 0)
                {
                    StatusText = $"No duplicate clusters or burst groups found in '{Path.GetFileName(folderPath)}'.";
                    return;
                }

                // LaunchAudit runs on the UI thread with the folder and groups. The catch below
                // mainly sees errors from this step.
                await RunOnUiAsync(() => LaunchAudit(folderPath, clusterGroups));
            }
            catch (Exception ex)
            {
                EndProgress(token);
                _logger?.LogError(ex, "Failed to open clustered duplicates dialog for: {Path}", folderPath);
                StatusText = $"Clustering error: {ex.Message}";
            }
        }

        /// <summary>
        /// Runs RunFolderAnalysis on the thread pool, which fills results through the ref
        /// parameter. An exception there is logged, and the method returns whatever the list holds
        /// at that point.
        /// </summary>
        public async Task<List<AuditClusterGroup>> AnalyzeClusteredDuplicatesAsync(string folderPath, List<PhotoScore>? diskMissingPhotos = null)
        {
            var results = new List<AuditClusterGroup>();

            await Task.Run(() =>
            {
                try
                {
                    RunFolderAnalysis(folderPath, diskMissingPhotos, ref results);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Cluster analysis failed");
                }
            });

            return results;
        }

        /// <summary>
        /// The earlier analysis: clusters by normalized file name only and marks no keepers. The callers use
        /// AnalyzeClusteredDuplicatesAsync, whose multi-layer analysis (RunFolderAnalysis) groups by hash too.
        /// </summary>
        public async Task<List<AuditClusterGroup>> AnalyzeClusteredDuplicatesByNameAsync(string folderPath, List<PhotoScore>? diskMissingPhotos = null)
        {
            var results = new List<AuditClusterGroup>();

            await Task.Run(() =>
            {
                try
                {
                    // Keys are compared case-insensitively, so "IMG_0042" and "img_0042" fall into
                    // the same cluster.
                    var clusters = new Dictionary<string, List<PhotoScore>>(StringComparer.OrdinalIgnoreCase);

                    // At most one suffix is removed. "IMG_0042_burst_3.jpg" loses "_burst_3"
                    // through the first pattern, and that result is returned at once.
                    // "IMG_0042_2.jpg" and "IMG_0042_old.jpg" both lose the suffix through the
                    // second pattern. Either way the key is "IMG_0042".
                    string normalizeClusterKey(string fileName)
                    {
                        var stem = Path.GetFileNameWithoutExtension(fileName);
                        var normalized = System.Text.RegularExpressions.Regex.Replace(stem, @"_(burst|duplicate|copy)_[a-z0-9_-]+$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (normalized != stem) return normalized;
                        return System.Text.RegularExpressions.Regex.Replace(normalized, @"_(\d+|old|new)$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    }

                    // A photo is added only once per cluster, judged by a case-insensitive path
                    // comparison. The check scans the cluster list, so its cost grows with the
                    // cluster size.
                    void addPhotoToClusters(PhotoScore p)
                    {
                        var key = normalizeClusterKey(p.FileName);
                        if (!clusters.TryGetValue(key, out var list))
                        {
                            list = new List<PhotoScore>();
                            clusters[key] = list;
                        }
                        if (!list.Any(x => x.FilePath.Equals(p.FilePath, StringComparison.OrdinalIgnoreCase)))
                        {
                            list.Add(p);
                        }
                    }

                    // Photos from the audit are added first, so in each cluster they come before
                    // the snapshot photos.
                    if (diskMissingPhotos != null)
                    {
                        foreach (var p in diskMissingPhotos) addPhotoToClusters(p);
                    }

                    // The lock is held for the whole loop, including a File.Exists call per photo,
                    // so other users of _allPhotosList wait while that disk I/O runs.
                    lock (_allPhotosLock)
                    {
                        var snapshot = _allPhotosList.Count > 0 ? _allPhotosList.ToList() : Photos.ToList();
                        foreach (var p in snapshot)
                        {
                            bool inFolder = p.FilePath.StartsWith(folderPath, StringComparison.OrdinalIgnoreCase) ||
                                           p.FilePath.StartsWith(folderPath + "_Missing", StringComparison.OrdinalIgnoreCase);
                            // A photo counts as missing when its flag is set or its file is not
                            // found on disk.
                            bool isMissing = p.IsMissingFile || !File.Exists(p.FilePath);

                            if (!inFolder && isMissing)
                            {
                                var normRoot = folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                                var normFile = p.FilePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                                if (normFile.Length > normRoot.Length && normFile[normRoot.Length] == Path.DirectorySeparatorChar)
                                {
                                    inFolder = true;
                                }
                            }

                            // Missing photos are added even when they lie outside the audited
                            // folder, so clusters can mix files from other locations.
                            if (inFolder || isMissing)
                            {
                                addPhotoToClusters(p);
                            }
                        }
                    }

                    foreach (var kvp in clusters)
                    {
                        var clusterPhotos = kvp.Value;
                        // Single-photo clusters are dropped, so every returned group holds at
                        // least two items.
                        if (clusterPhotos.Count < 2) continue;

                        var group = new AuditClusterGroup
                        {
                            BaseName = kvp.Key,
                            FolderPath = folderPath,
                            IsExpanded = true
                        };

                        foreach (var photo in clusterPhotos)
                        {
                            bool isMissing = false;
                            // A path containing "_Missing" anywhere counts as missing without any
                            // disk check. If File.Exists throws, the photo is treated as present.
                            if (photo.IsMissingFile || photo.FilePath.Contains("_Missing"))
                            {
                                isMissing = true;
                            }
                            else
                            {
                                try
                                {
                                    if (!File.Exists(photo.FilePath))
                                    {
                                        isMissing = true;
                                    }
                                }
                                catch { }
                            }

                            // Items start unselected. Origin is decided only by the missing check
                            // above, and the search stages below do not change it to InAlbums.
                            var item = new AuditClusterItem
                            {
                                Photo = photo,
                                FileName = Path.GetFileName(photo.FilePath),
                                FilePath = photo.FilePath,
                                IsSelected = false,
                                Origin = isMissing ? PhotoOrganizerAI.Models.AuditPhotoOrigin.MissingOnDisk : AuditPhotoOrigin.InAlbums,
                                IsMissingFile = isMissing
                            };

                            // Only missing items are searched. There are three stages, each
                            // running only if the ones before found nothing: a present snapshot
                            // photo with the same key or name, a scan beside the audited folder,
                            // and a scan under the photo's grandparent folder.
                            if (item.Origin == PhotoOrganizerAI.Models.AuditPhotoOrigin.MissingOnDisk)
                            {
                                string baseName = normalizeClusterKey(photo.FileName);
                                bool foundMatch = false;

                                PhotoScore? foundMatchPhoto = null;

                                lock (_allPhotosLock)
                                {
                                    // A fresh snapshot is taken for each missing item, under the
                                    // lock, so this stage sees changes made since the loop began.
                                    var snapshot = _allPhotosList.Count > 0 ? _allPhotosList.ToList() : Photos.ToList();
                                    // A candidate is any other PhotoScore object whose normalized
                                    // key matches, or whose file name matches exactly, ignoring
                                    // case.
                                    var possible = snapshot.Where(p => p != photo && (normalizeClusterKey(p.FileName).Equals(baseName, StringComparison.OrdinalIgnoreCase) || string.Equals(p.FileName, photo.FileName, StringComparison.OrdinalIgnoreCase))).ToList();
                                    foreach (var cand in possible)
                                    {
                                        bool candMissing = cand.IsMissingFile || cand.FilePath.Contains("_Missing");
                                        if (!candMissing)
                                        {
                                            try
                                            {
                                                if (!File.Exists(cand.FilePath))
                                                {
                                                    candMissing = true;
                                                }
                                                else
                                                {
                                                    var fi = new FileInfo(cand.FilePath);
                                                    // A file of zero length, or one modified more than
                                                    // two minutes in the future, is treated as missing.
                                                    // The first candidate in snapshot order that
                                                    // survives these checks becomes foundMatchPhoto.
                                                    if (fi.Length == 0 || fi.LastWriteTimeUtc > DateTime.UtcNow.AddMinutes(2))
                                                    {
                                                        candMissing = true;
                                                    }
                                                }
                                            }
                                            catch { }
                                        }

                                        if (!candMissing)
                                        {
                                            foundMatchPhoto = cand;
                                            foundMatch = true;
                                            break;
                                        }
                                    }
                                }

                                // Stage two starts from the audited folder's parent directory,
                                // with depth 1: that directory plus up to 30 subfolders, reading
                                // the first 50 files of each. The audited folder itself and
                                // folders ending in "_Missing" are skipped, and seenFolders stops
                                // any folder from being visited twice.
                                if (!foundMatch)
                                {
                                    try
                                    {
                                        var rootDir = Path.GetDirectoryName(folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                                        if (!string.IsNullOrWhiteSpace(rootDir) && Directory.Exists(rootDir))
                                        {
                                            var seenFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                                            void searchAlbumsInFolder(string dir, int depth)
                                            {
                                                if (foundMatch) return;
                                                if (dir.Equals(folderPath, StringComparison.OrdinalIgnoreCase) || dir.EndsWith("_Missing", StringComparison.OrdinalIgnoreCase)) return;
                                                if (!seenFolders.Add(dir)) return;

                                                var files = Directory.EnumerateFiles(dir).Take(50).ToList();
                                                var candidates = files.Where(f =>
                                                {
                                                    var fName = Path.GetFileNameWithoutExtension(f);
                                                    // Only image files whose stem equals the key, or
                                                    // normalizes to it, match the key "IMG_0042".
                                                    if (!AuditImageExtensions.Contains(Path.GetExtension(f))) return false;
                                                    return normalizeClusterKey(fName).Equals(baseName, StringComparison.OrdinalIgnoreCase) ||
                                                           fName.Equals(photo.FileName, StringComparison.OrdinalIgnoreCase) ||
                                                           fName.Equals(baseName, StringComparison.OrdinalIgnoreCase);
                                                }).ToList();

                                                // The first candidate with a nonzero length wins,
                                                // and the PhotoScore is changed in place, so every
                                                // list holding that object sees the new path.
                                                // item.FilePath and item.FileName, copied earlier,
                                                // keep their old values.
                                                foreach (var found in candidates)
                                                {
                                                    var fi = new FileInfo(found);
                                                    if (fi.Length > 0)
                                                    {
                                                        photo.FilePath = found;
                                                        photo.FileSizeBytes = fi.Length;
                                                        photo.IsMissingFile = false;
                                                        foundMatch = true;
                                                        break;
                                                    }
                                                }

                                                if (!foundMatch && depth > 0)
                                                {
                                                    foreach (var subDir in Directory.EnumerateDirectories(dir).Take(30))
                                                    {
                                                        searchAlbumsInFolder(subDir, depth - 1);
                                                        if (foundMatch) break;
                                                    }
                                                }
                                            }

                                            // An I/O error anywhere in this recursion reaches the
                                            // empty catch, which ends stage two with no match.
                                            searchAlbumsInFolder(rootDir, 1);
                                        }
                                    }
                                    catch { }
                                }

                                // Stage three scans the grandparent of the photo's folder, three
                                // levels deep, reading up to 80 files and 50 subfolders per
                                // directory. For "D:\Trip\Day1\IMG_0042.jpg" it starts at
                                // "D:\Trip". This stage does not skip the audited folder or
                                // "_Missing" folders.
                                if (!foundMatch)
                                {
                                    try
                                    {
                                        var parentDir = Path.GetDirectoryName(photo.FilePath);
                                        if (!string.IsNullOrWhiteSpace(parentDir))
                                        {
                                            var grandParent = Path.GetDirectoryName(parentDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                                            if (!string.IsNullOrWhiteSpace(grandParent) && Directory.Exists(grandParent))
                                            {
                                                string? foundExact = null;
                                                string? foundWithExt = null;
                                                // A matching file with one of these extensions goes
                                                // to foundWithExt, and any other matching file goes
                                                // to foundExact. Inside one directory every match
                                                // overwrites the earlier one. The scan stops
                                                // descending once either variable is set.
                                                var exts = new[] { ".jpg", ".jpeg", ".png", ".webp", ".heic", ".dng", ".cr2", ".nef", ".arw", ".rw2", ".orf", ".pef", ".raf" };
                                                var checkedDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                                                void scanForMatch(string dir, int depth)
                                                {
                                                    if (foundExact != null || foundWithExt != null || !checkedDirs.Add(dir)) return;
                                                    var files = Directory.EnumerateFiles(dir).Take(80).ToList();
                                                    foreach (var f in files)
                                                    {
                                                        var stem = Path.GetFileNameWithoutExtension(f);
                                                        var ext = Path.GetExtension(f);
                                                        var normF = normalizeClusterKey(f);
                                                        
                                                        // A file matches when its stem, or its normalized
                                                        // name, equals the cluster key. Only while nothing
                                                        // has matched yet does a stem equal to the photo's
                                                        // own stem count as well.
                                                        if (stem.Equals(baseName, StringComparison.OrdinalIgnoreCase) || normF.Equals(baseName, StringComparison.OrdinalIgnoreCase))
                                                        {
                                                            if (exts.Contains(ext.ToLowerInvariant()))
                                                                foundWithExt = f;
                                                            else
                                                                foundExact = f;
                                                        }
                                                        else if (foundExact == null && foundWithExt == null && stem.Equals(Path.GetFileNameWithoutExtension(photo.FileName), StringComparison.OrdinalIgnoreCase))
                                                        {
                                                            if (exts.Contains(ext.ToLowerInvariant()))
                                                                foundWithExt = f;
                                                            else
                                                                foundExact = f;
                                                        }
                                                    }

                                                    if (foundExact == null && foundWithExt == null && depth > 0)
                                                    {
                                                        foreach (var sub in Directory.EnumerateDirectories(dir).Take(50))
                                                        {
                                                            scanForMatch(sub, depth - 1);
                                                            if (foundExact != null || foundWithExt != null) break;
                                                        }
                                                    }
                                                };

                                                scanForMatch(grandParent, 3);
                                                // A match with an image extension is preferred over
                                                // one without. A zero-length hit is ignored, so the
                                                // item stays unmatched.
                                                var foundPath = foundWithExt ?? foundExact;
                                                if (foundPath != null)
                                                {
                                                    var fi = new FileInfo(foundPath);
                                                    if (fi.Length > 0)
                                                    {
                                                        photo.FilePath = foundPath;
                                                        photo.FileSizeBytes = fi.Length;
                                                        photo.IsMissingFile = false;
                                                        foundMatch = true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch { }
                                }

                                // Origin becomes Both only when stage one found a present album
                                // photo. Example: album copy scored 80, missing copy scored 65, so
                                // the text notes the higher album score. Matches from stages two
                                // and three get the "next to albums folder" text instead.
                                if (foundMatchPhoto != null && foundMatch)
                                {
                                    item.MatchingAlbumItem = new AuditClusterItem
                                    {
                                        Photo = foundMatchPhoto,
                                        FileName = Path.GetFileName(foundMatchPhoto.FilePath),
                                        FilePath = foundMatchPhoto.FilePath,
                                        IsMissingFile = false,
                                        Origin = AuditPhotoOrigin.InAlbums
                                    };
                                    item.Origin = PhotoOrganizerAI.Models.AuditPhotoOrigin.Both;
                                    item.ComparisonResult = foundMatchPhoto.OverallScore > photo.OverallScore ? "Exists in Album with higher score." : "Exists in Album.";
                                }
                                else if (!foundMatch)
                                {
                                    item.ComparisonResult = "Missing. Does not exist in albums.";
                                }
                                else
                                {
                                    item.ComparisonResult = "File bytes found next to albums folder.";
                                }
                            }

                            group.Items.Add(item);
                        }

                        // After all items in cluster are processed, check for higher-quality copies on disk or re-assign matches
                        foreach (var item in group.Items)
                        {
                            if (item.Origin == PhotoOrganizerAI.Models.AuditPhotoOrigin.MissingOnDisk)
                            {
                                var higherQualityOnDisk = group.Items.FirstOrDefault(i =>
                                    i.Origin == AuditPhotoOrigin.InAlbums &&
                                    (i.Photo.OverallScore > item.Photo.OverallScore ||
                                     (Math.Abs(i.Photo.OverallScore - item.Photo.OverallScore) < 0.1 && i.Photo.FileSizeBytes > item.Photo.FileSizeBytes)));
                                if (higherQualityOnDisk != null)
                                {
                                    item.MatchingAlbumItem = higherQualityOnDisk;
                                    item.ComparisonResult = $"Target missing on disk (score: {item.Photo.OverallScore:F0}). Higher quality copy found on disk (score: {higherQualityOnDisk.Photo.OverallScore:F0})! Click 'Swap with Higher Quality' to upgrade.";
                                }
                            }
                            else if (item.Origin == AuditPhotoOrigin.InAlbums)
                            {
                                // An album item gets only a warning text here; MatchingAlbumItem
                                // is not set on it in this direction.
                                var missingOnDiskVersion = group.Items.FirstOrDefault(i =>
                                    i.Origin == PhotoOrganizerAI.Models.AuditPhotoOrigin.MissingOnDisk &&
                                    (i.Photo.OverallScore > item.Photo.OverallScore ||
                                     (Math.Abs(i.Photo.OverallScore - item.Photo.OverallScore) < 0.1 && i.Photo.FileSizeBytes > item.Photo.FileSizeBytes)));
                                if (missingOnDiskVersion != null)
                                {
                                    item.ComparisonResult = $"Current photo in disk folder has lower quality (score: {item.Photo.OverallScore:F0}) than the higher-quality version MISSING on disk (score: {missingOnDiskVersion.Photo.OverallScore:F0})!";
                                }
                            }
                        }

                        // Groups are added in dictionary enumeration order, not sorted.
                        results.Add(group);
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Cluster analysis failed");
                }
            });

            return results;
        }

        /// <summary>
        /// For each item, the method finds what to delete in this order: a directory at the path,
        /// the path plus "_Missing" as a directory, a file at the path, then a file with the same
        /// name in the parent folder. It deletes what it finds, removes the photo from
        /// _allPhotosList, and returns the count it tallied. Failures for one item are swallowed,
        /// and the loop goes on to the next.
        /// </summary>
        public async Task<int> DeleteSelectedMissingFromDiskAsync(List<AuditClusterItem> items)
        {
            if (items == null || items.Count == 0) return 0;

            int deleted = 0;
            int token = BeginProgress($"Deleting {items.Count} Missing Photos...", $"Photo 0 of {items.Count}", indeterminate: false);

            try
            {
                await Task.Run(() =>
                {
                    for (int idx = 0; idx < items.Count; idx++)
                    {
                        var item = items[idx];
                        try
                        {
                            if (!string.IsNullOrWhiteSpace(item.FilePath))
                            {
                                string? foundPath = null;
                                // A directory is removed recursively. If that throws, the error is
                                // swallowed, and foundPath is still set.
                                if (Directory.Exists(item.FilePath))
                                {
                                    try { Directory.Delete(item.FilePath, true); } catch { }
                                    foundPath = item.FilePath;
                                }
                                else
                                {
                                    var altMissing = item.FilePath + "_Missing";
                                    if (Directory.Exists(altMissing))
                                    {
                                        try { Directory.Delete(altMissing, true); } catch { }
                                        foundPath = altMissing;
                                    }
                                    else if (File.Exists(item.FilePath))
                                    {
                                        foundPath = item.FilePath;
                                    }
                                    else
                                    {
                                        try
                                        {
                                            var parent = Path.GetDirectoryName(item.FilePath);
                                            if (!string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent))
                                            {
                                                var fileName = Path.GetFileName(item.FilePath);
                                                // Only a file with the item's own name is deleted, never
                                                // its unnumbered original ("IMG_0042.jpg" for
                                                // "IMG_0042_2.jpg").
                                                var match = Directory.EnumerateFiles(parent)
                                                    .FirstOrDefault(f => Path.GetFileName(f).Equals(fileName, StringComparison.OrdinalIgnoreCase));

                                                // This branch counts its own deletion and leaves
                                                // foundPath null, so the list entry is removed below
                                                // by object reference.
                                                if (match != null)
                                                {
                                                    try { File.Delete(match); deleted++; } catch { }
                                                }
                                            }
                                        }
                                        catch { }
                                    }
                                }

                                // Only the first list entry whose path starts with foundPath is
                                // removed, even when a whole directory was deleted.
                                if (foundPath != null)
                                {
                                    try { File.Delete(foundPath); deleted++; } catch { }
                                    
                                    lock (_allPhotosLock)
                                    {
                                        var toRem = _allPhotosList.FirstOrDefault(p => p.FilePath.StartsWith(foundPath, StringComparison.OrdinalIgnoreCase));
                                        if (toRem != null) _allPhotosList.Remove(toRem);
                                    }
                                }
                                else
                                {
                                    // With nothing found on disk, the photo is still removed from
                                    // the master list, so the entry disappears even though no file
                                    // was deleted.
                                    lock (_allPhotosLock)
                                    {
                                        _allPhotosList.Remove(item.Photo);
                                    }
                                }
                            }
                        }
                        catch { }

                        // Progress advances for every item, including ones that failed or were
                        // skipped.
                        double percent = ((idx + 1) / (double)items.Count) * 100.0;
                        UpdateProgress(percent, $"Deleting photo {idx + 1} of {items.Count}", item.FileName + " · Successfully deleted from disk");
                    }
                });

                // The UI reset runs on the UI thread after all items, and it clears the audit
                // banner whatever the number deleted.
                await RunOnUiAsync(() =>
                {
                    HasAuditResults = false;
                    FolderAuditReportText = "Folder audit found no missing files on disk.";
                    ApplyFilter(-1);
                    StatusText = $"🗑️ Deleted {deleted} missing photos from disk and all Photo Albums.";
                });

                return deleted;
            }
            finally
            {
                // The progress token ends here even if the UI update throws.
                EndProgress(token);
            }
        }

        /// <summary>
        /// Moves each item's file into destinationFolder, creating the folder first. That creation
        /// runs before the try block, so a failure there propagates and no progress starts. The
        /// source is the exact path when it exists, otherwise a file with the same name, ignoring
        /// case, in the parent folder. Failed moves are swallowed and not counted.
        /// </summary>
        public async Task<int> MoveSelectedMissingPhotosAsync(List<AuditClusterItem> items, string destinationFolder)
        {
            if (items == null || items.Count == 0 || string.IsNullOrWhiteSpace(destinationFolder)) return 0;

            if (!Directory.Exists(destinationFolder))
            {
                Directory.CreateDirectory(destinationFolder);
            }

            int moved = 0;
            int token = BeginProgress($"Moving {items.Count} Missing Photos...", $"Photo 0 of {items.Count}", indeterminate: false);

            try
            {
                await Task.Run(() =>
                {
                    for (int idx = 0; idx < items.Count; idx++)
                    {
                        var item = items[idx];
                        try
                        {
                            string? sourcePath = null;
                            if (!string.IsNullOrWhiteSpace(item.FilePath))
                            {
                                if (File.Exists(item.FilePath))
                                {
                                    sourcePath = item.FilePath;
                                }
                                else
                                {
                                    var parent = Path.GetDirectoryName(item.FilePath);
                                    if (!string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent))
                                    {
                                        var fileName = Path.GetFileName(item.FilePath);
                                        sourcePath = Directory.EnumerateFiles(parent)
                                            .FirstOrDefault(f => Path.GetFileName(f).Equals(fileName, StringComparison.OrdinalIgnoreCase));
                                    }
                                }
                            }

                            if (sourcePath != null && File.Exists(sourcePath))
                            {
                                // The target name comes from GetAvailableMovePath. File.Move with
                                // overwrite false throws if that path already exists, and the item
                                // is then skipped.
                                var destPath = GetAvailableMovePath(Path.Combine(destinationFolder, Path.GetFileName(sourcePath)));

                                File.Move(sourcePath, destPath, false);
                                moved++;

                                // The item and its PhotoScore take the new path right after the
                                // move, before the master list is searched.
                                item.Photo.FilePath = destPath;
                                item.FilePath = destPath;
                                item.FileName = Path.GetFileName(destPath);

                                lock (_allPhotosLock)
                                {
                                    // item.FilePath already equals destPath here, so the search
                                    // matches an entry holding either the new or the old path.
                                    // Only the first match is updated.
                                    var existing = _allPhotosList.FirstOrDefault(p => p.FilePath.Equals(item.FilePath, StringComparison.OrdinalIgnoreCase) || p.FilePath.Equals(sourcePath, StringComparison.OrdinalIgnoreCase));
                                    if (existing != null)
                                    {
                                        existing.FilePath = destPath;
                                    }
                                }
                            }
                        }
                        catch { }

                        double percent = ((idx + 1) / (double)items.Count) * 100.0;
                        UpdateProgress(percent, $"Moving photo {idx + 1} of {items.Count}", item.FileName + $" · Moved to '{Path.GetFileName(destinationFolder)}'");
                    }
                });

                // As in the delete method, the banner is cleared and the view refreshed on the UI
                // thread after every item is done.
                await RunOnUiAsync(() =>
                {
                    HasAuditResults = false;
                    FolderAuditReportText = "Folder audit found no missing files on disk.";
                    ApplyFilter(-1);
                    StatusText = $"📦 Moved {moved} missing photos to '{Path.GetFileName(destinationFolder)}'.";
                });

                return moved;
            }
            finally
            {
                EndProgress(token);
            }
        }

        /// <summary>
        /// The paths go into a case-insensitive set, so two items with the same path count once.
        /// The loop only moves the progress bar, reaching 100% before any file is touched. The
        /// deletion itself is one _scanService.DeletePhotosAsync call after it.
        /// </summary>
        public async Task<int> DeleteSelectedInAlbumPhotosAsync(List<AuditClusterItem> items)
        {
            if (items == null || items.Count == 0) return 0;

            var toDeletePaths = items.Select(i => i.FilePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            int token = BeginProgress($"Deleting {items.Count} In-Album Photos...", $"Photo 0 of {items.Count}", indeterminate: false);

            try
            {
                for (int idx = 0; idx < items.Count; idx++)
                {
                    var item = items[idx];
                    double percent = ((idx + 1) / (double)items.Count) * 100.0;
                    UpdateProgress(percent, $"Deleting in-album photo {idx + 1} of {items.Count}", item.FileName + $" · Removing from album & disk");
                }

                await _scanService.DeletePhotosAsync(toDeletePaths, null);
                lock (_allPhotosLock)
                {
                    // The master list drops every photo whose path is in the set, using the set's
                    // case-insensitive comparison.
                    _allPhotosList.RemoveAll(p => toDeletePaths.Contains(p.FilePath));
                }
                await RunOnUiAsync(() =>
                {
                    ApplyFilter(-1);
                    StatusText = $"🗑️ Deleted {toDeletePaths.Count} duplicate photos from In-Albums & disk.";
                });
                // The return value is the number of distinct paths requested; the outcome of the
                // service call is not inspected.
                return toDeletePaths.Count;
            }
            catch (Exception ex)
            {
                // Any failure, from the service or the UI update, returns 0 and sets the status
                // text directly. EndProgress still runs in the finally block.
                _logger?.LogError(ex, "Failed deleting in-album photos");
                StatusText = $"Delete error: {ex.Message}";
                return 0;
            }
            finally
            {
                EndProgress(token);
            }
        }

        /// <summary>
        /// Overwrites the album file with the disk copy, deletes the disk copy, and copies its
        /// scores, size, dimensions, hash and known date onto the album photo. It then reloads the
        /// thumbnail, saves and flushes the cache, marks the item as keeper and refreshes the
        /// views. It returns false without touching anything when either item is null, either path
        /// is blank, or the disk copy is gone.
        /// </summary>
        public async Task<bool> SwapPhotoWithHigherQualityAsync(AuditClusterItem albumItem, AuditClusterItem higherQualityDiskItem)
        {
            if (albumItem == null || higherQualityDiskItem == null) return false;
            if (string.IsNullOrWhiteSpace(albumItem.FilePath) || string.IsNullOrWhiteSpace(higherQualityDiskItem.FilePath)) return false;
            if (!File.Exists(higherQualityDiskItem.FilePath)) return false;

            int token = 0;
            // When an operation is already active, no new progress starts and token stays 0, and
            // the finally block uses that to leave the outer progress alone.
            if (!IsOperationActive)
            {
                token = BeginProgress($"Swapping '{albumItem.FileName}'...", "Upgrading album photo with higher quality copy...", indeterminate: true);
            }

            try
            {
                await Task.Run(() =>
                {
                    var destDir = Path.GetDirectoryName(albumItem.FilePath);
                    // The album folder is recreated if it no longer exists, so the copy has a
                    // place to land.
                    if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir)) 
                        Directory.CreateDirectory(destDir);

                    // Copy higher quality file directly to album path (preserving album location)
                    File.Copy(higherQualityDiskItem.FilePath, albumItem.FilePath, true);

                    // Delete the source copy once it has been copied into the album
                    if (File.Exists(higherQualityDiskItem.FilePath) && !string.Equals(albumItem.FilePath, higherQualityDiskItem.FilePath, StringComparison.OrdinalIgnoreCase))
                    {
                        // If the copy throws, this delete never runs, so the source file survives
                        // a failed copy.
                        File.Delete(higherQualityDiskItem.FilePath);
                    }
                });

                // Update metadata from the high quality file analysis
                albumItem.Photo.FileSizeBytes = higherQualityDiskItem.Photo.FileSizeBytes;
                albumItem.Photo.Width = higherQualityDiskItem.Photo.Width;
                albumItem.Photo.Height = higherQualityDiskItem.Photo.Height;
                albumItem.Photo.OverallScore = higherQualityDiskItem.Photo.OverallScore;
                albumItem.Photo.SharpnessScore = higherQualityDiskItem.Photo.SharpnessScore;
                albumItem.Photo.FocusScore = higherQualityDiskItem.Photo.FocusScore;
                // These assignments change only the in-memory PhotoScore. They become durable only
                // through SaveScoreAsync below.
                albumItem.Photo.PerceptualHash = higherQualityDiskItem.Photo.PerceptualHash;
                
                // Copy DateTaken from the higher quality copy when it is known
                if (higherQualityDiskItem.Photo.DateTaken != default)
                {
                    albumItem.Photo.DateTaken = higherQualityDiskItem.Photo.DateTaken;
                }

                // Force thumbnail reload from the updated album path
                albumItem.Photo.Thumbnail = null;
                albumItem.Photo.ThumbnailLoaded = false;
                if (_thumbnailService != null)
                {
                    // The thumbnail load is not awaited, so the swap continues while the image
                    // reloads.
                    albumItem.Photo.LoadThumbnailAsync(_thumbnailService, 220, forceUpgrade: false);
                }

                // Save updated metadata to the cache and flush it to disk
                await _cacheService.SaveScoreAsync(albumItem.Photo);
                // The score is saved first and then the cache is flushed, so the new values reach
                // disk in that order.
                await _cacheService.FlushToDiskAsync();

                // Resolve the duplicated item status
                albumItem.IsKeeper = true;
                albumItem.IsDuplicate = false;
                albumItem.IsSelected = false;

                await RunOnUiAsync(() =>
                {
                    // The entry removed is the one whose path matches the disk copy that was just
                    // deleted.
                    var found = MissingFromAlbumsPhotos.FirstOrDefault(p => string.Equals(p.FilePath, higherQualityDiskItem.FilePath, StringComparison.OrdinalIgnoreCase));
                    if (found != null)
                    {
                        MissingFromAlbumsPhotos.Remove(found);
                    }
                    
                    // Each event album is told to re-raise its change notifications, so album
                    // views pick up the new size and score.
                    foreach (var ae in EventAlbums)
                    {
                        ae.NotifyChanges();
                    }
                    
                    UpdateGlobalStats();
                    ApplyFilter(-1);
                    StatusText = $"🔄 Swapped '{albumItem.FileName}' with higher-quality version (Score: {albumItem.Photo.OverallScore:F0}).";
                });
                return true;
            }
            catch (Exception ex)
            {
                // If the copy or delete throws, none of the metadata assignments above have run
                // yet, so the in-memory photo keeps its old values.
                _logger?.LogError(ex, "Failed swapping photo {File} with higher quality version", albumItem.FileName);
                StatusText = $"Swap error: {ex.Message}";
                return false;
            }
            finally
            {
                if (token != 0)
                {
                    EndProgress(token);
                }
            }
        }

        /// <summary>
        /// Pairs album-side items (InAlbums or Both) with a better MissingOnDisk copy of the exact
        /// same file name, ignoring case, in the same group, then swaps the pairs one at a time.
        /// Each album item and each missing item is used in at most one pair. It returns the number
        /// of swaps that reported success.
        /// </summary>
        public async Task<int> BatchSwapAllHigherQualityExactNamedAsync(IEnumerable<AuditClusterGroup> groups)
        {
            if (groups == null) return 0;
            int swappedCount = 0;

            var candidates = new List<(AuditClusterItem AlbumItem, AuditClusterItem MissingItem)>();
            foreach (var group in groups)
            {
                var albumItems = group.Items.Where(i => i.Origin == AuditPhotoOrigin.InAlbums || i.Origin == PhotoOrganizerAI.Models.AuditPhotoOrigin.Both).ToList();
                var missingItems = group.Items.Where(i => i.Origin == PhotoOrganizerAI.Models.AuditPhotoOrigin.MissingOnDisk).ToList();

                foreach (var ai in albumItems)
                {
                    // "Better" uses the same rule as the cluster analysis: a higher score, or a
                    // score within 0.1 and a larger file. Example: the album copy scores 70 and
                    // the missing copy 70.05; with 2 MB against 5 MB, the 5 MB missing copy is
                    // chosen.
                    var match = missingItems.FirstOrDefault(mi =>
                        string.Equals(mi.FileName, ai.FileName, StringComparison.OrdinalIgnoreCase) &&
                        (mi.Photo.OverallScore > ai.Photo.OverallScore ||
                         (Math.Abs(mi.Photo.OverallScore - ai.Photo.OverallScore) < 0.1 && mi.Photo.FileSizeBytes > ai.Photo.FileSizeBytes)));

                    // The Any check stops one missing file from being copied over two album files.
                    // It also keeps an album file from being swapped twice.
                    if (match != null && !candidates.Any(c => c.AlbumItem == ai || c.MissingItem == match))
                    {
                        candidates.Add((ai, match));
                    }
                }
            }

            if (candidates.Count == 0)
            {
                // With nothing to swap, no progress starts and only the status text changes.
                StatusText = "No exact-named higher-quality copies found to swap.";
                return 0;
            }

            int token = BeginProgress($"Swapping {candidates.Count} Higher-Quality Photos...", "Starting swap...", indeterminate: false);
            try
            {
                for (int i = 0; i < candidates.Count; i++)
                {
                    var (ai, mi) = candidates[i];
                    double percent = ((i + 1) / (double)candidates.Count) * 100.0;
                    // Progress is reported before each swap, so the bar shows the pair being
                    // worked on, not finished ones.
                    UpdateProgress(percent, $"Swapping photo {i + 1} of {candidates.Count}", $"{ai.FileName} · Upgrading to Score {mi.Photo.OverallScore:F0}");

                    // SwapPhotoWithHigherQualityAsync catches its own errors and returns false, so
                    // one failed pair does not stop the batch.
                    if (await SwapPhotoWithHigherQualityAsync(ai, mi))
                    {
                        swappedCount++;
                    }
                }

                // This summary replaces the status text that each individual swap set.
                StatusText = $"🔄 Successfully upgraded {swappedCount} photos with higher-quality exact-named versions.";
            }
            finally
            {
                EndProgress(token);
            }

            return swappedCount;
        }

        /// <summary>
        /// Deletes missing-on-disk items whose perceptual hash is close to a current album photo's
        /// hash. Album photos that are flagged deleted, or whose hash is 0, are left out.
        /// Candidates must have a nonzero hash and still exist on disk. The actual deletion and its
        /// progress come from DeleteSelectedMissingFromDiskAsync.
        /// </summary>
        public async Task<int> DeleteSameHashMissingPhotosAsync(IEnumerable<AuditClusterGroup> groups)
        {
            if (groups == null) return 0;

            List<PhotoScore> albumPhotos;
            lock (_allPhotosLock)
            {
                // The snapshot is filtered and copied under the lock. When the master list is
                // empty, it falls back to the bound Photos collection.
                albumPhotos = (_allPhotosList.Count > 0 ? _allPhotosList : Photos.ToList())
                    .Where(p => !p.IsDeleted && p.PerceptualHash != 0)
                    .ToList();
            }

            var albumHashes = new HashSet<ulong>(albumPhotos.Select(p => p.PerceptualHash));
            var albumBuckets = new Dictionary<ulong, List<ulong>>();
            foreach (var p in albumPhotos)
            {
                // The bucket key keeps only the top 16 bits. For example, 0x123456789ABCDEF0 goes
                // in bucket 0x1234000000000000, so a missing hash is compared only with album
                // hashes that share its top 16 bits.
                ulong bucketKey = p.PerceptualHash & 0xFFFF000000000000UL;
                if (!albumBuckets.TryGetValue(bucketKey, out var list))
                {
                    list = new List<ulong>();
                    albumBuckets[bucketKey] = list;
                }
                list.Add(p.PerceptualHash);
            }

            var selectedMissingWithSameHash = new List<AuditClusterItem>();
            foreach (var group in groups)
            {
                foreach (var item in group.Items)
                {
                    // A candidate must be MissingOnDisk, have a nonzero hash, and still exist on
                    // disk. Items already deleted are skipped.
                    if (item.Origin == AuditPhotoOrigin.MissingOnDisk && item.Photo.PerceptualHash != 0 && File.Exists(item.FilePath))
                    {
                        if (HasCloseAlbumHashMatch(item.Photo.PerceptualHash, albumBuckets))
                        {
                            selectedMissingWithSameHash.Add(item);
                        }
                    }
                }
            }

            if (selectedMissingWithSameHash.Count == 0)
            {
                StatusText = "No same-hash duplicate photos found in Missing.";
                return 0;
            }

            // The delete method sets its own status text, which is replaced on the next line. Its
            // count is what this method returns.
            int deleted = await DeleteSelectedMissingFromDiskAsync(selectedMissingWithSameHash);
            StatusText = $"⚡ Deleted {deleted} identical same-hash duplicate photos from Missing on disk.";
            return deleted;
        }

        /// <summary>
        /// True when an album hash in the same top-16-bit bucket is at least 0.88 similar, the
        /// threshold the cluster analysis uses.
        /// </summary>
        private static bool HasCloseAlbumHashMatch(ulong hash, Dictionary<ulong, List<ulong>> albumBuckets)
            => albumBuckets.TryGetValue(hash & 0xFFFF000000000000UL, out var bucket) && bucket.Any(h => Services.GpuAccelerationService.HashSimilarity(hash, h) >= 0.88);
    }
}
