namespace PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        private global::Microsoft.UI.Xaml.Markup.IXamlMember CreateXamlMember(string longMemberName)
        {
            global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember xamlMember = null;

            switch(longMemberName)
            {
                case "Microsoft.UI.Xaml.Controls.XamlControlsResources.UseCompactResources":
                    var type_UseCompactResources_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.XamlControlsResources");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "UseCompactResources", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_0_XamlControlsResources_UseCompactResources;
                    xamlMember.Setter = set_0_XamlControlsResources_UseCompactResources;
                    break;
                case "PhotoOrganizerAI.Converters.BoolToVisibilityConverter.Invert":
                    var type_Invert_0_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Converters.BoolToVisibilityConverter");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Invert", "Boolean");
                    xamlMember.Getter = get_1_BoolToVisibilityConverter_Invert;
                    xamlMember.Setter = set_1_BoolToVisibilityConverter_Invert;
                    break;
                case "PhotoOrganizerAI.Converters.NullToVisibilityConverter.Invert":
                    var type_Invert_1_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Converters.NullToVisibilityConverter");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Invert", "Boolean");
                    xamlMember.Getter = get_2_NullToVisibilityConverter_Invert;
                    xamlMember.Setter = set_2_NullToVisibilityConverter_Invert;
                    break;
                case "PhotoOrganizerAI.Converters.BoolToOpacityConverter.Invert":
                    var type_Invert_2_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Converters.BoolToOpacityConverter");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Invert", "Boolean");
                    xamlMember.Getter = get_3_BoolToOpacityConverter_Invert;
                    xamlMember.Setter = set_3_BoolToOpacityConverter_Invert;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneDisplayMode":
                    var type_PaneDisplayMode_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "PaneDisplayMode", "Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_4_NavigationView_PaneDisplayMode;
                    xamlMember.Setter = set_4_NavigationView_PaneDisplayMode;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsBackButtonVisible":
                    var type_IsBackButtonVisible_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsBackButtonVisible", "Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_5_NavigationView_IsBackButtonVisible;
                    xamlMember.Setter = set_5_NavigationView_IsBackButtonVisible;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsSettingsVisible":
                    var type_IsSettingsVisible_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsSettingsVisible", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_6_NavigationView_IsSettingsVisible;
                    xamlMember.Setter = set_6_NavigationView_IsSettingsVisible;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItems":
                    var type_MenuItems_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "MenuItems", "System.Collections.Generic.IList`1<Object>");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_7_NavigationView_MenuItems;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.AlwaysShowHeader":
                    var type_AlwaysShowHeader_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "AlwaysShowHeader", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_8_NavigationView_AlwaysShowHeader;
                    xamlMember.Setter = set_8_NavigationView_AlwaysShowHeader;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.AutoSuggestBox":
                    var type_AutoSuggestBox_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "AutoSuggestBox", "Microsoft.UI.Xaml.Controls.AutoSuggestBox");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_9_NavigationView_AutoSuggestBox;
                    xamlMember.Setter = set_9_NavigationView_AutoSuggestBox;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.CompactModeThresholdWidth":
                    var type_CompactModeThresholdWidth_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "CompactModeThresholdWidth", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_10_NavigationView_CompactModeThresholdWidth;
                    xamlMember.Setter = set_10_NavigationView_CompactModeThresholdWidth;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.CompactPaneLength":
                    var type_CompactPaneLength_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "CompactPaneLength", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_11_NavigationView_CompactPaneLength;
                    xamlMember.Setter = set_11_NavigationView_CompactPaneLength;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.ContentOverlay":
                    var type_ContentOverlay_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ContentOverlay", "Microsoft.UI.Xaml.UIElement");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_12_NavigationView_ContentOverlay;
                    xamlMember.Setter = set_12_NavigationView_ContentOverlay;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.DisplayMode":
                    var type_DisplayMode_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "DisplayMode", "Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_13_NavigationView_DisplayMode;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.ExpandedModeThresholdWidth":
                    var type_ExpandedModeThresholdWidth_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ExpandedModeThresholdWidth", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_14_NavigationView_ExpandedModeThresholdWidth;
                    xamlMember.Setter = set_14_NavigationView_ExpandedModeThresholdWidth;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.FooterMenuItems":
                    var type_FooterMenuItems_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "FooterMenuItems", "System.Collections.Generic.IList`1<Object>");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_15_NavigationView_FooterMenuItems;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.FooterMenuItemsSource":
                    var type_FooterMenuItemsSource_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "FooterMenuItemsSource", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_16_NavigationView_FooterMenuItemsSource;
                    xamlMember.Setter = set_16_NavigationView_FooterMenuItemsSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.Header":
                    var type_Header_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Header", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_17_NavigationView_Header;
                    xamlMember.Setter = set_17_NavigationView_Header;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.HeaderTemplate":
                    var type_HeaderTemplate_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "HeaderTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_18_NavigationView_HeaderTemplate;
                    xamlMember.Setter = set_18_NavigationView_HeaderTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsBackEnabled":
                    var type_IsBackEnabled_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsBackEnabled", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_19_NavigationView_IsBackEnabled;
                    xamlMember.Setter = set_19_NavigationView_IsBackEnabled;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsPaneOpen":
                    var type_IsPaneOpen_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsPaneOpen", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_20_NavigationView_IsPaneOpen;
                    xamlMember.Setter = set_20_NavigationView_IsPaneOpen;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsPaneToggleButtonVisible":
                    var type_IsPaneToggleButtonVisible_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsPaneToggleButtonVisible", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_21_NavigationView_IsPaneToggleButtonVisible;
                    xamlMember.Setter = set_21_NavigationView_IsPaneToggleButtonVisible;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsPaneVisible":
                    var type_IsPaneVisible_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsPaneVisible", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_22_NavigationView_IsPaneVisible;
                    xamlMember.Setter = set_22_NavigationView_IsPaneVisible;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsTitleBarAutoPaddingEnabled":
                    var type_IsTitleBarAutoPaddingEnabled_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsTitleBarAutoPaddingEnabled", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_23_NavigationView_IsTitleBarAutoPaddingEnabled;
                    xamlMember.Setter = set_23_NavigationView_IsTitleBarAutoPaddingEnabled;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemContainerStyle":
                    var type_MenuItemContainerStyle_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "MenuItemContainerStyle", "Microsoft.UI.Xaml.Style");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_24_NavigationView_MenuItemContainerStyle;
                    xamlMember.Setter = set_24_NavigationView_MenuItemContainerStyle;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemContainerStyleSelector":
                    var type_MenuItemContainerStyleSelector_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "MenuItemContainerStyleSelector", "Microsoft.UI.Xaml.Controls.StyleSelector");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_25_NavigationView_MenuItemContainerStyleSelector;
                    xamlMember.Setter = set_25_NavigationView_MenuItemContainerStyleSelector;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemTemplate":
                    var type_MenuItemTemplate_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "MenuItemTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_26_NavigationView_MenuItemTemplate;
                    xamlMember.Setter = set_26_NavigationView_MenuItemTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemTemplateSelector":
                    var type_MenuItemTemplateSelector_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "MenuItemTemplateSelector", "Microsoft.UI.Xaml.Controls.DataTemplateSelector");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_27_NavigationView_MenuItemTemplateSelector;
                    xamlMember.Setter = set_27_NavigationView_MenuItemTemplateSelector;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemsSource":
                    var type_MenuItemsSource_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "MenuItemsSource", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_28_NavigationView_MenuItemsSource;
                    xamlMember.Setter = set_28_NavigationView_MenuItemsSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.OpenPaneLength":
                    var type_OpenPaneLength_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "OpenPaneLength", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_29_NavigationView_OpenPaneLength;
                    xamlMember.Setter = set_29_NavigationView_OpenPaneLength;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.OverflowLabelMode":
                    var type_OverflowLabelMode_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "OverflowLabelMode", "Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_30_NavigationView_OverflowLabelMode;
                    xamlMember.Setter = set_30_NavigationView_OverflowLabelMode;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneCustomContent":
                    var type_PaneCustomContent_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "PaneCustomContent", "Microsoft.UI.Xaml.UIElement");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_31_NavigationView_PaneCustomContent;
                    xamlMember.Setter = set_31_NavigationView_PaneCustomContent;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneFooter":
                    var type_PaneFooter_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "PaneFooter", "Microsoft.UI.Xaml.UIElement");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_32_NavigationView_PaneFooter;
                    xamlMember.Setter = set_32_NavigationView_PaneFooter;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneHeader":
                    var type_PaneHeader_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "PaneHeader", "Microsoft.UI.Xaml.UIElement");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_33_NavigationView_PaneHeader;
                    xamlMember.Setter = set_33_NavigationView_PaneHeader;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneTitle":
                    var type_PaneTitle_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "PaneTitle", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_34_NavigationView_PaneTitle;
                    xamlMember.Setter = set_34_NavigationView_PaneTitle;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneToggleButtonStyle":
                    var type_PaneToggleButtonStyle_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "PaneToggleButtonStyle", "Microsoft.UI.Xaml.Style");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_35_NavigationView_PaneToggleButtonStyle;
                    xamlMember.Setter = set_35_NavigationView_PaneToggleButtonStyle;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.SelectedItem":
                    var type_SelectedItem_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "SelectedItem", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_36_NavigationView_SelectedItem;
                    xamlMember.Setter = set_36_NavigationView_SelectedItem;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.SelectionFollowsFocus":
                    var type_SelectionFollowsFocus_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "SelectionFollowsFocus", "Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_37_NavigationView_SelectionFollowsFocus;
                    xamlMember.Setter = set_37_NavigationView_SelectionFollowsFocus;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.SettingsItem":
                    var type_SettingsItem_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "SettingsItem", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_38_NavigationView_SettingsItem;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.ShoulderNavigationEnabled":
                    var type_ShoulderNavigationEnabled_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ShoulderNavigationEnabled", "Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_39_NavigationView_ShoulderNavigationEnabled;
                    xamlMember.Setter = set_39_NavigationView_ShoulderNavigationEnabled;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.TemplateSettings":
                    var type_TemplateSettings_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_40_NavigationView_TemplateSettings;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItemBase.IsSelected":
                    var type_IsSelected_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItemBase");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsSelected", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_41_NavigationViewItemBase_IsSelected;
                    xamlMember.Setter = set_41_NavigationViewItemBase_IsSelected;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.Icon":
                    var type_Icon_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Icon", "Microsoft.UI.Xaml.Controls.IconElement");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_42_NavigationViewItem_Icon;
                    xamlMember.Setter = set_42_NavigationViewItem_Icon;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.CompactPaneLength":
                    var type_CompactPaneLength_0_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "CompactPaneLength", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_43_NavigationViewItem_CompactPaneLength;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.HasUnrealizedChildren":
                    var type_HasUnrealizedChildren_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "HasUnrealizedChildren", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_44_NavigationViewItem_HasUnrealizedChildren;
                    xamlMember.Setter = set_44_NavigationViewItem_HasUnrealizedChildren;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.InfoBadge":
                    var type_InfoBadge_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "InfoBadge", "Microsoft.UI.Xaml.Controls.InfoBadge");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_45_NavigationViewItem_InfoBadge;
                    xamlMember.Setter = set_45_NavigationViewItem_InfoBadge;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.IsChildSelected":
                    var type_IsChildSelected_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsChildSelected", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_46_NavigationViewItem_IsChildSelected;
                    xamlMember.Setter = set_46_NavigationViewItem_IsChildSelected;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.IsExpanded":
                    var type_IsExpanded_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsExpanded", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_47_NavigationViewItem_IsExpanded;
                    xamlMember.Setter = set_47_NavigationViewItem_IsExpanded;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.MenuItems":
                    var type_MenuItems_0_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "MenuItems", "System.Collections.Generic.IList`1<Object>");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_48_NavigationViewItem_MenuItems;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.MenuItemsSource":
                    var type_MenuItemsSource_0_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "MenuItemsSource", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_49_NavigationViewItem_MenuItemsSource;
                    xamlMember.Setter = set_49_NavigationViewItem_MenuItemsSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.SelectsOnInvoked":
                    var type_SelectsOnInvoked_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "SelectsOnInvoked", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_50_NavigationViewItem_SelectsOnInvoked;
                    xamlMember.Setter = set_50_NavigationViewItem_SelectsOnInvoked;
                    break;
                case "PhotoOrganizerAI.Controls.SettingsDialog.ViewModel":
                    var type_ViewModel_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Controls.SettingsDialog");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ViewModel", "PhotoOrganizerAI.ViewModels.MainViewModel");
                    xamlMember.Getter = get_51_SettingsDialog_ViewModel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.CornerRadius.TopLeft":
                    var type_TopLeft_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "TopLeft", "Double");
                    xamlMember.Getter = get_52_CornerRadius_TopLeft;
                    xamlMember.Setter = set_52_CornerRadius_TopLeft;
                    break;
                case "Microsoft.UI.Xaml.CornerRadius.TopRight":
                    var type_TopRight_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "TopRight", "Double");
                    xamlMember.Getter = get_53_CornerRadius_TopRight;
                    xamlMember.Setter = set_53_CornerRadius_TopRight;
                    break;
                case "Microsoft.UI.Xaml.CornerRadius.BottomRight":
                    var type_BottomRight_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "BottomRight", "Double");
                    xamlMember.Getter = get_54_CornerRadius_BottomRight;
                    xamlMember.Setter = set_54_CornerRadius_BottomRight;
                    break;
                case "Microsoft.UI.Xaml.CornerRadius.BottomLeft":
                    var type_BottomLeft_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "BottomLeft", "Double");
                    xamlMember.Getter = get_55_CornerRadius_BottomLeft;
                    xamlMember.Setter = set_55_CornerRadius_BottomLeft;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.IsActive":
                    var type_IsActive_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsActive", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_56_ProgressRing_IsActive;
                    xamlMember.Setter = set_56_ProgressRing_IsActive;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.IsIndeterminate":
                    var type_IsIndeterminate_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsIndeterminate", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_57_ProgressRing_IsIndeterminate;
                    xamlMember.Setter = set_57_ProgressRing_IsIndeterminate;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.Maximum":
                    var type_Maximum_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Maximum", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_58_ProgressRing_Maximum;
                    xamlMember.Setter = set_58_ProgressRing_Maximum;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.Minimum":
                    var type_Minimum_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Minimum", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_59_ProgressRing_Minimum;
                    xamlMember.Setter = set_59_ProgressRing_Minimum;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.TemplateSettings":
                    var type_TemplateSettings_0_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings");
                    xamlMember.Getter = get_60_ProgressRing_TemplateSettings;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressRing.Value":
                    var type_Value_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Value", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_61_ProgressRing_Value;
                    xamlMember.Setter = set_61_ProgressRing_Value;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressBar.IsIndeterminate":
                    var type_IsIndeterminate_0_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsIndeterminate", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_62_ProgressBar_IsIndeterminate;
                    xamlMember.Setter = set_62_ProgressBar_IsIndeterminate;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressBar.ShowError":
                    var type_ShowError_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ShowError", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_63_ProgressBar_ShowError;
                    xamlMember.Setter = set_63_ProgressBar_ShowError;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressBar.ShowPaused":
                    var type_ShowPaused_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ShowPaused", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_64_ProgressBar_ShowPaused;
                    xamlMember.Setter = set_64_ProgressBar_ShowPaused;
                    break;
                case "Microsoft.UI.Xaml.Controls.ProgressBar.TemplateSettings":
                    var type_TemplateSettings_1_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings");
                    xamlMember.Getter = get_65_ProgressBar_TemplateSettings;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.Expander.IsExpanded":
                    var type_IsExpanded_0_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsExpanded", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_66_Expander_IsExpanded;
                    xamlMember.Setter = set_66_Expander_IsExpanded;
                    break;
                case "Microsoft.UI.Xaml.Controls.Expander.Header":
                    var type_Header_0_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Header", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_67_Expander_Header;
                    xamlMember.Setter = set_67_Expander_Header;
                    break;
                case "Microsoft.UI.Xaml.Controls.Expander.ExpandDirection":
                    var type_ExpandDirection_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ExpandDirection", "Microsoft.UI.Xaml.Controls.ExpandDirection");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_68_Expander_ExpandDirection;
                    xamlMember.Setter = set_68_Expander_ExpandDirection;
                    break;
                case "Microsoft.UI.Xaml.Controls.Expander.HeaderTemplate":
                    var type_HeaderTemplate_0_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "HeaderTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_69_Expander_HeaderTemplate;
                    xamlMember.Setter = set_69_Expander_HeaderTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.Expander.HeaderTemplateSelector":
                    var type_HeaderTemplateSelector_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "HeaderTemplateSelector", "Microsoft.UI.Xaml.Controls.DataTemplateSelector");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_70_Expander_HeaderTemplateSelector;
                    xamlMember.Setter = set_70_Expander_HeaderTemplateSelector;
                    break;
                case "Microsoft.UI.Xaml.Controls.Expander.TemplateSettings":
                    var type_TemplateSettings_2_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings");
                    xamlMember.Getter = get_71_Expander_TemplateSettings;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Views.AboutDialog.AppVersion":
                    var type_AppVersion_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.AboutDialog");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "AppVersion", "String");
                    xamlMember.Getter = get_72_AboutDialog_AppVersion;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Views.AboutDialog.BuildDate":
                    var type_BuildDate_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.AboutDialog");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "BuildDate", "String");
                    xamlMember.Getter = get_73_AboutDialog_BuildDate;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Views.AboutDialog.ProfileName":
                    var type_ProfileName_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.AboutDialog");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ProfileName", "String");
                    xamlMember.Getter = get_74_AboutDialog_ProfileName;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Views.AboutDialog.ProfileEmail":
                    var type_ProfileEmail_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.AboutDialog");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ProfileEmail", "String");
                    xamlMember.Getter = get_75_AboutDialog_ProfileEmail;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Views.AboutDialog.SubscriptionStatus":
                    var type_SubscriptionStatus_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.AboutDialog");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "SubscriptionStatus", "String");
                    xamlMember.Getter = get_76_AboutDialog_SubscriptionStatus;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Views.AboutDialog.AllLicenses":
                    var type_AllLicenses_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.AboutDialog");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "AllLicenses", "System.Collections.Generic.IReadOnlyList`1<PhotoOrganizerAI.Services.LicenseInfo>");
                    xamlMember.Getter = get_77_AboutDialog_AllLicenses;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Views.AboutDialog.LicensesExpanderHeader":
                    var type_LicensesExpanderHeader_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.AboutDialog");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "LicensesExpanderHeader", "String");
                    xamlMember.Getter = get_78_AboutDialog_LicensesExpanderHeader;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Views.AboutDialog.HardwareClassification":
                    var type_HardwareClassification_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.AboutDialog");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "HardwareClassification", "String");
                    xamlMember.Getter = get_79_AboutDialog_HardwareClassification;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Views.AboutDialog.HardwareSpecs":
                    var type_HardwareSpecs_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.AboutDialog");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "HardwareSpecs", "String");
                    xamlMember.Getter = get_80_AboutDialog_HardwareSpecs;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Views.AboutDialog.FaceDetectionEnabled":
                    var type_FaceDetectionEnabled_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.AboutDialog");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "FaceDetectionEnabled", "Microsoft.UI.Xaml.Visibility");
                    xamlMember.Getter = get_81_AboutDialog_FaceDetectionEnabled;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Views.AboutDialog.FaceDetectionDisabled":
                    var type_FaceDetectionDisabled_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.AboutDialog");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "FaceDetectionDisabled", "Microsoft.UI.Xaml.Visibility");
                    xamlMember.Getter = get_82_AboutDialog_FaceDetectionDisabled;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Views.AboutDialog.FaceThreshold":
                    var type_FaceThreshold_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.AboutDialog");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "FaceThreshold", "String");
                    xamlMember.Getter = get_83_AboutDialog_FaceThreshold;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Views.AlbumSelectionDialog.FilteredAlbums":
                    var type_FilteredAlbums_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.AlbumSelectionDialog");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "FilteredAlbums", "System.Collections.ObjectModel.ObservableCollection`1<PhotoOrganizerAI.Models.EventAlbum>");
                    xamlMember.Getter = get_84_AlbumSelectionDialog_FilteredAlbums;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.Id":
                    var type_Id_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Id", "Int64");
                    xamlMember.Getter = get_85_EventAlbum_Id;
                    xamlMember.Setter = set_85_EventAlbum_Id;
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.AlbumGuid":
                    var type_AlbumGuid_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "AlbumGuid", "String");
                    xamlMember.Getter = get_86_EventAlbum_AlbumGuid;
                    xamlMember.Setter = set_86_EventAlbum_AlbumGuid;
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.Name":
                    var type_Name_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Name", "String");
                    xamlMember.Getter = get_87_EventAlbum_Name;
                    xamlMember.Setter = set_87_EventAlbum_Name;
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.IsCheckedForMerge":
                    var type_IsCheckedForMerge_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsCheckedForMerge", "Boolean");
                    xamlMember.Getter = get_88_EventAlbum_IsCheckedForMerge;
                    xamlMember.Setter = set_88_EventAlbum_IsCheckedForMerge;
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.GridItemSize":
                    var type_GridItemSize_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "GridItemSize", "Int32");
                    xamlMember.Getter = get_89_EventAlbum_GridItemSize;
                    xamlMember.Setter = set_89_EventAlbum_GridItemSize;
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.GridImageSize":
                    var type_GridImageSize_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "GridImageSize", "Int32");
                    xamlMember.Getter = get_90_EventAlbum_GridImageSize;
                    xamlMember.Setter = set_90_EventAlbum_GridImageSize;
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.CachedPhotosJson":
                    var type_CachedPhotosJson_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "CachedPhotosJson", "String");
                    xamlMember.Getter = get_91_EventAlbum_CachedPhotosJson;
                    xamlMember.Setter = set_91_EventAlbum_CachedPhotosJson;
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.Photos":
                    var type_Photos_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Photos", "System.Collections.ObjectModel.ObservableCollection`1<PhotoOrganizerAI.Models.PhotoScore>");
                    xamlMember.Getter = get_92_EventAlbum_Photos;
                    xamlMember.Setter = set_92_EventAlbum_Photos;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.FilePath":
                    var type_FilePath_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "FilePath", "String");
                    xamlMember.Getter = get_93_PhotoScore_FilePath;
                    xamlMember.Setter = set_93_PhotoScore_FilePath;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.FileName":
                    var type_FileName_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "FileName", "String");
                    xamlMember.Getter = get_94_PhotoScore_FileName;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.FolderPath":
                    var type_FolderPath_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "FolderPath", "String");
                    xamlMember.Getter = get_95_PhotoScore_FolderPath;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.FileSizeBytes":
                    var type_FileSizeBytes_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "FileSizeBytes", "Int64");
                    xamlMember.Getter = get_96_PhotoScore_FileSizeBytes;
                    xamlMember.Setter = set_96_PhotoScore_FileSizeBytes;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.OverallScore":
                    var type_OverallScore_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "OverallScore", "Double");
                    xamlMember.Getter = get_97_PhotoScore_OverallScore;
                    xamlMember.Setter = set_97_PhotoScore_OverallScore;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.SharpnessScore":
                    var type_SharpnessScore_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "SharpnessScore", "Double");
                    xamlMember.Getter = get_98_PhotoScore_SharpnessScore;
                    xamlMember.Setter = set_98_PhotoScore_SharpnessScore;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.FocusScore":
                    var type_FocusScore_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "FocusScore", "Double");
                    xamlMember.Getter = get_99_PhotoScore_FocusScore;
                    xamlMember.Setter = set_99_PhotoScore_FocusScore;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.ExposureScore":
                    var type_ExposureScore_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ExposureScore", "Double");
                    xamlMember.Getter = get_100_PhotoScore_ExposureScore;
                    xamlMember.Setter = set_100_PhotoScore_ExposureScore;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.CompositionScore":
                    var type_CompositionScore_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "CompositionScore", "Double");
                    xamlMember.Getter = get_101_PhotoScore_CompositionScore;
                    xamlMember.Setter = set_101_PhotoScore_CompositionScore;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.FaceQualityScore":
                    var type_FaceQualityScore_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "FaceQualityScore", "Double");
                    xamlMember.Getter = get_102_PhotoScore_FaceQualityScore;
                    xamlMember.Setter = set_102_PhotoScore_FaceQualityScore;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.EyeOpenScore":
                    var type_EyeOpenScore_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "EyeOpenScore", "Double");
                    xamlMember.Getter = get_103_PhotoScore_EyeOpenScore;
                    xamlMember.Setter = set_103_PhotoScore_EyeOpenScore;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.SmileScore":
                    var type_SmileScore_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "SmileScore", "Double");
                    xamlMember.Getter = get_104_PhotoScore_SmileScore;
                    xamlMember.Setter = set_104_PhotoScore_SmileScore;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.HasFaces":
                    var type_HasFaces_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "HasFaces", "Boolean");
                    xamlMember.Getter = get_105_PhotoScore_HasFaces;
                    xamlMember.Setter = set_105_PhotoScore_HasFaces;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.FaceCount":
                    var type_FaceCount_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "FaceCount", "Int32");
                    xamlMember.Getter = get_106_PhotoScore_FaceCount;
                    xamlMember.Setter = set_106_PhotoScore_FaceCount;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.HasRedEye":
                    var type_HasRedEye_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "HasRedEye", "Boolean");
                    xamlMember.Getter = get_107_PhotoScore_HasRedEye;
                    xamlMember.Setter = set_107_PhotoScore_HasRedEye;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.Status":
                    var type_Status_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Status", "PhotoOrganizerAI.Models.PhotoStatus");
                    xamlMember.Getter = get_108_PhotoScore_Status;
                    xamlMember.Setter = set_108_PhotoScore_Status;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.CameraMake":
                    var type_CameraMake_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "CameraMake", "String");
                    xamlMember.Getter = get_109_PhotoScore_CameraMake;
                    xamlMember.Setter = set_109_PhotoScore_CameraMake;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.CameraModel":
                    var type_CameraModel_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "CameraModel", "String");
                    xamlMember.Getter = get_110_PhotoScore_CameraModel;
                    xamlMember.Setter = set_110_PhotoScore_CameraModel;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.Aperture":
                    var type_Aperture_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Aperture", "String");
                    xamlMember.Getter = get_111_PhotoScore_Aperture;
                    xamlMember.Setter = set_111_PhotoScore_Aperture;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.FocalLength":
                    var type_FocalLength_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "FocalLength", "String");
                    xamlMember.Getter = get_112_PhotoScore_FocalLength;
                    xamlMember.Setter = set_112_PhotoScore_FocalLength;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.ShutterSpeed":
                    var type_ShutterSpeed_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ShutterSpeed", "String");
                    xamlMember.Getter = get_113_PhotoScore_ShutterSpeed;
                    xamlMember.Setter = set_113_PhotoScore_ShutterSpeed;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.ISO":
                    var type_ISO_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ISO", "System.Nullable`1<Int32>");
                    xamlMember.Getter = get_114_PhotoScore_ISO;
                    xamlMember.Setter = set_114_PhotoScore_ISO;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.Latitude":
                    var type_Latitude_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Latitude", "System.Nullable`1<Double>");
                    xamlMember.Getter = get_115_PhotoScore_Latitude;
                    xamlMember.Setter = set_115_PhotoScore_Latitude;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.Longitude":
                    var type_Longitude_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Longitude", "System.Nullable`1<Double>");
                    xamlMember.Getter = get_116_PhotoScore_Longitude;
                    xamlMember.Setter = set_116_PhotoScore_Longitude;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.LocationName":
                    var type_LocationName_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "LocationName", "String");
                    xamlMember.Getter = get_117_PhotoScore_LocationName;
                    xamlMember.Setter = set_117_PhotoScore_LocationName;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.IsActive":
                    var type_IsActive_0_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsActive", "Boolean");
                    xamlMember.Getter = get_118_PhotoScore_IsActive;
                    xamlMember.Setter = set_118_PhotoScore_IsActive;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.Tags":
                    var type_Tags_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Tags", "System.Collections.ObjectModel.ObservableCollection`1<String>");
                    xamlMember.Getter = get_119_PhotoScore_Tags;
                    xamlMember.Setter = set_119_PhotoScore_Tags;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.LocationLink":
                    var type_LocationLink_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "LocationLink", "String");
                    xamlMember.Getter = get_120_PhotoScore_LocationLink;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.HasLocation":
                    var type_HasLocation_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "HasLocation", "Boolean");
                    xamlMember.Getter = get_121_PhotoScore_HasLocation;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.HasExif":
                    var type_HasExif_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "HasExif", "Boolean");
                    xamlMember.Getter = get_122_PhotoScore_HasExif;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.IsSelected":
                    var type_IsSelected_0_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsSelected", "Boolean");
                    xamlMember.Getter = get_123_PhotoScore_IsSelected;
                    xamlMember.Setter = set_123_PhotoScore_IsSelected;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.IsAlbumSelected":
                    var type_IsAlbumSelected_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsAlbumSelected", "Boolean");
                    xamlMember.Getter = get_124_PhotoScore_IsAlbumSelected;
                    xamlMember.Setter = set_124_PhotoScore_IsAlbumSelected;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.Thumbnail":
                    var type_Thumbnail_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Thumbnail", "Microsoft.UI.Xaml.Media.Imaging.BitmapImage");
                    xamlMember.Getter = get_125_PhotoScore_Thumbnail;
                    xamlMember.Setter = set_125_PhotoScore_Thumbnail;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.ThumbnailLoaded":
                    var type_ThumbnailLoaded_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ThumbnailLoaded", "Boolean");
                    xamlMember.Getter = get_126_PhotoScore_ThumbnailLoaded;
                    xamlMember.Setter = set_126_PhotoScore_ThumbnailLoaded;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.GeneratedThumbnailBytes":
                    var type_GeneratedThumbnailBytes_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "GeneratedThumbnailBytes", "Byte[]");
                    xamlMember.Getter = get_127_PhotoScore_GeneratedThumbnailBytes;
                    xamlMember.Setter = set_127_PhotoScore_GeneratedThumbnailBytes;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.CurrentThumbnailSize":
                    var type_CurrentThumbnailSize_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "CurrentThumbnailSize", "Int32");
                    xamlMember.Getter = get_128_PhotoScore_CurrentThumbnailSize;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.HasThumbnailRef":
                    var type_HasThumbnailRef_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "HasThumbnailRef", "Boolean");
                    xamlMember.Getter = get_129_PhotoScore_HasThumbnailRef;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.IsThumbnailLoading":
                    var type_IsThumbnailLoading_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsThumbnailLoading", "Boolean");
                    xamlMember.Getter = get_130_PhotoScore_IsThumbnailLoading;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.IsDeleted":
                    var type_IsDeleted_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsDeleted", "Boolean");
                    xamlMember.Getter = get_131_PhotoScore_IsDeleted;
                    xamlMember.Setter = set_131_PhotoScore_IsDeleted;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.HasCutFaces":
                    var type_HasCutFaces_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "HasCutFaces", "Boolean");
                    xamlMember.Getter = get_132_PhotoScore_HasCutFaces;
                    xamlMember.Setter = set_132_PhotoScore_HasCutFaces;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.IsUserKeep":
                    var type_IsUserKeep_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsUserKeep", "Boolean");
                    xamlMember.Getter = get_133_PhotoScore_IsUserKeep;
                    xamlMember.Setter = set_133_PhotoScore_IsUserKeep;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.IsLowResolution":
                    var type_IsLowResolution_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsLowResolution", "Boolean");
                    xamlMember.Getter = get_134_PhotoScore_IsLowResolution;
                    xamlMember.Setter = set_134_PhotoScore_IsLowResolution;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.IsGrainy":
                    var type_IsGrainy_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsGrainy", "Boolean");
                    xamlMember.Getter = get_135_PhotoScore_IsGrainy;
                    xamlMember.Setter = set_135_PhotoScore_IsGrainy;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.PostureCategory":
                    var type_PostureCategory_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "PostureCategory", "String");
                    xamlMember.Getter = get_136_PhotoScore_PostureCategory;
                    xamlMember.Setter = set_136_PhotoScore_PostureCategory;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.AngleQualityScore":
                    var type_AngleQualityScore_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "AngleQualityScore", "Double");
                    xamlMember.Getter = get_137_PhotoScore_AngleQualityScore;
                    xamlMember.Setter = set_137_PhotoScore_AngleQualityScore;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.PoseRollAngle":
                    var type_PoseRollAngle_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "PoseRollAngle", "Double");
                    xamlMember.Getter = get_138_PhotoScore_PoseRollAngle;
                    xamlMember.Setter = set_138_PhotoScore_PoseRollAngle;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.PoseYawRatio":
                    var type_PoseYawRatio_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "PoseYawRatio", "Double");
                    xamlMember.Getter = get_139_PhotoScore_PoseYawRatio;
                    xamlMember.Setter = set_139_PhotoScore_PoseYawRatio;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.PosePitchRatio":
                    var type_PosePitchRatio_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "PosePitchRatio", "Double");
                    xamlMember.Getter = get_140_PhotoScore_PosePitchRatio;
                    xamlMember.Setter = set_140_PhotoScore_PosePitchRatio;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.ExtractedFaces":
                    var type_ExtractedFaces_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ExtractedFaces", "System.Collections.Generic.List`1<PhotoOrganizerAI.Services.DetectedFace>");
                    xamlMember.Getter = get_141_PhotoScore_ExtractedFaces;
                    xamlMember.Setter = set_141_PhotoScore_ExtractedFaces;
                    break;
                case "PhotoOrganizerAI.Services.DetectedFace.Id":
                    var type_Id_0_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Services.DetectedFace");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Id", "Int32");
                    xamlMember.Getter = get_142_DetectedFace_Id;
                    xamlMember.Setter = set_142_DetectedFace_Id;
                    break;
                case "PhotoOrganizerAI.Services.DetectedFace.IdentityId":
                    var type_IdentityId_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Services.DetectedFace");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IdentityId", "System.Nullable`1<Int32>");
                    xamlMember.Getter = get_143_DetectedFace_IdentityId;
                    xamlMember.Setter = set_143_DetectedFace_IdentityId;
                    break;
                case "PhotoOrganizerAI.Services.DetectedFace.PhotoPath":
                    var type_PhotoPath_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Services.DetectedFace");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "PhotoPath", "String");
                    xamlMember.Getter = get_144_DetectedFace_PhotoPath;
                    xamlMember.Setter = set_144_DetectedFace_PhotoPath;
                    break;
                case "PhotoOrganizerAI.Services.DetectedFace.IsSelectedForMerge":
                    var type_IsSelectedForMerge_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Services.DetectedFace");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsSelectedForMerge", "Boolean");
                    xamlMember.Getter = get_145_DetectedFace_IsSelectedForMerge;
                    xamlMember.Setter = set_145_DetectedFace_IsSelectedForMerge;
                    break;
                case "PhotoOrganizerAI.Services.DetectedFace.IsSelected":
                    var type_IsSelected_1_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Services.DetectedFace");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsSelected", "Boolean");
                    xamlMember.Getter = get_146_DetectedFace_IsSelected;
                    xamlMember.Setter = set_146_DetectedFace_IsSelected;
                    break;
                case "PhotoOrganizerAI.Services.DetectedFace.IsActive":
                    var type_IsActive_1_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Services.DetectedFace");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsActive", "Boolean");
                    xamlMember.Getter = get_147_DetectedFace_IsActive;
                    xamlMember.Setter = set_147_DetectedFace_IsActive;
                    break;
                case "PhotoOrganizerAI.Services.DetectedFace.EmotionLabel":
                    var type_EmotionLabel_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Services.DetectedFace");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "EmotionLabel", "String");
                    xamlMember.Getter = get_148_DetectedFace_EmotionLabel;
                    xamlMember.Setter = set_148_DetectedFace_EmotionLabel;
                    break;
                case "PhotoOrganizerAI.Services.DetectedFace.AgeGroup":
                    var type_AgeGroup_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Services.DetectedFace");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "AgeGroup", "String");
                    xamlMember.Getter = get_149_DetectedFace_AgeGroup;
                    xamlMember.Setter = set_149_DetectedFace_AgeGroup;
                    break;
                case "PhotoOrganizerAI.Services.DetectedFace.IsOutlier":
                    var type_IsOutlier_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Services.DetectedFace");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsOutlier", "Boolean");
                    xamlMember.Getter = get_150_DetectedFace_IsOutlier;
                    xamlMember.Setter = set_150_DetectedFace_IsOutlier;
                    break;
                case "PhotoOrganizerAI.Services.DetectedFace.OutlierReason":
                    var type_OutlierReason_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Services.DetectedFace");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "OutlierReason", "String");
                    xamlMember.Getter = get_151_DetectedFace_OutlierReason;
                    xamlMember.Setter = set_151_DetectedFace_OutlierReason;
                    break;
                case "PhotoOrganizerAI.Services.DetectedFace.BoundingBox":
                    var type_BoundingBox_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Services.DetectedFace");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "BoundingBox", "OpenCvSharp.Rect");
                    xamlMember.Getter = get_152_DetectedFace_BoundingBox;
                    xamlMember.Setter = set_152_DetectedFace_BoundingBox;
                    break;
                case "PhotoOrganizerAI.Services.DetectedFace.Embedding":
                    var type_Embedding_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Services.DetectedFace");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Embedding", "Byte[]");
                    xamlMember.Getter = get_153_DetectedFace_Embedding;
                    xamlMember.Setter = set_153_DetectedFace_Embedding;
                    break;
                case "PhotoOrganizerAI.Services.DetectedFace.FaceCropBytes":
                    var type_FaceCropBytes_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Services.DetectedFace");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "FaceCropBytes", "Byte[]");
                    xamlMember.Getter = get_154_DetectedFace_FaceCropBytes;
                    xamlMember.Setter = set_154_DetectedFace_FaceCropBytes;
                    break;
                case "PhotoOrganizerAI.Services.DetectedFace.ImageWidth":
                    var type_ImageWidth_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Services.DetectedFace");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ImageWidth", "Int32");
                    xamlMember.Getter = get_155_DetectedFace_ImageWidth;
                    xamlMember.Setter = set_155_DetectedFace_ImageWidth;
                    break;
                case "PhotoOrganizerAI.Services.DetectedFace.ImageHeight":
                    var type_ImageHeight_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Services.DetectedFace");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ImageHeight", "Int32");
                    xamlMember.Getter = get_156_DetectedFace_ImageHeight;
                    xamlMember.Setter = set_156_DetectedFace_ImageHeight;
                    break;
                case "PhotoOrganizerAI.Services.DetectedFace.QualityScore":
                    var type_QualityScore_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Services.DetectedFace");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "QualityScore", "Double");
                    xamlMember.Getter = get_157_DetectedFace_QualityScore;
                    xamlMember.Setter = set_157_DetectedFace_QualityScore;
                    break;
                case "PhotoOrganizerAI.Services.DetectedFace.RollAngle":
                    var type_RollAngle_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Services.DetectedFace");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "RollAngle", "Double");
                    xamlMember.Getter = get_158_DetectedFace_RollAngle;
                    xamlMember.Setter = set_158_DetectedFace_RollAngle;
                    break;
                case "PhotoOrganizerAI.Services.DetectedFace.YawRatio":
                    var type_YawRatio_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Services.DetectedFace");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "YawRatio", "Double");
                    xamlMember.Getter = get_159_DetectedFace_YawRatio;
                    xamlMember.Setter = set_159_DetectedFace_YawRatio;
                    break;
                case "PhotoOrganizerAI.Services.DetectedFace.PitchRatio":
                    var type_PitchRatio_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Services.DetectedFace");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "PitchRatio", "Double");
                    xamlMember.Getter = get_160_DetectedFace_PitchRatio;
                    xamlMember.Setter = set_160_DetectedFace_PitchRatio;
                    break;
                case "PhotoOrganizerAI.Services.DetectedFace.PostureCategory":
                    var type_PostureCategory_0_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Services.DetectedFace");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "PostureCategory", "String");
                    xamlMember.Getter = get_161_DetectedFace_PostureCategory;
                    xamlMember.Setter = set_161_DetectedFace_PostureCategory;
                    break;
                case "PhotoOrganizerAI.Services.DetectedFace.AngleScore":
                    var type_AngleScore_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Services.DetectedFace");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "AngleScore", "Double");
                    xamlMember.Getter = get_162_DetectedFace_AngleScore;
                    xamlMember.Setter = set_162_DetectedFace_AngleScore;
                    break;
                case "PhotoOrganizerAI.Services.DetectedFace.FileName":
                    var type_FileName_0_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Services.DetectedFace");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "FileName", "String");
                    xamlMember.Getter = get_163_DetectedFace_FileName;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Services.DetectedFace.QualityPercent":
                    var type_QualityPercent_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Services.DetectedFace");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "QualityPercent", "String");
                    xamlMember.Getter = get_164_DetectedFace_QualityPercent;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.SceneType":
                    var type_SceneType_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "SceneType", "PhotoOrganizerAI.Models.SceneType");
                    xamlMember.Getter = get_165_PhotoScore_SceneType;
                    xamlMember.Setter = set_165_PhotoScore_SceneType;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.IsHovered":
                    var type_IsHovered_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsHovered", "Boolean");
                    xamlMember.Getter = get_166_PhotoScore_IsHovered;
                    xamlMember.Setter = set_166_PhotoScore_IsHovered;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.PointerCenter":
                    var type_PointerCenter_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "PointerCenter", "Windows.Foundation.Point");
                    xamlMember.Getter = get_167_PhotoScore_PointerCenter;
                    xamlMember.Setter = set_167_PhotoScore_PointerCenter;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.DuplicateFoldersPath":
                    var type_DuplicateFoldersPath_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "DuplicateFoldersPath", "System.Collections.Generic.List`1<String>");
                    xamlMember.Getter = get_168_PhotoScore_DuplicateFoldersPath;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.DuplicateFoldersPathDisplay":
                    var type_DuplicateFoldersPathDisplay_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "DuplicateFoldersPathDisplay", "String");
                    xamlMember.Getter = get_169_PhotoScore_DuplicateFoldersPathDisplay;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.DisplaySceneLabel":
                    var type_DisplaySceneLabel_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "DisplaySceneLabel", "String");
                    xamlMember.Getter = get_170_PhotoScore_DisplaySceneLabel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.DetectedSubject":
                    var type_DetectedSubject_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "DetectedSubject", "String");
                    xamlMember.Getter = get_171_PhotoScore_DetectedSubject;
                    xamlMember.Setter = set_171_PhotoScore_DetectedSubject;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.CheckboxVisible":
                    var type_CheckboxVisible_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "CheckboxVisible", "Boolean");
                    xamlMember.Getter = get_172_PhotoScore_CheckboxVisible;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.AlbumCheckboxVisible":
                    var type_AlbumCheckboxVisible_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "AlbumCheckboxVisible", "Boolean");
                    xamlMember.Getter = get_173_PhotoScore_AlbumCheckboxVisible;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.DuplicateGroupId":
                    var type_DuplicateGroupId_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "DuplicateGroupId", "String");
                    xamlMember.Getter = get_174_PhotoScore_DuplicateGroupId;
                    xamlMember.Setter = set_174_PhotoScore_DuplicateGroupId;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.IsBestInGroup":
                    var type_IsBestInGroup_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsBestInGroup", "Boolean");
                    xamlMember.Getter = get_175_PhotoScore_IsBestInGroup;
                    xamlMember.Setter = set_175_PhotoScore_IsBestInGroup;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.HasDuplicateGroup":
                    var type_HasDuplicateGroup_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "HasDuplicateGroup", "Boolean");
                    xamlMember.Getter = get_176_PhotoScore_HasDuplicateGroup;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.IsBestInDuplicateGroup":
                    var type_IsBestInDuplicateGroup_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsBestInDuplicateGroup", "Boolean");
                    xamlMember.Getter = get_177_PhotoScore_IsBestInDuplicateGroup;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.IsBadDuplicate":
                    var type_IsBadDuplicate_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsBadDuplicate", "Boolean");
                    xamlMember.Getter = get_178_PhotoScore_IsBadDuplicate;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.IsSimilarInDuplicateGroup":
                    var type_IsSimilarInDuplicateGroup_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsSimilarInDuplicateGroup", "Boolean");
                    xamlMember.Getter = get_179_PhotoScore_IsSimilarInDuplicateGroup;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.DuplicateRoleBadge":
                    var type_DuplicateRoleBadge_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "DuplicateRoleBadge", "String");
                    xamlMember.Getter = get_180_PhotoScore_DuplicateRoleBadge;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.DuplicateRecommendation":
                    var type_DuplicateRecommendation_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "DuplicateRecommendation", "String");
                    xamlMember.Getter = get_181_PhotoScore_DuplicateRecommendation;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.SimilarPhotoPaths":
                    var type_SimilarPhotoPaths_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "SimilarPhotoPaths", "System.Collections.Generic.List`1<String>");
                    xamlMember.Getter = get_182_PhotoScore_SimilarPhotoPaths;
                    xamlMember.Setter = set_182_PhotoScore_SimilarPhotoPaths;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.GridImageSize":
                    var type_GridImageSize_0_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "GridImageSize", "Int32");
                    xamlMember.Getter = get_183_PhotoScore_GridImageSize;
                    xamlMember.Setter = set_183_PhotoScore_GridImageSize;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.GridItemSize":
                    var type_GridItemSize_0_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "GridItemSize", "Int32");
                    xamlMember.Getter = get_184_PhotoScore_GridItemSize;
                    xamlMember.Setter = set_184_PhotoScore_GridItemSize;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.ScorePercent":
                    var type_ScorePercent_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ScorePercent", "String");
                    xamlMember.Getter = get_185_PhotoScore_ScorePercent;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.SharpnessPercent":
                    var type_SharpnessPercent_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "SharpnessPercent", "String");
                    xamlMember.Getter = get_186_PhotoScore_SharpnessPercent;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.ExposurePercent":
                    var type_ExposurePercent_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ExposurePercent", "String");
                    xamlMember.Getter = get_187_PhotoScore_ExposurePercent;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.CompositionPercent":
                    var type_CompositionPercent_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "CompositionPercent", "String");
                    xamlMember.Getter = get_188_PhotoScore_CompositionPercent;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.FocusPercent":
                    var type_FocusPercent_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "FocusPercent", "String");
                    xamlMember.Getter = get_189_PhotoScore_FocusPercent;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.PhotoValueScore":
                    var type_PhotoValueScore_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "PhotoValueScore", "Double");
                    xamlMember.Getter = get_190_PhotoScore_PhotoValueScore;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.PhotoValuePercent":
                    var type_PhotoValuePercent_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "PhotoValuePercent", "String");
                    xamlMember.Getter = get_191_PhotoScore_PhotoValuePercent;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.PortraitAttributesSummary":
                    var type_PortraitAttributesSummary_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "PortraitAttributesSummary", "String");
                    xamlMember.Getter = get_192_PhotoScore_PortraitAttributesSummary;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.SceneLabel":
                    var type_SceneLabel_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "SceneLabel", "String");
                    xamlMember.Getter = get_193_PhotoScore_SceneLabel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.PerceptualHash":
                    var type_PerceptualHash_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "PerceptualHash", "UInt64");
                    xamlMember.Getter = get_194_PhotoScore_PerceptualHash;
                    xamlMember.Setter = set_194_PhotoScore_PerceptualHash;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.AverageHash":
                    var type_AverageHash_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "AverageHash", "Byte[]");
                    xamlMember.Getter = get_195_PhotoScore_AverageHash;
                    xamlMember.Setter = set_195_PhotoScore_AverageHash;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.DateTaken":
                    var type_DateTaken_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "DateTaken", "System.DateTime");
                    xamlMember.Getter = get_196_PhotoScore_DateTaken;
                    xamlMember.Setter = set_196_PhotoScore_DateTaken;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.LastModifiedUtc":
                    var type_LastModifiedUtc_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "LastModifiedUtc", "System.DateTime");
                    xamlMember.Getter = get_197_PhotoScore_LastModifiedUtc;
                    xamlMember.Setter = set_197_PhotoScore_LastModifiedUtc;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.Width":
                    var type_Width_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Width", "Int32");
                    xamlMember.Getter = get_198_PhotoScore_Width;
                    xamlMember.Setter = set_198_PhotoScore_Width;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.Height":
                    var type_Height_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Height", "Int32");
                    xamlMember.Getter = get_199_PhotoScore_Height;
                    xamlMember.Setter = set_199_PhotoScore_Height;
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.Resolution":
                    var type_Resolution_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Resolution", "String");
                    xamlMember.Getter = get_200_PhotoScore_Resolution;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.FileSizeMB":
                    var type_FileSizeMB_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "FileSizeMB", "String");
                    xamlMember.Getter = get_201_PhotoScore_FileSizeMB;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.PhotoScore.StatusLabel":
                    var type_StatusLabel_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.PhotoScore");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "StatusLabel", "String");
                    xamlMember.Getter = get_202_PhotoScore_StatusLabel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.SubAlbums":
                    var type_SubAlbums_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "SubAlbums", "System.Collections.ObjectModel.ObservableCollection`1<PhotoOrganizerAI.Models.EventAlbum>");
                    xamlMember.Getter = get_203_EventAlbum_SubAlbums;
                    xamlMember.Setter = set_203_EventAlbum_SubAlbums;
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.CentroidLatitude":
                    var type_CentroidLatitude_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "CentroidLatitude", "System.Nullable`1<Double>");
                    xamlMember.Getter = get_204_EventAlbum_CentroidLatitude;
                    xamlMember.Setter = set_204_EventAlbum_CentroidLatitude;
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.CentroidLongitude":
                    var type_CentroidLongitude_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "CentroidLongitude", "System.Nullable`1<Double>");
                    xamlMember.Getter = get_205_EventAlbum_CentroidLongitude;
                    xamlMember.Setter = set_205_EventAlbum_CentroidLongitude;
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.GeoFenceRadiusMeters":
                    var type_GeoFenceRadiusMeters_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "GeoFenceRadiusMeters", "System.Nullable`1<Double>");
                    xamlMember.Getter = get_206_EventAlbum_GeoFenceRadiusMeters;
                    xamlMember.Setter = set_206_EventAlbum_GeoFenceRadiusMeters;
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.DominantLocationName":
                    var type_DominantLocationName_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "DominantLocationName", "String");
                    xamlMember.Getter = get_207_EventAlbum_DominantLocationName;
                    xamlMember.Setter = set_207_EventAlbum_DominantLocationName;
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.ClusterEventName":
                    var type_ClusterEventName_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ClusterEventName", "String");
                    xamlMember.Getter = get_208_EventAlbum_ClusterEventName;
                    xamlMember.Setter = set_208_EventAlbum_ClusterEventName;
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.IsSpatiotemporalEvent":
                    var type_IsSpatiotemporalEvent_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsSpatiotemporalEvent", "Boolean");
                    xamlMember.Getter = get_209_EventAlbum_IsSpatiotemporalEvent;
                    xamlMember.Setter = set_209_EventAlbum_IsSpatiotemporalEvent;
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.GeoFenceSummaryText":
                    var type_GeoFenceSummaryText_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "GeoFenceSummaryText", "String");
                    xamlMember.Getter = get_210_EventAlbum_GeoFenceSummaryText;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.DateRangeText":
                    var type_DateRangeText_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "DateRangeText", "String");
                    xamlMember.Getter = get_211_EventAlbum_DateRangeText;
                    xamlMember.Setter = set_211_EventAlbum_DateRangeText;
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.DestinationFolderPath":
                    var type_DestinationFolderPath_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "DestinationFolderPath", "String");
                    xamlMember.Getter = get_212_EventAlbum_DestinationFolderPath;
                    xamlMember.Setter = set_212_EventAlbum_DestinationFolderPath;
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.TotalPhotosCount":
                    var type_TotalPhotosCount_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "TotalPhotosCount", "Int32");
                    xamlMember.Getter = get_213_EventAlbum_TotalPhotosCount;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.PhotoCountText":
                    var type_PhotoCountText_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "PhotoCountText", "String");
                    xamlMember.Getter = get_214_EventAlbum_PhotoCountText;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.IsExpanded":
                    var type_IsExpanded_1_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsExpanded", "Boolean");
                    xamlMember.Getter = get_215_EventAlbum_IsExpanded;
                    xamlMember.Setter = set_215_EventAlbum_IsExpanded;
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.IsRenaming":
                    var type_IsRenaming_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsRenaming", "Boolean");
                    xamlMember.Getter = get_216_EventAlbum_IsRenaming;
                    xamlMember.Setter = set_216_EventAlbum_IsRenaming;
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.IsExpandedAndNoSubAlbums":
                    var type_IsExpandedAndNoSubAlbums_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsExpandedAndNoSubAlbums", "Boolean");
                    xamlMember.Getter = get_217_EventAlbum_IsExpandedAndNoSubAlbums;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.IsExpandedAndHasSubAlbums":
                    var type_IsExpandedAndHasSubAlbums_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsExpandedAndHasSubAlbums", "Boolean");
                    xamlMember.Getter = get_218_EventAlbum_IsExpandedAndHasSubAlbums;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.CurrentPage":
                    var type_CurrentPage_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "CurrentPage", "Int32");
                    xamlMember.Getter = get_219_EventAlbum_CurrentPage;
                    xamlMember.Setter = set_219_EventAlbum_CurrentPage;
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.PageSize":
                    var type_PageSize_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "PageSize", "Int32");
                    xamlMember.Getter = get_220_EventAlbum_PageSize;
                    xamlMember.Setter = set_220_EventAlbum_PageSize;
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.TotalPages":
                    var type_TotalPages_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "TotalPages", "Int32");
                    xamlMember.Getter = get_221_EventAlbum_TotalPages;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.HasPagination":
                    var type_HasPagination_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "HasPagination", "Boolean");
                    xamlMember.Getter = get_222_EventAlbum_HasPagination;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.HasPrevPage":
                    var type_HasPrevPage_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "HasPrevPage", "Boolean");
                    xamlMember.Getter = get_223_EventAlbum_HasPrevPage;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.HasNextPage":
                    var type_HasNextPage_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "HasNextPage", "Boolean");
                    xamlMember.Getter = get_224_EventAlbum_HasNextPage;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.PageText":
                    var type_PageText_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "PageText", "String");
                    xamlMember.Getter = get_225_EventAlbum_PageText;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Models.EventAlbum.DisplayedPhotos":
                    var type_DisplayedPhotos_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Models.EventAlbum");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "DisplayedPhotos", "System.Collections.ObjectModel.ObservableCollection`1<PhotoOrganizerAI.Models.PhotoScore>");
                    xamlMember.Getter = get_226_EventAlbum_DisplayedPhotos;
                    xamlMember.Setter = set_226_EventAlbum_DisplayedPhotos;
                    break;
                case "PhotoOrganizerAI.Views.AlbumSelectionDialog.SelectedAlbums":
                    var type_SelectedAlbums_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.AlbumSelectionDialog");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "SelectedAlbums", "System.Collections.Generic.List`1<PhotoOrganizerAI.Models.EventAlbum>");
                    xamlMember.Getter = get_227_AlbumSelectionDialog_SelectedAlbums;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Thickness.Left":
                    var type_Left_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Left", "Double");
                    xamlMember.Getter = get_228_Thickness_Left;
                    xamlMember.Setter = set_228_Thickness_Left;
                    break;
                case "Microsoft.UI.Xaml.Thickness.Top":
                    var type_Top_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Top", "Double");
                    xamlMember.Getter = get_229_Thickness_Top;
                    xamlMember.Setter = set_229_Thickness_Top;
                    break;
                case "Microsoft.UI.Xaml.Thickness.Right":
                    var type_Right_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Right", "Double");
                    xamlMember.Getter = get_230_Thickness_Right;
                    xamlMember.Setter = set_230_Thickness_Right;
                    break;
                case "Microsoft.UI.Xaml.Thickness.Bottom":
                    var type_Bottom_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Thickness");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Bottom", "Double");
                    xamlMember.Getter = get_231_Thickness_Bottom;
                    xamlMember.Setter = set_231_Thickness_Bottom;
                    break;
                case "PhotoOrganizerAI.Views.AuditDuplicatesDialog.ViewModel":
                    var type_ViewModel_0_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.AuditDuplicatesDialog");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ViewModel", "PhotoOrganizerAI.ViewModels.MainViewModel");
                    xamlMember.Getter = get_232_AuditDuplicatesDialog_ViewModel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Views.Sidebar.SidebarPanel.ViewModel":
                    var type_ViewModel_1_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.Sidebar.SidebarPanel");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ViewModel", "PhotoOrganizerAI.ViewModels.MainViewModel");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_233_SidebarPanel_ViewModel;
                    xamlMember.Setter = set_233_SidebarPanel_ViewModel;
                    break;
                case "PhotoOrganizerAI.Views.Sidebar.SidebarPanel.ThemeComboBoxElement":
                    var type_ThemeComboBoxElement_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.Sidebar.SidebarPanel");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ThemeComboBoxElement", "Microsoft.UI.Xaml.Controls.ComboBox");
                    xamlMember.Getter = get_234_SidebarPanel_ThemeComboBoxElement;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Views.Sidebar.SidebarPanel.PinSidebarButtonElement":
                    var type_PinSidebarButtonElement_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.Sidebar.SidebarPanel");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "PinSidebarButtonElement", "Microsoft.UI.Xaml.Controls.Primitives.ToggleButton");
                    xamlMember.Getter = get_235_SidebarPanel_PinSidebarButtonElement;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Views.Tabs.CullerView.ViewModel":
                    var type_ViewModel_2_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.Tabs.CullerView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ViewModel", "PhotoOrganizerAI.ViewModels.MainViewModel");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_236_CullerView_ViewModel;
                    xamlMember.Setter = set_236_CullerView_ViewModel;
                    break;
                case "PhotoOrganizerAI.Views.Tabs.CullerView.LeftGridColumnElement":
                    var type_LeftGridColumnElement_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.Tabs.CullerView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "LeftGridColumnElement", "Microsoft.UI.Xaml.Controls.Grid");
                    xamlMember.Getter = get_237_CullerView_LeftGridColumnElement;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Views.Tabs.CullerView.MainGridWorkspaceElement":
                    var type_MainGridWorkspaceElement_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.Tabs.CullerView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "MainGridWorkspaceElement", "Microsoft.UI.Xaml.Controls.Grid");
                    xamlMember.Getter = get_238_CullerView_MainGridWorkspaceElement;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Views.Tabs.CullerView.PhotoGridElement":
                    var type_PhotoGridElement_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.Tabs.CullerView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "PhotoGridElement", "PhotoOrganizerAI.Views.PhotoGridControl");
                    xamlMember.Getter = get_239_CullerView_PhotoGridElement;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Views.Tabs.AlbumsView.ViewModel":
                    var type_ViewModel_3_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.Tabs.AlbumsView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ViewModel", "PhotoOrganizerAI.ViewModels.MainViewModel");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_240_AlbumsView_ViewModel;
                    xamlMember.Setter = set_240_AlbumsView_ViewModel;
                    break;
                case "PhotoOrganizerAI.Views.Tabs.AlbumsView.AlbumsListViewElement":
                    var type_AlbumsListViewElement_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.Tabs.AlbumsView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "AlbumsListViewElement", "Microsoft.UI.Xaml.Controls.ListView");
                    xamlMember.Getter = get_241_AlbumsView_AlbumsListViewElement;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Views.Tabs.MapView.ViewModel":
                    var type_ViewModel_4_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.Tabs.MapView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ViewModel", "PhotoOrganizerAI.ViewModels.MainViewModel");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_242_MapView_ViewModel;
                    xamlMember.Setter = set_242_MapView_ViewModel;
                    break;
                case "PhotoOrganizerAI.Views.Tabs.MapView.PhotoMapWebViewElement":
                    var type_PhotoMapWebViewElement_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.Tabs.MapView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "PhotoMapWebViewElement", "Microsoft.UI.Xaml.Controls.WebView2");
                    xamlMember.Getter = get_243_MapView_PhotoMapWebViewElement;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Views.Tabs.FacesView.ViewModel":
                    var type_ViewModel_5_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.Tabs.FacesView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ViewModel", "PhotoOrganizerAI.ViewModels.MainViewModel");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_244_FacesView_ViewModel;
                    xamlMember.Setter = set_244_FacesView_ViewModel;
                    break;
                case "Microsoft.UI.Xaml.Controls.PersonPicture.ProfilePicture":
                    var type_ProfilePicture_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.PersonPicture");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ProfilePicture", "Microsoft.UI.Xaml.Media.ImageSource");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_245_PersonPicture_ProfilePicture;
                    xamlMember.Setter = set_245_PersonPicture_ProfilePicture;
                    break;
                case "Microsoft.UI.Xaml.Controls.PersonPicture.DisplayName":
                    var type_DisplayName_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.PersonPicture");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "DisplayName", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_246_PersonPicture_DisplayName;
                    xamlMember.Setter = set_246_PersonPicture_DisplayName;
                    break;
                case "Microsoft.UI.Xaml.Controls.PersonPicture.BadgeGlyph":
                    var type_BadgeGlyph_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.PersonPicture");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "BadgeGlyph", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_247_PersonPicture_BadgeGlyph;
                    xamlMember.Setter = set_247_PersonPicture_BadgeGlyph;
                    break;
                case "Microsoft.UI.Xaml.Controls.PersonPicture.BadgeImageSource":
                    var type_BadgeImageSource_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.PersonPicture");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "BadgeImageSource", "Microsoft.UI.Xaml.Media.ImageSource");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_248_PersonPicture_BadgeImageSource;
                    xamlMember.Setter = set_248_PersonPicture_BadgeImageSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.PersonPicture.BadgeNumber":
                    var type_BadgeNumber_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.PersonPicture");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "BadgeNumber", "Int32");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_249_PersonPicture_BadgeNumber;
                    xamlMember.Setter = set_249_PersonPicture_BadgeNumber;
                    break;
                case "Microsoft.UI.Xaml.Controls.PersonPicture.BadgeText":
                    var type_BadgeText_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.PersonPicture");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "BadgeText", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_250_PersonPicture_BadgeText;
                    xamlMember.Setter = set_250_PersonPicture_BadgeText;
                    break;
                case "Microsoft.UI.Xaml.Controls.PersonPicture.Contact":
                    var type_Contact_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.PersonPicture");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Contact", "Windows.ApplicationModel.Contacts.Contact");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_251_PersonPicture_Contact;
                    xamlMember.Setter = set_251_PersonPicture_Contact;
                    break;
                case "Microsoft.UI.Xaml.Controls.PersonPicture.Initials":
                    var type_Initials_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.PersonPicture");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Initials", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_252_PersonPicture_Initials;
                    xamlMember.Setter = set_252_PersonPicture_Initials;
                    break;
                case "Microsoft.UI.Xaml.Controls.PersonPicture.IsGroup":
                    var type_IsGroup_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.PersonPicture");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsGroup", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_253_PersonPicture_IsGroup;
                    xamlMember.Setter = set_253_PersonPicture_IsGroup;
                    break;
                case "Microsoft.UI.Xaml.Controls.PersonPicture.PreferSmallImage":
                    var type_PreferSmallImage_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.PersonPicture");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "PreferSmallImage", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_254_PersonPicture_PreferSmallImage;
                    xamlMember.Setter = set_254_PersonPicture_PreferSmallImage;
                    break;
                case "Microsoft.UI.Xaml.Controls.PersonPicture.TemplateSettings":
                    var type_TemplateSettings_3_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.PersonPicture");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.PersonPictureTemplateSettings");
                    xamlMember.Getter = get_255_PersonPicture_TemplateSettings;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Views.MainView.ViewModel":
                    var type_ViewModel_6_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.MainView");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ViewModel", "PhotoOrganizerAI.ViewModels.MainViewModel");
                    xamlMember.Getter = get_256_MainView_ViewModel;
                    xamlMember.Setter = set_256_MainView_ViewModel;
                    break;
                case "Microsoft.UI.Xaml.Media.MicaBackdrop.Kind":
                    var type_MicaBackdrop_Kind_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Media.MicaBackdrop");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Kind", "Microsoft.UI.Composition.SystemBackdrops.MicaKind");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_257_MicaBackdrop_Kind;
                    xamlMember.Setter = set_257_MicaBackdrop_Kind;
                    break;
                case "PhotoOrganizerAI.Views.MainWindow.ViewModel":
                    var type_ViewModel_7_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.MainWindow");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ViewModel", "PhotoOrganizerAI.ViewModels.MainViewModel");
                    xamlMember.Getter = get_258_MainWindow_ViewModel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.GradientStops":
                    var type_GradientStops_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "GradientStops", "Windows.Foundation.Collections.IObservableVector`1<Microsoft.UI.Xaml.Media.GradientStop>");
                    xamlMember.Getter = get_259_RadialGradientBrush_GradientStops;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.RadiusX":
                    var type_RadiusX_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "RadiusX", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_260_RadialGradientBrush_RadiusX;
                    xamlMember.Setter = set_260_RadialGradientBrush_RadiusX;
                    break;
                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.RadiusY":
                    var type_RadiusY_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "RadiusY", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_261_RadialGradientBrush_RadiusY;
                    xamlMember.Setter = set_261_RadialGradientBrush_RadiusY;
                    break;
                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.Center":
                    var type_Center_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Center", "Windows.Foundation.Point");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_262_RadialGradientBrush_Center;
                    xamlMember.Setter = set_262_RadialGradientBrush_Center;
                    break;
                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.GradientOrigin":
                    var type_GradientOrigin_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "GradientOrigin", "Windows.Foundation.Point");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_263_RadialGradientBrush_GradientOrigin;
                    xamlMember.Setter = set_263_RadialGradientBrush_GradientOrigin;
                    break;
                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.InterpolationSpace":
                    var type_InterpolationSpace_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "InterpolationSpace", "Microsoft.UI.Composition.CompositionColorSpace");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_264_RadialGradientBrush_InterpolationSpace;
                    xamlMember.Setter = set_264_RadialGradientBrush_InterpolationSpace;
                    break;
                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.MappingMode":
                    var type_MappingMode_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "MappingMode", "Microsoft.UI.Xaml.Media.BrushMappingMode");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_265_RadialGradientBrush_MappingMode;
                    xamlMember.Setter = set_265_RadialGradientBrush_MappingMode;
                    break;
                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.SpreadMethod":
                    var type_SpreadMethod_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "SpreadMethod", "Microsoft.UI.Xaml.Media.GradientSpreadMethod");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_266_RadialGradientBrush_SpreadMethod;
                    xamlMember.Setter = set_266_RadialGradientBrush_SpreadMethod;
                    break;
                case "PhotoOrganizerAI.Views.PhotoGridControl.ItemsSource":
                    var type_ItemsSource_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.PhotoGridControl");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ItemsSource", "System.Collections.IEnumerable");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_267_PhotoGridControl_ItemsSource;
                    xamlMember.Setter = set_267_PhotoGridControl_ItemsSource;
                    break;
                case "PhotoOrganizerAI.Views.PhotoGridControl.ViewModel":
                    var type_ViewModel_8_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.PhotoGridControl");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "ViewModel", "PhotoOrganizerAI.ViewModels.MainViewModel");
                    xamlMember.Getter = get_268_PhotoGridControl_ViewModel;
                    xamlMember.SetIsReadOnly();
                    break;
                case "PhotoOrganizerAI.Views.PhotoGridControl.Thumbnails":
                    var type_Thumbnails_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("PhotoOrganizerAI.Views.PhotoGridControl");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Thumbnails", "PhotoOrganizerAI.Services.ThumbnailService");
                    xamlMember.Getter = get_269_PhotoGridControl_Thumbnails;
                    xamlMember.Setter = set_269_PhotoGridControl_Thumbnails;
                    break;
                case "Microsoft.UI.Xaml.Controls.WebView2.CanGoBack":
                    var type_CanGoBack_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.WebView2");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "CanGoBack", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_270_WebView2_CanGoBack;
                    xamlMember.Setter = set_270_WebView2_CanGoBack;
                    break;
                case "Microsoft.UI.Xaml.Controls.WebView2.CanGoForward":
                    var type_CanGoForward_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.WebView2");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "CanGoForward", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_271_WebView2_CanGoForward;
                    xamlMember.Setter = set_271_WebView2_CanGoForward;
                    break;
                case "Microsoft.UI.Xaml.Controls.WebView2.CoreWebView2":
                    var type_CoreWebView2_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.WebView2");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "CoreWebView2", "Microsoft.Web.WebView2.Core.CoreWebView2");
                    xamlMember.Getter = get_272_WebView2_CoreWebView2;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.WebView2.DefaultBackgroundColor":
                    var type_DefaultBackgroundColor_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.WebView2");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "DefaultBackgroundColor", "Windows.UI.Color");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_273_WebView2_DefaultBackgroundColor;
                    xamlMember.Setter = set_273_WebView2_DefaultBackgroundColor;
                    break;
                case "Microsoft.UI.Xaml.Controls.WebView2.Source":
                    var type_Source_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.WebView2");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Source", "System.Uri");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_274_WebView2_Source;
                    xamlMember.Setter = set_274_WebView2_Source;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Children":
                    var type_Children_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Children", "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>");
                    xamlMember.Getter = get_275_TreeViewNode_Children;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Content":
                    var type_Content_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Content", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_276_TreeViewNode_Content;
                    xamlMember.Setter = set_276_TreeViewNode_Content;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Depth":
                    var type_Depth_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Depth", "Int32");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_277_TreeViewNode_Depth;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasChildren":
                    var type_HasChildren_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "HasChildren", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_278_TreeViewNode_HasChildren;
                    xamlMember.SetIsReadOnly();
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasUnrealizedChildren":
                    var type_HasUnrealizedChildren_0_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "HasUnrealizedChildren", "Boolean");
                    xamlMember.Getter = get_279_TreeViewNode_HasUnrealizedChildren;
                    xamlMember.Setter = set_279_TreeViewNode_HasUnrealizedChildren;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.IsExpanded":
                    var type_IsExpanded_2_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "IsExpanded", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_280_TreeViewNode_IsExpanded;
                    xamlMember.Setter = set_280_TreeViewNode_IsExpanded;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Parent":
                    var type_Parent_Type = (global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType)this.GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlMember(this, "Parent", "Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember.Getter = get_281_TreeViewNode_Parent;
                    xamlMember.SetIsReadOnly();
                    break;
            }
            return xamlMember;
        }
    }
}
