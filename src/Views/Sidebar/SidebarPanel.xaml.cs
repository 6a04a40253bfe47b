/*
 * Code-behind for a sidebar control that turns clicks and key presses into calls on a
 * MainViewModel held in a dependency property. The profile, scan and analyzer handlers each check
 * that the view model is set and that the command's CanExecute allows the call before running it,
 * so input before binding or while a command is disabled does nothing. Several named XAML elements
 * are exposed as read-only properties so a host view can reach them. Two handlers open modal
 * dialogs rooted at this control's XamlRoot.
 */
using System;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoOrganizerAI.Controls;
using PhotoOrganizerAI.ViewModels;

namespace PhotoOrganizerAI.Views.Sidebar;

public sealed partial class SidebarPanel : UserControl
{
    /// <summary>
    /// The default value is null, so every handler must cope with the view model not being bound
    /// yet.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(nameof(ViewModel), typeof(PhotoOrganizerAI.ViewModels.MainViewModel), typeof(SidebarPanel), new PropertyMetadata(null));

    // MainViewModel as a DependencyProperty for XAML binding
    public MainViewModel ViewModel
    {
        get => (MainViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    public ComboBox ThemeComboBoxElement => ThemeComboBox;

    /// <summary>The Tools/Settings pivot, its scroller and the settings-path box, which MainView opens on ShowSettingsRequested.</summary>
    public Pivot SettingsPivotElement => SettingsPivot;
    public ScrollViewer ScrollViewerElement => SidebarScrollViewer;
    public TextBox CfgSettingsPathElement => CfgSettingsPath;

    public SidebarPanel()
    {
        InitializeComponent();
    }

    // Handlers for Pin Sidebar toggle
    private void PinSidebarButton_Checked(object sender, RoutedEventArgs e)
    {
    }

    private void PinSidebarButton_Unchecked(object sender, RoutedEventArgs e)
    {
    }

    // Expose element for MainWindow
    public ToggleButton PinSidebarButtonElement => PinSidebarButton;

    // Handler for profile list item click (switch profile)
    private void ProfileList_ItemClick(object sender, ItemClickEventArgs e)
    {
        // ClickedItem is the bound data item, and any item that is not a Profile is ignored.
        if (e.ClickedItem is PhotoOrganizerAI.Models.Profile profile)
        {
            if (ViewModel != null && ViewModel.SwitchProfileCommand.CanExecute(profile))
            {
                ViewModel.SwitchProfileCommand.Execute(profile);
            }
        }
    }

    private async void OpenSettings_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel != null)
        {
            // Unlike the About dialog, the settings dialog is only shown when a view model exists,
            // because it is built from it.
            var dialog = new PhotoOrganizerAI.Controls.SettingsDialog(ViewModel)
            {
                XamlRoot = this.XamlRoot
            };
            await dialog.ShowAsync();
        }
    }

    private void SignOutProfile_Click(object sender, RoutedEventArgs e)
    {
        // The profile comes from the button's DataContext, which is the bound item the button sits
        // on, not from the list's selection.
        if (sender is FrameworkElement fe && fe.DataContext is PhotoOrganizerAI.Models.Profile profile)
        {
            if (ViewModel != null && ViewModel.SignOutProfileCommand.CanExecute(profile))
            {
                ViewModel.SignOutProfileCommand.Execute(profile);
            }
        }
    }

    private void RemoveProfile_Click(object sender, RoutedEventArgs e)
    {
        // The profile is found the same way as for sign-out, from the clicked element's
        // DataContext.
        if (sender is FrameworkElement fe && fe.DataContext is PhotoOrganizerAI.Models.Profile profile)
        {
            if (ViewModel != null && ViewModel.RemoveProfileCommand.CanExecute(profile))
            {
                ViewModel.RemoveProfileCommand.Execute(profile);
            }
        }
    }

    private void HomeButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel != null)
        {
            // Index 0 is used as the home tab, and the click is ignored when no view model is
            // bound.
            ViewModel.SelectedTabIndex = 0;
        }
    }

    private async void ClusteredDuplicatesPathBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            // The key is marked handled before the command check, so Enter goes no further even
            // when the command cannot run.
            e.Handled = true;
            if (ViewModel?.SubmitClusteredDuplicatesAnalyzerCommand.CanExecute(null) == true)
            {
                await ViewModel.SubmitClusteredDuplicatesAnalyzerCommand.ExecuteAsync(null);
            }
        }
    }

    private void CancelScan_Click(object sender, RoutedEventArgs e)
    {
        // The control's XamlRoot is the parameter for both CanExecute and Execute, so the command
        // receives the root of the window this sidebar is in.
        if (ViewModel?.CancelScanCommand.CanExecute(this.XamlRoot) == true)
        {
            ViewModel.CancelScanCommand.Execute(this.XamlRoot);
        }
    }

    private async void OpenAboutDialog_Click(object sender, RoutedEventArgs e)
    {
        // Each value has a fallback for a null view model, such as status "Unknown", empty
        // strings, zero counts, face detection on and threshold 0.36, so the dialog still opens
        // before binding.
        var dialog = new AboutDialog(
            ViewModel?.SubscriptionStatusText ?? "Unknown",
            ViewModel?.PremiumDaysRemainingText ?? string.Empty,
            ViewModel?.LicenseTypeText ?? string.Empty,
            ViewModel?.ActiveLicenses ?? Array.Empty<PhotoOrganizerAI.Services.LicenseInfo>(),
            ViewModel?.ActiveProfileName ?? string.Empty,
            ViewModel?.ActiveProfileEmail ?? string.Empty,
            ViewModel?.TotalPhotosCount ?? 0,
            ViewModel?.TotalPeople ?? 0,
            ViewModel?.TotalAlbumsCount ?? 0,
            ViewModel?.TotalPhotosWithLocation ?? 0,
            ViewModel?.FolderPath ?? string.Empty,
            ViewModel?.CurrentDatabaseName ?? string.Empty,
            ViewModel?.EnableFaceDetection ?? true,
            ViewModel?.FaceMatchThreshold ?? 0.36
        );
        // A WinUI ContentDialog needs its XamlRoot set before ShowAsync to know which window to
        // appear in.
        dialog.XamlRoot = this.XamlRoot;
        await dialog.ShowAsync();
    }
}
