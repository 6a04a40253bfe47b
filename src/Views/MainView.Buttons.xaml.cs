/*
 * Click, focus and layout handlers for the main view that turn button clicks in album, photo and
 * status-message templates into MainViewModel commands. Most handlers find their target by reading
 * the clicked element's DataContext as an EventAlbum or PhotoScore. Cut and copy first make sure
 * the album has a selection, selecting the current page when it has none, and then pass the first
 * selected photo to the command. Root and host size changes, and changes to either grid item size,
 * call ApplyTileAlignedLayout. The culler grid's own size feeds the view model's capacity
 * calculation, and focus is moved later through the dispatcher queue.
 */
using System;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.ViewModels;
using PhotoOrganizerAI.Views.Tabs;
using PhotoOrganizerAI.Services;

namespace PhotoOrganizerAI.Views
{
    public sealed partial class MainView : UserControl
    {
        /// <summary>
        /// The target album comes from the button's DataContext. When the button sits in a photo
        /// template, the photo's parent album is looked up instead.
        /// </summary>
        private void OnAlbumDeselectAllClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
            {
                if (sender is FrameworkElement element)
                {
                    if (element.DataContext is EventAlbum album)
                    {
                        vm.DeselectAllInAlbumCommand.Execute(album);
                    }
                    else if (element.DataContext is PhotoScore photo)
                    {
                        // FindParentAlbum can return null, and the check keeps the command from
                        // running with no target.
                        var parent = vm.FindParentAlbum(photo);
                        if (parent != null) vm.DeselectAllInAlbumCommand.Execute(parent);
                    }
                }
            }
        }

