/*
 * XAML markup extension ({localization:Translate Some text}) that gives the localized form of its
 * Text through ResourceResolver.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI.Localization
{
    [ContentProperty(nameof(Text))]
    public class TranslateExtension : IMarkupExtension
    {
        public string Text { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            return ResourceResolver.Current.Localize(Text);
        }
    }
}
