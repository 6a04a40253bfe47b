/*
 * Code-behind for the albums tab: it shows a list of event albums, each with its own paged photo
 * grid, and handles thumbnail loading, hover effects, drag-and-drop moves, context menus and focus
 * for new albums, while all data changes go through the bound MainViewModel. Thumbnails at 512 are
 * requested from several triggers: the list's Loaded event, scroll events of its inner
 * ScrollViewer, a 200 ms timer that runs while the control is loaded, the page buttons, and
 * container realization. Each request is guarded by Thumbnail == null and !IsThumbnailLoading.
 * Photo containers take a thumbnail reference when realized and release it when recycled. Tile
 * size follows AppLayoutConfig.AlbumGridItemSize through a weakly held list of live ItemsWrapGrid
 * panels. The album-level and list-level context menu handlers return when an inner handler has
 * already marked the event handled.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CommunityToolkit.Mvvm.Input;
using PhotoOrganizerAI.ViewModels;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using Windows.Foundation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Windows.ApplicationModel.DataTransfer;

namespace PhotoOrganizerAI.Views.Tabs
{
    public sealed partial class AlbumsView : UserControl
    {
        /// <summary>
        /// Resolved from App.Services in the constructor and may stay null, so every log call uses
        /// the null-conditional operator.
        /// </summary>
        private readonly Microsoft.Extensions.Logging.ILogger<AlbumsView>? _logger;
        /// <summary>
        /// Created on every Loaded and set back to null on Unloaded. While it runs, it asks again
        /// every 200 ms for thumbnails that are still missing.
        /// </summary>
        private DispatcherTimer? _albumThumbnailRetryTimer;
        /// <summary>
        /// Inner ScrollViewer of AlbumsListView, cached after the first Loaded where the
        /// visual-tree search finds it. Its scroll events start thumbnail loading again.
        /// </summary>
        private ScrollViewer? _albumsScrollViewer;

        /// <summary>
        /// Dependency property so XAML can bind the view model. It defaults to null, which is why
        /// the handlers below check ViewModel before they use it.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(MainViewModel), typeof(AlbumsView), new PropertyMetadata(null));

        public MainViewModel? ViewModel
        {
            get => (MainViewModel?)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// Exposes the named XAML ListView to code outside this class.
        /// </summary>
        public ListView AlbumsListViewElement => AlbumsListView;

        /// <summary>
        /// Maps each tile to its hover border and radial brush. Keys are held weakly, so an entry
        /// goes away with its element, and a successful visual-tree search for the border happens
        /// only once per tile.
        /// </summary>
        private readonly ConditionalWeakTable<FrameworkElement, AlHoverCache> _alHoverCache = new();

        public AlbumsView()
        {
            _logger = App.Services?.GetService(typeof(Microsoft.Extensions.Logging.ILogger<AlbumsView>)) as Microsoft.Extensions.Logging.ILogger<AlbumsView>;
            InitializeComponent();
            // Ties the retry timer to the visual tree, so ticks stop while the view is unloaded
            // and resume with a new timer on the next load.
            Loaded += (_, _) => StartAlbumThumbnailRetryTimer();
            Unloaded += (_, _) => StopAlbumThumbnailRetryTimer();
            
            this.SizeChanged += (s, e) =>
            {
                // Width is 0 before the first measure or while the control is collapsed. Skipping
                // that case keeps UpdateAlbumGridCapacity from receiving an empty size.
                if (e.NewSize.Width > 0 && this.ViewModel != null)
                {
                    ViewModel.UpdateAlbumGridCapacity(e.NewSize.Width, e.NewSize.Height);
                }
            };
            
            // Subscribe to AppLayoutConfig changes and update all active AlbumWrapGrids
            AppLayoutConfig.Instance.PropertyChanged += (s, e) =>
            {
                // Only the tile-size property matters here. The new value is read on the raising
                // thread, then applied on the UI thread through DispatcherQueue, because XAML
                // panels must be changed on their own thread. If DispatcherQueue is null, the
                // update is skipped.
                if (e.PropertyName == nameof(AppLayoutConfig.AlbumGridItemSize))
                {
                    var newSize = (double)AppLayoutConfig.Instance.AlbumGridItemSize;
                    DispatcherQueue?.TryEnqueue(new Microsoft.UI.Dispatching.DispatcherQueueHandler(() =>
                    {
                        // This lock is shared with AlbumWrapGrid_Loaded and
                        // AlbumWrapGrid_Unloaded, which also change the list.
                        lock (_activeWrapGrids)
                        {
                            // Prunes references whose panels have been collected before applying
                            // the size to the panels that remain.
                            _activeWrapGrids.RemoveAll(w => !w.TryGetTarget(out _));
                            foreach (var wRef in _activeWrapGrids)
                            {
                                if (wRef.TryGetTarget(out var wg))
                                {
                                    wg.ItemWidth = newSize;
                                    wg.ItemHeight = newSize;
                                }
                            }
                        }
                    }));
                }
            };
        }

        /// <summary>
        /// Weak references to every loaded album photo panel. A size change can reach all of them
        /// without keeping unloaded panels alive.
        /// </summary>
        private readonly List<WeakReference<ItemsWrapGrid>> _activeWrapGrids = new();

        /// <summary>
        /// Applies the current configured size as soon as a panel loads. A panel created after the
        /// last PropertyChanged would otherwise keep the size from its XAML.
        /// </summary>
        private void AlbumWrapGrid_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ItemsWrapGrid wrapGrid)
            {
                wrapGrid.ItemWidth = AppLayoutConfig.Instance.AlbumGridItemSize;
                wrapGrid.ItemHeight = AppLayoutConfig.Instance.AlbumGridItemSize;
                
                lock (_activeWrapGrids)
                {
                    _activeWrapGrids.RemoveAll(w => !w.TryGetTarget(out _));
                    // Loaded can fire more than once for the same panel. This check keeps one
                    // entry per panel, comparing by reference.
                    if (!_activeWrapGrids.Any(w => w.TryGetTarget(out var g) && g == wrapGrid))
                    {
                        _activeWrapGrids.Add(new WeakReference<ItemsWrapGrid>(wrapGrid));
                    }
                }
            }
        }

        private void AlbumWrapGrid_Unloaded(object sender, RoutedEventArgs e)
        {
            if (sender is ItemsWrapGrid wrapGrid)
            {
                lock (_activeWrapGrids)
                {
                    // Removes this panel and any collected entries in a single pass.
                    _activeWrapGrids.RemoveAll(w => !w.TryGetTarget(out var g) || g == wrapGrid);
                }
            }
        }

        private void AlbumsListView_Loaded(object sender, RoutedEventArgs e)
        {
            // The search runs only while the field is still null, so the two scroll handlers are
            // attached once per found ScrollViewer.
            if (_albumsScrollViewer == null)
            {
                _albumsScrollViewer = Helpers.UIHelper.FindChild<ScrollViewer>(AlbumsListView);
                if (_albumsScrollViewer != null)
                {
                    _albumsScrollViewer.ViewChanged += OnAlbumsScrollViewerViewChanged;
                    _albumsScrollViewer.DirectManipulationCompleted += OnAlbumsScrollViewerDirectManipulationCompleted;
                }
            }
            // Before layout ActualWidth is 0, and then the capacity update is left to SizeChanged.
            if (ViewModel != null && AlbumsListView.ActualWidth > 0)
            {
                ViewModel.UpdateAlbumGridCapacity(AlbumsListView.ActualWidth, AlbumsListView.ActualHeight);
            }
            // Starts the first thumbnail requests for albums that are already expanded when the
            // list appears.
            TriggerVisibleAlbumsThumbnailLoad();
        }

        private void OnAlbumsScrollViewerViewChanged(object? sender, ScrollViewerViewChangedEventArgs e)
        {
            TriggerVisibleAlbumsThumbnailLoad();
        }

        private void OnAlbumsScrollViewerDirectManipulationCompleted(object? sender, object e)
        {
            TriggerVisibleAlbumsThumbnailLoad();
        }

        /// <summary>
        /// Walks every expanded album in DisplayedEventAlbums, whether or not it is scrolled into
        /// view. It returns early when no ThumbnailService is registered or no view model is bound.
        /// The ToList snapshot keeps the loop independent of later changes to the collection.
        /// </summary>
        public void TriggerVisibleAlbumsThumbnailLoad()
        {
            if (App.Services?.GetService(typeof(ThumbnailService)) is not ThumbnailService ts || ViewModel == null)
                return;

            var expandedAlbums = ViewModel.DisplayedEventAlbums
                .Where(a => a.IsExpanded)
                .ToList();

            if (expandedAlbums.Count == 0)
                return;

            foreach (var album in expandedAlbums)
            {
                TriggerAlbumPhotosThumbnailLoad(album, ts);
            }
        }

        /// <summary>
        /// Falls back to the service container when no service is passed. Loads are requested for
        /// the album's current page of DisplayedPhotos and for the pages of its expanded direct
        /// sub-albums, one nesting level only. Each started load is preceded by AddThumbnailRef,
        /// the same count that recycling a photo container releases.
        /// </summary>
        public void TriggerAlbumPhotosThumbnailLoad(EventAlbum album, ThumbnailService? ts = null)
        {
            if (ts == null) ts = App.Services?.GetService(typeof(ThumbnailService)) as ThumbnailService;
            if (ts == null) return;

            if (album.DisplayedPhotos != null)
            {
                foreach (var p in album.DisplayedPhotos)
                {
                    // This guard stops the 200 ms timer and repeated scroll events from starting a
                    // second load for a photo that is already loading or loaded.
                    if (p.Thumbnail == null && !p.IsThumbnailLoading)
                    {
                        p.AddThumbnailRef();
                        p.LoadThumbnailAsync(ts, 512, false);
                    }
                }
            }

            if (album.SubAlbums != null)
            {
                foreach (var subAlbum in album.SubAlbums)
                {
                    // Null entries and collapsed sub-albums are skipped, so hidden photos get no
                    // load requests.
                    if (subAlbum != null && subAlbum.IsExpanded && subAlbum.DisplayedPhotos != null)
                    {
                        foreach (var p in subAlbum.DisplayedPhotos)
                        {
                            if (p.Thumbnail == null && !p.IsThumbnailLoading)
                            {
                                p.AddThumbnailRef();
                                p.LoadThumbnailAsync(ts, 512, false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every Loaded builds a new timer and stores it in the field. StopAlbumThumbnailRetryTimer
        /// stops whichever timer is stored there.
        /// </summary>
        private void StartAlbumThumbnailRetryTimer()
        {
            _albumThumbnailRetryTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(200)
            };
            _albumThumbnailRetryTimer.Tick += OnAlbumThumbnailRetryTick;
            _albumThumbnailRetryTimer.Start();
        }

        private void StopAlbumThumbnailRetryTimer()
        {
            _albumThumbnailRetryTimer?.Stop();
            // Clearing the field lets the next Loaded start from a clean state.
            _albumThumbnailRetryTimer = null;
        }

        private void OnAlbumThumbnailRetryTick(object? sender, object e)
        {
            TriggerVisibleAlbumsThumbnailLoad();
        }

        /// <summary>
        /// The refresh button sits inside a photo tile. The album is found from the tile's photo
        /// through FindParentAlbum rather than from a DataContext.
        /// </summary>
        private void OnRefreshAlbumClick(object sender, RoutedEventArgs e)
        {
            var photo = Helpers.UIHelper.GetPhotoScoreFromSender(sender);
            if (photo != null && ViewModel != null)
            {
                var album = ViewModel.FindParentAlbum(photo);
                if (album != null)
                {
                    ViewModel.RefreshAlbumThumbnailsCommand.Execute(album);
                }
            }
        }

        /// <summary>
        /// Builds a text payload: the source album GUID, then "::", then the dragged file paths
        /// joined with '|'. Example: album G with photos a.jpg and b.jpg gives "G::a.jpg|b.jpg".
        /// When the sender's DataContext is not an EventAlbum, the GUID part is empty.
        /// </summary>
        private void AlbumPhotosListView_DragItemsStarting(object sender, DragItemsStartingEventArgs e)
        {
            // Every dragged item must be a PhotoScore, because Cast throws on any other type. An
            // empty selection starts no payload.
            var items = e.Items.Cast<PhotoScore>().ToList();
            if (items.Count == 0) return;

            string sourceAlbumId = "";
            if (sender is FrameworkElement fe && fe.DataContext is EventAlbum parentAlbum)
            {
                sourceAlbumId = parentAlbum.AlbumGuid.ToString();
            }

            string paths = string.Join("|", items.Select(p => p.FilePath));
            e.Data.SetText(sourceAlbumId + "::" + paths);
            // Marks the drag as a move, which matches the Move that DragOver accepts.
            e.Data.RequestedOperation = DataPackageOperation.Move;
        }

        private void AlbumPhotosListView_DragOver(object sender, DragEventArgs e)
        {
            // Unconditionally accept drops containing text (file paths). 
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
            if (e.DataView.Contains(StandardDataFormats.Text))
            {
                // The deferral keeps the drop operation open across the awaits. Complete runs in
                // finally, so the operation also ends when reading, parsing or the move throws.
                var deferral = e.GetDeferral();
                try
                {
                    var text = await e.DataView.GetTextAsync();
                    string? sourceAlbumId = null;
                    var paths = new List<string>();
                    // Splits at the first "::" into at most two parts. Example: "G::a.jpg|b.jpg"
                    // gives ["G", "a.jpg|b.jpg"], so the source is "G" and the paths are [a.jpg,
                    // b.jpg].
                    var parts = text.Split("::", 2, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 2)
                    {
                        sourceAlbumId = parts[0];
                        paths = parts[1].Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();
                    }
                    else
                    {
                        // Text without the separator is read as a plain '|' list of paths, and
                        // sourceAlbumId stays null.
                        paths = text.Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();
                    }

                    if (sender is FrameworkElement fe)
                    {
                        // The target album is the drop element's DataContext. A drop on an element
                        // without an EventAlbum, or a drop with no paths, changes nothing.
                        var album = fe.DataContext as EventAlbum;
                        if (album != null && paths.Count > 0 && ViewModel != null)
                        {
                            await ViewModel.MovePhotosToAlbumAsync(paths, album, sourceAlbumId);
                        }
                    }
                }
                catch (Exception ex) { _logger?.LogWarning(ex, "Drag-drop drop error in AlbumsView"); }
                finally
                {
                    deferral.Complete();
                }
            }
        }

        private void AlbumsTab_Checked(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                // Checking the albums tab selects tab index 1 in the view model.
                ViewModel.SelectedTabIndex = 1;
            }
        }

        private void TileCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (sender is Microsoft.UI.Xaml.Controls.Primitives.ToggleButton checkBox && checkBox.DataContext is PhotoScore photo)
            {
                // Only checking selects the photo. Unchecking leaves SelectedPhoto as it was.
                if (checkBox.IsChecked == true)
                {
                    // With the null-conditional assignment, nothing is assigned when no view model
                    // is bound.
                    ViewModel?.SelectedPhoto = photo;
                }
            }
        }

        private void PhotoThumbnail_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            if (sender is FrameworkElement fe)
            {
                Helpers.UIHelper.AnimateTileHoverPressed(fe, 100);
            }
        }

        private void PhotoThumbnail_PointerReleased(object sender, PointerRoutedEventArgs e)
        {
            if (sender is FrameworkElement fe)
            {
                Helpers.UIHelper.AnimateTileHoverReleased(fe, 0f, 150);
            }
        }

        private void PhotoThumbnail_Tapped(object sender, TappedRoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is PhotoScore photo && ViewModel != null)
            {
                ViewModel.SelectedPhoto = photo;
                // Handled stops the tap from also reaching handlers on parent elements.
                e.Handled = true;
            }
        }

        private void PhotoThumbnail_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is PhotoScore photo && ViewModel != null)
            {
                ViewModel.OpenPhotoCommand.Execute(photo);
                // Handled keeps parent elements from also reacting to the double tap that opened
                // the photo.
                e.Handled = true;
            }
        }

        private void AlbumCard_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is EventAlbum album)
            {
                // Hovering an album card raises resolution for that album and its direct
                // neighbours in the list.
                BoostAlbumRowsResolution(album);
            }
        }

        /// <summary>
        /// Raises preview generation for the target album and its adjacent expanded neighbours
        /// to 1024px on pointer entry. A hovered photo is promoted to 1024px as well.
        /// </summary>
        public void BoostAlbumRowsResolution(EventAlbum? centerAlbum, PhotoScore? centerPhoto = null)
        {
            if (App.Services?.GetService(typeof(ThumbnailService)) is not ThumbnailService ts) return;

            // If we have a photo, boost it too
            if (centerPhoto != null)
            {
                // Starts before the parent lookup, so the hovered photo is raised to 1024 even
                // when no parent album is found.
                centerPhoto.LoadHighResolutionAsync(ts, 1024);
            }

            // If no album given but we have a photo, find the parent album
            if (centerAlbum == null && centerPhoto != null && ViewModel != null)
            {
                centerAlbum = ViewModel.FindParentAlbum(centerPhoto);
            }

            if (centerAlbum == null || ViewModel == null) return;

            // The window spans one album on each side, clamped to the list. Example: index 5 of 10
            // gives 4..6, index 0 gives 0..1, and index 9 gives 8..9. An album not in the list
            // gives index -1, so endIdx is -1 and the loop does not run.
            int index = ViewModel.DisplayedEventAlbums.IndexOf(centerAlbum);
            int startIdx = index >= 0 ? Math.Max(0, index - 1) : 0;
            int endIdx = index >= 0 ? Math.Min(ViewModel.DisplayedEventAlbums.Count - 1, index + 1) : -1;

            for (int i = startIdx; i <= endIdx; i++)
            {
                var album = ViewModel.DisplayedEventAlbums[i];
                if (album != null && album.IsExpanded)
                {
                    album.BoostPhotosResolution(ts, 1024);
                }
            }
        }

        private void PhotoThumbnail_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is PhotoScore p)
            {
                // Hover start sets the model flag, plays the enter animation, raises resolution
                // for the photo and neighbouring albums, then shows the glow at the pointer.
                p.IsHovered = true;
                Helpers.UIHelper.AnimateTileHoverEnter(fe, 0f, 180);

                BoostAlbumRowsResolution(null, p);

                // GetOrCreateValue adds an empty entry on the first hover. The lookup runs only
                // while Border is null, so a failed search is tried again on the next hover.
                var cacheData = _alHoverCache.GetOrCreateValue(fe);
                if (cacheData.Border == null)
                {
                    cacheData.Border = Helpers.UIHelper.FindChild<Border>(fe, "HoverBorder");
                    cacheData.Brush = cacheData.Border?.Background as RadialGradientBrush;
                }

                if (cacheData.Border != null)
                {
                    var pt = e.GetCurrentPoint(fe).Position;
                    // Pointer position is turned into 0..1 fractions of the tile. Example: X = 30
                    // on a 120-wide tile gives 0.25. A zero width falls back to the centre, 0.5,
                    // and Clamp holds points just outside the edges at 0 or 1.
                    double rx = Math.Clamp(fe.ActualWidth > 0 ? pt.X / fe.ActualWidth : 0.5, 0.0, 1.0);
                    double ry = Math.Clamp(fe.ActualHeight > 0 ? pt.Y / fe.ActualHeight : 0.5, 0.0, 1.0);
                    var center = new Windows.Foundation.Point(rx, ry);

                    if (cacheData.Brush != null)
                    {
                        cacheData.Brush.Center = center;
                        cacheData.Brush.GradientOrigin = center;
                    }

                    // Makes the glow visible. PhotoThumbnail_PointerExited sets it back to 0.
                    cacheData.Border.Opacity = 1;
                }
            }
        }

        private void PhotoThumbnail_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is PhotoScore p)
            {
                p.IsHovered = false;
                Helpers.UIHelper.AnimateTileHoverExit(fe, 200);

                // TryGetValue never creates an entry, so a tile that was never entered has nothing
                // to hide.
                if (_alHoverCache.TryGetValue(fe, out var cacheData) && cacheData.Border != null)
                {
                    cacheData.Border.Opacity = 0;
                }
            }
        }

        private void PhotoThumbnail_PointerMoved(object sender, PointerRoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is PhotoScore p)
            {
                var pt = e.GetCurrentPoint(fe).Position;
                double rx = Math.Clamp(fe.ActualWidth > 0 ? pt.X / fe.ActualWidth : 0.5, 0.0, 1.0);
                double ry = Math.Clamp(fe.ActualHeight > 0 ? pt.Y / fe.ActualHeight : 0.5, 0.0, 1.0);
                
                // The normalised pointer position is stored on the model as well as applied to the
                // brush, using the same 0..1 math as PointerEntered.
                p.PointerCenter = new Windows.Foundation.Point(rx, ry);
                
                // The brush moves only after PointerEntered has cached it for this tile.
                if (_alHoverCache.TryGetValue(fe, out var cacheData) && cacheData.Brush != null)
                {
                    var center = new Windows.Foundation.Point(rx, ry);
                    cacheData.Brush.Center = center;
                    cacheData.Brush.GradientOrigin = center;
                }
            }
        }

        /// <summary>
        /// Builds a fresh photo menu on every request. Its click lambdas capture this photo and the
        /// view model.
        /// </summary>
        private void PhotoThumbnail_ContextRequested(UIElement sender, ContextRequestedEventArgs e)
        {
            if (sender is not FrameworkElement fe)
                return;

            var photoExtracted = fe.DataContext;
            if (photoExtracted is not PhotoScore photo || ViewModel == null)
                return;

            var parentAlbum = ViewModel.FindParentAlbum(photo);
            // When no photo on the album's current page is selected, the right-clicked photo is
            // marked selected, so the "Selected" commands have something to act on. The change is
            // queued at Low priority and runs after the current input handling.
            if (parentAlbum != null && !parentAlbum.DisplayedPhotos.Any(p => p.IsAlbumSelected))
            {
                DispatcherQueue?.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, new Microsoft.UI.Dispatching.DispatcherQueueHandler(() =>
                {
                    photo.IsAlbumSelected = true;
                }));
            }

            var flyout = new MenuFlyout();

            var selectPhoto = new MenuFlyoutItem
            {
                Text = "Select All in Album",
                Icon = new FontIcon { Glyph = "\uE8B3" }
            };
            selectPhoto.Click += (_, __) =>
            {
                // The parent album is looked up again at click time, so the command receives the
                // album the photo belongs to at that moment.
                var parentAlbum = ViewModel.FindParentAlbum(photo);
                if (parentAlbum != null)
                {
                    ViewModel.SelectAllInAlbumPageCommand.Execute(parentAlbum);
                }
            };
            flyout.Items.Add(selectPhoto);

            var deselectPhoto = new MenuFlyoutItem
            {
                Text = "Deselect All",
                Icon = new FontIcon { Glyph = "\uE8E6" }
            };
            deselectPhoto.Click += (_, __) =>
            {
                var parentAlbum = ViewModel.FindParentAlbum(photo);
                if (parentAlbum != null)
                {
                    ViewModel.DeselectAllInAlbumCommand.Execute(parentAlbum);
                }
            };
            flyout.Items.Add(deselectPhoto);

            flyout.Items.Add(new MenuFlyoutSeparator());

            var cutPhoto = new MenuFlyoutItem
            {
                Text = "Cut Selected",
                Icon = new FontIcon { Glyph = "\uE8C6" }
            };
            // The clicked photo is the command parameter. Cut, Copy and Paste all receive it.
            cutPhoto.Click += (_, __) => ViewModel.CutPhotosCommand.Execute(photo);
            flyout.Items.Add(cutPhoto);

            var copyPhoto = new MenuFlyoutItem
            {
                Text = "Copy Selected",
                Icon = new FontIcon { Glyph = "\uE8C8" }
            };
            copyPhoto.Click += (_, __) => ViewModel.CopyPhotosCommand.Execute(photo);
            flyout.Items.Add(copyPhoto);

            var pastePhoto = new MenuFlyoutItem
            {
                Text = "Paste",
                Icon = new FontIcon { Glyph = "\uE77F" }
            };
            // The async command is awaited inside the click lambda, which is async void.
            pastePhoto.Click += async (_, __) => await ViewModel.PastePhotosCommand.ExecuteAsync(photo);
            flyout.Items.Add(pastePhoto);

            flyout.Items.Add(new MenuFlyoutSeparator());

            var revealInExplorer = new MenuFlyoutItem
            {
                Text = "Reveal in Explorer",
                Icon = new FontIcon { Glyph = "\uEC50" }
            };
            revealInExplorer.Click += (_, __) => ViewModel.RevealInExplorerCommand.Execute(photo);
            flyout.Items.Add(revealInExplorer);

            var removePhotoFromAlbum = new MenuFlyoutItem
            {
                Text = "Delete Photo Reference",
                Icon = new FontIcon { Glyph = "\uE738" }
            };
            removePhotoFromAlbum.Click += async (_, __) => await ViewModel.RemovePhotoFromAlbumCommand.ExecuteAsync(photo);
            flyout.Items.Add(removePhotoFromAlbum);

            var splitPhoto = new MenuFlyoutItem
            {
                Text = "Split Into New Album",
                Icon = new FontIcon { Glyph = "\uE8A5" }
            };
            splitPhoto.Click += async (_, __) => await ViewModel.SplitPhotoFromAlbumCommand.ExecuteAsync(photo);
            flyout.Items.Add(splitPhoto);

            var deletePhotoFromDisk = new MenuFlyoutItem
            {
                Text = "Delete Photo From Disk",
                Icon = new FontIcon { Glyph = "\uE74D" }
            };
            deletePhotoFromDisk.Click += async (_, __) => await ViewModel.DeleteSpecificPhotoCommand.ExecuteAsync(photo);
            flyout.Items.Add(deletePhotoFromDisk);

            flyout.Items.Add(new MenuFlyoutSeparator());

            var refreshAlbum = new MenuFlyoutItem
            {
                Text = "Refresh Album",
                Icon = new FontIcon { Glyph = "\uE72C" }
            };
            refreshAlbum.Click += (_, __) =>
            {
                var parentAlbum = ViewModel.FindParentAlbum(photo);
                if (parentAlbum != null)
                {
                    ViewModel.RefreshAlbumThumbnailsCommand.Execute(parentAlbum);
                }
            };
            flyout.Items.Add(refreshAlbum);

            // TryGetPosition fails when the menu is opened from the keyboard. The flyout then uses
            // the element's default placement.
            if (e.TryGetPosition(fe, out var point))
                flyout.ShowAt(fe, point);
            else
                flyout.ShowAt(fe);
            // Marking the event handled makes Album_ContextRequested and
            // AlbumsListView_ContextRequested return at once for this event.
            e.Handled = true;
        }

        private void Album_ContextRequested(UIElement sender, ContextRequestedEventArgs e)
        {
            // Returns when an inner photo handler has already shown its menu.
            if (e.Handled)
                return;

            if (sender is not FrameworkElement fe)
                return;

            var albumExtracted = fe.DataContext;
            if (albumExtracted is not EventAlbum album || ViewModel == null)
                return;

            var flyout = new MenuFlyout();

            var createNewAlbum = new MenuFlyoutItem
            {
                Text = "Create New Album",
                Icon = new FontIcon { Glyph = "\uE710" }
            };
            createNewAlbum.Click += (_, __) => 
            {
                // Null creates a top-level album. FocusAlbum then scrolls to it and puts the caret
                // in its title box.
                var newAlbum = ViewModel.CreateNewAlbum(null);
                FocusAlbum(newAlbum);
            };
            flyout.Items.Add(createNewAlbum);

            flyout.Items.Add(new MenuFlyoutSeparator());

            var cutAlbum = new MenuFlyoutItem
            {
                Text = "Cut Selected",
                Icon = new FontIcon { Glyph = "\uE8C6" }
            };
            cutAlbum.Click += (_, __) => ViewModel.CutPhotosCommand.Execute(album);
            flyout.Items.Add(cutAlbum);

            var copyAlbum = new MenuFlyoutItem
            {
                Text = "Copy Selected",
                Icon = new FontIcon { Glyph = "\uE8C8" }
            };
            copyAlbum.Click += (_, __) => ViewModel.CopyPhotosCommand.Execute(album);
            flyout.Items.Add(copyAlbum);

            var pasteAlbum = new MenuFlyoutItem
            {
                Text = "Paste Photos",
                Icon = new FontIcon { Glyph = "\uE77F" }
            };
            pasteAlbum.Click += async (_, __) => await ViewModel.PastePhotosCommand.ExecuteAsync(album);
            flyout.Items.Add(pasteAlbum);

            var addSelected = new MenuFlyoutItem
            {
                Text = "Add Selected Photos",
                Icon = new FontIcon { Glyph = "\uE710" }
            };
            addSelected.Click += async (_, __) => await ViewModel.AddSelectedToAlbumCommand.ExecuteAsync(album);
            flyout.Items.Add(addSelected);

            flyout.Items.Add(new MenuFlyoutSeparator());

            var selectAlbum = new MenuFlyoutItem
            {
                Text = "Select All in Album",
                Icon = new FontIcon { Glyph = "\uE8B3" }
            };
            selectAlbum.Click += (_, __) => ViewModel.SelectAllInAlbumPageCommand.Execute(album);
            flyout.Items.Add(selectAlbum);

            var deselectAlbum = new MenuFlyoutItem
            {
                Text = "Deselect All",
                Icon = new FontIcon { Glyph = "\uE8E6" }
            };
            deselectAlbum.Click += (_, __) => ViewModel.DeselectAllInAlbumCommand.Execute(album);
            flyout.Items.Add(deselectAlbum);

            flyout.Items.Add(new MenuFlyoutSeparator());

            var refreshAlbum = new MenuFlyoutItem
            {
                Text = "Refresh Album",
                Icon = new FontIcon { Glyph = "\uE72C" }
            };
            refreshAlbum.Click += (_, __) => ViewModel.RefreshAlbumThumbnailsCommand.Execute(album);
            flyout.Items.Add(refreshAlbum);

            var openFolder = new MenuFlyoutItem
            {
                Text = "Open Album Folder",
                Icon = new FontIcon { Glyph = "\uE838" }
            };
            openFolder.Click += async (_, __) => await ViewModel.OpenAlbumFolderCommand.ExecuteAsync(album);
            flyout.Items.Add(openFolder);

            var saveAlbum = new MenuFlyoutItem
            {
                Text = "Save Album(s) to Disk",
                Icon = new FontIcon { Glyph = "\uE8B5" }
            };
            saveAlbum.Click += async (_, __) => await ViewModel.SaveSingleAlbumCommand.ExecuteAsync(album);
            flyout.Items.Add(saveAlbum);

            var saveState = new MenuFlyoutItem
            {
                Text = "Save Photo Albums State",
                Icon = new FontIcon { Glyph = "\uE74E" }
            };
            // Saves the state of all albums, not only this one, so the parameter is null.
            saveState.Click += async (_, __) => await ViewModel.SaveAlbumsStateCommand.ExecuteAsync(null);
            flyout.Items.Add(saveState);

            flyout.Items.Add(new MenuFlyoutSeparator());

            var removeAlbum = new MenuFlyoutItem
            {
                Text = "Remove Album (Keep Files)",
                Icon = new FontIcon { Glyph = "\uE74D" }
            };
            removeAlbum.Click += async (_, __) => await ViewModel.RemoveAlbumCommand.ExecuteAsync(album);
            flyout.Items.Add(removeAlbum);

            var deleteAlbum = new MenuFlyoutItem
            {
                Text = "Delete Album From Disk",
                Icon = new FontIcon { Glyph = "\uE74D" }
            };
            deleteAlbum.Click += async (_, __) => await ViewModel.DeleteAlbumFromDiskCommand.ExecuteAsync(album);
            flyout.Items.Add(deleteAlbum);

            flyout.Items.Add(new MenuFlyoutSeparator());

            // An album is top-level when it is a direct member of EventAlbums. Sub-albums get
            // parent-scoped expand and collapse entries instead, and no create, insert or merge
            // entries.
            bool isTopLevel = ViewModel.EventAlbums.Contains(album);

            var expandAlbum = new MenuFlyoutItem
            {
                Text = "Expand",
                Icon = new FontIcon { Glyph = "\uE70D" }
            };
            expandAlbum.Click += (_, __) => album.IsExpanded = true;
            flyout.Items.Add(expandAlbum);

            var collapseAlbum = new MenuFlyoutItem
            {
                Text = "Collapse",
                Icon = new FontIcon { Glyph = "\uE70E" }
            };
            collapseAlbum.Click += (_, __) => album.IsExpanded = false;
            flyout.Items.Add(collapseAlbum);

            var expandAllAlbums = new MenuFlyoutItem
            {
                Text = isTopLevel ? "Expand All Albums" : "Expand All in Parent",
                Icon = new FontIcon { Glyph = "\uE70D" }
            };
            expandAllAlbums.Click += (_, __) =>
            {
                if (isTopLevel)
                    ViewModel.ExpandAllAlbumsCommand.Execute(null);
                else
                    ViewModel.ExpandParentAlbumCommand.Execute(album);
            };
            flyout.Items.Add(expandAllAlbums);

            var collapseAllAlbums = new MenuFlyoutItem
            {
                Text = isTopLevel ? "Collapse All Albums" : "Collapse All in Parent",
                Icon = new FontIcon { Glyph = "\uE70E" }
            };
            collapseAllAlbums.Click += (_, __) =>
            {
                if (isTopLevel)
                    ViewModel.CollapseAllAlbumsCommand.Execute(null);
                else
                    ViewModel.CollapseParentAlbumCommand.Execute(album);
            };
            flyout.Items.Add(collapseAllAlbums);

            if (isTopLevel)
            {
                flyout.Items.Add(new MenuFlyoutSeparator());

                var createSubAlbum = new MenuFlyoutItem
                {
                    Text = "Create Sub-Album",
                    Icon = new FontIcon { Glyph = "\uE8B7" }
                };
                createSubAlbum.Click += (_, __) => 
                {
                    var newAlbum = ViewModel.CreateNewAlbum(album);
                    FocusAlbum(newAlbum);
                };
                flyout.Items.Add(createSubAlbum);

                var insertSubAlbums = new MenuFlyoutItem
                {
                    Text = "Insert Sub-Album",
                    Icon = new FontIcon { Glyph = "\uE109" }
                };
                insertSubAlbums.Click += async (_, __) =>
                {
                    // The dialog receives every top-level album plus the target album. Insertion
                    // happens only on the primary button and when at least one album is selected.
                    var candidateAlbums = ViewModel.EventAlbums.ToList();
                    var dialog = new AlbumSelectionDialog(candidateAlbums, album)
                    {
                        XamlRoot = fe.XamlRoot
                    };
                    var result = await dialog.ShowAsync();
                    if (result == ContentDialogResult.Primary && dialog.SelectedAlbums.Count > 0)
                    {
                        await ViewModel.InsertSelectedAlbumsAsync(album, dialog.SelectedAlbums);
                    }
                };
                flyout.Items.Add(insertSubAlbums);

                var mergeAlbum = new MenuFlyoutItem
                {
                    Text = "Merge Sub-Albums",
                    Icon = new FontIcon { Glyph = "\uE8D3" }
                };
                // This element's XamlRoot is passed as the command parameter instead of the album.
                mergeAlbum.Click += async (_, __) => await ViewModel.MergeSelectedAlbumsCommand.ExecuteAsync(fe.XamlRoot);
                flyout.Items.Add(mergeAlbum);

                // UnMerge appears only when the album already has sub-albums.
                if (album.SubAlbums != null && album.SubAlbums.Count > 0)
                {
                    var unmergeAlbum = new MenuFlyoutItem
                    {
                        Text = "UnMerge",
                        Icon = new FontIcon { Glyph = "\uE8E3" }
                    };
                    unmergeAlbum.Click += async (_, __) => await ViewModel.UnmergeAlbumCommand.ExecuteAsync(album);
                    flyout.Items.Add(unmergeAlbum);
                }
            }

            if (e.TryGetPosition(fe, out var point))
                flyout.ShowAt(fe, point);
            else
                flyout.ShowAt(fe);
            e.Handled = true;
        }

        private void AlbumsListView_ContextRequested(UIElement sender, ContextRequestedEventArgs e)
        {
            // Runs only when neither a photo nor an album handler has already handled the event.
            if (e.Handled) return;

            if (ViewModel == null) return;

            var flyout = new MenuFlyout();

            var createAlbum = new MenuFlyoutItem
            {
                Text = "Create New Album",
                Icon = new FontIcon { Glyph = "\uE710" }
            };
            createAlbum.Click += (_, __) =>
            {
                var newAlbum = ViewModel.CreateNewAlbum(null);
                FocusAlbum(newAlbum);
            };
            flyout.Items.Add(createAlbum);

            flyout.Items.Add(new MenuFlyoutSeparator());

            var expandAll = new MenuFlyoutItem
            {
                Text = "Expand All Albums",
                Icon = new FontIcon { Glyph = "\uE70D" }
            };
            expandAll.Click += (_, __) => ViewModel.ExpandAllAlbumsCommand.Execute(null);
            flyout.Items.Add(expandAll);

            var collapseAll = new MenuFlyoutItem
            {
                Text = "Collapse All Albums",
                Icon = new FontIcon { Glyph = "\uE70E" }
            };
            collapseAll.Click += (_, __) => ViewModel.CollapseAllAlbumsCommand.Execute(null);
            flyout.Items.Add(collapseAll);

            flyout.Items.Add(new MenuFlyoutSeparator());

            var saveState = new MenuFlyoutItem
            {
                Text = "Save Photo Albums State",
                Icon = new FontIcon { Glyph = "\uE74E" }
            };
            saveState.Click += async (_, __) => await ViewModel.SaveAlbumsStateCommand.ExecuteAsync(null);
            flyout.Items.Add(saveState);

            var saveAll = new MenuFlyoutItem
            {
                Text = "Save All Albums to Disk",
                Icon = new FontIcon { Glyph = "\uE8B5" }
            };
            saveAll.Click += async (_, __) => await ViewModel.SaveAllAlbumsToDiskCommand.ExecuteAsync(null);
            flyout.Items.Add(saveAll);

            if (sender is FrameworkElement fe)
            {
                if (e.TryGetPosition(fe, out var point))
                    flyout.ShowAt(fe, point);
                else
                    flyout.ShowAt(fe);
            }
            // Handled is set even when the sender is not a FrameworkElement and no menu was shown.
            e.Handled = true;
        }

        public void FocusAlbum(EventAlbum album)
        {
            // A null album is ignored. Otherwise focusing takes up to three steps: a
            // Normal-priority scroll, a Low-priority focus attempt, and one timed retry.
            if (album == null) return;
            // Use Normal priority so the layout can settle after collapse/expand and XAML bindings
            DispatcherQueue?.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal, new Microsoft.UI.Dispatching.DispatcherQueueHandler(() =>
            {
                try
                {
                    // Scroll to the item to realize its container in the ListView
                    AlbumsListView.ScrollIntoView(album);
                    // UpdateLayout forces layout at once, so the container for the scrolled-to
                    // item is more likely to exist for ContainerFromItem.
                    AlbumsListView.UpdateLayout();

                    // Use Low priority so our focus happens after the ListView has realized the container
                    this.DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, new Microsoft.UI.Dispatching.DispatcherQueueHandler(() =>
                    {
                        try
                        {
                            // When the first attempt finds no container, one more attempt runs
                            // after 60 ms. The timer stops itself on its first tick, so it fires
                            // once, and the retry's result is ignored.
                            if (!TryFocusAlbumTextBox(album))
                            {
                                // Retry a bit later if the container hasn't been realized yet
                                var retryTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
                                retryTimer.Tick += (s, args) =>
                                {
                                    retryTimer.Stop();
                                    try { TryFocusAlbumTextBox(album); } catch (Exception ex) { _logger?.LogDebug(ex, "Focus retry completed or failed safely."); }
                                };
                                retryTimer.Start();
                            }
                        }
                        catch (Exception ex) { _logger?.LogDebug(ex, "Failed to focus album container."); }
                    }));
                }
                catch (Exception ex) { _logger?.LogDebug(ex, "Failed to scroll album into view for focus."); }
            }));
        }

        private bool TryFocusAlbumTextBox(EventAlbum album)
        {
            // Search up to two levels: album direct, if not found, maybe it's in a grouped album
            var container = AlbumsListView.ContainerFromItem(album) as FrameworkElement;
            // Sub-albums are not items of AlbumsListView, so their lookup returns null. The
            // container of the top-level album that holds them in SubAlbums is used instead.
            if (container == null && ViewModel != null)
            {
                var parent = ViewModel.EventAlbums.FirstOrDefault(p => p.SubAlbums != null && p.SubAlbums.Contains(album));
                if (parent != null)
                {
                    container = AlbumsListView.ContainerFromItem(parent) as FrameworkElement;
                }
            }

            if (container != null)
            {
                var allTextBoxes = FindAllChildren<TextBox>(container);
                // Preference order: a box bound to this album and named AlbumTitleTextBox, then
                // any box bound to this album, then the first named box, then any box. The last
                // two ignore DataContext, so inside a parent container they may pick another
                // album's box.
                var textBox = allTextBoxes.FirstOrDefault(tb => ReferenceEquals(tb.DataContext, album) && tb.Name == "AlbumTitleTextBox")
                           ?? allTextBoxes.FirstOrDefault(tb => ReferenceEquals(tb.DataContext, album))
                           ?? Helpers.UIHelper.FindChild<TextBox>(container, "AlbumTitleTextBox")
                           ?? Helpers.UIHelper.FindChild<TextBox>(container);

                if (textBox != null)
                {
                    textBox.Focus(FocusState.Programmatic);
                    // SelectAll selects the existing title, so typing replaces it.
                    textBox.SelectAll();
                    return true;
                }
                else if (container is Control c)
                {
                    // Focus whole container if text box not found
                    c.Focus(FocusState.Programmatic);
                    // Returns true even when only the container got focus. False means no
                    // container was found at all.
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Depth-first, pre-order walk of the whole subtree. Matches inside matches are included,
        /// and a null parent gives an empty list. Example: Grid → [TextBox A, StackPanel → TextBox
        /// B] yields [A, B].
        /// </summary>
        private static List<T> FindAllChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            var list = new List<T>();
            if (parent == null) return list;
            int count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T c) list.Add(c);
                list.AddRange(FindAllChildren<T>(child));
            }
            return list;
        }

        private void OnClearAlbumSearchClick(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                // Clearing the query empties the search box. Any filtering based on it happens in
                // the view model.
                ViewModel.AlbumSearchQuery = string.Empty;
            }
        }

        private void OnPrevAlbumPageClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is EventAlbum album)
            {
                // Changing the page replaces DisplayedPhotos, so the new page's photos need load
                // requests right away.
                album.PrevPage();
                TriggerAlbumPhotosThumbnailLoad(album);
            }
        }

        private void OnNextAlbumPageClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is EventAlbum album)
            {
                album.NextPage();
                TriggerAlbumPhotosThumbnailLoad(album);
            }
        }

        private void AlbumsListView_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
        {
            // Recycled album containers need no work. Their photos are released by the inner photo
            // lists' own recycling.
            if (args.InRecycleQueue)
            {
                return;
            }

            if (ViewModel == null) return;

            if (args.Item is EventAlbum album)
            {
                // Effective page size: the view model's value (>0) wins, otherwise the layout default.
                int effectivePageSize = ViewModel.AlbumPageSize > 0 ? ViewModel.AlbumPageSize : AppLayoutConfig.Instance.AlbumPageSize;
                // Example: view model size 0 and layout size 24 give 24, so an album with PageSize
                // 20 is set to 24. When both values are 0 or below, page sizes are left untouched.
                // Writing only on a mismatch avoids redundant property changes.
                if (effectivePageSize > 0 && album.PageSize != effectivePageSize)
                {
                    album.PageSize = effectivePageSize;
                }

                 if (album.SubAlbums != null)
                 {
                     foreach (var sub in album.SubAlbums)
                     {
                        // Sub-albums use the same page size as their parent, so all pages in one
                        // card hold the same number of photos.
                        if (effectivePageSize > 0 && sub.PageSize != effectivePageSize)
                        {
                            sub.PageSize = effectivePageSize;
                        }
                    }
                }
                if (album.IsExpanded)
                {
                    // Expanded albums get load requests as soon as their container is realized,
                    // without waiting for a scroll or a timer tick.
                    TriggerAlbumPhotosThumbnailLoad(album, null);
                }
            }

            // Load more albums when near end
            if (args.ItemIndex >= ViewModel.DisplayedEventAlbums.Count - 2)
            {
                // Example: with 20 displayed albums, realizing index 18 or 19 calls
                // LoadMoreAlbums. This can happen on each realization near the end.
                ViewModel.LoadMoreAlbums();
            }
        }


        private void AlbumPhotosListView_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
        {
            if (args.InRecycleQueue)
            {
                if (args.Item is PhotoScore recycledPhoto)
                {
                    // Balances the AddThumbnailRef taken in phase 0 or in
                    // TriggerAlbumPhotosThumbnailLoad when the container goes back for reuse.
                    recycledPhoto.ReleaseThumbnailRef();
                }
                return;
            }

            var ts = App.Services?.GetService(typeof(ThumbnailService)) as ThumbnailService;

            if (args.Phase == 0)
            {
                if (args.Item is PhotoScore photo && ts != null)
                {
                    // HasThumbnailRef keeps a photo from taking a second reference when its
                    // container is realized again.
                    if (!photo.HasThumbnailRef)
                    {
                        photo.AddThumbnailRef();
                    }
                    // Immediately check and assign cache if ready
                    var cached = ts.GetCachedBitmap(photo.FilePath);
                    if (cached != null)
                    {
                        // A cached bitmap is assigned directly and marked loaded, so no load is
                        // started for this photo.
                        photo.Thumbnail = cached;
                        photo.ThumbnailLoaded = true;
                    }
                    // If it's a fresh item without a thumbnail, trigger thumbnail load immediately
                    else if (photo.Thumbnail == null && !photo.IsThumbnailLoading)
                    {
                        photo.LoadThumbnailAsync(ts, 512, false);
                    }
                }
                // Registering the same handler asks the ListView to call it again in the next
                // phase, here phase 1, with the same arguments object.
                args.RegisterUpdateCallback(new Windows.Foundation.TypedEventHandler<ListViewBase, ContainerContentChangingEventArgs>(AlbumPhotosListView_ContainerContentChanging));
            }
            else if (args.Phase == 1)
            {
                // Fallback if not loaded in Phase 0
                if (args.Item is PhotoScore photo && ts != null && photo.Thumbnail == null && !photo.IsThumbnailLoading)
                {
                    photo.LoadThumbnailAsync(ts, 512, false);
                }
                // Requests phase 2. Phase 2 registers nothing, so the chain of calls for this
                // container ends there.
                args.RegisterUpdateCallback(new Windows.Foundation.TypedEventHandler<ListViewBase, ContainerContentChangingEventArgs>(AlbumPhotosListView_ContainerContentChanging));
            }
            else if (args.Phase == 2)
            {
                // Fallback
                if (args.Item is PhotoScore photo && ts != null && photo.Thumbnail == null && !photo.IsThumbnailLoading)
                {
                    // Last retry for a photo whose earlier loads were not started or did not
                    // produce a thumbnail.
                    photo.LoadThumbnailAsync(ts, 512, false);
                }
            }
        }

        /// <summary>
        /// Per-tile hover data. Both fields stay null until the HoverBorder search succeeds. Brush
        /// also stays null when that border's background is not a RadialGradientBrush.
        /// </summary>
        private sealed class AlHoverCache
        {
            public Border? Border;
            public RadialGradientBrush? Brush;
        }
    }
}
