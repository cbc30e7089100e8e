/*
 * Builds the sent-packages page in code: a search bar above an area showing either a loading
 * indicator or, after loading, an empty view or the package list with pull-to-refresh and a
 * loading-more footer. Every binding is by property name on the binding context.
 */
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.UI.Behaviors;
using Obrabex.Mobile.Mail.UI.Controls;
using Obrabex.Mobile.Mail.UI.Converters;
using Obrabex.Mobile.Mail.UI.Localization;
using Obrabex.Mobile.Mail.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
	public partial class SentPackagesPage : ContentPage
	{
		private ListView MessageList;

		private void InitializeComponent()
		{
			SetValue(Xamarin.Forms.PlatformConfiguration.iOSSpecific.NavigationPage.PrefersLargeTitlesProperty, true);
			SetValue(Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.UseSafeAreaProperty, true);
			AutomationId = "a_SentPackagesPage";
			AutomationProperties.SetIsInAccessibleTree(this, OnIOS(true));
			Title = "Sent Packages";
			SetDynamicResource(VisualElement.BackgroundColorProperty, "BackgroundColor");

			var activityIndicatorStyle = new Style(typeof(ActivityIndicator));
			activityIndicatorStyle.Setters.Add(new Setter { Property = VisualElement.ScaleProperty, Value = 1.5 });
			activityIndicatorStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(12) });
			Resources.Add(activityIndicatorStyle);

			var boolNegate = new BoolNegateConverter();
			Resources.Add("TimeToDisplay", new TimeToDisplayTime());
			Resources.Add("BoolNegate", boolNegate);
			Resources.Add("SenderOrRecipientList", new SenderOrRecipientList());
			Resources.Add("PackageStatusIconConverter", new PackageStatusIconConverter());
			Resources.Add("PackageStatusToBackgroundColor", new PackageStatusToBackgroundColor
			{
				PendingAccessRequestsColor = Color.FromRgba(216, 42, 100, 26)
			});

			var mailItemTemplate = CreateSentPackageItemTemplate();
			Resources.Add("MailItemTemplate", mailItemTemplate);

			var rootLayout = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Spacing = 0
			};
			AutomationProperties.SetIsInAccessibleTree(rootLayout, OnIOS(false));

			var mainGrid = new Grid
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				RowDefinitions =
				{
					new RowDefinition { Height = GridLength.Auto },
					new RowDefinition { Height = GridLength.Star }
				}
			};
			AutomationProperties.SetIsInAccessibleTree(mainGrid, OnIOS(false));

			var searchBar = new SearchBar
			{
				Margin = new Thickness(14, 12, 12, 0),
				Placeholder = Translate("Search"),
				HeightRequest = 40,
				MaxLength = 50,
				AutomationId = "a_SearchBar",
				HorizontalOptions = LayoutOptions.FillAndExpand,
				IsSpellCheckEnabled = false
			};
			searchBar.FontSize = Device.GetNamedSize(NamedSize.Small, searchBar);
			searchBar.SetBinding(SearchBar.TextProperty, "SearchTerm");
			searchBar.SetDynamicResource(VisualElement.BackgroundColorProperty, "SearchBackgroundColor");
			searchBar.SetDynamicResource(SearchBar.TextColorProperty, "TextPrimaryColor");
			searchBar.SetDynamicResource(SearchBar.PlaceholderColorProperty, "SearchPlaceholderColor");
			searchBar.SetDynamicResource(SearchBar.CancelButtonColorProperty, "TextPrimaryColor");
			searchBar.SetBinding(VisualElement.IsVisibleProperty, "CanSearch");
			searchBar.SetBinding(SearchBar.SearchCommandProperty, "SearchCommand");
			var textChangedBehavior = new EventToCommandBehavior();
			textChangedBehavior.SetValue(EventToCommandBehavior.EventNameProperty, "TextChanged");
			textChangedBehavior.SetBinding(EventToCommandBehavior.CommandProperty, "CancelSearchCommand");
			searchBar.Behaviors.Add(textChangedBehavior);
			mainGrid.Children.Add(searchBar);

			var loadingLayout = new StackLayout
			{
				Margin = new Thickness(12),
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.CenterAndExpand
			};
			Grid.SetRow(loadingLayout, 1);
			loadingLayout.SetBinding(VisualElement.IsVisibleProperty, "IsLoading");
			loadingLayout.Children.Add(new Label
			{
				Text = Translate("Loading sent packages"),
				Style = (Style)StaticResource("LoadingLabel")
			});
			loadingLayout.Children.Add(new ActivityIndicator
			{
				Margin = new Thickness(12),
				HorizontalOptions = LayoutOptions.Center,
				IsRunning = true
			});
			mainGrid.Children.Add(loadingLayout);

			var contentGrid = new Grid
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				RowDefinitions =
				{
					new RowDefinition { Height = GridLength.Star },
					new RowDefinition { Height = GridLength.Auto }
				}
			};
			AutomationProperties.SetIsInAccessibleTree(contentGrid, OnIOS(false));
			Grid.SetRow(contentGrid, 1);
			contentGrid.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsLoading", converter: boolNegate));

			var emptyView = new EmptySentPackagesView();
			Grid.SetRow(emptyView, 0);
			emptyView.SetBinding(EmptySentPackagesView.SearchingProperty, "IsSearching");
			emptyView.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasItems", converter: boolNegate));
			contentGrid.Children.Add(emptyView);

			MessageList = new ListView(ListViewCachingStrategy.RecycleElement)
			{
				StyleId = "MessageList",
				AutomationId = "a_SentPackageList",
				HasUnevenRows = true,
				IsPullToRefreshEnabled = true,
				ItemTemplate = mailItemTemplate,
				SeparatorVisibility = SeparatorVisibility.Default
			};
			Grid.SetRow(MessageList, 0);
			MessageList.SetBinding(ListView.ItemsSourceProperty, "Items");
			MessageList.SetBinding(VisualElement.IsVisibleProperty, "HasItems");
			AutomationProperties.SetIsInAccessibleTree(MessageList, OnIOS(false));
			MessageList.SetBinding(ListView.RefreshCommandProperty, "RefreshCommand");
			MessageList.SetBinding(ListView.IsRefreshingProperty, "IsBusy");
			MessageList.SetBinding(ListView.SelectedItemProperty, "SelectedItem", BindingMode.TwoWay);
			MessageList.SetDynamicResource(ListView.SeparatorColorProperty, "FolderSeparatorColor");
			MessageList.SetDynamicResource(VisualElement.BackgroundColorProperty, "BackgroundColor");
			var infiniteScrollBehavior = new InfiniteScrollBehavior();
			infiniteScrollBehavior.SetBinding(InfiniteScrollBehavior.IsLoadingMoreProperty, "IsLoadingMore");
			MessageList.Behaviors.Add(infiniteScrollBehavior);

			var loadingMoreFooter = new Grid
			{
				Padding = new Thickness(5)
			};
			loadingMoreFooter.SetBinding(VisualElement.IsVisibleProperty, "IsLoadingMore");
			var hiddenFooterTrigger = new Trigger(typeof(Grid))
			{
				Property = VisualElement.IsVisibleProperty,
				Value = false
			};
			hiddenFooterTrigger.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 0d });
			loadingMoreFooter.Triggers.Add(hiddenFooterTrigger);
			loadingMoreFooter.Children.Add(new Label
			{
				Text = Translate("Loading..."),
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.Center
			});
			MessageList.Footer = loadingMoreFooter;
			contentGrid.Children.Add(MessageList);

			mainGrid.Children.Add(contentGrid);
			rootLayout.Children.Add(mainGrid);

			rootLayout.Children.Add(new BoxView
			{
				HorizontalOptions = LayoutOptions.End,
				Margin = new Thickness(0),
				Style = (Style)StaticResource("FlyoutSeparator")
			});

			Content = rootLayout;
		}

		/// <summary>
		/// Off iOS this yields null instead of the given flag, so other platforms get no explicit
		/// accessibility-tree value.
		/// </summary>
		private static bool? OnIOS(bool value)
		{
			return Device.RuntimePlatform == Device.iOS ? value : (bool?)null;
		}

		private static string Translate(string text)
		{
			return (string)new TranslateExtension { Text = text }.ProvideValue(null);
		}

		private object StaticResource(string key)
		{
			// Page resources win; only when the key is absent here is the application's dictionary
			// consulted.
			if (Resources.TryGetValue(key, out var value))
			{
				return value;
			}
			return Application.Current?.Resources[key];
		}
	}
}
