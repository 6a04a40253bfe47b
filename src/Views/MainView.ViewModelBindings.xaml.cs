/*
 * Gives the code-built status texts, lists, profile separators and progress controls of this
 * partial MainView their data by binding each one to a property path under "ViewModel" on the
 * control itself. ApplyViewModelBindings lists every control and its source path. It hands each
 * pair to BindTo, which builds a one-way Binding and adds a converter only when a key is given.
 * The controls are created with the object, so the bindings can be attached whenever
 * ApplyViewModelBindings runs.
 */
using System;
using System.IO;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoOrganizerAI.Services;
using PhotoOrganizerAI.Models;
using Windows.Storage.Pickers;
using WinRT.Interop;
using PhotoOrganizerAI.ViewModels;

namespace PhotoOrganizerAI.Views;

public sealed partial class MainView : UserControl
{
    /// <summary>
    /// The null-forgiving initializer hides that this holds null until an instance assigns it, so
    /// reading it earlier yields null despite the non-nullable type.
    /// </summary>
    public static MainView Current { get; private set; } = null!;

    private readonly TextBlock _photosWithLocationText = new();
    private readonly TextBlock _albumsCountText = new();
    private readonly TextBlock _photosCountText = new();
    private readonly ListView _backgroundTasksList = new();
    private readonly Border _cullerPanel = new();
    private readonly TextBlock _hardwareStatusText = new();
    private readonly TextBox _hardwarePipelineBox = new();
    private readonly TextBlock _hardwareTierText = new();
    private readonly TextBlock _activeFilterText = new();
    private readonly TextBlock _filteredCountText = new();
    private readonly ListView _activityHistoryList = new();
    private readonly ProgressRing _loginProgressRing = new();
    private readonly Rectangle _microsoftProfilesSeparator = new();
    private readonly ListView _microsoftProfilesList = new();
    private readonly Rectangle _googleProfilesSeparator = new();
    private readonly ListView _googleProfilesList = new();
    private readonly Rectangle _activeProfilesPlaceholder = new();
    private readonly Button _activeProfilesButton = new();
    private readonly ProgressBar _scanProgressBar = new();

    /// <summary>
    /// Paths resolve against this control, so "ViewModel" must be a property on MainView, and
    /// updates reach the controls only when the source raises change notifications.
    /// </summary>
    private void ApplyViewModelBindings()
    {
        BindTo(_photosWithLocationText, TextBlock.TextProperty, "ViewModel.TotalPhotosWithLocation");
        BindTo(_albumsCountText, TextBlock.TextProperty, "ViewModel.TotalAlbumsCount");
        BindTo(_photosCountText, TextBlock.TextProperty, "ViewModel.TotalPhotosCount");
        BindTo(_backgroundTasksList, ItemsControl.ItemsSourceProperty, "ViewModel.BackgroundTasks");
        BindTo(_cullerPanel, UIElement.VisibilityProperty, "ViewModel.IsCullerTabSelected", "BoolToVis");
        BindTo(_hardwareStatusText, TextBlock.TextProperty, "ViewModel.HardwareStatusShort");
        BindTo(_hardwarePipelineBox, TextBox.TextProperty, "ViewModel.HardwarePipelineDetails");
        BindTo(_hardwareTierText, TextBlock.TextProperty, "ViewModel.HardwareTierName");
        BindTo(_activeFilterText, TextBlock.TextProperty, "ViewModel.ActiveFilterDisplayName");
        BindTo(_filteredCountText, TextBlock.TextProperty, "ViewModel.FilteredCountText");
        BindTo(_activityHistoryList, ItemsControl.ItemsSourceProperty, "ViewModel.ActivityHistory");
        BindTo(_loginProgressRing, ProgressRing.IsActiveProperty, "ViewModel.IsLoggingIn");
        // The same flag drives two properties of one ring, so it both spins and shows only while
        // logging in.
        BindTo(_loginProgressRing, UIElement.VisibilityProperty, "ViewModel.IsLoggingIn", "BoolToVis");
        // Binding through Count updates only if the collection reports changes to Count. Without
        // the converter, a raw integer would be handed to the Visibility property.
        BindTo(_microsoftProfilesSeparator, UIElement.VisibilityProperty, "ViewModel.MicrosoftProfiles.Count", "IntGreaterThanZero");
        BindTo(_microsoftProfilesList, ItemsControl.ItemsSourceProperty, "ViewModel.MicrosoftProfiles");
        BindTo(_googleProfilesSeparator, UIElement.VisibilityProperty, "ViewModel.GoogleProfiles.Count", "IntGreaterThanZero");
        BindTo(_googleProfilesList, ItemsControl.ItemsSourceProperty, "ViewModel.GoogleProfiles");
        // The same count feeds both the placeholder and the button, each through a different
        // converter key.
        BindTo(_activeProfilesPlaceholder, UIElement.VisibilityProperty, "ViewModel.ActiveProfiles.Count", "IntToVis");
        BindTo(_activeProfilesButton, UIElement.VisibilityProperty, "ViewModel.ActiveProfiles.Count", "IntGreaterThanZero");
        BindTo(_scanProgressBar, ProgressBar.ValueProperty, "ViewModel.ScanProgress");
    }

    private void BindTo(FrameworkElement target, DependencyProperty property, string path, string? converterKey = null)
    {
        // An explicit Source makes these bindings ignore whatever DataContext the target inherits.
        var binding = new Binding
        {
            Source = this,
            Path = new PropertyPath(path),
            Mode = BindingMode.OneWay,
        };
        // With a null key the source value is passed to the property unconverted.
        if (converterKey != null)
        {
            binding.Converter = LookupConverter(converterKey);
        }
        // SetBinding replaces any earlier binding on that property, so running
        // ApplyViewModelBindings again re-creates the bindings instead of stacking them.
        target.SetBinding(property, binding);
    }
}
