/*
 * Runs the premium purchase flow for the main view model: the command confirms with the user, then
 * hands off to a shared purchase routine that asks the Store to buy. The trial limits are lifted
 * only after a follow-up license check passes, and each outcome is reported through a dialog on
 * the same XamlRoot.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Data.Sqlite;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace PhotoOrganizerAI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit uses CanSubscribePremium to decide whether this command can run, so it is meant
    /// to be unavailable while IsPremiumSubscribed is true.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSubscribePremium))]
    private async Task SubscribePremiumAsync(object? parameter = null)
    {
        // A ContentDialog cannot be shown without a XamlRoot, so one passed from the view is
        // preferred, then the main window's; with neither, the flow exits silently.
        var xamlRoot = parameter as Microsoft.UI.Xaml.XamlRoot ?? App.MainWindow?.Content?.XamlRoot;
        if (xamlRoot == null) return;

        try
        {
            var confirmDialog = new ContentDialog
            {
                Title = "Upgrade to Premium License",
                Content = "Get unlimited lifetime access to Photo Organizer AI for a one-time purchase of $24.99!\n\n• Scan unlimited photos with high-speed GPU acceleration\n• Organize into unlimited virtual event albums\n• 100% private, local on-device AI processing\n• Lifetime access with no recurring subscription fees",
                PrimaryButtonText = "⭐ Buy Lifetime License ($24.99/one-time)",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = xamlRoot
            };

            var result = await confirmDialog.ShowAsync();
            // Cancel, or closing the dialog (None), ends the flow before the Store is contacted.
            if (result != ContentDialogResult.Primary) return;

            await PurchasePremiumAsync(xamlRoot);
        }
        catch (Exception ex)
        {
            // Errors from the dialogs or Store calls are logged and swallowed, so the user sees no
            // error dialog.
            _logger.LogError(ex, "SubscribePremiumAsync: Unexpected error during purchase flow.");
        }
    }

    private bool CanSubscribePremium() => !IsPremiumSubscribed;

    /// <summary>
    /// The one purchase flow, used by this command and by the trial upgrade dialog: asks the Store
    /// to buy, and lifts the trial limits only once the Store reports an active license.
    /// </summary>
    private async Task PurchasePremiumAsync(XamlRoot xamlRoot)
    {
        var status = await _storeService.RequestSubscriptionPurchaseAsync();

        // Subscriptions can already be owned from an earlier verified purchase.
        if (status == Windows.Services.Store.StorePurchaseStatus.Succeeded ||
            status == Windows.Services.Store.StorePurchaseStatus.AlreadyPurchased)
        {
            // A successful status alone never sets the flag; if this check returns false, nothing
            // changes and no dialog is shown.
            var isSub = await _storeService.CheckSubscriptionAsync();
            if (isSub)
            {
                // Lift trial limits gate
                IsPremiumSubscribed = true;
                // The flag is set first, then the refresh runs before the success dialog appears.
                await RefreshSubscriptionStateAsync();

                var successDialog = new ContentDialog
                {
                    Title = "Premium License Activated!",
                    Content = "Thank you for purchasing Photo Organizer AI Premium! All trial limits have been permanently lifted, and you now have unrestricted lifetime access.",
                    CloseButtonText = "Awesome",
                    XamlRoot = xamlRoot
                };
                await successDialog.ShowAsync();
            }
        }
        else if (status != Windows.Services.Store.StorePurchaseStatus.NotPurchased && status != Windows.Services.Store.StorePurchaseStatus.AlreadyPurchased)
        {
            // Reached for statuses other than NotPurchased, such as a network error, with the
            // status name shown to the user.
            var failDialog = new ContentDialog
            {
                Title = "Purchase Failed",
                Content = $"We were unable to complete your purchase. Status: {status}. Please try again later.",
                CloseButtonText = "Close",
                XamlRoot = xamlRoot
            };
            await failDialog.ShowAsync();
        }
    }
}
