/*
 * Maps a file name to a colour by its lower-cased extension, so letter case does not matter;
 * one-way only.
 */
using System;
using System.Globalization;
using System.IO;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Converters
{
    /// <summary>
    /// The colour of an attachment's file icon, by its extension.
    /// </summary>
    public class FileExtensionColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value that is not a string becomes an empty name, which has no extension and falls
            // to gray; only the last extension counts, so "data.XLSX" gives green and
            // "backup.tar.gz" gives gray.
            switch (Path.GetExtension(value as string ?? string.Empty).ToLowerInvariant())
            {
                case ".pdf":
                    return Color.FromHex("#D32F2F");
                case ".doc":
                case ".docx":
                    return Color.FromHex("#1565C0");
                case ".xls":
                case ".xlsx":
                case ".csv":
                    return Color.FromHex("#2E7D32");
                case ".ppt":
                case ".pptx":
                    return Color.FromHex("#E65100");
                // Images, archives and text files get glyphs of their own from
                // FileExtensionIconConverter but share this gray.
                default:
                    return Color.Gray;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
