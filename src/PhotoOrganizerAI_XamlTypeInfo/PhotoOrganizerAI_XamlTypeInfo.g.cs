#pragma warning disable 1591

namespace PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        private Microsoft.UI.Xaml.Markup.IXamlType CreateXamlType(int typeIndex)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType type = null;
            global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType userType;
            string typeName = _typeNameTable[typeIndex];
            global::System.Type  userTypeType = _typeTable[typeIndex];

            switch (typeIndex)
            {
            case 0:// Microsoft.UI.Xaml.Controls.XamlControlsResources
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.ResourceDictionary"));
                userType.Activator = Activate_0_XamlControlsResources;
                userType.StaticInitializer = StaticInitializer_0_XamlControlsResources;
                userType.DictionaryAdd = MapAdd_0_XamlControlsResources;
                userType.AddMemberName("UseCompactResources");
                type = userType;
                break;


            case 1:// System.Object
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 2:// System.String
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 3:// System.Boolean
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 4:// PhotoOrganizerAI.Converters.IntGreaterThanZeroConverter
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.Activator = Activate_4_IntGreaterThanZeroConverter;
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_4_IntGreaterThanZeroConverter;
                type = userType;
                break;
            case 5:// PhotoOrganizerAI.Converters.IntEqualToZeroConverter
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.Activator = Activate_5_IntEqualToZeroConverter;
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_5_IntEqualToZeroConverter;
                type = userType;
                break;
            case 6:// PhotoOrganizerAI.Converters.BoolToVisibilityConverter
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.Activator = Activate_6_BoolToVisibilityConverter;
                userType.AddMemberName("Invert");
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_6_BoolToVisibilityConverter;
                type = userType;
                break;
            case 7:// PhotoOrganizerAI.Converters.NullToVisibilityConverter
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.Activator = Activate_7_NullToVisibilityConverter;
                userType.AddMemberName("Invert");
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_7_NullToVisibilityConverter;
                type = userType;
                break;
            case 8:// PhotoOrganizerAI.Converters.ScoreToColorBrushConverter
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.Activator = Activate_8_ScoreToColorBrushConverter;
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_8_ScoreToColorBrushConverter;
                type = userType;
                break;
            case 9:// PhotoOrganizerAI.Converters.StatusToColorBrushConverter
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.Activator = Activate_9_StatusToColorBrushConverter;
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_9_StatusToColorBrushConverter;
                type = userType;
                break;
            case 10:// PhotoOrganizerAI.Converters.SelectedBorderBrushConverter
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.Activator = Activate_10_SelectedBorderBrushConverter;
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_10_SelectedBorderBrushConverter;
                type = userType;
                break;
            case 11:// PhotoOrganizerAI.Converters.SelectedBorderThicknessConverter
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.Activator = Activate_11_SelectedBorderThicknessConverter;
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_11_SelectedBorderThicknessConverter;
                type = userType;
                break;
            case 12:// PhotoOrganizerAI.Converters.BoolToCheckGlyphConverter
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.Activator = Activate_12_BoolToCheckGlyphConverter;
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_12_BoolToCheckGlyphConverter;
                type = userType;
                break;
            case 13:// PhotoOrganizerAI.Converters.EqualToParamConverter
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.Activator = Activate_13_EqualToParamConverter;
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_13_EqualToParamConverter;
                type = userType;
                break;
            case 14:// PhotoOrganizerAI.Converters.OptionToTooltipConverter
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.Activator = Activate_14_OptionToTooltipConverter;
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_14_OptionToTooltipConverter;
                type = userType;
                break;
            case 15:// PhotoOrganizerAI.Converters.BoolToCollapseIconConverter
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.Activator = Activate_15_BoolToCollapseIconConverter;
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_15_BoolToCollapseIconConverter;
                type = userType;
                break;
            case 16:// PhotoOrganizerAI.Converters.BoolToOpacityConverter
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.Activator = Activate_16_BoolToOpacityConverter;
                userType.AddMemberName("Invert");
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_16_BoolToOpacityConverter;
                type = userType;
                break;
            case 17:// PhotoOrganizerAI.Converters.DateRangeSplitterConverter
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.Activator = Activate_17_DateRangeSplitterConverter;
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_17_DateRangeSplitterConverter;
                type = userType;
                break;
            case 18:// PhotoOrganizerAI.Converters.EmptyStringToVisibilityConverter
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.Activator = Activate_18_EmptyStringToVisibilityConverter;
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_18_EmptyStringToVisibilityConverter;
                type = userType;
                break;
            case 19:// PhotoOrganizerAI.Converters.ByteArrayToImageConverter
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.Activator = Activate_19_ByteArrayToImageConverter;
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_19_ByteArrayToImageConverter;
                type = userType;
                break;
            case 20:// PhotoOrganizerAI.Converters.FileToBitmapImageConverter
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.Activator = Activate_20_FileToBitmapImageConverter;
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_20_FileToBitmapImageConverter;
                type = userType;
                break;
            case 21:// Microsoft.UI.Xaml.Controls.NavigationView
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                userType.Activator = Activate_21_NavigationView;
                userType.StaticInitializer = StaticInitializer_21_NavigationView;
                userType.AddMemberName("PaneDisplayMode");
                userType.AddMemberName("IsBackButtonVisible");
                userType.AddMemberName("IsSettingsVisible");
                userType.AddMemberName("MenuItems");
                userType.AddMemberName("AlwaysShowHeader");
                userType.AddMemberName("AutoSuggestBox");
                userType.AddMemberName("CompactModeThresholdWidth");
                userType.AddMemberName("CompactPaneLength");
                userType.AddMemberName("ContentOverlay");
                userType.AddMemberName("DisplayMode");
                userType.AddMemberName("ExpandedModeThresholdWidth");
                userType.AddMemberName("FooterMenuItems");
                userType.AddMemberName("FooterMenuItemsSource");
                userType.AddMemberName("Header");
                userType.AddMemberName("HeaderTemplate");
                userType.AddMemberName("IsBackEnabled");
                userType.AddMemberName("IsPaneOpen");
                userType.AddMemberName("IsPaneToggleButtonVisible");
                userType.AddMemberName("IsPaneVisible");
                userType.AddMemberName("IsTitleBarAutoPaddingEnabled");
                userType.AddMemberName("MenuItemContainerStyle");
                userType.AddMemberName("MenuItemContainerStyleSelector");
                userType.AddMemberName("MenuItemTemplate");
                userType.AddMemberName("MenuItemTemplateSelector");
                userType.AddMemberName("MenuItemsSource");
                userType.AddMemberName("OpenPaneLength");
                userType.AddMemberName("OverflowLabelMode");
                userType.AddMemberName("PaneCustomContent");
                userType.AddMemberName("PaneFooter");
                userType.AddMemberName("PaneHeader");
                userType.AddMemberName("PaneTitle");
                userType.AddMemberName("PaneToggleButtonStyle");
                userType.AddMemberName("SelectedItem");
                userType.AddMemberName("SelectionFollowsFocus");
                userType.AddMemberName("SettingsItem");
                userType.AddMemberName("ShoulderNavigationEnabled");
                userType.AddMemberName("TemplateSettings");
                type = userType;
                break;
            case 22:// Microsoft.UI.Xaml.Controls.ContentControl
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 23:// Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("System.Enum"));
                userType.StaticInitializer = StaticInitializer_23_NavigationViewPaneDisplayMode;
                userType.AddEnumValue("Auto",(Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Auto));
                userType.AddEnumValue("Left",(Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Left));
                userType.AddEnumValue("Top",(Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Top));
                userType.AddEnumValue("LeftCompact",(Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.LeftCompact));
                userType.AddEnumValue("LeftMinimal",(Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.LeftMinimal));
                type = userType;
                break;
            case 24:// System.Enum
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("System.ValueType"));
                userType.StaticInitializer = StaticInitializer_24_Enum;
                type = userType;
                break;
            case 25:// System.ValueType
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.StaticInitializer = StaticInitializer_25_ValueType;
                type = userType;
                break;
            case 26:// Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("System.Enum"));
                userType.StaticInitializer = StaticInitializer_26_NavigationViewBackButtonVisible;
                userType.AddEnumValue("Collapsed",(Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Collapsed));
                userType.AddEnumValue("Visible",(Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Visible));
                userType.AddEnumValue("Auto",(Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Auto));
                type = userType;
                break;
            case 27:// System.Collections.Generic.IList`1<Object>
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, null);
                userType.SetIsReturnTypeStub();;
                userType.StaticInitializer = StaticInitializer_27_IList;
                userType.CollectionAdd = VectorAdd_27_IList;
                type = userType;
                break;
            case 28:// Microsoft.UI.Xaml.Interop.TypeName
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 29:// Microsoft.UI.Xaml.DependencyProperty
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 30:// Microsoft.UI.Xaml.UIElement
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 31:// Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("System.Enum"));
                userType.StaticInitializer = StaticInitializer_31_NavigationViewDisplayMode;
                userType.AddEnumValue("Minimal",(Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Minimal));
                userType.AddEnumValue("Compact",(Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Compact));
                userType.AddEnumValue("Expanded",(Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Expanded));
                type = userType;
                break;
            case 32:// Microsoft.UI.Xaml.Controls.MenuFlyout
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 33:// Microsoft.UI.Xaml.Controls.IconElement
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 34:// Microsoft.UI.Xaml.Controls.AutoSuggestBox
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 35:// Microsoft.UI.Xaml.Style
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 36:// Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("System.Enum"));
                userType.StaticInitializer = StaticInitializer_36_NavigationViewOverflowLabelMode;
                userType.AddEnumValue("MoreLabel",(Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode.MoreLabel));
                userType.AddEnumValue("NoLabel",(Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode.NoLabel));
                type = userType;
                break;
            case 37:// Microsoft.UI.Xaml.Controls.UIElementCollection
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 38:// Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("System.Enum"));
                userType.StaticInitializer = StaticInitializer_38_NavigationViewSelectionFollowsFocus;
                userType.AddEnumValue("Disabled",(Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus.Disabled));
                userType.AddEnumValue("Enabled",(Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus.Enabled));
                type = userType;
                break;
            case 39:// Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("System.Enum"));
                userType.StaticInitializer = StaticInitializer_39_NavigationViewShoulderNavigationEnabled;
                userType.AddEnumValue("WhenSelectionFollowsFocus",(Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.WhenSelectionFollowsFocus));
                userType.AddEnumValue("Always",(Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.Always));
                userType.AddEnumValue("Never",(Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.Never));
                type = userType;
                break;
            case 40:// Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                userType.SetIsReturnTypeStub();;
                userType.StaticInitializer = StaticInitializer_40_NavigationViewTemplateSettings;
                type = userType;
                break;
            case 41:// Microsoft.UI.Xaml.Controls.Control
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 42:// Microsoft.UI.Xaml.Controls.NavigationViewItem
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItemBase"));
                userType.Activator = Activate_42_NavigationViewItem;
                userType.AddMemberName("Icon");
                userType.AddMemberName("CompactPaneLength");
                userType.AddMemberName("HasUnrealizedChildren");
                userType.AddMemberName("InfoBadge");
                userType.AddMemberName("IsChildSelected");
                userType.AddMemberName("IsExpanded");
                userType.AddMemberName("MenuItems");
                userType.AddMemberName("MenuItemsSource");
                userType.AddMemberName("SelectsOnInvoked");
                userType.StaticInitializer = StaticInitializer_42_NavigationViewItem;
                type = userType;
                break;
            case 43:// Microsoft.UI.Xaml.Controls.NavigationViewItemBase
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                userType.AddMemberName("IsSelected");
                userType.StaticInitializer = StaticInitializer_43_NavigationViewItemBase;
                type = userType;
                break;
            case 44:// Microsoft.UI.Xaml.DataTemplate
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 45:// Microsoft.UI.Xaml.Controls.InfoBadge
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                userType.SetIsReturnTypeStub();;
                userType.StaticInitializer = StaticInitializer_45_InfoBadge;
                type = userType;
                break;
            case 46:// Microsoft.UI.Xaml.FrameworkElement
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 47:// PhotoOrganizerAI.Views.SettingsDialog
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog"));
                userType.AddMemberName("ViewModel");
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_47_SettingsDialog;
                type = userType;
                break;
            case 48:// Microsoft.UI.Xaml.Controls.IconSource
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 49:// PhotoOrganizerAI.ViewModels.MainViewModel
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                userType.SetIsReturnTypeStub();;
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_49_MainViewModel;
                type = userType;
                break;
            case 50:// CommunityToolkit.Mvvm.ComponentModel.ObservableObject
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.StaticInitializer = StaticInitializer_50_ObservableObject;
                type = userType;
                break;
            case 51:// Microsoft.UI.Xaml.CornerRadius
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("System.ValueType"));
                userType.AddMemberName("TopLeft");
                userType.AddMemberName("TopRight");
                userType.AddMemberName("BottomRight");
                userType.AddMemberName("BottomLeft");
                userType.StaticInitializer = StaticInitializer_51_CornerRadius;
                type = userType;
                break;
            case 52:// Microsoft.UI.Xaml.Controls.ProgressRing
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                userType.Activator = Activate_52_ProgressRing;
                userType.AddMemberName("IsActive");
                userType.AddMemberName("IsIndeterminate");
                userType.AddMemberName("Maximum");
                userType.AddMemberName("Minimum");
                userType.AddMemberName("TemplateSettings");
                userType.AddMemberName("Value");
                userType.StaticInitializer = StaticInitializer_52_ProgressRing;
                type = userType;
                break;
            case 53:// Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                userType.SetIsReturnTypeStub();;
                userType.StaticInitializer = StaticInitializer_53_ProgressRingTemplateSettings;
                type = userType;
                break;
            case 54:// Microsoft.UI.Xaml.Controls.ProgressBar
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Primitives.RangeBase"));
                userType.Activator = Activate_54_ProgressBar;
                userType.AddMemberName("IsIndeterminate");
                userType.AddMemberName("ShowError");
                userType.AddMemberName("ShowPaused");
                userType.AddMemberName("TemplateSettings");
                userType.StaticInitializer = StaticInitializer_54_ProgressBar;
                type = userType;
                break;
            case 55:// Microsoft.UI.Xaml.Controls.Primitives.RangeBase
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 56:// Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                userType.SetIsReturnTypeStub();;
                userType.StaticInitializer = StaticInitializer_56_ProgressBarTemplateSettings;
                type = userType;
                break;
            case 57:// Microsoft.UI.Xaml.Controls.Expander
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                userType.Activator = Activate_57_Expander;
                userType.AddMemberName("IsExpanded");
                userType.AddMemberName("Header");
                userType.AddMemberName("ExpandDirection");
                userType.AddMemberName("HeaderTemplate");
                userType.AddMemberName("HeaderTemplateSelector");
                userType.AddMemberName("TemplateSettings");
                userType.StaticInitializer = StaticInitializer_57_Expander;
                type = userType;
                break;
            case 58:// Microsoft.UI.Xaml.Controls.ExpandDirection
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("System.Enum"));
                userType.StaticInitializer = StaticInitializer_58_ExpandDirection;
                userType.AddEnumValue("Down",(Microsoft.UI.Xaml.Controls.ExpandDirection.Down));
                userType.AddEnumValue("Up",(Microsoft.UI.Xaml.Controls.ExpandDirection.Up));
                type = userType;
                break;
            case 59:// Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                userType.SetIsReturnTypeStub();;
                userType.StaticInitializer = StaticInitializer_59_ExpanderTemplateSettings;
                type = userType;
                break;
            case 60:// PhotoOrganizerAI.Views.AboutDialog
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog"));
                userType.AddMemberName("AppVersion");
                userType.AddMemberName("BuildDate");
                userType.AddMemberName("ProfileName");
                userType.AddMemberName("ProfileEmail");
                userType.AddMemberName("SubscriptionStatus");
                userType.AddMemberName("AllLicenses");
                userType.AddMemberName("LicensesExpanderHeader");
                userType.AddMemberName("HardwareClassification");
                userType.AddMemberName("HardwareSpecs");
                userType.AddMemberName("FaceDetectionEnabled");
                userType.AddMemberName("FaceDetectionDisabled");
                userType.AddMemberName("FaceThreshold");
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_60_AboutDialog;
                type = userType;
                break;
            case 61:// System.Collections.Generic.IReadOnlyList`1<System.Int32>
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, null);
                userType.SetIsReturnTypeStub();;
                userType.StaticInitializer = StaticInitializer_61_IReadOnlyList;
                type = userType;
                break;
            case 62:// Microsoft.UI.Xaml.Controls.UserControl
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 63:// PhotoOrganizerAI.Views.AlbumSelectionDialog
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog"));
                userType.AddMemberName("FilteredAlbums");
                userType.AddMemberName("SelectedAlbums");
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_63_AlbumSelectionDialog;
                type = userType;
                break;
            case 64:// System.Collections.ObjectModel.ObservableCollection`1<PhotoOrganizerAI.Models.EventAlbum>
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<PhotoOrganizerAI.Models.EventAlbum>"));
                userType.SetIsReturnTypeStub();;
                userType.StaticInitializer = StaticInitializer_64_ObservableCollection;
                userType.CollectionAdd = VectorAdd_64_ObservableCollection;
                type = userType;
                break;
            case 65:// System.Collections.ObjectModel.Collection`1<PhotoOrganizerAI.Models.EventAlbum>
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.Activator = Activate_65_Collection;
                userType.StaticInitializer = StaticInitializer_65_Collection;
                userType.CollectionAdd = VectorAdd_65_Collection;
                type = userType;
                break;
            case 66:// PhotoOrganizerAI.Models.EventAlbum
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                userType.Activator = Activate_66_EventAlbum;
                userType.AddMemberName("Id");
                userType.AddMemberName("AlbumGuid");
                userType.AddMemberName("Name");
                userType.AddMemberName("IsCheckedForMerge");
                userType.AddMemberName("GridItemSize");
                userType.AddMemberName("GridImageSize");
                userType.AddMemberName("CachedPhotosJson");
                userType.AddMemberName("Photos");
                userType.AddMemberName("SubAlbums");
                userType.AddMemberName("CentroidLatitude");
                userType.AddMemberName("CentroidLongitude");
                userType.AddMemberName("GeoFenceRadiusMeters");
                userType.AddMemberName("DominantLocationName");
                userType.AddMemberName("ClusterEventName");
                userType.AddMemberName("IsSpatiotemporalEvent");
                userType.AddMemberName("GeoFenceSummaryText");
                userType.AddMemberName("DateRangeText");
                userType.AddMemberName("DestinationFolderPath");
                userType.AddMemberName("TotalPhotosCount");
                userType.AddMemberName("PhotoCountText");
                userType.AddMemberName("IsExpanded");
                userType.AddMemberName("IsRenaming");
                userType.AddMemberName("IsExpandedAndNoSubAlbums");
                userType.AddMemberName("IsExpandedAndHasSubAlbums");
                userType.AddMemberName("CurrentPage");
                userType.AddMemberName("PageSize");
                userType.AddMemberName("TotalPages");
                userType.AddMemberName("HasPagination");
                userType.AddMemberName("HasPrevPage");
                userType.AddMemberName("HasNextPage");
                userType.AddMemberName("PageText");
                userType.AddMemberName("DisplayedPhotos");
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_66_EventAlbum;
                type = userType;
                break;
            case 67:
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 68:// System.Guid
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 69:// System.Collections.ObjectModel.ObservableCollection`1<PhotoOrganizerAI.Models.PhotoScore>
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<PhotoOrganizerAI.Models.PhotoScore>"));
                userType.SetIsReturnTypeStub();;
                userType.StaticInitializer = StaticInitializer_69_ObservableCollection;
                userType.CollectionAdd = VectorAdd_69_ObservableCollection;
                type = userType;
                break;
            case 70:// System.Collections.ObjectModel.Collection`1<PhotoOrganizerAI.Models.PhotoScore>
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.Activator = Activate_70_Collection;
                userType.StaticInitializer = StaticInitializer_70_Collection;
                userType.CollectionAdd = VectorAdd_70_Collection;
                type = userType;
                break;
            case 71:// PhotoOrganizerAI.Models.PhotoScore
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                userType.Activator = Activate_71_PhotoScore;
                userType.AddMemberName("FilePath");
                userType.AddMemberName("FileName");
                userType.AddMemberName("FolderPath");
                userType.AddMemberName("FileSizeBytes");
                userType.AddMemberName("OverallScore");
                userType.AddMemberName("SharpnessScore");
                userType.AddMemberName("FocusScore");
                userType.AddMemberName("ExposureScore");
                userType.AddMemberName("CompositionScore");
                userType.AddMemberName("FaceQualityScore");
                userType.AddMemberName("EyeOpenScore");
                userType.AddMemberName("SmileScore");
                userType.AddMemberName("HasFaces");
                userType.AddMemberName("FaceCount");
                userType.AddMemberName("HasRedEye");
                userType.AddMemberName("Status");
                userType.AddMemberName("CameraMake");
                userType.AddMemberName("CameraModel");
                userType.AddMemberName("Aperture");
                userType.AddMemberName("FocalLength");
                userType.AddMemberName("ShutterSpeed");
                userType.AddMemberName("ISO");
                userType.AddMemberName("Latitude");
                userType.AddMemberName("Longitude");
                userType.AddMemberName("LocationName");
                userType.AddMemberName("IsActive");
                userType.AddMemberName("Tags");
                userType.AddMemberName("LocationLink");
                userType.AddMemberName("HasLocation");
                userType.AddMemberName("HasExif");
                userType.AddMemberName("IsSelected");
                userType.AddMemberName("IsAlbumSelected");
                userType.AddMemberName("Thumbnail");
                userType.AddMemberName("ThumbnailLoaded");
                userType.AddMemberName("GeneratedThumbnailBytes");
                userType.AddMemberName("CurrentThumbnailSize");
                userType.AddMemberName("HasThumbnailRef");
                userType.AddMemberName("IsThumbnailLoading");
                userType.AddMemberName("IsDeleted");
                userType.AddMemberName("HasCutFaces");
                userType.AddMemberName("IsUserKeep");
                userType.AddMemberName("IsLowResolution");
                userType.AddMemberName("IsGrainy");
                userType.AddMemberName("PostureCategory");
                userType.AddMemberName("AngleQualityScore");
                userType.AddMemberName("PoseRollAngle");
                userType.AddMemberName("PoseYawRatio");
                userType.AddMemberName("PosePitchRatio");
                userType.AddMemberName("ExtractedFaces");
                userType.AddMemberName("SceneType");
                userType.AddMemberName("IsHovered");
                userType.AddMemberName("PointerCenter");
                userType.AddMemberName("DuplicateFoldersPath");
                userType.AddMemberName("DuplicateFoldersPathDisplay");
                userType.AddMemberName("DisplaySceneLabel");
                userType.AddMemberName("DetectedSubject");
                userType.AddMemberName("CheckboxVisible");
                userType.AddMemberName("AlbumCheckboxVisible");
                userType.AddMemberName("DuplicateGroupId");
                userType.AddMemberName("IsBestInGroup");
                userType.AddMemberName("HasDuplicateGroup");
                userType.AddMemberName("IsBestInDuplicateGroup");
                userType.AddMemberName("IsBadDuplicate");
                userType.AddMemberName("IsSimilarInDuplicateGroup");
                userType.AddMemberName("DuplicateRoleBadge");
                userType.AddMemberName("DuplicateRecommendation");
                userType.AddMemberName("SimilarPhotoPaths");
                userType.AddMemberName("GridImageSize");
                userType.AddMemberName("GridItemSize");
                userType.AddMemberName("ScorePercent");
                userType.AddMemberName("SharpnessPercent");
                userType.AddMemberName("ExposurePercent");
                userType.AddMemberName("CompositionPercent");
                userType.AddMemberName("FocusPercent");
                userType.AddMemberName("PhotoValueScore");
                userType.AddMemberName("PhotoValuePercent");
                userType.AddMemberName("PortraitAttributesSummary");
                userType.AddMemberName("SceneLabel");
                userType.AddMemberName("PerceptualHash");
                userType.AddMemberName("AverageHash");
                userType.AddMemberName("DateTaken");
                userType.AddMemberName("LastModifiedUtc");
                userType.AddMemberName("Width");
                userType.AddMemberName("Height");
                userType.AddMemberName("Resolution");
                userType.AddMemberName("FileSizeMB");
                userType.AddMemberName("StatusLabel");
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_71_PhotoScore;
                type = userType;
                break;
            case 72:// PhotoOrganizerAI.Models.PhotoStatus
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("System.Enum"));
                userType.StaticInitializer = StaticInitializer_72_PhotoStatus;
                userType.AddEnumValue("Keep",(PhotoOrganizerAI.Models.PhotoStatus.Keep));
                userType.AddEnumValue("Review",(PhotoOrganizerAI.Models.PhotoStatus.Review));
                userType.AddEnumValue("Blurry",(PhotoOrganizerAI.Models.PhotoStatus.Blurry));
                userType.AddEnumValue("PoorFocus",(PhotoOrganizerAI.Models.PhotoStatus.PoorFocus));
                userType.AddEnumValue("ClosedEyes",(PhotoOrganizerAI.Models.PhotoStatus.ClosedEyes));
                userType.AddEnumValue("Duplicate",(PhotoOrganizerAI.Models.PhotoStatus.Duplicate));
                userType.AddEnumValue("Similar",(PhotoOrganizerAI.Models.PhotoStatus.Similar));
                userType.SetIsLocalType();;
                type = userType;
                break;
            case 73:// System.Nullable<System.Int32>
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("System.ValueType"));
                userType.SetBoxedType(GetXamlTypeByName("Int32"));
                userType.BoxInstance = userType.BoxType<int>;
                userType.SetIsReturnTypeStub();;
                userType.StaticInitializer = StaticInitializer_73_Nullable;
                type = userType;
                break;
            case 74:// System.Nullable<System.Double>
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("System.ValueType"));
                userType.SetBoxedType(GetXamlTypeByName("Double"));
                userType.BoxInstance = userType.BoxType<double>;
                userType.SetIsReturnTypeStub();;
                userType.StaticInitializer = StaticInitializer_74_Nullable;
                type = userType;
                break;
            case 75:// System.Collections.ObjectModel.ObservableCollection`1<System.String>
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<String>"));
                userType.SetIsReturnTypeStub();;
                userType.StaticInitializer = StaticInitializer_75_ObservableCollection;
                userType.CollectionAdd = VectorAdd_75_ObservableCollection;
                type = userType;
                break;
            case 76:// System.Collections.ObjectModel.Collection`1<System.String>
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.Activator = Activate_76_Collection;
                userType.StaticInitializer = StaticInitializer_76_Collection;
                userType.CollectionAdd = VectorAdd_76_Collection;
                type = userType;
                break;
            case 77:// System.String[]
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 78:// System.Byte[]
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("System.Array"));
                userType.SetIsReturnTypeStub();;
                type = userType;
                break;
            case 79:// System.Array
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.StaticInitializer = StaticInitializer_79_Array;
                type = userType;
                break;
            case 80:// System.Byte
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("System.ValueType"));
                userType.StaticInitializer = StaticInitializer_80_Byte;
                type = userType;
                break;
            case 81:// System.Collections.Generic.List`1<System.String>
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.SetIsReturnTypeStub();;
                userType.StaticInitializer = StaticInitializer_81_List;
                userType.CollectionAdd = VectorAdd_81_List;
                type = userType;
                break;
            case 82:// PhotoOrganizerAI.Models.DetectedFace
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                userType.Activator = Activate_82_DetectedFace;
                userType.AddMemberName("Id");
                userType.AddMemberName("IdentityId");
                userType.AddMemberName("PhotoPath");
                userType.AddMemberName("IsSelectedForMerge");
                userType.AddMemberName("IsSelected");
                userType.AddMemberName("IsActive");
                userType.AddMemberName("EmotionLabel");
                userType.AddMemberName("AgeGroup");
                userType.AddMemberName("IsOutlier");
                userType.AddMemberName("OutlierReason");
                userType.AddMemberName("BoundingBox");
                userType.AddMemberName("Embedding");
                userType.AddMemberName("FaceCropBytes");
                userType.AddMemberName("ImageWidth");
                userType.AddMemberName("ImageHeight");
                userType.AddMemberName("QualityScore");
                userType.AddMemberName("RollAngle");
                userType.AddMemberName("YawRatio");
                userType.AddMemberName("PitchRatio");
                userType.AddMemberName("PostureCategory");
                userType.AddMemberName("AngleScore");
                userType.AddMemberName("FileName");
                userType.AddMemberName("QualityPercent");
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_82_DetectedFace;
                type = userType;
                break;
            case 83:// Windows.Foundation.Rect
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("System.ValueType"));
                userType.SetIsReturnTypeStub();;
                userType.StaticInitializer = StaticInitializer_83_Rect;
                type = userType;
                break;
            case 84:// PhotoOrganizerAI.Models.SceneType
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("System.Enum"));
                userType.StaticInitializer = StaticInitializer_84_SceneType;
                userType.AddEnumValue("None",(PhotoOrganizerAI.Models.SceneType.None));
                userType.AddEnumValue("Document",(PhotoOrganizerAI.Models.SceneType.Document));
                userType.AddEnumValue("Mountain",(PhotoOrganizerAI.Models.SceneType.Mountain));
                userType.AddEnumValue("Water",(PhotoOrganizerAI.Models.SceneType.Water));
                userType.AddEnumValue("Rain",(PhotoOrganizerAI.Models.SceneType.Rain));
                userType.SetIsLocalType();;
                type = userType;
                break;
            case 85:// Windows.Foundation.Point
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 86:// System.Collections.Generic.List`1<System.Single>
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.SetIsReturnTypeStub();;
                userType.StaticInitializer = StaticInitializer_86_List;
                userType.CollectionAdd = VectorAdd_86_List;
                type = userType;
                break;
            case 87:// System.Single
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 88:// System.DateTime
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("System.ValueType"));
                userType.SetIsReturnTypeStub();;
                userType.StaticInitializer = StaticInitializer_88_DateTime;
                type = userType;
                break;
            case 89:// System.Collections.Generic.List`1<System.Int32>
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.SetIsReturnTypeStub();;
                userType.StaticInitializer = StaticInitializer_89_List;
                userType.CollectionAdd = VectorAdd_89_List;
                type = userType;
                break;
            case 90:// Microsoft.UI.Xaml.Thickness
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("System.ValueType"));
                userType.AddMemberName("Left");
                userType.AddMemberName("Top");
                userType.AddMemberName("Right");
                userType.AddMemberName("Bottom");
                userType.StaticInitializer = StaticInitializer_90_Thickness;
                type = userType;
                break;
            case 91:// PhotoOrganizerAI.AuditDuplicatesDialog
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog"));
                userType.AddMemberName("ViewModel");
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_91_AuditDuplicatesDialog;
                type = userType;
                break;
            case 92:// PhotoOrganizerAI.Views.SidebarPanel
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_92_SidebarPanel;
                userType.AddMemberName("ViewModel");
                userType.AddMemberName("ThemeComboBoxElement");
                userType.AddMemberName("PinSidebarButtonElement");
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_92_SidebarPanel;
                type = userType;
                break;
            case 93:// Microsoft.UI.Xaml.Controls.MenuFlyoutItemBase
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 94:// Microsoft.UI.Xaml.DependencyObject
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 95:// Microsoft.UI.Xaml.Media.Brush
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 96:// PhotoOrganizerAI.Views.CullerView
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_96_CullerView;
                userType.AddMemberName("ViewModel");
                userType.AddMemberName("LeftGridColumnElement");
                userType.AddMemberName("MainGridWorkspaceElement");
                userType.AddMemberName("PhotoGridElement");
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_96_CullerView;
                type = userType;
                break;
            case 97:// Microsoft.UI.Xaml.Controls.ColumnDefinition
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 98:// PhotoOrganizerAI.Views.PhotoGridControl
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_98_PhotoGridControl;
                userType.AddMemberName("ItemsSource");
                userType.AddMemberName("ViewModel");
                userType.AddMemberName("Thumbnails");
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_98_PhotoGridControl;
                type = userType;
                break;
            case 99:// PhotoOrganizerAI.Views.AlbumsView
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_99_AlbumsView;
                userType.AddMemberName("ViewModel");
                userType.AddMemberName("AlbumsListViewElement");
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_99_AlbumsView;
                type = userType;
                break;
            case 100:// Microsoft.UI.Xaml.Controls.ListView
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 101:// PhotoOrganizerAI.Views.MapView
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_101_MapView;
                userType.AddMemberName("ViewModel");
                userType.AddMemberName("PhotoMapWebViewElement");
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_101_MapView;
                type = userType;
                break;
            case 102:// Microsoft.UI.Xaml.Controls.WebView2
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.FrameworkElement"));
                userType.Activator = Activate_102_WebView2;
                userType.AddMemberName("CanGoBack");
                userType.AddMemberName("CanGoForward");
                userType.AddMemberName("CoreWebView2");
                userType.AddMemberName("DefaultBackgroundColor");
                userType.AddMemberName("Source");
                userType.StaticInitializer = StaticInitializer_102_WebView2;
                type = userType;
                break;
            case 103:// Microsoft.UI.Xaml.Controls.Grid
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 104:// PhotoOrganizerAI.Views.FacesView
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_104_FacesView;
                userType.AddMemberName("ViewModel");
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_104_FacesView;
                type = userType;
                break;
            case 105:// Microsoft.UI.Xaml.Input.ICommand
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 106:// PhotoOrganizerAI.Views.DropDownButton
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Button"));
                userType.Activator = Activate_106_DropDownButton;
                userType.StaticInitializer = StaticInitializer_106_DropDownButton;
                type = userType;
                break;
            case 107:
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 108:// Microsoft.UI.Xaml.Controls.PersonPicture
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                userType.Activator = Activate_108_PersonPicture;
                userType.AddMemberName("ProfilePicture");
                userType.AddMemberName("DisplayName");
                userType.AddMemberName("BadgeGlyph");
                userType.AddMemberName("BadgeImageSource");
                userType.AddMemberName("BadgeNumber");
                userType.AddMemberName("BadgeText");
                userType.AddMemberName("Contact");
                userType.AddMemberName("Initials");
                userType.AddMemberName("IsGroup");
                userType.AddMemberName("PreferSmallImage");
                userType.AddMemberName("TemplateSettings");
                userType.StaticInitializer = StaticInitializer_108_PersonPicture;
                type = userType;
                break;
            case 109:// Microsoft.UI.Xaml.Media.ImageSource
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 110:// Windows.ApplicationModel.Contacts.Contact
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.SetIsReturnTypeStub();;
                userType.StaticInitializer = StaticInitializer_110_Contact;
                type = userType;
                break;
            case 111:// Microsoft.UI.Xaml.Controls.PersonPictureTemplateSettings
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                userType.SetIsReturnTypeStub();;
                userType.StaticInitializer = StaticInitializer_111_PersonPictureTemplateSettings;
                type = userType;
                break;
            case 112:// PhotoOrganizerAI.Views.MainView
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                userType.Activator = Activate_112_MainView;
                userType.AddMemberName("ViewModel");
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_112_MainView;
                type = userType;
                break;
            case 113:// Microsoft.UI.Xaml.Media.MicaBackdrop
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.Media.SystemBackdrop"));
                userType.Activator = Activate_113_MicaBackdrop;
                userType.AddMemberName("Kind");
                userType.StaticInitializer = StaticInitializer_113_MicaBackdrop;
                type = userType;
                break;
            case 114:// Microsoft.UI.Xaml.Window
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 115:// Microsoft.UI.Composition.SystemBackdrops.MicaKind
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("System.Enum"));
                userType.StaticInitializer = StaticInitializer_115_MicaKind;
                userType.AddEnumValue("Base",(global::Microsoft.UI.Composition.SystemBackdrops.MicaKind.Base));
                userType.AddEnumValue("BaseAlt",(global::Microsoft.UI.Composition.SystemBackdrops.MicaKind.BaseAlt));
                type = userType;
                break;
            case 116:// PhotoOrganizerAI.Views.MainWindow
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                userType.Activator = Activate_116_MainWindow;
                userType.AddMemberName("ViewModel");
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_116_MainWindow;
                type = userType;
                break;
            case 117:// Microsoft.UI.Xaml.Controls.Panel
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 118:
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 119:// Microsoft.UI.Xaml.Media.RadialGradientBrush
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.Media.XamlCompositionBrushBase"));
                userType.Activator = Activate_119_RadialGradientBrush;
                userType.SetContentPropertyName("Microsoft.UI.Xaml.Media.RadialGradientBrush.GradientStops");
                userType.AddMemberName("GradientStops");
                userType.AddMemberName("RadiusX");
                userType.AddMemberName("RadiusY");
                userType.AddMemberName("Center");
                userType.AddMemberName("GradientOrigin");
                userType.AddMemberName("InterpolationSpace");
                userType.AddMemberName("MappingMode");
                userType.AddMemberName("SpreadMethod");
                userType.StaticInitializer = StaticInitializer_119_RadialGradientBrush;
                type = userType;
                break;
            case 120:// Microsoft.UI.Xaml.Media.XamlCompositionBrushBase
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 121:// Windows.Foundation.Collections.IObservableVector`1<Microsoft.UI.Xaml.Media.GradientStop>
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, null);
                userType.SetIsReturnTypeStub();;
                userType.StaticInitializer = StaticInitializer_121_IObservableVector;
                userType.CollectionAdd = VectorAdd_121_IObservableVector;
                type = userType;
                break;
            case 122:// Microsoft.UI.Xaml.Media.GradientStop
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 123:// Microsoft.UI.Composition.CompositionColorSpace
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("System.Enum"));
                userType.StaticInitializer = StaticInitializer_123_CompositionColorSpace;
                userType.AddEnumValue("Auto",(global::Microsoft.UI.Composition.CompositionColorSpace.Auto));
                userType.AddEnumValue("Hsl",(global::Microsoft.UI.Composition.CompositionColorSpace.Hsl));
                userType.AddEnumValue("Rgb",(global::Microsoft.UI.Composition.CompositionColorSpace.Rgb));
                userType.AddEnumValue("HslLinear",(global::Microsoft.UI.Composition.CompositionColorSpace.HslLinear));
                userType.AddEnumValue("RgbLinear",(global::Microsoft.UI.Composition.CompositionColorSpace.RgbLinear));
                type = userType;
                break;
            case 124:// Microsoft.UI.Composition.CompositionMappingMode
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 125:// Microsoft.UI.Xaml.Controls.Primitives.GeneratorPosition
                type = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlSystemBaseType(typeName, userTypeType);
                break;
            case 126:// System.Collections.IEnumerable
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, null);
                userType.SetIsReturnTypeStub();;
                userType.StaticInitializer = StaticInitializer_126_IEnumerable;
                type = userType;
                break;
            case 127:// PhotoOrganizerAI.Services.ThumbnailService
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.SetIsReturnTypeStub();;
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_127_ThumbnailService;
                type = userType;
                break;
            case 128:// PhotoOrganizerAI.Views.SplashWindow
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                userType.Activator = Activate_128_SplashWindow;
                userType.SetIsLocalType();;
                userType.StaticInitializer = StaticInitializer_128_SplashWindow;
                type = userType;
                break;
            case 129:// Microsoft.Web.WebView2.Core.CoreWebView2
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.SetIsReturnTypeStub();;
                userType.StaticInitializer = StaticInitializer_129_CoreWebView2;
                type = userType;
                break;
            case 130:// Windows.UI.Color
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("System.ValueType"));
                userType.SetIsReturnTypeStub();;
                userType.StaticInitializer = StaticInitializer_130_Color;
                type = userType;
                break;
            case 131:// System.Uri
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Object"));
                userType.SetIsReturnTypeStub();;
                userType.StaticInitializer = StaticInitializer_131_Uri;
                type = userType;
                break;
            case 132:// Microsoft.UI.Xaml.Controls.TreeViewNode
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                userType.Activator = Activate_132_TreeViewNode;
                userType.AddMemberName("Children");
                userType.AddMemberName("Content");
                userType.AddMemberName("Depth");
                userType.AddMemberName("HasChildren");
                userType.AddMemberName("HasUnrealizedChildren");
                userType.AddMemberName("IsExpanded");
                userType.AddMemberName("Parent");
                userType.SetIsBindable();;
                userType.StaticInitializer = StaticInitializer_132_TreeViewNode;
                type = userType;
                break;
            case 133:// System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>
                userType = new global::PhotoOrganizerAI.PhotoOrganizerAI_XamlTypeInfo.XamlUserType(this, typeName, userTypeType, null);
                userType.SetIsReturnTypeStub();;
                userType.StaticInitializer = StaticInitializer_133_IList;
                userType.CollectionAdd = VectorAdd_133_IList;
                type = userType;
                break;
            }
            return type;
        }
    }
}

#pragma warning restore 1591
