/*
 * Colours a sent package row's background by whether it has waiting access requests; one-way only.
 */
using System;
using System.Globalization;
using Obrabex.Mobile.Mail.ViewModels;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Converters
{
    /// <summary>
    /// Highlights a sent package row whose package has access requests waiting.
    /// </summary>
    public class PackageStatusToBackgroundColor : IValueConverter
    {
        /// <summary>
        /// Set where the converter is declared; the converter itself never assigns it.
        /// </summary>
        public Color PendingAccessRequestsColor { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A row without requests, or any value that is not a row, gets Transparent so that the
            // list's own background shows.
            return value is SentPackageListItemViewModel package && package.ContainsAccessRequests ? PendingAccessRequestsColor : Color.Transparent;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
