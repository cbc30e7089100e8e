/*
 * Builds, in code, the visual tree for one draft row in the messages list: a grid with a selection
 * checkbox, read and attachment icons, the sender, a "[draft]" tag before the subject, a preview
 * line and a time, followed by a one-unit separator. MessageItemTemplate keeps the element it was
 * created for and uses it as the starting point of the resource lookup. Every converter, style and
 * color it reads by key comes through FindResource, which walks up from that owner and then falls
 * back to the application resources. ApplyMessageState gives the sender and subject labels the
 * same read, unread and error coloring and the same bold-when-unread binding.
 */
using System.Diagnostics.CodeAnalysis;
using Obrabex.Mobile.Mail.UI.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
    [SuppressMessage("Redundancy", "RCS1163:Unused parameter.", Justification = "XAML")]
    [SuppressMessage("Redundancy", "RCS1213:Remove unused member declaration.", Justification = "XAML")]
    public partial class MessagesPage : MessagesContentPage
    {
        /// <summary>
        /// Produces draft row views for an owner element; the owner is only used to find resources,
        /// not as a parent of the returned view.
        /// </summary>
        private sealed class MessageItemTemplate
        {
            /// <summary>
            /// Starting point for FindResource; its Parent chain is read at the moment a resource
            /// is looked up, not when the template is constructed.
            /// </summary>
            private readonly VisualElement owner;

            internal MessageItemTemplate(VisualElement owner)
            {
                this.owner = owner;
            }

            /// <summary>
            /// Returns a new StackLayout for each call, so every row gets its own controls; all
            /// bindings are relative to the row's binding context except the checkbox visibility,
            /// which looks up the nearest MessagesContentPage ancestor.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var root = new StackLayout();

                var itemGrid = new Grid { Padding = new Thickness(12d, 15d) };
                // For a subject of "Hello" the grid's AutomationId becomes "a_SubjectHello".
                itemGrid.SetBinding(Element.AutomationIdProperty, new Binding("Subject", stringFormat: "a_Subject{0}"));
                // Rows: sender line and subject line size to their content, and the preview row
                // takes the remaining height.
                itemGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                itemGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                itemGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
                // Columns: the checkbox (auto), a fixed 16-unit icon column, then two equal star
                // columns for text, with the time in the last one.
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16d) });
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

                // Disabled wrapper so the checkbox spans all three rows without reacting to input.
                var selectionLayout = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Padding = new Thickness(0d),
                    Margin = new Thickness(0d),
                    IsEnabled = false
                };
                Grid.SetRow(selectionLayout, 0);
                Grid.SetRowSpan(selectionLayout, 3);
                Grid.SetColumn(selectionLayout, 0);

                // InputTransparent and IsEnabled = false leave the checkbox as a display only, so
                // taps reach the row and the row's selection drives the check mark.
                var selectionCheckBox = new CheckBox
                {
                    InputTransparent = true,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    HorizontalOptions = LayoutOptions.CenterAndExpand
                };
                // Shown only while the nearest MessagesContentPage ancestor has MultiSelect set.
                selectionCheckBox.SetBinding(VisualElement.IsVisibleProperty, new Binding("MultiSelect", source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(MessagesContentPage))));
                // OneWay, so the checkbox can never write a selection back to the item.
                selectionCheckBox.SetBinding(CheckBox.IsCheckedProperty, new Binding("IsSelected", BindingMode.OneWay));
                selectionCheckBox.IsEnabled = false;
                selectionLayout.Children.Add(selectionCheckBox);
                itemGrid.Children.Add(selectionLayout);

                var readIndicator = new Image { Source = "MessageReadIndicator.png" };
                Grid.SetColumn(readIndicator, 1);
                Grid.SetRow(readIndicator, 0);
                // On iOS the icon is kept out of the accessibility tree; elsewhere the value is
                // null.
                AutomationProperties.SetIsInAccessibleTree(readIndicator, AccessibleTreeValue());
                // BoolNegate turns IsRead into visibility, so the indicator shows for unread
                // messages; FallbackValue false hides it when the binding cannot produce a value.
                readIndicator.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsRead", converter: (IValueConverter)FindResource("BoolNegate")) { FallbackValue = false });
                readIndicator.VerticalOptions = LayoutOptions.Center;
                readIndicator.HorizontalOptions = LayoutOptions.Center;
                itemGrid.Children.Add(readIndicator);

                var attachmentIcon = new Image { Source = "AttachmentIcon.png" };
                // Shown only for messages with attachments, hidden when the binding has no value.
                attachmentIcon.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasAttachments") { FallbackValue = false });
                Grid.SetColumn(attachmentIcon, 1);
                Grid.SetRow(attachmentIcon, 1);
                AutomationProperties.SetIsInAccessibleTree(attachmentIcon, AccessibleTreeValue());
                attachmentIcon.VerticalOptions = LayoutOptions.Center;
                attachmentIcon.HorizontalOptions = LayoutOptions.Center;
                itemGrid.Children.Add(attachmentIcon);

                var senderLabel = new MessageStateLabel();
                // The binding path "Self" hands the whole item to the converter, which produces
                // the text shown in the sender slot.
                senderLabel.SetBinding(Label.TextProperty, new Binding("Self", converter: (IValueConverter)FindResource("SenderOrRecipientList")));
                ApplyMessageState(senderLabel);
                AutomationProperties.SetIsInAccessibleTree(senderLabel, AccessibleTreeValue());
                Grid.SetRow(senderLabel, 0);
                Grid.SetColumn(senderLabel, 2);
                senderLabel.LineBreakMode = LineBreakMode.TailTruncation;
                itemGrid.Children.Add(senderLabel);

                // Nested grid puts the auto-width draft tag and the subject side by side across
                // both text columns of row 1.
                var subjectGrid = new Grid { Margin = new Thickness(0d, 3d) };
                Grid.SetRow(subjectGrid, 1);
                Grid.SetColumn(subjectGrid, 2);
                Grid.SetColumnSpan(subjectGrid, 2);
                AutomationProperties.SetIsInAccessibleTree(subjectGrid, AccessibleTreeValue());
                subjectGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                subjectGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

                var draftLabel = new Label { Text = "[draft]" };
                AutomationProperties.SetIsInAccessibleTree(draftLabel, AccessibleTreeValue());
                // Same BoldRead binding as the state labels, so the tag's weight follows the
                // subject's.
                draftLabel.SetBinding(Label.FontAttributesProperty, new Binding("IsRead", converter: (IValueConverter)FindResource("BoldRead")));
                draftLabel.Style = (Style)FindResource("MessageSubject");
                // A locally set TextColor takes precedence over any color the MessageSubject style
                // sets, so the tag keeps this color.
                draftLabel.TextColor = (Color)FindResource("ObrabexOrange");
                subjectGrid.Children.Add(draftLabel);

                var subjectLabel = new MessageStateLabel();
                Grid.SetColumn(subjectLabel, 1);
                AutomationProperties.SetIsInAccessibleTree(subjectLabel, AccessibleTreeValue());
                subjectLabel.SetBinding(Label.TextProperty, new Binding("Subject"));
                subjectLabel.LineBreakMode = LineBreakMode.TailTruncation;
                ApplyMessageState(subjectLabel);
                subjectGrid.Children.Add(subjectLabel);
                itemGrid.Children.Add(subjectGrid);

                var previewLabel = new Label { Style = (Style)FindResource("MessagePreview") };
                AutomationProperties.SetIsInAccessibleTree(previewLabel, AccessibleTreeValue());
                // RemoveLineBreaks flattens the preview so it fits the single truncated line.
                previewLabel.SetBinding(Label.TextProperty, new Binding("Preview", converter: (IValueConverter)FindResource("RemoveLineBreaks")));
                // Dynamic resources follow later changes to the resource, for example a theme
                // switch, while keys read through FindResource are fixed at creation.
                previewLabel.SetDynamicResource(Label.TextColorProperty, "MessagePreviewColor");
                Grid.SetColumn(previewLabel, 2);
                Grid.SetRow(previewLabel, 2);
                Grid.SetColumnSpan(previewLabel, 2);
                previewLabel.LineBreakMode = LineBreakMode.TailTruncation;
                itemGrid.Children.Add(previewLabel);

                var timeLabel = new Label { FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) };
                timeLabel.SetDynamicResource(Label.TextColorProperty, "MessageDateColor");
                AutomationProperties.SetIsInAccessibleTree(timeLabel, AccessibleTreeValue());
                // The TimeToDisplay converter turns the UTC timestamp into the displayed text.
                timeLabel.SetBinding(Label.TextProperty, new Binding("TimeUtc", converter: (IValueConverter)FindResource("TimeToDisplay")));
                timeLabel.HorizontalTextAlignment = TextAlignment.End;
                timeLabel.VerticalOptions = LayoutOptions.Center;
                Grid.SetRow(timeLabel, 0);
                Grid.SetColumn(timeLabel, 3);
                timeLabel.Margin = new Thickness(0d, 0d, 2d, 0d);
                itemGrid.Children.Add(timeLabel);

                root.Children.Add(itemGrid);

                // One-unit rule below each row, colored by the HorizontalRuleColor resource.
                var separator = new BoxView { HeightRequest = 1d };
                separator.SetDynamicResource(VisualElement.BackgroundColorProperty, "HorizontalRuleColor");
                root.Children.Add(separator);

                return root;
            }

            /// <summary>
            /// Gives a MessageStateLabel the unread and read colors as dynamic resources, a fixed
            /// red error color, the IsRead state, the bold-when-unread font binding and the whole
            /// item through the "Self" path.
            /// </summary>
            private void ApplyMessageState(MessageStateLabel label)
            {
                label.SetBinding(Label.FontAttributesProperty, new Binding("IsRead", converter: (IValueConverter)FindResource("BoldRead")));
                label.SetDynamicResource(MessageStateLabel.UnreadColorProperty, "MessageUnreadColor");
                label.SetDynamicResource(MessageStateLabel.ReadColorProperty, "MessageReadColor");
                label.SetValue(MessageStateLabel.ErrorColorProperty, Color.Red);
                label.SetBinding(MessageStateLabel.IsReadProperty, new Binding("IsRead"));
                label.SetBinding(MessageStateLabel.MessageListItemViewModelProperty, new Binding("Self"));
            }

            /// <summary>
            /// true would be wrong here: iOS gets false so the children stay out of the
            /// accessibility tree, and other platforms get null.
            /// </summary>
            private static bool? AccessibleTreeValue()
            {
                return Device.RuntimePlatform == Device.iOS ? false : (bool?)null;
            }

            /// <summary>
            /// Searches the owner, then each ancestor in turn, returning the first VisualElement
            /// resource dictionary holding the key, so a nearer element overrides farther ones;
            /// then the application resources are checked. Returns null when no dictionary has the
            /// key, and callers cast the result directly.
            /// </summary>
            private object FindResource(string key)
            {
                Element element = owner;
                while (element != null)
                {
                    if (element is VisualElement visual && visual.Resources != null && visual.Resources.TryGetValue(key, out var value))
                    {
                        return value;
                    }

                    element = element.Parent;
                }

                if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var appValue))
                {
                    return appValue;
                }

                return null;
            }
        }
    }
}
