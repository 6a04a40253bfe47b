/*
 * Shows clusters of similar photos from a scanned folder in a full-window dialog, and lets the
 * user filter and sort them, select copies, and delete, move or swap photos. The file actions run
 * through MainViewModel. `_allGroups` is the master list. `ApplyFilterAndSort` rebuilds
 * `_displayedGroups` from it for the ListView, and most actions edit the master list and then
 * recompute the stats text, the selection summary and the displayed list. Thumbnails are
 * prefetched on a background task whose token comes from `_dialogCts`. The `Closed` handler
 * cancels that token and removes the handlers that `Loaded` attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using Microsoft.Win32;
using PhotoOrganizerAI.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.ViewModels;
using PhotoOrganizerAI.Services;
using CommunityToolkit.Mvvm.Input;
using System.Threading;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using PhotoOrganizerAI.Helpers;

namespace PhotoOrganizerAI.Views
{
    public sealed partial class AuditDuplicatesDialog : ContentDialog
    {
        private readonly MainViewModel _viewModel;
        private readonly string _folderPath;
        /// <summary>
        /// Holds the caller's own list when one is passed, not a copy. Refresh, pruning and group
        /// removal all edit this instance in place, so the caller sees the same changes.
        /// </summary>
        private readonly List<AuditClusterGroup> _allGroups;
        /// <summary>
        /// Holds only the current filtered and sorted view. `ApplyFilterAndSort` replaces it with a
        /// new collection each time, so removing a group from `_allGroups` alone does not update
        /// the list until that method runs again.
        /// </summary>
        private ObservableCollection<AuditClusterGroup> _displayedGroups = new();
        /// <summary>
        /// Its token is shared by every thumbnail prefetch this dialog starts. Cancelling it in
        /// `Closed` stops all of them together.
        /// </summary>
        private CancellationTokenSource? _dialogCts;
        private CancellationTokenSource? _displayPopulateCts;
        /// <summary>
        /// Used as a 0/1 flag through `Interlocked.Exchange`. It is never reset, so the dialog can
        /// be hidden only once.
        /// </summary>
        private int _isHiding;
        private readonly ILogger? _logger = App.Services?.GetService(typeof(ILogger<AuditDuplicatesDialog>)) as ILogger;
        private readonly ThumbnailService? _thumbnailService = App.Services?.GetService(typeof(ThumbnailService)) as ThumbnailService;
        /// <summary>
        /// Cached after the first lookup in the visual tree, so the wheel handler does not search
        /// the tree on every tick.
        /// </summary>
        private ScrollViewer? _listScrollViewer;

        public MainViewModel ViewModel => _viewModel;

        /// <summary>
        /// The order of steps matters here: `InitializeComponent` creates the named controls, the
        /// fields are set next, and only then are the list, the stats and the summary filled from
        /// `_allGroups`.
        /// </summary>
        public AuditDuplicatesDialog(MainViewModel viewModel, string folderPath, List<AuditClusterGroup> clusterGroups)
        {
            _viewModel = viewModel;
            // Set before `InitializeComponent`, so bindings in the XAML that use the view model
            // find it while the controls are being built.
            DataContext = viewModel;
            this.InitializeComponent();

            // Force Mica-free Solid Colors and custom size
            if (this.Resources.TryGetValue("NoScrollContentDialogTemplate", out var tmpl) && tmpl is ControlTemplate ct)
            {
                this.Template = ct;
            }

            _folderPath = folderPath;
            // A null argument becomes an empty list. Every later method can then enumerate
            // `_allGroups` without a null check.
            _allGroups = clusterGroups ?? new List<AuditClusterGroup>();
            _dialogCts = new CancellationTokenSource();

            FolderPathTextBlock.Text = "Scanned Folder: " + folderPath;

            // Needs `ClusterGroupsListView` to exist, so it can only run after
            // `InitializeComponent`.
            ApplyFilterAndSort();

            this.Loaded += AuditDuplicatesDialog_Loaded;
            this.Closed += AuditDuplicatesDialog_Closed;

            UpdateStatsDisplay();
            UpdateSelectedSummary();

            // Trigger async background thumbnail loading
            StartAsyncThumbnailLoading();
        }

        /// <summary>
        /// Fire-and-forget prefetch in two passes. Photos of the first 40 groups load with up to
        /// six workers, and the rest load afterwards with two. Photos that already have a thumbnail
        /// are skipped, so calling this again after a refresh only loads what is still missing.
        /// </summary>
        private void StartAsyncThumbnailLoading()
        {
            // With no thumbnail service or no groups there is nothing to load, and no task is
            // started.
            if (_thumbnailService == null || _allGroups == null || _allGroups.Count == 0) return;
            // The token is read once here, so later changes to `_dialogCts`, such as setting it to
            // null on close, do not affect a task that has already started.
            var dialogToken = _dialogCts?.Token ?? CancellationToken.None;

            // Sequence visible & first 40 groups first
            var priorityPhotos = _allGroups.Take(40).SelectMany(g => g.Items).Select(i => i.Photo).ToList();
            // The priority split follows the order of `_allGroups`, not the sorted display order.
            // With 100 groups, the photos of groups 0–39 load first and those of groups 40–99 load
            // second.
            var remainingPhotos = _allGroups.Skip(40).SelectMany(g => g.Items).Select(i => i.Photo).ToList();

            // Passing the token to `Task.Run` as well means a dialog closed before the task is
            // scheduled never runs the body at all.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Prefetch priority thumbnails first
                    var parallelOptions = new ParallelOptions
                    {
                        MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount, 2, 6),
                        CancellationToken = dialogToken
                    };

                    // `Math.Clamp` bounds the worker count: 16 cores gives 6 workers, 4 cores
                    // gives 4, and 1 core still gives 2.
                    await Parallel.ForEachAsync(priorityPhotos, parallelOptions, async (photo, ct) =>
                    {
                        // The loop also checks the token itself, so a worker that has already
                        // taken a photo returns before starting a load once the dialog closes.
                        if (dialogToken.IsCancellationRequested) return;
                        // The thumbnail may already exist from another view or an earlier
                        // prefetch, in which case no new load is needed.
                        if (photo.Thumbnail == null)
                        {
                            await photo.LoadThumbnailAsync(_thumbnailService, 220, false);
                        }
                    });

                    // Prefetch remaining thumbnails quietly across background workers
                    if (remainingPhotos.Count > 0 && !dialogToken.IsCancellationRequested)
                    {
                        // The second pass is limited to two workers, so loading the rest of the
                        // thumbnails runs at a lower rate in the background.
                        var bgOptions = new ParallelOptions
                        {
                            MaxDegreeOfParallelism = 2,
                            CancellationToken = dialogToken
                        };

                        await Parallel.ForEachAsync(remainingPhotos, bgOptions, async (photo, ct) =>
                        {
                            if (dialogToken.IsCancellationRequested) return;
                            if (photo.Thumbnail == null)
                            {
                                await photo.LoadThumbnailAsync(_thumbnailService, 220, false);
                            }
                        });
                    }
                }
                catch (OperationCanceledException ex)
                {
                    // `Parallel.ForEachAsync` throws this when its `CancellationToken` fires. That
                    // is the normal way out when the dialog closes, so it is logged only at debug
                    // level.
                    _logger?.LogDebug(ex, "Background thumbnail prefetch cancelled on dialog close.");
                }
                catch (Exception ex)
                {
                    // Any other failure from a thumbnail load ends the whole prefetch. It is
                    // logged at debug level and not shown to the user.
                    _logger?.LogDebug(ex, "Background thumbnail prefetch finished with notice.");
                }
            }, dialogToken);
        }

        /// <summary>
        /// Both the close button and the Escape key go through this method. The atomic exchange
        /// lets only the first caller reach `Hide`, so a second close request does nothing.
        /// </summary>
        private void SafeHide()
        {
            if (Interlocked.Exchange(ref _isHiding, 1) != 0) return;
            // Errors thrown by `Hide`, for example when the dialog is already closing, are logged
            // and swallowed.
            try { this.Hide(); } catch (Exception ex) { _logger?.LogDebug(ex, "SafeHide ignored expected dialog hide error"); }
        }

        /// <summary>
        /// Runs once the dialog is in the visual tree, so `XamlRoot` and the ListView's template
        /// parts exist. Every handler attached here is detached again in
        /// `AuditDuplicatesDialog_Closed`.
        /// </summary>
        private void AuditDuplicatesDialog_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateDimensions();

            if (this.XamlRoot != null)
            {
                this.XamlRoot.Changed += XamlRoot_Changed;
            }

            // Native keyboard support
            this.KeyDown += AuditDuplicatesDialog_KeyDown;

            // ACTIVATE MOUSE WHEEL SCROLLING MANUALLY (ContentDialog blocks it by default)
            // Use an alwaysHandled:true hook AND explicitly find the main ListView scroll viewer 
            // to scroll it directly on the first wheel tick so we bypass dialog pointer ownership.
            this.AddHandler(UIElement.PointerWheelChangedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler(this.AuditDuplicatesDialog_PointerWheelChanged), true);
            // The ScrollViewer only exists after the ListView's template has been applied, so it
            // is looked up here rather than in the constructor. The wheel handler repeats the
            // lookup if this returns null.
            _listScrollViewer = FindVisualChild<ScrollViewer>(ClusterGroupsListView);
        }

        /// <summary>
        /// Because the handler was registered with `handledEventsToo` set to true, it runs even
        /// when inner controls have already marked the wheel event as handled.
        /// </summary>
        private void AuditDuplicatesDialog_PointerWheelChanged(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            // Always scroll manually since we handle this in the dialog tunnel event with handledEventsToo:true
            if (_listScrollViewer == null && ClusterGroupsListView != null)
            {
                _listScrollViewer = FindVisualChild<ScrollViewer>(ClusterGroupsListView);
            }

            if (_listScrollViewer != null)
            {
                // The delta is positive when the wheel turns away from the user. Subtracting it
                // from the offset scrolls up: one notch of 120 at offset 300 gives 180.
                var delta = e.GetCurrentPoint(this).Properties.MouseWheelDelta;
                if (delta != 0)
                {
                    // Clamped to the range 0 to `ScrollableHeight`. A delta of 120 at offset 50
                    // gives 0 instead of -70.
                    double newOffset = Math.Max(0, Math.Min(_listScrollViewer.ScrollableHeight, _listScrollViewer.VerticalOffset - delta));
                    // The last argument turns animation off, so each tick moves the list at once
                    // and fast ticks do not pile up animations.
                    _listScrollViewer.ChangeView(null, newOffset, null, true);
                    // Marking the event handled stops the dialog or its parents from also
                    // responding to the same tick.
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Escape is handled here and routed through `SafeHide`, so it follows the same single-hide
        /// path as the close button.
        /// </summary>
        private void AuditDuplicatesDialog_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            if (e.Key == Windows.System.VirtualKey.Escape)
            {
                e.Handled = true;
                SafeHide();
            }
        }

        private void XamlRoot_Changed(XamlRoot sender, XamlRootChangedEventArgs args)
        {
            UpdateDimensions();
        }

        /// <summary>
        /// Locks minimum, maximum and actual size to the window's XamlRoot size, so the dialog
        /// fills the window instead of using the ContentDialog default width. It runs on `Loaded`
        /// and again whenever the XamlRoot changes, for example when the window is resized.
        /// </summary>
        private void UpdateDimensions()
        {
            if (XamlRoot == null) return;

            double width = XamlRoot.Size.Width;
            double height = XamlRoot.Size.Height;

            // A zero or negative size is reported while the window is minimised or not yet laid
            // out. Applying it would collapse the dialog, so it is skipped.
            if (width <= 0 || height <= 0) return;

            // Set ContentDialog exact width & height (bypasses MaxWidth=548 and transparent Mica overlay bugs)
            this.MinWidth = width;
            this.MaxWidth = width;
            this.Width = width;
            this.MinHeight = height;
            this.MaxHeight = height;
            this.Height = height;

            // Center inside window
            this.HorizontalAlignment = HorizontalAlignment.Center;
            this.VerticalAlignment = VerticalAlignment.Center;
            this.HorizontalContentAlignment = HorizontalAlignment.Center;
            this.VerticalContentAlignment = VerticalAlignment.Center;

            // Force inner RootGrid size to sync with parent constraints
            if (RootGrid != null)
            {
                // The root grid is sized to match as well, so the content does not stay at an
                // older, smaller size inside the larger dialog.
                RootGrid.Width = width;
                RootGrid.Height = height;
            }
        }

        /// <summary>
        /// Runs once the dialog has closed. It stops background work first, then detaches the
        /// handlers attached in `Loaded`, so the dialog holds no live subscriptions to the window's
        /// XamlRoot.
        /// </summary>
        private void AuditDuplicatesDialog_Closed(ContentDialog sender, ContentDialogClosedEventArgs args)
        {
            try
            {
                // Cancelling stops any thumbnail prefetch still running. Setting the field to null
                // means later reads fall back to `CancellationToken.None`.
                _dialogCts?.Cancel();
                _dialogCts = null;

                _displayPopulateCts?.Cancel();
                _displayPopulateCts = null;

                if (this.XamlRoot != null)
                {
                    this.XamlRoot.Changed -= XamlRoot_Changed;
                }

                this.KeyDown -= AuditDuplicatesDialog_KeyDown;

                // `RemoveHandler` finds the earlier registration because a new delegate for the
                // same method on the same instance compares equal to the one that was added.
                this.RemoveHandler(UIElement.PointerWheelChangedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler(this.AuditDuplicatesDialog_PointerWheelChanged));
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "Error unhooking XamlRoot.Changed / KeyDown on dialog close");
            }
        }

        /// <summary>
        /// Totals come from the group metrics over all groups in `_allGroups`, not just the
        /// filtered view, so the header numbers do not change when the filter changes.
        /// </summary>
        private void UpdateStatsDisplay()
        {
            int totalGroups = _allGroups.Count;
            int totalInAlbums = _allGroups.Sum(g => g.InAlbumsCount);
            int totalMissing = _allGroups.Sum(g => g.MissingCount);
            long totalRecoverable = _allGroups.Sum(g => g.TotalRecoverableBytes);

            TotalClustersTextBlock.Text = totalGroups.ToString();
            InAlbumsCountTextBlock.Text = totalInAlbums.ToString();
            MissingCountTextBlock.Text = totalMissing.ToString();

            // 1,048,576 is 1024 × 1024. A total of 3,145,728 bytes shows "3.0 MB". A total of
            // 512,000 bytes gives 0.49 MB, which is below 1, so it shows "500 KB".
            double mb = totalRecoverable / 1048576.0;
            RecoverableSpaceTextBlock.Text = mb >= 1 ? $"{mb:F1} MB" : $"{totalRecoverable / 1024.0:F0} KB";
        }

        /// <summary>
        /// Rescans every item in every group on each call, so the summary stays correct whatever
        /// path changed `IsSelected`. It does not depend on the filter.
        /// </summary>
        private void UpdateSelectedSummary()
        {
            var selectedItems = _allGroups.SelectMany(g => g.Items).Where(i => i.IsSelected).ToList();
            long selectedBytes = selectedItems.Sum(i => i.Photo.FileSizeBytes);
            double mb = selectedBytes / 1048576.0;
            string sizeText = mb >= 1 ? $"{mb:F1} MB" : $"{selectedBytes / 1024.0:F0} KB";
            int missingSel = selectedItems.Count(i => i.Origin == AuditPhotoOrigin.MissingOnDisk);
            // Items with origin `Both` count as in-album. For example, one Missing item and two
            // Both items selected read "(1 Missing, 2 in Albums · …)".
            int inAlbumSel = selectedItems.Count(i => i.Origin == AuditPhotoOrigin.InAlbums || i.Origin == AuditPhotoOrigin.Both);
            SelectedSummaryTextBlock.Text = $"Selected: {selectedItems.Count} photos ({missingSel} Missing, {inAlbumSel} in Albums · {sizeText})";
        }

        /// <summary>
        /// Rebuilds the displayed list from `_allGroups` using the current filter and sort indices.
        /// Most actions that change the groups call it last, so the list shows their result.
        /// </summary>
        private void ApplyFilterAndSort()
        {
            // `_allGroups` is assigned only after `InitializeComponent`. A call that arrives
            // during initialization, such as a ComboBox selection event, would find it null, so
            // the method returns early.
            if (_allGroups == null || ClusterGroupsListView == null) return;

            // A ComboBox that is missing or has nothing selected is treated as index 0 for the
            // filter, which shows all groups.
            int filterIdx = FilterComboBox?.SelectedIndex ?? 0;
            IEnumerable<AuditClusterGroup> filtered = _allGroups;

            switch (filterIdx)
            {
                case 1: // Cross-person (Missing & In-Album same)
                    filtered = filtered.Where(g => g.HasCrossMatch);
                    break;
                case 2: // Missing items
                    // Filters 2 and 3 keep a group only if at least one matching item is marked as
                    // a duplicate. A group whose Missing photo is its keeper does not pass filter
                    // 2 through that item alone.
                    filtered = filtered.Where(g => g.Items.Any(i => i.Origin == AuditPhotoOrigin.MissingOnDisk && i.IsDuplicate));
                    break;
                case 3: // In-Album items
                    filtered = filtered.Where(g => g.Items.Any(i => (i.Origin == AuditPhotoOrigin.InAlbums || i.Origin == AuditPhotoOrigin.Both) && i.IsDuplicate));
                    break;
                default:
                    break; // All groups
            }

            int sortIdx = SortComboBox?.SelectedIndex ?? 0;
            switch (sortIdx)
            {
                case 0: // Photos Count
                    // Ties on item count are broken by recoverable bytes. Two groups with 4 photos
                    // each are ordered by which frees more space.
                    filtered = filtered.OrderByDescending(g => g.Items.Count).ThenByDescending(g => g.TotalRecoverableBytes);
                    break;
                case 1: // Recoverable Space
                    filtered = filtered.OrderByDescending(g => g.TotalRecoverableBytes).ThenByDescending(g => g.Items.Count);
                    break;
                case 2: // Person Match
                    // `OrderByDescending` on a bool puts true first, so groups with a cross match
                    // come before the others, and each part is ordered by item count.
                    filtered = filtered.OrderByDescending(g => g.HasCrossMatch).ThenByDescending(g => g.Items.Count);
                    break;
                case 3: // Date (Newest)
                    // Simplified: keep default
                    break;
                default:
                    // Reached for `SelectedIndex` -1, when no sort is chosen, and for any index
                    // above 3.
                    filtered = filtered.OrderByDescending(g => g.Items.Count);
                    break;
            }

            var list = filtered.ToList();
            // `ToList` evaluates the deferred LINQ chain once. The new collection is then assigned
            // to `ItemsSource`, which replaces the ListView's whole content.
            _displayedGroups = new ObservableCollection<AuditClusterGroup>(list);
            ClusterGroupsListView.ItemsSource = _displayedGroups;
        }

        private void FilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => ApplyFilterAndSort();
        private void SortComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => ApplyFilterAndSort();

        /// <summary>
        /// The button is disabled for the whole run and re-enabled in `finally`, so a second
        /// refresh cannot start while one is still running.
        /// </summary>
        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            if (RefreshButton != null) RefreshButton.IsEnabled = false;

            // The token returned by `BeginProgress` is passed to `EndProgress` in `finally`, so
            // the progress display is closed even when analysis throws.
            int token = _viewModel.BeginProgress("🔄 Refreshing Duplicate Clusters...", "Re-analyzing library and disk duplicate clusters...");
            try
            {
                var refreshed = await _viewModel.AnalyzeClusteredDuplicatesAsync(_folderPath);
                // The list is cleared and refilled in place because the field is readonly. A null
                // result leaves the dialog with no groups.
                _allGroups.Clear();
                if (refreshed != null) _allGroups.AddRange(refreshed);

                ApplyFilterAndSort();
                UpdateStatsDisplay();
                UpdateSelectedSummary();

                // A new prefetch starts for the new groups. Photos that already have thumbnails
                // are skipped inside it.
                StartAsyncThumbnailLoading();

                _viewModel.StatusText = $"✅ Refreshed: Found {_allGroups.Count} duplicate clusters.";
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed refreshing duplicate cluster analysis");
                _viewModel.StatusText = "Refresh error: " + ex.Message;
            }
            finally
            {
                _viewModel.EndProgress(token);
                if (RefreshButton != null) RefreshButton.IsEnabled = true;
            }
        }

        // ----------------------------------------------------
        // SELECTIONS & CHECKBOX ACTIONS
        // ----------------------------------------------------

        private void SelectAllMissingDups_Checked(object sender, RoutedEventArgs e)
        {
            // Selects only Missing items marked as duplicates, so keepers are never ticked. The
            // unchecked handler below clears exactly the same set.
            foreach (var g in _allGroups)
                foreach (var i in g.Items)
                    if (i.Origin == AuditPhotoOrigin.MissingOnDisk && i.IsDuplicate)
                        i.IsSelected = true;
            UpdateSelectedSummary();
        }

        private void SelectAllMissingDups_Unchecked(object sender, RoutedEventArgs e)
        {
            foreach (var g in _allGroups)
                foreach (var i in g.Items)
                    if (i.Origin == AuditPhotoOrigin.MissingOnDisk && i.IsDuplicate)
                        i.IsSelected = false;
            UpdateSelectedSummary();
        }

        private void SelectAllInAlbumDups_Checked(object sender, RoutedEventArgs e)
        {
            // Items with origin `Both` count as in-album here, the same rule that
            // `UpdateSelectedSummary` uses.
            foreach (var g in _allGroups)
                foreach (var i in g.Items)
                    if ((i.Origin == AuditPhotoOrigin.InAlbums || i.Origin == AuditPhotoOrigin.Both) && i.IsDuplicate)
                        i.IsSelected = true;
            UpdateSelectedSummary();
        }

        private void SelectAllInAlbumDups_Unchecked(object sender, RoutedEventArgs e)
        {
            foreach (var g in _allGroups)
                foreach (var i in g.Items)
                    if ((i.Origin == AuditPhotoOrigin.InAlbums || i.Origin == AuditPhotoOrigin.Both) && i.IsDuplicate)
                        i.IsSelected = false;
            UpdateSelectedSummary();
        }

        /// <summary>
        /// The checkbox binding updates `IsSelected` itself. This handler only refreshes the
        /// summary text.
        /// </summary>
        private void ItemCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateSelectedSummary();
        }

        private void SelectGroupDups_Click(object sender, RoutedEventArgs e)
        {
            // The button's `Tag` carries its group. Clicks with any other tag are ignored.
            if (sender is Button btn && btn.Tag is AuditClusterGroup group)
            {
                foreach (var item in group.Items)
                {
                    if (item.IsDuplicate)
                    {
                        item.IsSelected = true;
                    }
                }
                UpdateSelectedSummary();
            }
        }

        // ----------------------------------------------------
        // PHOTO ACTIONS (Double-click & Keeper management)
        // ----------------------------------------------------

        private async void PhotoCard_DoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
        {
            // The card's `Tag` holds the item. The launch goes through `PhotoLauncher` with this
            // dialog's logger.
            if (sender is FrameworkElement fe && fe.Tag is AuditClusterItem item)
            {
                await PhotoLauncher.LaunchPhotoAsync(item.FilePath, _logger);
            }
        }

        private async void OpenPhotoInPhotosApp_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is AuditClusterItem item)
            {
                await PhotoLauncher.LaunchPhotoAsync(item.FilePath, _logger);
            }
        }

        private void SetAsKeeper_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is AuditClusterItem item)
            {
                // The item's group is found by reference in `_allGroups`, so an item already
                // removed from its group does nothing.
                var group = _allGroups.FirstOrDefault(g => g.Items.Contains(item));
                if (group != null)
                {
                    foreach (var i in group.Items)
                    {
                        // Leaves exactly one keeper per group. Every other item becomes a
                        // duplicate and is selected for deletion, replacing any earlier keeper
                        // choice or manual selection in the group.
                        i.IsKeeper = (i == item);
                        i.IsDuplicate = (i != item);
                        i.IsSelected = i.IsDuplicate; // auto-select non-keepers for deletion
                    }

                    // Move keeper to index 0
                    var sorted = group.Items.OrderByDescending(i => i.IsKeeper).ThenByDescending(i => i.Photo.OverallScore).ToList();
                    // Refilling the same `Items` collection in place keeps the group object's
                    // identity, so the list row bound to it stays the same. The keeper comes
                    // first, then the rest by descending `OverallScore`.
                    group.Items.Clear();
                    foreach (var i in sorted) group.Items.Add(i);

                    // Metrics are refreshed after the flags change, so the totals read by
                    // `UpdateStatsDisplay` on the next line use the new keeper.
                    group.RefreshMetrics();
                    UpdateStatsDisplay();
                    UpdateSelectedSummary();
                    _viewModel.StatusText = $"👑 Set '{item.FileName}' as Keeper for {group.ClusterId}.";
                }
            }
        }

        private async void SwapWithHigherQuality_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is AuditClusterItem item)
            {
                var group = _allGroups.FirstOrDefault(g => g.Items.Contains(item));
                if (group == null) return;

                AuditClusterItem? albumCounterpart = null;
                AuditClusterItem? missingItem = null;

                // A pair needs one album-side item (`InAlbums` or `Both`) and one Missing item
                // with the same file name, compared case-insensitively, for example "IMG_0012.JPG"
                // and "img_0012.jpg". The clicked item fills whichever side matches its origin.
                if (item.Origin == AuditPhotoOrigin.InAlbums || item.Origin == AuditPhotoOrigin.Both)
                {
                    albumCounterpart = item;
                    // If several Missing items share the name, the first one in group order is
                    // used.
                    missingItem = group.Items.FirstOrDefault(i => i.Origin == AuditPhotoOrigin.MissingOnDisk && string.Equals(i.FileName, item.FileName, StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    missingItem = item;
                    albumCounterpart = group.Items.FirstOrDefault(i => (i.Origin == AuditPhotoOrigin.InAlbums || i.Origin == AuditPhotoOrigin.Both) && string.Equals(i.FileName, item.FileName, StringComparison.OrdinalIgnoreCase));
                }

                // Without both halves there is nothing to swap. The status bar says so and nothing
                // changes.
                if (albumCounterpart == null || missingItem == null)
                {
                    _viewModel.StatusText = $"No exact-named counterpart found in {group.ClusterId} to swap.";
                    return;
                }

                var success = await _viewModel.SwapPhotoWithHigherQualityAsync(albumCounterpart, missingItem);
                if (success)
                {
                    // Pruning checks each item's file on disk, so whatever the swap removed
                    // disappears from the groups without this dialog tracking it.
                    PruneDeletedItemsAndRefresh();
                }
            }
        }

        private async void SwapGroupHigherQuality_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is AuditClusterGroup group)
            {
                // Each album item is paired with the first Missing item of the same name that is
                // better. That means a higher `OverallScore`, or a score within 0.1 and a larger
                // file.
                var albumItems = group.Items.Where(i => i.Origin == AuditPhotoOrigin.InAlbums || i.Origin == AuditPhotoOrigin.Both).ToList();
                var missingItems = group.Items.Where(i => i.Origin == AuditPhotoOrigin.MissingOnDisk).ToList();

                var toSwap = new List<(AuditClusterItem Album, AuditClusterItem Missing)>();
                foreach (var ai in albumItems)
                {
                    // For example, album 72.0 at 2 MB against Missing 71.95 at 3 MB: the score is
                    // not higher, but the difference is 0.05, under 0.1, and the file is larger,
                    // so the pair is swapped.
                    var mi = missingItems.FirstOrDefault(mi =>
                        string.Equals(mi.FileName, ai.FileName, StringComparison.OrdinalIgnoreCase) &&
                        (mi.Photo.OverallScore > ai.Photo.OverallScore ||
                            (Math.Abs(mi.Photo.OverallScore - ai.Photo.OverallScore) < 0.1 && mi.Photo.FileSizeBytes > ai.Photo.FileSizeBytes)));

                    if (mi != null)
                        toSwap.Add((ai, mi));
                }

                // When no pair qualifies, no progress display is opened and only the status bar is
                // updated.
                if (toSwap.Count == 0)
                {
                    _viewModel.StatusText = $"No exact-named higher-quality photos to swap in {group.ClusterId}.";
                    return;
                }

                // Swaps run one after another and are awaited in turn, so the progress text
                // follows each photo in order.
                int token = _viewModel.BeginProgress($"Swapping {toSwap.Count} Photos in {group.ClusterId}...", "Upgrading album photos...");
                try
                {
                    for (int i = 0; i < toSwap.Count; i++)
                    {
                        var (albumItem, missingItem) = toSwap[i];
                        // Percent is computed after each step: with 4 pairs, the values are 25,
                        // 50, 75 and 100.
                        double pct = (double)(i + 1) / toSwap.Count * 100;
                        _viewModel.UpdateProgress(pct, $"Swapping photo {i + 1} of {toSwap.Count}", $"{albumItem.FileName} · Upgrading to Score {missingItem.Photo.OverallScore:F0}");
                        await _viewModel.SwapPhotoWithHigherQualityAsync(albumItem, missingItem);
                    }
                    // Pruning runs once after all swaps rather than after each one.
                    PruneDeletedItemsAndRefresh();
                }
                finally
                {
                    _viewModel.EndProgress(token);
                }
            }
        }

        private async void SwapAllHigherQuality_Click(object sender, RoutedEventArgs e)
        {
            // Selection and execution happen in the view model. The dialog only prunes when it
            // reports at least one swap.
            int swapped = await _viewModel.BatchSwapAllHigherQualityExactNamedAsync(_allGroups);
            if (swapped > 0)
            {
                PruneDeletedItemsAndRefresh();
            }
        }

        private async void SwapAndCleanExactNamed_Click(object sender, RoutedEventArgs e)
        {
            // Pruning runs if any of the three counts is non-zero.
            var (swapCount, cleanCount, sameHashCount) = await _viewModel.CleanAllExactNamedAndSameHashInMissingAsync(_allGroups);
            if (swapCount > 0 || cleanCount > 0 || sameHashCount > 0)
            {
                PruneDeletedItemsAndRefresh();
            }
        }

        private async void DeleteLowerQualityExactNamed_Click(object sender, RoutedEventArgs e)
        {
            // The view model picks and deletes the lower-quality files. A count of 0 leaves the
            // groups as they are.
            int count = await _viewModel.DeleteLowerQualityExactNamedInMissingAsync(_allGroups);
            if (count > 0)
            {
                PruneDeletedItemsAndRefresh();
            }
        }

        private async void DeleteLowerQualityExactNamedForPhoto_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is AuditClusterItem item)
            {
                var group = _allGroups.FirstOrDefault(g => g.Items.Contains(item));
                if (group == null) return;

                // Selects Missing items with the same file name, compared case-insensitively, that
                // are not better than the clicked photo. The clicked photo itself is excluded, so
                // only the other copies are deleted.
                var matchingLowerMissing = group.Items
                    .Where(i => i != item && i.Origin == AuditPhotoOrigin.MissingOnDisk &&
                                string.Equals(i.FileName, item.FileName, StringComparison.OrdinalIgnoreCase) &&
                                (i.Photo.OverallScore <= item.Photo.OverallScore || (Math.Abs(i.Photo.OverallScore - item.Photo.OverallScore) < 0.1 && i.Photo.FileSizeBytes <= item.Photo.FileSizeBytes)))
                    .ToList();

                // If the clicked photo has no lower-quality namesakes in Missing, nothing is
                // deleted.
                if (matchingLowerMissing.Count == 0)
                {
                    _viewModel.StatusText = $"No lower-quality exact-named photos matching '{item.FileName}' found in Missing.";
                    return;
                }

                // After the deletion the items are removed from this group directly, without
                // checking the disk, and the group is dropped if one item or none is left.
                await _viewModel.DeleteSelectedMissingFromDiskAsync(matchingLowerMissing);
                RemoveItemsFromGroup(group, matchingLowerMissing);
                UpdateStatsDisplay();
                UpdateSelectedSummary();
            }
        }

        private async void DeleteSameHashMissingForPhoto_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is AuditClusterItem item)
            {
                if (item.Photo.PerceptualHash == 0)
                {
                    _viewModel.StatusText = "Perceptual hash not available for this photo.";
                    return;
                }

                var group = _allGroups.FirstOrDefault(g => g.Items.Contains(item));
                var targetHash = item.Photo.PerceptualHash;

                // Searches every group, not only the clicked one. A Missing item matches on an
                // equal hash or a `HashSimilarity` of at least 0.98. Items whose hash is 0 are
                // left out, as in the early return above. The clicked photo is not excluded, so if
                // it is in Missing it is deleted too.
                var matchingMissing = _allGroups.SelectMany(g => g.Items)
                    .Where(i => i.Origin == AuditPhotoOrigin.MissingOnDisk &&
                                i.Photo.PerceptualHash != 0 &&
                                (i.Photo.PerceptualHash == targetHash || GpuAccelerationService.HashSimilarity(i.Photo.PerceptualHash, targetHash) >= 0.98))
                    .ToList();

                if (matchingMissing.Count == 0)
                {
                    _viewModel.StatusText = "No matching same-hash duplicate photos found in Missing.";
                    return;
                }

                await _viewModel.DeleteSelectedMissingFromDiskAsync(matchingMissing);
                // Matches can come from several groups, so the version of the helper that walks
                // all groups is used.
                RemoveItemsFromGroups(matchingMissing);
                UpdateStatsDisplay();
                UpdateSelectedSummary();
            }
        }

        private async void DeleteSameHashMissing_Click(object sender, RoutedEventArgs e)
        {
            int count = await _viewModel.DeleteSameHashMissingPhotosAsync(_allGroups);
            if (count > 0)
            {
                PruneDeletedItemsAndRefresh();
            }
        }

        private void CopyFilePath_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is AuditClusterItem item)
            {
                try
                {
                    var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
                    package.SetText(item.FilePath);
                    // A failure to set the clipboard is logged as a warning and the status text
                    // stays unchanged.
                    Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
                    _viewModel.StatusText = "📋 Copied path: " + item.FileName;
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Failed copying path to clipboard");
                }
            }
        }

        private async void DeleteSelectedMissing_Click(object sender, RoutedEventArgs e)
        {
            // Only selected items that are in Missing are deleted. Selected album items are
            // ignored by this button.
            var toDelete = _allGroups.SelectMany(g => g.Items).Where(i => i.IsSelected && i.Origin == AuditPhotoOrigin.MissingOnDisk).ToList();
            if (toDelete.Count == 0) { _viewModel.StatusText = "No missing photos selected to delete."; return; }

            await _viewModel.DeleteSelectedMissingFromDiskAsync(toDelete);
            RemoveItemsFromGroups(toDelete);
            UpdateStatsDisplay();
            UpdateSelectedSummary();
        }

        private async void MoveSelectedMissing_Click(object sender, RoutedEventArgs e)
        {
            var toMove = _allGroups.SelectMany(g => g.Items).Where(i => i.IsSelected && i.Origin == AuditPhotoOrigin.MissingOnDisk).ToList();
            if (toMove.Count == 0) { _viewModel.StatusText = "No missing photos selected to move."; return; }

            try
            {
                // `FolderPicker` throws on `PickSingleFolderAsync` when no file type filter is
                // set, so "*" is added.
                var picker = new Windows.Storage.Pickers.FolderPicker();
                picker.FileTypeFilter.Add("*");
                if (App.MainWindow != null)
                {
                    // In a desktop WinUI app the picker must be tied to a window handle before it
                    // is shown. Without a main window it is shown unbound.
                    IntPtr hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow);
                    WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
                }

                var folder = await picker.PickSingleFolderAsync();
                // When the user cancels the picker, the result is null and nothing is moved or
                // removed.
                if (folder == null) return;

                int moved = await _viewModel.MoveSelectedMissingPhotosAsync(toMove, folder.Path);
                // The items are removed from the groups once the move call returns, without using
                // the reported count.
                RemoveItemsFromGroups(toMove);
                UpdateStatsDisplay();
                UpdateSelectedSummary();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "MoveSelectedMissing failed");
                _viewModel.StatusText = "Move error: " + ex.Message;
            }
        }

        private async void DeleteSelectedInAlbums_Click(object sender, RoutedEventArgs e)
        {
            // Items with origin `Both` count as in-album here too, and go to the in-album delete
            // method.
            var toDelete = _allGroups.SelectMany(g => g.Items).Where(i => i.IsSelected && (i.Origin == AuditPhotoOrigin.InAlbums || i.Origin == AuditPhotoOrigin.Both)).ToList();
            if (toDelete.Count == 0) { _viewModel.StatusText = "No in-album photos selected to delete."; return; }

            await _viewModel.DeleteSelectedInAlbumPhotosAsync(toDelete);
            RemoveItemsFromGroups(toDelete);
            UpdateStatsDisplay();
            UpdateSelectedSummary();
        }

        private async void QuickCleanAllDups_Click(object sender, RoutedEventArgs e)
        {
            // Select all missing duplicates and delete immediately
            var missingDups = _allGroups.SelectMany(g => g.Items).Where(i => i.Origin == AuditPhotoOrigin.MissingOnDisk && i.IsDuplicate).ToList();
            if (missingDups.Count == 0) { _viewModel.StatusText = "No duplicate photos in Missing on disk to clean."; return; }

            // Deletes every Missing item marked as a duplicate, ticked or not, without a
            // confirmation step in this handler. The count shown is the one returned by the view
            // model.
            int deleted = await _viewModel.DeleteSelectedMissingFromDiskAsync(missingDups);
            RemoveItemsFromGroups(missingDups);
            UpdateStatsDisplay();
            UpdateSelectedSummary();
            _viewModel.StatusText = $"⚡ Cleaned {deleted} duplicate photo(s) from Missing on disk (In-Album photos preserved).";
        }

        // ----------------------------------------------------
        // PER GROUP ACTIONS
        // ----------------------------------------------------

        private async void DeleteGroupMissingDups_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is AuditClusterGroup group)
            {
                // Only duplicates are taken, so a keeper that sits in Missing is kept. The album
                // button below follows the same rule.
                var toDelete = group.Items.Where(i => i.Origin == AuditPhotoOrigin.MissingOnDisk && i.IsDuplicate).ToList();
                if (toDelete.Count > 0)
                {
                    await _viewModel.DeleteSelectedMissingFromDiskAsync(toDelete);
                    RemoveItemsFromGroup(group, toDelete);
                    UpdateStatsDisplay();
                    UpdateSelectedSummary();
                }
            }
        }

        private async void DeleteGroupInAlbumDups_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is AuditClusterGroup group)
            {
                var toDelete = group.Items.Where(i => (i.Origin == AuditPhotoOrigin.InAlbums || i.Origin == AuditPhotoOrigin.Both) && i.IsDuplicate).ToList();
                if (toDelete.Count > 0)
                {
                    await _viewModel.DeleteSelectedInAlbumPhotosAsync(toDelete);
                    RemoveItemsFromGroup(group, toDelete);
                    UpdateStatsDisplay();
                    UpdateSelectedSummary();
                }
            }
        }

        private async void DeleteEntireGroup_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is AuditClusterGroup group)
            {
                // Deletes every item in the group, keepers included, split by origin between the
                // two delete methods.
                var missingItems = group.Items.Where(i => i.Origin == AuditPhotoOrigin.MissingOnDisk).ToList();
                var albumItems = group.Items.Where(i => i.Origin == AuditPhotoOrigin.InAlbums || i.Origin == AuditPhotoOrigin.Both).ToList();

                if (missingItems.Count > 0)
                {
                    await _viewModel.DeleteSelectedMissingFromDiskAsync(missingItems);
                }
                if (albumItems.Count > 0)
                {
                    await _viewModel.DeleteSelectedInAlbumPhotosAsync(albumItems);
                }

                // The group is removed from both lists directly rather than by rebuilding the
                // view, so the current filter and sort order are left untouched.
                _allGroups.Remove(group);
                _displayedGroups.Remove(group);
                UpdateStatsDisplay();
                UpdateSelectedSummary();
            }
        }

        private async void MoveGoodScoreBestToAlbums_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled until `finally`, including while the confirmation flyout
            // is open.
            if (MoveGoodScoreBestToAlbumsButton != null) MoveGoodScoreBestToAlbumsButton.IsEnabled = false;

            try
            {
                // 1. Calculate confirmation dialog stats
                int qualifyingCount = 0;
                int skippedDupCount = 0;
                int skippedLowScoreCount = 0;
                foreach (var group in _allGroups)
                {
                    var missingItems = group.Items.Where(i => i.Origin == AuditPhotoOrigin.MissingOnDisk).ToList();
                    // Only groups with a keeper are counted. A keeper in albums skips all of the
                    // group's Missing items. A Missing keeper skips the other Missing items, one
                    // fewer than the count.
                    var keeperItem = group.Items.FirstOrDefault(i => i.IsKeeper);
                    if (keeperItem != null)
                    {
                        if (keeperItem.Origin == AuditPhotoOrigin.InAlbums || keeperItem.Origin == AuditPhotoOrigin.Both)
                        {
                            skippedDupCount += missingItems.Count;
                        }
                        else if (keeperItem.Origin == AuditPhotoOrigin.MissingOnDisk)
                        {
                            // A Missing keeper with a score of 75 in a group with 3 Missing items
                            // adds 1 to the qualifying count and 2 to the skipped duplicates. A
                            // score of 50 would add 1 to the low-score count and still 2 to the
                            // skipped duplicates.
                            if (keeperItem.Photo.OverallScore >= 60.0)
                            {
                                qualifyingCount++;
                                skippedDupCount += Math.Max(0, missingItems.Count - 1);
                            }
                            else
                            {
                                skippedLowScoreCount++;
                                skippedDupCount += Math.Max(0, missingItems.Count - 1);
                            }
                        }
                    }
                }

                // With nothing at or above 60 there is nothing to confirm, so the handler stops
                // after reporting the counts.
                if (qualifyingCount == 0)
                {
                    _viewModel.StatusText = $"No qualifying photos found with Score ≥ {60.0:F0} (Skipped {skippedDupCount} duplicates, {skippedLowScoreCount} low score).";
                    return;
                }

                // 2. Display detailed confirmation dialog
                if (this.XamlRoot != null)
                {
                    // This audit dialog is itself the one ContentDialog that may be open, so the
                    // confirmation opens as a flyout on the move button; dismissing it cancels.
                    var confirmFlyout = new Flyout();
                    // Bridges the flyout's callbacks to an await. `TrySetResult` keeps only the
                    // first result, so whichever of the button click or the closing of the flyout
                    // happens first decides the outcome.
                    var confirmed = new TaskCompletionSource<bool>();
                    var moveButton = new Button { Content = $"Move {qualifyingCount} Photo(s)", Style = Application.Current.Resources["AccentButtonStyle"] as Style, HorizontalAlignment = HorizontalAlignment.Right };
                    // The result is set to true before `Hide`, so the false set by `Closed` during
                    // hiding is ignored.
                    moveButton.Click += (s, args) => { confirmed.TrySetResult(true); confirmFlyout.Hide(); };
                    confirmFlyout.Closed += (s, args) => confirmed.TrySetResult(false);

                    var mainPanel = new StackPanel { Spacing = 10, MaxWidth = 440 };
                    mainPanel.Children.Add(new TextBlock { Text = "📦 Move Best Photos to Albums", FontSize = 16, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });

                    var subText = new TextBlock
                    {
                        Text = "This action will relocate the highest-scoring keeper photos from the external duplicates folder into your Photo Albums, organized by date and event.",
                        FontSize = 12,
                        Opacity = 0.85,
                        TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap
                    };

                    var statsGrid = new Grid { Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 4) };
                    statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    var box1 = new Border
                    {
                        Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(40, 76, 175, 80)),
                        CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6),
                        Padding = new Microsoft.UI.Xaml.Thickness(8),
                        Margin = new Microsoft.UI.Xaml.Thickness(2)
                    };
                    var sp1 = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
                    sp1.Children.Add(new TextBlock { Text = qualifyingCount.ToString(), FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.Bold, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 129, 199, 132)), HorizontalAlignment = HorizontalAlignment.Center });
                    sp1.Children.Add(new TextBlock { Text = "Best To Move", FontSize = 10, Opacity = 0.8, HorizontalAlignment = HorizontalAlignment.Center });
                    box1.Child = sp1;
                    Grid.SetColumn(box1, 0);
                    statsGrid.Children.Add(box1);

                    var box2 = new Border
                    {
                        Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(30, 255, 255, 255)),
                        CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6),
                        Padding = new Microsoft.UI.Xaml.Thickness(8),
                        Margin = new Microsoft.UI.Xaml.Thickness(2)
                    };
                    var sp2 = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
                    sp2.Children.Add(new TextBlock { Text = skippedDupCount.ToString(), FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center });
                    sp2.Children.Add(new TextBlock { Text = "Skipped Dups", FontSize = 10, Opacity = 0.7, HorizontalAlignment = HorizontalAlignment.Center });
                    box2.Child = sp2;
                    Grid.SetColumn(box2, 1);
                    statsGrid.Children.Add(box2);

                    var box3 = new Border
                    {
                        Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(40, 255, 152, 0)),
                        CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6),
                        Padding = new Microsoft.UI.Xaml.Thickness(8),
                        Margin = new Microsoft.UI.Xaml.Thickness(2)
                    };
                    var sp3 = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
                    sp3.Children.Add(new TextBlock { Text = skippedLowScoreCount.ToString(), FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.Bold, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 183, 77)), HorizontalAlignment = HorizontalAlignment.Center });
                    sp3.Children.Add(new TextBlock { Text = "Score < 60", FontSize = 10, Opacity = 0.7, HorizontalAlignment = HorizontalAlignment.Center });
                    box3.Child = sp3;
                    Grid.SetColumn(box3, 2);
                    statsGrid.Children.Add(box3);

                    mainPanel.Children.Add(subText);
                    mainPanel.Children.Add(statsGrid);
                    mainPanel.Children.Add(moveButton);
                    confirmFlyout.Content = mainPanel;

                    // The flyout is anchored to the clicked button, so `sender` must be a
                    // `FrameworkElement`.
                    confirmFlyout.ShowAt((FrameworkElement)sender);
                    // Returning here still runs `finally`, which re-enables the button.
                    if (!await confirmed.Task) return;
                }

                // 3. User confirmed: proceed with the move operation
                var (movedFromMissing, skippedDups, skippedLowScore) = await _viewModel.MoveBestGoodScorePhotosToAlbumsAsync(_folderPath, 60.0, _allGroups, null);

                // The local items are updated only when the view model reports a move. Keepers in
                // Missing that pass either score check are marked as in-album and unticked, so
                // pruning does not treat them as gone.
                if (movedFromMissing > 0)
                {
                    foreach (var group in _allGroups)
                    {
                        var keeperItem = group.Items.FirstOrDefault(i => i.IsKeeper);
                        if (keeperItem != null && keeperItem.Origin == AuditPhotoOrigin.MissingOnDisk)
                        {
                            if (keeperItem.Photo.PhotoValueScore >= 60.0 || keeperItem.Photo.OverallScore >= 60.0)
                            {
                                keeperItem.Origin = AuditPhotoOrigin.InAlbums;
                                keeperItem.IsSelected = false;
                            }
                        }
                        group.RefreshMetrics();
                    }
                    PruneDeletedItemsAndRefresh();
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed moving best photos to albums");
                _viewModel.StatusText = "Move error: " + ex.Message;
            }
            finally
            {
                if (MoveGoodScoreBestToAlbumsButton != null) MoveGoodScoreBestToAlbumsButton.IsEnabled = true;
            }
        }

        private async void MoveSinglePhotoToAlbums_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is AuditClusterItem item)
            {
                if (item.Origin != AuditPhotoOrigin.MissingOnDisk)
                {
                    _viewModel.StatusText = $"Photo '{item.FileName}' is already in your albums.";
                    return;
                }

                try
                {
                    var photoToMove = item.Photo;
                    // A threshold of 0.0 and an explicit one-photo list make the shared move
                    // method take exactly this photo, whatever its score. The group list is passed
                    // as null.
                    var (moved, skippedDup, skippedLowScore) = await _viewModel.MoveBestGoodScorePhotosToAlbumsAsync(_folderPath, 0.0, null, new List<PhotoScore> { photoToMove });

                    if (moved > 0)
                    {
                        // The item stays in its group, now marked as in-album, and its group's
                        // metrics are refreshed before pruning.
                        item.Origin = AuditPhotoOrigin.InAlbums;
                        item.IsSelected = false;

                        var group = _allGroups.FirstOrDefault(g => g.Items.Contains(item));
                        group?.RefreshMetrics();

                        PruneDeletedItemsAndRefresh();
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Failed moving single photo to albums: {File}", item.FileName);
                    _viewModel.StatusText = "Move error: " + ex.Message;
                }
            }
        }

        private void RevealPhotoInExplorer_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is AuditClusterItem item)
            {
                try
                {
                    // Explorer is started only when the file still exists. The `/select,` argument
                    // opens the containing folder with the file highlighted.
                    if (System.IO.File.Exists(item.FilePath))
                    {
                        var psi = new System.Diagnostics.ProcessStartInfo()
                        {
                            FileName = "explorer.exe",
                            Arguments = $"/select,\"{item.FilePath}\"",
                            UseShellExecute = true
                        };
                        System.Diagnostics.Process.Start(psi);
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Failed to reveal file in explorer: {File}", item.FilePath);
                }
            }
        }

        private async void DeleteSinglePhoto_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is AuditClusterItem item)
            {
                // Origin picks the delete method. `Both` counts as in-album.
                if (item.Origin == AuditPhotoOrigin.MissingOnDisk)
                {
                    await _viewModel.DeleteSelectedMissingFromDiskAsync(new List<AuditClusterItem> { item });
                }
                else
                {
                    await _viewModel.DeleteSelectedInAlbumPhotosAsync(new List<AuditClusterItem> { item });
                }
                RemoveItemsFromGroups(new List<AuditClusterItem> { item });
                UpdateStatsDisplay();
                UpdateSelectedSummary();
            }
        }

        /// <summary>
        /// Removes every item whose file no longer exists on disk, then drops groups with one item
        /// or none, because one photo cannot form a duplicate cluster. Stats, summary and list are
        /// recomputed at the end.
        /// </summary>
        private void PruneDeletedItemsAndRefresh()
        {
            var emptyGroups = new List<AuditClusterGroup>();
            foreach (var group in _allGroups)
            {
                // `ToList` takes the items out before removal, so the collection is not changed
                // while it is enumerated.
                var deletedItems = group.Items.Where(i => !System.IO.File.Exists(i.FilePath)).ToList();
                foreach (var d in deletedItems) group.Items.Remove(d);
                group.RefreshMetrics();
                if (group.Items.Count <= 1) emptyGroups.Add(group);
            }
            // Groups to drop are gathered first and removed after the loop over `_allGroups`,
            // since removing inside the `foreach` would throw.
            foreach (var eg in emptyGroups) _allGroups.Remove(eg);

            UpdateStatsDisplay();
            UpdateSelectedSummary();
            ApplyFilterAndSort();
        }

        private void RemoveItemsFromGroups(List<AuditClusterItem> items)
        {
            // A set gives constant-time lookups while every item of every group is checked.
            var itemSet = new HashSet<AuditClusterItem>(items);
            var emptyGroups = new List<AuditClusterGroup>();
            foreach (var group in _allGroups)
            {
                var found = group.Items.Where(i => itemSet.Contains(i)).ToList();
                foreach (var f in found) group.Items.Remove(f);
                group.RefreshMetrics();
                if (group.Items.Count <= 1) emptyGroups.Add(group);
            }
            foreach (var eg in emptyGroups) _allGroups.Remove(eg);
            UpdateStatsDisplay();
            UpdateSelectedSummary();
            ApplyFilterAndSort();
        }

        private void RemoveItemsFromGroup(AuditClusterGroup group, List<AuditClusterItem> items)
        {
            // Only the given group is touched. Items that are not in it are ignored by `Remove`.
            foreach (var i in items) group.Items.Remove(i);
            group.RefreshMetrics();
            if (group.Items.Count <= 1) _allGroups.Remove(group);
            UpdateStatsDisplay();
            UpdateSelectedSummary();
            ApplyFilterAndSort();
        }

        // ----------------------------------------------------
        // CLOSE BUTTON
        // ----------------------------------------------------

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Goes through the single-hide guard, so a click during closing does nothing.
            SafeHide();
        }

        private void ContentDialog_CloseButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // No-op
        }

        /// <summary>
        /// Depth-first search in visual-tree order: each child is tested before its own children,
        /// and the first match found is returned. Returns null for a null parent or when nothing
        /// matches.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
        {
            if (parent == null) return null;
            int childrenCount = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                DependencyObject? child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T tChild) return tChild;
                T? found = FindVisualChild<T>(child);
                if (found != null) return found;
            }
            return null;
        }
    }
}
