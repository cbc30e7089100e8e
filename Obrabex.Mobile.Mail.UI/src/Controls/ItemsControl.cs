/*
 * Empty generic view whose type parameter TVisual must be a BindableObject.
 */
namespace Obrabex.Mobile.Mail.UI.Controls
{
    using Xamarin.Forms;

    public class ItemsControl<TVisual> : View where TVisual : BindableObject
    {
    }
}
