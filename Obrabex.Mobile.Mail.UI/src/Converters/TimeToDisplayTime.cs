using System;
using System.Globalization;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Converters
{
    /// <summary>
    /// A message time as the lists show it, in local time: the time of day for today, the day name
    /// within the last week, day and month within the year, else the full short date.
    /// </summary>
    public class TimeToDisplayTime : IValueConverter
    {
        public static string Convert(DateTime time)
        {
            return Convert(time, DateTime.Now);
        }

        public static string Convert(DateTime time, DateTime now)
        {
            var local = time.Kind == DateTimeKind.Local ? time : time.ToLocalTime();
            if (local.Date == now.Date)
            {
                return local.ToString("t", CultureInfo.CurrentCulture);
            }

            if (local.Date > now.Date.AddDays(-7) && local.Date < now.Date)
            {
                return local.ToString("ddd", CultureInfo.CurrentCulture);
            }

            if (local.Year == now.Year)
            {
                return local.ToString("d MMM", CultureInfo.CurrentCulture);
            }

            return local.ToString("d", CultureInfo.CurrentCulture);
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is DateTime time ? Convert(time) : string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
