/*
 * Routes to a platform effect by the name given in the constructor, carrying shadow radius and X/Y
 * offsets for it.
 */
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Controls
{
    public class ShadowEffect : RoutingEffect
    {
        public float Radius { get; set; }
        public float DistanceX { get; set; }
        public float DistanceY { get; set; }

        public ShadowEffect() : base("Obrabex.Mobile.Mail.UI.PanelShadowEffect")
        {
        }
    }
}
