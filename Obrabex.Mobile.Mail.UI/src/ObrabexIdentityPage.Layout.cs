/*
 * Builds the login page's view tree in code: an in-app browser panel with a back link and a
 * scrolling credential form, shown in turn by binding to ShowBrowser. Form controls bind by name
 * to the binding context's properties and commands, and the stored entry and button fields let the
 * code-behind chain focus between them.
 */
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Services;
using Obrabex.Mobile.Mail.UI.Localization;
using Obrabex.Mobile.Mail.UI.Converters;
using Obrabex.Mobile.Mail.UI.Controls;

using Prism.Commands;
using Prism.AppModel;
using Prism.Events;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Prism.Plugin.Popups;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
    public partial class ObrabexIdentityPage : ContentPage
    {
        private WebView browser;
        private RowDefinition ObrabexLogo;
        private RowDefinition LogonHeader;
        private RowDefinition ServerEntry;
        private RowDefinition UserNameEntry;
        private RowDefinition PasswordEntry;
        private RowDefinition ActivityIndicator;
        private RowDefinition ButtonRow;
        private RowDefinition ErrorRow;
        private RowDefinition CustomEsiRow;
        private LoginEntry Server;
        private LoginEntry Username;
        private LoginEntry Password;
        private Button Continue;
        private Button Login;

        private void InitializeComponent()
        {
            var boolNegate = new BoolNegateConverter();
            var notNull = new ObjectNotNullConverter();
            bool isTablet = Device.Idiom == TargetIdiom.Tablet;
            Thickness idiomMargin = new Thickness(0, isTablet ? 5 : 3);

            NavigationPage.SetHasNavigationBar(this, false);
            SetBinding(NavigationPage.HasBackButtonProperty, new Binding("ShowCredentialControls"));
            SetValue(Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.UseSafeAreaProperty, true);
            SetDynamicResource(VisualElement.BackgroundColorProperty, "BackgroundColor");
            Resources.Add("BoolNegate", boolNegate);
            Resources.Add("NotNull", notNull);

            // In-app browser with a back link
            var browserLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            browserLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowBrowser") { FallbackValue = false });

            var backLabel = new Label
            {
                Style = FindResource<Style>("Hyperlink"),
                Margin = new Thickness(12, 6),
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                Text = Translate("Back")
            };
            var backTap = new TapGestureRecognizer();
            backTap.Tapped += Browser_back_clicked;
            backLabel.GestureRecognizers.Add(backTap);
            browserLayout.Children.Add(backLabel);

            var rule = new BoxView
            {
                Style = FindResource<Style>("HorizontalRule"),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            browserLayout.Children.Add(rule);

            browser = new WebView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            browser.SetBinding(WebView.SourceProperty, new Binding("BrowserUrl"));
            browserLayout.Children.Add(browser);

            // Credential form
            var scroll = new ScrollView { VerticalOptions = LayoutOptions.FillAndExpand };
            scroll.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowBrowser", converter: boolNegate));

            var grid = new Grid
            {
                Margin = new Thickness(20, 10),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            grid.SetDynamicResource(VisualElement.BackgroundColorProperty, "BackgroundColor");

            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = isTablet ? new GridLength(0.25, GridUnitType.Star) : GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = isTablet ? new GridLength(0.5, GridUnitType.Star) : GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = isTablet ? new GridLength(0.25, GridUnitType.Star) : GridLength.Auto });

            ObrabexLogo = new RowDefinition { Height = GridLength.Auto };
            LogonHeader = new RowDefinition { Height = GridLength.Auto };
            ServerEntry = new RowDefinition { Height = GridLength.Auto };
            UserNameEntry = new RowDefinition { Height = GridLength.Auto };
            PasswordEntry = new RowDefinition { Height = GridLength.Auto };
            ActivityIndicator = new RowDefinition { Height = GridLength.Auto };
            ButtonRow = new RowDefinition { Height = GridLength.Auto };
            ErrorRow = new RowDefinition { Height = GridLength.Auto };
            CustomEsiRow = new RowDefinition { Height = GridLength.Auto };

            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(isTablet ? 0.2 : 0.1, GridUnitType.Star) });
            grid.RowDefinitions.Add(ObrabexLogo);
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(isTablet ? 5 : 3) });
            grid.RowDefinitions.Add(LogonHeader);
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(isTablet ? 0.05 : 0.03, GridUnitType.Star) });
            grid.RowDefinitions.Add(ServerEntry);
            grid.RowDefinitions.Add(UserNameEntry);
            grid.RowDefinitions.Add(PasswordEntry);
            grid.RowDefinitions.Add(ActivityIndicator);
            grid.RowDefinitions.Add(ButtonRow);
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(isTablet ? 5 : 3) });
            grid.RowDefinitions.Add(ErrorRow);
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            grid.RowDefinitions.Add(CustomEsiRow);
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(isTablet ? 0.2 : 0.1, GridUnitType.Star) });

            var logo = new Image
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = isTablet ? 300 : 150,
                HeightRequest = isTablet ? 150 : 75,
                Source = ImageSource.FromFile("ObrabexBanner.png")
            };
            Grid.SetRow(logo, 1);
            Grid.SetColumn(logo, 1);
            grid.Children.Add(logo);

            var header = new Label
            {
                Text = Translate("Login with\n your Obrabex account"),
                Margin = new Thickness(24, 0),
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center
            };
            header.SetDynamicResource(VisualElement.StyleProperty, "ArchiaBoldLarge");
            Grid.SetRow(header, 3);
            Grid.SetColumn(header, 1);
            grid.Children.Add(header);

            Server = new LoginEntry
            {
                Placeholder = Translate("Server (switch.obrabex.com)"),
                Keyboard = Keyboard.Url,
                ReturnType = ReturnType.Next,
                AutomationId = "a_ServerEntry",
                IsSpellCheckEnabled = false,
                IsTextPredictionEnabled = false,
                Margin = idiomMargin
            };
            Server.SetBinding(VisualElement.IsVisibleProperty, new Binding("CustomEsiEnabled") { FallbackValue = false });
            Server.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsBusy", converter: boolNegate));
            Server.SetBinding(Entry.TextProperty, new Binding("Server"));
            Grid.SetRow(Server, 5);
            Grid.SetColumn(Server, 1);
            grid.Children.Add(Server);

            Username = new LoginEntry
            {
                Placeholder = Translate("Email address"),
                Keyboard = Keyboard.Email,
                AutomationId = "a_UsernameEntry",
                ReturnType = ReturnType.Next,
                IsSpellCheckEnabled = false,
                IsTextPredictionEnabled = false
            };
            Username.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsBusy", converter: boolNegate));
            Username.SetBinding(Entry.TextProperty, new Binding("Username"));
            Grid.SetRow(Username, 6);
            Grid.SetColumn(Username, 1);
            grid.Children.Add(Username);

            Password = new LoginEntry
            {
                Placeholder = Translate("Password"),
                IsPassword = true,
                ReturnType = ReturnType.Next,
                AutomationId = "a_PasswordEntry",
                IsSpellCheckEnabled = false,
                Margin = idiomMargin,
                IsTextPredictionEnabled = false
            };
            Password.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowLogin"));
            Password.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsBusy", converter: boolNegate));
            Password.SetBinding(Entry.TextProperty, new Binding("Password"));
            Grid.SetRow(Password, 7);
            Grid.SetColumn(Password, 1);
            grid.Children.Add(Password);

            var busyIndicator = new Xamarin.Forms.ActivityIndicator { IsRunning = true };
            busyIndicator.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsBusy"));
            Grid.SetRow(busyIndicator, 8);
            Grid.SetColumn(busyIndicator, 1);
            grid.Children.Add(busyIndicator);

            var buttons = new StackLayout { Margin = idiomMargin };
            buttons.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsBusy", converter: boolNegate) { FallbackValue = false });
            Grid.SetRow(buttons, 9);
            Grid.SetColumn(buttons, 1);

            Continue = new Button
            {
                Style = FindResource<Style>("StepButton"),
                AutomationId = "a_LoginContinueButton",
                Text = Translate("Continue")
            };
            Continue.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowLogin", converter: boolNegate) { FallbackValue = false });
            Continue.SetBinding(Button.CommandProperty, new Binding("ContinueCommand"));
            buttons.Children.Add(Continue);

            Login = new Button
            {
                Style = FindResource<Style>("StepButton"),
                Text = Translate("Login"),
                AutomationId = "a_LoginButton"
            };
            Login.SetBinding(VisualElement.IsEnabledProperty, new Binding("CanLogin"));
            Login.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowLogin") { FallbackValue = false });
            Login.SetBinding(Button.CommandProperty, new Binding("LoginCommand"));
            buttons.Children.Add(Login);

            var createAccount = new Label
            {
                Text = Translate("Or create an account"),
                AutomationId = "a_CreateAccount",
                Margin = new Thickness(5),
                HorizontalOptions = LayoutOptions.Center,
                Style = FindResource<Style>("Hyperlink")
            };
            var createAccountTap = new TapGestureRecognizer();
            createAccountTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("CreateAccount"));
            createAccount.GestureRecognizers.Add(createAccountTap);
            buttons.Children.Add(createAccount);
            grid.Children.Add(buttons);

            var errorLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(0, 0, 0, 12)
            };
            errorLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("Error", converter: notNull) { FallbackValue = false });
            Grid.SetRow(errorLayout, 11);
            Grid.SetColumn(errorLayout, 1);

            var errorIcon = new Label
            {
                FontFamily = FindResource<string>("FontAwesomeSolid"),
                Text = "\uF06A",
                VerticalOptions = LayoutOptions.CenterAndExpand,
                TextColor = FindResource<Color>("ObrabexFlame")
            };
            errorLayout.Children.Add(errorIcon);

            var errorText = new Label
            {
                Margin = new Thickness(0, 0, 0, 3),
                TextColor = FindResource<Color>("ObrabexFlame"),
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            errorText.SetBinding(Label.TextProperty, new Binding("Error"));
            errorLayout.Children.Add(errorText);
            grid.Children.Add(errorLayout);

            var customEsi = new Label
            {
                Text = Translate("I have a custom ESI Server"),
                VerticalOptions = LayoutOptions.End,
                AutomationId = "a_CustomEsi",
                HorizontalOptions = LayoutOptions.Center,
                Style = FindResource<Style>("Hyperlink")
            };
            customEsi.SetBinding(VisualElement.IsVisibleProperty, new Binding("CustomEsiEnabled", converter: boolNegate) { FallbackValue = false });
            var customEsiTap = new TapGestureRecognizer();
            customEsiTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("EnableCustomEsi"));
            customEsi.GestureRecognizers.Add(customEsiTap);
            Grid.SetRow(customEsi, 13);
            Grid.SetColumn(customEsi, 1);
            grid.Children.Add(customEsi);

            scroll.Content = grid;

            var root = new StackLayout();
            root.Children.Add(browserLayout);
            root.Children.Add(scroll);
            Content = root;
        }

        /// <summary>
        /// Reads application-level resources only; a missing key makes the dictionary indexer
        /// throw, and a wrong type fails the cast.
        /// </summary>
        private static T FindResource<T>(string key)
        {
            return (T)Application.Current.Resources[key];
        }

        private static string Translate(string text)
        {
            return (string)new TranslateExtension { Text = text }.ProvideValue(null);
        }
    }
}
