/*
 * Handles the main view's menu and button clicks by opening modal dialogs or flipping view-model
 * state. Album insertion runs a selection dialog and passes the confirmed choice to the view
 * model. The About dialog gets a snapshot of view-model values, with fallbacks so it still opens
 * when no view model is set. The licensing and settings entries both open the same settings
 * dialog, and each dialog gets this control's XamlRoot before it is shown.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Data;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.ViewModels;
using PhotoOrganizerAI.Views.Tabs;
using PhotoOrganizerAI.Controls;
using PhotoOrganizerAI.Services;

namespace PhotoOrganizerAI.Views
{
    public sealed partial class MainView : UserControl
    {
        private int _filterAddVersion = 0;
        private async void AddToAlbum_Click(object sender, RoutedEventArgs e)
        {
            // Acts only when the clicked element is bound to an album; any other data context is
            // ignored.
            if (sender is FrameworkElement fe && fe.DataContext is EventAlbum targetAlbum)
            {
                if (ViewModel == null) return;
                // An album whose sub-album list is null or empty is left alone, and no dialog
                // opens.
                if (targetAlbum.SubAlbums == null || !targetAlbum.SubAlbums.Any()) return;
                // ToList builds a new list, so the dialog works on a fixed snapshot rather than
                // the live collection.
                var allAlbums = ViewModel.EventAlbums.ToList();
                
                var dialog = new AlbumSelectionDialog(allAlbums, targetAlbum)
                {
                    XamlRoot = this.XamlRoot
                };

                var result = await dialog.ShowAsync();
                // Cancel or close leaves the albums unchanged, and confirming with an empty
                // selection also does nothing.
                if (result == ContentDialogResult.Primary)
                {
                    var selected = dialog.SelectedAlbums;
                    if (selected.Count > 0)
                    {
                        await ViewModel.InsertSelectedAlbumsAsync(targetAlbum, selected);
                    }
                }
            }
        }

        private async void AboutMenuItem_Click(object? sender, RoutedEventArgs e)
        {
            // Each value has a fallback for a null ViewModel: status becomes "Unknown", counts 0,
            // face detection on and the match threshold 0.36.
            var dialog = new AboutDialog(
                ViewModel?.SubscriptionStatusText ?? "Unknown", 
                ViewModel?.PremiumDaysRemainingText ?? "", 
                ViewModel?.LicenseTypeText ?? "", 
                ViewModel?.ActiveLicenses ?? Array.Empty<LicenseInfo>(),
                ViewModel?.ActiveProfileName ?? "",
                ViewModel?.ActiveProfileEmail ?? "",
                ViewModel?.TotalPhotosCount ?? 0,
                ViewModel?.TotalPeople ?? 0,
                ViewModel?.TotalAlbumsCount ?? 0,
                ViewModel?.TotalPhotosWithLocation ?? 0,
                ViewModel?.FolderPath ?? "",
                ViewModel?.CurrentDatabaseName ?? "",
                ViewModel?.EnableFaceDetection ?? true,
                ViewModel?.FaceMatchThreshold ?? 0.36
            )
            {
                XamlRoot = this.XamlRoot
            };
            await dialog.ShowAsync();
        }

        private async void LicensingButton_Click(object? sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                // Opens the same dialog as the settings menu item; nothing is shown when ViewModel
                // is null.
                var dialog = new PhotoOrganizerAI.Controls.SettingsDialog(ViewModel)
                {
                    XamlRoot = this.XamlRoot
                };
                await dialog.ShowAsync();
            }
        }

        private async void SettingsMenuItem_Click(object? sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                var dialog = new PhotoOrganizerAI.Controls.SettingsDialog(ViewModel)
                {
                    XamlRoot = this.XamlRoot
                };
                await dialog.ShowAsync();
            }
        }

        private void JumpToLetterIndexButton_Click(object? sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                // Each click flips the index popup, so an open popup closes and a closed one
                // opens.
                ViewModel.IsIndexPopupOpen = !ViewModel.IsIndexPopupOpen;
            }
        }
    }
}
