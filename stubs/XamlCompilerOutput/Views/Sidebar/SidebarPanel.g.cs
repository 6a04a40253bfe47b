// Stands in off Windows for the XAML compiler's output for Views/Sidebar/SidebarPanel.xaml (SidebarPanel.g.cs / .g.i.cs),
// which only runs on Windows: the fields of the page's x:Name elements and InitializeComponent, which loads
// the page and fills those fields by name. Not compiled on Windows, where the XAML compiler writes these parts.

namespace PhotoOrganizerAI.Views.Sidebar;

partial class SidebarPanel
{
    private global::Microsoft.UI.Xaml.Controls.UserControl Root = null!;
    private global::Microsoft.UI.Xaml.Controls.ScrollViewer SidebarScrollViewer = null!;
    private global::Microsoft.UI.Xaml.Controls.Pivot SettingsPivot = null!;
    private global::Microsoft.UI.Xaml.Controls.ComboBox SceneFilterBox = null!;
    private global::Microsoft.UI.Xaml.Controls.ComboBox ThemeComboBox = null!;
    private global::Microsoft.UI.Xaml.Controls.TextBox ClusteredDuplicatesPathBox = null!;
    private global::Microsoft.UI.Xaml.Controls.TextBox CfgSettingsPath = null!;
    private global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton PinSidebarButton = null!;

    private bool _contentLoaded;

    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;
        _contentLoaded = true;
        global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///Views/Sidebar/SidebarPanel.xaml"));
        Root = (global::Microsoft.UI.Xaml.Controls.UserControl)this.FindName("Root");
        SidebarScrollViewer = (global::Microsoft.UI.Xaml.Controls.ScrollViewer)this.FindName("SidebarScrollViewer");
        SettingsPivot = (global::Microsoft.UI.Xaml.Controls.Pivot)this.FindName("SettingsPivot");
        SceneFilterBox = (global::Microsoft.UI.Xaml.Controls.ComboBox)this.FindName("SceneFilterBox");
        ThemeComboBox = (global::Microsoft.UI.Xaml.Controls.ComboBox)this.FindName("ThemeComboBox");
        ClusteredDuplicatesPathBox = (global::Microsoft.UI.Xaml.Controls.TextBox)this.FindName("ClusteredDuplicatesPathBox");
        CfgSettingsPath = (global::Microsoft.UI.Xaml.Controls.TextBox)this.FindName("CfgSettingsPath");
        PinSidebarButton = (global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.FindName("PinSidebarButton");
    }
}
