/*
 * Picks a badge colour for a name from a fixed palette. The choice depends only on the characters of
 * the name, so a name gets the same colour on every run.
 */
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Controls
{
    public static class ColorChooser
    {
        private static readonly Color[] Palette =
        {
            Color.FromHex("#001560"),
            Color.FromHex("#D82864"),
            Color.FromHex("#4D2C93"),
            Color.FromHex("#00857C"),
            Color.FromHex("#F7941D"),
            Color.FromHex("#2E7D32"),
            Color.FromHex("#1565C0"),
            Color.FromHex("#6D4C41")
        };

        public static Color GetColor(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return Palette[0];
            }

            var sum = 0;
            foreach (var c in name.ToLowerInvariant())
            {
                sum += c;
            }

            return Palette[sum % Palette.Length];
        }
    }
}
