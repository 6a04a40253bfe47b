using Microsoft.UI.Xaml.Controls;

namespace PhotoOrganizerAI.Views;

/// <summary>A plain button type the XAML type table lists under the views; it adds nothing to Button.</summary>
public sealed partial class DropDownButton : Button
{
}
