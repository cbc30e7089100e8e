/*
 * Picks a status icon for a sent package row: Icon chooses a file name, with waiting access
 * requests outranking the status, and Convert turns that name into an image source; one-way only.
 */
using System;
using System.Globalization;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.ViewModels;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Converters
{
    /// <summary>
    /// The status icon of a sent package row: access requests waiting come first, then its status
    /// (active, pending, expired, revoked); other states show none.
    /// </summary>
    public class PackageStatusIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The type pattern turns a null name into a null source, so no image shows and
            // FromFile is never called without a file.
            return Icon(value as SentPackageListItemViewModel) is string file ? ImageSource.FromFile(file) : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private static string Icon(SentPackageListItemViewModel package)
        {
            // Values that are not a row end here too, since the as-cast in Convert gives null.
            if (package == null)
            {
                return null;
            }

            // Checked before the status: an active package with a waiting request shows the
            // request icon.
            if (package.ContainsAccessRequests)
            {
                return "PackageAccessRequest.png";
            }

            switch (package.Status)
            {
                case PackageStatus.Active:
                    return "PackageActive.png";
                case PackageStatus.Pending:
                // Pending and WaitingApproval share one icon.
                case PackageStatus.WaitingApproval:
                    return "PackagePending.png";
                case PackageStatus.Expired:
                    return "PackageExpired.png";
                case PackageStatus.Revoked:
                    return "PackageRevoked.png";
                // Any other status gets no icon.
                default:
                    return null;
            }
        }
    }
}
