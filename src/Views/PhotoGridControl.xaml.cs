/*
 * Shows a photo collection as a grid of square tiles in a ListView, copying the ItemsSource
 * dependency property into that list and sizing the wrap panel from the shared layout config.
 * Thumbnails load in phased container callbacks. Those callbacks keep a locked set of realized
 * photos, which a 500 ms retry timer and the hover boost read so they only touch tiles on screen.
 * Pointer, tap and key handlers drive view-model selection, hover animation and a radial hover
 * light that tracks the pointer. Context-menu handlers pick a target photo from the sender's
 * visual ancestors or the last right-clicked tile, fall back to the current selection, and hand
 * async removals to UiDispatcher.Post.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Windows.System;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Extensions.DependencyInjection;
using PhotoOrganizerAI.ViewModels;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using PhotoOrganizerAI.Helpers;

namespace PhotoOrganizerAI.Views;

public sealed partial class PhotoGridControl : UserControl
{
    /// <summary>
    /// Registers ItemsSource with a null default; OnItemsSourceChanged copies each new value into
    /// PhotoListView's own ItemsSource.
    /// </summary>
    public static readonly Microsoft.UI.Xaml.DependencyProperty ItemsSourceProperty =
        Microsoft.UI.Xaml.DependencyProperty.Register(
            nameof(ItemsSource),
            typeof(System.Collections.IEnumerable),
            typeof(PhotoGridControl),
            new Microsoft.UI.Xaml.PropertyMetadata(null, OnItemsSourceChanged));

    private static void OnItemsSourceChanged(
        Microsoft.UI.Xaml.DependencyObject d,
        Microsoft.UI.Xaml.DependencyPropertyChangedEventArgs e)
    {
        // The value is copied only once PhotoListView exists, but it is still stored in the
        // property, which the menu handlers and BoostPhotoRowsResolution read directly.
        if (d is PhotoGridControl ctrl && ctrl.PhotoListView != null)
            ctrl.PhotoListView.ItemsSource = e.NewValue;
    }

    public System.Collections.IEnumerable? ItemsSource
    {
        get => (System.Collections.IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    /// <summary>
    /// Resolved once in the constructor from App.Services; handlers still null-check it before use.
    /// </summary>
    public MainViewModel ViewModel { get; }
    /// <summary>
    /// Can be null when the service is not registered, so each thumbnail path tries App.Services
    /// again before giving up.
    /// </summary>
    public ThumbnailService? Thumbnails { get; set; }

    private readonly Dictionary<string, Microsoft.UI.Xaml.Media.Imaging.BitmapImage> _fullPreviewCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Microsoft.UI.Xaml.Window> _activeWindows = new();
    /// <summary>
    /// Created on Loaded and dropped on Unloaded, so a timer runs only while the control is in the
    /// tree.
    /// </summary>
    private Microsoft.UI.Xaml.DispatcherTimer? _cullerThumbnailRetryTimer;
    /// <summary>
    /// Photos whose containers are realized and not recycled: added in phase 0, removed on recycle,
    /// cleared on Unloaded, and always read or written under a lock on the set itself.
    /// </summary>
    private readonly HashSet<PhotoScore> _visibleTiles = new();
    /// <summary>
    /// The photo last right-clicked, used by menu handlers when the sender gives no photo;
    /// OnGridMenuOpening clears it.
    /// </summary>
    private PhotoScore? _contextTarget;

    /// <summary>
    /// Holds a tile's "HoverBorder" and its radial brush so the visual-tree search runs once per
    /// tile element, not on every pointer event.
    /// </summary>
    private sealed class HoverCache
    {
        public Border? Border;
        public Microsoft.UI.Xaml.Media.RadialGradientBrush? Brush;
    }

    /// <summary>
    /// A ConditionalWeakTable entry does not keep its key alive, so cached hover parts go away with
    /// the tile element that owns them.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<FrameworkElement, HoverCache> _hoverCache =
        new();

    public PhotoGridControl()
    {
        try
        {
            InitializeComponent();
            // GetRequiredService throws when MainViewModel is not registered; the catch below logs
            // that and rethrows.
            this.ViewModel = App.Services.GetRequiredService<MainViewModel>();
            this.Thumbnails = App.Services.GetService(typeof(ThumbnailService)) as ThumbnailService;

            if (ViewModel != null)
            {
                // The focus request is queued on this control's dispatcher at normal priority; if
                // DispatcherQueue is null the request is dropped.
                ViewModel.RequestPhotoGridFocus += () =>
                {
                    DispatcherQueue?.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal, FocusPhotoGrid);
                };
            }

            // Loaded can fire again after Unloaded, so the retry timer is rebuilt here each time
            // and the item size is reapplied.
            Loaded += (_, _) =>
            {
                FocusPhotoGrid();
                ApplyWrapGridItemSize(PhotoOrganizerAI.ViewModels.AppLayoutConfig.Instance.CullerGridItemSize);
                StartThumbnailRetryTimer();
            };
            Unloaded += (_, _) =>
            {
                StopThumbnailRetryTimer();
                _visibleTiles.Clear();
            };

            // Keeps the cell size in step with later changes to CullerGridItemSize in the shared
            // config.
            PhotoOrganizerAI.ViewModels.AppLayoutConfig.Instance.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(PhotoOrganizerAI.ViewModels.AppLayoutConfig.CullerGridItemSize))
                {
                    ApplyWrapGridItemSize(PhotoOrganizerAI.ViewModels.AppLayoutConfig.Instance.CullerGridItemSize);
                }
            };
        }
        catch (Exception ex)
        {
            // Logged under a fixed tag, then rethrown so a failed construction is not hidden.
            Logging.CrashLogger.Write(ex, "PhotoGridControl.Constructor");
            throw;
        }
    }

    /// <summary>
    /// Gives keyboard focus to the photo <see cref="ListView"/> so Delete and other shortcuts work
    /// without clicking the grid first. Does nothing while a text input has focus.
    /// </summary>
    public void FocusPhotoGrid()
    {
        // Focusing is best effort: any exception is swallowed and the grid just stays unfocused.
        try
        {
            if (XamlRoot is { } xr
                && Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(xr) is TextBox or AutoSuggestBox or PasswordBox)
            {
                return;
            }

            PhotoListView?.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);

            // ScrollIntoView comes first so the selected item's container is realized;
            // ContainerFromItem returns null for unrealized items, and then focus stays on the
            // list.
            if (ViewModel?.SelectedPhoto is { } selected && PhotoListView != null)
            {
                PhotoListView.ScrollIntoView(selected);
                if (PhotoListView.ContainerFromItem(selected) is Control c)
                {
                    c.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds a fresh 500 ms timer on each call; StopThumbnailRetryTimer stops the previous one and
    /// drops it.
    /// </summary>
    private void StartThumbnailRetryTimer()
    {
        _cullerThumbnailRetryTimer = new Microsoft.UI.Xaml.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _cullerThumbnailRetryTimer.Tick += OnThumbnailRetryTick;
        _cullerThumbnailRetryTimer.Start();
    }

    private void StopThumbnailRetryTimer()
    {
        _cullerThumbnailRetryTimer?.Stop();
        _cullerThumbnailRetryTimer = null;
    }

    /// <summary>
    /// Each tick retries loading for visible photos that hold a thumbnail reference, have no bitmap
    /// and are not loading, which covers loads that ended without a result.
    /// </summary>
    private void OnThumbnailRetryTick(object? sender, object e)
    {
        var thumb = Thumbnails ?? (App.Services?.GetService(typeof(ThumbnailService)) as PhotoOrganizerAI.Services.ThumbnailService);
        if (thumb == null || ViewModel == null) return;

        List<PhotoScore> visible;
        lock (_visibleTiles)
        {
            if (_visibleTiles.Count == 0) return;
            // Takes a snapshot under the lock so the loop below neither holds the lock while
            // starting loads nor breaks when container events change the set.
            visible = _visibleTiles.ToList();
        }

        foreach (var photo in visible)
        {
            if (photo.HasThumbnailRef && !photo.IsThumbnailLoading && photo.Thumbnail == null)
            {
                // Fire-and-forget; the IsThumbnailLoading check above is what keeps later ticks
                // from starting a second load for a photo.
                _ = photo.LoadThumbnailAsync(thumb, targetSize: 512);
            }
        }
    }

    /// <summary>
    /// Wired to the items panel's Loaded event so the first layout already uses square cells of the
    /// configured size.
    /// </summary>
    private void TileWrapGrid_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is Microsoft.UI.Xaml.Controls.ItemsWrapGrid wrapGrid)
        {
            wrapGrid.ItemWidth = PhotoOrganizerAI.ViewModels.AppLayoutConfig.Instance.CullerGridItemSize;
            wrapGrid.ItemHeight = PhotoOrganizerAI.ViewModels.AppLayoutConfig.Instance.CullerGridItemSize;
        }
    }

    private void ApplyWrapGridItemSize(double size)
    {
        // Non-positive sizes are ignored; for example, a size of 0 would otherwise collapse every
        // cell.
        if (size <= 0) return;
        // ItemsPanelRoot is null until the panel exists; in that case TileWrapGrid_Loaded applies
        // the size instead.
        if (PhotoListView?.ItemsPanelRoot is Microsoft.UI.Xaml.Controls.ItemsWrapGrid wrapGrid)
        {
            wrapGrid.ItemWidth = size;
            wrapGrid.ItemHeight = size;
        }
    }

    private void PhotoListView_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        try
        {
            if (e.Key == VirtualKey.A)
            {
                // Reads the Control key state on the current thread at the moment A arrives, so
                // Ctrl+A selects every list item and plain A passes through.
                var ctrlState = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control);
                if (ctrlState.HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down))
                {
                    PhotoListView.SelectAll();
                    e.Handled = true;
                }
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Opens the double-tapped photo through the view model command and stops the event from
    /// routing further.
    /// </summary>
    private void Tile_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not PhotoScore photo)
            return;

        ViewModel?.OpenPhotoCommand.Execute(photo);
        e.Handled = true;
    }

    /// <summary>
    /// Records the right-clicked photo for the context menu. Selection moves to it only when no
    /// photo is checked, so right-clicking does not replace a multi-selection.
    /// </summary>
    private void Tile_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        if (fe.DataContext is not PhotoScore photo) return;

        _contextTarget = photo;

        // Cast throws if ItemsSource holds anything that is not a PhotoScore; a null source gives
        // an empty list.
        var items = ItemsSource?.Cast<PhotoScore>().ToList() ?? [];
        bool hasMultiSelection = items.Any(p => p.IsSelected);
        if (!hasMultiSelection && ViewModel != null && !ReferenceEquals(ViewModel.SelectedPhoto, photo))
        {
            ViewModel.SelectedPhoto = photo;
        }
    }

    /// <summary>
    /// Hands the async removal to UiDispatcher.Post under this handler's name, so the click handler
    /// returns without awaiting.
    /// </summary>
    private void OnRemovePhotoClick(object sender, RoutedEventArgs e)
    {
        UiDispatcher.Post(() => OnRemovePhotoClickAsync(sender, e), Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal, nameof(OnRemovePhotoClick));
    }

    private async Task OnRemovePhotoClickAsync(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the clicked element's DataContext is a photo and the view model
        // exists.
        if (sender is FrameworkElement fe &&
            fe.DataContext is PhotoScore photo &&
            ViewModel != null)
        {
            await ViewModel.RemovePhotosAsync(new System.Collections.Generic.List<PhotoScore> { photo });
        }
    }

    private void OnGridMenuOpening(object sender, object e)
    {
        // The grid's own menu opens away from any tile, so its items act on the selection and not
        // on a photo right-clicked earlier.
        _contextTarget = null;
    }

    private void OnCullerPasteClick(object sender, RoutedEventArgs e)
    {
        ViewModel?.PastePhotosCommand.Execute(null);
    }

    private void OnCullerRefreshPageClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null) return;
        ViewModel.RefreshPageCommand.Execute(null);
    }

    /// <summary>
    /// Checks every item in ItemsSource, then passes DisplayedPhotos' checked items to the view
    /// model, so the synced set is whatever DisplayedPhotos holds.
    /// </summary>
    private void OnCullerSelectAllClick(object sender, RoutedEventArgs e)
    {
        var photos = ItemsSource?.Cast<PhotoScore>().ToList() ?? new List<PhotoScore>();
        foreach (var p in photos)
        {
            p.IsSelected = true;
        }
        ViewModel?.SyncSelectionFromGrid(ViewModel.DisplayedPhotos.Where(p => p.IsSelected));
    }

    /// <summary>
    /// Same flow as select-all with the flags cleared, so the sync usually passes an empty
    /// sequence.
    /// </summary>
    private void OnCullerDeselectAllClick(object sender, RoutedEventArgs e)
    {
        var photos = ItemsSource?.Cast<PhotoScore>().ToList() ?? new List<PhotoScore>();
        foreach (var p in photos)
        {
            p.IsSelected = false;
        }
        ViewModel?.SyncSelectionFromGrid(ViewModel.DisplayedPhotos.Where(p => p.IsSelected));
    }

    /// <summary>
    /// Phased item rendering: phase 0 binds and tracks the photo, phase 1 and phase 2 retry the
    /// thumbnail, and recycling undoes phase 0's tracking.
    /// </summary>
    private void List_ContainerContentChanging(
        Microsoft.UI.Xaml.Controls.ListViewBase sender,
        Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
    {
        if (args.InRecycleQueue)
        {
            if (args.Item is PhotoScore oldPhoto)
            {
                lock (_visibleTiles)
                {
                    _visibleTiles.Remove(oldPhoto);
                }
                // Releases the reference taken by AddThumbnailRef in phase 0 once the container
                // leaves the screen.
                oldPhoto.ReleaseThumbnailRef();
            }
            return;
        }

        // Incremental loading without pagination: with 100 displayed photos, index 94 or higher
        // triggers a load. The update callbacks re-enter this method, so the check also runs in
        // phases 1 and 2.
        if (ViewModel != null && !ViewModel.IsCullerPaginationEnabled && args.ItemIndex >= ViewModel.DisplayedPhotos.Count - 6)
        {
            ViewModel.LoadMoreCullerPhotos();
        }

        var thumbService = Thumbnails ?? (App.Services?.GetService(typeof(ThumbnailService)) as PhotoOrganizerAI.Services.ThumbnailService);

        if (args.Phase == 0)
        {
            if (args.Item is PhotoScore photo && thumbService != null)
            {
                // The HasThumbnailRef check keeps this path from adding a second reference when a
                // container is bound to the same photo again.
                if (!photo.HasThumbnailRef)
                    photo.AddThumbnailRef();

                lock (_visibleTiles)
                {
                    _visibleTiles.Add(photo);
                }

                // Reuse a bitmap already cached in memory so the tile renders immediately.
                var cachedPhoto = thumbService.GetCachedBitmap(photo.FilePath);
                // A bitmap already held by the thumbnail service is assigned at once and marked
                // loaded, and no load is started.
                if (cachedPhoto != null)
                {
                    photo.Thumbnail = cachedPhoto;
                    photo.ThumbnailLoaded = true;
                }
                else if (photo.Thumbnail == null && !photo.IsThumbnailLoading)
                {
                    _ = photo.LoadThumbnailAsync(thumbService, targetSize: 512);
                }
            }
            // Asks for another pass, which arrives as phase 1; this is registered even when the
            // item is not a photo or no service exists.
            args.RegisterUpdateCallback(List_ContainerContentChanging);
        }
        else if (args.Phase == 1)
        {
            // Retries if phase 0 found no cached bitmap and its load has already ended without
            // one.
            if (args.Item is PhotoScore photo && thumbService != null)
            {
                if (photo.Thumbnail == null && !photo.IsThumbnailLoading)
                    _ = photo.LoadThumbnailAsync(thumbService, targetSize: 512);
            }
            args.RegisterUpdateCallback(List_ContainerContentChanging);
        }
        else if (args.Phase == 2)
        {
            // Phase 2 registers no further callback, so the chain ends here; after that, only the
            // retry timer keeps trying.
            if (args.Item is PhotoScore photo && thumbService != null)
            {
                // Final pass: retry any tile still lacking a thumbnail.
                if (photo.Thumbnail == null && !photo.IsThumbnailLoading)
                    _ = photo.LoadThumbnailAsync(thumbService, targetSize: 512);
            }
        }
    }

    private void OnKeyboardDelete(object sender, KeyRoutedEventArgs e)
    {
        UiDispatcher.Post(() => OnKeyboardDeleteAsync(sender, e), Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal, nameof(OnKeyboardDelete));
    }

    /// <summary>
    /// The key is checked inside the posted work, so every key press is posted and all but Delete
    /// return at once.
    /// </summary>
    private async Task OnKeyboardDeleteAsync(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Delete) return;
        // Prefers the photo bound to the sender or one of its ancestors, then falls back to the
        // view model's selected photo.
        var targetPhoto = ResolvePhotoFromElement(sender as DependencyObject) ?? ViewModel?.SelectedPhoto;
        if (targetPhoto != null && ViewModel != null)
        {
            await ViewModel.RemovePhotosAsync(new System.Collections.Generic.List<PhotoScore> { targetPhoto });
            e.Handled = true;
        }
    }

    private void Tile_Tapped(object sender, TappedRoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is PhotoScore photo && ViewModel != null)
        {
            ViewModel.SelectedPhoto = photo;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Selects on press, before Tapped fires, so the selection follows the pointer straight away;
    /// the reference check avoids setting the same photo again.
    /// </summary>
    private void Tile_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is PhotoScore photo && ViewModel != null)
        {
            if (!ReferenceEquals(ViewModel.SelectedPhoto, photo))
            {
                ViewModel.SelectedPhoto = photo;
            }
            UIHelper.AnimateTileHoverPressed(fe);
        }
    }

    /// <summary>
    /// Plays the release animation only for tiles bound to a photo.
    /// </summary>
    private void Tile_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is PhotoScore photo)
        {
            UIHelper.AnimateTileHoverReleased(fe);
        }
    }


    /// <summary>
    /// Resyncs selection from every checked photo in DisplayedPhotos, not only the toggled one.
    /// </summary>
    private void TileCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton ck &&
            ck.DataContext is PhotoScore photo)
        {
            ViewModel?.SyncSelectionFromGrid(ViewModel.DisplayedPhotos.Where(p => p.IsSelected));
        }
    }

    /// <summary>
    /// Smart rendering for dense grid layouts: when hovering a tile, locate neighboring
    /// rows within the ItemsSource list and request higher-resolution thumbnails for them.
    /// The hovered tile is loaded at 1024 first; neighbors within the row span that are
    /// currently visible follow at the same size.
    /// </summary>
    public void BoostPhotoRowsResolution(PhotoScore centerPhoto, int rowSpan = 2)
    {
        var thumbService = Thumbnails ?? (App.Services?.GetService(typeof(ThumbnailService)) as PhotoOrganizerAI.Services.ThumbnailService);
        if (thumbService == null) return;

        // Prioritize center hover tile at 1024 regardless of cell size
        _ = centerPhoto.LoadHighResolutionAsync(thumbService, 1024);

        // A source that is already a list is used as is; any other PhotoScore sequence is copied
        // on each hover, and a non-generic source gives null and ends the method.
        var list = ItemsSource as System.Collections.Generic.IList<PhotoScore>
                ?? (ItemsSource as IEnumerable<PhotoScore>)?.ToList();
        if (list == null || list.Count == 0) return;

        int index = list.IndexOf(centerPhoto);
        if (index < 0) return;

        // The window reaches the same distance each way, at least 6: rowSpan 2 gives 12, so index
        // 30 of 100 covers 18 to 42, and index 5 covers 0 to 17.
        int targetSpan = System.Math.Max(6, rowSpan * 6);
        int start = System.Math.Max(0, index - targetSpan);
        int end = System.Math.Min(list.Count - 1, index + targetSpan);

        for (int i = start; i <= end; i++)
        {
            var p = list[i];
            // Skips photos already at 1024 or mid-load, which includes the center photo if its
            // request above is still running.
            if (p.CurrentThumbnailSize < 1024 && !p.IsThumbnailLoading)
            {
                lock (_visibleTiles)
                {
                    // Off-screen photos in the window are skipped so hovering never loads large
                    // images for tiles that are not realized.
                    if (!_visibleTiles.Contains(p)) continue;
                }
                _ = p.LoadHighResolutionAsync(thumbService, 1024);
            }
        }
    }

    /// <summary>
    /// Sets the hover flag, animates, boosts nearby resolution, then places the hover light at the
    /// entry point.
    /// </summary>
    private void Tile_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is PhotoScore photo)
        {
            photo.IsHovered = true;
            UIHelper.AnimateTileHoverEnter(fe);
            BoostPhotoRowsResolution(photo, 2);

            // If no "HoverBorder" is found, Border stays null and the search runs again on the
            // next entry.
            var cache = _hoverCache.GetOrCreateValue(fe);
            if (cache.Border == null)
            {
                cache.Border = FindChild<Border>(fe, "HoverBorder");
                cache.Brush = cache.Border?.Background as Microsoft.UI.Xaml.Media.RadialGradientBrush;
            }

            if (cache.Border != null)
            {
                // The pointer is normalized to 0–1 across the tile: x = 75 on a 300-wide tile
                // gives 0.25, a point just outside is clamped to 0 or 1, and a zero-size tile uses
                // 0.5.
                var pos = e.GetCurrentPoint(fe).Position;
                double centerX = System.Math.Clamp(fe.ActualWidth > 0 ? pos.X / fe.ActualWidth : 0.5, 0, 1);
                double centerY = System.Math.Clamp(fe.ActualHeight > 0 ? pos.Y / fe.ActualHeight : 0.5, 0, 1);
                var pt = new Windows.Foundation.Point(centerX, centerY);
                if (cache.Brush != null)
                {
                    cache.Brush.Center = pt;
                    cache.Brush.GradientOrigin = pt;
                }
                cache.Border.Opacity = 1;
            }
        }
    }

    /// <summary>
    /// The light is hidden only if an earlier entry cached its border.
    /// </summary>
    private void Tile_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is PhotoScore photo)
        {
            photo.IsHovered = false;
            UIHelper.AnimateTileHoverExit(fe);
            if (_hoverCache.TryGetValue(fe, out var cache) && cache.Border != null)
                cache.Border.Opacity = 0;
        }
    }

    /// <summary>
    /// Stores the normalized pointer on the photo and moves the cached brush; the light follows
    /// only after PointerEntered has filled the cache.
    /// </summary>
    private void Tile_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is PhotoScore photo)
        {
            var pos = e.GetCurrentPoint(fe).Position;
            double centerX = System.Math.Clamp(fe.ActualWidth > 0 ? pos.X / fe.ActualWidth : 0.5, 0, 1);
            double centerY = System.Math.Clamp(fe.ActualHeight > 0 ? pos.Y / fe.ActualHeight : 0.5, 0, 1);
            photo.PointerCenter = new Windows.Foundation.Point(centerX, centerY);

            if (_hoverCache.TryGetValue(fe, out var cache) && cache.Brush != null)
            {
                var pt = new Windows.Foundation.Point(centerX, centerY);
                cache.Brush.Center = pt;
                cache.Brush.GradientOrigin = pt;
            }
        }
    }

    private void UpdateHoverLightPosition(FrameworkElement tile, Windows.Foundation.Point pointerPos)
    {
        var border = FindChild<Border>(tile, "HoverBorder");
        if (border != null)
        {
            var gradBrush = border.Background as Microsoft.UI.Xaml.Media.RadialGradientBrush;
            if (gradBrush != null)
            {
                border.Opacity = 1;
                double centerX = tile.ActualWidth > 0 ? pointerPos.X / tile.ActualWidth : 0.5;
                double centerY = tile.ActualHeight > 0 ? pointerPos.Y / tile.ActualHeight : 0.5;
                centerX = System.Math.Clamp(centerX, 0, 1);
                centerY = System.Math.Clamp(centerY, 0, 1);
                var pt = new Windows.Foundation.Point(centerX, centerY);
                gradBrush.Center = pt;
                gradBrush.GradientOrigin = pt;
            }
        }
    }

    /// <summary>
    /// Depth-first search of the visual tree for the first descendant of type T with the given
    /// Name, returning null when none matches. Each call can visit the whole subtree.
    /// </summary>
    private static T? FindChild<T>(Microsoft.UI.Xaml.DependencyObject parent, string childName)
        where T : Microsoft.UI.Xaml.DependencyObject
    {
        if (parent == null) return null;

        int childrenCount = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childrenCount; i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);

            if (child is T typedChild && child is FrameworkElement element && element.Name == childName)
            {
                return typedChild;
            }

            var childResult = FindChild<T>(child, childName);
            if (childResult != null)
                return childResult;
        }
        return null;
    }

    private static void AnimateTileScale(FrameworkElement tile, float from, float to)
    {
        UIHelper.AnimateTileScale(tile, to, to);
    }

    /// <summary>
    /// Acts on the resolved photo, else on the selection by passing null; with neither, nothing
    /// happens.
    /// </summary>
    private void OnCullerCutClick(object sender, RoutedEventArgs e)
    {
        var targetPhoto = ResolvePhotoFromMenuSender(sender);
        if (targetPhoto != null)
        {
            ViewModel?.CutPhotosCommand.Execute(targetPhoto);
        }
        else if (ViewModel != null && ViewModel.HasSelection)
        {
            ViewModel.CutPhotosCommand.Execute(null);
        }
    }

    private void OnCullerCopyClick(object sender, RoutedEventArgs e)
    {
        var targetPhoto = ResolvePhotoFromMenuSender(sender);
        if (targetPhoto != null)
        {
            ViewModel?.CopyPhotosCommand.Execute(targetPhoto);
        }
        else if (ViewModel != null && ViewModel.HasSelection)
        {
            ViewModel.CopyPhotosCommand.Execute(null);
        }
    }

    private void OnCullerRemoveClick(object sender, RoutedEventArgs e)
    {
        UiDispatcher.Post(() => OnCullerRemoveClickAsync(sender, e), Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal, nameof(OnCullerRemoveClick));
    }

    /// <summary>
    /// Removes the resolved photo alone, or all selected photos when none resolves.
    /// </summary>
    private async Task OnCullerRemoveClickAsync(object sender, RoutedEventArgs e)
    {
        var targetPhoto = ResolvePhotoFromMenuSender(sender);
        if (targetPhoto != null && ViewModel != null)
        {
            await ViewModel.RemovePhotosAsync(new System.Collections.Generic.List<PhotoScore> { targetPhoto });
        }
        else if (ViewModel != null && ViewModel.HasSelection)
        {
            await ViewModel.RemovePhotosAsync(ViewModel.GetAllSelectedPhotos());
        }
    }

    private void OnCullerDeleteClick(object sender, RoutedEventArgs e)
    {
        UiDispatcher.Post(() => OnCullerDeleteClickAsync(sender, e), Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal, nameof(OnCullerDeleteClick));
    }

    /// <summary>
    /// Uses the single-photo command when a photo resolves, otherwise the selection command; with
    /// neither, nothing happens.
    /// </summary>
    private async Task OnCullerDeleteClickAsync(object sender, RoutedEventArgs e)
    {
        var targetPhoto = ResolvePhotoFromMenuSender(sender);
        if (targetPhoto != null && ViewModel != null)
        {
            await ViewModel.DeleteSpecificPhotoCommand.ExecuteAsync(targetPhoto);
        }
        else if (ViewModel != null && ViewModel.HasSelection)
        {
            await ViewModel.DeleteSelectedCommand.ExecuteAsync(null);
        }
    }

    /// <summary>Deletes the tile's photo file (DeletePhotoCommand), not only its library entry.</summary>
    private void OnCullerDeleteFileClick(object sender, RoutedEventArgs e)
    {
        var targetPhoto = ResolvePhotoFromMenuSender(sender);
        // Unlike the other menu items, this has no selection fallback: with no resolved photo,
        // nothing happens.
        if (targetPhoto != null && ViewModel != null)
            UiDispatcher.Post(() => ViewModel.DeletePhotoCommand.ExecuteAsync(targetPhoto), Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal, nameof(OnCullerDeleteFileClick));
    }

    private void OnCullerRevealInExplorerClick(object sender, RoutedEventArgs e)
    {
        var targetPhoto = ResolvePhotoFromMenuSender(sender);
        if (targetPhoto != null && ViewModel != null)
        {
            ViewModel.RevealInExplorerCommand.Execute(targetPhoto);
        }
        else if (ViewModel != null && ViewModel.HasSelection)
        {
            // Reveals only the first selected photo; FirstOrDefault passes null when the selection
            // list is empty.
            ViewModel.RevealInExplorerCommand.Execute(ViewModel.GetAllSelectedPhotos().FirstOrDefault());
        }
    }

    /// <summary>
    /// The command takes no parameter and works on the selection, so the target is checked first
    /// and joins any photos already checked.
    /// </summary>
    private void OnUpdateMetadataClick(object sender, RoutedEventArgs e)
    {
        var targetPhoto = ResolvePhotoFromMenuSender(sender);
        if (targetPhoto != null)
        {
            targetPhoto.IsSelected = true;
            ViewModel?.UpdateMetadataCommand.Execute(null);
        }
        else if (ViewModel != null && ViewModel.HasSelection)
        {
            ViewModel.UpdateMetadataCommand.Execute(null);
        }
    }


    /// <summary>
    /// The sender's own visual ancestors come first; the last right-clicked photo is used only when
    /// that walk finds none.
    /// </summary>
    private PhotoScore? ResolvePhotoFromMenuSender(object sender)
    {
        return ResolvePhotoFromElement(sender as DependencyObject) ?? _contextTarget;
    }

    /// <summary>
    /// Walks from the element itself up through its visual parents and returns the nearest photo
    /// DataContext, or null at the root.
    /// </summary>
    private PhotoScore? ResolvePhotoFromElement(DependencyObject? source)
    {
        for (var current = source; current != null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is FrameworkElement { DataContext: PhotoScore photo })
                return photo;
        }

        return null;
    }

    private static T? ResolveAncestor<T>(DependencyObject? source) where T : DependencyObject
    {
        for (var current = source; current != null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is T match) return match;
        }

        return null;
    }
}
