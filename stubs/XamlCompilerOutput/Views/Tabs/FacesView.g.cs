// Stands in off Windows for the XAML compiler's output for Views/Tabs/FacesView.xaml (FacesView.g.cs / .g.i.cs),
// which only runs on Windows: the fields of the page's x:Name elements and InitializeComponent, which loads
// the page and fills those fields by name. Not compiled on Windows, where the XAML compiler writes these parts.

namespace PhotoOrganizerAI.Views.Tabs;

partial class FacesView
{
    private global::Microsoft.UI.Xaml.Controls.UserControl Root = null!;
    private global::Microsoft.UI.Xaml.Controls.ContentDialog MergeIdentityDialog = null!;
    private global::Microsoft.UI.Xaml.Controls.AutoSuggestBox MergeSearchBox = null!;
    private global::Microsoft.UI.Xaml.Controls.ListView MergeTargetListView = null!;
    private global::Microsoft.UI.Xaml.Controls.ListView IdentityFacesListView = null!;
    private global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton FaceViewToggleBtn = null!;
    private global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton PhotoViewToggleBtn = null!;
    private global::Microsoft.UI.Xaml.Controls.TextBox FacesSearchBox = null!;

    private bool _contentLoaded;

    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;
        _contentLoaded = true;
        global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///Views/Tabs/FacesView.xaml"));
        Root = (global::Microsoft.UI.Xaml.Controls.UserControl)this.FindName("Root");
        MergeIdentityDialog = (global::Microsoft.UI.Xaml.Controls.ContentDialog)this.FindName("MergeIdentityDialog");
        MergeSearchBox = (global::Microsoft.UI.Xaml.Controls.AutoSuggestBox)this.FindName("MergeSearchBox");
        MergeTargetListView = (global::Microsoft.UI.Xaml.Controls.ListView)this.FindName("MergeTargetListView");
        IdentityFacesListView = (global::Microsoft.UI.Xaml.Controls.ListView)this.FindName("IdentityFacesListView");
        FaceViewToggleBtn = (global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.FindName("FaceViewToggleBtn");
        PhotoViewToggleBtn = (global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.FindName("PhotoViewToggleBtn");
        FacesSearchBox = (global::Microsoft.UI.Xaml.Controls.TextBox)this.FindName("FacesSearchBox");
    }
}
