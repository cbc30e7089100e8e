/*
 * Maps a file extension to an icon glyph string and a tint colour. Both methods strip leading dots
 * and lower-case the input before matching, so ".PDF", "pdf" and "..pdf" all match the pdf case. A
 * null extension reaches the default case through the null-conditional operator, so unknown or
 * missing extensions get the default icon or the caller's colour.
 */
using System.Drawing;

namespace Obrabex.Mobile.Mail.Common.Extensions
{
    public static class FileExtensions
    {
        #region Font Awesome icons

        private const string DEFAULT_ICON = "\uf15b";        // Default
        private const string WORD_ICON = "\uf1c2";           // Microsoft Word
        private const string EXCEL_ICON = "\uf1c3";          // Microsoft Excel
        private const string POWERPOINT_ICON = "\uf1c4";     // Microsoft PowerPoint
        private const string PDF_ICON = "\uf1c1";            // PDF
        private const string IMAGE_ICON = "\uf1c5";          // Image
        private const string VIDEO_ICON = "\uf1c8";          // Video
        private const string ARCHIVE_ICON = "\uf1c6";        // Archive
        private const string AUDIO_ICON = "\uf1c7";          // Audio
        private const string FILE_ICON = "\uf15c";           // Document
        private const string PHOTOVIDEO_ICON = "\uf87c";     // Video and Photo Library

        /// <summary>
        /// Public access to the fallback glyph, the same value GetExtensionIcon returns for
        /// unmatched input.
        /// </summary>
        public static string Default => DEFAULT_ICON;

        #endregion

        public static string GetExtensionIcon(string extension)
        {
            // Example: ".Docx" trims to "Docx", lowers to "docx" and returns WORD_ICON; an empty
            // string and null both fall through to DEFAULT_ICON.
            switch (extension?.TrimStart('.').ToLower())
            {
                case "docx":
                case "doc":
                    return WORD_ICON;
                case "xls":
                case "xlsx":
                case "csv":
                    return EXCEL_ICON;
                case "ppt":
                case "pptx":
                    return POWERPOINT_ICON;
                case "pdf":
                    return PDF_ICON;
                case "jpg":
                case "jpeg":
                case "gif":
                case "png":
                case "bmp":
                case "tiff":
                case "heic":
                    return IMAGE_ICON;
                case "mp4":
                case "mov":
                    return VIDEO_ICON;
                case "zip":
                // Both the "7zip" and "7z" spellings map to the archive glyph.
                case "7zip":
                case "7z":
                case "gzip":
                case "gz":
                case "rar":
                    return ARCHIVE_ICON;
                case "mp3":
                case "wav":
                    return AUDIO_ICON;
                // Only txt gets FILE_ICON; other text-like extensions fall to DEFAULT_ICON.
                case "txt":
                    return FILE_ICON;
                default:
                    return DEFAULT_ICON;
            }
        }

        /// <summary>
        /// Only Word, spreadsheet, presentation and PDF extensions get their own colour; images,
        /// media and archives return defaultColor even though GetExtensionIcon gives them specific
        /// glyphs.
        /// </summary>
        public static System.Drawing.Color GetExtensionColor(string extension, System.Drawing.Color defaultColor)
        {
            // Example: "CSV" lowers to "csv" and returns Green, the same group that gets
            // EXCEL_ICON in GetExtensionIcon.
            switch (extension?.TrimStart('.').ToLower())
            {
                case "docx":
                case "doc":
                    return System.Drawing.Color.DarkBlue;
                case "xls":
                case "xlsx":
                case "csv":
                    return System.Drawing.Color.Green;
                case "ppt":
                case "pptx":
                    return System.Drawing.Color.OrangeRed;
                case "pdf":
                    return System.Drawing.Color.Red;
                default:
                    return defaultColor;
            }
        }
    }
}
