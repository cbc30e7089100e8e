/*
 * Creates, in code, the cell for one ordinary message in the list: a SelectableViewCell whose
 * highlight follows the item's IsSelected, holding a two-row grid with a selection checkbox, the
 * sender, the subject and the time, followed by a separator rule. Converters and styles read by
 * key come through FindResource, which searches the elements in parentValues in order and then the
 * application resources, and throws when a key is found nowhere. On iOS the cell alone is exposed
 * to accessibility, with a name made from the subject, while the grid and labels inside it are
 * hidden; other platforms keep their default handling.
 */
using System.Collections.Generic;
using Obrabex.Mobile.Mail.UI.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
    public partial class MessagesPage : MessagesContentPage
    {
        private sealed partial class MessageCellTemplate
        {
            /// <summary>
            /// Elements searched by FindResource in array order, the first match winning; it has to
            /// be assigned before LoadDataTemplate runs because FindResource iterates it without a
            /// null check.
            /// </summary>
            internal object[] parentValues;

            /// <summary>
            /// Builds a new cell on every call; bindings resolve against the row item, apart from
            /// the checkbox visibility, which comes from the nearest MessagesContentPage ancestor.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var item = new SelectableViewCell();
                item.SetBinding(SelectableViewCell.IsHighlightedProperty, new Binding("IsSelected"));
                // true on iOS makes the cell itself the accessible element, while the children
                // below get false there.
                item.SetValue(AutomationProperties.IsInAccessibleTreeProperty, OnIOS(true));
                // For subject "Hello" both the AutomationId and the accessible name become
                // "a_Hello".
                item.SetBinding(Element.AutomationIdProperty, new Binding("Subject", stringFormat: "a_{0}"));
                item.SetBinding(AutomationProperties.NameProperty, new Binding("Subject", stringFormat: "a_{0}"));
                item.SetDynamicResource(SelectableViewCell.SelectedItemBackgroundColorProperty, "SelectedMessageBackgroundColor");
                item.SetDynamicResource(SelectableViewCell.UnselectedItemBackgroundColorProperty, "BackgroundColor");

                // Columns: checkbox (auto), a 12-unit gap, the text column that takes the
                // remaining width, and an auto column for the time.
                var grid = new Grid
                {
                    Padding = new Thickness(12, 15),
                    RowDefinitions =
                    {
                        new RowDefinition { Height = GridLength.Auto },
                        new RowDefinition { Height = GridLength.Auto }
                    },
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = GridLength.Auto },
                        new ColumnDefinition { Width = new GridLength(12) },
                        new ColumnDefinition { Width = GridLength.Star },
                        new ColumnDefinition { Width = GridLength.Auto }
                    }
                };
                grid.SetValue(AutomationProperties.IsInAccessibleTreeProperty, OnIOS(false));

                var checkBoxLayout = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0),
                    IsEnabled = false
                };
                checkBoxLayout.SetValue(Grid.RowProperty, 0);
                checkBoxLayout.SetValue(Grid.RowSpanProperty, 2);
                checkBoxLayout.SetValue(Grid.ColumnProperty, 0);

                // Display-only checkbox: InputTransparent and disabled, so taps go to the cell and
                // the check mark only mirrors IsSelected through a OneWay binding.
                var checkBox = new CheckBox
                {
                    InputTransparent = true,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    HorizontalOptions = LayoutOptions.CenterAndExpand
                };
                checkBox.SetBinding(VisualElement.IsVisibleProperty, new Binding("MultiSelect",
                    source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(MessagesContentPage))));
                checkBox.SetBinding(CheckBox.IsCheckedProperty, new Binding("IsSelected", BindingMode.OneWay));
                checkBox.IsEnabled = false;
                checkBoxLayout.Children.Add(checkBox);
                grid.Children.Add(checkBoxLayout);

                var senderLabel = new MessageStateLabel();
                // The whole item, through the path "Self", goes to the SenderOrRecipientList
                // converter, which produces the sender text.
                senderLabel.SetBinding(Label.TextProperty, new Binding("Self", converter: (IValueConverter)FindResource("SenderOrRecipientList")));
                senderLabel.SetValue(AutomationProperties.IsInAccessibleTreeProperty, OnIOS(false));
                // The sender line uses the primary and secondary text colors for unread and read,
                // which differ from the subject's colors.
                senderLabel.SetDynamicResource(MessageStateLabel.UnreadColorProperty, "TextPrimaryColor");
                senderLabel.SetDynamicResource(MessageStateLabel.ReadColorProperty, "TextSecondaryColor");
                senderLabel.SetBinding(MessageStateLabel.MessageListItemViewModelProperty, new Binding("Self"));
                senderLabel.SetValue(Grid.RowProperty, 0);
                senderLabel.SetValue(Grid.ColumnProperty, 2);
                senderLabel.LineBreakMode = LineBreakMode.TailTruncation;
                grid.Children.Add(senderLabel);

                var subjectLabel = new MessageStateLabel();
                subjectLabel.SetValue(Grid.RowProperty, 1);
                subjectLabel.SetValue(Grid.ColumnProperty, 2);
                // Spans the text and time columns, so a long subject can run under the time before
                // it is truncated.
                subjectLabel.SetValue(Grid.ColumnSpanProperty, 2);
                subjectLabel.SetValue(AutomationProperties.IsInAccessibleTreeProperty, OnIOS(false));
                subjectLabel.Style = (Style)FindResource("MessageSubject");
                subjectLabel.SetBinding(Label.TextProperty, new Binding("Subject"));
                subjectLabel.LineBreakMode = LineBreakMode.TailTruncation;
                subjectLabel.SetDynamicResource(MessageStateLabel.UnreadColorProperty, "MessageUnreadColor");
                subjectLabel.SetDynamicResource(MessageStateLabel.ReadColorProperty, "MessageReadColor");
                subjectLabel.SetValue(MessageStateLabel.ErrorColorProperty, Color.Red);
                subjectLabel.SetBinding(MessageStateLabel.MessageListItemViewModelProperty, new Binding("Self"));
                grid.Children.Add(subjectLabel);

                var timeLabel = new Label();
                timeLabel.SetValue(Grid.RowProperty, 0);
                timeLabel.SetValue(Grid.ColumnProperty, 3);
                timeLabel.SetValue(AutomationProperties.IsInAccessibleTreeProperty, OnIOS(false));
                timeLabel.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                timeLabel.HorizontalTextAlignment = TextAlignment.End;
                timeLabel.VerticalOptions = LayoutOptions.Center;
                timeLabel.SetDynamicResource(Label.TextColorProperty, "MessageDateColor");
                timeLabel.SetBinding(Label.TextProperty, new Binding("TimeUtc", converter: (IValueConverter)FindResource("TimeToDisplay")));
                // Keeps at least 80 units for the time so the auto column does not collapse beside
                // a long sender.
                timeLabel.MinimumWidthRequest = 80;
                timeLabel.Margin = new Thickness(0, 0, 2, 0);
                grid.Children.Add(timeLabel);

                var layout = new StackLayout();
                layout.Children.Add(grid);

                var rule = new BoxView();
                rule.SetDynamicResource(VisualElement.BackgroundColorProperty, "HorizontalRuleColor");
                rule.HeightRequest = 1;
                layout.Children.Add(rule);

                item.View = layout;
                return item;
            }

            /// <summary>
            /// Returns the given value on iOS and null on other platforms.
            /// </summary>
            private static bool? OnIOS(bool value)
            {
                return Device.RuntimePlatform == Device.iOS ? (bool?)value : null;
            }

            /// <summary>
            /// Returns the first match from parentValues, then the application resources. It throws
            /// KeyNotFoundException when the key is found nowhere, so a missing key fails the
            /// cell's creation instead of yielding null.
            /// </summary>
            private object FindResource(string key)
            {
                foreach (var parent in parentValues)
                {
                    if (parent is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out var value))
                        return value;
                }

                if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out var appValue))
                    return appValue;

                throw new KeyNotFoundException($"StaticResource not found for key {key}");
            }
        }
    }
}
