using Microsoft.UI.Xaml.Controls;

namespace PhotoOrganizerAI.Views;

/// <summary>A signed-in account's chip; MainView.ChipBindings maps each chip to its Profile.</summary>
public sealed partial class ProfileChipControl : UserControl
{
}
