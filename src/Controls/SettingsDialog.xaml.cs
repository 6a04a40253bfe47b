using Microsoft.UI.Xaml.Controls;
using PhotoOrganizerAI.ViewModels;

namespace PhotoOrganizerAI.Controls;

/// <summary>The persisted settings and the licence state, opened by the Settings and Licensing buttons.</summary>
public sealed partial class SettingsDialog : ContentDialog
{
    public MainViewModel ViewModel { get; }

    public SettingsDialog(MainViewModel viewModel)
    {
        ViewModel = viewModel;
        InitializeComponent();
    }
}
