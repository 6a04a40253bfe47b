// Stands in off Windows for the XAML compiler's output for Views/AlbumSelectionDialog.xaml (AlbumSelectionDialog.g.cs / .g.i.cs),
// which only runs on Windows: the fields of the page's x:Name elements and InitializeComponent, which loads
// the page and fills those fields by name. Not compiled on Windows, where the XAML compiler writes these parts.

namespace PhotoOrganizerAI.Views;

partial class AlbumSelectionDialog
{
    private global::Microsoft.UI.Xaml.Controls.ListView AlbumsListView = null!;
    private global::Microsoft.UI.Xaml.Controls.TextBox SearchBox = null!;

    private bool _contentLoaded;

    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;
        _contentLoaded = true;
        global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///Views/AlbumSelectionDialog.xaml"));
        AlbumsListView = (global::Microsoft.UI.Xaml.Controls.ListView)this.FindName("AlbumsListView");
        SearchBox = (global::Microsoft.UI.Xaml.Controls.TextBox)this.FindName("SearchBox");
    }
}
