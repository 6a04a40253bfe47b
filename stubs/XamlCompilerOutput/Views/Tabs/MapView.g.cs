// Stands in off Windows for the XAML compiler's output for Views/Tabs/MapView.xaml (MapView.g.cs / .g.i.cs),
// which only runs on Windows: the fields of the page's x:Name elements and InitializeComponent, which loads
// the page and fills those fields by name. Not compiled on Windows, where the XAML compiler writes these parts.

namespace PhotoOrganizerAI.Views.Tabs;

partial class MapView
{
    private global::Microsoft.UI.Xaml.Controls.WebView2 PhotoMapWebView = null!;

    private bool _contentLoaded;

    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;
        _contentLoaded = true;
        global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///Views/Tabs/MapView.xaml"));
        PhotoMapWebView = (global::Microsoft.UI.Xaml.Controls.WebView2)this.FindName("PhotoMapWebView");
    }
}
