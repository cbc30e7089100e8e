/*
 * Builds the swipe template for deleting a message. Each time the template is instantiated, it
 * creates a new root grid that holds a warning-colored grid with a centered delete icon. Tapping
 * that grid runs the Delete command from the item's binding context. The background color comes
 * from the page's resources first, then from the application's.
 */
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Obrabex.Mobile.Mail.UI
{
    /// <summary>
    /// The messages landing page.
    /// </summary>
    public partial class MessagesPage : Controls.MessagesContentPage
    {
        /// <summary>
        /// Creates the swipe template that lets a message be deleted.
        /// </summary>
        private DataTemplate CreateDeleteSwipeTemplate()
        {
            // The factory runs once per instantiation, so each swiped item gets its own controls
            // and name scope.
            return new DataTemplate(() =>
            {
                var deleteImage = new Image
                {
                    StyleId = "DeleteImage",
                    BackgroundColor = Color.Transparent,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    HeightRequest = 24d,
                    WidthRequest = 24d,
                    Source = ImageSource.FromFile("DeleteIcon.png")
                };
                Grid.SetColumn(deleteImage, 0);
                Grid.SetRow(deleteImage, 0);

                var deleteTap = new TapGestureRecognizer();
                // The "Delete" path resolves against the binding context inherited by the swiped
                // item, not against the page.
                deleteTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("Delete"));

                var deleteGrid = new Grid
                {
                    BackgroundColor = GetResourceColor("WarningBackgroundColor"),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    AutomationId = "a_DeleteMessage",
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                deleteGrid.GestureRecognizers.Add(deleteTap);
                deleteGrid.Children.Add(deleteImage);

                var rootGrid = new Grid();
                var nameScope = new NameScope();
                // Registering the image in a name scope on the root lets it be found by the name
                // "DeleteImage" from that root.
                NameScope.SetNameScope(rootGrid, nameScope);
                ((INameScope)nameScope).RegisterName("DeleteImage", deleteImage);

                if (Device.RuntimePlatform == Device.iOS)
                {
                    AutomationProperties.SetIsInAccessibleTree(rootGrid, false);
                }

                rootGrid.Children.Add(deleteGrid);
                return rootGrid;
            });
        }

        private Color GetResourceColor(string key)
        {
            // Page-level entries take precedence, and a null Resources falls through to the
            // application lookup.
            if (Resources != null && Resources.TryGetValue(key, out var value))
            {
                return (Color)value;
            }

            // A key missing from both dictionaries makes this indexer throw, and a non-Color value
            // fails either cast.
            return (Color)Application.Current.Resources[key];
        }
    }
}
