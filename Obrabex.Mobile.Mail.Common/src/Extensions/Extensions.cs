/*
 * Shared extension helpers for the mail app: copying and bulk adding to collections, reply and
 * forward subjects and quoted bodies, localized alerts, typed reads and writes of device settings
 * under fixed keys, a depth-first folder search, and small mappings to analytics names and display
 * items. Settings values are stored as strings, so each int getter parses with int.TryParse and
 * each setter writes the value's ToString, and the two round-trip. The folder search awaits each
 * subfolder listing in turn and stops at the first match.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.Common.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace Obrabex.Mobile.Mail.Common.Extensions
{
    public static class Extensions
    {
        /// <summary>
        /// Copies into a new array sized to the current Count, so an empty collection yields an
        /// empty array.
        /// </summary>
        public static T[] ToArray<T>(this System.Collections.ObjectModel.ObservableCollection<T> source)
        {
            var destination = new T[source.Count];
            source.CopyTo(destination, 0);
            return destination;
        }

        /// <summary>
        /// A null items sequence is treated as empty, so nothing is added; otherwise each item goes
        /// through the target's own Add, in order.
        /// </summary>
        public static void AddRange<T>(this ICollection<T> source, IEnumerable<T> items)
        {
            foreach (T item in items ?? new T[0])
            {
                source.Add(item);
            }
        }

        /// <summary>
        /// Puts the prefix and one space in front of the subject unless the subject already starts
        /// with the prefix, compared case-insensitively in the current culture; e.g. "Hello" gives
        /// "RE: Hello", "re: Hello" is returned unchanged, and a null or empty subject gives just
        /// "RE:".
        /// </summary>
        public static string GetReplySubject(this IMailMessage message, string prefix = "RE:")
        {
            if (string.IsNullOrEmpty(message.Subject))
            {
                return prefix;
            }

            if (!message.Subject.StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase))
            {
                return prefix + " " + message.Subject;
            }

            return message.Subject;
        }

        /// <summary>
        /// Same rule as GetReplySubject with the forward prefix: "Agenda" becomes "FW: Agenda",
        /// while "Fw: Agenda" stays as it is.
        /// </summary>
        public static string GetForwardSubject(this IMailMessage message, string prefix = "FW:")
        {
            if (string.IsNullOrEmpty(message.Subject))
            {
                return prefix;
            }

            if (!message.Subject.StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase))
            {
                return prefix + " " + message.Subject;
            }

            return message.Subject;
        }

        /// <summary>
        /// Builds the quoted header block that goes under a reply or forward, as plain text and as
        /// HTML side by side, then appends the original body. After a blank line and a rule
        /// (underscores or &lt;hr/&gt;) come From, Sent, To and Cc, each of the last two only when
        /// its list has entries, then Subject, which uses a localized placeholder when the subject
        /// is blank. In the HTML, labels are wrapped in &lt;b&gt;, and the sender, recipients and
        /// subject are HTML-encoded.
        /// </summary>
        public static MessageBody BuildReplyForwardBody(this IMailMessage message, IStringLocalizer localizer)
        {
            var fromLabel = localizer.Localize("From: ");                                                                    // "From: message.Sender"
            var sentLabel = localizer.Localize("Sent: ");                                                                    // "Sent: message.TimeSent"
            var toLabel = localizer.Localize("To: ");                                                                        // "To: messag.To"
            var ccLabel = localizer.Localize("Cc: ");                                                                        // "Cc: messag.Cc"
            var subjectLabel = localizer.Localize("Subject: ");                                                              // "Subject: messag.Subject"
            var noSubjectLabel = localizer.Localize("<no subject>");                                                         // "<no subject>" if message subject empty
            // localized text for prefix " at " translated as 0 {0} [date] 1 {1} [time] "{0} at {1}"

            var datePart = message.TimeUtc.ToLocalTime().ToString("dddd, d MMMM yyyy");
            // The sent time is converted from UTC to the device's local zone and split into a long
            // date (weekday, day, month name, year) and a 24-hour HH:mm time. These are joined
            // through the localized "{0} at {1}" pattern, so a translation can reorder the two
            // parts.
            var timePart = message.TimeUtc.ToLocalTime().ToString("HH:mm");
            var timeSentText = string.Format(localizer.Localize("{0} at {1}"), datePart, timePart);

            var bodyBuilderPlain = new System.Text.StringBuilder();
            bodyBuilderPlain.AppendLine();
            var bodyBuilderHtml = new System.Text.StringBuilder();
            bodyBuilderHtml.AppendLine();

            bodyBuilderPlain.AppendLine("________________________________");
            bodyBuilderHtml.AppendLine("<hr/>");
            bodyBuilderPlain.AppendLine(fromLabel + message.Sender.ToString());
            bodyBuilderHtml.AppendLine("<b>" + fromLabel + "</b>" + System.Web.HttpUtility.HtmlEncode(message.Sender.ToString()));
            bodyBuilderPlain.AppendLine(sentLabel + timeSentText);
            bodyBuilderHtml.AppendLine("<b>" + sentLabel + "</b>" + timeSentText);
            // With the null-conditional operator, a null To array gives null, which compares false
            // with 0, so the line is skipped just as for an empty array; Cc below works the same
            // way.
            if (message.To?.Length > 0)
            {
                bodyBuilderPlain.AppendLine(toLabel + string.Join(", ", message.To.Select(x => x.ToString())));
                bodyBuilderHtml.AppendLine("<b>" + toLabel + "</b>" + string.Join(", ", message.To.Select(x => System.Web.HttpUtility.HtmlEncode(x.ToString()))));
            }

            if (message.Cc?.Length > 0)
            {
                bodyBuilderPlain.AppendLine(ccLabel + string.Join(", ", message.Cc.Select(x => x.ToString())));
                bodyBuilderHtml.AppendLine("<b>" + ccLabel + "</b>" + string.Join(", ", message.Cc.Select(x => System.Web.HttpUtility.HtmlEncode(x.ToString()))));
            }

            // IsNullOrWhiteSpace is used here, unlike in the subject helpers above, so a subject
            // of only spaces also shows the placeholder.
            if (string.IsNullOrWhiteSpace(message.Subject))
            {
                bodyBuilderPlain.AppendLine(subjectLabel + noSubjectLabel);
                bodyBuilderHtml.AppendLine("<b>" + subjectLabel + "</b>" + System.Web.HttpUtility.HtmlEncode(noSubjectLabel));
            }
            else
            {
                bodyBuilderPlain.AppendLine(subjectLabel + message.Subject);
                bodyBuilderHtml.AppendLine("<b>" + subjectLabel + "</b>" + System.Web.HttpUtility.HtmlEncode(message.Subject));
            }

            bodyBuilderPlain.AppendLine();
            bodyBuilderHtml.AppendLine();
            // Without a body only the header block is returned; with one, a missing plain or HTML
            // part is written as an empty line.
            if (message.MessageBody != null)
            {
                bodyBuilderPlain.AppendLine(message.MessageBody?.PlainText ?? string.Empty);
                bodyBuilderHtml.AppendLine(message.MessageBody?.Html ?? string.Empty);
            }

            return new MessageBody(bodyBuilderPlain.ToString(), bodyBuilderHtml.ToString());
        }

        /// <summary>
        /// Shows the given title with a fixed localized message about the missing connection and a
        /// single Dismiss button.
        /// </summary>
        public static void ShowOfflineAlert(this IDeviceMessaging messaging, IStringLocalizer localizer, string title)
        {
            messaging.ShowAlert(title, localizer.Localize("Device doesn't appear to be connected to the Internet. Please ensure it has an active Internet connection and try again."), new AlertAction(localizer.Localize("Dismiss"))); // Localised text for Dismiss
        }

        /// <summary>
        /// The caller's action is attached to the Login button, so the caller decides what happens
        /// when the user chooses to log in again.
        /// </summary>
        public static void ShowSessionExpiredAlert(this IDeviceMessaging messaging, IStringLocalizer localizer, Action action)
        {
            messaging.ShowAlert(localizer.Localize("Session Expired"), localizer.Localize("Your session has expired. Please login again to renew your session"), new AlertAction(localizer.Localize("Login"), action));
        }

        public static string TrimFileUrl(this string url)
        {
            const string fileUrlStarter = "file://";
            if (string.IsNullOrWhiteSpace(url) || !url.StartsWith(fileUrlStarter, StringComparison.InvariantCultureIgnoreCase))
            {
                return url;
            }

            return url.Substring(fileUrlStarter.Length);
        }

        /// <summary>
        /// Deletes only attachments of type StorageAttachment, parsing each Id as a StorageKey. A
        /// StorageException on one delete is swallowed, so the remaining files are still tried.
        /// </summary>
        public static void RemoveAttachments(this IDeviceStorage storage, IEnumerable<IMailAttachment> attachments)
        {
            foreach (IMailAttachment file in attachments.Where(x => x is StorageAttachment))
            {
                try
                {
                    storage.Delete(StorageKey.Parse(file.Id));
                }
                catch (StorageException)
                {
                }
            }
        }

        /// <summary>
        /// A guard to call before network work: it throws ConnectionException when the settings
        /// report no connectivity and returns normally otherwise.
        /// </summary>
        public static void ThrowIfOffline(this IDeviceSettings deviceSettings)
        {
            if (!deviceSettings.HasInternetConnectivity())
            {
                throw new ConnectionException("Device has no internet connection");
            }
        }

        /// <summary>
        /// A missing, empty or non-numeric stored value yields 0; the two version getters below
        /// follow the same rule with their own keys.
        /// </summary>
        public static int GetDecryptCount(this IDeviceSettings deviceSettings)
        {
            if (!int.TryParse(deviceSettings.GetValueAsString("SDX_DECRYPT_COUNT"), out int value))
            {
                return 0;
            }

            return value;
        }

        public static int GetViewedAppGuideVersion(this IDeviceSettings deviceSettings)
        {
            if (!int.TryParse(deviceSettings.GetValueAsString("SDX_VIEWED_GUIDE_VERSION"), out int value))
            {
                return 0;
            }

            return value;
        }

        public static int GetViewedChangelogVersion(this IDeviceSettings deviceSettings)
        {
            if (!int.TryParse(deviceSettings.GetValueAsString("SDX_VIEWED_CHANGELOG_VERSION"), out int value))
            {
                return 0;
            }

            return value;
        }

        /// <summary>
        /// Enum settings are stored by member name through ToString. Each setter returns the
        /// write's Task without awaiting it, so a caller must await it to know the value is stored.
        /// </summary>
        public static Task SetAppMode(this IDeviceSettings settings, ApplicationMode mode)
        {
            return settings.SetValueAsString("SDX_APPLICATION_MODE", mode.ToString());
        }

        public static Task SetMailboxType(this IDeviceSettings settings, MailboxType mode)
        {
            return settings.SetValueAsString("SDX_MAILBOX_TYPE", mode.ToString());
        }
        
        public static Task SetMailboxMode(this IDeviceSettings settings, MailboxMode mode)
        {
            return settings.SetValueAsString("SDX_MAILBOX_MODE", mode.ToString());
        }

        public static Task SetBioAuthEnabled(this IDeviceSettings settings, BioAuthState mode)
        {
            return settings.SetValueAsString("SDX_BIO_AUTH_ENABLED", mode.ToString());
        }

        /// <summary>
        /// Written as the int's ToString so that GetDecryptCount can parse it back; the two version
        /// setters below pair with their getters in the same way.
        /// </summary>
        public static Task SetDecryptCount(this IDeviceSettings settings, int count)
        {
            return settings.SetValueAsString("SDX_DECRYPT_COUNT", count.ToString());
        }

        public static Task SetViewedAppGuideVersion(this IDeviceSettings settings, int version)
        {
            return settings.SetValueAsString("SDX_VIEWED_GUIDE_VERSION", version.ToString());
        }

        public static Task SetViewedChangelogVersion(this IDeviceSettings settings, int version)
        {
            return settings.SetValueAsString("SDX_VIEWED_CHANGELOG_VERSION", version.ToString());
        }

        /// <summary>
        /// True when any direct entry of InnerExceptions is a T. Nested AggregateExceptions are not
        /// flattened, so a T held inside an inner aggregate does not count. Call it as
        /// ex.Contains&lt;TimeoutException&gt;().
        /// </summary>
        public static bool Contains<T>(this AggregateException self)
        {
            foreach (Exception exception in self.InnerExceptions)
            {
                if (exception is T)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Searches each root's tree in list order and returns the first match; it returns null
        /// when no tree has one or the root list is empty.
        /// </summary>
        public async static Task<IMailboxFolder> FindFolderRecursive(this IEnumerable<IMailboxFolder> rootFolders, Func<IMailboxFolder, bool> func)
        {
            foreach (var rootFolder in rootFolders)
            {
                var found = await rootFolder.FindFolderRecursive(func);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Depth-first and pre-order: the folder itself is tested before its subfolders are
        /// fetched, so a match on the root needs no listing. Subfolders come from GetSubFolders
        /// with ignoreCache false and are searched one after another, awaiting each, and the first
        /// non-null result ends the search.
        /// </summary>
        public async static Task<IMailboxFolder> FindFolderRecursive(this IMailboxFolder root, Func<IMailboxFolder, bool> func)
        {
            if (func(root))
            {
                return root;
            }

            var subFolders = await root.GetSubFolders(ignoreCache: false);
            foreach (var sub in subFolders)
            {
                var subSearchResult = await sub.FindFolderRecursive(func);
                if (subSearchResult != null)
                {
                    return subSearchResult;
                }
            }

            return null;
        }
        
        /// <summary>
        /// Any value outside the listed cases yields an empty string rather than an exception.
        /// </summary>
        public static string GetAnalyticsEvent(this ComposeType composeType)
        {
            switch (composeType)
            {
                case ComposeType.New:
                case ComposeType.Draft:
                    return "Composed";
                case ComposeType.Reply:
                case ComposeType.ReplyAll:
                    return "Replied";
                case ComposeType.Forward:
                    return "Forwarded";
                default:
                    return String.Empty;
            }
        }

        /// <summary>
        /// Copies six fields of the request into a new RequestItem; nothing else of the request is
        /// kept.
        /// </summary>
        public static RequestItem ToDisplayItem(this IDurableRequest request)
        {
            return new RequestItem
            {
                Active = request.Active,
                Tag = request.Tag,
                LastAttempted = request.LastAttempted,
                RequestedOn = request.RequestedOn,
                RequestId = request.RequestId,
                RetryCount = request.RetryCount
            };
        }
    }
}
