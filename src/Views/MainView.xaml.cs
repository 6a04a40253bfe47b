/*
 * Glue code for the main shell control: it connects the sidebar, the four tab views and the main
 * view model, turns clicks, taps and drags into view-model commands, and keeps the culler's two
 * grid columns and the photo-grid capacities in step with the width available. Once the view has
 * loaded, it subscribes to the view model and to size changes. Layout-related property changes,
 * column resizes and sidebar pane toggles all go through one 150 ms debounce timer into a single
 * layout pass, which also pushes map settings to the WebView2 page as JSON messages. Album
 * drag-and-drop carries a text payload built when the drag starts and parsed on drop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.Web.WebView2.Core;
using OpenCvSharp;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using PhotoOrganizerAI.ViewModels;
using PhotoOrganizerAI.Views.Tabs;
using UI = Microsoft.UI;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using System.Runtime.CompilerServices;

namespace PhotoOrganizerAI.Views
{
    public sealed partial class MainView : UserControl
    {
        public MainViewModel ViewModel
        {
            // A null DataContext yields null here, but a DataContext of any other type throws
            // InvalidCastException. That is why handlers below test ViewModel for null rather than
            // relying on the cast.
            get => (MainViewModel)DataContext;
            set
            {
                DataContext = value;
                // MainWindow sets this before the window is shown, so the sidebar and tabs get the
                // view model before their Loading initialises their x:Bind bindings.
                BindShellElements(OperationProgressBar, SidebarView, BackgroundTasksButton, TotalPeopleText, IdentifiedFacesText, TotalFacesText,
                    CullerTabView, AlbumsTabView, MapTabView, FacesTabView);
            }
        }

        private readonly ConditionalWeakTable<FrameworkElement, MvHoverCache> _mvHoverCache = new();
        private readonly ILogger<MainView>? _logger;
        /// <summary>
        /// Width in pixels reserved for the culler's detail column. Both branches of the layout
        /// pass and the culler capacity are derived from it; for example, a 1200 px workspace
        /// leaves 1200 - 340 = 860 px for the photo grid.
        /// </summary>
        private const double DetailMinWidth = 340.0;
        /// <summary>
        /// Created lazily on the first layout request and then reused, so at most one debounce
        /// timer and one Tick handler exist per view.
        /// </summary>
        private DispatcherTimer? _layoutDebounceTimer;

        public MainView()
        {
            // Resolved before InitializeComponent so it is available to every handler. It is null
            // when App.Services is not set, and every use goes through ?. so a missing logger is
            // tolerated.
            _logger = App.Services?.GetService<ILogger<MainView>>();
            InitializeComponent();
            Loaded += MainView_Loaded;

            // The thumbnail service is assigned to the culler grid only when both the grid and the
            // service exist; otherwise the grid keeps whatever Thumbnails value it already had.
            var tsObj = App.Services?.GetService(typeof(PhotoOrganizerAI.Services.ThumbnailService));
            if (CullerTabView?.PhotoGridElement is not null)
            {
                if (tsObj is ThumbnailService ts)
                {
                    CullerTabView.PhotoGridElement.Thumbnails = ts;
                }
            }
            // These subscriptions need InitializeComponent to have run, because the sidebar's pin
            // button only exists after it. They make pinning switch the SplitView's display mode.
            SidebarView.PinSidebarButtonElement.Checked += PinSidebarButton_Checked;
            SidebarView.PinSidebarButtonElement.Unchecked += PinSidebarButton_Unchecked;
            if (SidebarView.ThemeComboBoxElement is not null)
            {
                // The theme selector is set to its first entry every time this view is
                // constructed.
                SidebarView.ThemeComboBoxElement.SelectedIndex = 0;
            }
        }

        public void Cleanup()
        {
            try
            {
                // Errors from closing the map WebView are logged at debug level and not rethrown,
                // so shutdown continues even if the browser control is already gone.
                MapTabView?.PhotoMapWebViewElement?.Close();
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "MainView Cleanup completed");
            }
        }

        private async void MainView_Loaded(object sender, RoutedEventArgs e)
        {
            // View-model handlers are attached before InitializeGlobalAsync is awaited, so
            // property changes raised during initialization already reach this view. The
            // interrupted-scan check runs only after global initialization finishes and receives
            // this view's XamlRoot.
            if (ViewModel is not null)
            {
                ViewModel.PropertyChanged += ViewModel_PropertyChanged;
                ViewModel.ScrollToAlbumRequested += ViewModel_ScrollToAlbumRequested;
                ViewModel.ShowSettingsRequested += ViewModel_ShowSettingsRequested;
                // The focus request is routed straight to the culler photo grid, whichever tab is
                // showing.
                ViewModel.RequestPhotoGridFocus += () =>
                {
                    CullerTabView.PhotoGridElement.FocusPhotoGrid();
                };
                await ViewModel.InitializeGlobalAsync();
                await ViewModel.CheckForInterruptedScanAsync(this.XamlRoot);
            }

            // Size handlers are attached only after both awaits complete, so resizes that happen
            // during initialization do not start layout passes.
            CullerTabView.LeftGridColumnElement.SizeChanged += LeftGridColumn_SizeChanged;
            CullerTabView.MainGridWorkspaceElement.SizeChanged += OnCullerHostSizeChanged;
            AlbumsTabView.SizeChanged += OnAlbumsHostSizeChanged;
            WorkspaceGrid.SizeChanged += OnRootSizeChanged;
            CullerTabView.PhotoGridElement.SizeChanged += OnCullerGridSizeChanged;

            AppLayoutConfig.Instance.PropertyChanged += OnViewModelPropertyChanged;
        }

        private async void ViewModel_ShowSettingsRequested(string settingsFilePath)
        {
            // The pane is opened and the settings pivot switched to page 1 first, then the scroll
            // viewer is moved by a large offset before the path box's position is measured.
            RootSplitView.IsPaneOpen = true;
            SidebarView.SettingsPivotElement.SelectedIndex = 1;
            await SidebarView.ScrollViewerElement.ScrollToAsync(offset: 10000);
            try
            {
                // The target puts the path box 8 px below the top of the viewport. For example,
                // with VerticalOffset 400 and the box at Y = 120 in the viewer, the target is 400
                // + 120 - 8 = 512. A NaN or negative target is not scrolled to, and errors from
                // the transform are swallowed.
                var transform = SidebarView.CfgSettingsPathElement.TransformToVisual(SidebarView.ScrollViewerElement);
                var point = transform.TransformPoint(new Windows.Foundation.Point(0, 0));
                var target = SidebarView.ScrollViewerElement.VerticalOffset + point.Y - 8.0;
                if (!double.IsNaN(target) && target >= 0.0)
                    await SidebarView.ScrollViewerElement.ScrollToAsync(offset: target);
            }
            catch
            {
            }
            // The path is written, selected and given keyboard focus even when the scroll failed.
            SidebarView.CfgSettingsPathElement.Text = settingsFilePath;
            SidebarView.CfgSettingsPathElement.SelectAll();
            SidebarView.CfgSettingsPathElement.Focus(Microsoft.UI.Xaml.FocusState.Keyboard);
        }

        private void ProfileList_ItemClick(object sender, Microsoft.UI.Xaml.Controls.ItemClickEventArgs e)
        {
            if (e.ClickedItem is Profile clickedProfile && ViewModel is not null)
            {
                // CanExecute is checked first, so a disabled command is not run for the clicked
                // profile. Items that are not Profile objects are ignored.
                if (ViewModel.SwitchProfileCommand.CanExecute(clickedProfile))
                    ViewModel.SwitchProfileCommand.Execute(clickedProfile);
            }
        }

        private void FacesTab_Checked(object sender, RoutedEventArgs e)
        {
            if (ViewModel is not null)
            {
                // Tab indices used by these handlers are 0 culler, 1 albums, 2 maps and 3 faces.
                // They must match the view model's own mapping of SelectedTabIndex.
                ViewModel.SelectedTabIndex = 3;
            }
        }

        private async void OpenSettings_Click(object sender, RoutedEventArgs e)
        {
            var store = PhotoOrganizerAI.Services.SettingsStore.Instance;
            // The folder picker starts in the custom folder when one is in use, otherwise in the
            // default settings directory.
            string current = store.Mode == PhotoOrganizerAI.Services.SettingsStorageMode.Custom
                ? store.CustomFolder
                : PhotoOrganizerAI.Services.SettingsStore.DefaultSettingsDirectory;
            string newFolder = await PhotoOrganizerAI.Services.DialogService.Instance.PickFolderAsync(this.XamlRoot, initialDir: current);
            // A null, empty or whitespace result, such as a cancelled picker, leaves everything
            // unchanged.
            if (!string.IsNullOrWhiteSpace(newFolder))
            {
                string target = System.IO.Path.Combine(newFolder, "photo_organizer_settings.json");
                if (System.IO.File.Exists(target))
                {
                    // Declining the overwrite returns before anything is copied or the store is
                    // changed.
                    bool ok = await PhotoOrganizerAI.Services.DialogService.Instance.ConfirmDestructiveAsync(
                        "Target Already Contains Settings",
                        "A existing settings file was found at the target folder. Do you want to overwrite it with your current settings?",
                        "Overwrite",
                        this.XamlRoot,
                        isDanger: true);
                    if (!ok)
                        return;
                }

                string? current2 = null;
                // The settings file is written on every change, so its current path is copied as is.
                // Copy failures are swallowed; the store still switches to the new folder, which
                // then may hold the old file or none at all.
                try { current2 = App.Services?.GetService<LocalSettingsService>()?.SettingsPath; } catch { }
                if (!string.IsNullOrWhiteSpace(current2) && System.IO.File.Exists(current2))
                {
                    try { System.IO.File.Copy(current2, target, overwrite: true); } catch { }
                }

                // The store switches to Custom mode at the new folder, keeping its existing tag,
                // and the view model is then told about the new environment.
                store.SetAndPersist(PhotoOrganizerAI.Services.SettingsStorageMode.Custom, newFolder, store.Tag);
                ViewModel?.ApplyEnvironment(store.Mode, newFolder, store.Tag);
            }
        }

        private void SignOutProfile_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // The profile comes from the button's DataContext, that is, the list item the button
            // belongs to. Elements bound to anything else do nothing.
            if (sender is FrameworkElement el && el.DataContext is Profile profile && ViewModel is not null)
            {
                if (ViewModel.SignOutProfileCommand.CanExecute(profile))
                    ViewModel.SignOutProfileCommand.Execute(profile);
            }
        }

        private void RemoveProfile_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (sender is FrameworkElement el && el.DataContext is Profile profile && ViewModel is not null)
            {
                if (ViewModel.RemoveProfileCommand.CanExecute(profile))
                    ViewModel.RemoveProfileCommand.Execute(profile);
            }
        }

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Selecting the maps tab loads the local map.html from Assets/Map under the app's base
            // directory. Leaving the tab navigates to about:blank, which unloads the map page. If
            // the WebView's CoreWebView2 has not been created yet, neither navigation happens.
            if (e.PropertyName == nameof(MainViewModel.IsMapsTabSelected))
            {
                if (ViewModel?.IsMapsTabSelected == true)
                {
                    if (MapTabView.PhotoMapWebViewElement.CoreWebView2 is not null)
                    {
                        var mapPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Map", "map.html");
                        MapTabView.PhotoMapWebViewElement.CoreWebView2.Navigate(new Uri(mapPath).AbsoluteUri);
                    }
                }
                else
                {
                    if (MapTabView.PhotoMapWebViewElement.CoreWebView2 is not null)
                    {
                        MapTabView.PhotoMapWebViewElement.CoreWebView2.Navigate("about:blank");
                    }
                }
            }
            
            // Each of these properties changes the results, the tab or the tile sizes. Each one
            // only requests a debounced layout pass, so a burst of changes results in a single
            // pass.
            if (e.PropertyName == nameof(MainViewModel.HasResults) ||
                e.PropertyName == nameof(MainViewModel.IsCullerTabSelected) ||
                e.PropertyName == nameof(MainViewModel.IsAlbumsTabSelected) ||
                e.PropertyName == nameof(MainViewModel.CullerThumbnailSizePreset) ||
                e.PropertyName == nameof(MainViewModel.AlbumThumbnailSizePreset) ||
                e.PropertyName == nameof(MainViewModel.MapThumbnailSizePreset) ||
                e.PropertyName == nameof(MainViewModel.MapTileSize))
            {
                ApplyTileAlignedLayout();
            }

            if (e.PropertyName == nameof(MainViewModel.AppTheme))
            {
                if (MapTabView.PhotoMapWebViewElement?.CoreWebView2 is not null && ViewModel is not null)
                {
                    // The page receives {"type":"setTheme","theme":...} as a JSON string, so
                    // map.html has to recognise messages of this shape.
                    var msg = new { type = "setTheme", theme = ViewModel.AppTheme };
                    MapTabView.PhotoMapWebViewElement.CoreWebView2.PostWebMessageAsString(System.Text.Json.JsonSerializer.Serialize(msg));
                }
            }
        }

        private void LeftGridColumn_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Changes of half a pixel or less are ignored, so sub-pixel jitter such as 800.2 to
            // 800.6 starts no layout pass. This also stops the column widths set by the layout
            // pass from retriggering it through this handler.
            if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 0.5)
            {
                ApplyTileAlignedLayout();
            }
        }

        private async void ViewModel_ScrollToAlbumRequested(object? sender, EventAlbum album)
        {
            if (album is null || AlbumsTabView.AlbumsListViewElement is null)
                return;

            // ScrollIntoView is queued on the list's dispatcher, so it runs in a later dispatcher
            // turn rather than inside the event that requested it.
            AlbumsTabView.AlbumsListViewElement.DispatcherQueue.TryEnqueue(() =>
            {
                AlbumsTabView.AlbumsListViewElement!.ScrollIntoView(album, Microsoft.UI.Xaml.Controls.ScrollIntoViewAlignment.Leading);
            });
        }

        /// <summary>
        /// Each call restarts a 150 ms timer, so the real layout runs once, 150 ms after the last
        /// request. For example, calls at 0, 50 and 100 ms lead to one pass at about 250 ms.
        /// DispatcherTimer ticks on the UI thread, so the pass can touch controls directly.
        /// </summary>
        private void ApplyTileAlignedLayout()
        {
            if (_layoutDebounceTimer is null)
            {
                _layoutDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
                _layoutDebounceTimer.Tick += (s, e) =>
                {
                    // Stopping inside Tick makes the timer one-shot until the next request starts
                    // it again.
                    _layoutDebounceTimer.Stop();
                    DoApplyTileAlignedLayout();
                };
            }
            _layoutDebounceTimer.Stop();
            _layoutDebounceTimer.Start();
        }

        private void DoApplyTileAlignedLayout()
        {
            double layoutWidth = 0;

            // The width comes from the selected tab's view, falling back to WorkspaceGrid while
            // that view has no measured width. When no other tab flag is set, including when
            // ViewModel is null, the culler branch is used.
            if (ViewModel?.IsAlbumsTabSelected == true)
            {
                layoutWidth = AlbumsTabView.ActualWidth > 0 ? AlbumsTabView.ActualWidth : WorkspaceGrid.ActualWidth;
            }
            else if (ViewModel?.IsMapsTabSelected == true)
            {
                layoutWidth = MapTabView.ActualWidth > 0 ? MapTabView.ActualWidth : WorkspaceGrid.ActualWidth;
            }
            else if (ViewModel?.IsFacesTabSelected == true)
            {
                layoutWidth = FacesTabView.ActualWidth > 0 ? FacesTabView.ActualWidth : WorkspaceGrid.ActualWidth;
            }
            else
            {
                layoutWidth = (CullerTabView.MainGridWorkspaceElement is not null && CullerTabView.MainGridWorkspaceElement.ActualWidth > 0)
                    ? CullerTabView.MainGridWorkspaceElement.ActualWidth
                    : WorkspaceGrid.ActualWidth;
            }

            // With no measured width there is nothing to size against, so the whole pass is
            // skipped, including the map settings message.
            if (layoutWidth <= 0) 
                return;

            bool showDetails = ViewModel?.HasResults == true;

            // Without results, the detail column is fixed at 340 px and the photo column takes the
            // rest as star. With results, the roles swap: the photo column is fixed at layoutWidth
            // - 340 and the detail column takes the remainder. Widths are only written when the
            // unit differs or the value is more than 0.5 px off, so repeated passes do not cause
            // further relayouts.
            if (CullerTabView.MainGridWorkspaceElement is not null && CullerTabView.MainGridWorkspaceElement.ColumnDefinitions.Count >= 2)
            {
                if (!showDetails)
                {
                    var detailCol = CullerTabView.MainGridWorkspaceElement.ColumnDefinitions[1];
                    if (detailCol.Width.GridUnitType != GridUnitType.Pixel || Math.Abs(detailCol.Width.Value - DetailMinWidth) > 0.5)
                    {
                        detailCol.Width = new GridLength(DetailMinWidth, GridUnitType.Pixel);
                    }
                    
                    var leftCol = CullerTabView.MainGridWorkspaceElement.ColumnDefinitions[0];
                    if (leftCol.Width.GridUnitType != GridUnitType.Star)
                    {
                        leftCol.Width = new GridLength(1, GridUnitType.Star);
                    }
                }
                else
                {
                    // Clamped at zero, so a 300 px workspace gives a 0 px photo column instead of
                    // a negative width.
                    double idealLeftWidth = Math.Max(0, layoutWidth - DetailMinWidth);
                    var leftCol = CullerTabView.MainGridWorkspaceElement.ColumnDefinitions[0];
                    if (leftCol.Width.GridUnitType != GridUnitType.Pixel || Math.Abs(leftCol.Width.Value - idealLeftWidth) > 0.5)
                    {
                        leftCol.Width = new GridLength(idealLeftWidth, GridUnitType.Pixel);
                    }
                    
                    var detailCol = CullerTabView.MainGridWorkspaceElement.ColumnDefinitions[1];
                    if (detailCol.Width.GridUnitType != GridUnitType.Star)
                    {
                        detailCol.Width = new GridLength(1, GridUnitType.Star);
                    }
                }
            }

            // This is computed the same way whether or not there are results, so the culler
            // capacity always assumes 340 px are taken by the detail column.
            double leftWidth = Math.Max(0, layoutWidth - DetailMinWidth);

            if (ViewModel is not null)
            {
                if (ViewModel.IsCullerTabSelected)
                {
                    double gridHeight = CullerTabView.PhotoGridElement.ActualHeight;
                    // If the grid has not been measured yet (zero height), its capacity is left
                    // unchanged until a later pass.
                    if (gridHeight > 0)
                    {
                        ViewModel.UpdateCullerGridCapacity(leftWidth, gridHeight);
                    }
                }
                else if (ViewModel.IsAlbumsTabSelected)
                {
                    // The albums capacity uses the albums view's own size, with no detail column
                    // subtracted, falling back to the layout width and the workspace height.
                    double gridWidth = AlbumsTabView.ActualWidth > 0 ? AlbumsTabView.ActualWidth : layoutWidth;
                    double gridHeight = AlbumsTabView.ActualHeight > 0 ? AlbumsTabView.ActualHeight : WorkspaceGrid.ActualHeight;
                    ViewModel.UpdateAlbumGridCapacity(gridWidth, gridHeight);
                }
            }

            // Map settings are sent on every layout pass once the WebView core exists, whichever
            // tab is selected. Any failure to post is only logged at debug level.
            if (MapTabView.PhotoMapWebViewElement?.CoreWebView2 is not null && ViewModel is not null)
            {
                try
                {
                    var mapMsg = new { type = "applySettings", thumbSize = ViewModel.MapThumbnailPopupSize, maxThumbs = ViewModel.MapThumbnailCount, tileSize = ViewModel.MapTileSize };
                    MapTabView.PhotoMapWebViewElement.CoreWebView2.PostWebMessageAsString(System.Text.Json.JsonSerializer.Serialize(mapMsg));
                }
                catch (Exception ex)
                {
                    _logger?.LogDebug(ex, "PostWebMessage applySettings skipped or completed");
                }
            }
        }

        private async void OnDeleteSingleClick(object sender, RoutedEventArgs e)
        {
            // The photo to delete is read from the button's Tag, not its DataContext, and the
            // command is awaited before the handler returns.
            if (sender is FrameworkElement fe && fe.Tag is PhotoScore ps && ViewModel is not null)
            {
                await ViewModel.DeleteSingleCommand.ExecuteAsync(ps);
            }
        }

        private void OnRefreshAlbumClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            var ps = GetPhotoScoreFromSender(sender);
            if (ps is not null && ViewModel is not null)
            {
                // A photo that has no parent album is ignored, so no refresh happens.
                var parentAlbum = ViewModel.FindParentAlbum(ps);
                if (parentAlbum is not null)
                {
                    ViewModel.RefreshAlbumThumbnailsCommand.Execute(parentAlbum);
                }
            }
        }

        private void AlbumPhotosListView_DragItemsStarting(object sender, DragItemsStartingEventArgs e)
        {
            // The payload is the source album GUID, then "::", then the file paths joined with
            // '|', for example "G::C:\a.jpg|C:\b.jpg". If the list is not inside an album, the
            // GUID part is empty and the payload begins with "::". Every dragged item must be a
            // PhotoScore, or Cast throws.
            var selected = e.Items.Cast<PhotoScore>().ToList();
            if (selected.Count == 0) return;

            string sourceAlbumGuid = "";
            if (sender is FrameworkElement fe && fe.DataContext is EventAlbum parent)
            {
                sourceAlbumGuid = parent.AlbumGuid.ToString();
            }

            string paths = string.Join("|", selected.Select(p => p.FilePath));
            string dragData = $"{sourceAlbumGuid}::{paths}";

            e.Data.SetText(dragData);
            e.Data.RequestedOperation = DataPackageOperation.Move;
        }

        private void AlbumPhotosListView_DragOver(object sender, DragEventArgs e)
        {
            // Any text payload is accepted here, even one dragged from outside this list; its
            // shape is only checked in Drop.
            if (e.DataView.Contains(StandardDataFormats.Text))
            {
                e.AcceptedOperation = DataPackageOperation.Move;
            }
            else
            {
                e.AcceptedOperation = DataPackageOperation.None;
            }
        }

        private async void AlbumPhotosListView_Drop(object sender, DragEventArgs e)
        {
            if (!e.DataView.Contains(StandardDataFormats.Text)) return;

            string text = await e.DataView.GetTextAsync();
            // The payload is "sourceGuid::path|path|...". A file path containing "::" yields more
            // than two parts and the whole drop is ignored; a path containing '|' is split apart
            // and will not match any photo in the library.
            var split = text.Split(new[] { "::" }, StringSplitOptions.None);
            if (split.Length != 2) return;

            // The target album is the DataContext of the list the items were dropped on. Drops
            // onto a list outside an album are ignored.
            var targetAlbum = (sender as FrameworkElement)?.DataContext as EventAlbum;
            if (targetAlbum is null || ViewModel is null) return;

            var sourceGuidStr = split[0];
            // RemoveEmptyEntries drops empty segments, such as those left by a trailing '|'. The
            // source GUID is passed on as text and may be empty.
            var filePaths = split[1].Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

            // Paths no longer in the library, for example photos deleted since the drag started,
            // are skipped by the move, so a drop can move fewer photos than were dragged.
            if (filePaths.Length > 0)
            {
                await ViewModel.MovePhotosToAlbumAsync(filePaths.ToList(), targetAlbum, sourceGuidStr);
            }
        }

        private void HamburgerButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing the pane from this button also unpins it, so the next time it opens it
            // overlays the content instead of sharing space.
            RootSplitView.IsPaneOpen = !RootSplitView.IsPaneOpen;
            if (!RootSplitView.IsPaneOpen && SidebarView.PinSidebarButtonElement != null)
            {
                SidebarView.PinSidebarButtonElement.IsChecked = false;
            }
            
            // The layout request is queued so it runs after the pane change has been processed;
            // the request itself is still debounced.
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, new DispatcherQueueHandler(ApplyTileAlignedLayout));
        }

        private void CullerTab_Checked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (ViewModel is not null) ViewModel.SelectedTabIndex = 0;
        }

        private void AlbumsTab_Checked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (ViewModel is not null) ViewModel.SelectedTabIndex = 1;
        }

        private void MapsTab_Checked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (ViewModel is not null) ViewModel.SelectedTabIndex = 2;
        }

        private void RootSplitView_PaneClosed(SplitView sender, object args)
        {
            // Any closing of the pane unpins the sidebar and queues a layout pass, matching the
            // hamburger button's behaviour.
            if (SidebarView.PinSidebarButtonElement != null)
            {
                SidebarView.PinSidebarButtonElement.IsChecked = false;
            }
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, new DispatcherQueueHandler(ApplyTileAlignedLayout));
        }

        private void HomeButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel is not null) ViewModel.SelectedTabIndex = 0;
        }

        private void PinSidebarButton_Checked(object sender, RoutedEventArgs e)
        {
            if (RootSplitView != null)
            {
                // When pinned, the pane sits inline next to the workspace and takes up its width;
                // when unpinned, it floats over the content.
                RootSplitView.DisplayMode = SplitViewDisplayMode.Inline;
            }
        }

        private void PinSidebarButton_Unchecked(object sender, RoutedEventArgs e)
        {
            if (RootSplitView != null)
            {
                RootSplitView.DisplayMode = SplitViewDisplayMode.Overlay;
            }
        }

        private void TileCheckBox_Changed(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (sender is ToggleButton cb && cb.DataContext is PhotoScore ps)
            {
                // Checking a tile makes its photo the SelectedPhoto; unchecking does not change
                // SelectedPhoto. In both cases the full set of photos marked IsSelected in
                // DisplayedPhotos is passed on to the view model.
                if (cb.IsChecked == true)
                {
                    if (ViewModel is not null) ViewModel.SelectedPhoto = ps;
                }
            }
            ViewModel?.SyncSelectionFromGrid(ViewModel.DisplayedPhotos.Where(p => p.IsSelected));
        }

        private void PhotoThumbnail_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is PhotoScore ps && ViewModel is not null)
            {
                // The photo is assigned only when it differs, so pressing the photo that is
                // already selected raises no change.
                if (ViewModel.SelectedPhoto != ps)
                {
                    ViewModel.SelectedPhoto = ps;
                }
            }
        }

        private void PhotoThumbnail_Tapped(object sender, TappedRoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is PhotoScore ps && ViewModel is not null)
            {
                ViewModel.SelectedPhoto = ps;
                // Marking the tap handled stops it from bubbling to parent elements that also
                // react to taps.
                e.Handled = true;
            }
        }

        private void PhotoThumbnail_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is PhotoScore ps && ViewModel is not null)
            {
                ViewModel.OpenPhotoCommand.Execute(ps);
                // A double-tap opens the photo and is marked handled so that parent elements do
                // not process it as well.
                e.Handled = true;
            }
        }

        public void BoostAlbumRowsResolution(EventAlbum? centerAlbum, PhotoScore? centerPhoto = null)
        {
            var thumbnails = App.Services?.GetService(typeof(ThumbnailService)) as ThumbnailService;
            if (thumbnails is null) return;

            if (centerPhoto is not null)
            {
                // A 1024 px version of the centre photo is requested without awaiting it, so the
                // album rows below are boosted without waiting for it.
                centerPhoto.LoadHighResolutionAsync(thumbnails, 1024);
            }

            if (centerAlbum is null && centerPhoto is not null && ViewModel is not null)
            {
                // When only a photo is given, its parent album becomes the centre row; if none is
                // found, nothing more is boosted.
                centerAlbum = ViewModel.FindParentAlbum(centerPhoto);
            }

            if (centerAlbum is null || ViewModel is null) return;

            int idx = ViewModel.DisplayedEventAlbums.IndexOf(centerAlbum);
            // When the album is not in DisplayedEventAlbums, idx is -1 and no album row is boosted.
            int start = idx >= 0 ? Math.Max(0, idx - 1) : 0;
            // The boosted window is the centre album plus one on each side, clamped to the list.
            // For example, index 0 of 5 albums boosts rows 0 to 1, and index 4 boosts rows 3 to 4.
            int end = idx >= 0 ? Math.Min(ViewModel.DisplayedEventAlbums.Count - 1, idx + 1) : -1;

            for (int i = start; i <= end; i++)
            {
                var album = ViewModel.DisplayedEventAlbums[i];
                // Collapsed albums are skipped, so only albums that are expanded get 1024 px
                // thumbnails.
                if (album is not null && album.IsExpanded)
                {
                    album.BoostPhotosResolution(thumbnails, 1024);
                }
            }
        }

    }
}
