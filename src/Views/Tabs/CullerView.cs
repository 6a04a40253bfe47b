/*
 * Hosts the culling tab: a user control whose markup, loaded once, calls back into Connect and
 * GetBindingConnector to fill element fields, hook event handlers and create binding objects. The
 * photo list view's containers get thumbnails through a phased ContainerContentChanging handler.
 * That handler reuses cached bitmaps, starts async loads, and releases each photo's thumbnail
 * reference when its container is recycled. Menu and button handlers read the PhotoScore from the
 * sender's Tag and pass it to the view model held in the ViewModel dependency property. Two nested
 * binding classes keep the location text box in two-way sync with
 * ViewModel.SelectedPhoto.LocationName, and fill each item template's text blocks and image in
 * stages while listening for property changes on the object they currently track.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Interop;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;




namespace PhotoOrganizerAI.Views.Tabs
{
    /// <summary>
    /// Culling tab control. InitializeComponent must run before the named elements are usable, and
    /// the constructor does that. Every handler that reads ViewModel does nothing while it is null.
    /// </summary>
    [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.IUIElementOverrides")]
    public sealed class CullerView: global::Microsoft.UI.Xaml.Controls.UserControl, global::Microsoft.UI.Xaml.Markup.IComponentConnector {


        /// <summary>
        /// Backed by ViewModelProperty, so the location binding can watch it with a
        /// property-changed callback. Assigning a new view model reaches the text box through
        /// DependencyPropertyChanged_ViewModel.
        /// </summary>
        public PhotoOrganizerAI.ViewModels.MainViewModel ViewModel
        {
            get => (PhotoOrganizerAI.ViewModels.MainViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }


        /// <summary>
        /// Assigned by Connect for connection id 1. Each element field below is filled the same way
        /// from its own id, and stays null until the markup has been loaded.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.UserControl Root; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.Grid MainGridWorkspace; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.Grid LeftGridColumn; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.TextBox LocationTextBox; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::PhotoOrganizerAI.Views.PhotoGridControl PhotoGrid; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.TextBox CullerSearchBox; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private bool _contentLoaded;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private ICullerView_Bindings Bindings;


        /// <summary>
        /// Lets code outside the control reach the left column grid. It returns null until Connect
        /// has handled id 3.
        /// </summary>
        public global::Microsoft.UI.Xaml.Controls.Grid LeftGridColumnElement
        {
            get
            {
                return LeftGridColumn;
            }
        }

        /// <summary>
        /// Loads the markup at construction, so the named fields are assigned before any handler
        /// can fire.
        /// </summary>
        public CullerView()
        {
            InitializeComponent();
        }
    
        /// <summary>
        /// Spreads thumbnail work for the photo list view (id 6) over container phases. Recycling
        /// releases the photo's thumbnail reference and stops. Phase 0 takes a reference if none is
        /// held, then uses a cached bitmap or starts a load. Phases 1 and 2 only retry a load when
        /// there is still no thumbnail and none is flagged as loading. Phases 0 and 1 re-register
        /// this same method, so a realised container is visited at phases 0, 1 and 2 and then no
        /// more.
        /// </summary>
        private void AlbumPhotosListView_ContainerContentChanging(global::Microsoft.UI.Xaml.Controls.ListViewBase sender, global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
        {
            // A container in the recycle queue is about to be reused for another item, so the
            // reference held for the old item is dropped and no loading starts.
            if (args.InRecycleQueue)
        {
            if (args.Item is PhotoOrganizerAI.Models.PhotoScore recyclePhoto)
            {
                recyclePhoto.ReleaseThumbnailRef();
            }
            return;
        }

            // Looked up from the app's service provider on every call. If the provider or service
            // is absent, the item steps are skipped but the callbacks are still registered, so the
            // later phases run and find it null again.
            var thumbnailSvc = App.Services?.GetService(typeof(PhotoOrganizerAI.Services.ThumbnailService)) as PhotoOrganizerAI.Services.ThumbnailService;

            if (args.Phase == 0)
            {
                if (args.Item is PhotoOrganizerAI.Models.PhotoScore item && thumbnailSvc != null)
                {
                    // The HasThumbnailRef check stops the reference from being taken twice when
                    // the same item gets phase 0 again without a recycle in between.
                    if (!item.HasThumbnailRef) item.AddThumbnailRef();
                    // A cache hit sets Thumbnail and ThumbnailLoaded at once and starts no load.
                    var bmp = thumbnailSvc.GetCachedBitmap(item.FilePath);
                    if (bmp != null)
                    {
                        item.Thumbnail = bmp;
                        item.ThumbnailLoaded = true;
                    }
                    else if (item.Thumbnail == null && !item.IsThumbnailLoading)
                    {
                        // The task is discarded rather than awaited, so the handler returns at
                        // once. The IsThumbnailLoading check skips starting another load while one
                        // is flagged as running.
                        _ = item.LoadThumbnailAsync(thumbnailSvc);
                    }
                }
                // Requesting another callback makes the list view call this method again with the
                // next phase once the current pass is done.
                args.RegisterUpdateCallback(AlbumPhotosListView_ContainerContentChanging);
            }
            else if (args.Phase == 1)
            {
                // Unlike phase 0, later phases neither take a reference nor look in the cache.
                // They only start a load when the item still has no thumbnail and none is flagged
                // as loading.
                if (args.Item is PhotoOrganizerAI.Models.PhotoScore item && thumbnailSvc != null)
                {
                    if (item.Thumbnail == null && !item.IsThumbnailLoading)
                    {
                        _ = item.LoadThumbnailAsync(thumbnailSvc);
                    }
                }
                // Phase 1 registers once more so that phase 2 is delivered. Phase 2 registers
                // nothing, which ends the sequence for this container.
                args.RegisterUpdateCallback(AlbumPhotosListView_ContainerContentChanging);
            }
            else if (args.Phase == 2)
            {
                if (args.Item is PhotoOrganizerAI.Models.PhotoScore item && thumbnailSvc != null)
                {
                    if (item.Thumbnail == null && !item.IsThumbnailLoading)
                    {
                        _ = item.LoadThumbnailAsync(thumbnailSvc);
                    }
                }
            }
        }

        /// <summary>
        /// Enter in the location box (id 5) marks the key handled and pushes the text to its source
        /// if a binding expression exists. It then awaits the view model's manual-location command
        /// with the box's current text. Other keys pass through untouched. Because this is an async
        /// void handler, an exception from the command is not returned to whoever raised the event.
        /// </summary>
        private async void LocationTextBox_KeyDown(object sender, global::Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            if (e.Key == global::Windows.System.VirtualKey.Enter && sender is TextBox textBox)
            {
                e.Handled = true;
                // Force the TextBox binding to update its source
                textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                
                if (ViewModel != null)
                {
                    // The text is passed as the command argument, so the command gets what was
                    // typed even when the two-way write to SelectedPhoto.LocationName was skipped
                    // because no photo is selected.
                    await ViewModel.UpdateManualLocationCommand.ExecuteAsync(textBox.Text);
                }
            }
        }

        /// <summary>
        /// Hooked to the list view's ItemClick (id 6). A clicked PhotoScore becomes the view
        /// model's selected photo. The view-level bindings pick this up when the view model reports
        /// a SelectedPhoto change.
        /// </summary>
        private void ClusterPhoto_ItemClick(object sender, global::Microsoft.UI.Xaml.Controls.ItemClickEventArgs e)
        {
            if (e.ClickedItem is PhotoOrganizerAI.Models.PhotoScore item && ViewModel != null)
                ViewModel.SelectedPhoto = item;
        }

        /// <summary>
        /// Exposes the workspace grid assigned for id 2; it is null before Connect.
        /// </summary>
        public global::Microsoft.UI.Xaml.Controls.Grid MainGridWorkspaceElement
        {
            get
            {
                return MainGridWorkspace;
            }
        }

        public global::PhotoOrganizerAI.Views.PhotoGridControl PhotoGridElement
        {
            get
            {
                return PhotoGrid;
            }
        }


        /// <summary>
        /// The element raising this must carry the PhotoScore in its Tag; any other Tag value is
        /// ignored.
        /// </summary>
        private async void OnDeleteSingleClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (sender is global::Microsoft.UI.Xaml.FrameworkElement fe && fe.Tag is PhotoOrganizerAI.Models.PhotoScore photo && ViewModel != null)
                await ViewModel.DeleteSingleCommand.ExecuteAsync(photo);
        }
        /// <summary>
        /// Sets the view model's tab index to 0 when this tab's toggle is checked.
        /// </summary>
        private void CullerTab_Checked(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (ViewModel != null) ViewModel.SelectedTabIndex = 0;
        }
        /// <summary>
        /// Resets the culler search query to an empty string, not null.
        /// </summary>
        private void OnClearCullerSearchClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e) { if (ViewModel != null) ViewModel.CullerSearchQuery = string.Empty; }
        /// <summary>
        /// Selects the photo before running the open command, so the opened photo is also the
        /// selected one.
        /// </summary>
        private void OnDuplicateViewHighResClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e) { if (sender is global::Microsoft.UI.Xaml.FrameworkElement fe && fe.Tag is PhotoOrganizerAI.Models.PhotoScore p && ViewModel != null) { ViewModel.SelectedPhoto = p; ViewModel.OpenPhotoCommand.Execute(p); } }
        /// <summary>
        /// Passes the tagged photo straight to the view model's duplicate methods; nothing on the
        /// photo is changed here.
        /// </summary>
        private void OnDuplicateSetBestClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e) { if (sender is global::Microsoft.UI.Xaml.FrameworkElement fe && fe.Tag is PhotoOrganizerAI.Models.PhotoScore p && ViewModel != null) ViewModel.SetDuplicateAsBest(p); }
        private void OnDuplicateMarkBadClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e) { if (sender is global::Microsoft.UI.Xaml.FrameworkElement fe && fe.Tag is PhotoOrganizerAI.Models.PhotoScore p && ViewModel != null) ViewModel.MarkDuplicateAsBad(p); }
        /// <summary>
        /// Flips the photo's own IsSelected flag and then asks the view model to recount. The
        /// recount comes after the flip, so it sees the new value.
        /// </summary>
        private void OnDuplicateToggleSelectClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e) { if (sender is global::Microsoft.UI.Xaml.FrameworkElement fe && fe.Tag is PhotoOrganizerAI.Models.PhotoScore p && ViewModel != null) { p.IsSelected = !p.IsSelected; ViewModel.UpdateSelectionCount(); } }
        /// <summary>
        /// Awaits the same delete command as OnDeleteSingleClick, so both paths delete through the
        /// view model's one command.
        /// </summary>
        private async void OnDuplicateDeleteSingleClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e) { if (sender is global::Microsoft.UI.Xaml.FrameworkElement fe && fe.Tag is PhotoOrganizerAI.Models.PhotoScore p && ViewModel != null) await ViewModel.DeleteSingleCommand.ExecuteAsync(p); }
        /// <summary>
        /// Reveal runs synchronously through Execute. The flyout handlers above share the Tag
        /// pattern and are hooked to ids 9 to 14 in Connect.
        /// </summary>
        private void OnDuplicateRevealExplorerClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e) { if (sender is global::Microsoft.UI.Xaml.FrameworkElement fe && fe.Tag is PhotoOrganizerAI.Models.PhotoScore p && ViewModel != null) ViewModel.RevealInExplorerCommand.Execute(p); }
    
        /// <summary>
        /// Loads the control's markup from the application package. LoadComponent parses it and
        /// calls Connect and GetBindingConnector for each element that has a connection id. The
        /// _contentLoaded check makes later calls return early.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;

            _contentLoaded = true;

            global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///Views/Tabs/CullerView.xaml");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator, global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
        }

        /// <summary>
        /// Maps each connection id from the markup to a field or event subscription. Ids 1, 2, 3,
        /// 19 and 20 only store elements. Ids 5 and 21 also subscribe handlers, id 6 hooks two list
        /// view events, and ids 9 to 14 hook one Click each. Any other id reaches default and is
        /// ignored here.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public void Connect(int connectionId, object target)
        {
            switch(connectionId)
            {
            case 1:
                {
                    this.Root = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.UserControl>(target);
                }
                break;
            case 2:
                {
                    this.MainGridWorkspace = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                }
                break;
            case 3:
                {
                    this.LeftGridColumn = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                }
                break;
            case 5:
                {
                    // The location box is stored and given its KeyDown handler, which submits the
                    // location on Enter.
                    this.LocationTextBox = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                    ((global::Microsoft.UI.Xaml.UIElement)this.LocationTextBox).KeyDown += this.LocationTextBox_KeyDown;
                }
                break;
            case 6:
                {
                    // The list view is not kept in a field; only its ContainerContentChanging and
                    // ItemClick events are hooked.
                    global::Microsoft.UI.Xaml.Controls.ListView element6 = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)element6).ContainerContentChanging += this.AlbumPhotosListView_ContainerContentChanging;
                    ((global::Microsoft.UI.Xaml.Controls.ListViewBase)element6).ItemClick += this.ClusterPhoto_ItemClick;
                }
                break;
            case 9:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element9 = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element9).Click += this.OnDuplicateViewHighResClick;
                }
                break;
            case 10:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element10 = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element10).Click += this.OnDuplicateSetBestClick;
                }
                break;
            case 11:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element11 = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element11).Click += this.OnDuplicateMarkBadClick;
                }
                break;
            case 12:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element12 = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element12).Click += this.OnDuplicateToggleSelectClick;
                }
                break;
            case 13:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element13 = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element13).Click += this.OnDuplicateDeleteSingleClick;
                }
                break;
            case 14:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element14 = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element14).Click += this.OnDuplicateRevealExplorerClick;
                }
                break;

            case 19:
                {
                    this.PhotoGrid = WinRT.CastExtensions.As<global::PhotoOrganizerAI.Views.PhotoGridControl>(target);
                }
                break;
            case 20:
                {
                    this.CullerSearchBox = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                }
                break;
            case 21:
                {
                    // The clear button (id 21) empties the search query through
                    // OnClearCullerSearchClick.
                    global::Microsoft.UI.Xaml.Controls.Button element21 = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element21).Click += this.OnClearCullerSearchClick;
                }
                break;
            default:
                break;
            }
            // Marks content as loaded after any connection, so a later InitializeComponent call
            // does nothing.
            this._contentLoaded = true;
        }

        /// <summary>
        /// Creates the binding object for an element id. Id 1 gets the view-level bindings rooted
        /// at this control. Id 8 gets a template binding object rooted at that Grid's DataContext.
        /// Any other id returns null, meaning the element has no bindings.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {
            global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
            switch(connectionId)
            {
            case 1:
                {
                    global::Microsoft.UI.Xaml.Controls.UserControl element1 = (global::Microsoft.UI.Xaml.Controls.UserControl)target;
                    CullerView_obj1_Bindings bindings = new CullerView_obj1_Bindings();
                    returnValue = bindings;
                    // The root is the control itself, so the bindings start at ViewModel and walk
                    // down to SelectedPhoto.LocationName. The Loading subscription that follows
                    // triggers the first full update.
                    bindings.SetDataRoot(this);
                    this.Bindings = bindings;
                    ((global::Microsoft.UI.Xaml.FrameworkElement)element1).Loading += bindings.Loading;
                }
                break;
            case 8:
                {
                    global::Microsoft.UI.Xaml.Controls.Grid element8 = (global::Microsoft.UI.Xaml.Controls.Grid)target;
                    CullerView_obj8_Bindings bindings = new CullerView_obj8_Bindings();
                    returnValue = bindings;
                    // The first root comes from the Grid's DataContext. DataContextChanged covers
                    // later changes until phase 0 of ProcessBindings removes that handler.
                    bindings.SetDataRoot(((global::Microsoft.UI.Xaml.FrameworkElement)element8).DataContext);
                   ((global::Microsoft.UI.Xaml.FrameworkElement)element8).DataContextChanged += bindings.DataContextChangedHandler;
                    // Registering the object as the Grid's template extension and template
                    // component lets the list view call ProcessBindings and Recycle on it directly
                    // for each container.
                    global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(((global::Microsoft.UI.Xaml.FrameworkElement)element8), bindings);
                    global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(((global::Microsoft.UI.Xaml.DependencyObject)element8), bindings);
                }
                break;
            }
            return returnValue;
        }
        /// <summary>
        /// Registered with a null default, so ViewModel reads null until something assigns it.
        /// </summary>
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty ViewModelProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
        nameof(ViewModel), typeof(PhotoOrganizerAI.ViewModels.MainViewModel), typeof(CullerView), new global::Microsoft.UI.Xaml.PropertyMetadata(default(PhotoOrganizerAI.ViewModels.MainViewModel)));

        /// <summary>
        /// Pushes bound values onto elements with one null rule: a null value is replaced by
        /// targetNullValue when one is given. The text setters then fall back to an empty string,
        /// while the DataContext and Image.Source setters convert targetNullValue to the property
        /// type and can still assign null. Every call in this file passes null for targetNullValue.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        private static class XamlBindingSetters
        {
            public static void Set_Microsoft_UI_Xaml_Controls_TextBox_Text(global::Microsoft.UI.Xaml.Controls.TextBox obj, global::System.String value, global::System.String targetNullValue)
            {
 // Example: a null value with a null targetNullValue stays null, and ?? then makes Text an empty
 // string.
 if (value == null && targetNullValue != null) value = targetNullValue; obj.Text = value ?? ""; 
            }
            public static void Set_Microsoft_UI_Xaml_FrameworkElement_DataContext(global::Microsoft.UI.Xaml.FrameworkElement obj, global::System.Object value, global::System.String targetNullValue)
            {
 // With both arguments null, DataContext is set to null, which is how an empty item clears the
 // Grid's context.
 if (value == null && targetNullValue != null) value = (global::System.Object) global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::System.Object), targetNullValue); obj.DataContext = value; 
            }
            public static void Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(global::Microsoft.UI.Xaml.Controls.TextBlock obj, global::System.String value, global::System.String targetNullValue)
            {
 if (value == null && targetNullValue != null) value = targetNullValue; obj.Text = value ?? ""; 
            }
            public static void Set_Microsoft_UI_Xaml_Controls_Image_Source(global::Microsoft.UI.Xaml.Controls.Image obj, global::Microsoft.UI.Xaml.Media.ImageSource value, global::System.String targetNullValue)
            {
 if (value == null && targetNullValue != null) value = (global::Microsoft.UI.Xaml.Media.ImageSource) (global::System.Object) global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.ImageSource), targetNullValue); obj.Source = value; 
            }
        }

        /// <summary>
        /// Binding object for one item template Grid (id 8). It shows a PhotoScore's FileName,
        /// ScorePercent and StatusLabel in three text blocks and its Thumbnail in an image. The
        /// text is written at phase 1 and the image at phase 2. It listens to PropertyChanged on
        /// the current PhotoScore, so later changes to those four properties are pushed as they
        /// happen.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.IDataTemplateExtension")]
        private class CullerView_obj8_Bindings: global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, ICullerView_Bindings
        {

            public CullerView_obj8_Bindings()
            {
                // The tracker gets only a weak back-reference, so its event subscription does not
                // keep this object alive.
                bindingsTracking = new CullerView_obj8_BindingsTracking(this);
            }
            /// <summary>
            /// The PhotoScore currently shown. It is replaced by SetDataRoot and
            /// UpdateChildListeners_, and neither clears it when given null.
            /// </summary>
            private PhotoOrganizerAI.Models.PhotoScore dataRoot;
            private bool initialized = false;
            /// <summary>
            /// NOT_PHASED is bit 31 and DATA_CHANGED bit 30. Phase p becomes the single bit 1
            /// &lt;&lt; p, so one mask test decides which setters run. Both flags pass every setter
            /// gate, but only NOT_PHASED, not DATA_CHANGED, also resets the Grid's DataContext.
            /// </summary>
            private const int NOT_PHASED = unchecked((int)0x80000000);
            private const int DATA_CHANGED = (int)0x40000000;
            /// <summary>
            /// Set once phased processing starts, after which DataContextChanged no longer drives
            /// this object.
            /// </summary>
            private bool removedDataContextHandler;
            /// <summary>
            /// The Grid is held weakly, and its target is null-checked before each use.
            /// </summary>
            private global::System.WeakReference obj8;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj15;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj16;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj17;
            private global::Microsoft.UI.Xaml.Controls.Image obj18;

            // Update methods for each path node used in binding steps.
            private void Update_(PhotoOrganizerAI.Models.PhotoScore obj, int phase)
            {
                // Moves the PropertyChanged subscription to obj before any value is written, so
                // changes raised from now on reach this object.
                this.bindingsTracking.UpdateChildListeners_(obj);

                if (obj != null)
                {
                    // Worked trace: phase 1 gives mask 2, which passes here, so the three text
                    // setters run; the thumbnail test below uses 1 and 4, so it fails. Phase 2
                    // gives mask 4, which skips this block and runs the image setter. Phase 0
                    // gives mask 1, which passes both tests, but each setter checks its own bit (1
                    // << 1 or 1 << 2) and writes nothing.
                    if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0) | (1 << 1))) != 0)
                    {
                        this.Update_FileName((obj.FileName), phase);
                        this.Update_ScorePercent((obj.ScorePercent), phase);
                        this.Update_StatusLabel((obj.StatusLabel), phase);
                    }
                    if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0) | (1 << 2))) != 0)
                    {
                        this.Update_Thumbnail((obj.Thumbnail), phase);
                    }
                }
                // DataContext is reassigned only for phase 0 or NOT_PHASED, and is written even
                // when obj is null.
                if (((phase & ((1 << 31) | (1 << 0))) != 0)) {
                    if(this.obj8.Target as global::Microsoft.UI.Xaml.Controls.Grid != null) CullerView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_DataContext((this.obj8.Target as global::Microsoft.UI.Xaml.Controls.Grid), obj, null);
                }
            }
            /// <summary>
            /// Writes only for NOT_PHASED, DATA_CHANGED or phase 1, so phase 0 leaves the text
            /// block untouched. The two text setters below follow the same gate.
            /// </summary>
            private void Update_FileName(global::System.String obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 1))) != 0)
                {
                    CullerView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj15, obj, null);
                }
            }
            private void Update_ScorePercent(global::System.String obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 1))) != 0)
                {
                    CullerView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj16, obj, null);
                }
            }
            private void Update_StatusLabel(global::System.String obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 1))) != 0)
                {
                    CullerView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj17, obj, null);
                }
            }
            /// <summary>
            /// Same rule on bit 2, the phase in which the image's rendering is resumed.
            /// </summary>
            private void Update_Thumbnail(global::Microsoft.UI.Xaml.Media.Imaging.BitmapImage obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 2))) != 0)
                {
                    CullerView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Image_Source(this.obj18, obj, null);
                }
            }

           private CullerView_obj8_BindingsTracking bindingsTracking;

            // IComponentConnector

            public void Connect(int connectionId, object target)
            {
                // Fills the template's element references by id: the Grid (8) is held weakly, and
                // the text blocks (15 to 17) and image (18) strongly.
                switch(connectionId)
                {
                case 8:
                    this.obj8 = new global::System.WeakReference(WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target));
                    break;
                case 15:
                    this.obj15 = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 16:
                    this.obj16 = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 17:
                    this.obj17 = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 18:
                    this.obj18 = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                    break;
                default:
                    break;
                }
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
            [global::System.Diagnostics.DebuggerNonUserCode]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
                return returnValue;
            }

            /// <summary>
            /// Handles DataContext changes before phased processing starts. A non-null value
            /// becomes the new root and everything is rewritten with NOT_PHASED. A null value stops
            /// listening to the old root but leaves the display as it was.
            /// </summary>
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if(SetDataRoot((args.NewValue)))
                {
                    Update();
                }
            }
            /// <summary>
            /// Does no work and returns false for every phase.
            /// </summary>
            public bool ProcessBinding(uint phase)
            {
                return false;
            }
            /// <summary>
            /// Adapts the event-args form to the overload below; -1 means no further phase is
            /// needed.
            /// </summary>
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, args.ItemIndex, (int)args.Phase, out nextPhase);
                return nextPhase;
            }

            /// <summary>
            /// Resetting a template is the same as recycling it.
            /// </summary>
            public void ResetTemplate()
            {
                Recycle();
            }

            /// <summary>
            /// The container's phase pipeline: phase 0 sets the root and drops the
            /// DataContextChanged hook, phase 1 resumes the text blocks, and phase 2 resumes the
            /// image. nextPhase goes 1, 2, then -1 to stop. After the switch the item is written
            /// with mask 1 &lt;&lt; phase, so values land in the same phase in which their elements
            /// are resumed.
            /// </summary>
            public void ProcessBindings(object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                switch(phase)
                {
                    case 0:
                        nextPhase = 1;
                        SetDataRoot(item);
                        // The handler is removed only once per binding object; after that, reused
                        // containers are fed through this method.
                        if (!removedDataContextHandler)
                        {
                            removedDataContextHandler = true;
                            global::Microsoft.UI.Xaml.Controls.Grid obj8 = this.obj8.Target as global::Microsoft.UI.Xaml.Controls.Grid;
                            if (obj8 != null) obj8.DataContextChanged -= DataContextChangedHandler;
                        }
                        initialized = true;
                        break;
                    case 1:
                        // Pairs with the SuspendRendering calls in Recycle; the text values are
                        // written by the Update_ call after the switch.
                        global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ResumeRendering(this.obj15);
                        global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ResumeRendering(this.obj16);
                        global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ResumeRendering(this.obj17);
                        nextPhase = 2;
                        break;
                    case 2:
                        global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ResumeRendering(this.obj18);
                        nextPhase = -1;
                        break;
                    // Phases above 2 change nothing here, but the call below still runs. For
                    // example, phase 3 gives mask 8, which passes no gate and only refreshes the
                    // PropertyChanged subscription.
                    default: break;
                }
                                

// The item is cast again rather than taken from dataRoot. A null item therefore releases the
// listener and, at phase 0, clears the Grid's DataContext.
Update_(WinRT.CastExtensions.As<PhotoOrganizerAI.Models.PhotoScore>(item), 1 << phase); 
            }
            /// <summary>
            /// Runs when a container is recycled. It stops listening to the old item and suspends
            /// rendering on all four elements until phases 1 and 2 resume them for the next item.
            /// </summary>
            public void Recycle()
            {
                bindingsTracking.ReleaseAllListeners();
                global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SuspendRendering(this.obj15);
                global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SuspendRendering(this.obj16);
                global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SuspendRendering(this.obj17);
                global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SuspendRendering(this.obj18);
            }
            /// <summary>
            /// Does a full update only if neither phase 0 nor Update has run since construction or
            /// the last StopTracking.
            /// </summary>
            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }
            /// <summary>
            /// Full refresh from the current root with NOT_PHASED, which passes every gate and also
            /// resets the Grid's DataContext.
            /// </summary>
            public void Update()
            {
                this.Update_(this.dataRoot, NOT_PHASED);
                initialized = true;
            }

            /// <summary>
            /// Clearing initialized means the next Initialize performs a full Update.
            /// </summary>
            public void StopTracking()
            {
                this.bindingsTracking.ReleaseAllListeners();
                initialized = false;
            }
            /// <summary>
            /// No elements here can be unloaded, so every call is rejected with an
            /// ArgumentException.
            /// </summary>
            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            /// <summary>
            /// Drops the current subscription first in every case. Only non-null input replaces the
            /// root and returns true, so callers skip the refresh on null.
            /// </summary>
            public bool SetDataRoot(object newDataRoot)
            {
                bindingsTracking.ReleaseAllListeners();
                if (newDataRoot != null)
                {
                    this.dataRoot = WinRT.CastExtensions.As<PhotoOrganizerAI.Models.PhotoScore>(newDataRoot);
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Holds the PropertyChanged subscription on the template's root and forwards
            /// notifications to the binding object, which it reaches only through a weak reference.
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
            [global::System.Diagnostics.DebuggerNonUserCode]
            private class CullerView_obj8_BindingsTracking
            {
                global::System.WeakReference<CullerView_obj8_Bindings> weakRefToBindingObj;

                public CullerView_obj8_BindingsTracking(CullerView_obj8_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<CullerView_obj8_Bindings>(obj);
                }

                /// <summary>
                /// Once the target has been collected, the weak reference is cleared and listeners
                /// are released. The nested ReleaseAllListeners call comes back here, finds the
                /// reference already null and returns null, so the cleanup does not recurse
                /// further.
                /// </summary>
                public CullerView_obj8_Bindings TryGetBindingObject()
                {
                    CullerView_obj8_Bindings bindingObj = null;
                    if (weakRefToBindingObj != null)
                    {
                        weakRefToBindingObj.TryGetTarget(out bindingObj);
                        if (bindingObj == null)
                        {
                            weakRefToBindingObj = null;
                            ReleaseAllListeners();
                        }
                    }
                    return bindingObj;
                }

                public void ReleaseAllListeners()
                {
                    UpdateChildListeners_(null);
                }

                public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    CullerView_obj8_Bindings bindingObj = TryGetBindingObject();
                    if (bindingObj != null)
                    {
                        global::System.String propertyName = e.PropertyName;
                        PhotoOrganizerAI.Models.PhotoScore objAsPhotoScore = sender as PhotoOrganizerAI.Models.PhotoScore;
                        // A null or empty property name is treated as a change to everything, so
                        // all four values are refreshed. A named change refreshes only the
                        // matching value, and other names are ignored.
                        if (string.IsNullOrEmpty(propertyName))
                        {
                            {
                                if (objAsPhotoScore != null)
                                {
                                    // DATA_CHANGED passes each setter's gate whatever phase the
                                    // container is in.
                                    bindingObj.Update_FileName(objAsPhotoScore.FileName, DATA_CHANGED);
                                    bindingObj.Update_ScorePercent(objAsPhotoScore.ScorePercent, DATA_CHANGED);
                                    bindingObj.Update_StatusLabel(objAsPhotoScore.StatusLabel, DATA_CHANGED);
                                    bindingObj.Update_Thumbnail(objAsPhotoScore.Thumbnail, DATA_CHANGED);
                                }
                            }
                        }
                        else switch (propertyName)
                        {
                            case "FileName":
                                {
                                    if (objAsPhotoScore != null)
                                    {
                                        bindingObj.Update_FileName(objAsPhotoScore.FileName, DATA_CHANGED);
                                    }
                                }
                                break;
                            case "ScorePercent":
                                {
                                    if (objAsPhotoScore != null)
                                    {
                                        bindingObj.Update_ScorePercent(objAsPhotoScore.ScorePercent, DATA_CHANGED);
                                    }
                                }
                                break;
                            case "StatusLabel":
                                {
                                    if (objAsPhotoScore != null)
                                    {
                                        bindingObj.Update_StatusLabel(objAsPhotoScore.StatusLabel, DATA_CHANGED);
                                    }
                                }
                                break;
                            case "Thumbnail":
                                {
                                    if (objAsPhotoScore != null)
                                    {
                                        bindingObj.Update_Thumbnail(objAsPhotoScore.Thumbnail, DATA_CHANGED);
                                    }
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
                /// <summary>
                /// Unsubscribes from the current root, then subscribes to obj and makes it the
                /// root. With null, only the unsubscribe happens and dataRoot keeps its old value.
                /// The casts throw InvalidCastException if the object does not implement
                /// INotifyPropertyChanged.
                /// </summary>
                public void UpdateChildListeners_(PhotoOrganizerAI.Models.PhotoScore obj)
                {
                    CullerView_obj8_Bindings bindingObj = TryGetBindingObject();
                    if (bindingObj != null)
                    {
                        if (bindingObj.dataRoot != null) ((global::System.ComponentModel.INotifyPropertyChanged)bindingObj.dataRoot).PropertyChanged -= PropertyChanged_;
                        if (obj != null)
                        {
                            bindingObj.dataRoot = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// View-level bindings rooted at this control. They follow ViewModel, then SelectedPhoto,
        /// then LocationName into the location text box, and write text edits back. Each step of
        /// that path has its own listener, so a change at any level re-reads everything below it.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.Markup.IComponentConnector")]
        private class CullerView_obj1_Bindings: global::Microsoft.UI.Xaml.Markup.IComponentConnector, ICullerView_Bindings
        {

            public CullerView_obj1_Bindings()
            {
                bindingsTracking = new CullerView_obj1_BindingsTracking(this);
            }
            private CullerView dataRoot;
            private bool initialized = false;
            /// <summary>
            /// Same flag values as in the template bindings. This class is only ever called with
            /// NOT_PHASED or DATA_CHANGED, which pass every gate.
            /// </summary>
            private const int NOT_PHASED = unchecked((int)0x80000000);
            private const int DATA_CHANGED = (int)0x40000000;
            private global::Microsoft.UI.Xaml.Controls.TextBox obj5;
            
            // Update methods for each path node used in binding steps.
            private void Update_(CullerView obj, int phase)
            {
                // Re-points the ViewModel property callback to obj before walking down the path.
                this.bindingsTracking.UpdateChildListeners_(obj);

                if (obj != null)
                {
                    if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        this.Update_ViewModel((obj.ViewModel), phase);
                    }
                }
            }
            /// <summary>
            /// Moves the PropertyChanged subscription to the new view model, then continues to
            /// SelectedPhoto. A null view model stops the walk, and the text box keeps its last
            /// value.
            /// </summary>
            private void Update_ViewModel(PhotoOrganizerAI.ViewModels.MainViewModel obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel(obj);

                if (obj != null)
                {
                    if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        this.Update_ViewModel_SelectedPhoto((obj.SelectedPhoto), phase);
                    }
                }
            }
            /// <summary>
            /// Moves the subscription to the new selected photo. When SelectedPhoto becomes null,
            /// the walk stops and the text box is not cleared.
            /// </summary>
            private void Update_ViewModel_SelectedPhoto(PhotoOrganizerAI.Models.PhotoScore obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_SelectedPhoto(obj);

                if (obj != null)
                {
                    if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        this.Update_ViewModel_SelectedPhoto_LocationName((obj.LocationName), phase);
                    }
                }
            }
            /// <summary>
            /// Setting Text here also fires the Text callback registered in Connect. Once
            /// initialized, that writes the box back to the same photo. For example, a null
            /// LocationName shown after other text becomes an empty box and is stored back as an
            /// empty string.
            /// </summary>
            private void Update_ViewModel_SelectedPhoto_LocationName(global::System.String obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    CullerView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBox_Text(this.obj5, obj, null);
                }
            }
            
            // IComponentConnector

            private CullerView_obj1_BindingsTracking bindingsTracking;

            /// <summary>
            /// Id 5 stores the text box and registers the Text callback that carries edits back to
            /// the source.
            /// </summary>
            public void Connect(int connectionId, object target)
            {
                switch(connectionId)
                {
                case 5:
                    this.obj5 = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                    this.bindingsTracking.RegisterTwoWayListener_5(obj5);
                    break;
                default:
                    break;
                }
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
            [global::System.Diagnostics.DebuggerNonUserCode]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
                return returnValue;
            }

            /// <summary>
            /// Called from both Loading and Activated. It runs the first full Update and then does
            /// nothing until StopTracking clears initialized.
            /// </summary>
            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }
            /// <summary>
            /// initialized is set only after the walk, so text written during the first Update is
            /// not copied back to the model by UpdateTwoWay_5_Text.
            /// </summary>
            public void Update()
            {
                this.Update_(this.dataRoot, NOT_PHASED);
                initialized = true;
            }

            public void StopTracking()
            {
                this.bindingsTracking.ReleaseAllListeners();
                initialized = false;
            }
            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            /// <summary>
            /// As in the template class: listeners are dropped first, and the root is replaced only
            /// for a non-null argument.
            /// </summary>
            public bool SetDataRoot(object newDataRoot)
            {
                bindingsTracking.ReleaseAllListeners();
                if (newDataRoot != null)
                {
                    this.dataRoot = WinRT.CastExtensions.As<CullerView>(newDataRoot);
                    return true;
                }
                return false;
            }

            public void Activated(object obj, global::Microsoft.UI.Xaml.WindowActivatedEventArgs data)
            {
                Initialize();
            }
            public void Loading(global::Microsoft.UI.Xaml.FrameworkElement src, object data)
            {
                Initialize();
            }

            /// <summary>
            /// Copies the box's text into SelectedPhoto.LocationName only after the first Update
            /// and while every link from this control to the selected photo is non-null. Otherwise
            /// the edit stays only in the box.
            /// </summary>
            private void UpdateTwoWay_5_Text()
            {
                if (initialized && dataRoot != null && dataRoot.ViewModel != null && dataRoot.ViewModel.SelectedPhoto != null)
                {
                    dataRoot.ViewModel.SelectedPhoto.LocationName = obj5.Text;                
                }
            }
            /// <summary>
            /// Keeps one listener per path step: a ViewModel callback token on the control, plus
            /// PropertyChanged subscriptions on the cached view model and selected photo. Like the
            /// template tracker, it reaches the bindings only weakly.
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
            [global::System.Diagnostics.DebuggerNonUserCode]
            private class CullerView_obj1_BindingsTracking
            {
                global::System.WeakReference<CullerView_obj1_Bindings> weakRefToBindingObj;

                public CullerView_obj1_BindingsTracking(CullerView_obj1_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<CullerView_obj1_Bindings>(obj);
                }

                public CullerView_obj1_Bindings TryGetBindingObject()
                {
                    CullerView_obj1_Bindings bindingObj = null;
                    if (weakRefToBindingObj != null)
                    {
                        weakRefToBindingObj.TryGetTarget(out bindingObj);
                        if (bindingObj == null)
                        {
                            weakRefToBindingObj = null;
                            ReleaseAllListeners();
                        }
                    }
                    return bindingObj;
                }

                /// <summary>
                /// Releases all three listeners from the root down. dataRoot itself is left in
                /// place.
                /// </summary>
                public void ReleaseAllListeners()
                {
                    UpdateChildListeners_(null);
                    UpdateChildListeners_ViewModel(null);
                    UpdateChildListeners_ViewModel_SelectedPhoto(null);
                }

                /// <summary>
                /// Fired when ViewModel is assigned. It re-walks from the new view model with
                /// DATA_CHANGED, so the text box follows the replacement.
                /// </summary>
                public void DependencyPropertyChanged_ViewModel(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    CullerView_obj1_Bindings bindingObj = TryGetBindingObject();
                    if (bindingObj != null)
                    {
                        if (sender is CullerView senderAsCullerView)
                        {
                            bindingObj.Update_ViewModel(senderAsCullerView.ViewModel, DATA_CHANGED);
                        }
                    }
                }
                /// <summary>
                /// The token returned by RegisterPropertyChangedCallback, needed to remove that
                /// exact callback later. Each new registration overwrites it.
                /// </summary>
                private long tokenDPC_ViewModel;
                public void UpdateChildListeners_(CullerView obj)
                {
                    CullerView_obj1_Bindings bindingObj = TryGetBindingObject();
                    if (bindingObj != null)
                    {
                        // The old callback is removed with its stored token before a new one is
                        // registered and its token saved.
                        if (bindingObj.dataRoot != null) bindingObj.dataRoot.UnregisterPropertyChangedCallback(CullerView.ViewModelProperty, tokenDPC_ViewModel);
                        if (obj != null)
                        {
                            bindingObj.dataRoot = obj;
                            tokenDPC_ViewModel = obj.RegisterPropertyChangedCallback(CullerView.ViewModelProperty, DependencyPropertyChanged_ViewModel);
                        }
                    }
                }

                /// <summary>
                /// At this level only SelectedPhoto or an unnamed change matters; other view model
                /// properties are ignored.
                /// </summary>
                public void PropertyChanged_ViewModel(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    CullerView_obj1_Bindings bindingObj = TryGetBindingObject();
                    if (bindingObj != null)
                    {
                        global::System.String propertyName = e.PropertyName;
                        PhotoOrganizerAI.ViewModels.MainViewModel objAsMainViewModel = sender as PhotoOrganizerAI.ViewModels.MainViewModel;
                        if (string.IsNullOrEmpty(propertyName))
                        {
                            {
                                if (objAsMainViewModel != null)
                                {
                                    bindingObj.Update_ViewModel_SelectedPhoto(objAsMainViewModel.SelectedPhoto, DATA_CHANGED);
                                }
                            }
                        }
                        else switch (propertyName)
                        {
                            case "SelectedPhoto":
                                {
                                    if (objAsMainViewModel != null)
                                    {
                                        bindingObj.Update_ViewModel_SelectedPhoto(objAsMainViewModel.SelectedPhoto, DATA_CHANGED);
                                    }
                                }
                                break;

                            default:
                                break;
                        }
                    }
                }
                /// <summary>
                /// The view model currently subscribed. Comparing against it skips re-subscribing
                /// when the walk reaches the same instance again.
                /// </summary>
                private PhotoOrganizerAI.ViewModels.MainViewModel cache_ViewModel;

                public void UpdateChildListeners_ViewModel(PhotoOrganizerAI.ViewModels.MainViewModel obj)
                {
                    // Example: two updates with the same view model leave one subscription. A
                    // different instance makes the old one unsubscribe before the new one is
                    // subscribed and cached.
                    if (obj != cache_ViewModel)
                    {
                        if (cache_ViewModel != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)cache_ViewModel).PropertyChanged -= PropertyChanged_ViewModel;
                            cache_ViewModel = null;
                        }
                        if (obj != null)
                        {
                            cache_ViewModel = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_ViewModel;
                        }
                    }
                }
                /// <summary>
                /// Reacts only to LocationName or an unnamed change on the selected photo, and
                /// pushes the new value to the text box.
                /// </summary>
                public void PropertyChanged_ViewModel_SelectedPhoto(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    CullerView_obj1_Bindings bindingObj = TryGetBindingObject();
                    if (bindingObj != null)
                    {
                        global::System.String propertyName = e.PropertyName;
                        PhotoOrganizerAI.Models.PhotoScore objAsPhotoScore = sender as PhotoOrganizerAI.Models.PhotoScore;
                        if (string.IsNullOrEmpty(propertyName))
                        {
                            {
                                if (objAsPhotoScore != null)
                                {
                                    bindingObj.Update_ViewModel_SelectedPhoto_LocationName(objAsPhotoScore.LocationName, DATA_CHANGED);
                                }
                            }
                        }
                        else switch (propertyName)
                        {
                            case "LocationName":
                                {
                                    if (objAsPhotoScore != null)
                                    {
                                        bindingObj.Update_ViewModel_SelectedPhoto_LocationName(objAsPhotoScore.LocationName, DATA_CHANGED);
                                    }
                                }
                                break;

                            default:
                                break;
                        }
                    }
                }
                private PhotoOrganizerAI.Models.PhotoScore cache_ViewModel_SelectedPhoto;

                /// <summary>
                /// Same caching rule as for the view model, applied to the selected photo.
                /// </summary>
                public void UpdateChildListeners_ViewModel_SelectedPhoto(PhotoOrganizerAI.Models.PhotoScore obj)
                {
                    if (obj != cache_ViewModel_SelectedPhoto)
                    {
                        if (cache_ViewModel_SelectedPhoto != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)cache_ViewModel_SelectedPhoto).PropertyChanged -= PropertyChanged_ViewModel_SelectedPhoto;
                            cache_ViewModel_SelectedPhoto = null;
                        }
                        if (obj != null)
                        {
                            cache_ViewModel_SelectedPhoto = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_ViewModel_SelectedPhoto;
                        }
                    }
                }
                /// <summary>
                /// The callback captures this tracker and finds the bindings through the weak
                /// reference on each Text change; if they are gone, the change is ignored.
                /// </summary>
                public void RegisterTwoWayListener_5(global::Microsoft.UI.Xaml.Controls.TextBox sourceObject)
                {
                    sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.TextBox.TextProperty, (sender, prop) =>
                    {
                        CullerView_obj1_Bindings bindingObj = TryGetBindingObject();
                        if (bindingObj != null)
                        {
                            bindingObj.UpdateTwoWay_5_Text();
                        }
                    });
                }
            }
        }
        /// <summary>
        /// Shared surface of both binding classes, which lets the Bindings field hold the
        /// view-level object and callers initialize, refresh or stop it.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private interface ICullerView_Bindings
        {
            void Initialize();
            void Update();
            void StopTracking();
            void DisconnectUnloadedObject(int connectionId);

        }
        /// <summary>
        /// Contract for a binding scope with a weakly held Parent that reports whether it contains
        /// a connection id and takes a connector to register for one.
        /// </summary>
        private interface ICullerView_BindingsScopeConnector
        {
            global::System.WeakReference Parent { get; set; }
            bool ContainsElement(int connectionId);
            void RegisterForElementConnection(int connectionId, global::Microsoft.UI.Xaml.Markup.IComponentConnector connector);
        }
    }
}
