/*
 * Formats a byte count by dividing by 1024 until it fits a unit, rounded to one decimal in the
 * current culture; one-way only.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Converters
{
    /// <summary>
    /// A size in bytes as text: "512 B", "2 KB", "1.5 MB", "1.2 GB".
    /// </summary>
    public class FileSizeConverter : IValueConverter
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB" };

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value goes through ToString and is parsed with the invariant culture; null or
            // text that is not a number gives an empty string.
            if (value == null || !double.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var size))
            {
                return string.Empty;
            }

            var unit = 0;
            // Worked: 1572864 becomes 1536 and then 1.5, unit MB. GB is the last unit, so 5 TB
            // shows as "5120 GB"; sizes under 1024, negatives included, stay in bytes.
            while (size >= 1024 && unit < Units.Length - 1)
            {
                size /= 1024;
                unit++;
            }

            return $"{Math.Round(size, 1).ToString(CultureInfo.CurrentCulture)} {Units[unit]}";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
