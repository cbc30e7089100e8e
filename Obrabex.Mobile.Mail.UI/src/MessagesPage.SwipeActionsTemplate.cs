/*
 * Builds the swipe panel shown behind a message row: three equal columns for mark read or unread,
 * move and delete, each a tappable grid holding a centered icon. CreateActionGrid binds the tap of
 * each grid to a command named on the row's binding context, and CreateActionImage makes the icon
 * and registers it under a name in a fresh NameScope. Colors and the read-state icon converter
 * come through FindStaticResource, which searches parentValues and then the application resources
 * and throws when neither has the key.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Obrabex.Mobile.Mail.UI
{
    public partial class MessagesPage : Controls.MessagesContentPage
    {
        private sealed partial class SwipeActionsTemplate
        {
            /// <summary>
            /// Optional elements searched by FindStaticResource in array order; null simply skips
            /// the search.
            /// </summary>
            internal object[] parentValues;

            internal object LoadDataTemplate()
            {
                var actionsGrid = new Grid();
                // A new scope on each call, so the three image names are unique within one panel
                // and are not shared with other rows.
                var nameScope = new NameScope();
                NameScope.SetNameScope(actionsGrid, nameScope);

                if (Device.RuntimePlatform == Device.iOS)
                    AutomationProperties.SetIsInAccessibleTree(actionsGrid, false);

                // Three equal star columns give each action a third of the width.
                actionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                actionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                actionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

                var markEmailGrid = CreateActionGrid("a_MarkEmail", 0, "MarkEmail");
                markEmailGrid.SetDynamicResource(VisualElement.BackgroundColorProperty, "ObrabexBlue");
                var markEmailImage = CreateActionImage(nameScope, "MarkEmailImage", 28);
                // MessageIsReadToIcon picks the icon from IsRead, so the button shows the opposite
                // action to the current state.
                markEmailImage.SetBinding(Image.SourceProperty, new Binding("IsRead", converter: (IValueConverter)FindStaticResource("MessageIsReadToIcon")));
                markEmailGrid.Children.Add(markEmailImage);
                actionsGrid.Children.Add(markEmailGrid);

                var moveGrid = CreateActionGrid("a_MoveMessage", 1, "Move");
                moveGrid.SetDynamicResource(VisualElement.BackgroundColorProperty, "ObrabexBlue");
                var moveImage = CreateActionImage(nameScope, "MoveImage", 24);
                moveImage.Source = ImageSource.FromFile("MoveIcon.png");
                moveGrid.Children.Add(moveImage);
                actionsGrid.Children.Add(moveGrid);

                var deleteGrid = CreateActionGrid("a_DeleteMessage", 2, "Delete");
                // Read once from resources, unlike the other two backgrounds, which are dynamic
                // and follow later resource changes.
                deleteGrid.BackgroundColor = (Color)FindStaticResource("WarningBackgroundColor");
                var deleteImage = CreateActionImage(nameScope, "DeleteImage", 24);
                deleteImage.Source = ImageSource.FromFile("DeleteIcon.png");
                deleteGrid.Children.Add(deleteImage);
                actionsGrid.Children.Add(deleteGrid);

                return actionsGrid;
            }

            /// <summary>
            /// Fills its column and runs the command found at commandPath on the binding context
            /// when tapped, for example "Delete" for the delete action.
            /// </summary>
            private static Grid CreateActionGrid(string automationId, int column, string commandPath)
            {
                var grid = new Grid
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    AutomationId = automationId
                };
                Grid.SetColumn(grid, column);

                var tapGesture = new TapGestureRecognizer();
                tapGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(commandPath));
                grid.GestureRecognizers.Add(tapGesture);

                return grid;
            }

            /// <summary>
            /// Makes a square, centered icon of the given size, 28 for mark and 24 for move and
            /// delete, registered under name in nameScope.
            /// </summary>
            private static Image CreateActionImage(NameScope nameScope, string name, double size)
            {
                var image = new Image
                {
                    BackgroundColor = Color.Transparent,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    HeightRequest = size,
                    WidthRequest = size
                };
                // The action grid has no row or column definitions, so cell 0,0 is its only cell.
                Grid.SetColumn(image, 0);
                Grid.SetRow(image, 0);

                ((INameScope)nameScope).RegisterName(name, image);
                // StyleId takes the registered name only when nothing set it before, keeping an
                // existing value.
                if (image.StyleId == null)
                    image.StyleId = name;

                return image;
            }

            /// <summary>
            /// Returns the first match among parentValues, then from the application resources. A
            /// key found in neither throws KeyNotFoundException, which stops the panel from being
            /// built.
            /// </summary>
            private object FindStaticResource(string key)
            {
                if (parentValues != null)
                {
                    foreach (var parent in parentValues)
                    {
                        if (parent is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out var value))
                            return value;
                    }
                }

                if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue(key, out var applicationValue))
                    return applicationValue;

                throw new KeyNotFoundException($"StaticResource not found for key {key}");
            }
        }
    }
}
