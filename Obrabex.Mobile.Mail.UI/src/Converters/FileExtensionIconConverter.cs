/*
 * Maps a file name to a glyph character by its lower-cased extension; it covers the same
 * extensions as FileExtensionColorConverter plus image, archive and text kinds, and converts one
 * way only.
 */
using System;
using System.Globalization;
using System.IO;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Converters
{
    /// <summary>
    /// The file icon (a Font Awesome glyph) for an attachment's file name, by its extension.
    /// </summary>
    public class FileExtensionIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-string value becomes an empty name with no extension and takes the
            // default glyph; only the last extension counts, so "logs.tar.gz" takes the archive
            // glyph and "Photo.JPG" the image glyph.
            switch (Path.GetExtension(value as string ?? string.Empty).ToLowerInvariant())
            {
                case ".pdf":
                    return "\uF1C1";
                case ".doc":
                case ".docx":
                    return "\uF1C2";
                case ".xls":
                case ".xlsx":
                case ".csv":
                    return "\uF1C3";
                case ".ppt":
                case ".pptx":
                    return "\uF1C4";
                case ".png":
                case ".jpg":
                case ".jpeg":
                case ".gif":
                    return "\uF1C5";
                case ".zip":
                case ".7z":
                case ".gz":
                    return "\uF1C6";
                case ".txt":
                    return "\uF15C";
                // Any extension not listed above, or none at all, gets this glyph.
                default:
                    return "\uF15B";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
