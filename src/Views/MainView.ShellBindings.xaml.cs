/*
 * Wires shell controls to the view model in code, and builds account row and summary grids whose
 * bindings have no source, so they resolve against whatever DataContext the grid inherits. Every
 * binding is made by CreateBinding, and converters come from LookupConverter, which checks this
 * control's resources before the application's. Shell values bind one-way to ViewModel. Names,
 * e-mail and pictures bind one-time, so later changes to them do not redraw; in the account row
 * only IsActive follows changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Web.WebView2.Core;
using PhotoOrganizerAI.Models;
using PhotoOrganizerAI.Services;
using PhotoOrganizerAI.ViewModels;
using PhotoOrganizerAI.Views.Sidebar;
using PhotoOrganizerAI.Views.Tabs;
using System.Text.Json;
using Windows.Graphics;
using WinRT.Interop;

namespace PhotoOrganizerAI.Views;

public sealed partial class MainView : UserControl
{
    /// <summary>
    /// Static, so a single map is shared by every MainView instance rather than held per view.
    /// </summary>
    public static System.Collections.Generic.Dictionary<ProfileChipControl, Profile> ChipBindings { get; } = new();

    // Progress bar, sidebar, background-task button, face statistics and tab hosts follow the view model.
    private void BindShellElements(
        ProgressBar operationProgressBar,
        SidebarPanel sidebarPanel,
        Button backgroundTasksButton,
        TextBlock totalPeopleText,
        TextBlock identifiedFacesText,
        TextBlock totalFacesText,
        CullerView cullerView,
        AlbumsView albumsView,
        Tabs.MapView mapView,
        FacesView facesView)
    {
        var boolToVis = LookupConverter("BoolToVis");

        // ViewModel is read at call time; if it is null, CreateBinding sets no Source and these
        // bindings fall back to the progress bar's inherited DataContext.
        operationProgressBar.SetBinding(RangeBase.ValueProperty, CreateBinding("OperationProgress", BindingMode.OneWay, source: ViewModel));
        // While IsOperationIndeterminate is true, the bar animates without showing
        // OperationProgress.
        operationProgressBar.SetBinding(ProgressBar.IsIndeterminateProperty, CreateBinding("IsOperationIndeterminate", BindingMode.OneWay, source: ViewModel));

        // The converter maps HasBackgroundTasks to Visibility, so the button appears only while
        // the flag is true.
        backgroundTasksButton.SetBinding(UIElement.VisibilityProperty, CreateBinding("HasBackgroundTasks", BindingMode.OneWay, boolToVis, ViewModel));

        totalPeopleText.SetBinding(TextBlock.TextProperty, CreateBinding("TotalPeople", BindingMode.OneWay, source: ViewModel));
        identifiedFacesText.SetBinding(TextBlock.TextProperty, CreateBinding("IdentifiedFacesCount", BindingMode.OneWay, source: ViewModel));
        totalFacesText.SetBinding(TextBlock.TextProperty, CreateBinding("TotalFacesCount", BindingMode.OneWay, source: ViewModel));

        // All five panels receive the same instance, so state changed in one is seen by the
        // others.
        sidebarPanel.ViewModel = ViewModel;
        cullerView.ViewModel = ViewModel;
        albumsView.ViewModel = ViewModel;
        mapView.ViewModel = ViewModel;
        facesView.ViewModel = ViewModel;
    }

    // Account row: active mark, picture, name, e-mail, and an active-only label and button.
    private Grid CreateProfileAccountRow()
    {
        var boolToVis = LookupConverter("BoolToVis");
        var imageConverter = LookupConverter("ByteArrayToImageConverter");

        var activeIcon = new FontIcon();
        // No source is passed, so IsActive is read from the row's DataContext; OneWay lets the
        // mark toggle when the active profile changes.
        activeIcon.SetBinding(UIElement.VisibilityProperty, CreateBinding("IsActive", BindingMode.OneWay, boolToVis));

        var picture = new PersonPicture();
        // OneTime reads the bytes once when the DataContext is set, and the converter turns them
        // into an image for the picture.
        picture.SetBinding(PersonPicture.ProfilePictureProperty, CreateBinding("ProfilePictureBytes", BindingMode.OneTime, imageConverter));
        picture.SetBinding(PersonPicture.DisplayNameProperty, CreateBinding("FullName", BindingMode.OneTime));

        var nameText = new TextBlock();
        nameText.SetBinding(TextBlock.TextProperty, CreateBinding("FullName", BindingMode.OneTime));

        var emailText = new TextBlock();
        emailText.SetBinding(TextBlock.TextProperty, CreateBinding("Email", BindingMode.OneTime));

        var activeText = new TextBlock();
        activeText.SetBinding(UIElement.VisibilityProperty, CreateBinding("IsActive", BindingMode.OneWay, boolToVis));

        var activeButton = new Button();
        // The label, button and icon share the same IsActive binding, so all three show or hide
        // together.
        activeButton.SetBinding(UIElement.VisibilityProperty, CreateBinding("IsActive", BindingMode.OneWay, boolToVis));

        var row = new Grid();
        row.Children.Add(activeIcon);
        row.Children.Add(picture);
        row.Children.Add(nameText);
        row.Children.Add(emailText);
        row.Children.Add(activeText);
        row.Children.Add(activeButton);
        return row;
    }

    // Account summary: picture, name and e-mail.
    private Grid CreateProfileSummary()
    {
        // Same bindings as the account row, minus the IsActive-driven parts, for places where the
        // active state is not shown.
        var imageConverter = LookupConverter("ByteArrayToImageConverter");

        var picture = new PersonPicture();
        picture.SetBinding(PersonPicture.ProfilePictureProperty, CreateBinding("ProfilePictureBytes", BindingMode.OneTime, imageConverter));
        picture.SetBinding(PersonPicture.DisplayNameProperty, CreateBinding("FullName", BindingMode.OneTime));

        var nameText = new TextBlock();
        nameText.SetBinding(TextBlock.TextProperty, CreateBinding("FullName", BindingMode.OneTime));

        var emailText = new TextBlock();
        emailText.SetBinding(TextBlock.TextProperty, CreateBinding("Email", BindingMode.OneTime));

        var summary = new Grid();
        summary.Children.Add(picture);
        summary.Children.Add(nameText);
        summary.Children.Add(emailText);
        return summary;
    }

    private IValueConverter LookupConverter(string key)
    {
        // A key in this control's resources overrides the application-level one; the cast throws
        // InvalidCastException if the resource found is not a converter.
        return (IValueConverter)(Resources.ContainsKey(key) ? Resources[key] : Application.Current.Resources[key]);
    }

    private static Binding CreateBinding(string path, BindingMode mode, IValueConverter? converter = null, object? source = null)
    {
        var binding = new Binding
        {
            Path = new PropertyPath(path),
            Mode = mode,
            Converter = converter
        };
        // Source is set only when given, so calls without one bind to the target's DataContext; a
        // null converter passes values through unchanged.
        if (source != null)
        {
            binding.Source = source;
        }
        return binding;
    }
}
