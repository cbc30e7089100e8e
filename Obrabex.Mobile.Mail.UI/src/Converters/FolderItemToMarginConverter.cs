using System;
using System.Globalization;
using Obrabex.Mobile.Mail.Common.Navigation;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Converters
{
    /// <summary>
    /// Indents a folder row by its depth (a menu item's Depth, or the depth itself).
    /// </summary>
    public class FolderItemToMarginConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var depth = value is NavigationMenuItem item ? item.Depth : value is int level ? level : 0;
            return new Thickness(12 + depth * 12, 0, 0, 0);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
