// Stands in off Windows for the XAML compiler's output for Views/AuditDuplicatesDialog.xaml (AuditDuplicatesDialog.g.cs / .g.i.cs),
// which only runs on Windows: the fields of the page's x:Name elements and InitializeComponent, which loads
// the page and fills those fields by name. Not compiled on Windows, where the XAML compiler writes these parts.

namespace PhotoOrganizerAI.Views;

partial class AuditDuplicatesDialog
{
    private global::Microsoft.UI.Xaml.Controls.Grid RootGrid = null!;
    private global::Microsoft.UI.Xaml.Controls.Border InnerPanel = null!;
    private global::Microsoft.UI.Xaml.Controls.TextBlock FolderPathTextBlock = null!;
    private global::Microsoft.UI.Xaml.Controls.Button RefreshButton = null!;
    private global::Microsoft.UI.Xaml.Controls.Button TopCloseButton = null!;
    private global::Microsoft.UI.Xaml.Controls.TextBlock TotalClustersTextBlock = null!;
    private global::Microsoft.UI.Xaml.Controls.TextBlock InAlbumsCountTextBlock = null!;
    private global::Microsoft.UI.Xaml.Controls.TextBlock MissingCountTextBlock = null!;
    private global::Microsoft.UI.Xaml.Controls.TextBlock RecoverableSpaceTextBlock = null!;
    private global::Microsoft.UI.Xaml.Controls.ComboBox FilterComboBox = null!;
    private global::Microsoft.UI.Xaml.Controls.ComboBox SortComboBox = null!;
    private global::Microsoft.UI.Xaml.Controls.CheckBox SelectAllMissingDupsCheckBox = null!;
    private global::Microsoft.UI.Xaml.Controls.CheckBox SelectAllInAlbumDupsCheckBox = null!;
    private global::Microsoft.UI.Xaml.Controls.ListView ClusterGroupsListView = null!;
    private global::Microsoft.UI.Xaml.Controls.ScrollViewer MasterActionBarScrollViewer = null!;
    private global::Microsoft.UI.Xaml.Controls.Button DeleteSelectedMissingButton = null!;
    private global::Microsoft.UI.Xaml.Controls.Button DeleteSelectedInAlbumsButton = null!;
    private global::Microsoft.UI.Xaml.Controls.Button SwapAndCleanExactNamedButton = null!;
    private global::Microsoft.UI.Xaml.Controls.Button MoveGoodScoreBestToAlbumsButton = null!;
    private global::Microsoft.UI.Xaml.Controls.Button QuickCleanAllDupsButton = null!;
    private global::Microsoft.UI.Xaml.Controls.TextBlock SelectedSummaryTextBlock = null!;
    private global::Microsoft.UI.Xaml.Controls.Button CloseButton = null!;

    private bool _contentLoaded;

    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;
        _contentLoaded = true;
        global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///Views/AuditDuplicatesDialog.xaml"));
        RootGrid = (global::Microsoft.UI.Xaml.Controls.Grid)this.FindName("RootGrid");
        InnerPanel = (global::Microsoft.UI.Xaml.Controls.Border)this.FindName("InnerPanel");
        FolderPathTextBlock = (global::Microsoft.UI.Xaml.Controls.TextBlock)this.FindName("FolderPathTextBlock");
        RefreshButton = (global::Microsoft.UI.Xaml.Controls.Button)this.FindName("RefreshButton");
        TopCloseButton = (global::Microsoft.UI.Xaml.Controls.Button)this.FindName("TopCloseButton");
        TotalClustersTextBlock = (global::Microsoft.UI.Xaml.Controls.TextBlock)this.FindName("TotalClustersTextBlock");
        InAlbumsCountTextBlock = (global::Microsoft.UI.Xaml.Controls.TextBlock)this.FindName("InAlbumsCountTextBlock");
        MissingCountTextBlock = (global::Microsoft.UI.Xaml.Controls.TextBlock)this.FindName("MissingCountTextBlock");
        RecoverableSpaceTextBlock = (global::Microsoft.UI.Xaml.Controls.TextBlock)this.FindName("RecoverableSpaceTextBlock");
        FilterComboBox = (global::Microsoft.UI.Xaml.Controls.ComboBox)this.FindName("FilterComboBox");
        SortComboBox = (global::Microsoft.UI.Xaml.Controls.ComboBox)this.FindName("SortComboBox");
        SelectAllMissingDupsCheckBox = (global::Microsoft.UI.Xaml.Controls.CheckBox)this.FindName("SelectAllMissingDupsCheckBox");
        SelectAllInAlbumDupsCheckBox = (global::Microsoft.UI.Xaml.Controls.CheckBox)this.FindName("SelectAllInAlbumDupsCheckBox");
        ClusterGroupsListView = (global::Microsoft.UI.Xaml.Controls.ListView)this.FindName("ClusterGroupsListView");
        MasterActionBarScrollViewer = (global::Microsoft.UI.Xaml.Controls.ScrollViewer)this.FindName("MasterActionBarScrollViewer");
        DeleteSelectedMissingButton = (global::Microsoft.UI.Xaml.Controls.Button)this.FindName("DeleteSelectedMissingButton");
        DeleteSelectedInAlbumsButton = (global::Microsoft.UI.Xaml.Controls.Button)this.FindName("DeleteSelectedInAlbumsButton");
        SwapAndCleanExactNamedButton = (global::Microsoft.UI.Xaml.Controls.Button)this.FindName("SwapAndCleanExactNamedButton");
        MoveGoodScoreBestToAlbumsButton = (global::Microsoft.UI.Xaml.Controls.Button)this.FindName("MoveGoodScoreBestToAlbumsButton");
        QuickCleanAllDupsButton = (global::Microsoft.UI.Xaml.Controls.Button)this.FindName("QuickCleanAllDupsButton");
        SelectedSummaryTextBlock = (global::Microsoft.UI.Xaml.Controls.TextBlock)this.FindName("SelectedSummaryTextBlock");
        CloseButton = (global::Microsoft.UI.Xaml.Controls.Button)this.FindName("CloseButton");
    }
}
