/*
 * Builds the sent-packages list row in code and declares the ShowSearch bindable property.
 * CreateSentPackageItemTemplate returns a DataTemplate whose factory builds a selectable cell with
 * Revoke and Activate context actions around a three-column grid: status icon, then subject over
 * recipients, then date over classification. Subject text and automation names come from
 * CreateSubjectBinding, accessibility-tree flags take effect only on iOS through OnIos, and
 * converters are found by FindResource in page resources first, then application ones.
 */
using Obrabex.Mobile.Mail.UI.Behaviors;
using Obrabex.Mobile.Mail.UI.Controls;
using Obrabex.Mobile.Mail.UI.Localization;
using Obrabex.Mobile.Mail.ViewModels;
using Syncfusion.ListView.XForms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
    public partial class SentPackagesPage : ContentPage
    {
        #region Attributes

        /// <summary>
        /// Defaults to false and has no change callback, so consumers react only through bindings.
        /// </summary>
        public static readonly BindableProperty ShowSearchProperty = BindableProperty.Create(nameof(ShowSearch), typeof(bool)
                                                                                             , typeof(SentPackagesPage)
                                                                                             , default(bool));

        public bool ShowSearch
        {
            get => (bool)GetValue(ShowSearchProperty);
            set => SetValue(ShowSearchProperty, value);
        }

        #endregion

        #region Templates

        private DataTemplate CreateSentPackageItemTemplate()
        {
            // The factory runs for each realized row, so rows never share a control.
            return new DataTemplate(() =>
            {
                var cell = new SelectableViewCell();
                cell.SetBinding(SelectableViewCell.IsHighlightedProperty, "IsSelected");
                // On iOS the cell is the accessible element and its children are kept out of the
                // tree; elsewhere null leaves the platform default.
                AutomationProperties.SetIsInAccessibleTree(cell, OnIos(true));
                // Automation id and accessible name become the subject prefixed with a_, so a
                // subject of Invoice gives a_Invoice.
                cell.SetBinding(Element.AutomationIdProperty, CreateSubjectBinding("a_{0}"));
                cell.SetBinding(AutomationProperties.NameProperty, CreateSubjectBinding("a_{0}"));
                cell.SetDynamicResource(SelectableViewCell.SelectedItemBackgroundColorProperty, "SecondaryBackgroundColor");
                cell.SetDynamicResource(SelectableViewCell.UnselectedItemBackgroundColorProperty, "BackgroundColor");

                // Both actions bind to commands on the row's binding context and are added
                // whatever the package status is.
                var revokeItem = new MenuItem { Text = "Revoke", IsDestructive = true };
                revokeItem.SetBinding(MenuItem.CommandProperty, "Revoke");
                cell.ContextActions.Add(revokeItem);

                var activateItem = new MenuItem { Text = "Activate" };
                activateItem.SetBinding(MenuItem.CommandProperty, "Activate");
                cell.ContextActions.Add(activateItem);

                var grid = new Grid { Padding = new Thickness(6, 8, 12, 6) };
                AutomationProperties.SetIsInAccessibleTree(grid, OnIos(false));
                // Background and status icon both come from converters fed the row's Self
                // property.
                grid.SetBinding(VisualElement.BackgroundColorProperty,
                                new Binding("Self", converter: (IValueConverter)FindResource("PackageStatusToBackgroundColor")));
                // Two equal rows: column 0 holds the status icon across both, column 1 has subject
                // over recipients, column 2 has date over classification.
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var statusImage = new Image
                {
                    Margin = new Thickness(6, 0),
                    HeightRequest = 14,
                    WidthRequest = 14,
                    VerticalOptions = LayoutOptions.Center
                };
                Grid.SetRow(statusImage, 0);
                Grid.SetRowSpan(statusImage, 2);
                Grid.SetColumn(statusImage, 0);
                AutomationProperties.SetIsInAccessibleTree(statusImage, OnIos(false));
                statusImage.SetBinding(Image.SourceProperty,
                                       new Binding("Self", converter: (IValueConverter)FindResource("PackageStatusIconConverter")));
                grid.Children.Add(statusImage);

                var subjectLabel = new Label
                {
                    FontAttributes = FontAttributes.Bold,
                    VerticalOptions = LayoutOptions.Center,
                    Margin = new Thickness(0),
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                Grid.SetRow(subjectLabel, 0);
                Grid.SetColumn(subjectLabel, 1);
                AutomationProperties.SetIsInAccessibleTree(subjectLabel, OnIos(false));
                subjectLabel.SetDynamicResource(VisualElement.StyleProperty, "UbuntuSmall");
                // A null format keeps the subject text plain while still falling back to [No
                // Subject].
                subjectLabel.SetBinding(Label.TextProperty, CreateSubjectBinding(null));
                subjectLabel.SetDynamicResource(Label.TextColorProperty, "SentPackagesListSubjectColor");
                grid.Children.Add(subjectLabel);

                var classificationLabel = new Label
                {
                    VerticalOptions = LayoutOptions.Center,
                    FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                    Margin = new Thickness(0)
                };
                Grid.SetRow(classificationLabel, 1);
                Grid.SetColumn(classificationLabel, 2);
                AutomationProperties.SetIsInAccessibleTree(classificationLabel, OnIos(false));
                // Classification automation id follows the subject, so Invoice gives
                // a_Invoice_Classification.
                classificationLabel.SetBinding(Element.AutomationIdProperty, CreateSubjectBinding("a_{0}_Classification"));
                classificationLabel.SetBinding(Label.TextProperty, "ClassificationName");
                classificationLabel.SetDynamicResource(Label.TextColorProperty, "SentPackagesListDetailsColor");
                grid.Children.Add(classificationLabel);

                var recipientsLabel = new Label
                {
                    VerticalOptions = LayoutOptions.Center,
                    Margin = new Thickness(0),
                    FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                Grid.SetRow(recipientsLabel, 1);
                Grid.SetColumn(recipientsLabel, 1);
                AutomationProperties.SetIsInAccessibleTree(recipientsLabel, OnIos(false));
                recipientsLabel.SetDynamicResource(Label.TextColorProperty, "SentPackagesListRecipientColor");
                // The recipient list is turned into text by the SenderOrRecipientList converter.
                recipientsLabel.SetBinding(Label.TextProperty,
                                           new Binding("Recipients", converter: (IValueConverter)FindResource("SenderOrRecipientList")));
                grid.Children.Add(recipientsLabel);

                var dateLabel = new Label
                {
                    VerticalOptions = LayoutOptions.Center,
                    FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                    HorizontalOptions = LayoutOptions.End
                };
                Grid.SetRow(dateLabel, 0);
                Grid.SetColumn(dateLabel, 2);
                AutomationProperties.SetIsInAccessibleTree(dateLabel, OnIos(false));
                dateLabel.SetDynamicResource(Label.TextColorProperty, "SentPackagesListDetailsColor");
                // RegisteredAtUtc is formatted for display by the TimeToDisplay converter.
                dateLabel.SetBinding(Label.TextProperty,
                                     new Binding("RegisteredAtUtc", converter: (IValueConverter)FindResource("TimeToDisplay")));
                grid.Children.Add(dateLabel);

                cell.View = grid;
                return cell;
            });
        }

        /// <summary>
        /// Binds Subject with an optional format; [No Subject] stands in both when the lookup fails
        /// and when the subject is null.
        /// </summary>
        private static Binding CreateSubjectBinding(string stringFormat)
        {
            return new Binding("Subject", stringFormat: stringFormat)
            {
                FallbackValue = "[No Subject]",
                TargetNullValue = "[No Subject]"
            };
        }

        /// <summary>
        /// Returns the value on iOS and null on other platforms, so each accessibility flag applies
        /// only on iOS.
        /// </summary>
        private static bool? OnIos(bool value)
        {
            return Device.RuntimePlatform == Device.iOS ? value : (bool?)null;
        }

        /// <summary>
        /// Looks in the page's own resources first, then the application's; a key found in neither
        /// makes the application indexer throw.
        /// </summary>
        private object FindResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
            {
                return value;
            }

            return Application.Current.Resources[key];
        }

        #endregion
    }
}
