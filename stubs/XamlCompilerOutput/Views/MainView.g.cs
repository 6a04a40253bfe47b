// Stands in off Windows for the XAML compiler's output for Views/MainView.xaml (MainView.g.cs / .g.i.cs),
// which only runs on Windows: the fields of the page's x:Name elements and InitializeComponent, which loads
// the page and fills those fields by name. Not compiled on Windows, where the XAML compiler writes these parts.

namespace PhotoOrganizerAI.Views;

partial class MainView
{
    private global::Microsoft.UI.Xaml.Controls.TextBlock TotalPeopleText = null!;
    private global::Microsoft.UI.Xaml.Controls.TextBlock IdentifiedFacesText = null!;
    private global::Microsoft.UI.Xaml.Controls.TextBlock TotalFacesText = null!;
    private global::Microsoft.UI.Xaml.Controls.SplitView RootSplitView = null!;
    private global::PhotoOrganizerAI.Views.Sidebar.SidebarPanel SidebarView = null!;
    private global::Microsoft.UI.Xaml.Controls.Grid WorkspaceGrid = null!;
    private global::PhotoOrganizerAI.Views.Tabs.CullerView CullerTabView = null!;
    private global::PhotoOrganizerAI.Views.Tabs.AlbumsView AlbumsTabView = null!;
    private global::PhotoOrganizerAI.Views.Tabs.MapView MapTabView = null!;
    private global::PhotoOrganizerAI.Views.Tabs.FacesView FacesTabView = null!;
    private global::Microsoft.UI.Xaml.Controls.ProgressBar OperationProgressBar = null!;
    private global::Microsoft.UI.Xaml.Controls.Button BackgroundTasksButton = null!;

    private bool _contentLoaded;

    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;
        _contentLoaded = true;
        global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///Views/MainView.xaml"));
        TotalPeopleText = (global::Microsoft.UI.Xaml.Controls.TextBlock)this.FindName("TotalPeopleText");
        IdentifiedFacesText = (global::Microsoft.UI.Xaml.Controls.TextBlock)this.FindName("IdentifiedFacesText");
        TotalFacesText = (global::Microsoft.UI.Xaml.Controls.TextBlock)this.FindName("TotalFacesText");
        RootSplitView = (global::Microsoft.UI.Xaml.Controls.SplitView)this.FindName("RootSplitView");
        SidebarView = (global::PhotoOrganizerAI.Views.Sidebar.SidebarPanel)this.FindName("SidebarView");
        WorkspaceGrid = (global::Microsoft.UI.Xaml.Controls.Grid)this.FindName("WorkspaceGrid");
        CullerTabView = (global::PhotoOrganizerAI.Views.Tabs.CullerView)this.FindName("CullerTabView");
        AlbumsTabView = (global::PhotoOrganizerAI.Views.Tabs.AlbumsView)this.FindName("AlbumsTabView");
        MapTabView = (global::PhotoOrganizerAI.Views.Tabs.MapView)this.FindName("MapTabView");
        FacesTabView = (global::PhotoOrganizerAI.Views.Tabs.FacesView)this.FindName("FacesTabView");
        OperationProgressBar = (global::Microsoft.UI.Xaml.Controls.ProgressBar)this.FindName("OperationProgressBar");
        BackgroundTasksButton = (global::Microsoft.UI.Xaml.Controls.Button)this.FindName("BackgroundTasksButton");
    }
}
