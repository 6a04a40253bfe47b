// Stands in off Windows for the XAML compiler's output for Views/Tabs/AlbumsView.xaml (AlbumsView.g.cs / .g.i.cs),
// which only runs on Windows: the fields of the page's x:Name elements and InitializeComponent, which loads
// the page and fills those fields by name. Not compiled on Windows, where the XAML compiler writes these parts.

namespace PhotoOrganizerAI.Views.Tabs;

partial class AlbumsView
{
    private global::Microsoft.UI.Xaml.Controls.UserControl Root = null!;
    private global::Microsoft.UI.Xaml.Controls.Grid RootGrid = null!;
    private global::Microsoft.UI.Xaml.Controls.TextBox AlbumSearchBox = null!;
    private global::Microsoft.UI.Xaml.Controls.ListView AlbumsListView = null!;

    private bool _contentLoaded;

    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;
        _contentLoaded = true;
        global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///Views/Tabs/AlbumsView.xaml"));
        Root = (global::Microsoft.UI.Xaml.Controls.UserControl)this.FindName("Root");
        RootGrid = (global::Microsoft.UI.Xaml.Controls.Grid)this.FindName("RootGrid");
        AlbumSearchBox = (global::Microsoft.UI.Xaml.Controls.TextBox)this.FindName("AlbumSearchBox");
        AlbumsListView = (global::Microsoft.UI.Xaml.Controls.ListView)this.FindName("AlbumsListView");
    }
}