        /// <summary>
        /// Cut acts on the album's selected photos, so a click with nothing selected first selects
        /// the current page instead of doing nothing.
        /// </summary>
        private void OnAlbumCutClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
            {
                if (sender is FrameworkElement element)
                {
                    if (element.DataContext is EventAlbum album)
                    {
                        // Auto-select the current page if none selected
                        if (!album.Photos.Any(p => p.IsAlbumSelected))
                            vm.SelectAllInAlbumPageCommand.Execute(album);

                        // The command takes one PhotoScore, so the first selected photo is passed.
                        // If selecting the page left nothing selected, as with an empty album, the
                        // command is skipped.
                        var firstSelected = album.Photos.FirstOrDefault(p => p.IsAlbumSelected);
                        if (firstSelected != null) 
                            vm.CutPhotosCommand.Execute(firstSelected);
                    }
                }
            }
        }

        private void CopyActivityMessage_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is StatusMessage msg)
            {
                // Builds a DataPackage holding the message as plain text, prefixed with its time
                // in brackets.
                var dataPackage = new DataPackage();
                // For example, a TimeString of "10:42" and the message "Scan done" become "[10:42]
                // Scan done".
                dataPackage.SetText($"[{msg.TimeString}] {msg.Message}");
                Clipboard.SetContent(dataPackage);
            }
        }

        private void CopyHardwareDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                // Clipboard failures are logged, not rethrown, because a click handler has no
                // caller to catch them. The status text sits inside the try, so it only changes
                // after SetContent succeeds.
                try
                {
                    var dataPackage = new DataPackage();
                    dataPackage.SetText(ViewModel.HardwarePipelineDetails);
                    Clipboard.SetContent(dataPackage);
                    ViewModel.StatusText = "Hardware diagnostic summary copied to clipboard";
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Failed to copy hardware diagnostics");
                }
            }
        }

        /// <summary>
        /// Same flow as OnAlbumCutClick, but it ends in CopyPhotosCommand.
        /// </summary>
        private void OnAlbumCopyClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
            {
                if (sender is FrameworkElement element)
                {
                    if (element.DataContext is EventAlbum album)
                    {
                        // Auto-select the current page if none selected
                        if (!album.Photos.Any(p => p.IsAlbumSelected))
                            vm.SelectAllInAlbumPageCommand.Execute(album);

                        var firstSelected = album.Photos.FirstOrDefault(p => p.IsAlbumSelected);
                        if (firstSelected != null) 
                            vm.CopyPhotosCommand.Execute(firstSelected);
                    }
                }
            }
        }

        private void OnClearAlbumSearchClick(object sender, RoutedEventArgs e)
        {
            // Clears the album search by assigning an empty string, not null.
            if (ViewModel != null) ViewModel.AlbumSearchQuery = string.Empty;
        }

        private void OnClearCullerSearchClick(object sender, RoutedEventArgs e)
        {
            // Clears the culler search the same way, with an empty string.
            if (ViewModel != null) ViewModel.CullerSearchQuery = string.Empty;
        }

        private async void OnRemovePhotoClick(object sender, RoutedEventArgs e)
        {
            // When GetPhotoScoreFromSender yields no photo, or there is no view model, nothing
            // runs.
            var photo = GetPhotoScoreFromSender(sender);
            if (photo != null && ViewModel != null)
            {
                await ViewModel.RemovePhotoFromAlbumCommand.ExecuteAsync(photo);
            }
        }

        private async void OnAlbumPasteClick(object sender, RoutedEventArgs e)
        {
            // The paste target is the album bound to the clicked element.
            if (sender is FrameworkElement element && element.DataContext is EventAlbum album && ViewModel != null)
            {
                await ViewModel.PastePhotosCommand.ExecuteAsync(album);
            }
        }

        private void OnAlbumCollapseClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is EventAlbum album)
            {
                // Expansion is changed directly on the model, with no command involved.
                album.IsExpanded = false;
            }
        }

        private void OnAlbumExpandClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is EventAlbum album)
            {
                album.IsExpanded = true;
            }
        }

        private async void OnAlbumRefreshClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is EventAlbum album && ViewModel != null)
            {
                // Refreshes thumbnails only for the album bound to the clicked element.
                await ViewModel.RefreshAlbumThumbnailsCommand.ExecuteAsync(album);
            }
        }

        private void OnRevealInExplorerClick(object sender, RoutedEventArgs e)
        {
            var photo = GetPhotoScoreFromSender(sender);
            if (photo != null && ViewModel != null)
            {
                ViewModel.RevealInExplorerCommand.Execute(photo);
            }
        }

        private async void OnAlbumSaveToDiskClick(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                // Saves every album, not just the clicked one, so the command gets null as its
                // parameter.
                await ViewModel.SaveAllAlbumsToDiskCommand.ExecuteAsync(null);
            }
        }

        // --- Thumbnail Paging Container Event Handlers ---

        private void OnPrevAlbumPageClick(object sender, RoutedEventArgs e)
        {
            // Paging is delegated to the album itself; the fully qualified name is the same
            // EventAlbum type used above.
            if (sender is FrameworkElement btn && btn.DataContext is PhotoOrganizerAI.Models.EventAlbum album)
                album.PrevPage();
        }

        private void OnNextAlbumPageClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement btn && btn.DataContext is PhotoOrganizerAI.Models.EventAlbum album)
                album.NextPage();
        }

        private void AlbumsListView_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
        {
            // Containers in the recycle queue are leaving the view, so they must not trigger
            // loading.
            if (args.InRecycleQueue) return;

            if (ViewModel == null) return;
            // Incremental loading starts once a realized container is within the last two
            // displayed albums. With 20 albums shown, indexes 18 and 19 call LoadMoreAlbums. With
            // 0 albums, the threshold is -2 and any index triggers it.
            if (args.ItemIndex >= ViewModel.DisplayedEventAlbums.Count - 2)
            {
                ViewModel.LoadMoreAlbums();
            }
        }

        /// <summary>
        /// Thumbnail loading is staged across container phases 0, 1 and 2. Each phase re-registers
        /// this same handler for the next one, so a photo can get its cached bitmap at once and
        /// fall back to an async load in a later phase.
        /// </summary>
        // --- Focus and Layout Handlers ---

        private void QueueWorkspaceFocus()
        {
            // Focus is enqueued at normal priority so it moves after the current handler returns.
            // Without a DispatcherQueue, nothing happens.
            DispatcherQueue?.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal, FocusActiveWorkspace);
        }

        private void FocusActiveWorkspace()
        {
            if (XamlRoot != null)
            {
                // Focus is not taken away while the user is typing in a text box, auto-suggest box
                // or password box.
                var focused = FocusManager.GetFocusedElement(XamlRoot);
                if (focused is TextBox || focused is AutoSuggestBox || focused is PasswordBox)
                    return;
            }

            // The culler tab is checked first, and the return keeps the albums branch from also
            // running.
            if (ViewModel.IsCullerTabSelected)
            {
                CullerTabView?.PhotoGridElement?.FocusPhotoGrid();
                return;
            }

            if (ViewModel.IsAlbumsTabSelected)
            {
                AlbumsTabView?.AlbumsListViewElement?.Focus(FocusState.Programmatic);
            }
        }

        private void OnRootSizeChanged(object s, SizeChangedEventArgs e)
        {
            // All three size handlers share one layout routine, so the result does not depend on
            // which element resized first.
            ApplyTileAlignedLayout();
        }

        private void OnCullerHostSizeChanged(object s, SizeChangedEventArgs e)
        {
            ApplyTileAlignedLayout();
        }

        private void OnAlbumsHostSizeChanged(object s, SizeChangedEventArgs e)
        {
            ApplyTileAlignedLayout();
        }

        private void OnCullerGridSizeChanged(object s, SizeChangedEventArgs e)
        {
            // Capacity is only recalculated while the culler tab is showing and has results.
            if ((ViewModel?.IsCullerTabSelected ?? false) && ViewModel.HasResults)
            {
                double workspaceWidth = CullerTabView.MainGridWorkspaceElement.ActualWidth;
                // DetailMinWidth is set aside for the detail pane, and the grid gets the
                // remainder. If DetailMinWidth were 400, a 1400-wide workspace would give the grid
                // 1000.
                if (workspaceWidth > DetailMinWidth)
                {
                    double gridWidth = workspaceWidth - DetailMinWidth;
                    double gridHeight = CullerTabView.PhotoGridElement.ActualHeight;
                    // A zero height, such as before the first layout pass, would yield a useless
                    // capacity, so it is skipped.
                    if (gridHeight > 0)
                    {
                        ViewModel.UpdateCullerGridCapacity(gridWidth, gridHeight);
                    }
                }
            }
        }

        private void OnViewModelPropertyChanged(object? s, PropertyChangedEventArgs ev)
        {
            // Property names are matched as literal strings, so renaming either property would
            // silently stop these layout updates.
            if (ev.PropertyName == "CullerGridItemSize" || ev.PropertyName == "AlbumGridItemSize")
            {
                // The layout is queued rather than run inline, so it happens after the property
                // change notification has finished.
                DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal, ApplyTileAlignedLayout);
            }
        }
    }
}
