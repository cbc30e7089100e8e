/*
 * Builds in code the view for one row of the folder tree: an icon, the folder's name, a count and
 * a separator line beneath them. Every binding is relative to the row's folder item. Converters
 * and the separator style are fetched by key through FindResource, which searches the elements in
 * parentValues before the application's resources. MainPage.LoadFolderItemTemplate creates one
 * instance per row, with the flyout as its only parent element.
 */
using Obrabex.Mobile.Mail.UI.Controls;

using System;
using System.Collections.Generic;

using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI
{
    public partial class MainPage : MailFlyoutPage
    {
        private sealed partial class FolderItemTemplate
        {
            /// <summary>
            /// These elements have their Resources searched in array order by FindResource. When it
            /// is null, only the application's resources are searched.
            /// </summary>
            internal object[] parentValues;

            internal object LoadDataTemplate()
            {
                // The grid has two rows and three columns. The icon, name and count share the
                // first row, and the separator spans all three columns of the second row.
                var grid = new Grid
                {
                    Margin = new Thickness(0, 0, 0, 0),
                    Padding = new Thickness(0),
                    VerticalOptions = LayoutOptions.Center
                };

                if (Device.RuntimePlatform == Device.iOS)
                    AutomationProperties.SetIsInAccessibleTree(grid, true);

                // On Android the AutomationId takes the converted description with an a_ prefix,
                // so a description D becomes a_D. The accessibility name below gets the same text
                // on every platform.
                if (Device.RuntimePlatform == Device.Android)
                    grid.SetBinding(Element.AutomationIdProperty, new Binding(".", converter: (IValueConverter)FindResource("MailboxToDesc"), stringFormat: "a_{0}"));

                grid.SetBinding(AutomationProperties.NameProperty, new Binding(".", converter: (IValueConverter)FindResource("MailboxToDesc"), stringFormat: "a_{0}"));

                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var icon = new Image();
                icon.SetBinding(Image.SourceProperty, new Binding(".", converter: (IValueConverter)FindResource("MailboxToType")));
                // The icon's margin is not fixed; the FolderItemToMargin converter computes it for
                // each folder item.
                icon.SetBinding(View.MarginProperty, new Binding(".", converter: (IValueConverter)FindResource("FolderItemToMargin")));
                icon.WidthRequest = 24.0;
                icon.VerticalOptions = LayoutOptions.Center;
                icon.HeightRequest = 24.0;
                // No row or column is set on the icon, so it falls in row 0, column 0.
                grid.Children.Add(icon);

                var nameLabel = new FolderSelectedLabel();
                Grid.SetRow(nameLabel, 0);
                Grid.SetColumn(nameLabel, 1);
                nameLabel.Margin = new Thickness(4, 0, 0, 0);
                nameLabel.SetDynamicResource(VisualElement.StyleProperty, "UbuntuSmall");
                // State comes from the item's Selected, IsFullMailbox and Type properties. The
                // colours are dynamic resources, so a changed resource reaches rows that already
                // exist.
                nameLabel.SetBinding(FolderSelectedLabel.IsSelectedProperty, "Selected");
                nameLabel.SetDynamicResource(FolderSelectedLabel.SelectedColorProperty, "SelectedFolderColor");
                nameLabel.SetDynamicResource(FolderSelectedLabel.SentPackagesColorProperty, "HyperlinkColor");
                nameLabel.SetBinding(FolderSelectedLabel.IsFullMailboxProperty, "IsFullMailbox");
                nameLabel.SetBinding(FolderSelectedLabel.FolderTypeProperty, "Type");
                nameLabel.SetDynamicResource(FolderSelectedLabel.UnselectedColorProperty, "TextPrimaryColor");
                nameLabel.SetBinding(Label.TextProperty, new Binding(".", converter: (IValueConverter)FindResource("MailboxToDesc")));
                nameLabel.VerticalOptions = LayoutOptions.Center;
                grid.Children.Add(nameLabel);

                var countLabel = new FolderSelectedLabel();
                Grid.SetRow(countLabel, 0);
                Grid.SetColumn(countLabel, 2);
                countLabel.Padding = new Thickness(3.0);
                // The micro named size is resolved for this label on the running platform.
                countLabel.FontSize = Device.GetNamedSize(NamedSize.Micro, countLabel);
                countLabel.SetBinding(FolderSelectedLabel.IsSelectedProperty, "Selected");
                countLabel.SetDynamicResource(FolderSelectedLabel.SelectedColorProperty, "SelectedFolderColor");
                countLabel.SetDynamicResource(FolderSelectedLabel.UnselectedColorProperty, "TextPrimaryColor");
                countLabel.SetDynamicResource(FolderSelectedLabel.SentPackagesColorProperty, "HyperlinkColor");
                countLabel.SetBinding(FolderSelectedLabel.IsFullMailboxProperty, "IsFullMailbox");
                countLabel.SetBinding(FolderSelectedLabel.FolderTypeProperty, "Type");
                countLabel.SetBinding(Label.TextProperty, "DisplayCount");
                // Both the text and the visibility of the count derive from DisplayCount, so they
                // update together when that property changes.
                countLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("DisplayCount", converter: (IValueConverter)FindResource("FolderCountToVisible")));
                countLabel.VerticalOptions = LayoutOptions.Center;
                countLabel.HorizontalOptions = LayoutOptions.End;
                grid.Children.Add(countLabel);

                var separator = new BoxView();
                Grid.SetRow(separator, 1);
                Grid.SetColumn(separator, 0);
                separator.VerticalOptions = LayoutOptions.Center;
                Grid.SetColumnSpan(separator, 3);
                // The MenuSeparator style must be found by FindResource. InitializeComponent puts
                // it in the flyout's resources along with the converters.
                separator.Style = (Style)FindResource("MenuSeparator");
                grid.Children.Add(separator);

                return grid;
            }

            /// <summary>
            /// Returns the first match from a VisualElement parent, in array order, and skips
            /// entries that are not VisualElements. After that it tries the application's
            /// resources.
            /// </summary>
            private object FindResource(string key)
            {
                if (parentValues != null)
                {
                    foreach (var parent in parentValues)
                    {
                        if (parent is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out var value))
                            return value;
                    }
                }

                if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue(key, out var appValue))
                    return appValue;

                // A key found nowhere throws KeyNotFoundException, so building the row fails at
                // once instead of continuing with a null converter or style.
                throw new KeyNotFoundException($"StaticResource not found for key {key}");
            }
        }
    }
}
