/*
 * Handles the album context-menu and toolbar events for MainView by turning each UI event into a
 * ViewModel call. Most handlers take the EventAlbum from the sender's DataContext, return silently
 * when there is none, and pass it to a ViewModel command, awaiting the asynchronous ones. Expand
 * and collapse either set the album's flag directly or, for elements tagged as the top-level
 * folder, act on every album. The drop handler parses a text payload into source album and photo
 * paths and moves them into the album under the drop target.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;

using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using PhotoOrganizerAI.Views.Tabs;
using PhotoOrganizerAI.Utilities;
using PhotoOrganizerAI.ViewModels;

using Microsoft.Extensions.Logging;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;

using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;

namespace PhotoOrganizerAI.Views
{
    public sealed partial class MainView : UserControl
    {
private void BtnAddNewAlbum_Click(object sender, RoutedEventArgs e) 
{
    // Passes null where Album_AddNewAlbum passes the clicked album; if AlbumsTabView is null the
    // album is still created but nothing is focused.
    var newAlbum = ViewModel.CreateNewAlbum(null); 
    AlbumsTabView?.FocusAlbum(newAlbum);
}

        private void Album_CutPhotos(object sender, RoutedEventArgs e)
        {
            // Shared guard: the sender must be a FrameworkElement whose DataContext is an
            // EventAlbum, otherwise the click is ignored.
            if (sender is not FrameworkElement fe || fe.DataContext is not EventAlbum album) return;
            ViewModel.CutPhotosCommand.Execute(album);
        }

        private void Album_CopyPhotos(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not EventAlbum album) return;
            ViewModel.CopyPhotosCommand.Execute(album);
        }

        /// <summary>
        /// Event handlers must return void, so this is async void; awaiting keeps the paste off the
        /// UI thread's blocking path.
        /// </summary>
        private async void Album_PastePhotos(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not EventAlbum album) return;
            await ViewModel.PastePhotosCommand.ExecuteAsync(album);
        }

        private void Album_SelectAll(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not EventAlbum album) return;
            ViewModel.SelectAllInAlbumPageCommand.Execute(album);
        }

        private void Album_DeselectAll(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not EventAlbum album) return;
            ViewModel.DeselectAllInAlbumCommand.Execute(album);
        }

        private void Album_RefreshThumbnails(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not EventAlbum album) return;
            ViewModel.RefreshAlbumThumbnailsCommand.Execute(album);
        }

        private async void Album_SaveAlbum(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not EventAlbum album) return;
            await ViewModel.SaveSingleAlbumCommand.ExecuteAsync(album);
        }

        private async void Album_SaveAlbumsState(object sender, RoutedEventArgs e)
        {
            // Needs no album, so unlike its neighbours it skips the DataContext check and passes
            // null.
            await ViewModel.SaveAlbumsStateCommand.ExecuteAsync(null);
        }

        private async void Album_Delete(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not EventAlbum album) return;
            await ViewModel.DeleteSpecificAlbumCommand.ExecuteAsync(album);
        }

        private void Album_ExpandAll(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not EventAlbum album) return;
            // Only the clicked album's IsExpanded is set; no ViewModel command runs.
            album.IsExpanded = true;
        }

        private void Album_CollapseAll(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not EventAlbum album) return;
            album.IsExpanded = false;
        }

        private void Album_ExpandParent(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            // An element tagged with the string "TopLevelFolder" acts on all albums regardless of
            // its DataContext; any other element needs an EventAlbum context or nothing happens.
            bool isTopLevel = fe.Tag is string tag && tag == "TopLevelFolder";
            
            if (isTopLevel)
            {
                ViewModel.ExpandAllAlbumsCommand.Execute(null);
            }
            else if (fe.DataContext is EventAlbum album)
            {
                ViewModel.ExpandParentAlbumCommand.Execute(album);
            }
        }

        private void Album_CollapseParent(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            bool isTopLevel = fe.Tag is string tag && tag == "TopLevelFolder";
            
            if (isTopLevel)
            {
                ViewModel.CollapseAllAlbumsCommand.Execute(null);
            }
            else if (fe.DataContext is EventAlbum album)
            {
                ViewModel.CollapseParentAlbumCommand.Execute(album);
            }
        }

private async void Album_MoveToAlbum(object sender, RoutedEventArgs e)
{
    if (sender is not FrameworkElement fe || fe.DataContext is not EventAlbum album) return;

    // ToList gives the dialog a fixed snapshot, so changes to EventAlbums while it is open do not
    // alter the list it shows.
    var albumList = ViewModel.EventAlbums.ToList();
    var dialog = new AlbumSelectionDialog(albumList, album);
    // A WinUI ContentDialog needs a XamlRoot before ShowAsync; it is taken from the clicked
    // element so the dialog opens in the same window.
    dialog.XamlRoot = fe.XamlRoot;

    var result = await dialog.ShowAsync();
    
    // Cancelling, or confirming with no album selected, leaves everything unchanged.
    if (result == ContentDialogResult.Primary && dialog.SelectedAlbums.Count > 0)
    {
        // تمرير الألبومات المجمعة للواجهة الخلفية
        await ViewModel.InsertSelectedAlbumsAsync(album, dialog.SelectedAlbums);
    }
}

        private void Album_AddNewAlbum(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not EventAlbum album) return;
            var newAlbum = ViewModel.CreateNewAlbum(album);
            AlbumsTabView?.FocusAlbum(newAlbum);
        }

        private async void Album_MergeSelected(object sender, RoutedEventArgs e)
        {
            // The guard only requires an album context; the command is given the element's
            // XamlRoot rather than the album.
            if (sender is not FrameworkElement fe || fe.DataContext is not EventAlbum targetAlbum) return;

            await ViewModel.MergeSelectedAlbumsCommand.ExecuteAsync(fe.XamlRoot);
        }

        private async void Album_Unmerge(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not EventAlbum album) return;
            await ViewModel.UnmergeAlbumCommand.ExecuteAsync(album);
        }

        private async void Album_RemoveFromDisk(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not EventAlbum album) return;
            await ViewModel.DeleteAlbumFromDiskCommand.ExecuteAsync(album);
        }

        private async void AlbumPanel_Drop(object sender, DragEventArgs e)
    {
        // Only text payloads are accepted; anything else is ignored before a deferral is taken.
        if (!e.DataView.Contains(StandardDataFormats.Text)) return;
        // The deferral keeps the drop operation open across the awaits below and is completed in
        // finally, so it is released even when reading or moving fails.
        var deferral = e.GetDeferral();
        try
        {
            string data = await e.DataView.GetTextAsync();
            string? initialAlbumId = null;
            List<string> paths = new();

            // Expected form is "sourceAlbumId::path1|path2"; for example "A1::x.jpg|y.jpg" gives
            // initialAlbumId "A1" and two paths, while text without "::" is read entirely as paths
            // with no source album. The limit of 2 keeps any later "::" inside the path part.
            var parts = data.Split("::", 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2)
            {
                initialAlbumId = parts[0];
                paths = parts[1].Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();
            }
            else
            {
                paths = data.Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();
            }

            // Nothing moves unless the drop target is bound to an album and at least one non-empty
            // path was parsed.
            if ((sender as FrameworkElement)?.DataContext is EventAlbum targetAlbum && paths.Count > 0 && ViewModel != null)
            {
                await ViewModel.MovePhotosToAlbumAsync(paths, targetAlbum, initialAlbumId);
            }
        }
        catch (Exception ex)
        {
            // Any failure while reading the payload or moving photos is logged as a warning and
            // swallowed, and is not logged at all when _logger is null.
            _logger?.LogWarning(ex, "Drag-drop drop error");
        }
        finally
        {
            deferral.Complete();
        }
    }
}
}
