/*
 * The Android side of the shared ShadowEffect: lifts the element's view by the effect's radius, so
 * the system draws its shadow below it.
 */
using System.Linq;
using Obrabex.Mobile.Mail.UI.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ResolutionGroupName("Obrabex.Mobile.Mail.UI")]
[assembly: ExportEffect(typeof(Obrabex.Mobile.Droid.Effects.PanelShadowEffect), "PanelShadowEffect")]
namespace Obrabex.Mobile.Droid.Effects
{
    public class PanelShadowEffect : PlatformEffect
    {
        protected override void OnAttached()
        {
            var effect = (ShadowEffect)Element.Effects.FirstOrDefault(e => e is ShadowEffect);
            if (effect != null)
            {
                Container.Elevation = effect.Radius;
            }
        }

        protected override void OnDetached()
        {
            Container.Elevation = 0;
        }
    }
}
