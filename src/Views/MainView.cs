/*
 * Handles pointer and right-click interaction for photo tiles and album entries in the main view.
 * The pointer enter, move and exit handlers set each PhotoScore's hover flag and normalized
 * pointer position, and move a radial-gradient highlight inside the tile. The found border and
 * brush are cached per element, so the visual-tree search stops once the border has been found.
 * The context-request handlers build a new MenuFlyout on every request, and its items pass the
 * clicked photo or album to ViewModel commands. A photo menu marks the event handled, and
 * Album_ContextRequested returns early on handled events, so the photo menu is not replaced by the
 * album menu.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.ViewModels;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Storage;
using WinRT;

namespace PhotoOrganizerAI.Views
{
    public sealed partial class MainView : UserControl
    {
        /// <summary>
        /// Per-tile lookup result kept in _mvHoverCache, keyed by the tile element, so later
        /// pointer events reuse the found border and brush instead of walking the visual tree
        /// again.
        /// </summary>
        private sealed class MvHoverCache
        {
            /// <summary>
            /// Stays null until a child named HoverBorder is found; while it is null, each
            /// PointerEntered searches again.
            /// </summary>
            public Microsoft.UI.Xaml.Controls.Border? Border;
            /// <summary>
            /// The HoverBorder background, set only when it is a RadialGradientBrush; otherwise
            /// null, and the border still fades in but its highlight does not follow the pointer.
            /// </summary>
            public Microsoft.UI.Xaml.Media.RadialGradientBrush? Brush;
        }

        /// <summary>
        /// Marks the photo hovered, fills the cache on first entry, centers the gradient where the
        /// pointer entered and makes the highlight visible.
        /// </summary>
        private void PhotoThumbnail_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            if (sender is not FrameworkElement el) return;
            if (el.DataContext is not PhotoOrganizerAI.Models.PhotoScore photo) return;

            photo.IsHovered = true;
            BoostAlbumRowsResolution(null, photo);

            // Fetch or create the cache entry for this element; an empty entry means the lookup
            // below has not yet succeeded.
            var cache = _mvHoverCache.GetOrCreateValue(el);
            if (cache.Border == null)
            {
                cache.Border = FindChild<Microsoft.UI.Xaml.Controls.Border>(el, "HoverBorder");
                cache.Brush = cache.Border?.Background as Microsoft.UI.Xaml.Media.RadialGradientBrush;
            }
            if (cache.Border is not null)
            {
                var pos = e.GetCurrentPoint(el).Position;
                // Normalizes the pointer to 0..1 of the tile size, e.g. (50,75) on a 200×100 tile
                // gives (0.25,0.75); a zero-size tile uses 0.5 and points outside the tile are
                // clamped to the edge.
                double cx = Math.Clamp(el.ActualWidth > 0 ? pos.X / el.ActualWidth : 0.5, 0, 1);
                double cyN = Math.Clamp(el.ActualHeight > 0 ? pos.Y / el.ActualHeight : 0.5, 0, 1);
                var p = new Windows.Foundation.Point(cx, cyN);
                if (cache.Brush != null)
                {
                    // Center and GradientOrigin are set together so the brightest point sits under
                    // the pointer rather than offset from the gradient's center.
                    cache.Brush.Center = p;
                    cache.Brush.GradientOrigin = p;
                }
                // Opacity is the only thing that shows or hides the highlight; PointerExited sets
                // it back to 0.
                cache.Border.Opacity = 1.0;
            }
        }

        /// <summary>
        /// Clears the hover flag, then hides the highlight only if a cached border exists; it never
        /// creates a cache entry or searches the tree.
        /// </summary>
        private void PhotoThumbnail_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            if (sender is not FrameworkElement el) return;
            if (el.DataContext is not PhotoOrganizerAI.Models.PhotoScore photo) return;
            photo.IsHovered = false;
            if (_mvHoverCache.TryGetValue(el, out var cache) && cache.Border != null)
            {
                cache.Border.Opacity = 0;
            }
        }

        /// <summary>
        /// Tracks the pointer while inside the tile; it does not change opacity, so the highlight
        /// only appears after PointerEntered has shown it.
        /// </summary>
        private void PhotoThumbnail_PointerMoved(object sender, PointerRoutedEventArgs e)
        {
            if (sender is not FrameworkElement el) return;
            if (el.DataContext is not PhotoOrganizerAI.Models.PhotoScore photo) return;

            // Always update PhotoScore so rebuilds carry the position.
            var pos = e.GetCurrentPoint(el).Position;
            // Same clamped normalization as PointerEntered, so a position stored here and one set
            // on entry use the same 0..1 scale.
            double cx = Math.Clamp(el.ActualWidth  > 0 ? pos.X / el.ActualWidth  : 0.5, 0, 1);
            double cyN = Math.Clamp(el.ActualHeight > 0 ? pos.Y / el.ActualHeight : 0.5, 0, 1);
            photo.PointerCenter = new Windows.Foundation.Point(cx, cyN);

            // Without a cache entry that holds a brush, only the model position is updated and
            // nothing visual moves.
            if (_mvHoverCache.TryGetValue(el, out var cache) && cache.Brush != null)
            {
                // The point is passed to both brush properties for the same reason as on entry.
                var p = new Windows.Foundation.Point(cx, cyN);
                cache.Brush.Center = p;
                cache.Brush.GradientOrigin = p;
            }
        }

        /// <summary>
        /// Moves the HoverBorder radial-gradient center to match the pointer position.
        /// Call from PointerMoved handlers in the view.
        /// </summary>
        public static void UpdateHoverLightPosition(FrameworkElement tile, Point pointerPos)
        {
            // Searches the whole tile subtree on every call, with no cache, so it costs more per
            // call than the private handlers above.
            var hoverBorder = FindChild<Border>(tile, "HoverBorder");
            if (hoverBorder is null) return;
            if (hoverBorder.Background is not RadialGradientBrush rgb) return;

            // Ensure it's visible (PointerEntered may have already set this, but guard anyway)
            hoverBorder.Opacity = 1.0;

            // Same clamping as the instance handlers: a pointer outside the tile pins the center
            // to 0 or 1, and zero size centers it at 0.5.
            double cx = Math.Clamp(tile.ActualWidth > 0 ? pointerPos.X / tile.ActualWidth : 0.5, 0, 1);
            double cy = Math.Clamp(tile.ActualHeight > 0 ? pointerPos.Y / tile.ActualHeight : 0.5, 0, 1);
            var newCenter = new Point(cx, cy);
            rgb.Center = newCenter;
            rgb.GradientOrigin = newCenter;
        }

        /// <summary>
        /// Depth-first, pre-order search that returns the first descendant that is both a T and a
        /// FrameworkElement with the given Name; the parent itself is never tested, and null is
        /// returned when nothing matches.
        /// </summary>
        private static T? FindChild<T>(DependencyObject parent, string childName)
            where T : DependencyObject
        {
            if (parent == null) return null;
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // Both type and name must match; a FrameworkElement with the right name but the
                // wrong type is skipped, and the search still continues into its children.
                if (child is T t && child is FrameworkElement fe && fe.Name == childName) return t;
                // Recursing before moving to the next sibling means a matching descendant of an
                // earlier child wins over a later sibling.
                var result = FindChild<T>(child, childName);
                if (result != null) return result;
            }
            return null;
        }

        /// <summary>
        /// Gets the photo for a sender by trying DataContext first and Tag second; a sender that is
        /// not a FrameworkElement, or that has neither, yields null.
        /// </summary>
        private PhotoScore? GetPhotoScoreFromSender(object sender)
        {
            if (sender is FrameworkElement fe)
            {
                if (fe.DataContext is PhotoScore p) return p;
                if (fe.Tag is PhotoScore p2) return p2;
            }
            return null;
        }

        /// <summary>
        /// Walks up the visual parents starting with the source itself, so a source that is already
        /// a T is returned unchanged; it returns null when the root is passed without a match or
        /// when the source is null.
        /// </summary>
        private static T? ResolveAncestor<T>(DependencyObject? source) where T : DependencyObject
        {
            var current = source;
            while (current is not null)
            {
                if (current is T typed)
                    return typed;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>
        /// Builds the right-click menu for one photo tile; the handlers capture the clicked photo,
        /// and the ones that need an album look it up again when clicked.
        /// </summary>
        private void PhotoThumbnail_ContextRequested(Microsoft.UI.Xaml.UIElement sender, ContextRequestedEventArgs e)
        {
            if (sender is not FrameworkElement fe)
                return;

            if (fe.DataContext is not PhotoOrganizerAI.Models.PhotoScore photo || ViewModel == null)
                return;

            var album = ViewModel.FindParentAlbum(photo);
            // The clicked photo is selected only when nothing in its album is selected yet; an
            // existing selection in the album is left unchanged.
            if (album != null && !album.DisplayedPhotos.Any(p => p.IsSelected))
            {
                // Defer selection until the natural right-click gestures settle, then bulk
                // apply it in one batch. Otherwise the per-photo IsSelected flip fires N
                // notifications serially while Windows is still processing the right-click
                // and we lock up for several seconds on albums with high photo counts.
                DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
                {
                    photo.IsSelected = true;
                });
            }

            // A new flyout and new handlers are built on every request, so no menu state carries
            // over between right-clicks.
            var flyout = new MenuFlyout();

            var selectAllItem = new MenuFlyoutItem
            {
                Text = "Select All in Album",
                Icon = new FontIcon { Glyph = "\uE8B3" }
            };
            selectAllItem.Click += (_, __) =>
            {
                // The parent album is looked up at click time, not reused from above, so the
                // result reflects the photo's album when the item is chosen.
                var album = ViewModel.FindParentAlbum(photo);
                if (album != null) ViewModel.SelectAllInAlbumPageCommand.Execute(album);
            };

            var deselectAllItem = new MenuFlyoutItem
            {
                Text = "Deselect All",
                Icon = new FontIcon { Glyph = "\uE8E6" }
            };
            deselectAllItem.Click += (_, __) =>
            {
                var album = ViewModel.FindParentAlbum(photo);
                if (album != null) ViewModel.DeselectAllInAlbumCommand.Execute(album);
            };

            var cutItem = new MenuFlyoutItem
            {
                Text = "Cut Selected",
                Icon = new FontIcon { Glyph = "\uE8C6" }
            };
            // Cut and copy receive the clicked photo itself; the command decides how that relates
            // to the current selection.
            cutItem.Click += (_, __) => ViewModel.CutPhotosCommand.Execute(photo);

            var copyItem = new MenuFlyoutItem
            {
                Text = "Copy Selected",
                Icon = new FontIcon { Glyph = "\uE8C8" }
            };
            copyItem.Click += (_, __) => ViewModel.CopyPhotosCommand.Execute(photo);

            var pasteItem = new MenuFlyoutItem
            {
                Text = "Paste",
                Icon = new FontIcon { Glyph = "\uE77F" }
            };
            // Awaited so the async command runs to completion inside this async lambda.
            pasteItem.Click += async (_, __) => await ViewModel.PastePhotosCommand.ExecuteAsync(photo);

            // I/O: open in Explorer (just reveals photo in parent folder)
            var revealItem = new MenuFlyoutItem
            {
                Text = "Reveal in Explorer",
                Icon = new FontIcon { Glyph = "\uEC50" }
            };
            revealItem.Click += (_, __) => ViewModel.RevealInExplorerCommand.Execute(photo);

            var deleteRefItem = new MenuFlyoutItem
            {
                Text = "Delete Photo Reference",
                Icon = new FontIcon { Glyph = "\uE738" }
            };
            // Removes the photo from its album through the view model, as opposed to the item
            // below, which goes through the delete-from-disk command.
            deleteRefItem.Click += async (_, __) => await ViewModel.RemovePhotoFromAlbumCommand.ExecuteAsync(photo);

            // Delete photo from disk
            var deleteFromDiskItem = new MenuFlyoutItem
            {
                Text = "Delete Photo From Disk",
                Icon = new FontIcon { Glyph = "\uE74D" }
            };
            deleteFromDiskItem.Click += async (_, __) => await ViewModel.DeleteSpecificPhotoCommand.ExecuteAsync(photo);

            var refreshItem = new MenuFlyoutItem
            {
                Text = "Refresh Album",
                Icon = new FontIcon { Glyph = "\uE72C" }
            };
            refreshItem.Click += (_, __) =>
            {
                var album = ViewModel.FindParentAlbum(photo);
                if (album != null) ViewModel.RefreshAlbumThumbnailsCommand.Execute(album);
            };

            // The separators split the menu into three groups: selection, clipboard actions, file
            // and reference actions, then refresh.
            flyout.Items.Add(selectAllItem);
            flyout.Items.Add(deselectAllItem);
            flyout.Items.Add(new MenuFlyoutSeparator());
            flyout.Items.Add(cutItem);
            flyout.Items.Add(copyItem);
            flyout.Items.Add(pasteItem);
            flyout.Items.Add(new MenuFlyoutSeparator());
            flyout.Items.Add(revealItem);
            flyout.Items.Add(deleteRefItem);
            flyout.Items.Add(deleteFromDiskItem);
            flyout.Items.Add(new MenuFlyoutSeparator());
            flyout.Items.Add(refreshItem);

            // TryGetPosition fails when no pointer position is available, for example on a
            // keyboard request, and the flyout then opens at the element's default placement.
            if (e.TryGetPosition(fe, out var pos))
            {
                flyout.ShowAt(fe, pos);
            }
            else
            {
                flyout.ShowAt(fe);
            }

            // Marking the event handled is what makes Album_ContextRequested return early when
            // this event bubbles up to it.
            e.Handled = true;
        }


        /// <summary>
        /// Builds the album menu; unlike the photo menu, every item works on the captured album
        /// directly, and some items change with whether the album is top level.
        /// </summary>
        private void Album_ContextRequested(UIElement sender, ContextRequestedEventArgs e)
        {
            // Sub-tile menus mark e.Handled = true on their own; when one bubbles up here
            // the leaf menu is kept instead of being replaced with the parent's.
            if (e.Handled) return;

            if (sender is not FrameworkElement fe)
                return;

            // Only an EventAlbum DataContext gets a menu, and a null ViewModel means no menu at
            // all.
            object? dataContext = fe.DataContext;
            if (dataContext is not EventAlbum album || ViewModel == null)
                return;

            var flyout = new MenuFlyout();

            var createNewAlbumItem = new MenuFlyoutItem
            {
                Text = "Create New Album",
                Icon = new FontIcon { Glyph = "\uE710" }
            };
            // Passes no parent, so the new album is created at the top level independently of where
            // the menu was opened.
            createNewAlbumItem.Click += (_, __) => ViewModel.CreateNewAlbum();

            flyout.Items.Add(createNewAlbumItem);
            flyout.Items.Add(new MenuFlyoutSeparator());

            var cutAlbumItem = new MenuFlyoutItem
            {
                Text = "Cut Selected",
                Icon = new FontIcon { Glyph = "\uE8C6" }
            };
            // The same cut, copy and paste commands as the photo menu, but they receive the album
            // as their parameter.
            cutAlbumItem.Click += (_, __) => ViewModel.CutPhotosCommand.Execute(album);
            flyout.Items.Add(cutAlbumItem);

            var copyAlbumItem = new MenuFlyoutItem
            {
                Text = "Copy Selected",
                Icon = new FontIcon { Glyph = "\uE8C8" }
            };
            copyAlbumItem.Click += (_, __) => ViewModel.CopyPhotosCommand.Execute(album);
            flyout.Items.Add(copyAlbumItem);

            var pasteAlbumItem = new MenuFlyoutItem
            {
                Text = "Paste Photos",
                Icon = new FontIcon { Glyph = "\uE77F" }
            };
            // Runs through the command's synchronous Execute here, while the photo menu awaits
            // ExecuteAsync for the same command.
            pasteAlbumItem.Click += (_, __) => ViewModel.PastePhotosCommand.Execute(album);
            flyout.Items.Add(pasteAlbumItem);

            flyout.Items.Add(new MenuFlyoutSeparator());

            var selectAllItem = new MenuFlyoutItem
            {
                Text = "Select All in Album",
                Icon = new FontIcon { Glyph = "\uE8B3" }
            };
            selectAllItem.Click += (_, __) => ViewModel.SelectAllInAlbumPageCommand.Execute(album);
            flyout.Items.Add(selectAllItem);

            var deselectAllItem = new MenuFlyoutItem
            {
                Text = "Deselect All",
                Icon = new FontIcon { Glyph = "\uE8E6" }
            };
            deselectAllItem.Click += (_, __) => ViewModel.DeselectAllInAlbumCommand.Execute(album);
            flyout.Items.Add(deselectAllItem);

            flyout.Items.Add(new MenuFlyoutSeparator());

            var refreshItem = new MenuFlyoutItem
            {
                Text = "Refresh Album",
                Icon = new FontIcon { Glyph = "\uE72C" }
            };
            refreshItem.Click += (_, __) => ViewModel.RefreshAlbumThumbnailsCommand.Execute(album);
            flyout.Items.Add(refreshItem);

            var saveParentItem = new MenuFlyoutItem
            {
                Text = "Save Album(s) to Disk",
                Icon = new FontIcon { Glyph = "\uE8B5" }
            };
            // Saves only this album through SaveSingleAlbumCommand; the next item saves the state
            // of all albums and passes no album.
            saveParentItem.Click += (_, __) => ViewModel.SaveSingleAlbumCommand.Execute(album);
            flyout.Items.Add(saveParentItem);

            var saveAllAlbums = new MenuFlyoutItem
            {
                Text = "Save Photo Albums State",
                Icon = new FontIcon { Glyph = "\uE74E" }
            };
            saveAllAlbums.Click += (_, __) => ViewModel.SaveAlbumsStateCommand.Execute(null);
            flyout.Items.Add(saveAllAlbums);

            flyout.Items.Add(new MenuFlyoutSeparator());

            var removeAlbumItem = new MenuFlyoutItem
            {
                Text = "Remove Album (Keep Files)",
                Icon = new FontIcon { Glyph = "\uE74D" }
            };
            // Same glyph as the next item, so only the text tells the user whether files are kept
            // or deleted.
            removeAlbumItem.Click += (_, __) => ViewModel.DeleteAlbumCommand.Execute(album);
            flyout.Items.Add(removeAlbumItem);

            var deleteFromDiskAlbum = new MenuFlyoutItem
            {
                Text = "Delete Album From Disk",
                Icon = new FontIcon { Glyph = "\uE74D" }
            };
            deleteFromDiskAlbum.Click += (_, __) => ViewModel.DeleteAlbumFromDiskCommand.Execute(album);
            flyout.Items.Add(deleteFromDiskAlbum);

            flyout.Items.Add(new MenuFlyoutSeparator());

            // An album counts as top level only when it sits directly in ViewModel.EventAlbums;
            // the value is captured once, when the menu opens, and picks both the labels and the
            // commands below.
            bool isTopLevel = ViewModel.EventAlbums.Contains(album);

            var expandItem = new MenuFlyoutItem
            {
                Text = "Expand",
                Icon = new FontIcon { Glyph = "\uE70D" }
            };
            // Expand and collapse set the captured album's IsExpanded directly, without a command.
            expandItem.Click += (_, __) => album.IsExpanded = true;
            flyout.Items.Add(expandItem);

            var collapseItem = new MenuFlyoutItem
            {
                Text = "Collapse",
                Icon = new FontIcon { Glyph = "\uE70E" }
            };
            collapseItem.Click += (_, __) => album.IsExpanded = false;
            flyout.Items.Add(collapseItem);

            var expandAllInParent = new MenuFlyoutItem
            {
                Text = isTopLevel ? "Expand All Albums" : "Expand All in Parent",
                Icon = new FontIcon { Glyph = "\uE70D" }
            };
            expandAllInParent.Click += (_, __) =>
            {
                // Top level: e.g. an album directly in EventAlbums shows "Expand All Albums" and
                // runs ExpandAllAlbumsCommand with null; a nested album runs
                // ExpandParentAlbumCommand with itself.
                if (isTopLevel)
                    ViewModel.ExpandAllAlbumsCommand.Execute(null);
                else
                    ViewModel.ExpandParentAlbumCommand.Execute(album);
            };
            flyout.Items.Add(expandAllInParent);

            var collapseAllInParent = new MenuFlyoutItem
            {
                Text = isTopLevel ? "Collapse All Albums" : "Collapse All in Parent",
                Icon = new FontIcon { Glyph = "\uE70E" }
            };
            collapseAllInParent.Click += (_, __) =>
            {
                if (isTopLevel)
                    ViewModel.CollapseAllAlbumsCommand.Execute(null);
                else
                    ViewModel.CollapseParentAlbumCommand.Execute(album);
            };
            flyout.Items.Add(collapseAllInParent);

            // Organizational tools as "sub-event" creators - only at top level
            if (isTopLevel)
            {
                flyout.Items.Add(new MenuFlyoutSeparator());

                var createSubAlbumItem = new MenuFlyoutItem
                {
                    Text = "Create Sub-Album",
                    Icon = new FontIcon { Glyph = "\uE8B7" }
                };
                createSubAlbumItem.Click += (_, __) => ViewModel.InsertAlbumCommand.Execute(album);
                flyout.Items.Add(createSubAlbumItem);

                var insertSubAlbumItem = new MenuFlyoutItem
                {
                    Text = "Insert Sub-Album",
                    Icon = new FontIcon { Glyph = "\uE109" }
                };
                // Passes the album tile as the sender, so AddToAlbum_Click sees the same element
                // and DataContext as this menu.
                insertSubAlbumItem.Click += (_, __) => AddToAlbum_Click(fe, new RoutedEventArgs());
                flyout.Items.Add(insertSubAlbumItem);

                var mergeSubAlbumsItem = new MenuFlyoutItem
                {
                    Text = "Merge Sub-Albums",
                    Icon = new FontIcon { Glyph = "\uE8D3" }
                };
                mergeSubAlbumsItem.Click += (_, __) => ViewModel.MergeSelectedAlbumsCommand.Execute(album);
                flyout.Items.Add(mergeSubAlbumsItem);

                // UnMerge is offered only when the album has at least one sub-album; a null or
                // empty SubAlbums list hides it.
                if (album.SubAlbums != null && album.SubAlbums.Count > 0)
                {
                    var unmergeItem = new MenuFlyoutItem
                    {
                        Text = "UnMerge",
                        Icon = new FontIcon { Glyph = "\uE8E3" }
                    };
                    unmergeItem.Click += (_, __) => ViewModel.UnmergeAlbumCommand.Execute(album);
                    flyout.Items.Add(unmergeItem);
                }
            }

            if (e.TryGetPosition(fe, out var pos))
            {
                flyout.ShowAt(fe, pos);
            }
            else
            {
                flyout.ShowAt(fe);
            }

            // Marked handled so the request does not also reach a handler higher in the tree.
            e.Handled = true;
        }

        private void OnSelectAllInAlbumClick(object sender, RoutedEventArgs e) { }

        /// <summary>
        /// Button handler for a single tile: needs the sender's DataContext to be a photo and a
        /// ViewModel; otherwise it does nothing.
        /// </summary>
        private void OnCutPhotoClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is PhotoOrganizerAI.Models.PhotoScore photo)
            {
                if (ViewModel != null)
                    ViewModel.CutPhotosCommand.Execute(photo);
            }
        }

        private void OnCopyPhotoClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is PhotoOrganizerAI.Models.PhotoScore photo)
            {
                if (ViewModel != null)
                    ViewModel.CopyPhotosCommand.Execute(photo);
            }
        }

        /// <summary>
        /// async void because it is an event handler; the paste command is awaited within it.
        /// </summary>
        private async void OnPastePhotoClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is PhotoOrganizerAI.Models.PhotoScore photo)
            {
                if (ViewModel != null)
                {
                    await ViewModel.PastePhotosCommand.ExecuteAsync(photo);
                }
            }
        }

        /// <summary>
        /// Reads the view model from this control's own DataContext rather than from the ViewModel
        /// property used by the other handlers.
        /// </summary>
        private void OnAlbumSelectAllClick(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as PhotoOrganizerAI.ViewModels.MainViewModel;
            if (vm != null && sender is FrameworkElement fe)
            {
                // An album sender is selected directly, while a photo sender is first mapped to
                // its parent album; a photo with no parent album leaves the selection unchanged.
                if (fe.DataContext is PhotoOrganizerAI.Models.EventAlbum album)
                {
                    vm.SelectAllInAlbumPageCommand.Execute(album);
                }
                else if (fe.DataContext is PhotoOrganizerAI.Models.PhotoScore photo)
                {
                    var parentAlbum = vm.FindParentAlbum(photo);
                    if (parentAlbum != null)
                    {
                        vm.SelectAllInAlbumPageCommand.Execute(parentAlbum);
                    }
                }
            }
        }
    }
}
