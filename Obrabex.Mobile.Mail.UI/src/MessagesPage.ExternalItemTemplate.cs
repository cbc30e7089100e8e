/*
 * Builds the visual tree for one row of the message list in code and returns it. The row is a grid
 * of selection checkbox, sender or recipient line, status icons, subject, preview and date, with a
 * thin divider underneath. Each part binds to properties of the row's message item. Converters and
 * styles are fetched once by key through FindStaticResource. Colours use dynamic resources, so
 * they follow later theme changes.
 */
using Obrabex.Mobile.Mail.UI.Controls;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI
{
    public partial class MessagesPage : MessagesContentPage
    {
        internal object LoadDataTemplate()
        {
            // Column 0 sizes to the checkbox and column 1 is a fixed 16 units for the status
            // icons. Columns 2 and 3 split the remaining width equally. Rows 0 and 1 size to their
            // content, and row 2 takes whatever height is left, which holds the preview.
            var grid = new Grid
            {
                Padding = new Thickness(12, 15),
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(16) },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star }
                }
            };
            // The automation id is built from the subject, so a subject of "Hello" gives
            // "a_SubjectHello". Rows with the same subject therefore get the same id.
            grid.SetBinding(Element.AutomationIdProperty, new Binding("Subject", stringFormat: "a_Subject{0}"));

            // Spans all three rows of column 0, so the checkbox is centred against the whole row
            // height.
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

            // The checkbox is disabled and input-transparent, so taps pass through to the row and
            // never toggle it directly.
            var selectionCheckBox = new CheckBox
            {
                InputTransparent = true,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                IsEnabled = false
            };
            // FindAncestor walks up the visual tree from the row to the nearest
            // MessagesContentPage and reads its MultiSelect, so the checkbox shows only while that
            // page is in multi-select mode.
            selectionCheckBox.SetBinding(VisualElement.IsVisibleProperty,
                new Binding("MultiSelect", source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(MessagesContentPage))));
            // One-way, so the checkbox mirrors the item's IsSelected and never writes back to it.
            selectionCheckBox.SetBinding(CheckBox.IsCheckedProperty, new Binding("IsSelected", BindingMode.OneWay));
            selectionLayout.Children.Add(selectionCheckBox);
            grid.Children.Add(selectionLayout);

            grid.Children.Add(CreatePersonLabel());

            var attachmentImage = new Image
            {
                Source = "AttachmentIcon.png",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };
            // The attachment and padlock icons share the row 0, column 1 cell, and each one's
            // visibility follows its own flag.
            attachmentImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasAttachments") { FallbackValue = "False" });
            Grid.SetColumn(attachmentImage, 1);
            Grid.SetRow(attachmentImage, 0);
            grid.Children.Add(attachmentImage);

            var padlockImage = new Image
            {
                Source = "PadlockIcon",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };
            padlockImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsEncrypted") { FallbackValue = "False" });
            Grid.SetColumn(padlockImage, 1);
            Grid.SetRow(padlockImage, 0);
            grid.Children.Add(padlockImage);

            var readIndicatorImage = new Image
            {
                Source = "MessageReadIndicator.png",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };
            Grid.SetRow(readIndicatorImage, 1);
            Grid.SetColumn(readIndicatorImage, 1);
            // Visibility comes from two inputs. IsRead and IsGatewayRequest are each passed
            // through the BoolNegate converter, and the results are combined by the
            // AllTrueMultiConverter resource.
            var readIndicatorBinding = new MultiBinding
            {
                Converter = (IMultiValueConverter)FindStaticResource("AllTrueMultiConverter")
            };
            readIndicatorBinding.Bindings.Add(new Binding("IsRead", converter: (IValueConverter)FindStaticResource("BoolNegate")) { FallbackValue = "False" });
            readIndicatorBinding.Bindings.Add(new Binding("IsGatewayRequest", converter: (IValueConverter)FindStaticResource("BoolNegate")) { FallbackValue = "False" });
            readIndicatorImage.SetBinding(VisualElement.IsVisibleProperty, readIndicatorBinding);
            grid.Children.Add(readIndicatorImage);

            // Shares the row 1, column 1 cell with the read indicator and binds directly to
            // IsGatewayRequest.
            var gatewayRequestImage = new Image
            {
                Source = "GatewayRequestIndicator.png",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };
            Grid.SetRow(gatewayRequestImage, 1);
            Grid.SetColumn(gatewayRequestImage, 1);
            gatewayRequestImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsGatewayRequest") { FallbackValue = "False" });
            grid.Children.Add(gatewayRequestImage);

            // The subject sits in row 1 and spans columns 2 and 3, so it can use the width the
            // date takes in row 0. The label receives read and unread colours that follow the
            // theme, a fixed red error colour, the IsRead flag, and the whole item through the
            // "Self" path.
            var subjectLabel = new MessageStateLabel
            {
                Style = (Style)FindStaticResource("MessageSubject"),
                LineBreakMode = LineBreakMode.TailTruncation
            };
            Grid.SetRow(subjectLabel, 1);
            Grid.SetColumn(subjectLabel, 2);
            Grid.SetColumnSpan(subjectLabel, 2);
            subjectLabel.SetBinding(Label.FontAttributesProperty, new Binding("IsRead", converter: (IValueConverter)FindStaticResource("BoldRead")));
            subjectLabel.SetBinding(Label.TextProperty, new Binding("Subject"));
            subjectLabel.SetDynamicResource(MessageStateLabel.UnreadColorProperty, "MessageUnreadColor");
            subjectLabel.SetDynamicResource(MessageStateLabel.ReadColorProperty, "MessageReadColor");
            subjectLabel.SetValue(MessageStateLabel.ErrorColorProperty, Color.Red);
            subjectLabel.SetBinding(MessageStateLabel.IsReadProperty, new Binding("IsRead"));
            subjectLabel.SetBinding(MessageStateLabel.MessageListItemViewModelProperty, new Binding("Self"));
            grid.Children.Add(subjectLabel);

            var previewLabel = new Label
            {
                Style = (Style)FindStaticResource("MessagePreview"),
                Margin = new Thickness(0, 3),
                LineBreakMode = LineBreakMode.TailTruncation
            };
            // The preview text is passed through RemoveLineBreaks before display, and the label is
            // tail-truncated.
            previewLabel.SetBinding(Label.TextProperty, new Binding("Preview", converter: (IValueConverter)FindStaticResource("RemoveLineBreaks")));
            previewLabel.SetDynamicResource(Label.TextColorProperty, "MessagePreviewColor");
            Grid.SetColumn(previewLabel, 2);
            Grid.SetRow(previewLabel, 2);
            Grid.SetColumnSpan(previewLabel, 2);
            grid.Children.Add(previewLabel);

            // The date sits right-aligned in row 0, column 3, beside the person label in column 2.
            // TimeUtc is formatted by the TimeToDisplay converter.
            var dateLabel = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                HorizontalTextAlignment = TextAlignment.End,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 0, 2, 0)
            };
            dateLabel.SetDynamicResource(Label.TextColorProperty, "MessageDateColor");
            dateLabel.SetBinding(Label.TextProperty, new Binding("TimeUtc", converter: (IValueConverter)FindStaticResource("TimeToDisplay")));
            Grid.SetRow(dateLabel, 0);
            Grid.SetColumn(dateLabel, 3);
            grid.Children.Add(dateLabel);

            // A one-unit-high rule with a theme colour, placed below the grid inside the returned
            // StackLayout so that each row ends with its own separator.
            var divider = new BoxView
            {
                HeightRequest = 1
            };
            divider.SetDynamicResource(VisualElement.BackgroundColorProperty, "HorizontalRuleColor");

            var container = new StackLayout();
            container.Children.Add(grid);
            container.Children.Add(divider);
            return container;
        }

        /// <summary>
        /// Builds the first-line label in row 0, column 2. Its text is produced by the
        /// SenderOrRecipientList converter from the whole item rather than from a single property.
        /// Its read, unread and error colour setup matches the subject label.
        /// </summary>
        private MessageStateLabel CreatePersonLabel()
        {
            var personLabel = new MessageStateLabel
            {
                LineBreakMode = LineBreakMode.TailTruncation
            };
            Grid.SetRow(personLabel, 0);
            Grid.SetColumn(personLabel, 2);
            personLabel.SetBinding(Label.TextProperty, new Binding("Self", converter: (IValueConverter)FindStaticResource("SenderOrRecipientList")));
            personLabel.SetBinding(Label.FontAttributesProperty, new Binding("IsRead", converter: (IValueConverter)FindStaticResource("BoldRead")));
            personLabel.SetDynamicResource(MessageStateLabel.UnreadColorProperty, "MessageUnreadColor");
            personLabel.SetDynamicResource(MessageStateLabel.ReadColorProperty, "MessageReadColor");
            personLabel.SetValue(MessageStateLabel.ErrorColorProperty, Color.Red);
            personLabel.SetBinding(MessageStateLabel.IsReadProperty, new Binding("IsRead"));
            personLabel.SetBinding(MessageStateLabel.MessageListItemViewModelProperty, new Binding("Self"));
            return personLabel;
        }

        /// <summary>
        /// Looks up the page's own Resources first, then the application's, so a page-level entry
        /// overrides an application-level one with the same key. Returns null when neither has the
        /// key, and the callers' casts then pass null on as the style or converter. The value is
        /// read once here, unlike the SetDynamicResource calls, which keep tracking later changes.
        /// </summary>
        private object FindStaticResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            return null;
        }
    }
}
