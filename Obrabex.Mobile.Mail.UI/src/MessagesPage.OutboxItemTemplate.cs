/*
 * Defines the row template for outgoing messages as a DataTemplate whose factory builds new
 * controls for each item. A row shows the selection checkbox, a tappable retry glyph that appears
 * when the item has an error, the recipient line, the subject, a preview and the time, followed by
 * a separator. Resources come from the page's own dictionary first and otherwise from the
 * application dictionary. Apart from the retry glyph, the row's elements are hidden from
 * accessibility on iOS.
 */
namespace Obrabex.Mobile.Mail.UI
{
    using Obrabex.Mobile.Mail.UI.Controls;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    public partial class MessagesPage : MessagesContentPage
    {
        /// <summary>
        /// The DataTemplate runs its lambda once per row it creates; the local functions are
        /// recreated with it and capture the page's Resources.
        /// </summary>
        private DataTemplate CreateMessageTemplate()
        {
            return new DataTemplate(() =>
            {
                // Checks only the page's Resources, not its ancestors, then reads the application
                // dictionary by indexer, so a key that neither holds fails there rather than
                // returning null.
                object FindResource(string key) =>
                    Resources.TryGetValue(key, out var value) ? value : Application.Current.Resources[key];

                // Returns the given value on iOS and null elsewhere, so only iOS has its
                // accessibility tree changed.
                bool? OnIos(bool value) => Device.RuntimePlatform == Device.iOS ? value : (bool?)null;

                var container = new StackLayout { Orientation = StackOrientation.Vertical };

                var grid = new Grid { Padding = new Thickness(12, 15) };
                // For subject "Hello" the grid's AutomationId becomes "a_SubjectHello".
                grid.SetBinding(Element.AutomationIdProperty, new Binding("Subject", stringFormat: "a_Subject{0}"));
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Columns: checkbox (auto), a 24-unit column for the retry glyph, then two equal
                // star columns for the text and time.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Disabled wrapper letting the checkbox span all three rows without taking input.
                var selectionLayout = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0),
                    IsEnabled = false
                };
                Grid.SetRow(selectionLayout, 0);
                Grid.SetRowSpan(selectionLayout, 3);
                Grid.SetColumn(selectionLayout, 0);

                // InputTransparent and disabled, so the check mark only shows the OneWay
                // IsSelected value and taps reach the row.
                var selectionCheckBox = new CheckBox
                {
                    InputTransparent = true,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    HorizontalOptions = LayoutOptions.CenterAndExpand
                };
                // Visible only while the nearest MessagesContentPage ancestor has MultiSelect set.
                selectionCheckBox.SetBinding(
                    VisualElement.IsVisibleProperty,
                    new Binding("MultiSelect", source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(MessagesContentPage))));
                selectionCheckBox.SetBinding(CheckBox.IsCheckedProperty, new Binding("IsSelected", BindingMode.OneWay));
                selectionCheckBox.IsEnabled = false;
                selectionLayout.Children.Add(selectionCheckBox);
                grid.Children.Add(selectionLayout);

                // Spans all three rows in the 24-unit column and is visible only while the item's
                // HasError is true.
                var retryLabel = new Label();
                Grid.SetRow(retryLabel, 0);
                Grid.SetRowSpan(retryLabel, 3);
                Grid.SetColumn(retryLabel, 1);
                // Unlike the other labels, the retry glyph stays in the accessibility tree on iOS
                // so it can be reached and activated.
                AutomationProperties.SetIsInAccessibleTree(retryLabel, OnIos(true));
                // For subject "Hello" the AutomationId becomes "a_Hello_Retry".
                retryLabel.SetBinding(Element.AutomationIdProperty, new Binding("Subject", stringFormat: "a_{0}_Retry"));
                retryLabel.TextColor = (Color)FindResource("ObrabexOrange");
                retryLabel.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                // The glyph is drawn with the font family read from the FontAwesomeSolid resource
                // just below.
                retryLabel.Text = "\uF2F9";
                retryLabel.FontFamily = (string)FindResource("FontAwesomeSolid");
                retryLabel.SetBinding(VisualElement.IsVisibleProperty, "HasError");
                retryLabel.VerticalOptions = LayoutOptions.CenterAndExpand;
                retryLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                var retryTap = new TapGestureRecognizer();
                // Tapping the glyph runs the item's Retry command from the row's binding context.
                retryTap.SetBinding(TapGestureRecognizer.CommandProperty, "Retry");
                retryLabel.GestureRecognizers.Add(retryTap);
                grid.Children.Add(retryLabel);

                var senderLabel = new MessageStateLabel();
                // The style is applied first; the bold weight set after it is a local value, which
                // wins over the style.
                senderLabel.Style = (Style)FindResource("MessageSubject");
                AutomationProperties.SetIsInAccessibleTree(senderLabel, OnIos(false));
                senderLabel.SetBinding(
                    Label.TextProperty,
                    new Binding("Self", converter: (IValueConverter)FindResource("SenderOrRecipientList")));
                senderLabel.FontAttributes = FontAttributes.Bold;
                Grid.SetRow(senderLabel, 0);
                Grid.SetColumn(senderLabel, 2);
                // Start keeps the label at its text width at the left of the column instead of
                // stretching across it.
                senderLabel.HorizontalOptions = LayoutOptions.Start;
                senderLabel.LineBreakMode = LineBreakMode.TailTruncation;
                senderLabel.SetDynamicResource(MessageStateLabel.UnreadColorProperty, "MessageUnreadColor");
                senderLabel.SetDynamicResource(MessageStateLabel.ReadColorProperty, "MessageReadColor");
                senderLabel.SetValue(MessageStateLabel.ErrorColorProperty, Color.Red);
                senderLabel.SetBinding(MessageStateLabel.MessageListItemViewModelProperty, "Self");
                grid.Children.Add(senderLabel);

                var subjectLabel = new Label();
                Grid.SetRow(subjectLabel, 1);
                Grid.SetColumn(subjectLabel, 2);
                Grid.SetColumnSpan(subjectLabel, 2);
                AutomationProperties.SetIsInAccessibleTree(subjectLabel, OnIos(false));
                subjectLabel.FontAttributes = FontAttributes.Bold;
                // Micro size keeps the subject smaller than the recipient line above it.
                subjectLabel.FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label));
                subjectLabel.SetBinding(Label.TextProperty, "Subject");
                subjectLabel.SetDynamicResource(Label.TextColorProperty, "ObrabexBlue");
                subjectLabel.LineBreakMode = LineBreakMode.TailTruncation;
                grid.Children.Add(subjectLabel);

                var previewLabel = new Label();
                previewLabel.Style = (Style)FindResource("MessagePreview");
                AutomationProperties.SetIsInAccessibleTree(previewLabel, OnIos(false));
                previewLabel.SetBinding(
                    Label.TextProperty,
                    new Binding("Preview", converter: (IValueConverter)FindResource("RemoveLineBreaks")));
                previewLabel.SetDynamicResource(Label.TextColorProperty, "MessagePreviewColor");
                Grid.SetRow(previewLabel, 2);
                Grid.SetColumn(previewLabel, 2);
                Grid.SetColumnSpan(previewLabel, 2);
                previewLabel.LineBreakMode = LineBreakMode.TailTruncation;
                grid.Children.Add(previewLabel);

                var timeLabel = new Label();
                timeLabel.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                timeLabel.SetDynamicResource(Label.TextColorProperty, "MessageDateColor");
                AutomationProperties.SetIsInAccessibleTree(timeLabel, OnIos(false));
                timeLabel.SetBinding(
                    Label.TextProperty,
                    new Binding("TimeUtc", converter: (IValueConverter)FindResource("TimeToDisplay")));
                // End pushes the time to the right edge of the last column.
                timeLabel.HorizontalOptions = LayoutOptions.End;
                timeLabel.VerticalOptions = LayoutOptions.Center;
                Grid.SetRow(timeLabel, 0);
                Grid.SetColumn(timeLabel, 3);
                timeLabel.Margin = new Thickness(0, 0, 2, 0);
                grid.Children.Add(timeLabel);

                container.Children.Add(grid);

                // One-unit rule below each row, colored by a dynamic resource.
                var divider = new BoxView { HeightRequest = 1 };
                divider.SetDynamicResource(VisualElement.BackgroundColorProperty, "HorizontalRuleColor");
                container.Children.Add(divider);

                return container;
            });
        }
    }
}
