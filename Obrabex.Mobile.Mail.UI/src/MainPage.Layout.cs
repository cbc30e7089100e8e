/*
 * Builds the page's content in code. A popover flyout holds a folder page with header buttons and
 * a pull-to-refresh tree of folders whose rows come from FolderItemTemplate, and the detail is a
 * plain page. The folder converters and separator style live in the folder page's resources, where
 * the row templates look them up. The fields keep the controls that the code-behind uses.
 */
using Prism.Navigation;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.ViewModels;
using Syncfusion.XForms.TreeView;
using Syncfusion.SfPullToRefresh.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Obrabex.Mobile.Mail.UI.Controls;
using Obrabex.Mobile.Mail.UI.Converters;
using Obrabex.Mobile.Mail.UI.Localization;
using iOSSpecific = Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace Obrabex.Mobile.Mail.UI
{
    public partial class MainPage : MailFlyoutPage
    {
        #region Fields

        private ImageButton DevToolsButton;
        private SfPullToRefresh PullToRefresh;
        private SfTreeView FolderList;
        /// <summary>
        /// Both theme dictionaries are created once with the page. UpdateBackgroundColor reads
        /// their BackgroundColor entry.
        /// </summary>
        private readonly ResourceDictionary DarkTheme = new Styles.DarkTheme();
        private readonly ResourceDictionary LightTheme = new Styles.LightTheme();

        #endregion

        #region Layout

        private void InitializeComponent()
        {
            var folderPageResources = new ResourceDictionary
            {
                { "MailboxToDesc", new MailboxFolderToDescription() },
                { "MailboxToType", new MailboxFolderToTypeImage() },
                { "FolderCountToVisible", new FolderCountToVisibilityConverter() },
                { "FolderItemToMargin", new FolderItemToMarginConverter() }
            };

            var menuSeparatorStyle = new Style(typeof(BoxView));
            menuSeparatorStyle.Setters.Add(new Setter
            {
                Property = VisualElement.BackgroundColorProperty,
                Value = new Xamarin.Forms.Internals.DynamicResource("FolderSeparatorColor")
            });
            menuSeparatorStyle.Setters.Add(new Setter
            {
                Property = VisualElement.HeightRequestProperty,
                Value = 1d
            });
            folderPageResources.Add("MenuSeparator", menuSeparatorStyle);

            SetValue(iOSSpecific.NavigationPage.PrefersLargeTitlesProperty, true);
            SetValue(iOSSpecific.Page.UseSafeAreaProperty, true);
            SetDynamicResource(BackgroundColorProperty, "BackgroundColor");
            FlyoutLayoutBehavior = FlyoutLayoutBehavior.Popover;
            SetValue(DrawerWidthProperty, 300);
            IsGestureEnabled = false;

            // Folder flyout
            var folderPage = new ContentPage
            {
                Title = "Folders",
                AutomationId = "a_FolderPage",
                IconImageSource = "Hamburger.png",
                Resources = folderPageResources
            };
            folderPage.SetValue(iOSSpecific.Page.UseSafeAreaProperty, true);
            SetIosAccessibility(folderPage, true);
            AutomationProperties.SetName(folderPage, "a_FolderPage");
            folderPage.SetDynamicResource(VisualElement.BackgroundColorProperty, "BackgroundColor");
            folderPage.SetValue(iOSSpecific.Page.PrefersStatusBarHiddenProperty, iOSSpecific.StatusBarHiddenMode.True);
            folderPage.SetBinding(BindingContextProperty, "FolderViewModel");

            var settingsToolbarItem = new ToolbarItem
            {
                Order = ToolbarItemOrder.Primary,
                Priority = 0,
                AutomationId = "a_SettingsMenuButton",
                IconImageSource = Device.RuntimePlatform == Device.Android
                    ? (ImageSource)"SettingsIcon.png"
                    : Device.RuntimePlatform == Device.iOS
                        ? (ImageSource)"SettingsCog.png"
                        : null
            };
            SetIosAccessibility(settingsToolbarItem, true);
            settingsToolbarItem.SetBinding(MenuItem.CommandProperty, "SettingsMenu");
            folderPage.ToolbarItems.Add(settingsToolbarItem);

            var folderGrid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(0, 0, 0, 0),
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                }
            };
            SetIosAccessibility(folderGrid, false);

            // Header
            var headerGrid = new Grid
            {
                Padding = new Thickness(0, 0, 0, 0),
                Margin = Device.RuntimePlatform == Device.Android
                    ? new Thickness(0, 12, 0, 0)
                    : Device.RuntimePlatform == Device.iOS
                        ? new Thickness(0, 6, 0, 0)
                        : default(Thickness),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                }
            };
            SetIosAccessibility(headerGrid, false);

            var titleLabel = new Label
            {
                Text = (string)new TranslateExtension { Text = "Folders" }.ProvideValue(null),
                Margin = new Thickness(12, 0, 0, 0),
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            titleLabel.SetDynamicResource(VisualElement.StyleProperty, "ArchiaBoldMedium");
            SetIosAccessibility(titleLabel, false);
            headerGrid.Children.Add(titleLabel, 0, 0);

            DevToolsButton = new ImageButton
            {
                Source = "Bolt.png",
                Padding = new Thickness(16, 0),
                AutomationId = "a_DevSettingsMenuButton",
                VerticalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = Color.Transparent,
                BorderColor = Color.Transparent
            };
            SetIosAccessibility(DevToolsButton, true);
            AutomationProperties.SetName(DevToolsButton, "a_DevSettingsMenuButton");
            DevToolsButton.SetBinding(VisualElement.IsVisibleProperty, "IsDevToolsVisible");
            DevToolsButton.SetBinding(ImageButton.CommandProperty, "DeveloperToolsPage");
            headerGrid.Children.Add(DevToolsButton, 1, 0);

            var settingsButton = new ImageButton
            {
                Source = "SettingsCog.png",
                AutomationId = "a_SettingsMenuButton",
                VerticalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = Color.Transparent,
                BorderColor = Color.Transparent
            };
            SetIosAccessibility(settingsButton, true);
            AutomationProperties.SetName(settingsButton, "a_SettingsMenuButton");
            settingsButton.SetBinding(ImageButton.CommandProperty, "SettingsMenu");
            headerGrid.Children.Add(settingsButton, 2, 0);

            var headerSeparator = new BoxView
            {
                Margin = new Thickness(0, 0, 0, 0),
                Style = menuSeparatorStyle
            };
            SetIosAccessibility(headerSeparator, false);
            headerGrid.Children.Add(headerSeparator, 0, 2, 1, 2);

            folderGrid.Children.Add(headerGrid);

            // Folder tree
            PullToRefresh = new SfPullToRefresh();
            PullToRefresh.SetValue(SfPullToRefresh.RefreshContentHeightProperty, 50d);
            PullToRefresh.SetValue(SfPullToRefresh.RefreshContentWidthProperty, 50d);
            PullToRefresh.SetDynamicResource(SfPullToRefresh.ProgressBackgroundColorProperty, "ObrabexBlue");
            PullToRefresh.SetDynamicResource(SfPullToRefresh.ProgressStrokeColorProperty, "HyperlinkColor");
            PullToRefresh.SetValue(SfPullToRefresh.TransitionModeProperty, TransitionType.SlideOnTop);
            PullToRefresh.SetBinding(SfPullToRefresh.RefreshCommandProperty, "RefreshCommand");
            PullToRefresh.SetBinding(SfPullToRefresh.IsRefreshingProperty, "IsRefreshing", BindingMode.OneWay);

            FolderList = new SfTreeView
            {
                AutomationId = "a_FolderList",
                VerticalOptions = LayoutOptions.Fill,
                WidthRequest = 250,
                Margin = new Thickness(0, 6, 0, 6),
                BackgroundColor = Color.Transparent
            };
            FolderList.SetBinding(SfTreeView.ItemsSourceProperty, "MenuItems");
            FolderList.SetValue(SfTreeView.ChildPropertyNameProperty, "SubMenuItems");
            FolderList.SetValue(SfTreeView.NodeSizeModeProperty, NodeSizeMode.Dynamic);
            FolderList.SetValue(SfTreeView.NodePopulationModeProperty, Syncfusion.TreeView.Engine.TreeNodePopulationMode.Instant);
            FolderList.SetBinding(VisualElement.IsVisibleProperty, new Binding("HideFolders", converter: (IValueConverter)Application.Current.Resources["InverseBoolConverter"]));
            FolderList.NodeCollapsed += FolderList_OnNodeCollapsed;
            FolderList.NodeExpanding += FolderList_OnNodeExpanding;
            FolderList.ItemTapped += FolderList_OnItemTapped;
            FolderList.SetValue(SfTreeView.IndentationProperty, 10d);
            FolderList.SetBinding(SfTreeView.ExpandCommandProperty, "NodeExpandedCommand");
            FolderList.SetBinding(SfTreeView.CollapseCommandProperty, "NodeCollapsedCommand");
            FolderList.SetBinding(SfTreeView.LoadOnDemandCommandProperty, "LoadNodeCommand");
            FolderList.SetDynamicResource(SfTreeView.SelectionBackgroundColorProperty, "SelectedMessageBackgroundColor");
            FolderList.SetBinding(SfTreeView.SelectedItemProperty, "SelectedItem", BindingMode.TwoWay);
            FolderList.SetValue(SfTreeView.ItemTemplateProperty, new DataTemplate(LoadFolderItemTemplate));

            PullToRefresh.SetValue(SfPullToRefresh.PullableContentProperty, FolderList);
            folderGrid.Children.Add(PullToRefresh, 0, 1);

            var flyoutSeparator = new BoxView
            {
                Margin = new Thickness(0),
                Style = (Style)Application.Current.Resources["FlyoutSeparator"]
            };
            folderGrid.Children.Add(flyoutSeparator, 1, 2, 0, 2);

            folderPage.Content = folderGrid;
            Flyout = folderPage;

            // Detail
            var detailPage = new ContentPage();
            detailPage.SetDynamicResource(VisualElement.BackgroundColorProperty, "BackgroundColor");
            Detail = detailPage;
        }

        /// <summary>
        /// Each row gets a new FolderItemTemplate whose only parent is the flyout. Resource lookups
        /// therefore check the folder page's dictionary before the application's.
        /// </summary>
        private object LoadFolderItemTemplate() => new FolderItemTemplate { parentValues = new object[] { Flyout } }.LoadDataTemplate();

        /// <summary>
        /// Places the element in the accessibility tree on iOS only
        /// </summary>
        private static void SetIosAccessibility(BindableObject element, bool isInAccessibleTree)
        {
            element.SetValue(AutomationProperties.IsInAccessibleTreeProperty,
                Device.RuntimePlatform == Device.iOS ? isInAccessibleTree : (bool?)null);
        }

        #endregion
    }
}
