// Stands in off Windows for the XAML compiler's output for Views/MainWindow.xaml (MainWindow.g.cs / .g.i.cs),
// which only runs on Windows: the fields of the page's x:Name elements and InitializeComponent, which loads
// the page and fills those fields by name. Not compiled on Windows, where the XAML compiler writes these parts.

namespace PhotoOrganizerAI.Views;

partial class MainWindow
{
    private global::Microsoft.UI.Xaml.Controls.Grid TitleBarGrid = null!;
    private global::PhotoOrganizerAI.Views.MainView MainViewHost = null!;
    private global::Microsoft.UI.Xaml.Controls.Button AppTitleButton = null!;
    private global::Microsoft.UI.Xaml.Controls.Grid AppTitleDragArea = null!;

    private bool _contentLoaded;

    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;
        _contentLoaded = true;
        global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///Views/MainWindow.xaml"));
        TitleBarGrid = (global::Microsoft.UI.Xaml.Controls.Grid)((global::Microsoft.UI.Xaml.FrameworkElement)Content).FindName("TitleBarGrid");
        MainViewHost = (global::PhotoOrganizerAI.Views.MainView)((global::Microsoft.UI.Xaml.FrameworkElement)Content).FindName("MainViewHost");
        AppTitleButton = (global::Microsoft.UI.Xaml.Controls.Button)((global::Microsoft.UI.Xaml.FrameworkElement)Content).FindName("AppTitleButton");
        AppTitleDragArea = (global::Microsoft.UI.Xaml.Controls.Grid)((global::Microsoft.UI.Xaml.FrameworkElement)Content).FindName("AppTitleDragArea");
    }
}
